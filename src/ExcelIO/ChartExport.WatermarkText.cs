/*
 * Adds a faint, borderless, unfilled text box holding a fixed watermark string to a chart's shapes
 * through late-bound Office calls, placed and sized by the caller and tagged through its
 * alternative text.
 */
using System.Drawing;
using ExcelDna.Integration;
using ExcelDna.Integration.Rtd;
using ScottPlot;
using ScottPlot.Plottables;
using SkiaSharp;

namespace FenvoNo.ExcelIO
{
    public static partial class ChartExport
    {
        private static void DrawWatermarkImage(dynamic ch, string Name, bool Up, double Fs, double X, double Y, double W, double H, string tag)
        {
            var m = new { Name, Up, Fs, X, Y, W, H };
            // Orientation 2 (msoTextOrientationUpward) runs the text upward and 1 keeps it horizontal.
            dynamic tb = ch.Shapes.AddTextbox(m.Up ? 2 : 1, m.X, m.Y, m.W, m.H);
            tb.Name = m.Name;

            // With autosize and word wrap off and no margins, the box keeps the caller's exact
            // size and the text never reflows.
            tb.TextFrame2.AutoSize = 0;
            tb.TextFrame2.WordWrap = 0;
            tb.TextFrame2.MarginLeft = tb.TextFrame2.MarginRight = tb.TextFrame2.MarginTop = tb.TextFrame2.MarginBottom = 0;

            tb.TextFrame2.TextRange.Text = "FenvoNo · taldelio.com";
            tb.TextFrame2.TextRange.Font.Size = m.Fs;
            // Office uses -1 for true.
            tb.TextFrame2.TextRange.Font.Bold = -1;
            tb.TextFrame2.TextRange.Font.Fill.ForeColor.RGB = Rgb("#8A94A3");
            // The text is 85 percent transparent.
            tb.TextFrame2.TextRange.Font.Fill.Transparency = 0.85;
            // Upward text is left-aligned (1) and horizontal text right-aligned (3).
            tb.TextFrame2.TextRange.ParagraphFormat.Alignment = m.Up ? 1 : 3;

            tb.Fill.Visible = 0;
            tb.Line.Visible = 0;

            // A failure setting alternative text leaves the box in place without its tag.
            Try(() => { tb.AlternativeText = tag; });
        }
    }
}
