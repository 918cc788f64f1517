/*
 * Shows modal Windows dialogs: a three-way save prompt, an open picker for a single .json file,
 * and a save picker whose wording and file type the caller supplies. Each call blocks until the
 * user answers, and both pickers return the chosen path, or null when the dialog closes without
 * OK.
 */
namespace JustTotals;

using System.Windows.Forms;

/// <summary>
/// Shows real Windows dialogs for save prompts and JSON exchange.
/// </summary>
public sealed class NativeDocumentDialogs : IDocumentDialogs
{
    public DialogResult ConfirmSave(IWin32Window? owner)
    {
        // Yes is the default button, and the caller receives Yes, No or Cancel unchanged to decide
        // whether to continue.
        return MessageBox.Show(owner, "Save your changes before continuing?", "Keep your work",
            MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
    }

    public string? Open(IWin32Window? owner)
    {
        using OpenFileDialog dialog = new()
        {
            Title = "Open a JustTotals spreadsheet",
            Filter = "JustTotals spreadsheets (*.json)|*.json",
            CheckFileExists = true,
            Multiselect = false
        };
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.FileName : null;
    }

    public string? Save(IWin32Window? owner, string title, string filter, string suggestedName, string extension)
    {
        using SaveFileDialog dialog = new()
        {
            Title = title,
            Filter = filter,
            FileName = suggestedName,
            DefaultExt = extension,
            AddExtension = true,
            OverwritePrompt = true
        };
        // With AddExtension set, the given extension is appended when the typed name has none.
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.FileName : null;
    }
}
