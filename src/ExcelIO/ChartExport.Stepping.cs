/*
 * Helpers for the chart export. They include a stopwatch profiler that adds up elapsed
 * milliseconds per named phase, shape placement on a worksheet, tick-label formatting and cursor
 * stepping, clamping and snapping. Snap, StepValue and ClampCursor all read the shared _sync
 * state, so Sync must fill it before any of them runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ExcelDna.Integration;
using SkiaSharp;

namespace FenvoNo.ExcelIO
{
    public static partial class ChartExport
    {
        /// <summary>
        /// Each Mark adds the time since the previous Mark, or since construction, to the named
        /// bucket. Marks at 5 ms for "a" and 12 ms for "b" give "a 5 · b 7", and reusing a name
        /// adds to its bucket.
        /// </summary>
        sealed class Prof
        {
            readonly System.Diagnostics.Stopwatch _sw = System.Diagnostics.Stopwatch.StartNew();
            readonly List<string> _order = new List<string>();
            readonly Dictionary<string, long> _ms = new Dictionary<string, long>();
            long _last;
            public void Mark(string name)
            {
                long now = _sw.ElapsedMilliseconds;
                // A first-seen name starts at zero and is recorded in order, so ToString lists
                // phases in first-use order.
                if (!_ms.ContainsKey(name)) { _ms[name] = 0; _order.Add(name); }
                _ms[name] += now - _last;
                _last = now;
            }
            public long Total
            {
                // Wall time since construction, including any time after the last Mark.
                get { return _sw.ElapsedMilliseconds; }
            }
            public override string ToString()
            {
                return string.Join(" · ", _order.Select(k => k + " " + _ms[k]));
            }
        }

        // Sync's captured locals (read by StepValue, ClampCursor and Snap; Sync runs on Excel's macro thread only)
        sealed class SyncScope { public bool hasTime; public double[] xs = new double[0]; public double lo, hi; public int dir; public string stepText = ""; }
        /// <summary>
        /// One shared instance whose fields persist between calls, so stale values remain until
        /// Sync overwrites them.
        /// </summary>
        static readonly SyncScope _sync = new SyncScope();

        // ----------------------------- one-sheet writer --------------------------------

        static object FindShape(dynamic ws, string name) { try { return ws.Shapes.Item(name); } catch { return null; } }

        /// <summary>
        /// The value's fraction of the data span is passed through Clamp01, scaled to width and
        /// offset by the left edge. With dmin 0, dspan 10, bl 50, bw 200 and v 5, this gives 150.
        /// </summary>
        static double ValueToX(double v, ref dynamic a, ref dynamic b)
        {
            return b.bl + Clamp01((v - a.dmin) / a.dspan) * b.bw;
        }

        static void PlaceRect(dynamic ws, string name, double x, double y, double w, double h, string hex, double transp)
        {
            dynamic sh = FindShape(ws, name);
            // A found shape is only moved and resized, keeping its colour and transparency, and it
            // returns before Placement is set.
            if (sh != null)
            {
                Place(sh, x, y, Math.Max(1, w), h);
                return;
            }
            else
            {
                sh = ws.Shapes.AddShape(1, x, y, Math.Max(1, w), h); // msoShapeRectangle
                sh.Name = name;
                sh.Line.Visible = 0;            // msoFalse
                sh.Fill.ForeColor.RGB = Rgb(hex);
                sh.Fill.Transparency = transp;
            }
            Try(() => { sh.Placement = 3; });   // xlFreeFloating
        }

        static string FormatTick(double v, bool hasTime, double dspan)
        {
            // Time axes format the OLE date with an invariant culture; other axes show the value
            // rounded to an integer.
            return hasTime ? DateTime.FromOADate(v).ToString(ShortFmt(dspan, false), CultureInfo.InvariantCulture)
                : Math.Round(v).ToString(CultureInfo.InvariantCulture);
        }

        static double Snap(double v)
        { // round to whole seconds
            if (!_sync.hasTime) { return Math.Round(v); }
            // OLE dates count days, so multiplying by 86400 rounds to whole seconds before
            // converting back to days.
            return Math.Round(v * 86400.0) / 86400.0;
        }

        static double StepValue(double v)
        {
            double step;
            int k;
            if (ParseStep(_sync.stepText, _sync.hasTime, out step, out k))
            {
                if (k != 0 && _sync.xs.Length > 0)
                {
                    // A nonzero point count moves that many data points from the nearest one, in
                    // the direction of _sync.dir's sign, and stops at the first or last point.
                    int i = Nearest(_sync.xs, v) + Math.Sign(_sync.dir) * k;
                    return _sync.xs[Math.Max(0, Math.Min(_sync.xs.Length - 1, i))];
                }
                // With a dir of 0, Math.Sign gives 0 and v is only snapped; if ParseStep fails, v
                // is returned unchanged.
                return Snap(v + Math.Sign(_sync.dir) * step);
            }
            return v;
        }

        static double ClampCursor(double c, double def)
        {
            // NaN falls back to def before clamping to lo..hi.
            if (double.IsNaN(c)) { c = def; }
            c = Math.Max(_sync.lo, Math.Min(_sync.hi, c));
            if (_sync.xs.Length > 0)
            {
                double s = _sync.xs[Nearest(_sync.xs, c)];
                // The cursor snaps to the nearest data point only when that point is in range.
                // With lo 2, hi 8, xs {1, 9} and c 3, the nearest point 1 is rejected and 3 is
                // kept.
                if (s >= _sync.lo && s <= _sync.hi) { c = s; }
            }
            return c;
        }
    }
}
