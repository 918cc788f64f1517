using System.Windows.Forms;

// Standard visual-style and text-rendering setup run at startup.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // These calls must run before any window is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
