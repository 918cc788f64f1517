using System.Windows.Forms;

namespace JustTotals
{
    /// <summary>A small wrapper around the Windows clipboard.</summary>
    public interface ICellClipboard { IDataObject Read(); void Write(DataObject data); }

    /// <summary>Wraps the save prompt and the open and save file dialogs.</summary>
    public interface IDocumentDialogs
    {
        /// <summary>Ask whether to save the document.</summary>
        /// <param name="owner">owner.</param>
        /// <returns>The user's choice.</returns>
        DialogResult ConfirmSave(IWin32Window owner);

        /// <summary>Open.</summary>
        /// <param name="owner">owner.</param>
        /// <returns>The chosen path, or null.</returns>
        string? Open(IWin32Window owner);

        /// <summary>Save.</summary>
        /// <param name="owner">owner.</param>
        /// <param name="title">title.</param>
        /// <param name="filter">filter.</param>
        /// <param name="suggestedName">suggestedName.</param>
        /// <param name="extension">extension.</param>
        /// <returns>The chosen path, or null.</returns>
        string? Save(IWin32Window owner, string title, string filter, string suggestedName, string extension);
    }
}
