/*
 * Starts the Windows Forms app, shows an error box for failures on the UI thread instead of
 * letting the app close, and runs the main form with the first command-line argument as its file,
 * or null when there is none.
 */
using System;
using System.Windows.Forms;

namespace JustTotals
{
    /// <summary>The tiny entry point.</summary>
    internal static class Program
    {
        /// <summary>Starts the application, optionally opening the file named on the command line.</summary>
        /// <param name="args">args.</param>
        [STAThread]
        private static void Main(string[] args)
        {
            ApplicationConfiguration.Initialize();
            // This must come before any window is created; CatchException sends UI-thread
            // exceptions to ThreadException instead of ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) =>
            {
                MessageBox.Show(
                    "JustTotals could not finish that action. Your sheet is still in memory. Please try Save As to keep your work.\n\n" + e.Exception.Message,
                    "JustTotals",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            };
            Application.Run(new MainForm(args.Length == 0 ? null : args[0]));
        }
    }
}
