/*
 * Refreshes every chart named WBT_ followed by an integer on a chart sheet so it shows the X
 * window from x0 to x1. Sheet-wide settings (time or numeric X, log Y, colours, cursor positions
 * in G3 and I3) and the tick positions and labels are computed once. Each chart then reads its
 * data addresses and stored layout metadata from its own row, derives a Y range from the points
 * inside the window, and updates axes, cursor series, tick series, limit-line series, plot layout,
 * watermark and mask. Column reads go through one dictionary created per call, and layout boxes
 * are written back only when they had to be measured.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FenvoNo.ExcelIO {
    public static partial class ChartExport {
        /// <summary>
        /// 按新的时间区间刷新工作表上所有 WBT_n 图表：读各数据列求量程，
        /// 同步坐标轴、C1/C2 游标、刻度系列、报警线、曲线区、水印与遮罩。
        /// 图表的数据地址与区域框记录在各图对应行的 37～39 列。
        /// </summary>
        private static void ApplyRange(dynamic ws, double x0, double x1) {
            const int labelLeft = -4131, labelRight = -4152;
            // Sheets that fail the chart-sheet check return before any cell or chart is touched.
            if (!IsChartSheet(ws)) return;
            // Only the exact text "1" turns a flag on; empty or any other value means off.
            bool isTime = Convert.ToString(ws.Range("AK5").Value2) == "1";
            bool logScale = Convert.ToString(ws.Range("AK6").Value2) == "1";
            object o = ws.Range("AL1").Value2;
            // Colour cells that are empty or not numeric fall back to the built-in default colour.
            int axisRgb = o is double ? (int)(double)o : 6706506;
            o = ws.Range("AL2").Value2;
            int gridRgb = o is double ? (int)(double)o : 14737632;
            o = ws.Range("AL5").Value2;
            int maskRgb = o is double ? (int)(double)o : 16777215;
            // The negated test also catches NaN, so an empty, reversed or NaN window becomes x0
            // plus 1/1440 on a time axis or plus 1 on a numeric one.
            if (!(x1 > x0)) x1 = x0 + (isTime ? 1.0 / 1440 : 1);
            double step = NiceStep(x1 - x0, isTime);
            o = ws.Range("G3").Value2;
            // A non-numeric cursor cell gives NaN, and every later window comparison with NaN is
            // false, so that cursor counts as outside the window.
            double c1x = o is double ? (double)o : double.NaN;
            o = ws.Range("I3").Value2;
            double c2x = o is double ? (double)o : double.NaN;
            dynamic app = ws.Application;
            // The dictionary lives only for this call and is handed to every ReadRangeColumn call
            // made through readValues.
            var cache = new Dictionary<string, double[]>();
            Func<string, double[]> readValues = address => ReadRangeColumn(cache, app, address);
            var ticks = new List<double>();
            // The first tick is the smallest multiple of step at or above x0; the tolerance keeps
            // x0 itself when division lands a hair above a whole number, e.g. x0 10 and step 2.5
            // give 10.
            double tv = Math.Ceiling(x0 / step - 1e-9) * step;
            // Ticks stop at x1 (with the same tolerance) or after 60 entries, whichever comes
            // first.
            while (tv <= x1 + 1e-9 && ticks.Count < 60) { ticks.Add(tv); tv += step; }
            // This guarantees the label arrays below are never empty, e.g. when step is NaN and
            // the loop never runs.
            if (ticks.Count == 0) ticks.Add(x0);
            var tickText = new string[ticks.Count];
            string clockFmt = step < 0.0006944444434444445 ? "HH:mm:ss" : "HH:mm";
            // Steps of a day or more are labelled with dates only, and steps of 60 or more with
            // year and month.
            bool daily = step >= 0.999999999;
            for (int i = 0; i < ticks.Count; i++) {
                // A numeric X axis is labelled with plain numbers, as its axis is.
                if (!isTime) {
                    tickText[i] = FormatTick(ticks[i], false, 0);
                    continue;
                }
                if (daily) {
                    tickText[i] = DateTime.FromOADate(ticks[i] + 5.787037037037037e-09).ToString(step >= 60 ? "yyyy-MM" : "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    continue;
                }
                var tickTime = DateTime.FromOADate(ticks[i] + 5.787037037037037e-09);
                // The date line is added under the first tick and under any tick whose date
                // differs from the previous one, so a window crossing midnight shows the new date
                // once.
                bool startOfDay = (i == 0) || DateTime.FromOADate(ticks[i - 1] + 5.787037037037037e-09).Date != tickTime.Date;
                tickText[i] = tickTime.ToString(clockFmt, CultureInfo.InvariantCulture)
                              + (startOfDay ? "\n" + tickTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "");
            }
            // The first pass finds the highest WBT index; that chart alone later gets the taller
            // card and visible tick labels.
            int cnt = (int)ws.ChartObjects().Count;
            int maxIdx = 0;
            for (int k = 1; k <= cnt; k++) {
                string cn = Convert.ToString(ws.ChartObjects((object)k).Name);
                if (cn.StartsWith("WBT_") && int.TryParse(cn.Substring(4), out int idx) && idx > maxIdx) maxIdx = idx;
            }
            // _prof may be null, in which case every timing mark is skipped.
            _prof?.Mark("图:准备");
            for (int k = 1; k <= cnt; k++) {
                dynamic host = ws.ChartObjects(k);
                string nm = Convert.ToString(host.Name);
                // Charts whose name is not WBT_ plus an integer are left untouched.
                if (!(nm.StartsWith("WBT_") && int.TryParse(nm.Substring(4), out int sidx))) continue;
                // Chart n keeps its settings on row 9+n, so WBT_1 uses row 10 and WBT_3 row 12.
                int row = 10 + sidx - 1;
                // Columns 37 and 38 hold newline-separated X and Y addresses paired by position;
                // column 39 holds the pipe-separated metadata.
                string[] xAddrs = Un((object)ws.Cells[row, 37].Value2).Split('\n');
                string[] yAddrs = Un((object)ws.Cells[row, 38].Value2).Split('\n');
                string[] meta = Un((object)ws.Cells[row, 39].Value2).Split('|');
                // Precision defaults to 2 and the last curve index to 1 when the field is missing
                // or not an integer.
                int prec = meta.Length > 0 && int.TryParse(meta[0], out var pj) ? pj : 2;
                int primaryAt = meta.Length > 1 && int.TryParse(meta[1], out var pa) ? pa : 1;
                dynamic ch = host.Chart;
                _prof?.Mark("图:取图和地址");
                double ymin = double.PositiveInfinity, ymax = double.NegativeInfinity;
                // Pairs beyond the shorter address list are ignored and empty entries skipped.
                for (int q = 0; q < xAddrs.Length && q < yAddrs.Length; q++) {
                    if (xAddrs[q].Length == 0 || yAddrs[q].Length == 0) continue;
                    // A failed read is logged and only that pair is skipped; the other pairs still
                    // feed the range.
                    try {
                        double[] vx = readValues(xAddrs[q]), vv = readValues(yAddrs[q]);
                        // Only points whose X lies in the window count, and NaN values, plus
                        // non-positive values on a log axis, are excluded.
                        for (int m = 0; m < vx.Length && m < vv.Length; m++)
                            if (vx[m] >= x0 && vx[m] <= x1 && !double.IsNaN(vv[m])
                                && !(logScale && vv[m] <= 0)) {
                                if (vv[m] < ymin) ymin = vv[m];
                                if (vv[m] > ymax) ymax = vv[m];
                            }
                    } catch (Exception ex) { Log.Error("刷新 Excel 图表：读取 " + yAddrs[q], ex); }
                }
                _prof?.Mark("图:读数据");
                double yStep = double.NaN, y0, y1;
                if (logScale) {
                    // With no qualifying points ymin stays +infinity and ymax -infinity, so the
                    // test fails and 1 to 10 is used.
                    if (!(ymax >= ymin)) { ymin = 1; ymax = 10; }
                    // The log range snaps outward to whole decades, e.g. data 3 to 450 gives 1 to
                    // 1000.
                    y0 = Math.Pow(10, Math.Floor(Math.Log10(ymin)));
                    y1 = Math.Pow(10, Math.Ceiling(Math.Log10(ymax)));
                    if (!(y1 > y0)) y1 = y0 * 10;
                } else {
                    if (!(ymax >= ymin)) { ymin = 0; ymax = 1; }
                    // Flat data is padded by 5% of its magnitude but at least 1, so all values at
                    // 40 give 38 to 42.
                    if (!(ymax > ymin)) { double flat = Math.Max(Math.Abs(ymin) * 0.05, 1); ymin -= flat; ymax += flat; }
                    yStep = NiceValueStep((ymax - ymin) / 5);
                    // The ends snap outward to multiples of yStep, which aims at about five
                    // intervals.
                    y0 = Math.Floor(ymin / yStep + 1e-9) * yStep;
                    y1 = Math.Ceiling(ymax / yStep - 1e-9) * yStep;
                    // Data within 2% of a step of an end gets one extra step of margin; with yStep
                    // 1 and data 38 to 42, the range becomes 37 to 43.
                    if (y1 - ymax < yStep * 0.02) y1 += yStep;
                    if (ymin - y0 < yStep * 0.02) y0 -= yStep;
                }
                double shapeY = 0, shapeX = ChartW;
                // If the size can't be read, height stays 0, so withCard below is false.
                try { shapeY = (double)host.Height; shapeX = (double)host.Width; } catch { }
                // The last chart gets the taller card (42 on a time axis, 30 on a numeric one);
                // the others use InBotThin.
                double cardH = (sidx == maxIdx) ? (isTime ? 42 : 30) : InBotThin;
                bool withCard = shapeY > InTop + cardH + 20;

                // 指纹：@精度|主系列|标题框(4)|区域框(6)
                double[] titleBox = MetaNums(meta, 2, 4);
                double[] plotBox = MetaNums(meta, 6, 6);
                if (plotBox != null) {
                    if (Math.Abs(plotBox[0] - shapeX) > 0.5 || Math.Abs(plotBox[1] - shapeY) > 0.5) plotBox = null; // 区域框是上次刷新的，图表尺寸已变
                }
                bool metaChanged = false;
                // A missing title box is measured from the chart title and flagged for writing;
                // without a title the catch leaves it null.
                if (titleBox == null) {
                    try {
                        titleBox = new[] {
                            (double)ch.ChartTitle.Left, (double)ch.ChartTitle.Top,
                            (double)ch.ChartTitle.Width, (double)ch.ChartTitle.Height };
                        metaChanged = true;
                    } catch { }
                }
                bool edgeLabelsToggled = false;
                dynamic xAxis = ch.Axes(1);
                dynamic yAxis = ch.Axes(2);
                bool sameX = ScaleIs(xAxis, x0, x1);
                double oldY0 = double.NaN, oldY1 = double.NaN, oldStep = double.NaN;
                string oldFmt = "";
                bool yAuto = true;
                Try(() => ReadYScale(yAxis, ref oldY0, ref oldY1, ref oldStep, ref oldFmt, ref yAuto));
                // Y only counts as unchanged when the axis is already fixed rather than automatic
                // and both bounds are near the new ones.
                bool sameY = !yAuto && Near(oldY0, y0) && Near(oldY1, y1);
                // unchanged lets the cursor lines and tick series skip their rebuild further down.
                bool unchanged = sameX & sameY;
                string yFmt = DecFmt(prec);
                // A switch from auto scale, a new number format, or different label characters
                // between the old and new scales means the card layout must be redone.
                bool yLabelsChanged = yAuto || oldFmt != yFmt
                    || !(YLabelChars(oldY0, oldY1, oldStep, logScale, oldFmt) == YLabelChars(y0, y1, yStep, logScale, yFmt));
                if (!sameX) {
                    SetScale(xAxis, x0, x1);
                    Try(() => SetXMajorUnit(xAxis, step, axisRgb, gridRgb));
                }
                // The numeric X axis is restyled on every refresh, not only when its scale moves.
                if (!isTime) Try(() => StyleNumericXAxis(xAxis));
                if (!sameY) SetScale(yAxis, y0, y1);
                // yStep stays NaN on a log axis, so only linear axes get a major unit.
                if (!double.IsNaN(yStep)) Try(() => SetYMajorUnit(yAxis, yStep));
                if (oldFmt != yFmt) Try(() => SetYFormat(yAxis, yFmt, logScale));
                _prof?.Mark("图:坐标轴");

                bool plotMeasured = false;
                // When no valid stored box exists, the plot is first resized (if the card fits) so
                // the measurement reflects the new layout; computed sizes stand in if the chart
                // won't report its plot area.
                if (plotBox == null) {
                    double plotW = Math.Max(100, shapeX - PlotInL - PlotInR);
                    double plotH = shapeY - InTop - cardH;
                    if (withCard) Try(() => ResizePlotArea(ch, plotW, plotH));
                    try {
                        plotBox = new[] {
                            shapeX, shapeY,
                            (double)ch.PlotArea.InsideLeft, (double)ch.PlotArea.InsideTop,
                            (double)ch.PlotArea.InsideWidth, (double)ch.PlotArea.InsideHeight };
                    } catch { plotBox = new[] { shapeX, shapeY, PlotInL, InTop, plotW, plotH }; }
                    // plotMeasured later forces the cursor lines to redraw and skips LayoutCard,
                    // since the resize above already set the layout.
                    metaChanged = plotMeasured = true;
                }
                double plotLeft = plotBox[2], plotTop = plotBox[3], plotWidth = plotBox[4], plotHeight = plotBox[5];
                _prof?.Mark("图:量曲线区");

                double c1v = double.NaN, c2v = double.NaN;
                // Cursor readouts use only the first X/Y address pair.
                if (xAddrs.Length != 0 && yAddrs.Length != 0 && xAddrs[0].Length > 0) {
                    try {
                        double[] vx = readValues(xAddrs[0]), vv = readValues(yAddrs[0]);
                        c1v = ValueAt(vx, vv, c1x);
                        c2v = ValueAt(vx, vv, c2x);
                    } catch { }
                }

                string fmt = DecFmt(prec);
                int seriesCount = (int)ch.SeriesCollection().Count;
                _prof?.Mark("图:系列数");
                // Series up to primaryAt are data curves and are skipped; the rest are sorted by
                // name into cursor, tick and limit-line series.
                for (int s = primaryAt + 1; s <= seriesCount; s++) {
                    dynamic series = ch.SeriesCollection(s);
                    string seriesName = Convert.ToString(series.Name);
                    _prof?.Mark("图:取系列");
                    if (seriesName.StartsWith("WBT_C")) {
                        bool isC1 = seriesName.StartsWith("WBT_C1");
                        double cx = isC1 ? c1x : c2x;
                        double cv = isC1 ? c1v : c2v;
                        bool inWin = cx >= x0 && cx <= x1;
                        // With C1 at 10 and C2 at 12.5, C2's text gains Δ+ and 2.5 in the same
                        // format; a negative gap uses the − character, not a hyphen.
                        string txt = (isC1 ? "C1 " : "C2 ") + (double.IsNaN(cv) ? "—" : cv.ToString(fmt, CultureInfo.InvariantCulture));
                        if (!isC1 && !double.IsNaN(cv) && !double.IsNaN(c1v)) {
                            double d = cv - c1v;
                            txt += "  Δ" + (d >= 0 ? "+" : "−") + Math.Abs(d).ToString(fmt, CultureInfo.InvariantCulture);
                        }
                        // A name ending in L marks the vertical cursor line; other cursor series
                        // are point markers.
                        if (seriesName.EndsWith("L")) {
                            // 两游标相距较远时标签朝外，较近时朝内
                            // Near or far is judged in points on screen: a gap of a quarter window
                            // on a 1000-point plot is 250, so far. Far swaps the two label sides.
                            bool far = Math.Abs(c2x - c1x) / (x1 - x0) * plotWidth >= 230d;
                            int pos = far
                                ? (isC1 ? labelRight : labelLeft)
                                : (isC1 ? labelLeft : labelRight);
                            // The label sits LblLift points above the bottom, converted to axis
                            // units (in decades on a log axis); e.g. 0 to 100 on a 200-point plot
                            // gives 100·LblLift/200, and the floor of 20 stops tiny plots from
                            // lifting it too far.
                            double yMid = logScale && y0 > 0 && y1 > 0
                                ? Math.Pow(10, Math.Log10(y0) + (Math.Log10(y1) - Math.Log10(y0)) * LblLift / Math.Max(20, plotHeight))
                                : y0 + (y1 - y0) * LblLift / Math.Max(20, plotHeight);
                            object xv = null;
                            try { xv = series.XValues; } catch { }
                            Array arr = xv as Array;
                            // The line is redrawn when its X values aren't a three-element array,
                            // the scale changed, the plot was just measured, or its first X no
                            // longer matches the cursor.
                            if ((arr == null || arr.Length != 3 || !unchanged) | plotMeasured || !Near(FirstOf(xv), cx))
                                Try(() => SetCursorLine(series, cx, y0, y1));
                            Try(() => ShowLimitLine(series, inWin));
                            Try(() => PlaceCursorLabel(series, txt, yMid, pos, inWin));
                        } else {
                            // A point is shown only when inside both the X window and the Y range;
                            // otherwise it is parked at y0 with its label hidden.
                            bool show = inWin && !double.IsNaN(cv) && cv >= y0 && cv <= y1;
                            double py = show ? cv : y0;
                            Try(() => SetCursorPoint(series, cx, py));
                            Try(() => ShowCursorLabel(series, txt, show));
                        }
                        _prof?.Mark("图:C1C2");
                    } else if (seriesName == "WBT_TICKS") {
                        // Ticks all sit on y0 with bars spanning the full Y range, and are rebuilt
                        // only when a scale changed.
                        if (!unchanged) {
                            double[] tickY = new double[ticks.Count];
                            for (int j = 0; j < tickY.Length; j++) tickY[j] = y0;
                            double amount = y1 - y0;
                            Try(() => SetTickPoints(series, ticks, tickY));
                            Try(() => SetTickBars(series, amount));
                            // Only the last-numbered chart carries tick labels; the others have
                            // theirs cleared.
                            if (sidx != maxIdx) {
                                Try(() => ClearDataLabels(series));
                            } else {
                                Try(() => ShowTickLabels(series, tickText, axisRgb));
                                _prof?.Mark("图:刻度");
                            }
                        }
                    } else {
                        double yv = double.NaN;
                        try {
                            // A limit line's level is its first value; a missing or non-numeric
                            // one leaves NaN, so the line is hidden.
                            Array vals = series.Values as Array;
                            if (vals != null && vals.Length > 0)
                                yv = Convert.ToDouble(vals.GetValue(vals.GetLowerBound(0)), CultureInfo.InvariantCulture);
                        } catch { }
                        bool inside = yv >= y0 && yv <= y1;
                        if (!sameX) Try(() => SetLimitLineX(series, x0, x1));
                        Try(() => ShowLimitLine(series, inside));
                        // edgeLabelsToggled is set through ref and, once true, forces the card
                        // layout below.
                        Try(() => SetLimitLabel(series, inside, ref edgeLabelsToggled));
                        _prof?.Mark("图:报警线");
                    }
                }
                if (withCard && !plotMeasured) {
                    // && binds tighter than ||, so a Y-label change or a toggled edge label always
                    // relays out, and a scale change does only on the last chart.
                    if (yLabelsChanged | edgeLabelsToggled || !unchanged && sidx == maxIdx) {
                        Try(() => LayoutCard(ch, plotLeft, plotTop, plotWidth, plotHeight));
                    }
                }
                _prof?.Mark("图:曲线区");
                // Shapes are read once and shared by the watermark and mask steps.
                Dictionary<string, object> shapes = ChartShapes(ch);
                _prof?.Mark("图:读形状");
                EnsureWatermark(ch, shapes, plotLeft, plotTop, plotWidth, plotHeight);
                _prof?.Mark("图:水印");
                UpdateMask(ch, shapes, x0, x1, c1x, c2x, maskRgb, plotLeft, plotTop, plotWidth, plotHeight, titleBox);
                _prof?.Mark("图:遮罩");
                // Metadata is rewritten only when a box was measured, as @precision|curve
                // index|four title numbers|six plot numbers, with a missing title box written as
                // zeros.
                if (metaChanged) {
                    string metaText = "@" + prec + "|" + primaryAt + "|"
                        + string.Join("|", (titleBox ?? new double[4]).Select(Num2))
                        + "|" + string.Join("|", plotBox.Select(Num2));
                    Try(() => WriteMeta(ws, row, metaText));
                }
            }
        }
    }
}
