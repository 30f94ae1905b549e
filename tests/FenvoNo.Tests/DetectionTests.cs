/*
 * Checks how TableDetector turns a RawTable of sheet cells into a time axis and tag series, and
 * how TimeParser and UnitParser classify single values and header texts. The large sample test
 * writes the sample workbook and reads ranges back through ExcelReader.ReadAgain. It then compares
 * the positions, the parsed series, the counts and the notes. The smaller tests build tables in
 * memory with the Table helper, so that each one shows a single rule. Series are compared as one
 * pipe-joined line each, and notes are matched on their Chinese wording, so changing a note text
 * breaks these tests.
 */
using System;
using System.Linq;
using FenvoNo.Detection;
using FenvoNo.ExcelIO;
using Xunit;

namespace FenvoNo.Tests
{
    public class DetectionTests
    {
        /// <summary>
        /// Joins tag, description, unit, kind and bad-cell count with '|', one string per series,
        /// so a whole series list compares in one assertion. An empty field shows as nothing
        /// between two bars.
        /// </summary>
        private static string Line(TagSeries s) => s.Tag + "|" + s.Description + "|" + s.Unit + "|" + s.Kind + "|" + s.BadCount;

        /// <summary>A RawTable as ExcelReader builds it, from rows of cells; the sheet row of rows[0] is firstRow.</summary>
        private static RawTable Table(int firstRow, Func<int, int, string> formats, params object[][] rows)
        {
            // The array is as wide as the longest row. Shorter rows leave their trailing cells
            // null, as blank cells read from a sheet would be.
            var cells = new object[rows.Length, rows.Max(r => r.Length)];
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    cells[r, c] = rows[r][c];
            // Source, Book and Sheet are fixed labels. Only the cells, the first sheet row and the
            // number-format callback vary between tests.
            return new RawTable
            {
                Cells = cells, Rows = cells.GetLength(0), Cols = cells.GetLength(1),
                FirstRow = firstRow, NumberFormat = formats, Source = "Book1 · Sheet1!A1", Book = "Book1", Sheet = "Sheet1",
            };
        }

        [Fact]
        public void SampleSheetsDetectAsTheReloadReadsThem()
        {
            var app = TestSupport.NewExcel();
            SampleDataWriter.WriteSamples();
            string book = app.ActiveWorkbook.Name;
            // The first sample timestamp equals this value, so t0 is the OA date of today's
            // midnight minus three days.
            double t0 = DateTime.Today.AddDays(-3).ToOADate();
            string[] tags1 =
            {
                "PIC-1001.PV|反应器压力|kPa|压力|7", "TIC-1002.PV|反应器温度|℃|温度|0",
                "LIC-1003.PV|分离罐液位|%|液位|1081", "FIC-1004.PV|进料流量|t/h|流量|11",
            };

            // Sheet 1 is read from row 3 over 51,846 rows and 5 columns: three header rows, then
            // 51,840 five-second samples, then three summary rows. Three days × 86,400 s ÷ 5 s =
            // 51,840, so the last time is t0 + 3 − 5/86,400.
            var r1 = TableDetector.Detect(ExcelReader.ReadAgain(book, "WB_样例1_多行表头", 3, 1, 51846, 5));
            Assert.True(r1.HasTime);
            // DataStartRow is a sheet row: range row 3 plus 3 header rows gives row 6. TimeColumn
            // counts from the range's first column.
            Assert.Equal((0, 3, 6, 51840), (r1.TimeColumn, r1.HeaderRows, r1.DataStartRow, r1.DataRows));
            Assert.Equal((3, 1, 51846, 5), (r1.RangeRow, r1.FirstCol, r1.RangeRows, r1.RangeCols));
            Assert.Equal(t0, r1.RowX[0], 6);
            Assert.Equal(t0 + 3 - 5 / 86400.0, r1.RowX[^1], 6);
            Assert.Equal(tags1, r1.Series.Select(Line));
            // Column indexes are relative to the range, so the time in column A is 0 and the four
            // tag columns are 1 to 4.
            Assert.Equal(new[] { 1, 2, 3, 4 }, r1.Series.Select(s => s.SourceColumn));
            // Same checks reference identity: every series shares the one RowX array.
            Assert.All(r1.Series, s => Assert.Same(r1.RowX, s.X));
            Assert.StartsWith("时间列 A（Timestamp）；表头 3 行；4 个位号；51,840 行", r1.Notes[0]);
            // The three summary rows at the bottom are left out of the data and named in a note.
            Assert.Contains(r1.Notes, n => n.Contains("底部 3 行") && n.Contains("平均、最大、最小"));
            Assert.True(r1.Confidence >= 0.8);

            // From the title cell the used range A1:E51848 is read: the same table, with the title noted.
            var a1 = TableDetector.Detect(ExcelReader.ReadAgain(book, "WB_样例1_多行表头", 1, 1, 1, 1));
            // Read from A1, the range covers all 51,848 rows, but the header is still found at row
            // 3. The rows above it are noted rather than taken as header.
            Assert.Equal((1, 51848, 3, 6), (a1.RangeRow, a1.RangeRows, a1.HeaderRows, a1.DataStartRow));
            Assert.Equal(tags1, a1.Series.Select(Line));
            Assert.Contains(a1.Notes, n => n.Contains("表头上方 1 行"));

            // Sheet 2 stores its cells as text. The pressure cell C2 holds a number with a
            // thousands separator, and the detector must still read it as a value (see Y[0]
            // below).
            var ws2 = app.ActiveWorkbook.Worksheets["WB_样例2_单位在列名"];
            Assert.Contains(",", (string)ws2.Range["C2"].Value2);
            // 4,321 rows are one header row plus three days of one-minute rows (3 × 1,440 =
            // 4,320), so RowX[1] is t0 + 1/1440.
            var r2 = TableDetector.Detect(ExcelReader.ReadAgain(book, "WB_样例2_单位在列名", 1, 1, 4321, 7));
            Assert.True(r2.HasTime);
            Assert.Equal((0, 1, 2, 4320), (r2.TimeColumn, r2.HeaderRows, r2.DataStartRow, r2.DataRows));
            Assert.Equal(t0, r2.RowX[0], 6);
            Assert.Equal(t0 + 1 / 1440.0, r2.RowX[1], 6);
            // There is no description row. The name before the unit becomes the tag, and only the
            // level column has bad cells.
            Assert.Equal(new[] { "反应器压力||kPa|压力|0", "出口温度||℃|温度|0", "FI-2001||t/h|流量|0", "分离罐液位||%|液位|91" },
                         r2.Series.Select(Line));
            // The sheet holds the generator's pressure at step 0 rounded to one decimal, and the
            // parsed value must equal it.
            Assert.Equal(Math.Round(SampleSignals.Pressure(0), 1), r2.Series[0].Y[0], 6);
            // Date text in column A and time text in column B are combined into one time axis.
            Assert.StartsWith("时间：日期列 A + 时间列 B", r2.Notes[0]);
            // The remarks column holds only text, so it is named in a note instead of becoming a
            // series.
            Assert.Contains(r2.Notes, n => n.StartsWith("不是数值的列未列入：备注"));
        }

