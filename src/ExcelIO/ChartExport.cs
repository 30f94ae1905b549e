/*
 * Builds an Excel chart sheet from a ChartSpec on Excel's work queue and reports the resulting
 * sheet name or an error message through a callback. Build queues the work. BuildQuiet turns off
 * screen updating, switches calculation to manual, raises a shared self-write counter and calls
 * BuildCore. Its finally block restores all three. Lap appends named millisecond timings to a
 * shared buffer, which BuildQuiet writes to the log once the build ends.
 */
using System;
using System.Diagnostics;
using ExcelDna.Integration;

namespace FenvoNo.ExcelIO
{
    /// <summary>
    /// "生成 Excel 图表" 的工作表生成端（取数 / 事件教训 / 通用状态句的口径在 Core.ChartBuilder）。
    /// Build 整体包在 <c>ScreenUpdating=false / Calculation=-4135(手动)</c> 里建图，finally 必复原。</summary>
    public static partial class ChartExport
    {
        private const int HelperCol = 40;      // AN
        private const int StatRow = 9;         // 统计带标题行
        private const int Steps = 30000;
        // 配色：C1=#2F80ED / C2=#E8743B
        private const string StartEndInk = "#5B6B82", StartEndLight = "#E6EBF2";
        private const string C1Ink = "#2F80ED", C1Light = "#DCEAFD";
        private const string C2Ink = "#E8743B", C2Light = "#FDE6DA";

        private const int OverviewRow = 8;
        private const double PlotInL = 78.0;   // PlotInside L/R
        private const double PlotInR = 22.0;
        private const double LblLift = 6.6;

        private const double ChartW = 780, ChartH = 140;
        private const double Gap = 0, InTop = 3, InBotThin = 2;
        public const string Marker = "FenvoNo-Chart v3";

        private const int XlCalculationManual = -4135;

        /// <summary>
        /// Raised and lowered in pairs around BuildCore, so it is above zero only while a build is
        /// writing.
        /// </summary>
        private static int _selfWrite;

        private static Prof _prof;
        private static readonly Stopwatch LapSw = new Stopwatch();
        private static readonly System.Text.StringBuilder Laps = new System.Text.StringBuilder();

        /// <summary>chart sheet 检测：AK7 标记以 "FenvoNo-Chart" 开头。</summary>
        private static bool IsChartSheet(object ws)
        {
            dynamic d = ws;
            dynamic tag = Convert.ToString(d.Range("AK7").Value2);
            // The null-conditional call combined with == true makes an empty cell, or text without
            // the prefix, return false.
            return tag?.StartsWith("FenvoNo-Chart") == true;
        }

        private static void Lap(string name)
        {
            // Separators go only between entries, giving text like "a 12 · b 40". Restart makes
            // each number the time since the previous lap.
            Laps.Append(Laps.Length > 0 ? " · " : "").Append(name).Append(' ').Append(LapSw.ElapsedMilliseconds);
            LapSw.Restart();
        }

        /// <summary>创建一张 Excel 原生折线趋势图（spec 由 Core.ChartBuilder 组好），完成后回调 done(表名, 错误)。</summary>
        public static void Build(ChartSpec spec, Action<string, string> done)
        {
            Xl.Queue(() =>
            {
                // Starts as the requested name, so done still receives a sheet name when the build
                // throws.
                string err = null;
                string sheet = spec.SheetName;
                try
                {
                    sheet = BuildQuiet(ExcelDnaUtil.Application, spec);
                }
                catch (Exception ex) { err = ex.Message; Log.Error("生成 Excel 图表 P" + spec.Slot.ToString(), ex); }
                done(sheet, err);
            });
        }

        private static string BuildQuiet(dynamic app, ChartSpec spec)
        {
            Stopwatch sw = Stopwatch.StartNew();
            bool screen = true;
            try
            {
                // Reads the current state before changing it. If either step fails, the restored
                // value defaults to true.
                screen = app.ScreenUpdating;
                app.ScreenUpdating = false;
            }
            catch { }
            int? calc = PauseCalc(app);
            _selfWrite++;
            try
            {
                return BuildCore(app, spec);
            }
            finally
            {
                _selfWrite--;
                ResumeCalc(app, calc);
                try { app.ScreenUpdating = screen; } catch { }
                Log.Write($"Excel 图表 P{spec.Slot} 生成 {sw.ElapsedMilliseconds} ms（{Laps}）");
            }
        }

        private static int? PauseCalc(dynamic app)
        {
            try
            {
                int mode = (int)app.Calculation;
                // If calculation is already manual, it returns null so ResumeCalc leaves the
                // user's setting untouched.
                if (mode == XlCalculationManual) return null;
                app.Calculation = XlCalculationManual;
                return mode;
            }
            catch { return null; }
        }

        private static void ResumeCalc(dynamic app, int? mode)
        {
            // A null mode means nothing was changed, or the mode could not be read.
            if (!mode.HasValue) return;
            try { app.Calculation = mode.Value; } catch { }
        }
    }
}
