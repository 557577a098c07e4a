namespace FenleRo.Shared;

/// <summary>
/// Decides whether the tray shows the status window.
/// </summary>
public static class TrayLaunchPolicy
{
    /// <summary>
    /// "--background" always wins over "--show-status". Case is ignored, and with neither flag the
    /// status is not shown.
    /// </summary>
    public static bool ShouldShowStatus(string[] args)
    {
        return !args.Any(arg => string.Equals(arg, "--background", StringComparison.OrdinalIgnoreCase)) &&
               args.Any(arg => string.Equals(arg, "--show-status", StringComparison.OrdinalIgnoreCase));
    }
}
