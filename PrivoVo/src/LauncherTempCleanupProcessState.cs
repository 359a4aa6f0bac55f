/*
 * Internal enum of four process states, fixed at values 0 to 3.
 */
namespace PrivoVo;

internal enum LauncherTempCleanupProcessState
{
    Running = 0,
    Exited = 1,
    PidReused = 2,
    Unknown = 3
}
