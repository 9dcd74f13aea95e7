using System.Text;

namespace ra
{
	// The data of the string table in aaw.cs, and the accessors the code calls beside those of aaw.cs.
	internal partial class aaw
	{
		/// <summary>
		/// Builds dkc as one byte buffer: a fixed 11,493-byte block of texts at set offsets, then
		/// the accessor texts packed back to back. Every offset and length passed to dke below is a
		/// byte position in this buffer, so editing any text here means updating the numbers in the
		/// accessors to match.
		/// </summary>
		static aaw()
		{
			// The trusted hashes match no real file, so the integrity checks stay in force.
			var noTrustedHash = new string('0', 64);

			// The called slots of aaw.cs, each text at its offset; the rest of its 11,493 bytes stay spaces.
			var slots = new byte[11493];
			// Gaps that no text covers hold spaces, not zero bytes.
			Array.Fill(slots, (byte)' ');
			// Each offset is a byte position, and entries are written in list order. A text that
			// runs into the next offset is partly overwritten by the later entry, and one that
			// runs past byte 11,493 makes CopyTo throw. Neighbours meet exactly: ".tmp" at 1839 is
			// 4 bytes and ends at 1843, where ".mwchunks.json" starts. The empty text at 2767
			// writes nothing and leaves the spaces in place.
			foreach (var (offset, text) in new (int, string)[]
			{
				(1400, "xinput1_3.dll"), // M
				(1526, "-HANDSHAKE: CONTENT KEY NOT DELIVERED BEFORE THE GAME GAVE UP"), // Q
				(1839, ".tmp"), // s
				(1843, ".mwchunks.json"), // T
				(2066, "*"), // aC
				(2479, "»."), // ah
				(2482, "RD"), // aI
				(2753, ".mwsource.json"), // aj
				(2767, ""), // aK
				(2811, "X-Launcher-Session"), // aM
				(3208, "_temp"), // as
				(3539, "\""), // av
				(3643, "\"."), // ax
				(3727, ".mw-install.json"), // Ba
				(3830, "\" - error \""), // Bc
				(4089, ";"), // Bg
				(4210, "Blocked: "), // Bi
				(4408, "Manifest missing: "), // BM
				(4446, "Update refresh failed, version "), // BN
				(5497, "unknown"), // CA
				(5659, "running"), // Cd
				(5720, "IO error"), // Ce
				(5735, "ID«"), // Cf
				(5739, "|"), // CG
				(5757, "game_exited"), // Ch
				(5768, "timeout"), // CI
				(5775, "sider_dll"), // Ci
				(5784, "gate_dll"), // CJ
				(5792, "bad_protocol"), // Cj
				(5804, "بازی هنگام راه‌اندازی با خطای 0xC0000142 بسته شد؛ یکی از کتابخانه‌های سیستمی (DirectX یا Visual C++) بارگذاری نشد. پیش‌نیازها را دوباره نصب و رایانه را راه‌اندازی مجدد کنید."), // CK
				(6169, "بازی پیش از اتصال امن بسته شد (کد خروج "), // Ck
				(6237, "نامشخص"), // CL
				(6249, "0x"), // Cl
				(6251, "X8"), // CM
				(6253, "). اگر آنتی‌ویروس فایل‌های بازی را قرنطینه کرده، آن را بازگردانید و دوباره اجرا کنید."), // Cm
				(6532, "مهلت دست‌دهی امن بازی با لانچر به پایان رسید. بازی را ببندید، لانچر را دوباره باز کنید و دوباره اجرا کنید."), // CN
				(7028, "فایل Sider با نسخهٔ تأییدشده مطابقت ندارد؛ Sider را از طریق لانچر دوباره نصب کنید."), // Cn
				(7308, "فایل راه‌انداز محافظت‌شده بازی تغییر کرده است؛ بازی را از طریق لانچر تعمیر کنید."), // CO
				(7608, "پاسخ بازی به لانچر نامعتبر بود؛ دوباره تلاش کنید."), // Co
				(7830, "اجرای امن بازی کامل نشد؛ دوباره تلاش کنید."), // CP
				(8014, "dll-init-failures.json"), // Cp
				(8036, "explorer.exe"), // CQ
				(8048, "install-manifest"), // Cq
				(8064, "Cannot read the install marker from \""), // CR
				(8101, "_backup"), // Cr
				(8108, "_internal"), // CS
				(8117, ".mw-"), // Cs
				(8121, "Product refreshed, id = "), // CT
				(8145, " offline="), // Ct
				(8154, "kept passwords="), // CU
				(8169, " could not be refreshed, or the file has changed on the server; the download will restart from the beginning. Details: "), // Cu
				(8288, "ابتدا وارد حساب شوید."), // CV
				(8326, "Manifest size invalid / using ledger copy of «"), // Cv
				(8373, "Invalid package entry «"), // CW
				(8397, "» in the manifest (size, hash or name): "), // Cw
				(8438, "نام فایل در مانیفست مسیر دارد."), // CX
				(8501, ".mwverified"), // Cx
				(8512, ".mwsession"), // CY
				(8522, "tools"), // Cy
				(8527, "7zip"), // CZ
				(8531, "7za.exe"), // Cz
				(8538, "7z.exe"), // cA
				(8544, "7z.dll"), // ca
				(8550, "7-Zip"), // cB
				(8555, "برنامه 7-Zip پیدا نشد. پوشه tools\\7zip همراه لانچر را بازگردانید یا 7-Zip را در Program Files نصب کنید و دوباره تلاش کنید."), // cb
				(9858, " Error: \""), // cs
			})
			{
				// GetBytes counts UTF-8 bytes, not chars. Persian letters, « and » take two bytes
				// each, so "»." at 2479 fills 3 bytes and "RD" follows at 2482. Likewise "ID«" at
				// 5735 fills 4 bytes and "|" follows at 5739.
				Encoding.UTF8.GetBytes(text).CopyTo(slots, offset);
			}

			// The accessors below, in index order: their texts follow one another after the slots.
			var added = new StringBuilder();
			// This order fixes the offsets. Each accessor's offset is 11,493 plus the byte lengths
			// of every text before it, so inserting, removing or reordering one entry shifts every
			// later accessor. Repeated texts such as "version.dll" are stored once per entry, and
			// each copy has its own accessor.
			foreach (var text in new[]
			{
				noTrustedHash, // dh
				noTrustedHash, // dI
				noTrustedHash, // di
				noTrustedHash, // dJ
				noTrustedHash, // dj
				noTrustedHash, // dK
				noTrustedHash, // dk
				noTrustedHash, // dL
				"sider.dll", // dl
				"content.module.sider_mismatch", // dM
				"gate.dll", // dm
				"content.module.gate_mismatch", // dN
				"version.dll", // dn
				"winmm.dll", // dO
				"dinput8.dll", // do
				"d3d9.dll", // dP
				"d3d11.dll", // dp
				"dxgi.dll", // dQ
				"winhttp.dll", // dq
				"wininet.dll", // dR
				"dbghelp.dll", // dr
				"dsound.dll", // dS
				"xinput1_4.dll", // ds
				"xinput9_1_0.dll", // dT
				"opengl32.dll", // dt
				"msimg32.dll", // dU
				"hid.dll", // du
				"uxtheme.dll", // dV
				"dwmapi.dll", // dv
				"iphlpapi.dll", // dW
				"userenv.dll", // dw
				"DOTNET_", // dX
				"COMPlus_", // dx
				"CORECLR_", // dY
				"DOTNET_STARTUP_HOOKS", // dy
				"DOTNET_ADDITIONAL_DEPS", // dZ
				"COR_ENABLE_PROFILING", // dz
				"1", // EA
				"CORECLR_ENABLE_PROFILING", // Ea
				"DOTNET_EnableDiagnostics", // EB
				"hostfxr.dll", // Eb
				"hostpolicy.dll", // EC
				"version.dll", // Ec
				"winhttp.dll", // ED
				"dbghelp.dll", // Ed
				"StartupHook.dll", // EE
				"Microsoft.Diagnostics.NETCore.Client.dll", // Ee
				"dnlib.dll", // EF
				"0Harmony.dll", // Ef
				"revoked", // EG
				"expired", // Eg
				"refunded", // EH
				"unauthenticated", // Eh
				"device_mismatch", // EI
				"banned", // Ei
				"—", // fA
				"Bearer", // gi
				"free", // gz
				"بدون عنوان", // Ha
				" is not possible while the game is starting or running.", // iM
				"Copied option files of \"", // im
				"\" to \"", // iN
				"Could not copy option files of \"", // in
				"l", // jn
				"-slt", // jO
				"-ba", // jo
				"-sccUTF-8", // jP
				"-p-", // jp
				"--", // jQ
				"فهرست فایل‌های بسته با 7-Zip خوانده نشد؛ کد خروج ", // jq
				"Path = ", // jR
				"Size = ", // jr
				"Attributes = ", // jS
				"Folder = ", // js
				"+", // jT
				"DEBUGGER", // jt
				"api/launcher/security/events", // jU
				"Security events rejected (422); queue cleared: ", // ju
				"Security events upload failed (HTTP ", // jV
				"); pending: ", // jv
				"Security events uploaded: ", // jW
				"Security events flush failed: \"", // jw
				"برای این محصول دسترسی معتبری ندارید.", // jX
				"Direct links for access ", // jx
				": files=", // jY
				"with_url=", // jy
				"present=", // jZ
				", folder \"", // jz
				"api/launcher/access/", // Lw
				"/files/", // LX
				"/prepare-download", // Lx
				"X-Download-Session", // LY
				"download_identity_changed", // Ly
				"فایل روی سرور تغییر کرده است؛ دانلود از ابتدا انجام می‌شود.", // LZ
				"download_session_expired", // Lz
				"نشست دانلود منقضی شد؛ نشست تازه‌ای گرفته می‌شود.", // lA
				"آماده‌سازی دانلود موقتاً ناموفق بود: ", // la
				"آماده‌سازی دانلود ناموفق بود (HTTP ", // lB
				"): ", // lb
				"پاسخ آماده‌سازی دانلود خالی بود.", // lC
				"Rejected download URL for ", // lc
				": scheme \"", // lD
				"سرور نشانی دانلود نامعتبری فرستاد.", // ld
				"/mods/", // lE
				"فایل مود روی سرور تغییر کرده است؛ دانلود از ابتدا انجام می‌شود.", // le
				"نشست دانلود مود منقضی شد؛ نشست تازه‌ای گرفته می‌شود.", // lF
				"آماده‌سازی دانلود مود موقتاً ناموفق بود: ", // lf
				"آماده‌سازی دانلود مود ناموفق بود (HTTP ", // lG
				"پاسخ آماده‌سازی دانلود مود خالی بود.", // lg
				"/updates/", // lH
				"فایل به‌روزرسانی روی سرور تغییر کرده است؛ دانلود از ابتدا انجام می‌شود.", // lh
				"نشست دانلود به‌روزرسانی منقضی شد؛ نشست تازه‌ای گرفته می‌شود.", // lI
				"آماده‌سازی دانلود به‌روزرسانی موقتاً ناموفق بود: ", // li
				"آماده‌سازی دانلود به‌روزرسانی ناموفق بود (HTTP ", // lJ
				"پاسخ آماده‌سازی دانلود به‌روزرسانی خالی بود.", // lj
				"Content key has an unexpected length.", // CcE
				".content-key-handshake", // CcF
				".v1", // CcG
				"veto: ", // CcH
				"-DEBUGGER-ATTACHED", // CcI
				"-RUNTIME-VETO", // CcJ
				"-INTEGRITY-VETO", // CcK
				"api-error «", // CcZ
				"debugger", // CMethod
				"runtime", // CBuffer
			})
			{
				// No separator is added, so the boundaries between texts exist only in the lengths
				// passed to dke.
				added.Append(text);
			}

			// The slot block comes first, so the first appended text begins at byte 11,493.
			dkc = [.. slots, .. Encoding.UTF8.GetBytes(added.ToString())];
			// Indexed by the first argument of each dke call. The highest index is 20,383 in
			// CBuffer, so the array needs at least 20,384 entries. Every entry starts null, which
			// sends each accessor to dke on its first call.
			dkd = new string[20384];
		}

