using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Runtime;

internal enum CpuCompatibilityApplyStatus
{
    Applied,
    NotRequired,
    Failed,
}

/// <summary>The machine's logical processors, for the CPU fix and the manual choice of cores.</summary>
internal static class CpuCompatibilityService
{
    /// <summary>
    /// Asks Windows for one entry per physical core.
    /// </summary>
    private const int RelationProcessorCore = 0;
    /// <summary>
    /// Flag bit set when a physical core runs more than one logical processor.
    /// </summary>
    private const byte SmtFlag = 1;

    /// <summary>Each logical processor with its physical core and efficiency class (Windows reports both; elsewhere every core is a performance core).</summary>
    public static IReadOnlyList<CpuCoreInfo> GetCores()
    {
        // An empty or unreadable Windows answer falls back to the processor-count list below.
        if (OperatingSystem.IsWindows() && TryReadWindowsCores() is { Count: > 0 } cores)
        {
            // Windows gives a higher efficiency class to faster cores, so the highest class marks
            // performance cores. When every core reports 0, all are performance cores.
            var best = cores.Max(core => core.EfficiencyClass);
            return cores.Select(core => core with { IsPerformanceCore = core.EfficiencyClass == best }).OrderBy(core => core.LogicalIndex).ToArray();
        }

        // Each logical processor gets its own core index here, so the automatic choice picks every
        // processor and Apply returns NotRequired.
        return Enumerable.Range(0, Environment.ProcessorCount).Select(index => new CpuCoreInfo(index, 0, 0, true, index)).ToArray();
    }

    /// <summary>
    /// The CPU fix on a started process: the chosen logical processors, else the automatic choice (one logical processor
    /// of each physical performance core). Nothing changes when the choice is every processor.
    /// </summary>
    public static CpuCompatibilityApplyResult Apply(Process process, IReadOnlyList<int>? chosen)
    {
        // The core list is read again on every call, so a manual choice is checked against the
        // current machine.
        var cores = GetCores();
        var manual = chosen is { Count: > 0 };
        var strategy = manual ? "manual" : "performance-cores";
        // Manual indexes that do not exist here are dropped. The automatic choice keeps the first
        // logical processor of each physical performance core: 8 hyper-threaded performance cores
        // (16 logical) plus 8 efficiency cores give 8.
        var selected = manual
            ? cores.Where(core => chosen!.Contains(core.LogicalIndex)).ToArray()
            : cores.Where(core => core.IsPerformanceCore).GroupBy(core => core.CoreIndex).Select(core => core.First()).ToArray();
        // The efficiency class is reported only for the automatic choice.
        byte? efficiency = manual || selected.Length == 0 ? null : selected.Max(core => core.EfficiencyClass);
        if (selected.Length == 0)
        {
            return new(CpuCompatibilityApplyStatus.Failed, 0, null, strategy, "هسته‌های انتخاب‌شده در این سیستم نیستند؛ هسته‌ها را دوباره انتخاب کنید.");
        }

        if (selected.Length == cores.Count)
        {
            return new(CpuCompatibilityApplyStatus.NotRequired, selected.Length, efficiency, strategy, "همهٔ هسته‌ها در اختیار بازی است.");
        }

        try
        {
            // The affinity mask covers the first processor group, where a process starts.
            process.ProcessorAffinity = (nint)selected.Where(core => core.LogicalIndex < 64).Aggregate(0L, (mask, core) => mask | (1L << core.LogicalIndex));
            return new(CpuCompatibilityApplyStatus.Applied, selected.Length, efficiency, strategy, $"بازی روی {selected.Length} هسته اجرا شد.");
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or NotSupportedException)
        {
            return new(CpuCompatibilityApplyStatus.Failed, selected.Length, efficiency, strategy,
                "تنظیم هسته‌های CPU برای بازی ممکن نشد: " + exception.Message, (exception as Win32Exception)?.NativeErrorCode);
        }
    }

    /// <summary>
    /// Returns null when the size query or the read fails. The caller then falls back to
    /// Environment.ProcessorCount.
    /// </summary>
    private static List<CpuCoreInfo>? TryReadWindowsCores()
    {
        var length = 0;
        // The first call, with no buffer, only reports the byte count needed.
        GetLogicalProcessorInformationEx(RelationProcessorCore, IntPtr.Zero, ref length);
        if (length <= 0)
        {
            return null;
        }

        var buffer = Marshal.AllocHGlobal(length);
        try
        {
            if (!GetLogicalProcessorInformationEx(RelationProcessorCore, buffer, ref length))
            {
                return null;
            }

            var cores = new List<CpuCoreInfo>();
            // Entries vary in length, so each step advances by the entry's own Size. coreIndex
            // counts entries, one per physical core.
            for (int offset = 0, coreIndex = 0; offset < length; coreIndex++)
            {
                // SYSTEM_LOGICAL_PROCESSOR_INFORMATION_EX: Relationship, Size, then PROCESSOR_RELATIONSHIP
                // (Flags, EfficiencyClass, 20 reserved bytes, GroupCount, then GROUP_AFFINITY entries of a mask, a group and 3 reserved words).
                var entry = buffer + offset;
                var size = Marshal.ReadInt32(entry, 4);
                var flags = Marshal.ReadByte(entry, 8);
                var efficiency = Marshal.ReadByte(entry, 9);
                var groupCount = Marshal.ReadInt16(entry, 30);
                // A GROUP_AFFINITY is a pointer-sized mask plus four 16-bit words: 16 bytes on
                // 64-bit, 12 on 32-bit.
                var affinitySize = IntPtr.Size + 8;
                for (var group = 0; group < groupCount; group++)
                {
                    var affinity = entry + 32 + group * affinitySize;
                    var mask = (ulong)Marshal.ReadIntPtr(affinity);
                    var groupNumber = Marshal.ReadInt16(affinity, IntPtr.Size);
                    for (var bit = 0; bit < IntPtr.Size * 8; bit++)
                    {
                        if ((mask & (1UL << bit)) != 0)
                        {
                            // Logical index = group × 64 + bit. Example: bit 3 of group 1 is
                            // processor 67.
                            cores.Add(new CpuCoreInfo(groupNumber * 64 + bit, groupNumber, efficiency, true, coreIndex, (flags & SmtFlag) != 0));
                        }
                    }
                }

                offset += size;
            }

            return cores;
        }
        finally
        {
            // Freed on every path, including the early null return.
            Marshal.FreeHGlobal(buffer);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relationshipType, IntPtr buffer, ref int returnedLength);
}
