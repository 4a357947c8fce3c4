/*
 * Holds the application's display name and version as compile-time constants.
 */
namespace MiteDex.Core;

public static class AppInfo
{
    public const string Name = "MiteDex IT Helper";
    public const string Version = "1.0.0";
}