		public static string dh()
		{
			// Offset 11,493 and length 64 match the first appended entry.
			return dkd[379] ?? dke(379, 11493, 64);
		}

		public static string dI()
		{
			return dkd[380] ?? dke(380, 11557, 64);
		}

		public static string di()
		{
			return dkd[381] ?? dke(381, 11621, 64);
		}

		public static string dJ()
		{
			return dkd[382] ?? dke(382, 11685, 64);
		}

		public static string dj()
		{
			return dkd[383] ?? dke(383, 11749, 64);
		}

		public static string dK()
		{
			return dkd[384] ?? dke(384, 11813, 64);
		}

		public static string dk()
		{
			return dkd[385] ?? dke(385, 11877, 64);
		}

		public static string dL()
		{
			return dkd[386] ?? dke(386, 11941, 64);
		}

		public static string dl()
		{
			// 12,005 = 11,493 + 8 × 64, right after the eight 64-byte entries.
			return dkd[387] ?? dke(387, 12005, 9);
		}

		public static string dM()
		{
			return dkd[388] ?? dke(388, 12014, 29);
		}

		public static string dm()
		{
			return dkd[389] ?? dke(389, 12043, 8);
		}

		public static string dN()
		{
			return dkd[390] ?? dke(390, 12051, 28);
		}

