/*
 * Tests Sheet and Delimited without the window: number reading per culture, running totals under
 * markers, JSON loading and its rejections, CSV writing, TSV reading, and the all-or-nothing
 * checks on paste and row removal. Every rejection is expected as InvalidDataException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace JustTotals.Tests
{
    /// <summary>The rules the jobs rest on, and the error paths whose messages the window shows.</summary>
    public sealed class SheetTests
    {
        private static Sheet Column(params string[] cells)
        {
            // Builds a one-column sheet with one row per argument, indexed row then column.
            var sheet = new Sheet(cells.Length, 1);
            for (int row = 0; row < cells.Length; row++) sheet[row, 0] = cells[row];
            return sheet;
        }

        [Theory]
        [InlineData("en-US", " 1,234.5 ", "1234.5")]
        [InlineData("en-US", "12,50", null)]
        [InlineData("en-US", "1e5", null)]
        [InlineData("en-US", "5-", null)]
        [InlineData("de-DE", "1.234", "1234")]
        [InlineData("de-DE", "12,5", "12.5")]
        [InlineData("de-DE", "12.50", "12.5")]
        public void ReadsNumbersInTheSheetsCulture(string culture, string text, string? expected)
        {
            Assert.Equal(expected != null, Sheet.TryNumber(text, out var number, CultureInfo.GetCultureInfo(culture)));
            // On a rejected text the out value must be zero.
            Assert.Equal(expected == null ? 0 : decimal.Parse(expected, CultureInfo.InvariantCulture), number);
        }

        [Fact]
        public void MarkersShowTheRunningTotalAboveThem()
        {
            var sheet = Column("5", "7", " #SUM ", "words", "3", "#sum");
            // Markers match regardless of case and surrounding spaces, and text cells are skipped.
            // The second marker shows 15 = 5 + 7 + 3: the total runs on past the first marker and
            // does not count its 12.
            Assert.Equal(new[] { "5", "7", "12", "words", "3", "15" }, Enumerable.Range(0, 6).Select(r => sheet.Display(r, 0)));
            var large = Column("1", "#Sum", decimal.MaxValue.ToString(CultureInfo.InvariantCulture), "#Sum", "-5", "#Sum");
            // 1 plus decimal.MaxValue overflows, and later markers stay too large even after
            // adding -5.
            Assert.Equal(new[] { "1", "Total too large", "Total too large" }, new[] { 1, 3, 5 }.Select(r => large.Display(r, 0)));
        }

        [Theory]
        [InlineData("not json")]
        [InlineData("{\"format\":\"JustTotals\",\"version\":1,\"numberCulture\":\"\",\"headings\":[\"A\"],\"rows\":[[\"1\"]],\"extra\":1}")]
        [InlineData("{\"format\":\"Other\",\"version\":1,\"numberCulture\":\"\",\"headings\":[\"A\"],\"rows\":[[\"1\"]]}")]
        [InlineData("{\"format\":\"JustTotals\",\"version\":1,\"numberCulture\":\"\",\"headings\":[\"A\"],\"rows\":[[\"1\",\"2\"]]}")]
        [InlineData("{\"format\":\"JustTotals\",\"version\":1,\"numberCulture\":\"xx-nowhere\",\"headings\":[\"A\"],\"rows\":[[\"1\"]]}")]
        [InlineData("{\"format\":\"JustTotals\",\"version\":1,\"numberCulture\":\"\",\"headings\":[\"A\"],\"rows\":[]}")]
        public void RejectsFilesThatAreNotSheets(string text) => Assert.Throws<InvalidDataException>(() => Sheet.FromJson(text));

        [Fact]
        public void JsonKeepsCellsHeadingsAndNumberCulture()
        {
            var sheet = Sheet.FromJson("{\"format\":\"JustTotals\",\"version\":1,\"numberCulture\":\"de-DE\",\"headings\":[\"Preis\"],\"rows\":[[\"1,5\"],[\"2\"],[\"#Sum\"]]}");
            var again = Sheet.FromJson(sheet.ToJson());
            Assert.Equal(new[] { "Preis" }, again.Headings);
            Assert.Equal("de-DE", again.NumberCultureName);
            // The culture survives the round trip, so 1,5 plus 2 shows as 3,5.
            Assert.Equal(new[] { "1,5", "2", "3,5" }, Enumerable.Range(0, 3).Select(r => again.Display(r, 0)));
        }

        [Fact]
        public void CsvQuotesSeparatorsQuotesAndLineBreaks()
        {
            var sheet = Column("a,b", "say \"hi\"", "two\nlines", "plain");
            sheet.Rename(0, "Name");
            // Cells with a comma, quote or line feed are quoted, with inner quotes doubled; every
            // row ends with Environment.NewLine, hence the empty last element.
            Assert.Equal(string.Join(Environment.NewLine, "Name", "\"a,b\"", "\"say \"\"hi\"\"\"", "\"two\nlines\"", "plain", ""), sheet.ToCsv());
        }

        [Fact]
        public void TsvReadsQuotedCellsAndLineEnds()
        {
            // Tabs and CRLF inside quotes are kept, both CRLF and LF end a row, and a final line
            // end adds no empty row; an unclosed quote throws.
            Assert.Equal(new[] { new[] { "a", "b\tc" }, new[] { "say \"hi\"", "x\r\ny" }, new[] { "last" } },
                Delimited.FromTsv("a\t\"b\tc\"\r\n\"say \"\"hi\"\"\"\t\"x\r\ny\"\nlast\r\n"));
            Assert.Throws<InvalidDataException>(() => Delimited.FromTsv("\"open"));
        }

        [Fact]
        public void PasteChangesNothingWhenOneCellIsTooLong()
        {
            var sheet = new Sheet();
            // A new sheet is 12 by 3, so this paste would add a column, but the over-long cell
            // rejects the whole paste before anything changes.
            Assert.Throws<InvalidDataException>(() => sheet.Paste(11, 2, new[] { new[] { "x", new string('a', Sheet.MaxText + 1) } }));
            Assert.Equal(new[] { 12, 3 }, new[] { sheet.RowCount, sheet.ColumnCount });
            Assert.Equal("", sheet[11, 2]);
        }

        [Fact]
        public void RemoveRowsTakesARepeatedIndexOnce()
        {
            var sheet = Column("a", "b", "c");
            // A repeated index removes its row once.
            sheet.RemoveRows(new[] { 1, 1 });
            Assert.Equal(new[] { "a", "c" }, sheet.Rows.Select(x => x[0]));
            sheet.RemoveRows(new[] { 0, 0 });
            Assert.Equal("c", sheet[0, 0]);
            // The last remaining row cannot be removed.
            Assert.Throws<InvalidDataException>(() => sheet.RemoveRows(new[] { 0 }));
        }
    }
}
