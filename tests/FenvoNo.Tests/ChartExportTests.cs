/*
 * Exercises chart-sheet export against the in-memory Excel. Each test fills a source sheet and
 * lets ChartExport.Build create a chart sheet. It then runs the queued macros through
 * TestSupport.RunMacros and reads back the sheet's cells, controls and chart series. Later tests
 * drive the built sheet as a user would: through step buttons and scroll bars dispatched by
 * setting app.Caller and calling ChartFunctions.ChartScroll, through the WBT_ChartRange worksheet
 * function, and through typed edits seen by ExcelEvents. The shared X array puts window, cursors
 * and scroll positions on known sample indices, so each expected value can be traced by hand.
 */
using System;
using System.Linq;
using ExcelDna.Integration;
using FenvoNo.Detection;
using FenvoNo.ExcelIO;
using Xunit;

namespace FenvoNo.Tests
{
    public class ChartExportTests
    {
        // 120 one-minute samples from 45000 (2023-03-15 00:00); the window is samples 10..70.
        static readonly double[] X = Enumerable.Range(0, 120).Select(i => 45000 + i / 1440.0).ToArray();

        /// <summary>
        /// Builds a spec for chart slot 1 over rows 2..121 of sheet "Data" with two tags: PT-101 in
        /// column 2 with one alarm at 200, and TT-102 in column 3 with none. The window runs from
        /// sample 10 to sample 70, and the data range from sample 0 to 119. HasTime is true only
        /// when the default X array is used, so passing any other x makes the spec numeric.
        /// </summary>
        static ChartSpec Spec(string sheetName = "", double[] x = null)
        {
            x ??= X;
            var spec = new ChartSpec
            {
                Slot = 1, PresetName = "压力", SheetName = sheetName, Book = "Book1", SrcSheet = "Data",
                Row0 = 2, RowX = x, TimeCol = 1, HasTime = x == X, X0 = x[10], X1 = x[70], DMin = x[0], DMax = x[119],
            };
            var pt = new ChartTagSpec { SrcCol = 2, Tag = "PT-101", No = "1", Unit = "kPa", Decimals = 1 };
            pt.Alarms[0] = 200; pt.AlarmHex[0] = pt.AlarmTableHex[0] = "#E0464E";
            spec.Tags.Add(pt);
            spec.Tags.Add(new ChartTagSpec { SrcCol = 3, Tag = "TT-102", No = "2" });
            return spec;
        }

        /// <summary>A workbook whose sheet "Data" holds time, PT-101 and TT-102 in rows 2..121; builds the chart sheet.</summary>
        static dynamic BuildSheet(InMemoryExcel.Application app, out string sheet, double[] x = null)
        {
            x ??= X;
            var data = app.ActiveWorkbook.Worksheets[1];
            data.Name = "Data";
            var cells = new object[120, 3];
            // Column A gets x, column B gets 100 + i and column C gets 50 - 0.5 i, so inside the
            // window PT-101 runs from 110 to 170.
            for (int i = 0; i < 120; i++) { cells[i, 0] = x[i]; cells[i, 1] = 100.0 + i; cells[i, 2] = 50 - i * 0.5; }
            data.Range["A2:C121"].Value2 = cells;
            // err starts non-null, so Assert.Null below also proves that the callback ran after
            // the macros.
            string name = null, err = "not called";
            ChartExport.Build(Spec("", x), (s, e) => { name = s; err = e; });
            TestSupport.RunMacros();
            Assert.Null(err);
            sheet = name;
            return app.ActiveWorkbook.Worksheets[name];
        }

        static string[] SeriesNames(dynamic chart)
        {
            var list = chart.SeriesCollection();
            // SeriesCollection is indexed from 1, as in Excel, so names come back in collection
            // order.
            return Enumerable.Range(1, (int)list.Count).Select(i => (string)chart.SeriesCollection(i).Name).ToArray();
        }

