/*
 * Reads a range start, end and two cursors from the sheet, applies the change from the control
 * named by caller, puts the values in order, writes them back and redraws the scroll bars,
 * overview bar and chart range. It shares _sync, _prof and _selfWrite with the rest of the class,
 * and records results in Applied under Gate. Screen updating and calculation are paused first and
 * restored in finally, even when a step throws.
 */
using System;

namespace FenvoNo.ExcelIO
{
    public static partial class ChartExport
    {
        /// <summary>
        /// caller is either a step button as "WBT_B|part|number" or the name of a scroll bar.
        /// </summary>
        private static void Sync(dynamic ws, string caller)
        {
            dynamic app = ws.Application;
            bool su = app.ScreenUpdating;
            app.ScreenUpdating = false;
            int? calc = PauseCalc(app);
            _selfWrite++;
            var prof = _prof;
            var cur = _prof = new Prof();
            try
            {
                // AK3 gives the origin and AK4 the step when they are numbers, otherwise 0 and 1.
                _sync.hasTime = Convert.ToString(ws.Range("AK5").Value2) == "1";
                object ak3 = ws.Range("AK3").Value2;
                double origin = ak3 is double o3 ? o3 : 0;
                object ak4 = ws.Range("AK4").Value2;
                double step = ak4 is double o4 ? o4 : 1;
                double lo = Num(ws.Range("B3").Value2, origin), hi = Num(ws.Range("D3").Value2, origin + step);
                double c1 = Num(ws.Range("G3").Value2, double.NaN), c2 = Num(ws.Range("I3").Value2, double.NaN);
                _sync.xs = SampleX(ws);
                cur.Mark("读格和采样点");

                if (!string.IsNullOrEmpty(caller))
                {
                    var ps = caller.Split('|');
                    // The absolute value of dir picks the column, so dir -2 reads row 3, column
                    // 14.
                    if (ps.Length == 3 && ps[0] == "WBT_B" && int.TryParse(ps[2], out _sync.dir))
                    {
                        _sync.stepText = (string)Convert.ToString(ws.Cells[3, 12 + Math.Abs(_sync.dir)].Value2) ?? "";
                        switch (ps[1])
                        {
                            case "Start": lo = StepValue(lo); break;
                            case "End": hi = StepValue(hi); break;
                            // A cursor cell that is not a number steps from the range edge
                            // instead.
                            case "C1": c1 = StepValue(double.IsNaN(c1) ? lo : c1); break;
                            case "C2": c2 = StepValue(double.IsNaN(c2) ? hi : c2); break;
                        }
                    }
                    else
                    {
                        double d = 0;
                        // The bar value becomes a fraction of Steps, and d stays 0 if the bar
                        // can't be read.
                        try { d = Convert.ToDouble(ws.ScrollBars(caller).Value) / Steps; } catch { }
                        double lo0 = Math.Min(lo, hi), hi0 = Math.Max(lo, hi);
                        switch (caller)
                        {
                            case "WBT_Start": lo = Snap(origin + d * step); break;
                            case "WBT_End": hi = Snap(origin + d * step); break;
                            // Cursors use a fraction of the ordered range, so lo 10, hi 20 and d
                            // 0.3 give 13.
                            case "WBT_C1": c1 = lo0 + d * (hi0 - lo0); break;
                            case "WBT_C2": c2 = lo0 + d * (hi0 - lo0); break;
                        }
                    }
                }

                _sync.lo = Math.Min(lo, hi);
                _sync.hi = Math.Max(lo, hi);
                // An empty or non-numeric span becomes one minute (1/1440 day) in time mode, else
                // 1.
                if (!(_sync.hi > _sync.lo)) _sync.hi = _sync.lo + (_sync.hasTime ? 1.0 / 1440 : 1);
                // With lo 0 and hi 8, the fallbacks passed are 2 and 6.
                c1 = ClampCursor(c1, _sync.lo + (_sync.hi - _sync.lo) * 0.25);
                c2 = ClampCursor(c2, _sync.lo + (_sync.hi - _sync.lo) * 0.75);
                SetCell(ws, "B3", lo); SetCell(ws, "D3", hi);
                SetCell(ws, "G3", c1); SetCell(ws, "I3", c2);
                cur.Mark("写格");
                // The key is "[book]sheet".
                lock (Gate) Applied[(string)("[" + Convert.ToString(ws.Parent.Name) + "]" + Convert.ToString(ws.Name))] = new[] { lo, hi, c1, c2 };

                // These reverse the scroll mappings above, so a bar shows the value just applied.
                SetBar(ws, "WBT_Start", (lo - origin) / step);
                SetBar(ws, "WBT_End", (hi - origin) / step);
                SetBar(ws, "WBT_C1", (c1 - _sync.lo) / (_sync.hi - _sync.lo));
                SetBar(ws, "WBT_C2", (c2 - _sync.lo) / (_sync.hi - _sync.lo));
                cur.Mark("滚动条");
                DrawOverview(ws, origin, step, lo, hi, c1, c2, _sync.hasTime);
                cur.Mark("总览条");
                ApplyRange(ws, _sync.lo, _sync.hi);
            }
            finally
            {
                Try(() => Recalc(ws));
                cur.Mark("计算");
                // _selfWrite drops only after Recalc, so it stays raised during recalculation.
                _selfWrite--;
                ResumeCalc(app, calc);
                cur.Mark("恢复计算");
                app.ScreenUpdating = su;
                cur.Mark("恢复屏幕");
                _prof = prof;
                // Only runs of 1000 ms or more are logged.
                if (cur.Total >= 1000) Log.Write("Excel 图表刷新 " + cur.Total + " ms（" + cur + "）");
            }
        }
    }
}
