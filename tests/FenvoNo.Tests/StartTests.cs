/*
 * Checks start-up against Excel-DNA: every ribbon callback must exist, AddIn.AutoOpen must hand
 * the ribbon either to Excel-DNA or to a deferred load, and a sheet edit after AutoOpen must reach
 * the chart. Queued work runs only when a test sleeps past the start-up tick and calls
 * TestSupport.RunMacros. ExcelComAddInHelper.Loaded is shared across tests, so each test clears it
 * before asserting on it.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using FenvoNo.ExcelIO;
using Xunit;

namespace FenvoNo.Tests
{
    public class StartTests
    {
        [Fact]
        public void EveryOnActionNamesAPublicRibbonControlMethod()
        {
            // Reflection finds each onAction by name. Excel calls ribbon callbacks on public
            // instance methods taking one IRibbonControl, so a renamed method or changed signature
            // fails here.
            XDocument ui = XDocument.Parse(new Ribbon().GetCustomUI("Microsoft.Excel.Workbook"));
            var actions = ui.Descendants().Select(e => (string)e.Attribute("onAction")).Where(a => a != null).ToList();
            Assert.Equal(6, actions.Count);
            foreach (string action in actions)
            {
                MethodInfo m = typeof(Ribbon).GetMethod(action, BindingFlags.Public | BindingFlags.Instance);
                Assert.NotNull(m);
                Assert.Equal(new[] { typeof(IRibbonControl) }, m.GetParameters().Select(p => p.ParameterType));
            }
        }

        [Fact]
        public void WithApplicationTheRibbonIsLeftToExcelDna()
        {
            TestSupport.NewExcel();
            // Loaded is locked while cleared because it is static and shared with the add-in's own
            // code.
            lock (ExcelComAddInHelper.Loaded) ExcelComAddInHelper.Loaded.Clear();
            var entry = DnaLibrary.CurrentLibrary.Register(new Ribbon());
            var addIn = new AddIn();
            addIn.AutoOpen();
            // Sleeping 1.3 s lets any start-up tick pass before the queued macros run, so a late
            // load would show up in Loaded.
            Thread.Sleep(1300);
            TestSupport.RunMacros();
            addIn.AutoClose();
            // With IsCustomUI set, Excel-DNA owns the ribbon and the helper loads nothing.
            Assert.True(entry.IsCustomUI);
            Assert.Empty(ExcelComAddInHelper.Loaded);
            entry.IsCustomUI = false;   // Excel-DNA has loaded it: no other test may take it over

        }

        [Fact]
        public void DeferredRibbonLoadsOnceAfterATickAndNotAfterAutoClose()
        {
            TestSupport.NewExcel();
            // The environment variable selects the deferred path. It is cleared in finally so
            // other tests take the default one.
            Environment.SetEnvironmentVariable("FENVONO_TEST_DEFER_RIBBON", "1");
            try
            {
                lock (ExcelComAddInHelper.Loaded) ExcelComAddInHelper.Loaded.Clear();
                var ribbon = new Ribbon();
                var entry = DnaLibrary.CurrentLibrary.Register(ribbon);
                var addIn = new AddIn();
                addIn.AutoOpen();
                Assert.False(entry.IsCustomUI);
                // Polls up to 50 × 100 ms for the load, then waits past one more tick to prove the
                // ribbon was loaded only once.
                for (int i = 0; i < 50 && ExcelComAddInHelper.Loaded.Count == 0; i++)
                {
                    Thread.Sleep(100);
                    TestSupport.RunMacros();
                }
                Thread.Sleep(1300);
                TestSupport.RunMacros();
                Assert.Equal(new ExcelComAddIn[] { ribbon }, ExcelComAddInHelper.Loaded);
                addIn.AutoClose();

                // Second round: AutoClose comes before the first tick, so the pending load must
                // never happen.
                ExcelComAddInHelper.Loaded.Clear();
                DnaLibrary.CurrentLibrary.Register(new Ribbon());
                addIn.AutoOpen();
                TestSupport.RunMacros();           // the event hook, well before the first tick
                addIn.AutoClose();
                Thread.Sleep(1300);
                TestSupport.RunMacros();
                Assert.Empty(ExcelComAddInHelper.Loaded);
            }
            finally { Environment.SetEnvironmentVariable("FENVONO_TEST_DEFER_RIBBON", null); }
        }

        [Fact]
        public void AfterAutoOpenASheetChangeReachesTheEventSink()
        {
            var app = TestSupport.NewExcel();
            var data = app.ActiveWorkbook.Worksheets[1];
            // Sixty points, one minute (1/1440 of a day) apart, starting at OA date 45000.
            double[] x = Enumerable.Range(0, 60).Select(i => 45000 + i / 1440.0).ToArray();
            var cells = new object[60, 2];
            for (int i = 0; i < 60; i++) { cells[i, 0] = x[i]; cells[i, 1] = 10.0 + i; }
            data.Range["A2:B61"].Value2 = cells;
            var spec = new ChartSpec
            {
                Slot = 1, PresetName = "P", Book = app.ActiveWorkbook.Name, SrcSheet = data.Name,
                Row0 = 2, RowX = x, TimeCol = 1, HasTime = true, X0 = x[5], X1 = x[40], DMin = x[0], DMax = x[59],
            };
            spec.Tags.Add(new ChartTagSpec { SrcCol = 2, Tag = "PT-1", No = "1" });
            string sheet = null;
            // Build reports the new chart sheet's name through its callback, and RunMacros carries
            // out its queued work.
            ChartExport.Build(spec, (s, e) => sheet = s);
            TestSupport.RunMacros();
            dynamic ws = app.ActiveWorkbook.Worksheets[sheet];

            var addIn = new AddIn();
            addIn.AutoOpen();
            TestSupport.RunMacros();
            try
            {
                // Writing x[20] into B3 of the chart sheet must move the minimum of chart WBT_1's
                // first axis, which shows the change event reached the add-in after AutoOpen.
                ws.Range["B3"].Value2 = x[20];
                Assert.Equal(x[20], ws.ChartObjects("WBT_1").Chart.Axes(1).MinimumScale);
            }
            finally { addIn.AutoClose(); }
        }
    }
}
