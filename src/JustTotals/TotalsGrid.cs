using System;
using System.Windows.Forms;

namespace JustTotals
{
    /// <summary>A normal grid plus a few keyboard shortcuts.</summary>
    public sealed class TotalsGrid : DataGridView
    {
        /// <summary>Someone wants a new row.</summary>
        public event Action? AddRowRequested;

        /// <summary>Copy.</summary>
        public event Action? CopyRequested;

        /// <summary>Paste.</summary>
        public event Action? PasteRequested;

        /// <summary>Clear cells.</summary>
        public event Action? ClearRequested;

        /// <summary>Handle the Copy, Paste and Clear shortcut keys when no cell is being edited.</summary>
        /// <param name="msg">msg.</param>
        /// <param name="keyData">keyData.</param>
        /// <returns>True when the key was handled.</returns>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Only outside edit mode, so Ctrl+C, Ctrl+V and Delete inside a cell editor still act
            // on the editor's own text.
            if (!IsCurrentCellInEditMode)
            {
                if (keyData == (Keys.Control | Keys.C))
                {
                    CopyRequested?.Invoke();
                    return true;
                }
                if (keyData == (Keys.Control | Keys.V))
                {
                    PasteRequested?.Invoke();
                    return true;
                }
                if (keyData == Keys.Delete)
                {
                    ClearRequested?.Invoke();
                    return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>Handle Tab at the last cell and Enter on the last row by adding a row.</summary>
        /// <param name="keyData">keyData.</param>
        /// <returns>True when the key was handled.</returns>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Tab adds a row only from the last column of the last row. With no current cell, as
            // in an empty grid, the pattern fails and the key falls through.
            if (CurrentCell is { RowIndex: var rowIndex, ColumnIndex: var columnIndex }
                && keyData == Keys.Tab
                && rowIndex == RowCount - 1
                && columnIndex == ColumnCount - 1)
            {
                // Close the cell editor before asking for a new row.
                EndEdit();

                // Hand authorship of the new row to the grid's host.
                AddRowRequested?.Invoke();

                // Restart in the first cell of the new last row.
                CurrentCell = this[0, RowCount - 1];
                // Returning true stops the grid's own Tab move, which would otherwise leave the
                // new first cell.
                return true;
            }

            // Enter on any column of the last row adds a row, but the current cell is left where
            // the host's new row puts it.
            if (CurrentCell is { RowIndex: var enterRowIndex }
                && keyData == Keys.Enter && enterRowIndex == RowCount - 1)
            {
                // Close the cell editor before changing the sheet.
                EndEdit();

                // Create the next row for the typist.
                AddRowRequested?.Invoke();
                return true;
            }

            return base.ProcessDialogKey(keyData);
        }

        /// <summary>Keep adding rows when Tab or Enter leaves the last row.</summary>
        /// <param name="e">e.</param>
        /// <returns>True when the key was handled.</returns>
        protected override bool ProcessDataGridViewKey(KeyEventArgs e)
        {
            // Shift+Tab and Shift+Enter are excluded so backward movement keeps its default
            // behaviour. Enter qualifies on any column, Tab only on the last column.
            if (
                (e.KeyCode == Keys.Tab && !e.Shift
                || e.KeyCode == Keys.Enter && !e.Shift)
                && CurrentCell is { RowIndex: var rowIndex, ColumnIndex: var columnIndex }
                && rowIndex == RowCount - 1
                && (e.KeyCode == Keys.Enter || columnIndex == ColumnCount - 1))
            {
                // Put the next appended row on the first cell when Tab was the advance key.
                int startingColumnIndex = e.KeyCode == Keys.Tab ? 0 : columnIndex;

                // Close the cell editor before asking for a new row.
                EndEdit();

                // Hand authorship of the new row to the grid's host.
                AddRowRequested?.Invoke();

                // Move to the chosen cell of the new last row.
                CurrentCell = this[startingColumnIndex, RowCount - 1];
                // If the host added no row, the selected cell is on the same last row.
                return true;
            }

            return base.ProcessDataGridViewKey(e);
        }
    }
}
