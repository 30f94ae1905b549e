/*
 * Works out the rectangles that dim a chart's plot area outside the C1–C2 interval, and keeps them
 * in step with shapes named WBT_MASK1 onward. Where the title box overlaps a masked strip
 * horizontally, the top of that strip is split around the title. Mask shapes that already exist
 * are moved with Place. Missing ones are added as semi-transparent rectangles and recorded in the
 * shared shapes dictionary. Leftover mask shapes are deleted and removed from the dictionary, and
 * any failure is logged instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace FenvoNo.ExcelIO
{
    public static partial class ChartExport
    {
        /// <summary>构图期 C1–C2 区间外遮罩：按当时的区间与标题框算出盒子，覆盖区间外的绘图区，
        /// 并扣除与标题框相交的上半块。
        /// title=null 时从图表读标题框；否则 title 为 [l,t,w,h]。</summary>
        private static void UpdateMask(dynamic ch, Dictionary<string, dynamic> shapes,
            double x0, double x1, double cx1, double cx2, int bgRgb,
            double l, double t, double w, double h, double[] title)
        {
            try
            {
                var boxes = new List<double[]>();       // 本帧的遮罩盒子：区间外 ∧ 扣标题框
                void Box(double left, double top, double width, double height)
                {
                    // Pieces under half a point wide or tall are dropped, so a collapsed interval
                    // edge creates no shape.
                    if (width < 0.5 || height < 0.5) return;
                    boxes.Add(new[] { left, top, width, height });
                }
                double range = x1 - x0;
                // A zero axis range or an empty plot area leaves no boxes, so the cleanup loop
                // below deletes every existing mask.
                if (range > 0 && w > 0 && h > 0)
                {
                    // Endpoints are sorted and clamped to [x0, x1]; for example x0=0, x1=10,
                    // cx1=12, cx2=4 gives lo=4, hi=10.
                    double lo = Math.Max(x0, Math.Min(x1, Math.Min(cx1, cx2)));   // 区间（C1–C2，端点可互换）
                    double hi = Math.Max(x0, Math.Min(x1, Math.Max(cx1, cx2)));
                    // Linear map from axis value to position; with l=50, w=200 and lo=4, pl = 50 +
                    // 0.4×200 = 130.
                    double pl = l + (lo - x0) / range * w;                        // 裁断像素坐标
                    double pr = l + (hi - x0) / range * w;
                    double tl = 0, tt = 0, tw = 0, th = 0;                        // 标题框
                    if (title != null)
                    {
                        tl = title[0]; tt = title[1]; tw = title[2]; th = title[3];
                    }
                    else
                    {
                        try
                        {
                            // If the title can't be read, its width and height become zero, and
                            // Region then treats the chart as having no title.
                            tl = (double)ch.ChartTitle.Left;
                            tt = (double)ch.ChartTitle.Top;
                            tw = (double)ch.ChartTitle.Width;
                            th = (double)ch.ChartTitle.Height;
                        }
                        catch { tw = th = 0; }
                    }
                    double tr = tl + tw, tb = tt + th;
                    void Region(double xa, double xb)
                    {
                        if (xb - xa < 0.5) return;
                        // The strip stays whole when the title has no width, misses the strip
                        // horizontally, or ends above the plot top.
                        if (tw <= 0 || !(tl < xb && tr > xa) || tb <= t)          // 不与标题框相交
                        {
                            Box(xa, t, xb - xa, h);
                            return;
                        }
                        // 上半块避开标题框；下半块完整保留
                        double tm = Math.Min(t + h, tb) - t;                      // 自绘图区顶部至标题底部的高度
                        // tm is capped at the plot height; for t=20, h=100, tb=40, tm=20, so the
                        // lower box is 80 tall.
                        Box(xa, t + tm, xb - xa, h - tm);
                        if (tl > xa) Box(xa, t, Math.Min(tl, xb) - xa, tm);       // 遮罩段 ∩ 标题框左侧
                        if (tr < xb) Box(Math.Max(tr, xa), t, xb - Math.Max(tr, xa), tm);   // 遮罩段 ∩ 标题框右侧
                    }
                    Region(l, pl);                  // 区间左侧遮罩［l，pl）
                    Region(pr, l + w);              // 区间右侧遮罩［pr，l+w）
                }
                // 即便本帧没有可见区间，也要把多余的 WBT_MASK* 清掉——否则上一段序列的遮罩会跑到新序列上来
                for (int i = 0; i < boxes.Count; i++)
                {
                    // Names are 1-based and contiguous, which is what lets the cleanup's index
                    // check match them to boxes.
                    string nm = "WBT_MASK" + (i + 1);
                    var b = boxes[i];
                    if (shapes.TryGetValue(nm, out dynamic sh))
                    {
                        Place(sh, b[0], b[1], b[2], b[3]);
                    }
                    else
                    {
                        dynamic extra = ch.Shapes.AddShape(1, b[0], b[1], b[2], b[3]);  // msoShapeRectangle
                        extra.Name = nm;
                        extra.Line.Visible = 0;
                        extra.Fill.Visible = -1;
                        extra.Fill.Solid();
                        extra.Fill.ForeColor.RGB = bgRgb;
                        extra.Fill.Transparency = 0.45;     // 半透明：仅提示被隐藏
                        shapes[nm] = extra;
                    }
                }
                // ToList takes a snapshot of the keys, because entries are removed while
                // iterating.
                foreach (string nm in shapes.Keys.Where(k => k.StartsWith("WBT_MASK")).ToList())
                {
                    // Substring(8) strips the WBT_MASK prefix; a suffix that isn't an index in
                    // 1..boxes.Count marks a surplus shape.
                    if (!int.TryParse(nm.Substring(8), out int idx) || idx < 1 || idx > boxes.Count)
                    {
                        var extra = shapes[nm];
                        Try(() => extra.Delete());
                        shapes.Remove(nm);
                    }
                }
            }
            catch (Exception ex) { Log.Error("C1–C2 区间外遮罩", ex); }
        }
    }
}
