/*
 * Drives the main window the way a user would. Each test builds MainForm through Start, with one
 * Doubles object standing in as both clipboard and dialogs, then types into the TotalsGrid, sends
 * keys through its non-public key handlers and clicks menu items by their text. It then checks
 * cells, headings, files on disk and how often the doubles were asked. Every test gets its own
 * temporary folder, which the constructor creates and Dispose deletes with all its contents after
 * disposing the form. Modal prompts are answered by a timer that is started before the click that
 * opens them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace JustTotals.Tests
{
    /// <summary>The clipboard and the dialogs that the window is handed, answering as set.</summary>
    public sealed class Doubles : ICellClipboard, IDocumentDialogs
    {
        /// <summary>
        /// Starts as an empty DataObject, so a paste before any copy reads that rather than null;
        /// Write replaces it wholesale, which is how copy tests read back what the grid wrote.
        /// </summary>
        public IDataObject Data = new DataObject();
        /// <summary>
        /// Every ConfirmSave call returns this; starting at No lets a job go on without saving
        /// unless a test changes it.
        /// </summary>
        public DialogResult Answer = DialogResult.No;
        public string? OpenPath, SavePath;
        /// <summary>
        /// Call counters, so tests can check how many times the window asked about unsaved changes
        /// or for a save location.
        /// </summary>
        public int Confirms, Saves;
        public IDataObject Read() => Data;
        public void Write(DataObject data) => Data = data;
        public DialogResult ConfirmSave(IWin32Window owner) { Confirms++; return Answer; }
        public string? Open(IWin32Window owner) => OpenPath;
        /// <summary>
        /// Title, filter, name and extension are ignored; a null SavePath acts as a cancelled save
        /// dialog.
        /// </summary>
        public string? Save(IWin32Window owner, string title, string filter, string suggestedName, string extension) { Saves++; return SavePath; }
    }

    /// <summary>The jobs, through the main window as Program starts it, with the keys and menus a user takes.</summary>
    public sealed class MainFormTests : IDisposable
    {
        private readonly Doubles doubles = new();
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Assigned by Start; Dispose relies on Start having run.
        /// </summary>
        private MainForm form = null!;
        private TotalsGrid grid = null!;

        public MainFormTests() => Directory.CreateDirectory(folder);

        public void Dispose()
        {
            form.Dispose();
            Directory.Delete(folder, true);
        }

        private void Start(string? path = null)
        {
            form = new MainForm(path, doubles, doubles);
            form.Show();
            // Single throws unless the form's top-level controls hold exactly one TotalsGrid.
            grid = form.Controls.OfType<TotalsGrid>().Single();
        }

        private void Type(int column, params string[] cells)
        {
            // Sets cell values directly, bypassing the editor, down the column from row 0:
            // cells[row] goes to grid[column, row].
            for (int row = 0; row < cells.Length; row++) grid[column, row].Value = cells[row];
        }

        /// <summary>
        /// FormattedValue is what the grid shows, so a marker cell reads back as its total while
        /// Value keeps the marker.
        /// </summary>
        private string Shown(int column, int row) => (string)grid[column, row].FormattedValue;

        private void Select(int column, params int[] rows)
        {
            // The first listed row becomes the current cell, which is where paste starts; the
            // listed rows are then added to the selection.
            grid.CurrentCell = grid[column, rows[0]];
            foreach (var row in rows) grid[column, row].Selected = true;
        }

        /// <summary>
        /// Reaches the grid's non-public key handlers by reflection and returns their bool, true
        /// when the key was handled.
        /// </summary>
        private bool Press(string method, params object[] args) =>
            (bool)typeof(TotalsGrid).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(grid, args);

        private void Press(Keys keys) => Press("ProcessCmdKey", new Message(), keys);

        /// <summary>
        /// Searches every top-level menu's drop-down items for the one whose text, with ampersand
        /// access markers removed, equals item; Single throws on no match or several.
        /// </summary>
        private void Click(string item) => form.MainMenuStrip.Items.OfType<ToolStripMenuItem>()
            .SelectMany(x => x.DropDownItems.OfType<ToolStripMenuItem>()).Single(x => x.Text.Replace("&", "") == item).PerformClick();

        /// <summary>Fills in and accepts the window's next prompts while they wait.</summary>
        private static void Answer(params string[] answers)
        {
            var left = new Queue<string>(answers);
            // A Windows Forms timer ticks on the UI thread, so it keeps firing while a modal
            // prompt runs its own message loop and Click is blocked.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (_, _) => {
                // The prompt is the first visible open form with an AcceptButton, so the main
                // window must not have one; ticks with no prompt showing do nothing.
                if (Application.OpenForms.OfType<Form>().FirstOrDefault(x => x.Visible && x.AcceptButton != null) is not { } prompt) return;
                prompt.Controls.OfType<TextBox>().Single().Text = left.Dequeue();
                prompt.AcceptButton!.PerformClick();
                // Each tick answers one prompt; the timer stops only after the last answer is
                // used.
                if (left.Count == 0) timer.Dispose();
            };
            timer.Start();
        }

        private string SavedSheet()
        {
            var sheet = new Sheet(2, 2);
            // Sheet indexes row then column, unlike the grid: this is row 1, column 0, read back
            // below as grid[0, 1].
            sheet[1, 0] = "kept";
            sheet.Rename(1, "Prices");
            var path = Path.Combine(folder, "saved.json");
            SheetFiles.Write(path, sheet.ToJson());
            return path;
        }

        [Fact]
        public void StartsOnANewSheet()
        {
            Start();
            Assert.Equal("JustTotals", form.Text);
            // A new sheet has three numbered columns and twelve rows.
            Assert.Equal(new[] { "Column 1", "Column 2", "Column 3" }, grid.Columns.Cast<DataGridViewColumn>().Select(x => x.HeaderText));
            Assert.Equal(12, grid.RowCount);
        }

        [Fact]
        public void StartsWithTheSheetNamed()
        {
            Start(SavedSheet());
            Assert.Equal(2, grid.RowCount);
            Assert.Equal("Prices", grid.Columns[1].HeaderText);
            Assert.Equal("kept", grid[0, 1].Value);
        }

        [Fact]
        public void EditorShowsTheStoredText()
        {
            Start();
            Type(0, " 5 ", "#sum");
            Assert.Equal(" 5 ", grid[0, 0].Value);
            // The stored value keeps its spaces, and the marker under 5 shows 5.
            Assert.Equal("5", Shown(0, 1));
            grid.CurrentCell = grid[0, 1];
            Assert.True(grid.BeginEdit(false));
            // The editor opens on the raw marker, not the shown total.
            Assert.Equal("#sum", grid.EditingControl.Text);
        }

        [Fact]
        public void TotalsFollowTheCells()
        {
            Start();
            Type(0, "5", "7", "#Sum");
            Assert.Equal("12", Shown(0, 2));
            grid[0, 1].Value = "8";
            Assert.Equal("13", Shown(0, 2));
        }

        [Fact]
        public void TabOnTheLastCellAndEnterOnTheLastRowAddRows()
        {
            Start();
            // Column 2, row 11 is the last cell of a new 12 by 3 sheet. Tab there adds row 12 and
            // moves to its first column; Enter on that new last row adds another.
            grid.CurrentCell = grid[2, 11];
            Assert.True(Press("ProcessDialogKey", Keys.Tab));
            Assert.Equal(13, grid.RowCount);
            Assert.Equal(new[] { 0, 12 }, new[] { grid.CurrentCell.ColumnIndex, grid.CurrentCell.RowIndex });
            Assert.True(Press("ProcessDialogKey", Keys.Enter));
            Assert.Equal(14, grid.RowCount);
        }

        [Fact]
        public void CopyGivesShownValuesToOthersAndMarkersBackOnPaste()
        {
            Start();
            Type(0, "5", "7", "#Sum");
            Select(0, 0, 1, 2);
            Press(Keys.Control | Keys.C);
            // Copy puts the shown values on the clipboard as text, one row per line joined by
            // CRLF.
            Assert.Equal("5\r\n7\r\n12", doubles.Data.GetData(DataFormats.UnicodeText));
            Select(1, 0);
            Press(Keys.Control | Keys.V);
            // The cell gets the marker back although the text held 12, so the copied data carries
            // stored values too. The marker then totals the pasted 5 and 7 in column 1.
            Assert.Equal("#Sum", grid[1, 2].Value);
            Assert.Equal("12", Shown(1, 2));
        }

        [Fact]
        public void PasteGrowsTheSheet()
        {
            Start();
            // Pasting a two-cell tab-separated row at the last column needs a fourth column, which
            // gets the next default heading.
            doubles.Data = new DataObject(DataFormats.UnicodeText, "1\t2");
            Select(2, 0);
            Press(Keys.Control | Keys.V);
            Assert.Equal("Column 4", grid.Columns[3].HeaderText);
            Assert.Equal(new object[] { "1", "2" }, new[] { grid[2, 0].Value, grid[3, 0].Value });
        }

        [Fact]
        public void DeleteEmptiesTheSelection()
        {
            Start();
            Type(0, "5", "7", "8");
            Select(0, 0, 2);
            Press(Keys.Delete);
            Assert.Equal(new object[] { "", "7", "" }, new[] { grid[0, 0].Value, grid[0, 1].Value, grid[0, 2].Value });
        }

        [Fact]
        public void RemovesTheSelectedRowsAndColumns()
        {
            Start();
            Type(0, "5", "7", "8");
            Select(0, 0, 1);
            Click("Remove Rows");
            // Removing rows 0 and 1 from twelve leaves ten, with 8 moved to the top. Removing
            // column 0 then leaves the other headings unrenumbered.
            Assert.Equal(10, grid.RowCount);
            Assert.Equal("8", grid[0, 0].Value);
            Click("Remove Columns");
            Assert.Equal(new[] { "Column 2", "Column 3" }, grid.Columns.Cast<DataGridViewColumn>().Select(x => x.HeaderText));
        }

        [Fact]
        public void RenamesTheCurrentColumn()
        {
            Start();
            grid.CurrentCell = grid[1, 0];
            // Queued before the click, because Click does not return while the prompt is open.
            Answer("Prices");
            Click("Rename Column…");
            Assert.Equal("Prices", grid.Columns[1].HeaderText);
        }

        [Fact]
        public void ResizesTheSheet()
        {
            Start();
            Type(2, "gone");
            // One answer for each of the two prompts Resize Sheet shows.
            Answer("2", "2");
            Click("Resize Sheet…");
            Assert.Equal(new[] { 2, 2 }, new[] { grid.RowCount, grid.ColumnCount });
        }

        [Fact]
        public void NewReplacesTheSheet()
        {
            Start();
            Type(0, "5");
            Click("New");
            // Typing made the sheet unsaved, so New asked once; the default No discards it.
            Assert.Equal(1, doubles.Confirms);
            Assert.Equal("", grid[0, 0].Value);
        }

        [Fact]
        public void OpensTheChosenSheet()
        {
            Start();
            doubles.OpenPath = SavedSheet();
            Click("Open…");
            Assert.Equal("kept", grid[0, 1].Value);
            Assert.Equal("Prices", grid.Columns[1].HeaderText);
        }

        [Fact]
        public void SaveAsAsksForAFileAndSaveWritesThereAgain()
        {
            Start();
            doubles.SavePath = Path.Combine(folder, "new.json");
            Type(0, "5");
            // The first Save has no file yet and asks for one; the second writes to the same path
            // without asking, so Saves stays 1.
            Click("Save");
            Type(0, "6");
            Click("Save");
            Assert.Equal(1, doubles.Saves);
            Assert.Equal("6", SheetFiles.Open(doubles.SavePath)[0, 0]);
            // The second save replaced the file and left no temporary file beside it.
            Assert.Equal(new[] { doubles.SavePath }, Directory.GetFiles(folder));
        }

        [Fact]
        public void ExportsShownValuesAsCsvWithAByteOrderMark()
        {
            Start();
            doubles.SavePath = Path.Combine(folder, "export.csv");
            Type(0, "5", "7", "#Sum");
            Click("Export CSV…");
            var bytes = File.ReadAllBytes(doubles.SavePath);
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
            // The headings line comes first, then shown values with the marker exported as 12 and
            // the empty columns as bare commas; line ends are normalised before comparing.
            Assert.StartsWith("Column 1,Column 2,Column 3\r\n5,,\r\n7,,\r\n12,,", System.Text.Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3).Replace(Environment.NewLine, "\r\n"));
        }

        [Fact]
        public void AsksBeforeUnsavedChangesAreLost()
        {
            Start();
            Type(0, "5");
            doubles.Answer = DialogResult.Cancel;
            Click("New");
            form.Close();
            // Cancel stopped both New and closing the window.
            Assert.True(form.Visible);
            Assert.Equal("5", grid[0, 0].Value);
            // Yes with a cancelled save stops the job too; a save that goes through lets it on.
            doubles.Answer = DialogResult.Yes;
            Click("New");
            Assert.Equal("5", grid[0, 0].Value);
            doubles.SavePath = Path.Combine(folder, "kept.json");
            Click("New");
            Assert.Equal("", grid[0, 0].Value);
            Assert.Equal("5", SheetFiles.Open(doubles.SavePath)[0, 0]);
            // Four confirmations: New, Close, then the two New clicks with Yes.
            Assert.Equal(4, doubles.Confirms);
        }
    }
}