        [Fact]
        public void BuildWritesTheSheetContractAndRebuildsInPlace()
        {
            var app = TestSupport.NewExcel();
            dynamic ws = BuildSheet(app, out string sheet);

            // Row 3 holds the window start in B3, the end in D3 and the two cursors in G3 and I3.
            // AK7 must carry ChartExport.Marker.
            Assert.Equal(ChartExport.Marker, ws.Range["AK7"].Value2);
            Assert.Equal(X[10], ws.Range["B3"].Value2);
            Assert.Equal(X[70], ws.Range["D3"].Value2);
            Assert.Equal(X[25], ws.Range["G3"].Value2);     // cursors default to 25 % / 75 % of the window, on a sample
            Assert.Equal(X[55], ws.Range["I3"].Value2);
            // AK5 is "1" for a time axis here and "0" in the numeric test below.
            Assert.Equal("1", ws.Range["AK5"].Value2);
            // These contract cells keep their leading "@" as text. In the in-memory sheet that
            // holds only when a cell is formatted "@"; otherwise the text would be stored as a
            // formula with an empty value.
            Assert.Equal("@'" + sheet + "'!$AO$1:$AO$120", ws.Range["AK10"].Value2);
            Assert.Equal("@'Data'!$B$2:$B$121", ws.Range["AL10"].Value2);
            Assert.Equal("@'Data'!$C$2:$C$121", ws.Range["AL11"].Value2);
            // Each AM row starts with the tag's number, so row 10 belongs to PT-101 and row 11 to
            // TT-102.
            Assert.StartsWith("@1|1|", (string)ws.Range["AM10"].Value2);
            Assert.StartsWith("@2|1|", (string)ws.Range["AM11"].Value2);
            Assert.Contains("INDEX('Data'!$C$2:$C$121,", (string)ws.Range["M11"].Formula);
            Assert.Equal("=WBT_ChartRange(B3,D3,G3,I3)", ws.Range["AN1"].Formula);
            // Column AO holds the X values from row 1, so row 26 is sample 25, which is 45000 +
            // 25/1440. That is the column AK10 points at.
            Assert.Equal(45000 + 25 / 1440.0, (double)ws.Range["AO26"].Value2, 9);

            Assert.Equal(new[] { "WBT_Start", "WBT_End", "WBT_C1", "WBT_C2" },
                ((System.Collections.IEnumerable)ws.ScrollBars()).Cast<dynamic>().Select(b => (string)b.Name).ToArray());
            // Step buttons are named by target and signed step, as "WBT_B|C2|-3" shows, and all of
            // them call WBT_ChartScroll.
            Assert.Equal(24, ws.Buttons().Count);
            Assert.Equal("WBT_ChartScroll", ws.Buttons("WBT_B|C2|-3").OnAction);
            Assert.Equal("WBT_ChartScroll", ws.ScrollBars("WBT_End").OnAction);

            dynamic c1 = ws.ChartObjects("WBT_1").Chart, c2 = ws.ChartObjects("WBT_2").Chart;
            // Each tag gets its own chart, WBT_1 and WBT_2. Each starts with its data series, then
            // the cursor and tick helper series, then one series per alarm named by level and
            // value, which only PT-101 has.
            Assert.Equal(new[] { "PT-101", "WBT_C1L", "WBT_C2L", "WBT_C1", "WBT_C2", "WBT_TICKS", "HH 200.0" }, (string[])SeriesNames(c1));
            Assert.Equal(new[] { "TT-102", "WBT_C1L", "WBT_C2L", "WBT_C1", "WBT_C2", "WBT_TICKS" }, (string[])SeriesNames(c2));
            Assert.Equal("='Data'!$C$2:$C$121", c2.SeriesCollection(1).Values);
            Assert.Equal(X[10], c1.Axes(1).MinimumScale);
            Assert.Equal(X[70], c1.Axes(1).MaximumScale);
            Assert.Equal(new[] { X[25], X[25], X[25] }, (double[])c1.SeriesCollection("WBT_C1L").XValues);
            Assert.Equal(0, c1.SeriesCollection("HH 200.0").Format.Line.Visible);    // 200 lies above the Y axis (100..180): hidden
            // -4105 is Excel's automatic calculation mode. Build must leave the application
            // calculating automatically with screen updating on.
            Assert.Equal(-4105, app.Calculation);
            Assert.True(app.ScreenUpdating);

            // Building again under the sheet's own name must reuse that sheet: no new worksheet,
            // and still two charts and four scroll bars rather than duplicates.
            int sheets = app.ActiveWorkbook.Worksheets.Count;
            string again = null;
            ChartExport.Build(Spec(sheet), (s, e) => again = s);
            TestSupport.RunMacros();
            Assert.Equal(sheet, again);
            Assert.Equal(sheets, app.ActiveWorkbook.Worksheets.Count);
            Assert.Equal(2, ws.ChartObjects().Count);
            Assert.Equal(4, ws.ScrollBars().Count);
        }

