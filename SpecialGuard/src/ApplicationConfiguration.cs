namespace SpecialGuard;

/// <summary>
/// The start-up settings that .NET 6 generates for a Windows Forms project.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