        [Theory]
        [InlineData("yyyy/mm/dd hh:mm:ss", TimeKind.DateTime)]
        [InlineData("yyyy-mm-dd", TimeKind.DateOnly)]
        [InlineData("yyyy\"年\"m\"月\"d\"日\"", TimeKind.DateOnly)]
        [InlineData("hh:mm:ss", TimeKind.TimeOnly)]
        [InlineData("[h]:mm:ss", TimeKind.TimeOnly)]
        [InlineData("mm:ss.0", TimeKind.TimeOnly)]
        [InlineData("General", TimeKind.None)]
        [InlineData("@", TimeKind.None)]
        [InlineData("0.0 \"kPa\"", TimeKind.None)]
        [InlineData("#,##0.00_);[Red](#,##0.00)", TimeKind.None)]
        [InlineData(null, TimeKind.None)]
        public void NumberFormatGivesTheTimeKind(string format, TimeKind kind)
        {
            // The cell value is 45000.25 in every case, and only the format decides the result.
            // DateTime and DateOnly keep the whole serial, TimeOnly keeps the fraction 0.25, and
            // None gives NaN. Quoted literals such as the unit in '0.0 "kPa"', and the '@' text
            // format, carry no date part.
            Assert.Equal(kind, TimeParser.TryParse(45000.25, format, out double x));
            Assert.Equal(kind == TimeKind.None ? double.NaN : kind == TimeKind.TimeOnly ? 0.25 : 45000.25, x);
        }

