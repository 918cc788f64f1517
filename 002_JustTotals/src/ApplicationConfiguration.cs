using System.Windows.Forms;

// Standard visual-style, text-rendering and per-monitor DPI setup run at startup.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // These calls must run before any window is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
