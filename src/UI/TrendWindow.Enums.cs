/*
 * Declares the private enums TrendWindow uses to name its modes: the drag action, the time period,
 * the tag source, the tooltip mode and the view kind.
 */
using System.Windows;

namespace FenvoNo.UI;

public partial class TrendWindow : Window
{
    private enum DragKind
    {
        None,
        Box,
        Pan,
        Cursor1,
        Cursor2
    }

    private enum Period
    {
        Raw,
        Hour,
        Day,
        Week,
        Month
    }

    private enum TagSource
    {
        Mouse,
        C1,
        C2,
        End
    }

    private enum TipMode
    {
        Value,
        DeltaC1,
        DeltaC2
    }

    private enum ViewKind
    {
        Line,
        Table,
        Scatter,
        Corr,
        Lag
    }
}
