namespace FenleRo.Tray;

/// <summary>
/// The .NET 6 WinForms generator writes this class; net48 has no generator, so it is written here.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
