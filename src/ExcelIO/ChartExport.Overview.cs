/*
 * Draws a small overview ruler in the worksheet's overview row, under the start scroll bar,
 * showing the current display window and the C1 and C2 cursors with value labels. Values map
 * linearly from dmin to dmin+dspan onto the bar's inner width. Marker and label shapes are looked
 * up by name and moved if present, or created otherwise, so repeated calls update them without
 * duplicating. A NaN cursor value deletes that cursor's shapes, and any exception is logged rather
 * than thrown.
 */
using System;
using System.Drawing;
using ExcelDna.Integration;
using ScottPlot;

namespace FenvoNo.ExcelIO
{
    public static partial class ChartExport
    {
        static void DrawOverview(dynamic ws, double dmin, double dspan, double s0, double s1, double c1, double c2, bool hasTime)
        {
            try
            {
                dynamic startBar = ws.ScrollBars("WBT_Start"); // 起点滚动条（取其左右范围）
                // Insets the ruler 8 pt from each end of the scroll bar, so the usable width is
                // the bar width minus 16.
                double L = (double)startBar.Left + 8, W = (double)startBar.Width - 16;
                double rowTop = (double)ws.Cells[OverviewRow, 1].Top;
                double rowH = (double)ws.Cells[OverviewRow, 1].Height;
                // A span of zero, negative or NaN (NaN fails the > 0 test) would make px divide
                // badly, so nothing is drawn.
                if (!(dspan > 0) || W <= 0) return;
                double topY = rowTop + rowH - 6;

                // For example, with dmin=0, dspan=100, L=10 and W=200, v=25 gives 10 + 0.25*200 =
                // 60.
                double px(double v) => L + (v - dmin) / dspan * W;
                PlaceRect(ws, "WBT_OV_Track", L, topY, W, 2, "#C7D1DE", 0);                     // 标尺线
                // Ordering s0 and s1 keeps the window's width non-negative even when the start is
                // after the end.
                double x0 = px(Math.Min(s0, s1)), x1 = px(Math.Max(s0, s1));
                PlaceRect(ws, "WBT_OV_Win", x0, topY - 3, x1 - x0, 8, StartEndInk, .45);               // 当前显示区带
                // C1's label goes left of its marker and C2's goes right, so the two labels spread
                // apart when the cursors are close.
                foreach (var lv in new[] { new { N = "C1", V = c1, Hex = C1Ink, Left = true }, new { N = "C2", V = c2, Hex = C2Ink, Left = false } })
                {
                    dynamic marker = FindShape(ws, "WBT_OV_" + lv.N), tb = FindShape(ws, "WBT_OV_" + lv.N + "T");
                    if (double.IsNaN(lv.V)) // 无效 → 撤掉
                    {
                        if (marker != null) Try(() => marker.Delete());
                        if (tb != null) Try(() => tb.Delete());
                        continue;
                    }
                    double x = px(lv.V);
                    if (marker != null)
                    {
                        // The marker is 10 pt wide, so x-5 centres it on the value.
                        Place(marker, x - 5, topY - 9, 10, 8);
                    }
                    else
                    {
                        marker = ws.Shapes.AddShape(7, x - 5, topY - 9, 10, 8);     // 向下三角（指着坐标）
                        marker.Name = "WBT_OV_" + lv.N; marker.Rotation = 180;
                        marker.Line.Visible = 0; marker.Fill.ForeColor.RGB = Rgb(lv.Hex);
                        Try(() => { marker.Placement = 3; });
                    }
                    const double TW = 70, TH = 12;
                    // A left label is shifted back by its full width, so its right edge sits 7 pt
                    // before x.
                    double tx = lv.Left ? x - 7 - TW : x + 7, ty = topY - 11;
                    string label = lv.N + " " + FormatTick(lv.V, hasTime, dspan);
                    if (tb == null)
                    {
                        tb = ws.Shapes.AddTextbox(1, tx, ty, TW, TH);
                        tb.Name = "WBT_OV_" + lv.N + "T";
                        tb.TextFrame2.MarginLeft = tb.TextFrame2.MarginRight =
                        tb.TextFrame2.MarginTop = tb.TextFrame2.MarginBottom = 0;
                        tb.TextFrame2.WordWrap = 0;                               // 不换行
                        tb.TextFrame2.TextRange.Text = label;
                        tb.TextFrame2.TextRange.Font.Size = 8;
                        tb.TextFrame2.TextRange.Font.Bold = -1;
                        tb.TextFrame2.TextRange.Font.Fill.ForeColor.RGB = Rgb(lv.Hex);
                        tb.TextFrame2.TextRange.ParagraphFormat.Alignment = lv.Left ? 3 : 1; // 靠右 / 靠左
                        tb.Fill.Visible = 0; tb.Line.Visible = 0;                 // 透明
                        Try(() => { tb.Placement = 3; });
                    }
                    else
                    {
                        // An existing textbox is only moved, and its text is rewritten only when
                        // the label has changed.
                        Place(tb, tx, ty, TW, TH);
                        Try(() =>
                        {
                            if (Convert.ToString(tb.TextFrame2.TextRange.Text) != label)
                                tb.TextFrame2.TextRange.Text = label;
                        });
                    }
                }
            }
            catch (Exception ex) { Log.Error("画总览轴", ex); }
        }
    }
}
