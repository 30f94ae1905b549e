/*
 * Runs ScottPlot's automatic layout on a figure narrowed by Pad pixels on the left, then keeps the
 * data area it computed while reporting the full figure rectangle.
 */
using ScottPlot;

namespace FenvoNo.UI;

// 自动布局的基础上给左侧额外留白
internal sealed class LeftPadLayout : ILayoutEngine
{
    private readonly ScottPlot.LayoutEngines.Automatic _inner = new();
    public float Pad = 14f;

    public Layout GetLayout(PixelRect figureRect, Plot plot, Paint paint)
    {
        var padded = new PixelRect(figureRect.Left + Pad, figureRect.Right, figureRect.Bottom, figureRect.Top);
        var layout = _inner.GetLayout(padded, plot, paint);
        return new Layout(figureRect, layout.DataRect, layout.PanelSizes, layout.PanelOffsets);
    }
}
