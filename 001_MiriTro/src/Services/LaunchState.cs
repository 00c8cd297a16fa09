/*
 * Five launch states numbered in order from zero; Idle is the default.
 */
namespace MiriTro.Services;

public enum LaunchState
{
    Idle = 0,
    Preparing = 1,
    Launching = 2,
    Loading = 3,
    Running = 4
}
