/*
 * Checks that TimeTickGenerator formats major-tick day labels according to its English flag rather
 * than the thread culture, and that regenerating ticks leaves CultureInfo.CurrentCulture
 * untouched.
 */
using System;
using System.Globalization;
using System.Linq;
using FenvoNo.UI;
using ScottPlot;
using Xunit;

namespace FenvoNo.Tests
{
    public class TimeTickGeneratorTests
    {
        [Fact]
        public void DayLabelsFollowTheUiLanguageAndLeaveTheCultureAlone()
        {
            // A ten-day span in OLE Automation date numbers, which are the axis coordinates passed
            // to Regenerate.
            double a = new DateTime(2024, 3, 1).ToOADate(), b = new DateTime(2024, 3, 11).ToOADate();
            CultureInfo before = CultureInfo.CurrentCulture;
            using (Paint paint = Paint.NewDisposablePaint())
            {
                var g = new TimeTickGenerator { English = false };
                g.Regenerate(new CoordinateRange(a, b), Edge.Bottom, new PixelLength(800), paint, new LabelStyle());
                // Non-English labels run year/month/day with no zero padding.
                Assert.Contains("2024/3/1", g.Ticks.Where(t => t.IsMajor).Select(t => t.Label));
                g.English = true;
                g.Regenerate(new CoordinateRange(a, b), Edge.Bottom, new PixelLength(800), paint, new LabelStyle());
                Assert.Contains("3/1/2024", g.Ticks.Where(t => t.IsMajor).Select(t => t.Label));
            }
            // Assert.Same compares references, so even swapping in an equal culture would fail.
            Assert.Same(before, CultureInfo.CurrentCulture);
        }
    }
}
