/// <summary>
/// Applies the standard visual-style, text-rendering and system-aware high-DPI defaults for the
/// application.
/// </summary>
internal static class ApplicationConfiguration {
    public static void Initialize() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
