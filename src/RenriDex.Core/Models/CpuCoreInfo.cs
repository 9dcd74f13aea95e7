/*
 * Immutable per-logical-processor record; CoreIndex and HasSharedThread default to 0 and false.
 */
namespace RenriDex.Core.Models;

public sealed record CpuCoreInfo(
    int LogicalIndex,
    int Group,
    byte EfficiencyClass,
    bool IsPerformanceCore,
    int CoreIndex = 0,
    bool HasSharedThread = false);
