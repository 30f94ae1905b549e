using System.Globalization;
using ScottPlot;
using ScottPlot.TickGenerators;

namespace FenvoNo.UI
{
    /// <summary>
    /// Time-axis ticks (X in OADate days). ScottPlot's DateTimeAutomatic picks the unit from the
    /// visible span and aligns the ticks to neat boundaries. Its date labels follow the current
    /// culture, so they are made under en-US or zh-CN to match the UI language ("3/1/2024" vs
    /// "2024/3/1").
    /// </summary>
    public class TimeTickGenerator : ITickGenerator
    {
        private readonly DateTimeAutomatic _auto = new DateTimeAutomatic();
        public bool English { get; set; }
        public Tick[] Ticks => _auto.Ticks;
        public int MaxTickCount { get => _auto.MaxTickCount; set => _auto.MaxTickCount = value; }

        public void Regenerate(CoordinateRange range, Edge edge, PixelLength size, Paint paint, LabelStyle labelStyle)
        {
            CultureInfo keep = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo(English ? "en-US" : "zh-CN");
            try { _auto.Regenerate(range, edge, size, paint, labelStyle); }
            finally { CultureInfo.CurrentCulture = keep; }
        }
    }
}