		public static string dn()
		{
			return dkd[391] ?? dke(391, 12079, 11);
		}

		public static string dO()
		{
			return dkd[392] ?? dke(392, 12090, 9);
		}

		public static string @do()
		{
			return dkd[393] ?? dke(393, 12099, 11);
		}

		public static string dP()
		{
			return dkd[394] ?? dke(394, 12110, 8);
		}

		public static string dp()
		{
			return dkd[395] ?? dke(395, 12118, 9);
		}

		public static string dQ()
		{
			return dkd[396] ?? dke(396, 12127, 8);
		}

		public static string dq()
		{
			return dkd[397] ?? dke(397, 12135, 11);
		}

		public static string dR()
		{
			return dkd[398] ?? dke(398, 12146, 11);
		}

		public static string dr()
		{
			return dkd[399] ?? dke(399, 12157, 11);
		}

		public static string dS()
		{
			return dkd[400] ?? dke(400, 12168, 10);
		}

		public static string ds()
		{
			return dkd[401] ?? dke(401, 12178, 13);
		}

		public static string dT()
		{
			return dkd[402] ?? dke(402, 12191, 15);
		}

		public static string dt()
		{
			return dkd[403] ?? dke(403, 12206, 12);
		}

		public static string dU()
		{
			return dkd[404] ?? dke(404, 12218, 11);
		}