        [Fact]
        public void NumericXAxisIsLabelledWithNumbers()
        {
            // X from 3,000,000 in steps of 1000 lies beyond the OLE date range.
            double[] x = Enumerable.Range(0, 120).Select(i => 3e6 + i * 1000.0).ToArray();
            dynamic ws = BuildSheet(TestSupport.NewExcel(), out _, x);

            // An X beyond the date range makes the axis numeric, flagged by "0" in AK5, and tick
            // labels are plain numbers.
            Assert.Equal("0", ws.Range["AK5"].Value2);
            dynamic ticks = ws.ChartObjects("WBT_2").Chart.SeriesCollection("WBT_TICKS");
            // The window runs from x[10] = 3,010,000 to x[70] = 3,070,000 with a tick every
            // 10,000, so labels 1, 2 and 7 read 3010000, 3020000 and 3070000.
            Assert.Equal(new[] { "3010000", "3020000", "3070000" },
                new[] { 1, 2, 7 }.Select(i => (string)ticks.Points(i).DataLabel.Text).ToArray());
        }

        /// <summary>
        /// Sheet "Data": "Time" / "PT-101" over rows 2..13, minute m of 08:00 holding 40 + m; detects it and
        /// builds the chart sheet from a spec made as MakeChartSpec makes it (copies when series and rows differ).
        /// </summary>
        static (DetectionResult, dynamic) BuildFromDetected(int[] minutes, int unreadableAt)
        {
            var app = TestSupport.NewExcel();
            var data = app.ActiveWorkbook.Worksheets[1];
            data.Name = "Data";
            data.Range["A1:B1"].Value2 = new object[] { "Time", "PT-101" };
            data.Range["A2:A13"].NumberFormat = "yyyy-mm-dd hh:mm";
            // Row i + 2 holds minute minutes[i] past 480 on day 45355 and the value 40 plus that
            // minute. The row at unreadableAt gets "--" in place of its time, and -1 never
            // matches.
            for (int i = 0; i < minutes.Length; i++)
                data.Range["A" + (i + 2) + ":B" + (i + 2)].Value2 = new object[] { i == unreadableAt ? "--" : (object)(45355 + (480 + minutes[i]) / 1440.0), 40.0 + minutes[i] };
            // Reads rows 1..13, columns 1..2 of "Data" back and detects the table, which must
            // yield exactly one series.
            var res = TableDetector.Detect(ExcelReader.ReadAgain(app.ActiveWorkbook.Name, "Data", 1, 1, 13, 2));
            TagSeries d = res.Series.Single();
            var spec = new ChartSpec
            {
                Slot = 1, PresetName = "P", Book = res.Book, SrcSheet = res.Sheet, Row0 = res.DataStartRow, RowX = res.RowX,
                TimeCol = res.FirstCol + res.TimeColumn, HasTime = true, X0 = d.X[0], X1 = d.X[^1], DMin = d.X[0], DMax = d.X[^1],
            };
            var t = new ChartTagSpec { SrcCol = res.FirstCol + d.SourceColumn, Tag = d.Tag, No = "1" };
            // When detection kept fewer X values than there are data rows, the tag carries copies
            // of the detected pairs, so the chart is built from them rather than from the source
            // columns.
            if (d.X.Length != res.DataRows) { t.SnapX = (double[])d.X.Clone(); t.SnapY = (double[])d.Y.Clone(); }
            spec.Tags.Add(t);
            string name = null, err = "not called";
            ChartExport.Build(spec, (s, e) => { name = s; err = e; });
            TestSupport.RunMacros();
            Assert.Null(err);
            return (res, app.ActiveWorkbook.Worksheets[name]);
        }

        /// <summary>The (x, y) pairs the chart plots, read through its series' XValues / Values references.</summary>
        static (double, double)[] Plotted(dynamic ws)
        {
            dynamic s = ws.ChartObjects("WBT_1").Chart.SeriesCollection(1);
            var app = (InMemoryExcel.Application)ws.Application;
            // Series references begin with "=", which is stripped before app.Range resolves them.
            // Rows whose X is not a number are dropped and the rest are sorted by X, so source
            // order does not affect the comparison.
            object[,] xs = (object[,])app.Range(((string)s.XValues).Substring(1)).Value2, ys = (object[,])app.Range(((string)s.Values).Substring(1)).Value2;
            return Enumerable.Range(1, xs.GetLength(0)).Where(i => xs[i, 1] is double)
                .Select(i => ((double)xs[i, 1], (double)ys[i, 1])).OrderBy(p => p.Item1).ToArray();
        }

