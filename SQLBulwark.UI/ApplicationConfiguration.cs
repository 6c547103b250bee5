namespace SQLBulwark.UI;

/// <summary>
/// What the .NET 6+ source generator writes for WinForms projects, for net48: visual styles and
/// GDI+ text rendering as the default.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
