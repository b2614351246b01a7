using System.Reflection;

namespace Goaheadinator.Services;

public static class AppUpdateService
{
    /// <summary>
    /// The build's Version as major.minor.patch, e.g. "1.0.0".
    /// </summary>
    public static string DisplayVersion { get; } =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
}