        [Theory]
        [InlineData("2024/01/02", TimeKind.DateOnly, 45293.0)]
        [InlineData("2024年1月2日", TimeKind.DateOnly, 45293.0)]
        [InlineData("2024-01-02 12:00:00", TimeKind.DateTime, 45293.5)]
        [InlineData("2024/1/2 6:00", TimeKind.DateTime, 45293.25)]
        [InlineData("2024-01-02T18:00:00", TimeKind.DateTime, 45293.75)]
        [InlineData("12:00", TimeKind.TimeOnly, 0.5)]
        [InlineData("06:00:00", TimeKind.TimeOnly, 0.25)]
        [InlineData("1,820.3", TimeKind.None, double.NaN)]
        [InlineData("3.5", TimeKind.None, double.NaN)]
        [InlineData("45000.5", TimeKind.None, double.NaN)]
        [InlineData("Bad", TimeKind.None, double.NaN)]
        [InlineData("PIC-1001.PV", TimeKind.None, double.NaN)]
        public void TextGivesTheTimeKind(string text, TimeKind kind, double expected)
        {
            // Text has no number format, so its own shape decides. Dates give whole OA serials, a
            // time of day gives its day fraction (12:00 → 0.5), and plain numbers stay None, even
            // 45000.5, which lies in the OA range.
            Assert.Equal(kind, TimeParser.TryParse(text, null, out double x));
            Assert.Equal(expected, x, 9);
        }

        [Fact]
        public void UnixSecondsAndMillisecondsGiveLocalOaDates()
        {
            // The expected value is taken in local time, so the test holds in any time zone the
            // machine uses.
            double expected = DateTimeOffset.FromUnixTimeSeconds(1700000000).LocalDateTime.ToOADate();
            Assert.Equal(TimeKind.Unix, TimeParser.TryParse(1700000000.0, "General", out double s));
            // Thirteen digits as text are read as milliseconds and land on the same instant as the
            // ten-digit seconds value.
            Assert.Equal(TimeKind.Unix, TimeParser.TryParse("1700000000000", null, out double ms));
            Assert.Equal(expected, s, 9);
            Assert.Equal(expected, ms, 9);
            // A bare OA-range number has no format to confirm it: only the weak check passes it.
            Assert.Equal(TimeKind.None, TimeParser.TryParse(45000.5, null, out _));
            // IsWeakOaCandidate only says a number could be an OA date. The detector decides from
            // column position and header, as the weak-OA test below shows.
            Assert.True(TimeParser.IsWeakOaCandidate(45000.5));
            Assert.False(TimeParser.IsWeakOaCandidate(1820.3));
        }

        [Theory]
        [InlineData("反应器压力(kPa)", "反应器压力", "kPa")]
        [InlineData("出口温度[℃]", "出口温度", "℃")]
        [InlineData("流量（Nm3/h）", "流量", "Nm3/h")]
        [InlineData("FI-2001 t/h", "FI-2001", "t/h")]
        [InlineData("分离罐液位 %", "分离罐液位", "%")]
        [InlineData("温度(出口)", "温度(出口)", "")]
        [InlineData("A B", "A B", "")]
        public void UnitsComeOutOfBracketsOrAfterASpace(string header, string name, string unit)
        {
            // ASCII, square and full-width brackets and a trailing word after a space give the
            // unit. A bracket holding no unit, or a second word that is not a unit, stays in the
            // name.
            Assert.Equal(name, UnitParser.Split(header, out string u));
            Assert.Equal(unit, u);
        }

        [Theory]
        [InlineData("PIC-1001.PV", true)]
        [InlineData("TT_101", true)]
        [InlineData("m3/h", false)]
        [InlineData("P1", false)]
        [InlineData("2024/01/02", false)]
        [InlineData("12:00:00", false)]
        [InlineData("1,820.3", false)]
        public void TagsNeedLettersAndTwoDigits(string text, bool tag)
        {
            // A tag needs letters and at least two digits, so 'P1' and 'm3/h' fail, and dates,
            // times and separated numbers never pass.
            Assert.Equal(tag, UnitParser.LooksLikeTag(text));
        }

        [Fact]
        public void HeaderRowsTakeTheirRolesFromTheirCells()
        {
            // The rows are a title, a unit row, a name row, a sub-name row and a tag row, then two
            // data rows. The header spans sheet rows 2 to 5, so the data start at row 6.
            var raw = Table(1, null,
                new object[] { "导出：R-8801", null, null },
                new object[] { null, "℃", "MPa" },
                new object[] { "时间", "出口温度", "Druck" },
                new object[] { null, "一段", "二段" },
                new object[] { null, "TI-101", "XX-202" },
                new object[] { "2024-01-02 00:00:00", 280.5, 1.2 },
                new object[] { "2024-01-02 00:01:00", "281.0", "Bad" });

            var res = TableDetector.Detect(raw);
            Assert.Equal((4, 6, 2), (res.HeaderRows, res.DataStartRow, res.DataRows));
            // The description joins name and sub-name with a space. The text '281.0' still counts
            // as a value, while 'Bad' counts one bad cell for XX-202.
            Assert.Equal(new[] { "TI-101|出口温度 一段|℃|温度|0", "XX-202|Druck 二段|MPa|压力|1" }, res.Series.Select(Line));
            Assert.Equal(new[] { 280.5, 281.0 }, res.Series[0].Y);
            Assert.Contains(res.Notes, n => n.Contains("表头上方 1 行"));
        }