        [Theory]
        [InlineData(true, -1)]     // newest first: referenced in place, not sorted
        [InlineData(false, 3)]     // one unreadable time: copied
        public void ChartPlotsExactlyTheDetectedPairs(bool newestFirst, int unreadableAt)
        {
            // Minutes run 0..11, or 11..0 when the data is newest first.
            int[] minutes = Enumerable.Range(0, 12).Select(m => newestFirst ? 11 - m : m).ToArray();
            var (res, ws) = BuildFromDetected(minutes, unreadableAt);
            TagSeries d = res.Series.Single();

            Assert.Equal(12, res.DataRows);
            // Whatever the source order, the chart must plot exactly the detected pairs. Detection
            // returns them oldest first, as d.X[0] at minute 480 shows in both cases.
            Assert.Equal(d.X.Zip(d.Y, (x, y) => (x, y)).ToArray(), Plotted(ws));
            // Newest-first data is referenced in place at B2:B13. With one unreadable time, the
            // remaining 11 pairs are copied to AP1:AP11 of the chart sheet.
            Assert.Equal(newestFirst ? "@'Data'!$B$2:$B$13" : "@'" + ws.Name + "'!$AP$1:$AP$11", ws.Range["AL10"].Value2);
            Assert.Equal(45355 + 480 / 1440.0, d.X[0], 9);
            Assert.Equal(40.0, d.Y[0]);
        }

        [Fact]
        public void MissingSourceReportsAndLeavesNoNewSheet()
        {
            var app = TestSupport.NewExcel();
            var spec = Spec();
            // Points the spec at a sheet that does not exist.
            spec.SrcSheet = "Gone";
            string err = null;
            // Two attempts show that a failed build reports the same error each time and never
            // adds a sheet; only the workbook's original sheet remains.
            for (int i = 0; i < 2; i++)
            {
                ChartExport.Build(spec, (s, e) => err = e);
                TestSupport.RunMacros();
                Assert.StartsWith("找不到来源数据", err);
            }
            Assert.Equal(1, app.ActiveWorkbook.Worksheets.Count);
        }

        [Fact]
        public void StepButtonsAndScrollBarsMoveTheWindowThroughWbtChartScroll()
        {
            var app = TestSupport.NewExcel();
            dynamic ws = BuildSheet(app, out _);
            // Setting automatic calculation first lets the final check show that ChartScroll
            // leaves it that way.
            app.Calculation = -4105;

            app.Caller = "WBT_B|Start|1";                  // 小:10pt → ten samples on
            ChartFunctions.ChartScroll();
            Assert.Equal(X[20], ws.Range["B3"].Value2);
            Assert.Equal(5042, ws.ScrollBars("WBT_Start").Value);   // 20 / 119 of 30000
            Assert.Equal(X[20], ws.ChartObjects("WBT_2").Chart.Axes(1).MinimumScale);

            app.Caller = "WBT_B|End|2";                    // 中:1h
            ChartFunctions.ChartScroll();
            // Step 2 is one hour, so the end moves from sample 70 to 70 + 60 = sample 130, which
            // is past the last sample, 119.
            Assert.Equal(X[70] + 1 / 24.0, (double)ws.Range["D3"].Value2, 9);
            // An end beyond the data's last sample puts the End scroll bar at its maximum of
            // 30000.
            Assert.Equal(30000, ws.ScrollBars("WBT_End").Value);

            ws.ScrollBars("WBT_C1").Value = 15000;         // half-way through the window, snapped to a sample
            app.Caller = "WBT_C1";
            ChartFunctions.ChartScroll();
            // The window now runs from sample 20 to sample 130, so half-way is sample 75.
            Assert.Equal(X[75], ws.Range["G3"].Value2);

            app.Caller = "WBT_B|C2|3";                     // 大:1d would leave the window: the cursor stops at its last sample
            ChartFunctions.ChartScroll();
            // Step 3 is one day past a window that already ends beyond the data, so the cursor
            // stops at sample 119, the last one.
            Assert.Equal(X[119], ws.Range["I3"].Value2);
            Assert.Equal(-4105, app.Calculation);
            Assert.True(app.ScreenUpdating);
        }

