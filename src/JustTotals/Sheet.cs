/*
 * Keeps a rectangle of text cells with one heading per column, plus the culture used to read and
 * show numbers. Cells that read "#Sum" display a running total of the numbers above them, and
 * Display caches these totals per column. The indexer, Resize, RemoveRows, RemoveColumns and Paste
 * all drop the cached totals they make stale. Delimited writes CSV and TSV lines and parses pasted
 * TSV. SheetFiles reads and writes the JSON form made by ToJson and checked by FromJson, keeping
 * both within one 20 MB limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
namespace JustTotals;

public sealed class Sheet
{
    /// <summary>
    /// Unknown JSON members make deserialization fail, and CamelCase maps the file's "format",
    /// "version" and similar names onto SheetFile.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() {
        WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 8 // cells → rows → root is enough.
    };
    public List<string> Headings { get; private set; }
    public List<List<string>> Rows { get; private set; }
    /// <summary>
    /// An empty name is accepted; CultureInfo.GetCultureInfo("") returns the invariant culture.
    /// </summary>
    public string NumberCultureName { get; private set; } = CultureInfo.CurrentCulture.Name;
    public CultureInfo NumberCulture => CultureInfo.GetCultureInfo(NumberCultureName);
    public int RowCount => Rows.Count;
    public int ColumnCount => Headings.Count;
    /// <summary>
    /// Maps a column index to one display string per row, holding the total for "#Sum" rows and
    /// null for the rest; the array length and sums depend on the row count and that column's
    /// cells.
    /// </summary>
    private readonly Dictionary<int, string[]> totals = new();
    public const int MaxRows = 10000;
    public const int MaxColumns = 100;
    public const int MaxCells = 250000;
    public const int MaxText = 10000;

    /// <summary>
    /// The shape is checked before any list is built, so an invalid size throws without creating a
    /// sheet.
    /// </summary>
    public Sheet(int rows = 12, int columns = 3)
    {
        CheckSize(rows, columns);
        Headings = Enumerable.Range(1, columns).Select(i => "Column " + i).ToList();
        Rows = Enumerable.Range(0, rows).Select(_ => Enumerable.Repeat("", columns).ToList()).ToList();
    }

    public string this[int row, int column] {
        get => Rows[row][column];
        // Sums never cross columns, so only the edited column's cache is dropped.
        set { CheckText(value); Rows[row][column] = value; totals.Remove(column); }
    }

    /// <summary>
    /// Matches "#Sum" in any letter case, with surrounding whitespace ignored.
    /// </summary>
    public static bool IsSum(string value) => value.Trim().Equals("#Sum", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Returns false when the heading is unchanged, so the caller can tell whether anything was
    /// edited; headings never enter totals, so the cache is kept.
    /// </summary>
    public bool Rename(int column, string heading)
    {
        if (heading.Length > 200) throw new InvalidDataException("Column names can be up to 200 characters.");
        if (Headings[column] == heading) return false;
        Headings[column] = heading;
        return true;
    }
    public static void CheckSize(int rows, int columns)
    {
        // The product is taken as long so it cannot overflow; for example 10,000 rows allow at
        // most 25 columns, since 10,000 × 26 exceeds 250,000.
        if (rows < 1 || columns < 1 || rows > MaxRows || columns > MaxColumns || (long)rows * columns > MaxCells)
            throw new InvalidDataException("This sheet can have up to 10,000 rows, 100 columns and 250,000 cells. Keep at least one row and column.");
    }
    private static void CheckText(string text) { if (text == null || text.Length > MaxText) throw new InvalidDataException("A cell can contain up to 10,000 characters."); }

    /// <summary>Resize the rectangle. Extra cells are removed; new cells are empty.</summary>
    public void Resize(int rows, int columns)
    {
        // Validation comes first, so a rejected size leaves the sheet untouched.
        CheckSize(rows, columns);
        while (Headings.Count < columns) Headings.Add("Column " + (Headings.Count + 1));
        if (Headings.Count > columns) Headings.RemoveRange(columns, Headings.Count - columns);
        foreach (var row in Rows) {
            while (row.Count < columns) row.Add("");
            if (row.Count > columns) row.RemoveRange(columns, row.Count - columns);
        }
        while (Rows.Count < rows) Rows.Add(Enumerable.Repeat("", columns).ToList());
        if (Rows.Count > rows) Rows.RemoveRange(rows, Rows.Count - rows);
        // Row count or column positions may have changed, so every cached column is invalid.
        totals.Clear();
    }

    public void RemoveRows(IEnumerable<int> indices)
    {
        // Duplicates are dropped and indices are removed from highest to lowest, so each removal
        // leaves the indices still waiting unshifted; removing {0,1,2} from a 3-row sheet throws
        // instead.
        var rows = indices.Distinct().OrderByDescending(x => x).ToArray();
        if (rows.Length >= RowCount) throw new InvalidDataException("Keep at least one row. You can clear its cells with Delete.");
        foreach (var row in rows) Rows.RemoveAt(row);
        totals.Clear();
    }

    public void RemoveColumns(IEnumerable<int> indices)
    {
        // Same order and duplicate handling as RemoveRows, applied to headings and every row.
        var columns = indices.Distinct().OrderByDescending(x => x).ToArray();
        if (columns.Length >= ColumnCount) throw new InvalidDataException("Keep at least one column. You can clear its cells with Delete.");
        foreach (var column in columns) {
            Headings.RemoveAt(column);
            foreach (var row in Rows) row.RemoveAt(column);
        }
        totals.Clear();
    }

    /// <summary>Parse plain decimals: "12.50" / "12,50" in the culture's format (falling back to the invariant one), never Infinity/NaN, hex or exponent.</summary>
    public static bool TryNumber(string text, out decimal number, CultureInfo? culture = null)
    {
        text = text.Trim();
        culture ??= CultureInfo.CurrentCulture;
        bool Try(CultureInfo c, out decimal n) {
            var dec = Regex.Escape(c.NumberFormat.NumberDecimalSeparator);
            var group = Regex.Escape(c.NumberFormat.NumberGroupSeparator);
            // Group separators are allowed only in the integer part, in groups of three, never in the fraction.
            var intPart = string.IsNullOrEmpty(group) ? "[0-9]+" : "(?:[0-9]+|[0-9]{1,3}(?:" + group + "[0-9]{3})+)";
            // With en-US, "1,234.5", ".5" and "5." match but "12,34" does not; the pattern rejects
            // the exponents and symbols that NumberStyles.Number parsing would otherwise be
            // checked against.
            var shape = "^[+-]?(?:" + intPart + "(?:" + dec + "[0-9]*)?|" + dec + "[0-9]+)$";
            n = 0;
            return Regex.IsMatch(text, shape, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)) &&
                decimal.TryParse(text, NumberStyles.Number, c, out n);
        }
        if (Try(culture, out number)) return true;
        // The invariant fallback runs only for cultures whose decimal separator is not ".". In
        // de-DE, "12,50" is 12.5; "12.50" fails the grouping rule and falls back to 12.5; but
        // "12.500" matches as grouped and gives 12500.
        return culture.NumberFormat.NumberDecimalSeparator != "." && Try(CultureInfo.InvariantCulture, out number);
    }

    /// <summary>
    /// Cells other than "#Sum" are returned as typed.
    /// </summary>
    public string Display(int row, int column)
    {
        if (!IsSum(this[row, column])) return this[row, column];
        if (!totals.TryGetValue(column, out var memo)) {
            memo = new string[RowCount];
            decimal sum = 0; bool overflow = false;
            // The running sum is never reset: 2, 3, #Sum, 4, #Sum shows 5 and then 9, because
            // "#Sum" cells themselves are not added.
            for (int r = 0; r < RowCount; r++) {
                var v = this[r, column];
                // The format drops trailing zeros and group separators, so 12.50 shows as "12.5";
                // after one overflow every later total in the column reads "Total too large".
                if (IsSum(v)) memo[r] = overflow ? "Total too large" : sum.ToString("0.############################", NumberCulture);
                else if (TryNumber(v, out var n, NumberCulture)) { try { sum += n; } catch (OverflowException) { overflow = true; } }
            }
            totals[column] = memo;
        }
        return memo[row];
    }

    /// <summary>
    /// With calculated set, "#Sum" cells come back as their totals rather than the literal text.
    /// </summary>
    public string[][] Rectangle(int startRow, int startColumn, int rows, int columns, bool calculated = false)
        => Enumerable.Range(startRow, rows).Select(r => Enumerable.Range(startColumn, columns)
            .Select(c => calculated ? Display(r, c) : this[r, c]).ToArray()).ToArray();

    /// <summary>
    /// Rows may differ in length; the sheet grows to fit the longest row but never shrinks. All
    /// sizes and texts are checked before anything changes, and false means the paste would change
    /// nothing.
    /// </summary>
    public bool Paste(int startRow, int startColumn, string[][] cells)
    {
        if (cells.Length == 0 || cells.Any(x => x == null)) throw new InvalidDataException("There are no cells to paste.");
        var width = cells.Max(x => x.Length);
        if (width == 0) return false;
        // checked turns an int overflow from a huge start index into an OverflowException instead
        // of a negative size; pasting 2×4 cells at (11,1) into a 12×3 sheet targets 13 rows and 5
        // columns.
        var targetRows = Math.Max(RowCount, checked(startRow + cells.Length));
        var targetColumns = Math.Max(ColumnCount, checked(startColumn + width));
        CheckSize(targetRows, targetColumns);
        foreach (var row in cells) foreach (var cell in row) CheckText(cell);
        bool changed = targetRows != RowCount || targetColumns != ColumnCount;
        for (int r = 0; r < cells.Length; r++)
            for (int c = 0; c < cells[r].Length; c++)
                if (startRow + r >= RowCount || startColumn + c >= ColumnCount || this[startRow + r, startColumn + c] != cells[r][c])
                    changed = true;
        if (!changed) return false;
        Resize(targetRows, targetColumns);
        for (int r = 0; r < cells.Length; r++)
            for (int c = 0; c < cells[r].Length; c++)
                this[startRow + r, startColumn + c] = cells[r][c];
        return true;
    }

    /// <summary>
    /// Format and Version are JsonRequired, so a file lacking either fails to deserialize.
    /// </summary>
    private sealed class SheetFile
    {
        [JsonRequired] public string Format { get; set; } = "JustTotals";
        [JsonRequired] public int Version { get; set; } = 1;
        public string NumberCulture { get; set; } = "";
        public string[]? Headings { get; set; }
        public string[][]? Rows { get; set; }
    }
    public string ToJson()
    {
        var file = new SheetFile { NumberCulture = NumberCultureName, Headings = Headings.ToArray(),
            Rows = Rows.Select(x => x.ToArray()).ToArray() };
        // The size is measured in UTF-8 bytes against the same limit SheetFiles.Open enforces.
        var text = JsonSerializer.Serialize(file, JsonOptions) + Environment.NewLine;
        // Stay within the app's 20 MB read limit so a large sheet is never saved in a form it cannot open.
        if (System.Text.Encoding.UTF8.GetByteCount(text) > SheetFiles.MaxBytes) throw new InvalidDataException("This spreadsheet exceeds the 20 MB file limit. Remove some cells before saving.");
        return text;
    }
    /// <summary>
    /// Each check runs before the sheet is built, so a rejected file throws without returning a
    /// partial sheet. The result is created as a 1×1 sheet whose properties are then replaced,
    /// which leaves its totals cache empty.
    /// </summary>
    public static Sheet FromJson(string text)
    {
        SheetFile? data;
        try { data = JsonSerializer.Deserialize<SheetFile>(text, JsonOptions); }
        catch (JsonException) { throw new InvalidDataException("This is not a valid JustTotals JSON spreadsheet. Your current sheet has not been replaced."); }
        if (data == null || data.Format != "JustTotals" || data.Version != 1 || data.Headings == null || data.Rows == null)
            throw new InvalidDataException("This file is not a supported JustTotals spreadsheet (version 1).");
        CheckSize(data.Rows.Length, data.Headings.Length);
        if (data.Headings.Any(x => x == null || x.Length > 200) || data.Rows.Any(x => x == null || x.Length != data.Headings.Length))
            throw new InvalidDataException("The headings and rows in this file do not match.");
        // The name is looked up only to reject unknown cultures; a null name is treated as the
        // invariant culture.
        try { CultureInfo.GetCultureInfo(data.NumberCulture ?? ""); } catch (CultureNotFoundException) { throw new InvalidDataException("The number format in this spreadsheet is not supported."); }
        foreach (var row in data.Rows) foreach (var cell in row) CheckText(cell);
        return new Sheet(1, 1) { NumberCultureName = data.NumberCulture ?? "", Headings = data.Headings.ToList(), Rows = data.Rows.Select(x => x.ToList()).ToList() };
    }

    public string ToCsv()
    {
        var text = new System.Text.StringBuilder();
        text.AppendLine(Delimited.Line(Headings, ','));
        // Cells are written through Display, so the CSV holds computed totals, not "#Sum".
        for (int r = 0; r < RowCount; r++) text.AppendLine(Delimited.Line(Enumerable.Range(0, ColumnCount).Select(c => Display(r, c)), ','));
        return text.ToString();
    }
}

public static class Delimited
{
    /// <summary>
    /// A cell is quoted only when it holds the separator, a quote or a line break, with inner
    /// quotes doubled: a"b,c becomes "a""b,c".
    /// </summary>
    public static string Line(IEnumerable<string> cells, char separator) =>
        string.Join(separator.ToString(), cells.Select(x => x.IndexOfAny(new[] { separator, '"', '\r', '\n' }) >= 0
            ? "\"" + x.Replace("\"", "\"\"") + "\""
            : x));

    /// <summary>
    /// Rows are joined with CRLF and no trailing line break.
    /// </summary>
    public static string ToTsv(string[][] cells) => string.Join("\r\n", cells.Select(row => Line(row, '\t')));

    /// <summary>Parse TSV, including quoted pasted cells with newlines.</summary>
    public static string[][] FromTsv(string text)
    {
        if (text.Length > 20_000_000) throw new InvalidDataException("The pasted text is too large.");
        var rows = new List<string[]>(); var row = new List<string>(); var cell = new System.Text.StringBuilder();
        // quoted means inside a quoted value; hadQuote means this cell's quotes have closed, so a
        // later quote is kept as text, as in "ab"c giving abc.
        bool quoted = false, hadQuote = false;
        for (int i = 0; i < text.Length; i++) {
            char c = text[i];
            if (quoted) {
                if (c == '"') {
                    if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else { quoted = false; hadQuote = true; }
                } else cell.Append(c);
            } else if (c == '"' && cell.Length == 0 && !hadQuote) quoted = true;
            else if (c == '\t' || c == '\r' || c == '\n') {
                row.Add(cell.ToString()); cell.Clear(); hadQuote = false;
                if (c != '\t') { rows.Add(row.ToArray()); row.Clear();
                    // CRLF counts as one row break; a lone CR or LF also ends a row.
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++; }
            } else { cell.Append(c); hadQuote = false; }
        }
        if (quoted) throw new InvalidDataException("The pasted cells contain an unfinished quoted value.");
        // A final line break adds no empty row, so "a\tb\r\n" is one row, while "a\t" gives [a,
        // ""] and empty text gives one row holding one empty cell.
        if (cell.Length > 0 || row.Count > 0 || rows.Count == 0) { row.Add(cell.ToString()); rows.Add(row.ToArray()); }
        return rows.ToArray();
    }
}

public static class SheetFiles
{
    public const long MaxBytes = 20_000_000;
    /// <summary>Open a spreadsheet file with a safe-size check (the caller catches file errors).</summary>
    public static Sheet Open(string path)
    {
        // The size is checked before reading so an oversized file is never loaded into memory.
        if (new FileInfo(path).Length > MaxBytes)
            throw new InvalidDataException("This file is larger than the 20 MB spreadsheet limit.");
        return Sheet.FromJson(File.ReadAllText(path, System.Text.Encoding.UTF8));
    }
    /// <summary>Write through a temporary file so a crash can never leave half a spreadsheet.</summary>
    public static void Write(string path, string contents, bool bom = false)
    {
        // The temporary file sits beside the target, so the later replace or move stays within one
        // directory, and the random name with CreateNew avoids reusing an existing file.
        var file = Path.GetFullPath(path); var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            // Flush(true) asks the operating system to write the bytes to disk before the
            // temporary file replaces the target; bom chooses whether a UTF-8 byte order mark is
            // written.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(bom), 65536, true)) { writer.Write(contents); writer.Flush(); stream.Flush(true); }
            // Replaces any existing file in one step. If anything fails, the finally block removes
            // the temporary file.
            if (File.Exists(file)) File.Replace(temporary, file, null); else File.Move(temporary, file);
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
