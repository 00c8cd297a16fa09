/*
 * Four launch issue codes with fixed values; None is zero and the default.
 */
namespace MiriTro.Services;

public enum LaunchIssue
{
    None = 0,
    NoBuild = 1,
    NoCredentials = 2,
    Busy = 3
}
