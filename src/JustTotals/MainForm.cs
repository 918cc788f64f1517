namespace JustTotals;

using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// The main window: one sheet shown in a TotalsGrid, with the File and Edit menus.
/// </summary>
public sealed class MainForm : Form
{
    // The stored text of copied cells, so that a paste brings back the markers, not their totals.
    private const string CellsFormat = "JustTotals.Cells";
    private readonly ICellClipboard clipboard;
    private readonly IDocumentDialogs dialogs;
    private readonly TotalsGrid grid = new() { Dock = DockStyle.Fill, VirtualMode = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false };
    private Sheet sheet = new();
    // The sheet's own file: the one it was opened from, started with or last saved to.
    private string? path;
    private bool changed;

    public MainForm(string? path) : this(path, new NativeCellClipboard(), new NativeDocumentDialogs()) { }

    public MainForm(string? path, ICellClipboard clipboard, IDocumentDialogs dialogs)
    {
        this.clipboard = clipboard;
        this.dialogs = dialogs;
        Text = "JustTotals";
        Width = 640; Height = 480;
        // The grid keeps no values of its own: a cell's value is the stored text, and it shows
        // the sheet's display text, so a marker shows its total while its editor shows the marker.
        grid.CellValueNeeded += (_, e) => e.Value = sheet[e.RowIndex, e.ColumnIndex];
        grid.CellFormatting += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex >= 0) { e.Value = sheet.Display(e.RowIndex, e.ColumnIndex); e.FormattingApplied = true; } };
        grid.CellValuePushed += (_, e) => {
            sheet[e.RowIndex, e.ColumnIndex] = e.Value as string ?? "";
            changed = true;
            // Every total below the edited cell may change.
            grid.InvalidateColumn(e.ColumnIndex);
        };
        grid.AddRowRequested += () => Run(() => { sheet.Resize(sheet.RowCount + 1, sheet.ColumnCount); changed = true; });
        grid.CopyRequested += () => Run(Copy);
        grid.PasteRequested += () => Run(Paste);
        grid.ClearRequested += () => Run(Clear);
        var menu = new MenuStrip();
        menu.Items.Add(new ToolStripMenuItem("&File", null,
            Item("&New", () => { if (KeepWork()) Replace(new Sheet(), null); }),
            Item("&Open…", () => { if (KeepWork() && dialogs.Open(this) is string file) Open(file); }),
            Item("&Save", () => Save()),
            Item("Save &As…", () => SaveAs()),
            Item("&Export CSV…", ExportCsv)));
        menu.Items.Add(new ToolStripMenuItem("&Edit", null,
            Item("Remove &Rows", () => Remove(rows: true)),
            Item("Remove &Columns", () => Remove(rows: false)),
            Item("Re&name Column…", RenameColumn),
            Item("Resi&ze Sheet…", ResizeSheet)));
        Controls.Add(grid);
        Controls.Add(menu);
        MainMenuStrip = menu;
        FormClosing += (_, e) => e.Cancel = !Run(KeepWork);
        // Run also fits the grid to the sheet, the new one or the one opened.
        Run(() => { if (path != null) Open(path); });
    }

    private ToolStripMenuItem Item(string text, Action action) => new(text, null, (_, _) => Run(action));

    private void Run(Action action) => Run(() => { action(); return true; });

    /// <summary>Runs one job; an error that it expects is shown, and the job stops there.</summary>
    private bool Run(Func<bool> action)
    {
        // A typed cell is stored before the job runs.
        grid.EndEdit();
        try { return action(); }
        catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException) {
            MessageBox.Show(this, error.Message, "JustTotals", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        } finally { ShowSheet(); }
    }

    /// <summary>Makes the grid follow the sheet's size and headings, and redraws its cells.</summary>
    private void ShowSheet()
    {
        // Columns are alike but for their headings, so only the last ones are added or removed.
        while (grid.ColumnCount > sheet.ColumnCount) grid.Columns.RemoveAt(grid.ColumnCount - 1);
        while (grid.ColumnCount < sheet.ColumnCount) grid.Columns.Add(new DataGridViewColumn(new RawTextCell()) { SortMode = DataGridViewColumnSortMode.NotSortable });
        for (int c = 0; c < sheet.ColumnCount; c++) grid.Columns[c].HeaderText = sheet.Headings[c];
        grid.RowCount = sheet.RowCount;
        grid.Invalidate();
    }

    private DataGridViewCell[] Selected() => grid.SelectedCells.Cast<DataGridViewCell>().ToArray();

    private void Copy()
    {
        var cells = Selected();
        if (cells.Length == 0) return;
        int top = cells.Min(x => x.RowIndex), left = cells.Min(x => x.ColumnIndex);
        int rows = cells.Max(x => x.RowIndex) - top + 1, columns = cells.Max(x => x.ColumnIndex) - left + 1;
        // Other programs get the shown values; JustTotals gets the stored text.
        var data = new DataObject(DataFormats.UnicodeText, Delimited.ToTsv(sheet.Rectangle(top, left, rows, columns, calculated: true)));
        data.SetData(CellsFormat, Delimited.ToTsv(sheet.Rectangle(top, left, rows, columns)));
        clipboard.Write(data);
    }

    private void Paste()
    {
        var cells = Selected();
        var data = clipboard.Read();
        var text = data?.GetData(CellsFormat) as string ?? data?.GetData(DataFormats.UnicodeText, true) as string;
        if (cells.Length == 0 || text == null) return;
        changed |= sheet.Paste(cells.Min(x => x.RowIndex), cells.Min(x => x.ColumnIndex), Delimited.FromTsv(text));
    }

    private void Clear()
    {
        foreach (var cell in Selected()) {
            changed |= sheet[cell.RowIndex, cell.ColumnIndex] != "";
            sheet[cell.RowIndex, cell.ColumnIndex] = "";
        }
    }

    /// <summary>Removes the rows, or the columns, that hold selected cells.</summary>
    private void Remove(bool rows)
    {
        var cells = Selected();
        if (cells.Length == 0) return;
        if (rows) sheet.RemoveRows(cells.Select(x => x.RowIndex));
        else sheet.RemoveColumns(cells.Select(x => x.ColumnIndex));
        changed = true;
    }

    private void RenameColumn()
    {
        if (grid.CurrentCell is not { ColumnIndex: var column } || Ask("New column heading", sheet.Headings[column]) is not string heading) return;
        changed |= sheet.Rename(column, heading);
    }

    private void ResizeSheet()
    {
        if (Ask("Number of rows", sheet.RowCount.ToString()) is not string rowsText || Ask("Number of columns", sheet.ColumnCount.ToString()) is not string columnsText) return;
        // A size that is not a number is read as 0, which Resize rejects with the size message.
        int.TryParse(rowsText, out var rows);
        int.TryParse(columnsText, out var columns);
        if (rows == sheet.RowCount && columns == sheet.ColumnCount) return;
        sheet.Resize(rows, columns);
        changed = true;
    }

    /// <summary>Asks one question; null means cancelled.</summary>
    private string? Ask(string question, string answer)
    {
        using var prompt = new Form { Text = question, ClientSize = new System.Drawing.Size(300, 75), FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false };
        var box = new TextBox { Text = answer, Left = 10, Top = 10, Width = 280 };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 130, Top = 42 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 215, Top = 42 };
        prompt.Controls.AddRange(new Control[] { box, ok, cancel });
        prompt.AcceptButton = ok;
        prompt.CancelButton = cancel;
        return prompt.ShowDialog(this) == DialogResult.OK ? box.Text : null;
    }

    private void Open(string file) => Replace(SheetFiles.Open(file), file);

    private void Replace(Sheet next, string? file)
    {
        sheet = next;
        path = file;
        changed = false;
    }

    /// <summary>Asks before unsaved changes are lost; false stops the job.</summary>
    private bool KeepWork() => !changed || dialogs.ConfirmSave(this) switch {
        DialogResult.Yes => Save(),
        DialogResult.No => true,
        _ => false
    };

    private bool Save() => path == null ? SaveAs() : Write(path);

    private bool SaveAs() =>
        dialogs.Save(this, "Save the spreadsheet", "JustTotals spreadsheets (*.json)|*.json", Path.GetFileName(path) ?? "Sheet.json", "json") is string file && Write(file);

    /// <summary>Saves the sheet to the file, which becomes its own.</summary>
    private bool Write(string file)
    {
        SheetFiles.Write(file, sheet.ToJson());
        Replace(sheet, file);
        return true;
    }

    private void ExportCsv()
    {
        var file = dialogs.Save(this, "Export as CSV", "CSV files (*.csv)|*.csv", Path.GetFileNameWithoutExtension(path ?? "Sheet") + ".csv", "csv");
        if (file != null) SheetFiles.Write(file, sheet.ToCsv(), bom: true);
    }
}