        [Fact]
        public void UnsortedRowsAreOrderedByTime()
        {
            // Only column 0 has a date format; every other cell reads as General.
            var raw = Table(1, (r, c) => c == 0 ? "yyyy/mm/dd hh:mm" : "General",
                new object[] { "Time", "FI-101" },
                new object[] { 45000.50, 3.0 },
                new object[] { 45000.25, 1.0 },
                new object[] { 45000.25, 2.0 },
                new object[] { "平均", 2.0 });

            var res = TableDetector.Detect(raw);
            Assert.Equal(new[] { 45000.50, 45000.25, 45000.25 }, res.RowX);      // sheet order, for the chart's row references
            // The sort is stable: the two rows at 45000.25 keep their sheet order, so Y reads 1,
            // 2, 3.
            Assert.Equal(new[] { 45000.25, 45000.25, 45000.50 }, res.Series[0].X);
            Assert.Equal(new[] { 1.0, 2.0, 3.0 }, res.Series[0].Y);
            // The trailing summary row is dropped, and DataStartRow is still the first sheet row
            // after the header.
            Assert.Equal(2, res.DataStartRow);
            Assert.Contains(res.Notes, n => n.Contains("已按时间升序重排"));
        }

        [Fact]
        public void WeakOaColumnIsTimeOnlyAtColumnZeroOrUnderATimeHeader()
        {
            // Unformatted OA-range numbers in column 0 are taken as time, with a note saying they
            // were read as Excel date serials.
            var first = TableDetector.Detect(Table(1, null,
                new object[] { "Stamp", "TI-101" }, new object[] { 45000.0, 1.0 }, new object[] { 45001.0, 2.0 }));
            Assert.True(first.HasTime);
            Assert.Equal(new[] { 45000.0, 45001.0 }, first.RowX);
            Assert.Contains(first.Notes, n => n.Contains("按 Excel 日期序列号读取"));

            // The same numbers in column 1 under 'Count' stay values, so there is no time axis.
            var counter = TableDetector.Detect(Table(1, null,
                new object[] { "No", "Count" }, new object[] { 1.0, 45000.0 }, new object[] { 2.0, 45001.0 }));
            Assert.False(counter.HasTime);

            // Under a 'Date' header, column 1 becomes the time column and column 0 ('No') becomes
            // the only series.
            var dated = TableDetector.Detect(Table(1, null,
                new object[] { "No", "Date" }, new object[] { 1.0, 45000.0 }, new object[] { 2.0, 45001.0 }));
            Assert.Equal(1, dated.TimeColumn);
            Assert.Equal(new[] { "No" }, dated.Series.Select(s => s.Tag));
        }

        [Fact]
        public void WithoutTimeTheSheetRowIsX()
        {
            // firstRow 10 puts the header on sheet row 10, so RowX counts the data's sheet rows:
            // 11, 12, 13.
            var res = TableDetector.Detect(Table(10, null,
                new object[] { "PI-101", "TI-102" },
                new object[] { 1.5, 20.0 },
                new object[] { null, 21.0 },
                new object[] { 2.5, null },
                new object[] { "合计：", 41.0 }));

            Assert.False(res.HasTime);
            Assert.Equal(-1, res.TimeColumn);
            Assert.Equal((1, 11, 3), (res.HeaderRows, res.DataStartRow, res.DataRows));
            Assert.Equal(new[] { 11.0, 12.0, 13.0 }, res.RowX);
            // Each blank cell counts as one bad value. With no unit or description, the kind still
            // comes out as pressure and temperature.
            Assert.Equal(new[] { "PI-101|||压力|1", "TI-102|||温度|1" }, res.Series.Select(Line));
            Assert.StartsWith("没有时间列，横轴为行号", res.Notes[0]);
            // The total row is left out of the data and named in a note.
            Assert.Contains(res.Notes, n => n.Contains("合计："));
        }

        [Fact]
        public void NoNumericColumnGivesNoSeriesAndSaysWhy()
        {
            // Only date text and remarks: the time column is found but no series, so Confidence is
            // 0 and two notes say why.
            var res = TableDetector.Detect(Table(1, null,
                new object[] { "日期", "备注" },
                new object[] { "2024-01-02 08:00", "开车" },
                new object[] { "2024-01-02 09:00", "切换进料" }));

            Assert.Empty(res.Series);
            Assert.Equal(0, res.Confidence);
            Assert.Contains(res.Notes, n => n == "没有找到数值列");
            Assert.Contains(res.Notes, n => n == "不是数值的列未列入：备注");
        }
    }
}
