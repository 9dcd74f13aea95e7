/*
 * Records for the outcome of CPU compatibility and timing changes, each with a message and an
 * optional native error code.
 */
namespace RenriDex.Infrastructure.Runtime;

internal sealed record CpuCompatibilityApplyResult(
    CpuCompatibilityApplyStatus Status,
    int SelectedCpuCount,
    byte? SelectedEfficiencyClass,
    string? Strategy,
    string Message,
    int? NativeErrorCode = null);

internal sealed record CpuTimingApplyResult(
    bool PriorityApplied,
    bool PowerThrottlingDisabled,
    string? Detail,
    string Message,
    int? NativeErrorCode)
{
    /// <summary>
    /// Both flags are false, the detail is fixed to process-unresolved, and there is no native
    /// code.
    /// </summary>
    public static CpuTimingApplyResult Failed(string message) =>
        new(false, false, "process-unresolved", message, null);
}
