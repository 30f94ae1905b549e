/*
 * Builds chart sheets and keeps them in step. BuildCore lays out a sheet with the range and cursor
 * cells in row 3, metadata in AK/AL, one statistics row per tag, scroll bars with step buttons,
 * and one XY scatter chart per tag, then calls Sync once. The other entry points re-run Sync
 * afterwards: OnControl for the sheet's controls, OnCellEdit for user edits to row 3, and
 * RequestRefresh when the WBT_ChartRange formula in the helper column recalculates. RequestRefresh
 * checks Applied and Queued under Gate and defers its work through Xl.Queue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ExcelDna.Integration;
using FenvoNo.UI;

namespace FenvoNo.ExcelIO
{
    public static partial class ChartExport
    {
        // BuildCore 的闭包：整页（ChartSheet）与每张图（ChartStyler）
        private sealed partial class ChartSheet { internal dynamic ws; internal ChartSpec spec; internal bool english; internal string[] xRefs, yRefs; }
        private sealed partial class ChartStyler { internal dynamic ch, ax, ay; internal ChartSheet sheet; internal ChartTagSpec tag; internal bool multi; internal int dataCount; internal string unit; }

        /// <summary>WBT_ChartScroll：图表页上的滚动条 / 步进按钮被点，按控件名同步当前页。</summary>
        public static void OnControl(string caller)
        {
            dynamic ws = ((dynamic)ExcelDnaUtil.Application).ActiveSheet;
            // The caller string is the clicked control's name, which Sync uses to decide what to
            // move.
            if (ws != null && IsChartSheet(ws)) Sync(ws, caller);
        }

        /// <summary>=WBT_ChartRange(B3,D3,G3,I3) 重算时调用（sheet = "[Book]Sheet"）：
        /// 这组值已应用过或已排队时不再排；函数里不能写表，所以排进宏队列。</summary>
        public static void RequestRefresh(string sheet, double start, double end, double c1, double c2)
        {
            lock (Gate)
            {
                // Returns early when the four values match, within Near, the last set applied to
                // this sheet. Queued.Add returning false means a refresh for this sheet is already
                // pending, so repeated recalculations queue at most one.
                if (Applied.TryGetValue(sheet, out double[] a) && Near(a[0], start) && Near(a[1], end) && Near(a[2], c1) && Near(a[3], c2)) return;
                if (!Queued.Add(sheet)) return;
            }
            Xl.Queue(() =>
            {
                // The sheet is removed from Queued before the work runs, so a recalculation during
                // Sync can queue a fresh refresh.
                lock (Gate) Queued.Remove(sheet);
                try
                {
                    // Parses "[Book]Sheet": for "[Book1]Trend", r is 6, the book name is "Book1"
                    // and the sheet is "Trend". Without ']', r is -1, so the active workbook and
                    // the whole string are used.
                    int r = sheet.IndexOf(']');
                    dynamic app = ExcelDnaUtil.Application;
                    dynamic wb = r > 0 ? app.Workbooks[sheet.Substring(1, r - 1)] : app.ActiveWorkbook;
                    dynamic ws = FindSheet(wb, sheet.Substring(r + 1));
                    if (ws != null && IsChartSheet(ws)) Sync(ws, null);
                }
                catch (Exception ex) { Log.Error("刷新 Excel 图表 " + sheet, ex); }
            });
        }

        /// <summary>SheetChange：用户在图表页第 3 行（起点 / 终点 / C1 / C2 / 步长）输入后重同步；本插件自己的写入不算。</summary>
        public static void OnCellEdit(object sh, object target)
        {
            // _selfWrite above zero marks writes made by this add-in, which must not trigger
            // another Sync.
            if (_selfWrite > 0 || sh == null || target == null || !IsChartSheet(sh)) return;
            dynamic t = target;
            int r0 = (int)t.Row, r1 = r0 + (int)t.Rows.Count - 1;
            // Only edits whose row span overlaps row 3 count; a paste over rows 2–5 qualifies.
            if (r0 <= 3 && r1 >= 3) Sync(sh, null);
        }

        /// <summary>建 / 重建图表页：写页面约定（第 3 行区间与游标、AK/AL/AM 元数据、统计行、控件、WBT_n 图表），再 Sync 一次。</summary>
        private static string BuildCore(dynamic app, ChartSpec spec)
        {
            Laps.Clear(); LapSw.Restart();
            dynamic wb = app.ActiveWorkbook;
            var sheet = new ChartSheet { spec = spec, english = Strings.English };
            int n = spec.Tags.Count;
            // 数据地址：Y 直接引用同一工作簿的来源列；X 与快照、跨簿来源写进 AO 起的辅助列
            dynamic src = null;
            bool copyY = false;
            // A missing book or sheet throws inside this block. The catch leaves src null, which
            // the check below handles.
            try
            {
                // An empty spec.Book means the source is in the active workbook.
                dynamic sb = string.IsNullOrEmpty(spec.Book) ? wb : app.Workbooks[spec.Book];
                src = FindSheet(sb, spec.SrcSheet);
                copyY = Convert.ToString(sb.Name) != Convert.ToString(wb.Name);   // Ref 不带 [Book]，别的簿只能抄值
            }
            catch { }
            // 先找来源再动图表页：找不到时不留下空页
            int rows = spec.RowX?.Length ?? 0;
            // Only tags without a full snapshot need the source sheet. If every tag carries both
            // SnapX and SnapY, a missing source is allowed.
            if ((src == null || rows == 0) && spec.Tags.Any(t => t.SnapX == null || t.SnapY == null))
                throw new InvalidOperationException(sheet.Text("找不到来源数据：", "Source data not found: ") + spec.Book + " / " + spec.SrcSheet);
            dynamic ws = FindSheet(wb, spec.SheetName);
            // Only a sheet that IsChartSheet recognises is reused in place. Otherwise a new sheet
            // is appended at the end and named through UniqueName.
            if (ws != null && IsChartSheet(ws))
            {
                // 原页原地更新：清掉图表、控件、形状和单元格
                for (int i = (int)ws.Shapes.Count; i >= 1; i--) DeleteOld(ws.Shapes.Item(i));
                ws.Cells.Clear();
                sheet.ws = ws;
                Try(sheet.ResetColumnWidths);
                Try(sheet.ResetRowHeights);
            }
            else
            {
                ws = wb.Worksheets.Add(After: wb.Worksheets[wb.Worksheets.Count]);
                ws.Name = UniqueName(wb, MakeName(spec));
                sheet.ws = ws;
            }
            Lap("建表");

            sheet.xRefs = new string[n]; sheet.yRefs = new string[n];
            var sorted = new bool[n];
            // Helper columns start just right of HelperCol, and each written array takes the next
            // column.
            int col = HelperCol + 1;
            string rowX = null;
            for (int k = 0; k < n; k++)
            {
                ChartTagSpec t = spec.Tags[k];
                // Snapshot tags get their own X and Y columns. All other tags share one X column
                // of spec.RowX, written only once.
                if (t.SnapX != null && t.SnapY != null)
                {
                    sheet.xRefs[k] = WriteColumn(ws, col++, t.SnapX);
                    sheet.yRefs[k] = WriteColumn(ws, col++, t.SnapY);
                    sorted[k] = Increasing(t.SnapX);
                    continue;
                }
                if (rowX == null) rowX = WriteColumn(ws, col++, spec.RowX);
                sheet.xRefs[k] = rowX;
                sorted[k] = Increasing(spec.RowX);
                // Y from another workbook is copied as values, with non-numbers becoming NaN and
                // therefore blank cells. Y in the same workbook is a direct reference to the
                // source column.
                if (copyY)
                    sheet.yRefs[k] = WriteColumn(ws, col++, ((object[,])Column(src, spec.Row0, t.SrcCol, rows)).Cast<object>().Select(o => o is double d ? d : double.NaN).ToArray());
                else
                    sheet.yRefs[k] = Ref(src) + Addr(src, spec.Row0, t.SrcCol, rows);
            }
            Lap("数据");

            // 页首：标题、说明、第 3 行区间与游标、步长
            ws.Range("A1").Value2 = "P" + spec.Slot + " " + spec.PresetName + sheet.Text("  趋势图", "  trend chart");
            ws.Range("A1").Font.Size = 13;
            ws.Range("A1").Font.Bold = true;
            ws.Range("A2").Value2 = spec.WindowNote + sheet.Text("    来源：", "    Source: ") + "[" + spec.Book + "]" + spec.SrcSheet;
            ws.Range("A2").Font.Color = Rgb("#6B7788");
            // Row-3 values get a time format sized to the data span when X is time, and General
            // otherwise.
            string xFmt = spec.HasTime ? ShortFmt(spec.DMax - spec.DMin, true) : "General";
            var heads = new[] {
                new { Label = "A3", Cell = "B3", Text = sheet.Text("起点", "Start"), V = spec.X0, Ink = StartEndInk, Light = StartEndLight },
                new { Label = "C3", Cell = "D3", Text = sheet.Text("终点", "End"), V = spec.X1, Ink = StartEndInk, Light = StartEndLight },
                new { Label = "F3", Cell = "G3", Text = "C1", V = spec.C1, Ink = C1Ink, Light = C1Light },
                new { Label = "H3", Cell = "I3", Text = "C2", V = spec.C2, Ink = C2Ink, Light = C2Light } };
            foreach (var h in heads)
            {
                ws.Range(h.Label).Value2 = h.Text;
                ws.Range(h.Label).Font.Color = Rgb(h.Ink);
                ws.Range(h.Label).Font.Bold = true;
                // A NaN start, end or cursor value leaves its cell empty, but the cell is still
                // formatted and coloured.
                if (!double.IsNaN(h.V)) ws.Range(h.Cell).Value2 = h.V;
                ws.Range(h.Cell).NumberFormat = xFmt;
                ws.Range(h.Cell).Interior.Color = Rgb(h.Light);
                ws.Range(h.Cell).ColumnWidth = 16;
            }
            // 步进按钮的步长（第 12+|dir| 列）：点数或时长，用户可改
            ws.Range("L3").Value2 = sheet.Text("步长", "Steps");
            // The three step sizes go to M3..O3 (columns 13–15), one for each button offset |d|.
            string[] stepText = spec.HasTime ? new[] { "小:10pt", "中:1h", "大:1d" } : new[] { "小:10pt", "中:100pt", "大:1000pt" };
            for (int d = 1; d <= 3; d++) ws.Cells[3, 12 + d].Value2 = stepText[d - 1];

            // AK/AL：同步用的元数据与颜色；AN1：重算时触发刷新
            ws.Range("AK3").Value2 = spec.DMin;
            ws.Range("AK4").Value2 = spec.DMax - spec.DMin;
            ws.Range("AK5").Value2 = spec.HasTime ? "1" : "0";
            ws.Range("AK6").Value2 = spec.Log ? "1" : "0";
            ws.Range("AK7").Value2 = Marker;
            ws.Range("AL1").Value2 = Rgb(spec.AxisText);
            ws.Range("AL2").Value2 = Rgb(spec.Grid);
            ws.Range("AL5").Value2 = Rgb(spec.PlotBg);
            // This formula references B3, D3, G3 and I3, so it recalculates when they change,
            // which is how RequestRefresh gets called.
            ws.Cells[1, HelperCol].Formula = "=WBT_ChartRange(B3,D3,G3,I3)";

            // 统计带：第 9 行表头，每个位号一行（K..S 为统计公式）
            string[] statHead = sheet.english
                ? new[] { "Start", "End", "@C1", "@C2", "C2−C1", "Max", "Min", "Avg", "Max−Min" }
                : new[] { "起点值", "终点值", "@C1", "@C2", "C2−C1", "最大", "最小", "平均", "极差" };
            ws.Cells[StatRow, 1].Value2 = sheet.Text("位号", "Tag");
            ws.Cells[StatRow, 3].Value2 = sheet.Text("描述", "Description");
            ws.Cells[StatRow, 5].Value2 = sheet.Text("单位", "Unit");
            for (int a = 0; a < 4; a++) ws.Cells[StatRow, 6 + a].Value2 = TagLimit.Kinds[a];
            for (int i = 0; i < statHead.Length; i++) ws.Cells[StatRow, 11 + i].Value2 = statHead[i];
            ws.Range(ws.Cells[StatRow, 1], ws.Cells[StatRow, 19]).Font.Bold = true;
            // Row StatRow+1+k belongs to tag k. Its columns 37–39 (AK..AM) hold the X and Y
            // addresses and the metadata, below the AK3–AK7 values.
            for (int k = 0; k < n; k++)
            {
                ChartTagSpec t = spec.Tags[k];
                int r = StatRow + 1 + k;
                ws.Cells[r, 1].Value2 = sheet.TagLabel(k);
                ws.Cells[r, 1].Font.Color = Rgb(t.Color);
                ws.Cells[r, 3].Value2 = t.Desc;
                ws.Cells[r, 5].Value2 = t.Unit;
                for (int a = 0; a < 4; a++)
                {
                    // An alarm is written only when its value is set and it has a table colour.
                    if (double.IsNaN(t.Alarms[a]) || t.AlarmTableHex[a] == null) continue;
                    ws.Cells[r, 6 + a].Value2 = t.Alarms[a];
                    ws.Cells[r, 6 + a].NumberFormat = DecFmt(t.Decimals);
                    ws.Cells[r, 6 + a].Font.Color = Rgb(t.AlarmTableHex[a]);
                }
                // sorted[k] is passed so the formulas can depend on whether that tag's X is
                // increasing.
                string[] f = StatFormulas(sheet.XColumn(k), sheet.YColumn(k), sorted[k], r);
                for (int i = 0; i < f.Length; i++) ws.Cells[r, 11 + i].Formula = f[i];
                ws.Range(ws.Cells[r, 11], ws.Cells[r, 19]).NumberFormat = DecFmt(sheet.TagDecimals(k));
                // 文本格式：以 @ 开头的地址与元数据不会被 Excel 当公式
                ws.Range(ws.Cells[r, 37], ws.Cells[r, 39]).NumberFormat = "@";
                ws.Cells[r, 37].Value2 = "@" + sheet.xRefs[k];
                ws.Cells[r, 38].Value2 = "@" + sheet.yRefs[k];
                WriteMeta(ws, r, "@" + t.Decimals + "|1");
            }
            Lap("统计");

            // 控件：每行一条滚动条，两侧各 3 个步进按钮（WBT_B|目标|±1..3），OnAction 都是 WBT_ChartScroll
            double left = (double)ws.Cells[1, 1].Left;
            var bars = new[] {
                new { Name = "Start", Text = sheet.Text("起点", "Start"), Cell = "$B$3", Ink = StartEndInk, Light = StartEndLight },
                new { Name = "End", Text = sheet.Text("终点", "End"), Cell = "$D$3", Ink = StartEndInk, Light = StartEndLight },
                new { Name = "C1", Text = "C1", Cell = "$G$3", Ink = C1Ink, Light = C1Light },
                new { Name = "C2", Text = "C2", Cell = "$I$3", Ink = C2Ink, Light = C2Light } };
            int labelCol = 1;
            while ((double)ws.Cells[4, labelCol].Left < left + ChartW + 60) labelCol++;
            for (int b = 0; b < bars.Length; b++)
            {
                int r = 4 + b;
                ws.Rows[r].RowHeight = 16;
                double top = (double)ws.Cells[r, 1].Top + 1;
                // Each bar spans the plot width between the inner margins and runs from 0 to
                // Steps, with a small change of Steps/300 and a large change of Steps/10.
                dynamic bar = ws.ScrollBars().Add(left + PlotInL, top, ChartW - PlotInL - PlotInR, 14);
                bar.Name = "WBT_" + bars[b].Name;
                bar.Min = 0;
                bar.Max = Steps;
                bar.SmallChange = Steps / 300;
                bar.LargeChange = Steps / 10;
                bar.OnAction = "WBT_ChartScroll";
                for (int d = -3; d <= 3; d++)
                {
                    if (d == 0) continue;
                    // Buttons sit on a 24-point pitch, giving the order < << <<< bar > >> >>>. So
                    // d = -3 is nearest the bar's left end and d = +1 is nearest its right end.
                    double bl = d < 0 ? left + PlotInL - 24 * (4 + d) - 2 : left + ChartW - PlotInR + 24 * (d - 1) + 2;
                    dynamic btn = ws.Buttons().Add(bl, top, 22, 14);
                    btn.Name = "WBT_B|" + bars[b].Name + "|" + d;
                    btn.Caption = new string(d < 0 ? '<' : '>', Math.Abs(d));
                    btn.OnAction = "WBT_ChartScroll";
                    Try(() => { btn.Font.Size = 8; });
                }
                // The label is a formula on the bar's row-3 cell, so it follows that value.
                ws.Cells[r, labelCol].Formula = sheet.LabelFormula(bars[b].Text, bars[b].Cell);
                ws.Cells[r, labelCol].Font.Color = Rgb(bars[b].Ink);
                ws.Cells[r, labelCol].Interior.Color = Rgb(bars[b].Light);
            }
            ws.Rows[OverviewRow].RowHeight = 22;
            Lap("控件");

            // 图表：每个位号一张 XY 散点图 WBT_k，最后一张多留刻度卡片
            double chartTop = (double)ws.Cells[StatRow + n + 2, 1].Top;
            double cardExtra = spec.HasTime ? 40 : 28;
            int[] dash = { 1, 4, 3, 10 };   // msoLineSolid, msoLineDash, msoLineRoundDot, msoLineSysDash
            for (int k = 0; k < n; k++)
            {
                ChartTagSpec t = spec.Tags[k];
                bool last = k == n - 1;
                double h = ChartH + (last ? cardExtra : 0);
                dynamic co = ws.ChartObjects().Add(left, chartTop + k * (ChartH + Gap), ChartW, h);
                co.Name = "WBT_" + (k + 1);
                dynamic ch = co.Chart;
                ch.ChartType = 75;   // xlXYScatterLinesNoMarkers
                dynamic s = ch.SeriesCollection().NewSeries();
                s.Name = t.Tag;
                s.XValues = "=" + sheet.xRefs[k];
                s.Values = "=" + sheet.yRefs[k];
                s.Format.Line.ForeColor.RGB = Rgb(t.Color);
                s.Format.Line.Weight = t.Width;
                // The dash index is clamped to 0..3 before it is mapped to a line style.
                s.Format.Line.DashStyle = dash[Math.Max(0, Math.Min(3, t.Dash))];
                s.MarkerStyle = -4142;   // xlMarkerStyleNone
                // 游标线（3 点）与游标点（1 点）
                foreach (var cur in new[] { new { Name = "WBT_C1L", Hex = spec.C1Color, Pts = 3 }, new { Name = "WBT_C2L", Hex = spec.C2Color, Pts = 3 },
                                            new { Name = "WBT_C1", Hex = spec.C1Color, Pts = 1 }, new { Name = "WBT_C2", Hex = spec.C2Color, Pts = 1 } })
                {
                    dynamic cs = ch.SeriesCollection().NewSeries();
                    cs.Name = cur.Name;
                    cs.XValues = cur.Pts == 3 ? new[] { spec.X0, spec.X0, spec.X0 } : new[] { spec.X0 };
                    cs.Values = cur.Pts == 3 ? new[] { 0d, 0d, 1d } : new[] { 0d };
                    cs.Format.Line.ForeColor.RGB = Rgb(cur.Hex);
                    cs.Format.Line.Weight = 1.25;
                    if (cur.Pts == 1)
                    {
                        cs.Format.Line.Visible = 0;   // msoFalse
                        cs.MarkerStyle = 8;           // xlMarkerStyleCircle
                        cs.MarkerSize = 5;
                        cs.MarkerForegroundColor = Rgb(cur.Hex);
                        cs.MarkerBackgroundColor = Rgb(cur.Hex);
                    }
                    else cs.MarkerStyle = -4142;     // xlMarkerStyleNone
                }
                // 刻度点：Y 误差线当作竖向网格线，标签只在最后一张图上
                dynamic ts = ch.SeriesCollection().NewSeries();
                ts.Name = "WBT_TICKS";
                ts.XValues = new[] { spec.X0 };
                ts.Values = new[] { 0d };
                ts.Format.Line.Visible = 0;     // msoFalse
                ts.MarkerStyle = -4142;         // xlMarkerStyleNone
                SetTickBars(ts, 1);
                ts.ErrorBars.EndStyle = 2;      // xlNoCap
                ts.ErrorBars.Format.Line.ForeColor.RGB = Rgb(spec.Grid);
                ts.ErrorBars.Format.Line.Weight = 0.5;
                // 报警线：两点水平线，名称 "HH 12.30"，标签在第 2 点
                for (int a = 0; a < 4; a++)
                {
                    if (double.IsNaN(t.Alarms[a]) || t.AlarmHex[a] == null) continue;
                    dynamic al = ch.SeriesCollection().NewSeries();
                    // The name is the alarm kind plus its value, formatted with the tag's decimals
                    // in the invariant culture, so the legend reads the same in any locale.
                    al.Name = TagLimit.Kinds[a] + " " + t.Alarms[a].ToString(DecFmt(t.Decimals), CultureInfo.InvariantCulture);
                    al.XValues = new[] { spec.X0, spec.X1 };
                    al.Values = new[] { t.Alarms[a], t.Alarms[a] };
                    al.Format.Line.ForeColor.RGB = Rgb(t.AlarmHex[a]);
                    al.Format.Line.Weight = 1;
                    al.Format.Line.DashStyle = 4;   // msoLineDash
                    al.MarkerStyle = -4142;         // xlMarkerStyleNone
                }

                // Each chart gets its own styler; multi is false and dataCount is 1 because each
                // chart holds one tag.
                var styler = new ChartStyler { sheet = sheet, ch = ch, ax = ch.Axes(1), ay = ch.Axes(2), tag = t, multi = false, dataCount = 1, unit = t.Unit };
                ch.HasTitle = true;
                ch.HasLegend = true;
                string head = sheet.TagLabel(k), tail = (t.Desc.Length > 0 ? "  " + t.Desc : "") + (t.Unit.Length > 0 ? " (" + t.Unit + ")" : "");
                ch.ChartTitle.Text = head + tail + AlarmText(t);
                Try(styler.ApplyChartAreaFill); Try(styler.HideChartAreaBorder); Try(styler.ApplyPlotAreaFill); Try(styler.ApplyValueAxisGridlines);
                Try(styler.StyleLegend); Try(styler.TrimLegendEntries); Try(styler.ShowBlanksAsGaps); Try(styler.StyleTitle); Try(styler.CrossXAxisAtMinimum);
                Try(styler.CrossYAxisAtMinimum);
                if (spec.Log) Try(styler.SetLogScale);
                Try(styler.HideTickLabels); Try(styler.HideGridlines); Try(styler.ShowValueTitle);
                Try(new AxisStyler { axis = styler.ax, scope = styler }.StyleTickLabels);
                Try(new AxisStyler { axis = styler.ay, scope = styler }.StyleTickLabels);
                // 标题着色：描述 / 单位用轴文字色，各报警值用其报警色（位置与 AlarmText 的拼法一致）
                if (tail.Length > 0) Try(new TitleSpan { start = head.Length + 1, length = tail.Length, hex = spec.AxisText, scope = styler }.ApplyColor);
                int at = head.Length + tail.Length + 5 + 1;
                for (int a = 0; a < 4; a++)
                {
                    if (double.IsNaN(t.Alarms[a]) || t.AlarmTableHex[a] == null) continue;
                    int len = (TagLimit.Kinds[a] + " " + t.Alarms[a].ToString(DecFmt(t.Decimals), CultureInfo.InvariantCulture)).Length;
                    Try(new TitleSpan { start = at, length = len, hex = t.AlarmHex[a] ?? t.AlarmTableHex[a], scope = styler }.ApplyColor);
                    // Each alarm span advances by its own length plus a 2-character separator.
                    at += len + 2;
                }
                // Inner plot height: the last chart reserves its card strip plus 2 points, and the
                // others reserve InBotThin.
                double ih = h - InTop - (last ? cardExtra + 2 : InBotThin);
                Try(() => ApplyGridlinesAndLayout(ch, styler.ay, spec, InTop, ih));
                Try(() => ApplyTitleFill(ch, Rgb(spec.PlotBg)));
            }
            Lap("图表");

            // Sync runs once so the new page reflects the row-3 range and cursors just written.
            Sync(ws, null);
            Lap("刷新");
            Try(() => ws.Activate());
            return Convert.ToString(ws.Name);
        }

        /// <summary>把一列数写进辅助列（第 1 行起），返回其 'Sheet'!$X$1:$X$n 地址。</summary>
        private static string WriteColumn(dynamic ws, int col, double[] values)
        {
            // At least one row is always written, even for an empty array, so the returned address
            // stays a valid range. NaN becomes an empty cell.
            var cells = new object[Math.Max(1, values.Length), 1];
            for (int i = 0; i < values.Length; i++) cells[i, 0] = double.IsNaN(values[i]) ? null : (object)values[i];
            ws.Range(ws.Cells[1, col], ws.Cells[cells.GetLength(0), col]).Value2 = cells;
            return Ref(ws) + Addr(ws, 1, col, cells.GetLength(0));
        }
    }
}