		public static string du()
		{
			return dkd[405] ?? dke(405, 12229, 7);
		}

		public static string dV()
		{
			return dkd[406] ?? dke(406, 12236, 11);
		}

		public static string dv()
		{
			return dkd[407] ?? dke(407, 12247, 10);
		}

		public static string dW()
		{
			return dkd[408] ?? dke(408, 12257, 12);
		}

		public static string dw()
		{
			return dkd[409] ?? dke(409, 12269, 11);
		}

		public static string dX()
		{
			return dkd[410] ?? dke(410, 12280, 7);
		}

		public static string dx()
		{
			return dkd[411] ?? dke(411, 12287, 8);
		}

		public static string dY()
		{
			return dkd[412] ?? dke(412, 12295, 8);
		}

		public static string dy()
		{
			return dkd[413] ?? dke(413, 12303, 20);
		}

		public static string dZ()
		{
			return dkd[414] ?? dke(414, 12323, 22);
		}

		public static string dz()
		{
			return dkd[415] ?? dke(415, 12345, 20);
		}

		public static string EA()
		{
			return dkd[416] ?? dke(416, 12365, 1);
		}

		public static string Ea()
		{
			return dkd[417] ?? dke(417, 12366, 24);
		}

		public static string EB()
		{
			return dkd[418] ?? dke(418, 12390, 24);
		}

		public static string Eb()
		{
			return dkd[419] ?? dke(419, 12414, 11);
		}

		public static string EC()
		{
			return dkd[420] ?? dke(420, 12425, 14);
		}

		public static string Ec()
		{
			return dkd[421] ?? dke(421, 12439, 11);
		}

		public static string ED()
		{
			return dkd[422] ?? dke(422, 12450, 11);
		}

		public static string Ed()
		{
			return dkd[423] ?? dke(423, 12461, 11);
		}

