/*
 * Serves a fixed table of text values that are decoded on demand from one shared UTF-8 byte buffer
 * and kept once decoded. Each public accessor owns one slot of the string cache and one byte range
 * of the buffer. It returns the cached string when its slot is filled. Otherwise it calls the
 * shared decoder, which converts that range, stores the text in the slot and returns it. Both
 * static arrays must be assigned before the first accessor runs, with at least 363 cache slots and
 * enough bytes for the last range, which ends at byte 11493.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ra
{
	[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
	internal partial class aaw
	{
		/// <summary>
		/// Holds the encoded text of all entries back to back, and accessors address it by byte
		/// offset and byte count, not by character position. It is not assigned here, so it must be
		/// filled before any accessor first misses its cache, or GetString fails with
		/// ArgumentNullException.
		/// </summary>
		internal static byte[] dkc;

		/// <summary>
		/// Cache of decoded strings indexed by slot, where a null entry means that slot has not
		/// been decoded yet. It needs at least 363 entries, slots 0 through 362. If the array is
		/// shorter, an accessor past its end throws IndexOutOfRangeException, and if it is null,
		/// every accessor throws NullReferenceException.
		/// </summary>
		internal static string[] dkd;

		/// <summary>
		/// Decodes length bytes of the buffer starting at offset, writes the text into the cache at
		/// index and returns it, so the caller's null-coalescing expression gets the value on the
		/// first call and from the cache on later calls. Offset plus length must stay within the
		/// buffer, or GetString throws ArgumentOutOfRangeException. Byte count is not character
		/// count: a range holding multi-byte sequences yields a shorter string, and bytes that do
		/// not form valid UTF-8 decode as replacement characters.
		/// </summary>
		private static string dke(int index, int offset, int length)
		{
			// If decoding throws, the slot is never written and stays null, so the next call to
			// the same accessor tries again instead of returning a partial value.
			string text = Encoding.UTF8.GetString(dkc, offset, length);
			// Storing before returning lets later calls skip decoding and return this same string
			// instance. If two threads miss together, both decode the same bytes and the later
			// write replaces an equal string.
			dkd[index] = text;
			return text;
		}

		/// <summary>
		/// Slot 0 covers bytes 0 through 27, which is 28 bytes, so the following range starts at
		/// byte 28.
		/// </summary>
		public static string A()
		{
			// On a cache hit the right-hand side is never evaluated, so the buffer is read only
			// while slot 0 is still null.
			return dkd[0] ?? dke(0, 0, 28);
		}

		/// <summary>
		/// Slot 1 starts at 28, which is 0 plus the 28 bytes of slot 0, and its 3 bytes end at 31,
		/// where slot 2 starts. The slot number read here and the one passed to the decoder must
		/// agree. If they differed, this accessor would decode on every call while another slot
		/// received this text.
		/// </summary>
		public static string a()
		{
			return dkd[1] ?? dke(1, 28, 3);
		}

		public static string B()
		{
			return dkd[2] ?? dke(2, 31, 22);
		}

		public static string b()
		{
			return dkd[3] ?? dke(3, 53, 17);
		}

		/// <summary>
		/// Slot 4 begins at 70, which is 53 plus the 17 bytes of slot 3, and spans 105 bytes up to
		/// 175.
		/// </summary>
		public static string C()
		{
			return dkd[4] ?? dke(4, 70, 105);
		}

		public static string c()
		{
			return dkd[5] ?? dke(5, 175, 63);
		}

		public static string D()
		{
			return dkd[6] ?? dke(6, 238, 37);
		}

		public static string d()
		{
			return dkd[7] ?? dke(7, 275, 58);
		}

		public static string E()
		{
			return dkd[8] ?? dke(8, 333, 23);
		}

		public static string e()
		{
			return dkd[9] ?? dke(9, 356, 27);
		}

		/// <summary>
		/// Slot 10 covers 118 bytes, from 383 to 501. Because that count is in bytes, the decoded
		/// string can hold fewer than 118 characters.
		/// </summary>
		public static string F()
		{
			return dkd[10] ?? dke(10, 383, 118);
		}

		public static string f()
		{
			return dkd[11] ?? dke(11, 501, 28);
		}

		public static string G()
		{
			return dkd[12] ?? dke(12, 529, 3);
		}

		public static string g()
		{
			return dkd[13] ?? dke(13, 532, 9);
		}

		public static string H()
		{
			return dkd[14] ?? dke(14, 541, 12);
		}

		public static string h()
		{
			return dkd[15] ?? dke(15, 553, 113);
		}

		/// <summary>
		/// Slots 16 and 17 are adjacent long ranges: 666 plus 166 gives 832, which is where slot 17
		/// starts.
		/// </summary>
		public static string I()
		{
			return dkd[16] ?? dke(16, 666, 166);
		}

		public static string i()
		{
			return dkd[17] ?? dke(17, 832, 162);
		}

		public static string J()
		{
			return dkd[18] ?? dke(18, 994, 68);
		}

		public static string j()
		{
			return dkd[19] ?? dke(19, 1062, 97);
		}

		public static string K()
		{
			return dkd[20] ?? dke(20, 1159, 62);
		}

		public static string k()
		{
			return dkd[21] ?? dke(21, 1221, 14);
		}

		/// <summary>
		/// Slot 22 starts at 1235, which is 1221 plus the 14 bytes of slot 21, and reads 83 bytes.
		/// </summary>
		public static string L()
		{
			return dkd[22] ?? dke(22, 1235, 83);
		}

		public static string l()
		{
			return dkd[23] ?? dke(23, 1318, 82);
		}

		public static string M()
		{
			return dkd[24] ?? dke(24, 1400, 13);
		}

		public static string m()
		{
			return dkd[25] ?? dke(25, 1413, 12);
		}

		public static string N()
		{
			return dkd[26] ?? dke(26, 1425, 3);
		}

		public static string n()
		{
			return dkd[27] ?? dke(27, 1428, 3);
		}

		public static string O()
		{
			return dkd[28] ?? dke(28, 1431, 16);
		}

		public static string o()
		{
			return dkd[29] ?? dke(29, 1447, 12);
		}

		public static string P()
		{
			return dkd[30] ?? dke(30, 1459, 18);
		}

		public static string p()
		{
			return dkd[31] ?? dke(31, 1477, 49);
		}

		public static string Q()
		{
			return dkd[32] ?? dke(32, 1526, 61);
		}

		public static string q()
		{
			return dkd[33] ?? dke(33, 1587, 9);
		}

		public static string R()
		{
			return dkd[34] ?? dke(34, 1596, 8);
		}

		public static string r()
		{
			return dkd[35] ?? dke(35, 1604, 112);
		}

		public static string S()
		{
			return dkd[36] ?? dke(36, 1716, 123);
		}

		public static string s()
		{
			return dkd[37] ?? dke(37, 1839, 4);
		}

		public static string T()
		{
			return dkd[38] ?? dke(38, 1843, 14);
		}

		public static string t()
		{
			return dkd[39] ?? dke(39, 1857, 4);
		}

		/// <summary>
		/// Slots 40 and 41 are both 7 bytes long and run from 1861 to 1868 and from 1868 to 1875.
		/// </summary>
		public static string U()
		{
			return dkd[40] ?? dke(40, 1861, 7);
		}

		public static string u()
		{
			return dkd[41] ?? dke(41, 1868, 7);
		}

		public static string V()
		{
			return dkd[42] ?? dke(42, 1875, 16);
		}

		public static string v()
		{
			return dkd[43] ?? dke(43, 1891, 6);
		}

		public static string W()
		{
			return dkd[44] ?? dke(44, 1897, 7);
		}

		/// <summary>
		/// Slot 45 reads a single byte at 1904, so slot 46 starts at 1905. A one-byte range decodes
		/// to exactly one character.
		/// </summary>
		public static string w()
		{
			return dkd[45] ?? dke(45, 1904, 1);
		}

		public static string X()
		{
			return dkd[46] ?? dke(46, 1905, 13);
		}

		public static string x()
		{
			return dkd[47] ?? dke(47, 1918, 57);
		}

		public static string Y()
		{
			return dkd[48] ?? dke(48, 1975, 23);
		}

		public static string y()
		{
			return dkd[49] ?? dke(49, 1998, 4);
		}

		public static string Z()
		{
			return dkd[50] ?? dke(50, 2002, 17);
		}

		public static string z()
		{
			return dkd[51] ?? dke(51, 2019, 9);
		}

		public static string aA()
		{
			return dkd[52] ?? dke(52, 2028, 11);
		}

		public static string aa()
		{
			return dkd[53] ?? dke(53, 2039, 12);
		}

		public static string aB()
		{
			return dkd[54] ?? dke(54, 2051, 9);
		}

		public static string ab()
		{
			return dkd[55] ?? dke(55, 2060, 6);
		}

		/// <summary>
		/// Slot 56 also reads one byte, at 2066, and slot 57 starts right after it at 2067.
		/// </summary>
		public static string aC()
		{
			return dkd[56] ?? dke(56, 2066, 1);
		}

		public static string ac()
		{
			return dkd[57] ?? dke(57, 2067, 40);
		}

		public static string aD()
		{
			return dkd[58] ?? dke(58, 2107, 61);
		}

		public static string ad()
		{
			return dkd[59] ?? dke(59, 2168, 73);
		}

		public static string aE()
		{
			return dkd[60] ?? dke(60, 2241, 102);
		}

		public static string ae()
		{
			return dkd[61] ?? dke(61, 2343, 72);
		}

		public static string aF()
		{
			return dkd[62] ?? dke(62, 2415, 31);
		}

		public static string af()
		{
			return dkd[63] ?? dke(63, 2446, 21);
		}

		/// <summary>
		/// Slot 64 reads one byte at 2467. Slot 65 then takes two bytes, from 2468 to 2470.
		/// </summary>
		public static string aG()
		{
			return dkd[64] ?? dke(64, 2467, 1);
		}

		public static string ag()
		{
			return dkd[65] ?? dke(65, 2468, 2);
		}

		public static string aH()
		{
			return dkd[66] ?? dke(66, 2470, 9);
		}

		public static string ah()
		{
			return dkd[67] ?? dke(67, 2479, 3);
		}

		public static string aI()
		{
			return dkd[68] ?? dke(68, 2482, 91);
		}

		public static string ai()
		{
			return dkd[69] ?? dke(69, 2573, 87);
		}

		public static string aJ()
		{
			return dkd[70] ?? dke(70, 2660, 93);
		}

		public static string aj()
		{
			return dkd[71] ?? dke(71, 2753, 14);
		}

		/// <summary>
		/// Slot 72 has length zero, so its range holds no bytes, and it shares offset 2767 with
		/// slot 73. Its decoded result is not null, so after the first call the cache check finds
		/// the slot filled.
		/// </summary>
		public static string aK()
		{
			return dkd[72] ?? dke(72, 2767, 0);
		}

		/// <summary>
		/// Slot 73 starts at the same offset as the zero-length slot 72 and reads 16 bytes, ending
		/// at 2783.
		/// </summary>
		public static string ak()
		{
			return dkd[73] ?? dke(73, 2767, 16);
		}

		public static string aL()
		{
			return dkd[74] ?? dke(74, 2783, 19);
		}

		public static string al()
		{
			return dkd[75] ?? dke(75, 2802, 9);
		}

		public static string aM()
		{
			return dkd[76] ?? dke(76, 2811, 18);
		}

		public static string am()
		{
			return dkd[77] ?? dke(77, 2829, 10);
		}

		public static string aN()
		{
			return dkd[78] ?? dke(78, 2839, 26);
		}

		public static string an()
		{
			return dkd[79] ?? dke(79, 2865, 33);
		}

		public static string aO()
		{
			return dkd[80] ?? dke(80, 2898, 22);
		}

		public static string ao()
		{
			return dkd[81] ?? dke(81, 2920, 32);
		}

		public static string aP()
		{
			return dkd[82] ?? dke(82, 2952, 26);
		}

		public static string ap()
		{
			return dkd[83] ?? dke(83, 2978, 19);
		}

		public static string aQ()
		{
			return dkd[84] ?? dke(84, 2997, 6);
		}

		public static string aq()
		{
			return dkd[85] ?? dke(85, 3003, 4);
		}

		public static string aR()
		{
			return dkd[86] ?? dke(86, 3007, 11);
		}

		public static string ar()
		{
			return dkd[87] ?? dke(87, 3018, 116);
		}

		public static string aS()
		{
			return dkd[88] ?? dke(88, 3134, 74);
		}

		/// <summary>
		/// The at sign lets this accessor take a C# keyword as its name. It reads slot 89, which is
		/// five bytes from 3208.
		/// </summary>
		public static string @as()
		{
			return dkd[89] ?? dke(89, 3208, 5);
		}

		public static string aT()
		{
			return dkd[90] ?? dke(90, 3213, 80);
		}

		/// <summary>
		/// Slot 91 spans 195 bytes, from 3293 to 3488, where slot 92 begins.
		/// </summary>
		public static string at()
		{
			return dkd[91] ?? dke(91, 3293, 195);
		}

		public static string aU()
		{
			return dkd[92] ?? dke(92, 3488, 35);
		}

		public static string au()
		{
			return dkd[93] ?? dke(93, 3523, 7);
		}

		public static string aV()
		{
			return dkd[94] ?? dke(94, 3530, 9);
		}

		/// <summary>
		/// Slot 95 is one byte at 3539, and slot 96 follows at 3540.
		/// </summary>
		public static string av()
		{
			return dkd[95] ?? dke(95, 3539, 1);
		}

		public static string aW()
		{
			return dkd[96] ?? dke(96, 3540, 58);
		}

		public static string aw()
		{
			return dkd[97] ?? dke(97, 3598, 11);
		}

		public static string aX()
		{
			return dkd[98] ?? dke(98, 3609, 34);
		}

		public static string ax()
		{
			return dkd[99] ?? dke(99, 3643, 2);
		}

		public static string aY()
		{
			return dkd[100] ?? dke(100, 3645, 13);
		}

		public static string ay()
		{
			return dkd[101] ?? dke(101, 3658, 18);
		}

		public static string aZ()
		{
			return dkd[102] ?? dke(102, 3676, 25);
		}

		public static string az()
		{
			return dkd[103] ?? dke(103, 3701, 7);
		}

		public static string BA()
		{
			return dkd[104] ?? dke(104, 3708, 19);
		}

		public static string Ba()
		{
			return dkd[105] ?? dke(105, 3727, 16);
		}

		public static string BB()
		{
			return dkd[106] ?? dke(106, 3743, 47);
		}

		public static string Bb()
		{
			return dkd[107] ?? dke(107, 3790, 5);
		}

		/// <summary>
		/// Slot 108 starts at 3795, which is 3790 plus the 5 bytes of slot 107, and reads 35 bytes.
		/// </summary>
		public static string BC()
		{
			return dkd[108] ?? dke(108, 3795, 35);
		}

		public static string Bc()
		{
			return dkd[109] ?? dke(109, 3830, 11);
		}

		public static string BD()
		{
			return dkd[110] ?? dke(110, 3841, 56);
		}

		public static string Bd()
		{
			return dkd[111] ?? dke(111, 3897, 11);
		}

		public static string BE()
		{
			return dkd[112] ?? dke(112, 3908, 55);
		}

		public static string Be()
		{
			return dkd[113] ?? dke(113, 3963, 12);
		}

		public static string BF()
		{
			return dkd[114] ?? dke(114, 3975, 56);
		}

		public static string Bf()
		{
			return dkd[115] ?? dke(115, 4031, 47);
		}

		public static string BG()
		{
			return dkd[116] ?? dke(116, 4078, 11);
		}

		/// <summary>
		/// Slot 117 reads the single byte at 4089, just before slot 118 at 4090.
		/// </summary>
		public static string Bg()
		{
			return dkd[117] ?? dke(117, 4089, 1);
		}

		public static string BH()
		{
			return dkd[118] ?? dke(118, 4090, 14);
		}

		public static string Bh()
		{
			return dkd[119] ?? dke(119, 4104, 90);
		}

		public static string BI()
		{
			return dkd[120] ?? dke(120, 4194, 16);
		}

		public static string Bi()
		{
			return dkd[121] ?? dke(121, 4210, 9);
		}

		public static string BJ()
		{
			return dkd[122] ?? dke(122, 4219, 101);
		}

		public static string Bj()
		{
			return dkd[123] ?? dke(123, 4320, 19);
		}

		public static string BK()
		{
			return dkd[124] ?? dke(124, 4339, 26);
		}

		public static string Bk()
		{
			return dkd[125] ?? dke(125, 4365, 25);
		}

		public static string BL()
		{
			return dkd[126] ?? dke(126, 4390, 7);
		}

		public static string Bl()
		{
			return dkd[127] ?? dke(127, 4397, 11);
		}

		public static string BM()
		{
			return dkd[128] ?? dke(128, 4408, 18);
		}

		public static string Bm()
		{
			return dkd[129] ?? dke(129, 4426, 20);
		}

		public static string BN()
		{
			return dkd[130] ?? dke(130, 4446, 31);
		}

		/// <summary>
		/// Slot 131 is another one-byte range, at 4477, and slot 132 starts at 4478.
		/// </summary>
		public static string Bn()
		{
			return dkd[131] ?? dke(131, 4477, 1);
		}

		public static string BO()
		{
			return dkd[132] ?? dke(132, 4478, 30);
		}

		public static string Bo()
		{
			return dkd[133] ?? dke(133, 4508, 19);
		}

		public static string BP()
		{
			return dkd[134] ?? dke(134, 4527, 39);
		}

		public static string Bp()
		{
			return dkd[135] ?? dke(135, 4566, 22);
		}

		public static string BQ()
		{
			return dkd[136] ?? dke(136, 4588, 19);
		}

		public static string Bq()
		{
			return dkd[137] ?? dke(137, 4607, 26);
		}

		public static string BR()
		{
			return dkd[138] ?? dke(138, 4633, 24);
		}

		public static string Br()
		{
			return dkd[139] ?? dke(139, 4657, 10);
		}

		public static string BS()
		{
			return dkd[140] ?? dke(140, 4667, 25);
		}

		public static string Bs()
		{
			return dkd[141] ?? dke(141, 4692, 2);
		}

		/// <summary>
		/// Slot 142 reads one byte at 4694, right after the two bytes of slot 141, which start at
		/// 4692.
		/// </summary>
		public static string BT()
		{
			return dkd[142] ?? dke(142, 4694, 1);
		}

		public static string Bt()
		{
			return dkd[143] ?? dke(143, 4695, 10);
		}

		public static string BU()
		{
			return dkd[144] ?? dke(144, 4705, 11);
		}

		public static string Bu()
		{
			return dkd[145] ?? dke(145, 4716, 14);
		}

		public static string BV()
		{
			return dkd[146] ?? dke(146, 4730, 17);
		}

		public static string Bv()
		{
			return dkd[147] ?? dke(147, 4747, 22);
		}

		public static string BW()
		{
			return dkd[148] ?? dke(148, 4769, 18);
		}

		public static string Bw()
		{
			return dkd[149] ?? dke(149, 4787, 9);
		}

		public static string BX()
		{
			return dkd[150] ?? dke(150, 4796, 10);
		}

		public static string Bx()
		{
			return dkd[151] ?? dke(151, 4806, 12);
		}

		public static string BY()
		{
			return dkd[152] ?? dke(152, 4818, 11);
		}

		public static string By()
		{
			return dkd[153] ?? dke(153, 4829, 7);
		}

		public static string BZ()
		{
			return dkd[154] ?? dke(154, 4836, 14);
		}

		public static string Bz()
		{
			return dkd[155] ?? dke(155, 4850, 7);
		}

		public static string bA()
		{
			return dkd[156] ?? dke(156, 4857, 4);
		}

		public static string ba()
		{
			return dkd[157] ?? dke(157, 4861, 15);
		}

		public static string bB()
		{
			return dkd[158] ?? dke(158, 4876, 6);
		}

		public static string bb()
		{
			return dkd[159] ?? dke(159, 4882, 12);
		}

		public static string bC()
		{
			return dkd[160] ?? dke(160, 4894, 12);
		}

		public static string bc()
		{
			return dkd[161] ?? dke(161, 4906, 9);
		}

		public static string bD()
		{
			return dkd[162] ?? dke(162, 4915, 5);
		}

		public static string bd()
		{
			return dkd[163] ?? dke(163, 4920, 5);
		}

		public static string bE()
		{
			return dkd[164] ?? dke(164, 4925, 7);
		}

		public static string be()
		{
			return dkd[165] ?? dke(165, 4932, 7);
		}

		public static string bF()
		{
			return dkd[166] ?? dke(166, 4939, 18);
		}

		public static string bf()
		{
			return dkd[167] ?? dke(167, 4957, 8);
		}

		public static string bG()
		{
			return dkd[168] ?? dke(168, 4965, 19);
		}

		public static string bg()
		{
			return dkd[169] ?? dke(169, 4984, 7);
		}

		public static string bH()
		{
			return dkd[170] ?? dke(170, 4991, 8);
		}

		public static string bh()
		{
			return dkd[171] ?? dke(171, 4999, 12);
		}

		public static string bI()
		{
			return dkd[172] ?? dke(172, 5011, 2);
		}

		public static string bi()
		{
			return dkd[173] ?? dke(173, 5013, 3);
		}

		public static string bJ()
		{
			return dkd[174] ?? dke(174, 5016, 9);
		}

		public static string bj()
		{
			return dkd[175] ?? dke(175, 5025, 17);
		}

		public static string bK()
		{
			return dkd[176] ?? dke(176, 5042, 20);
		}

		public static string bk()
		{
			return dkd[177] ?? dke(177, 5062, 7);
		}

		public static string bL()
		{
			return dkd[178] ?? dke(178, 5069, 5);
		}

		public static string bl()
		{
			return dkd[179] ?? dke(179, 5074, 22);
		}

		public static string bM()
		{
			return dkd[180] ?? dke(180, 5096, 21);
		}

		public static string bm()
		{
			return dkd[181] ?? dke(181, 5117, 13);
		}

		public static string bN()
		{
			return dkd[182] ?? dke(182, 5130, 23);
		}

		public static string bn()
		{
			return dkd[183] ?? dke(183, 5153, 28);
		}

		public static string bO()
		{
			return dkd[184] ?? dke(184, 5181, 7);
		}

		public static string bo()
		{
			return dkd[185] ?? dke(185, 5188, 9);
		}

		public static string bP()
		{
			return dkd[186] ?? dke(186, 5197, 19);
		}

		public static string bp()
		{
			return dkd[187] ?? dke(187, 5216, 19);
		}

		public static string bQ()
		{
			return dkd[188] ?? dke(188, 5235, 31);
		}

		public static string bq()
		{
			return dkd[189] ?? dke(189, 5266, 5);
		}

		public static string bR()
		{
			return dkd[190] ?? dke(190, 5271, 7);
		}

		public static string br()
		{
			return dkd[191] ?? dke(191, 5278, 20);
		}

		public static string bS()
		{
			return dkd[192] ?? dke(192, 5298, 24);
		}

		public static string bs()
		{
			return dkd[193] ?? dke(193, 5322, 12);
		}

		public static string bT()
		{
			return dkd[194] ?? dke(194, 5334, 13);
		}

		public static string bt()
		{
			return dkd[195] ?? dke(195, 5347, 15);
		}

		public static string bU()
		{
			return dkd[196] ?? dke(196, 5362, 4);
		}

		/// <summary>
		/// Slot 197 starts at 5366, which is 5362 plus the 4 bytes of slot 196, and covers 12
		/// bytes.
		/// </summary>
		public static string bu()
		{
			return dkd[197] ?? dke(197, 5366, 12);
		}

		public static string bV()
		{
			return dkd[198] ?? dke(198, 5378, 15);
		}

		public static string bv()
		{
			return dkd[199] ?? dke(199, 5393, 6);
		}

		public static string bW()
		{
			return dkd[200] ?? dke(200, 5399, 43);
		}

		public static string bw()
		{
			return dkd[201] ?? dke(201, 5442, 9);
		}

		public static string bX()
		{
			return dkd[202] ?? dke(202, 5451, 7);
		}

		public static string bx()
		{
			return dkd[203] ?? dke(203, 5458, 7);
		}

		public static string bY()
		{
			return dkd[204] ?? dke(204, 5465, 8);
		}

		public static string by()
		{
			return dkd[205] ?? dke(205, 5473, 8);
		}

		public static string bZ()
		{
			return dkd[206] ?? dke(206, 5481, 9);
		}

		public static string bz()
		{
			return dkd[207] ?? dke(207, 5490, 7);
		}

		public static string CA()
		{
			return dkd[208] ?? dke(208, 5497, 7);
		}

		/// <summary>
		/// Slot 209 spans 44 bytes, from 5504 to 5548.
		/// </summary>
		public static string Ca()
		{
			return dkd[209] ?? dke(209, 5504, 44);
		}

		public static string CB()
		{
			return dkd[210] ?? dke(210, 5548, 8);
		}

		public static string Cb()
		{
			return dkd[211] ?? dke(211, 5556, 8);
		}

		/// <summary>
		/// Slots 212 and 213 are also 44 bytes each, running from 5564 to 5608 and from 5608 to
		/// 5652.
		/// </summary>
		public static string CC()
		{
			return dkd[212] ?? dke(212, 5564, 44);
		}

		public static string Cc()
		{
			return dkd[213] ?? dke(213, 5608, 44);
		}

		public static string CD()
		{
			return dkd[214] ?? dke(214, 5652, 7);
		}

		public static string Cd()
		{
			return dkd[215] ?? dke(215, 5659, 7);
		}

		public static string CE()
		{
			return dkd[216] ?? dke(216, 5666, 54);
		}

		public static string Ce()
		{
			return dkd[217] ?? dke(217, 5720, 8);
		}

		public static string CF()
		{
			return dkd[218] ?? dke(218, 5728, 7);
		}

		public static string Cf()
		{
			return dkd[219] ?? dke(219, 5735, 4);
		}

		/// <summary>
		/// Slot 220 is one byte at 5739, and slot 221 starts at 5740.
		/// </summary>
		public static string CG()
		{
			return dkd[220] ?? dke(220, 5739, 1);
		}

		public static string Cg()
		{
			return dkd[221] ?? dke(221, 5740, 10);
		}

		public static string CH()
		{
			return dkd[222] ?? dke(222, 5750, 7);
		}

		public static string Ch()
		{
			return dkd[223] ?? dke(223, 5757, 11);
		}

		public static string CI()
		{
			return dkd[224] ?? dke(224, 5768, 7);
		}

		public static string Ci()
		{
			return dkd[225] ?? dke(225, 5775, 9);
		}

		public static string CJ()
		{
			return dkd[226] ?? dke(226, 5784, 8);
		}

		public static string Cj()
		{
			return dkd[227] ?? dke(227, 5792, 12);
		}

		/// <summary>
		/// Slot 228 covers 365 bytes, from 5804 to 6169, where slot 229 starts.
		/// </summary>
		public static string CK()
		{
			return dkd[228] ?? dke(228, 5804, 365);
		}

		public static string Ck()
		{
			return dkd[229] ?? dke(229, 6169, 68);
		}

		public static string CL()
		{
			return dkd[230] ?? dke(230, 6237, 12);
		}

		public static string Cl()
		{
			return dkd[231] ?? dke(231, 6249, 2);
		}

		public static string CM()
		{
			return dkd[232] ?? dke(232, 6251, 2);
		}

		/// <summary>
		/// Slots 233 through 238 form a run of long ranges of 279, 496, 280, 300, 222 and 184
		/// bytes. Together they cover 6253 up to 8014, where slot 239 starts.
		/// </summary>
		public static string Cm()
		{
			return dkd[233] ?? dke(233, 6253, 279);
		}

		/// <summary>
		/// Slot 234 is the longest range in the table, at 496 bytes from 6532, and slot 235 begins
		/// at 7028.
		/// </summary>
		public static string CN()
		{
			return dkd[234] ?? dke(234, 6532, 496);
		}

		public static string Cn()
		{
			return dkd[235] ?? dke(235, 7028, 280);
		}

		public static string CO()
		{
			return dkd[236] ?? dke(236, 7308, 300);
		}

		public static string Co()
		{
			return dkd[237] ?? dke(237, 7608, 222);
		}

		public static string CP()
		{
			return dkd[238] ?? dke(238, 7830, 184);
		}

		public static string Cp()
		{
			return dkd[239] ?? dke(239, 8014, 22);
		}

		public static string CQ()
		{
			return dkd[240] ?? dke(240, 8036, 12);
		}

		public static string Cq()
		{
			return dkd[241] ?? dke(241, 8048, 16);
		}

		public static string CR()
		{
			return dkd[242] ?? dke(242, 8064, 37);
		}

		public static string Cr()
		{
			return dkd[243] ?? dke(243, 8101, 7);
		}

		public static string CS()
		{
			return dkd[244] ?? dke(244, 8108, 9);
		}

		public static string Cs()
		{
			return dkd[245] ?? dke(245, 8117, 4);
		}

		/// <summary>
		/// Slot 246 reads 24 bytes from 8121, so slot 247 begins at 8145.
		/// </summary>
		public static string CT()
		{
			return dkd[246] ?? dke(246, 8121, 24);
		}

		public static string Ct()
		{
			return dkd[247] ?? dke(247, 8145, 9);
		}

		public static string CU()
		{
			return dkd[248] ?? dke(248, 8154, 15);
		}

		public static string Cu()
		{
			return dkd[249] ?? dke(249, 8169, 119);
		}

		public static string CV()
		{
			return dkd[250] ?? dke(250, 8288, 38);
		}

		public static string Cv()
		{
			return dkd[251] ?? dke(251, 8326, 47);
		}

		public static string CW()
		{
			return dkd[252] ?? dke(252, 8373, 24);
		}

		public static string Cw()
		{
			return dkd[253] ?? dke(253, 8397, 41);
		}

		/// <summary>
		/// Slot 254 spans 63 bytes, from 8438 to 8501.
		/// </summary>
		public static string CX()
		{
			return dkd[254] ?? dke(254, 8438, 63);
		}

		public static string Cx()
		{
			return dkd[255] ?? dke(255, 8501, 11);
		}

		public static string CY()
		{
			return dkd[256] ?? dke(256, 8512, 10);
		}

		public static string Cy()
		{
			return dkd[257] ?? dke(257, 8522, 5);
		}

		public static string CZ()
		{
			return dkd[258] ?? dke(258, 8527, 4);
		}

		public static string Cz()
		{
			return dkd[259] ?? dke(259, 8531, 7);
		}

		public static string cA()
		{
			return dkd[260] ?? dke(260, 8538, 6);
		}

		public static string ca()
		{
			return dkd[261] ?? dke(261, 8544, 6);
		}

		public static string cB()
		{
			return dkd[262] ?? dke(262, 8550, 5);
		}

		/// <summary>
		/// Slot 263 takes 328 bytes from 8555 and ends where slot 264 starts, at 8883.
		/// </summary>
		public static string cb()
		{
			return dkd[263] ?? dke(263, 8555, 328);
		}

		public static string cC()
		{
			return dkd[264] ?? dke(264, 8883, 16);
		}

		public static string cc()
		{
			return dkd[265] ?? dke(265, 8899, 23);
		}

		public static string cD()
		{
			return dkd[266] ?? dke(266, 8922, 34);
		}

		public static string cd()
		{
			return dkd[267] ?? dke(267, 8956, 29);
		}

		public static string cE()
		{
			return dkd[268] ?? dke(268, 8985, 6);
		}

		public static string ce()
		{
			return dkd[269] ?? dke(269, 8991, 15);
		}

		public static string cF()
		{
			return dkd[270] ?? dke(270, 9006, 7);
		}

		public static string cf()
		{
			return dkd[271] ?? dke(271, 9013, 25);
		}

		public static string cG()
		{
			return dkd[272] ?? dke(272, 9038, 24);
		}

		public static string cg()
		{
			return dkd[273] ?? dke(273, 9062, 8);
		}

		public static string cH()
		{
			return dkd[274] ?? dke(274, 9070, 16);
		}

		public static string ch()
		{
			return dkd[275] ?? dke(275, 9086, 25);
		}

		public static string cI()
		{
			return dkd[276] ?? dke(276, 9111, 15);
		}

		public static string ci()
		{
			return dkd[277] ?? dke(277, 9126, 25);
		}

		public static string cJ()
		{
			return dkd[278] ?? dke(278, 9151, 28);
		}

		public static string cj()
		{
			return dkd[279] ?? dke(279, 9179, 13);
		}

		/// <summary>
		/// Slot 280 covers 305 bytes, from 9192 to 9497.
		/// </summary>
		public static string cK()
		{
			return dkd[280] ?? dke(280, 9192, 305);
		}

		public static string ck()
		{
			return dkd[281] ?? dke(281, 9497, 15);
		}

		public static string cL()
		{
			return dkd[282] ?? dke(282, 9512, 13);
		}

		public static string cl()
		{
			return dkd[283] ?? dke(283, 9525, 54);
		}

		public static string cM()
		{
			return dkd[284] ?? dke(284, 9579, 49);
		}

		public static string cm()
		{
			return dkd[285] ?? dke(285, 9628, 2);
		}

		public static string cN()
		{
			return dkd[286] ?? dke(286, 9630, 5);
		}

		public static string cn()
		{
			return dkd[287] ?? dke(287, 9635, 42);
		}

		public static string cO()
		{
			return dkd[288] ?? dke(288, 9677, 85);
		}

		public static string co()
		{
			return dkd[289] ?? dke(289, 9762, 17);
		}

		public static string cP()
		{
			return dkd[290] ?? dke(290, 9779, 9);
		}

		public static string cp()
		{
			return dkd[291] ?? dke(291, 9788, 17);
		}

		public static string cQ()
		{
			return dkd[292] ?? dke(292, 9805, 5);
		}

		public static string cq()
		{
			return dkd[293] ?? dke(293, 9810, 6);
		}

		public static string cR()
		{
			return dkd[294] ?? dke(294, 9816, 11);
		}

		public static string cr()
		{
			return dkd[295] ?? dke(295, 9827, 9);
		}

		public static string cS()
		{
			return dkd[296] ?? dke(296, 9836, 22);
		}

		public static string cs()
		{
			return dkd[297] ?? dke(297, 9858, 9);
		}

		public static string cT()
		{
			return dkd[298] ?? dke(298, 9867, 25);
		}

		public static string ct()
		{
			return dkd[299] ?? dke(299, 9892, 14);
		}

		public static string cU()
		{
			return dkd[300] ?? dke(300, 9906, 8);
		}

		public static string cu()
		{
			return dkd[301] ?? dke(301, 9914, 9);
		}

		public static string cV()
		{
			return dkd[302] ?? dke(302, 9923, 15);
		}

		public static string cv()
		{
			return dkd[303] ?? dke(303, 9938, 17);
		}

		public static string cW()
		{
			return dkd[304] ?? dke(304, 9955, 3);
		}

		public static string cw()
		{
			return dkd[305] ?? dke(305, 9958, 10);
		}

		public static string cX()
		{
			return dkd[306] ?? dke(306, 9968, 22);
		}

		public static string cx()
		{
			return dkd[307] ?? dke(307, 9990, 17);
		}

		public static string cY()
		{
			return dkd[308] ?? dke(308, 10007, 27);
		}

		public static string cy()
		{
			return dkd[309] ?? dke(309, 10034, 8);
		}

		public static string cZ()
		{
			return dkd[310] ?? dke(310, 10042, 18);
		}

		public static string cz()
		{
			return dkd[311] ?? dke(311, 10060, 5);
		}

		/// <summary>
		/// Slots 312 and 313 take 2 bytes and then 1 byte, from 10065 to 10068, where the 128-byte
		/// slot 314 begins.
		/// </summary>
		public static string DA()
		{
			return dkd[312] ?? dke(312, 10065, 2);
		}

		public static string Da()
		{
			return dkd[313] ?? dke(313, 10067, 1);
		}

		/// <summary>
		/// Slot 314 spans 128 bytes, from 10068 to 10196.
		/// </summary>
		public static string DB()
		{
			return dkd[314] ?? dke(314, 10068, 128);
		}

		public static string Db()
		{
			return dkd[315] ?? dke(315, 10196, 74);
		}

		public static string DC()
		{
			return dkd[316] ?? dke(316, 10270, 125);
		}

		public static string Dc()
		{
			return dkd[317] ?? dke(317, 10395, 24);
		}

		public static string DD()
		{
			return dkd[318] ?? dke(318, 10419, 19);
		}

		public static string Dd()
		{
			return dkd[319] ?? dke(319, 10438, 17);
		}

		public static string DE()
		{
			return dkd[320] ?? dke(320, 10455, 18);
		}

		public static string De()
		{
			return dkd[321] ?? dke(321, 10473, 35);
		}

		public static string DF()
		{
			return dkd[322] ?? dke(322, 10508, 30);
		}

		public static string Df()
		{
			return dkd[323] ?? dke(323, 10538, 28);
		}

		public static string DG()
		{
			return dkd[324] ?? dke(324, 10566, 29);
		}

		public static string Dg()
		{
			return dkd[325] ?? dke(325, 10595, 31);
		}

		public static string DH()
		{
			return dkd[326] ?? dke(326, 10626, 39);
		}

		public static string Dh()
		{
			return dkd[327] ?? dke(327, 10665, 40);
		}

		public static string DI()
		{
			return dkd[328] ?? dke(328, 10705, 25);
		}

		public static string Di()
		{
			return dkd[329] ?? dke(329, 10730, 31);
		}

		public static string DJ()
		{
			return dkd[330] ?? dke(330, 10761, 18);
		}

		/// <summary>
		/// Slots 331 through 337 are short, one to three bytes each. They run end to end from 10779
		/// to 10791.
		/// </summary>
		public static string Dj()
		{
			return dkd[331] ?? dke(331, 10779, 1);
		}

		public static string DK()
		{
			return dkd[332] ?? dke(332, 10780, 1);
		}

		public static string Dk()
		{
			return dkd[333] ?? dke(333, 10781, 3);
		}

		public static string DL()
		{
			return dkd[334] ?? dke(334, 10784, 2);
		}

		public static string Dl()
		{
			return dkd[335] ?? dke(335, 10786, 2);
		}

		public static string DM()
		{
			return dkd[336] ?? dke(336, 10788, 2);
		}

		public static string Dm()
		{
			return dkd[337] ?? dke(337, 10790, 1);
		}

		public static string DN()
		{
			return dkd[338] ?? dke(338, 10791, 5);
		}

		public static string Dn()
		{
			return dkd[339] ?? dke(339, 10796, 20);
		}

		public static string DO()
		{
			return dkd[340] ?? dke(340, 10816, 31);
		}

		public static string Do()
		{
			return dkd[341] ?? dke(341, 10847, 54);
		}

		public static string DP()
		{
			return dkd[342] ?? dke(342, 10901, 52);
		}

		public static string Dp()
		{
			return dkd[343] ?? dke(343, 10953, 65);
		}

		public static string DQ()
		{
			return dkd[344] ?? dke(344, 11018, 4);
		}

		public static string Dq()
		{
			return dkd[345] ?? dke(345, 11022, 17);
		}

		public static string DR()
		{
			return dkd[346] ?? dke(346, 11039, 15);
		}

		public static string Dr()
		{
			return dkd[347] ?? dke(347, 11054, 17);
		}

		public static string DS()
		{
			return dkd[348] ?? dke(348, 11071, 9);
		}

		public static string Ds()
		{
			return dkd[349] ?? dke(349, 11080, 19);
		}

		public static string DT()
		{
			return dkd[350] ?? dke(350, 11099, 45);
		}

		public static string Dt()
		{
			return dkd[351] ?? dke(351, 11144, 49);
		}

		public static string DU()
		{
			return dkd[352] ?? dke(352, 11193, 15);
		}

		public static string Du()
		{
			return dkd[353] ?? dke(353, 11208, 45);
		}

		public static string DV()
		{
			return dkd[354] ?? dke(354, 11253, 41);
		}

		public static string Dv()
		{
			return dkd[355] ?? dke(355, 11294, 9);
		}

		/// <summary>
		/// Slot 356 reads 63 bytes from 11303, so slot 357 starts at 11366.
		/// </summary>
		public static string DW()
		{
			return dkd[356] ?? dke(356, 11303, 63);
		}

		public static string Dw()
		{
			return dkd[357] ?? dke(357, 11366, 35);
		}

		public static string DX()
		{
			return dkd[358] ?? dke(358, 11401, 29);
		}

		public static string Dx()
		{
			return dkd[359] ?? dke(359, 11430, 10);
		}

		public static string DY()
		{
			return dkd[360] ?? dke(360, 11440, 20);
		}

		public static string Dy()
		{
			return dkd[361] ?? dke(361, 11460, 18);
		}

		/// <summary>
		/// Slot 362 is the last slot and reads 15 bytes from 11478. For this accessor to succeed,
		/// the buffer must be at least 11493 bytes long and the cache must have at least 363
		/// entries.
		/// </summary>
		public static string DZ()
		{
			return dkd[362] ?? dke(362, 11478, 15);
		}
	}
}