        [Fact]
        public void WbtChartRangeQueuesOneRefreshForNewValuesAndNoneForAppliedOnes()
        {
            var app = TestSupport.NewExcel();
            dynamic ws = BuildSheet(app, out string sheet);
            // WBT_ChartRange finds its sheet through the caller, so the test names the chart
            // sheet. It is cleared afterwards so later tests see no caller.
            XlCall.Caller = new ExcelReference("[Book1]" + sheet);
            try
            {
                // Arguments equal to the values already applied return "FenvoNo" and queue no
                // macro.
                Assert.Equal("FenvoNo", ChartFunctions.ChartRange(X[10], X[70], X[25], X[55]));
                Assert.Equal(0, TestSupport.RunMacros());

                ws.Range["D3"].Value2 = X[100];
                // Two calls with the same new end must queue only one refresh, which then moves
                // the axis maximum to X[100].
                ChartFunctions.ChartRange(X[10], X[100], X[25], X[55]);
                ChartFunctions.ChartRange(X[10], X[100], X[25], X[55]);
                Assert.Equal(1, TestSupport.RunMacros());
                Assert.Equal(X[100], ws.ChartObjects("WBT_1").Chart.Axes(1).MaximumScale);

                // Once that refresh has run, the same arguments count as applied and queue
                // nothing.
                ChartFunctions.ChartRange(X[10], X[100], X[25], X[55]);
                Assert.Equal(0, TestSupport.RunMacros());
            }
            finally { XlCall.Caller = null; }
        }

        [Fact]
        public void TypedEditOfRow3ResyncsThroughExcelEventsButOwnWritesDoNot()
        {
            var app = TestSupport.NewExcel();
            dynamic ws = BuildSheet(app, out _);
            ExcelEvents.Hook();
            // Any macros queued by hooking run before the counter is zeroed.
            TestSupport.RunMacros();
            try
            {
                ws.Calculations = 0;
                ws.Range["B3"].Value2 = X[30];
                // A typed window start syncs once: the chart axis follows, and so does the Start
                // scroll bar at 30 / 119 of 30000 = 7563.
                Assert.Equal(1, ws.Calculations);
                Assert.Equal(X[30], ws.ChartObjects("WBT_1").Chart.Axes(1).MinimumScale);
                Assert.Equal(7563, ws.ScrollBars("WBT_Start").Value);

                ws.Range["A20"].Value2 = "note";
                // An edit outside row 3 triggers no sync.
                Assert.Equal(1, ws.Calculations);

                app.Caller = "WBT_B|Start|1";              // Sync writes B3 itself: that change must not sync again
                ChartFunctions.ChartScroll();
                Assert.Equal(X[40], ws.Range["B3"].Value2);
                // One step moves the start ten samples, from 30 to sample 40. The count rises by
                // one only, so the sync's own write to B3 set off no second sync.
                Assert.Equal(2, ws.Calculations);
            }
            finally { ExcelEvents.Unhook(); }
        }

        [Fact]
        public void ParseStepReadsPointsAndTimeUnits()
        {
            // A label before a colon, ASCII or full-width, is skipped. "pt" gives a point count
            // with dx 0, and time units give dx in days.
            Assert.True(ChartExport.ParseStep("小:10pt", true, out double dx, out int pts));
            Assert.Equal((0.0, 10), (dx, pts));
            Assert.True(ChartExport.ParseStep("中：1h", true, out dx, out pts));
            Assert.Equal(1 / 24.0, dx, 12);
            // With false, no conversion to days happens: "1h" gives dx 1.
            Assert.True(ChartExport.ParseStep("1h", false, out dx, out _));
            Assert.Equal(1, dx);
            Assert.True(ChartExport.ParseStep("30", true, out dx, out _));    // no unit: minutes
            Assert.Equal(30 / 1440.0, dx, 12);
            Assert.True(ChartExport.ParseStep("90 s", true, out dx, out _));
            Assert.Equal(90 / 86400.0, dx, 12);
            Assert.True(ChartExport.ParseStep("大:2d", true, out dx, out _));
            Assert.Equal(2, dx);
            Assert.True(ChartExport.ParseStep("h", true, out dx, out _));     // a unit alone counts as 1
            Assert.Equal(1 / 24.0, dx, 12);
            // A fraction of a point still gives one point, while zero, an unknown unit and null
            // are rejected.
            Assert.True(ChartExport.ParseStep("0.4pt", true, out _, out pts));
            Assert.Equal(1, pts);
            Assert.False(ChartExport.ParseStep("0", true, out _, out _));
            Assert.False(ChartExport.ParseStep("5w", true, out _, out _));
            Assert.False(ChartExport.ParseStep(null, true, out _, out _));
        }
    }
}