		public static string EE()
		{
			return dkd[424] ?? dke(424, 12472, 15);
		}

		public static string Ee()
		{
			return dkd[425] ?? dke(425, 12487, 40);
		}

		public static string EF()
		{
			return dkd[426] ?? dke(426, 12527, 9);
		}

		public static string Ef()
		{
			return dkd[427] ?? dke(427, 12536, 12);
		}

		public static string EG()
		{
			return dkd[428] ?? dke(428, 12548, 7);
		}

		public static string Eg()
		{
			return dkd[429] ?? dke(429, 12555, 7);
		}

		public static string EH()
		{
			return dkd[430] ?? dke(430, 12562, 8);
		}

		public static string Eh()
		{
			return dkd[431] ?? dke(431, 12570, 15);
		}

		public static string EI()
		{
			return dkd[432] ?? dke(432, 12585, 15);
		}

		public static string Ei()
		{
			return dkd[433] ?? dke(433, 12600, 6);
		}

		public static string fA()
		{
			// Length 3 because "—" is one char but three UTF-8 bytes.
			return dkd[572] ?? dke(572, 12606, 3);
		}

		public static string gi()
		{
			return dkd[693] ?? dke(693, 12609, 6);
		}

		public static string gz()
		{
			return dkd[727] ?? dke(727, 12615, 4);
		}

		public static string Ha()
		{
			// 19 bytes: nine Persian letters at two bytes each, plus one space.
			return dkd[729] ?? dke(729, 12619, 19);
		}

		public static string iM()
		{
			return dkd[908] ?? dke(908, 12638, 55);
		}

		public static string im()
		{
			return dkd[909] ?? dke(909, 12693, 24);
		}

		public static string iN()
		{
			return dkd[910] ?? dke(910, 12717, 6);
		}

		public static string @in()
		{
			return dkd[911] ?? dke(911, 12723, 32);
		}

		public static string jn()
		{
			return dkd[1015] ?? dke(1015, 12755, 1);
		}

		public static string jO()
		{
			return dkd[1016] ?? dke(1016, 12756, 4);
		}

		public static string jo()
		{
			return dkd[1017] ?? dke(1017, 12760, 3);
		}

		public static string jP()
		{
			return dkd[1018] ?? dke(1018, 12763, 9);
		}

		public static string jp()
		{
			return dkd[1019] ?? dke(1019, 12772, 3);
		}

		public static string jQ()
		{
			return dkd[1020] ?? dke(1020, 12775, 2);
		}

		public static string jq()
		{
			return dkd[1021] ?? dke(1021, 12777, 85);
		}

		public static string jR()
		{
			return dkd[1022] ?? dke(1022, 12862, 7);
		}

		public static string jr()
		{
			return dkd[1023] ?? dke(1023, 12869, 7);
		}

		public static string jS()
		{
			return dkd[1024] ?? dke(1024, 12876, 13);
		}

		public static string js()
		{
			return dkd[1025] ?? dke(1025, 12889, 9);
		}

		public static string jT()
		{
			return dkd[1026] ?? dke(1026, 12898, 1);
		}

		public static string jt()
		{
			return dkd[1027] ?? dke(1027, 12899, 8);
		}

		public static string jU()
		{
			return dkd[1028] ?? dke(1028, 12907, 28);
		}

		public static string ju()
		{
			return dkd[1029] ?? dke(1029, 12935, 47);
		}

		public static string jV()
		{
			return dkd[1030] ?? dke(1030, 12982, 36);
		}

		public static string jv()
		{
			return dkd[1031] ?? dke(1031, 13018, 12);
		}

		public static string jW()
		{
			return dkd[1032] ?? dke(1032, 13030, 26);
		}

		public static string jw()
		{
			return dkd[1033] ?? dke(1033, 13056, 31);
		}

		public static string jX()
		{
			return dkd[1034] ?? dke(1034, 13087, 66);
		}

		public static string jx()
		{
			return dkd[1035] ?? dke(1035, 13153, 24);
		}

		public static string jY()
		{
			return dkd[1036] ?? dke(1036, 13177, 8);
		}

		public static string jy()
		{
			return dkd[1037] ?? dke(1037, 13185, 9);
		}

