using System.Security.Principal;
using Microsoft.Win32;

namespace RenriDex.Infrastructure.Runtime;

internal enum CpuCompatibilityApplyStatus
{
    Applied,
    NotRequired,
    Failed,
}
