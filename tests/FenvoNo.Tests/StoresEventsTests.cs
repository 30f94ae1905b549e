/*
 * Round-trips the workbook stores through the in-memory Excel: limits, annotations, presets,
 * diagrams and event notes. It also reads event tables from sheets, delimited files and
 * fixed-width reports, and checks event search, alarm table import, the alarm library and tag
 * matching. Store calls queue their work and report through callbacks, so each test calls
 * TestSupport.RunMacros before asserting. File tests write into a per-process temp folder. The
 * alarm library paths and the manual tag map are static and shared, so the tests that change them
 * restore them in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using FenvoNo.ExcelIO;
using FenvoNo.UI;
using Xunit;

namespace FenvoNo.Tests
{
    public class StoresEventsTests
    {
        static string TempFile(string name, string text)
        {
            // One folder per process id keeps concurrent test runs from writing over each other's
            // files; a file of the same name is overwritten.
            string dir = Path.Combine(Path.GetTempPath(), "fenvono-se-" + Environment.ProcessId);
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>EventItem's constructor builds WPF brushes, so rows are made without it.</summary>
        static EventItem Ev(double x, string tag, string text, string category = "报警", string level = "", string flag = "", string note = "", string action = "")
        {
            // Only the fields assigned here hold values. Any other state EventItem has stays at
            // its default.
            var e = (EventItem)RuntimeHelpers.GetUninitializedObject(typeof(EventItem));
            e.X = x; e.Tag = tag; e.Text = text; e.Category = category; e.Level = level;
            e.Value = ""; e.Source = "src"; e.Flag = flag; e.Note = note; e.Action = action;
            return e;
        }

        // ---------------------------------------------------------------- workbook stores

        [Fact]
        public void LimitStoreRoundTripsInAVeryHiddenSheet()
        {
            var app = TestSupport.NewExcel();
            var lim = new TagLimit { Tag = "FIC-101", Lrl = 0, Url = 100, Level = 7, Manual = true, Source = "手动", LogScale = true };
            lim.Al[0] = 95; lim.Al[3] = 5;
            bool saved = false;
            // The 'EMPTY' limit has only a tag and does not come back, so the loaded map holds one
            // entry.
            LimitStore.Save(new List<TagLimit> { lim, new TagLimit { Tag = "EMPTY" } }, ok => saved = ok);
            Dictionary<string, TagLimit> got = null;
            LimitStore.Load(m => got = m);
            TestSupport.RunMacros();

            Assert.True(saved);
            var ws = app.ActiveWorkbook.Worksheets[LimitStore.SheetName];
            // 2 is Excel's very hidden state, and saving must also leave Sheet1 active.
            Assert.Equal(2, ws.Visible);
            Assert.Equal("Sheet1", app.ActiveSheet.Name);
            Assert.Single(got);
            // Looking up 'fic-101' finds the saved 'FIC-101', so keys ignore case.
            var t = got["fic-101"];
            Assert.Equal(new[] { 0.0, 100.0 }, new[] { t.Lrl, t.Url });
            // Indexes that were never set come back as NaN.
            Assert.Equal(95, t.Al[0]); Assert.True(double.IsNaN(t.Al[1])); Assert.Equal(5, t.Al[3]);
            Assert.Equal(7, t.Level); Assert.True(t.Manual); Assert.Equal("手动", t.Source); Assert.True(t.LogScale);
        }

        [Fact]
        public void AnnotationStoreSplitsLongTextAndJoinsItBack()
        {
            var app = TestSupport.NewExcel();
            // Seven characters per block × 10,000 blocks = 70,000, cut to 65,003. That is more
            // than one Excel cell holds (32,767), so the store must split it over rows.
            string text = string.Concat(Enumerable.Range(0, 10000).Select(i => i.ToString("D5") + "标注"))[..65003];
            string back = null, shortBack = null;
            AnnotationStore.Save(text);
            AnnotationStore.Load(s => back = s);
            TestSupport.RunMacros();

            var ws = app.ActiveWorkbook.Worksheets[AnnotationStore.SheetName];
            Assert.Equal(2, ws.Visible);
            // The text occupies A1:A3 and the last row starts with 's:'. Loading joins the rows
            // back into the exact string.
            Assert.Equal("$A$1:$A$3", ws.UsedRange.Address);
            Assert.StartsWith("s:", (string)ws.Range["A3"].Value2);
            Assert.Equal(text, back);

            // A shorter save leaves no rows of the longer one behind.
            AnnotationStore.Save("short");
            // Loading after the shorter save must return only 'short', so the rows the longer save
            // used are cleared.
            AnnotationStore.Load(s => shortBack = s);
            TestSupport.RunMacros();
            Assert.Equal("short", shortBack);
        }

        [Fact]
        public void PresetStoreKeepsSlotXmlAndThumbnail()
        {
            TestSupport.NewExcel();
            var p = new PresetData { Slot = 2, Name = "P3", X0 = 45000, X1 = 45001, Thumbnail = new byte[] { 1, 2, 3 } };
            p.Tags.Add(new PresetTag { Tag = "FIC-101", Color = "#FF0000" });
            List<PresetData> got = null;
            // The slot-7 preset with nothing set is not returned. P3 comes back with its slot,
            // name, tag colour and thumbnail bytes intact.
            PresetStore.Save(new List<PresetData> { p, new PresetData { Slot = 7 } });
            PresetStore.Load(l => got = l);
            TestSupport.RunMacros();

            var d = Assert.Single(got);
            Assert.Equal(2, d.Slot);
            Assert.Equal("P3", d.Name);
            Assert.Equal(45001, d.X1);
            Assert.Equal("#FF0000", Assert.Single(d.Tags).Color);
            Assert.Equal(new byte[] { 1, 2, 3 }, d.Thumbnail);
        }

        [Fact]
        public void DiagramStoreSavesPinsLoadsAndRemoves()
        {
            var app = TestSupport.NewExcel();
            // 70,000 bytes in a repeating pattern check that a large picture round-trips exactly.
            var png = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();
            var a = new DiagramDoc { Name = "Unit A", Png = png };
            a.Pins.Add(new DiagramPin { Tag = "FIC-101", X = 0.25, Y = 0.5 });
            // b is not embedded, and after saving, its LocalFile must exist.
            var b = new DiagramDoc { Name = "Unit B", Png = new byte[] { 9, 8, 7 }, Embedded = false };
            bool savedA = false, savedB = false, removed = false;
            // Each diagram gets its own sheet, and the second sheet's name takes the _2 suffix.
            DiagramStore.SaveAll(a, ok => savedA = ok);
            DiagramStore.SaveAll(b, ok => savedB = ok);
            TestSupport.RunMacros();
            Assert.True(savedA && savedB);
            Assert.Equal(new[] { "WB_工艺图", "WB_工艺图_2" }, new[] { a.SheetName, b.SheetName });
            Assert.True(File.Exists(b.LocalFile));

            // Moving a pin rewrites only the pins and options; the picture stays.
            a.Pins[0].X = 0.75;
            a.Options.ShowTag = true;
            DiagramStore.SavePins(a);
            List<DiagramDoc> docs = null;
            DiagramStore.LoadAll(l => docs = l);
            TestSupport.RunMacros();

            Assert.Equal(2, docs.Count);
            Assert.Equal(png, docs[0].Png);
            Assert.Equal(0.75, Assert.Single(docs[0].Pins).X);
            Assert.True(docs[0].Options.ShowTag);
            Assert.Equal("Unit B", docs[1].Name);
            Assert.False(docs[1].Embedded);
            Assert.Equal(new byte[] { 9, 8, 7 }, docs[1].Png);
            // Diagram sheets are very hidden (2), like the other stores.
            Assert.Equal(2, app.ActiveWorkbook.Worksheets["WB_工艺图_2"].Visible);

            // Removing deletes that diagram's sheet and must turn DisplayAlerts back on
            // afterwards, leaving Sheet1 and the first diagram sheet.
            DiagramStore.Remove(docs[1], ok => removed = ok);
            TestSupport.RunMacros();
            Assert.True(removed);
            Assert.True(app.DisplayAlerts);
            Assert.Equal(new[] { "Sheet1", "WB_工艺图" }, app.ActiveWorkbook.Worksheets.Cast<InMemoryExcel.Worksheet>().Select(s => s.Name));
        }

        // ---------------------------------------------------------------- events in the workbook

        static void EventsSheet(InMemoryExcel.Application app)
        {
            // Adds a visible events sheet after the first one, holding a header and two events,
            // then makes sheet 1 active again.
            var ws = app.ActiveWorkbook.Worksheets.Add(After: app.ActiveWorkbook.Worksheets[1]);
            ws.Name = "事件";
            ws.Range["A1:E1"].Value2 = new object[,] { { "时间", "位号", "事件", "标识", "备注" } };
            ws.Range["A2:E3"].Value2 = new object[,] { { 45296.5, "FIC-101", "Flow high", "真实", "checked" }, { 45296.6, "TI-5", "Temp", null, null } };
            app.ActiveWorkbook.Worksheets[1].Activate();
        }

        [Fact]
        public void EventSheetReadersListAndReadTheEventsSheet()
        {
            var app = TestSupport.NewExcel();
            EventsSheet(app);
            // The limit save adds the add-in's own store sheet, which the sheet listing must not
            // offer.
            LimitStore.Save(new List<TagLimit> { new TagLimit { Tag = "A", Level = 1 } });
            List<SheetRef> sheets = null;
            EventTable read = null, auto = null;
            EventSheet.ListSheets(l => sheets = l);
            // With 2, ReadSheet reads two rows: the header and the first event.
            EventSheet.ReadSheet("Book1", "事件", 2, t => read = t);
            // ReadAutoSheet finds the events sheet by itself and reads all three rows.
            EventSheet.ReadAutoSheet(t => auto = t);
            TestSupport.RunMacros();

            // WB_ sheets are the add-in's own and are not offered.
            Assert.Equal(new[] { "Book1 ▸ Sheet1  (1 × 1)", "Book1 ▸ 事件  (3 × 5)" }, sheets.Select(s => s.ToString()));
            Assert.Equal("Book1!事件", read.Source);
            Assert.Equal(2, read.Rows);
            Assert.Equal(45296.5, read.Cells[1, 0]);
            Assert.Equal("General", read.NumberFormat);
            Assert.Equal(3, auto.Rows);
            var notes = EventSheet.NotesFromTable(auto);
            // A note key joins the time in milliseconds to the tag: 45,296.5 × 86,400,000 =
            // 3,913,617,600,000. Only the FIC-101 row has a flag or remark, so TI-5 gives no
            // entry.
            Assert.Equal(new[] { "真实", "checked", "" }, Assert.Single(notes, kv => kv.Key == "3913617600000|FIC-101").Value);
            Assert.Single(notes);
        }

        [Fact]
        public void SavedNotesLoadBackByKey()
        {
            var app = TestSupport.NewExcel();
            var flagged = new List<EventItem> { Ev(45296.25, "FIC-101", "Flow high", flag: "真实", note: "note1", action: "act1") };
            int count = 0;
            Dictionary<string, string[]> notes = null;
            // SaveNotes reports through its callback how many items it wrote.
            EventSheet.SaveNotes(flagged, n => count = n);
            EventSheet.LoadNotes(m => notes = m);
            TestSupport.RunMacros();

            Assert.Equal(1, count);
            var ws = app.ActiveWorkbook.Worksheets[EventSheet.NotesSheet];
            // -1 is Excel's visible state, and column H of the notes sheet is hidden.
            Assert.Equal(-1, ws.Visible);
            Assert.True((bool)ws.Range["H:H"].Hidden);
            // Times are written as text to the millisecond, not as OA numbers.
            Assert.Equal("2024-01-05 06:00:00.000", ws.Range["A2"].Value2);
            // Notes load back under the item's Key as flag, note and action.
            Assert.Equal(new[] { "真实", "note1", "act1" }, notes[flagged[0].Key]);

            // Four columns and no "Key" header: the key is the first column and there is no action column.
            ws.Cells.Clear();
            ws.Range["A1:D2"].Value2 = new object[,] { { "键", "位号", "标识", "备注" }, { "k1", "FIC-101", "误报", "n2" } };
            EventSheet.LoadNotes(m => notes = m);
            TestSupport.RunMacros();
            // With no action column, the action reads as an empty string.
            Assert.Equal(new[] { "误报", "n2", "" }, notes["k1"]);
        }

        // ---------------------------------------------------------------- event files

        [Fact]
        public void DelimitedEventFileColumnsAreDetected()
        {
            string path = TempFile("events.csv",
                "Time,Tag,Message,Class,Priority,State\n" +
                "2024-01-05 08:30:15.250,FIC-101,Flow high,ALARM,2,ALARM\n" +
                "2024-01-05 08:35:00,FIC-101,Flow high,ALARM,2,NORMAL\n" +
                "2024-01-05 09:00:00,OPR1,\"SP 50 -> 55, FIC-101\",OPERATION,,\n" +
                "2024-01-05 09:10:00,XV-201,Valve trip,SOE,,\n");
            // The quoted message containing a comma stays one field, giving six columns.
            var t = EventImport.ReadCsv(path);
            Assert.Equal("events.csv", t.Source);
            Assert.Equal(6, t.Cols);
            Assert.Equal("SP 50 -> 55, FIC-101", t.Text(3, 2));

            var m = EventImport.Detect(t);
            Assert.True(m.HasHeader);
            // -1 marks a role with no column; this file has no separate date column.
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, -1 }, new[] { m.Time, m.Tag, m.Text, m.Category, m.Level, m.State, m.Date });

            // "事件时间" (event time) names the time column, not the text; a quote inside a field is a plain character.
            var zh = EventImport.ReadCsv(TempFile("zh.csv", "事件时间,位号,描述,状态\n2024-01-05 08:30:15,FIC-101,阀门 6\" 打开,报警\n2024-01-05 08:31:00,FIC-102,流量高,恢复\n"));
            // The header plus two event rows.
            Assert.Equal(3, zh.Rows);
            Assert.Equal("阀门 6\" 打开", zh.Text(1, 2));
            var zm = EventImport.Detect(zh);
            Assert.Equal(new[] { 0, 2 }, new[] { zm.Time, zm.Text });

            // A time-of-day fraction with no date column is no event.
            var timeOnly = new EventTable { Cells = new object[,] { { "Time", "Tag", "Message" }, { 0.25, "FIC-101", "Flow high" } } };
            // 0.25 is only a time of day, so without a date column no event is produced.
            Assert.Empty(EventImport.Parse(timeOnly, new EventMapping { Time = 0, Tag = 1, Text = 2 }));
        }

        [Fact]
        public void FixedWidthReportIsCutAtTheDashLine()
        {
            string path = TempFile("report.txt",
                "ALARM SUMMARY REPORT\n" +
                "Date/Time               Drop/Point   S      P  Description\n" +
                "----------------------- ------------ ------ -- --------------------\n" +
                "2024-01-05 08:30:15.250 FIC-101      ALARM  2  FLOW HIGH\n" +
                "\n" +
                "Date/Time               Drop/Point   S      P  Description\n" +
                "2024-01-05 08:35:00.000 FIC-101      NORMAL 2  FLOW HIGH AGAIN\n");
            // The dash line sets the column cuts. The title, the blank line and the repeated
            // header are dropped, leaving the header and two events.
            var t = EventImport.ReadCsv(path);
            Assert.Equal(3, t.Rows);
            // Header texts come back as role names: 'Drop/Point' as 'Point', 'S' as 'State', 'P'
            // as 'Priority'.
            Assert.Equal(new[] { "Date/Time", "Point", "State", "Priority", "Description" }, Enumerable.Range(0, 5).Select(c => t.Text(0, c)));
            Assert.Equal("2024-01-05 08:35:00.000", t.Text(2, 0));
            // The last field runs to the end of the line, so the longer description is kept whole.
            Assert.Equal("FLOW HIGH AGAIN", t.Text(2, 4));

            var m = EventImport.Detect(t);
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, new[] { m.Time, m.Tag, m.State, m.Level, m.Text });
        }

        [Fact]
        public void SearchRules()
        {
            var rows = new[]
            {
                Ev(1, "FT-15211", "Pressure high"),
                Ev(2, "TI-005", "Temperature low", category: "操作"),
                Ev(3, "PIC-300", "Pump trip", note: "pumpe checked"),
            };
            // Hits runs one EventSearch over the three rows and returns the matching tags in row
            // order.
            string[] Hits(string q, bool fuzzy = true)
            {
                var s = new EventSearch(q, fuzzy);
                return rows.Where(s.Match).Select(r => r.Tag).ToArray();
            }

            Assert.Equal(new[] { "FT-15211" }, Hits("ft15211 high"));            // AND, separators ignored
            Assert.Empty(Hits("ft15211 low"));
            Assert.Equal(new[] { "FT-15211", "TI-005" }, Hits("high|low"));      // alternatives
            Assert.Equal(new[] { "FT-15211", "PIC-300" }, Hits("-操作"));         // exclusion by shown category
            Assert.Equal(new[] { "TI-005", "PIC-300" }, Hits("-pressure"));
            Assert.Equal(new[] { "FT-15211" }, Hits("FT-15*"));                   // wildcards
            Assert.Equal(new[] { "TI-005" }, Hits("T?-005"));
            Assert.Equal(new[] { "FT-15211" }, Hits("presure"));                  // one edit away
            Assert.Empty(Hits("presure", fuzzy: false));
            Assert.Empty(Hits("pmp"));                                            // short words stay exact
            Assert.Empty(Hits("ump"));                                            // and start a word
            Assert.Equal(new[] { "TI-005" }, Hits("ti-0"));                       // separators inside a word-start term
            Assert.Equal(new[] { "TI-005", "PIC-300" }, Hits("-FT-15211"));
            // A query of only spaces matches every row.
            Assert.Equal(3, Hits("  ").Length);
        }

        // ---------------------------------------------------------------- alarm tables and tag matching

        const string AlarmCsv =
            "报警位号表,,,,,,,,,,\n" +
            "导出：EVENT,,,,,,,,,,\n" +
            "Tag Name,AlarmType,SL,SH,HH,PH,PL,LL,EngUnit,TagComment,LastSavedTime\n" +
            "210FIC-010,7,0,\"1,200\",95,90,10,5,t/h,Feed flow,45000.5\n" +
            "210FIC-010,3,0,120,95,90,10,5,t/h,Feed flow,44000\n" +
            "310TI-005.PV,Level 12,0,300,,250,,,℃,Outlet,\n";

        [Fact]
        public void AlarmTableHeaderIsFoundBelowTitleRows()
        {
            // Two title rows come before the header, which must be found on the third row.
            var r = AlarmImport.Parse(EventImport.ReadCsv(TempFile("alarms.csv", AlarmCsv)));

            Assert.Null(r.Error);
            Assert.Equal("Tag Name · AlarmType · SL · SH · HH · PH · PL · LL · EngUnit · TagComment · LastSavedTime", r.Columns);
            // The two 210FIC-010 rows merge into one record, so two records remain.
            Assert.Equal(2, r.Recs.Count);
            var a = r.Recs[0];
            // The duplicate with the older LastSavedTime is ignored.
            Assert.Equal(7, a.Level);
            Assert.Equal(1200, a.SH);
            Assert.Equal(new[] { 95.0, 90, 10, 5 }, a.Al);
            var b = r.Recs[1];
            // 'Level 12' in the AlarmType column gives level 12, and empty alarm fields come back
            // as NaN.
            Assert.Equal(12, b.Level);
            Assert.True(double.IsNaN(b.Al[0]));
            Assert.Equal("℃", b.Unit);

            // A table with no recognisable header returns the localised no-header message as
            // Error.
            Assert.Equal(Strings.L("al.imp.nohdr"), AlarmImport.Parse(EventImport.ReadCsv(TempFile("nohdr.csv", "a,b\n1,2\n"))).Error);
        }

        [Fact]
        public void LibraryMergesLaterFilesOverEarlierOnesAndMatchesCurves()
        {
            string first = TempFile("lib1.csv", AlarmCsv);
            string second = TempFile("lib2.csv", "Tag,HH,PH,EngUnit\n210-FIC-010,99,,\n");
            // LocalPaths is static, so the old list is restored and both files are forgotten in
            // finally.
            var keep = AlarmLibrary.LocalPaths;
            try
            {
                AlarmLibrary.LocalPaths = new List<string> { first, second };
                bool done = false;
                // The completion callback has already run by the time Refresh returns here.
                AlarmLibrary.Refresh(true, null, () => done = true);
                Assert.True(done);
                Assert.Equal(2, AlarmLibrary.Count);

                // '210-FIC-010' in the second file and '210FIC-010' in the first share the key
                // 210FIC010, so their fields merge.
                Assert.True(AlarmLibrary.TryGetTable("210FIC010", out var e));
                Assert.Equal("lib2.csv", e.File);
                Assert.Equal(99, e.Rec.Al[0]);         // the later file wins
                Assert.Equal(90, e.Rec.Al[1]);         // a blank field keeps the earlier value
                Assert.Equal("t/h", e.Rec.Unit);
                Assert.Equal(7, e.Rec.Level);

                // A curve reaches its record through the matcher.
                Assert.True(AlarmLibrary.TryGet("210FC010.PV", out var byLoop));
                Assert.Same(e, byLoop);
                Assert.False(AlarmLibrary.TryGet("TI-005", out _));   // only a suggestion
            }
            finally
            {
                AlarmLibrary.LocalPaths = keep;
                AlarmLibrary.Forget(first);
                AlarmLibrary.Forget(second);
            }
        }

        [Fact]
        public void TagMatchingRules()
        {
            // R builds a matcher over the given library tags and resolves one curve name against
            // them.
            MatchResult R(string curve, params string[] lib) => new TagMatch.Matcher(lib).Resolve(curve);

            // Case, separators and a .PV suffix are ignored, and so is a station prefix such as
            // 'STN1:'.
            var exact = R("fic101.pv", "FIC-101", "FIC-102");
            Assert.Equal((true, MatchKind.Exact, "FIC-101"), (exact.Accepted, exact.Kind, exact.Tag));
            Assert.Equal("STN1:LIC-200.PV", R("LIC200", "STN1:LIC-200.PV").Tag);

            // 210FC10 differs in its loop digits and 211FC010 in its leading number, so only
            // 210FQIC-010-TX is accepted as a loop match.
            var loop = R("210FC010", "210FQIC-010-TX", "210FC10", "211FC010");
            Assert.Equal((true, MatchKind.Loop, "210FQIC-010-TX"), (loop.Accepted, loop.Kind, loop.Tag));
            Assert.Equal(MatchKind.None, R("PI300A", "PDI-300A").Kind);            // PD is its own variable
            Assert.Equal(MatchKind.None, R("PI300A", "PI-300B").Kind);             // loop suffix differs

            // Two tags fit the loop equally well, so nothing is accepted and both are listed as
            // candidates.
            var amb = R("410FC020", "410FIC-020", "410FQI-020-TX");
            Assert.Equal((false, MatchKind.Ambiguous, null), (amb.Accepted, amb.Kind, amb.Tag));
            Assert.Equal(new[] { "410FIC-020", "410FQI-020-TX" }, amb.Candidates);

            // The curve without the leading number only suggests the first of the two numbered
            // tags.
            var sug = R("TI-005", "310TI-005", "311TI-005");
            Assert.Equal((false, MatchKind.Suggest, "310TI-005"), (sug.Accepted, sug.Kind, sug.Tag));
            Assert.Equal(2, sug.Candidates.Count);

            // An empty curve name gives no match but still a non-null candidate list.
            var none = R("", "FIC-101");
            Assert.Equal((false, MatchKind.None, null), (none.Accepted, none.Kind, none.Tag));
            Assert.NotNull(none.Candidates);
        }

        [Fact]
        public void ManualMappingComesFirstAndCanBeCleared()
        {
            // TagMap is shared, so the mapping is cleared in finally by setting an empty target.
            var m = new TagMatch.Matcher(new[] { "XYZ", "TI-777" });
            try
            {
                // The mapping key 'xyz.pv' applies to curve 'XYZ', so case and the .PV suffix are
                // ignored here too.
                TagMap.Set("xyz.pv", "TI-777");
                var r = m.Resolve("XYZ");
                Assert.Equal((true, MatchKind.Manual, "TI-777"), (r.Accepted, r.Kind, r.Tag));
                // A mapped tag that these candidates lack falls back to automatic matching.
                Assert.Equal(MatchKind.Exact, new TagMatch.Matcher(new[] { "XYZ" }).Resolve("XYZ").Kind);
            }
            finally { TagMap.Set("XYZ", ""); }
            // With the mapping cleared, the same matcher falls back to exact matching.
            Assert.Equal(MatchKind.Exact, m.Resolve("XYZ").Kind);
        }
    }
}