		public static string jZ()
		{
			return dkd[1038] ?? dke(1038, 13194, 8);
		}

		public static string jz()
		{
			return dkd[1039] ?? dke(1039, 13202, 10);
		}

		public static string Lw()
		{
			return dkd[1189] ?? dke(1189, 13212, 20);
		}

		public static string LX()
		{
			return dkd[1190] ?? dke(1190, 13232, 7);
		}

		public static string Lx()
		{
			return dkd[1191] ?? dke(1191, 13239, 17);
		}

		public static string LY()
		{
			return dkd[1192] ?? dke(1192, 13256, 18);
		}

		public static string Ly()
		{
			return dkd[1193] ?? dke(1193, 13274, 25);
		}

		public static string LZ()
		{
			return dkd[1194] ?? dke(1194, 13299, 108);
		}

		public static string Lz()
		{
			return dkd[1195] ?? dke(1195, 13407, 24);
		}

		public static string lA()
		{
			return dkd[1196] ?? dke(1196, 13431, 90);
		}

		public static string la()
		{
			return dkd[1197] ?? dke(1197, 13521, 69);
		}

		public static string lB()
		{
			return dkd[1198] ?? dke(1198, 13590, 61);
		}

		public static string lb()
		{
			return dkd[1199] ?? dke(1199, 13651, 3);
		}

		public static string lC()
		{
			return dkd[1200] ?? dke(1200, 13654, 60);
		}

		public static string lc()
		{
			return dkd[1201] ?? dke(1201, 13714, 26);
		}

		public static string lD()
		{
			return dkd[1202] ?? dke(1202, 13740, 10);
		}

		public static string ld()
		{
			return dkd[1203] ?? dke(1203, 13750, 63);
		}

		public static string lE()
		{
			return dkd[1204] ?? dke(1204, 13813, 6);
		}

		public static string le()
		{
			return dkd[1205] ?? dke(1205, 13819, 115);
		}

		public static string lF()
		{
			return dkd[1206] ?? dke(1206, 13934, 97);
		}

		public static string lf()
		{
			return dkd[1207] ?? dke(1207, 14031, 76);
		}

		public static string lG()
		{
			return dkd[1208] ?? dke(1208, 14107, 68);
		}

		public static string lg()
		{
			return dkd[1209] ?? dke(1209, 14175, 67);
		}

		public static string lH()
		{
			return dkd[1210] ?? dke(1210, 14242, 9);
		}

		public static string lh()
		{
			return dkd[1211] ?? dke(1211, 14251, 132);
		}

		public static string lI()
		{
			return dkd[1212] ?? dke(1212, 14383, 114);
		}

		public static string li()
		{
			return dkd[1213] ?? dke(1213, 14497, 93);
		}

		public static string lJ()
		{
			return dkd[1214] ?? dke(1214, 14590, 85);
		}

		public static string lj()
		{
			return dkd[1215] ?? dke(1215, 14675, 84);
		}

		public static string CcE()
		{
			// The cache indexes jump here and step by two, while byte offsets stay contiguous:
			// 14,759 is lj's offset 14,675 plus its 84 bytes.
			return dkd[11084] ?? dke(11084, 14759, 37);
		}

		public static string CcF()
		{
			return dkd[11086] ?? dke(11086, 14796, 22);
		}

		public static string CcG()
		{
			return dkd[11088] ?? dke(11088, 14818, 3);
		}

		public static string CcH()
		{
			return dkd[11090] ?? dke(11090, 14821, 6);
		}

		public static string CcI()
		{
			return dkd[11092] ?? dke(11092, 14827, 18);
		}

		public static string CcJ()
		{
			return dkd[11094] ?? dke(11094, 14845, 13);
		}

		public static string CcK()
		{
			return dkd[11096] ?? dke(11096, 14858, 15);
		}

		public static string CcZ()
		{
			return dkd[11126] ?? dke(11126, 14873, 12);
		}

		public static string CMethod()
		{
			// Indexes 20,382 and 20,383 are the last two entries dkd can hold. Any index above
			// 20,383 needs a larger array.
			return dkd[20382] ?? dke(20382, 14885, 8);
		}

		public static string CBuffer()
		{
			return dkd[20383] ?? dke(20383, 14893, 7);
		}
	}
}
