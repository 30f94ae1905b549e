/*
 * Holds the trend window's shared styling constants and the small nested types it uses for plot
 * series, legend and hover rows, diagram pins, live cell links and saved view ranges. The static
 * brushes, colour tables and font tables are built once when the type is first used, and every
 * window shares them. SeriesView is the per-series record. It carries the tag data, line style,
 * axis placement, range limits and raw/aggregated arrays, and its Shown and AxisOn flags combine
 * several switches into one. TextWidth is the one helper here that does real work: it measures a
 * string's rendered width.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Automation;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FenvoNo.Detection;
using FenvoNo.ExcelIO;
using ScottPlot;
using ScottPlot.Plottables;
using FontWeight = System.Windows.FontWeight;

namespace FenvoNo.UI;

public partial class TrendWindow : Window
{
    private static readonly System.Windows.Media.ScaleTransform SelScale = MakeSelScale();
    // 非分類の警告色（固定色 #F4CF4E）
    private static readonly System.Windows.Media.Brush UnclassedAlarm = Palette.ToBrush("#F4CF4E");
    /// <summary>
    /// Four gradient stops ordered from dark to light. The last stop is the same colour as
    /// UnclassedAlarm.
    /// </summary>
    private static readonly string[] GradHex = { "#2B3A67", "#2E7FB8", "#3FD8A8", "#F4CF4E" };  // 深→浅
    /// <summary>
    /// Built once for List&lt;Annotation&gt; so that every serialization of an annotation list
    /// reuses this instance.
    /// </summary>
    private static readonly XmlSerializer AnnSer = new(typeof(List<Annotation>));
    /// <summary>
    /// Each table has three entries, and ValueFont pairs with it entry by entry. An index used for
    /// both must stay in 0–2.
    /// </summary>
    private static readonly double[] TagFont = { 10, 11, 13 };   // 左列のタグ名サイズ
    private static readonly double[] ValueFont = { 12, 15, 19 }; // 右列の数値サイズ
    private static readonly string[] QatDefault = Array.Empty<string>();
    private static readonly System.Windows.Media.Brush DarkText = Palette.ToBrush("#0E1218");
    // 数値色の上昇/下降 = 上昇は薄緑 #3FD8A8、下降は薄赤 #FF6B8B
    private static readonly System.Windows.Media.Brush UpBrush = Palette.ToBrush("#3FD8A8");
    private static readonly System.Windows.Media.Brush DownBrush = Palette.ToBrush("#FF6B8B");
    /// <summary>
    /// Alpha 22 of 255 is about 9% opacity, so this brush is only a faint tint over what it covers.
    /// </summary>
    private static readonly System.Windows.Media.Brush FutureBrush = MakeFrozen(System.Windows.Media.Color.FromArgb(22, 46, 107, 214));
    /// <summary>
    /// ToString returns Text through a null-forgiving operator, so Text must be set before the
    /// object is shown in a list.
    /// </summary>
    private class AnaPick { public SeriesView? V; public string? Text; public override string ToString() => Text!; }   // 分析窓のシリーズ選択用

    private sealed class CustomSearch
    {
        public string Name = null!, Query = null!;
    }

    private class PinParts   // 図面: ピンと前後表示値の双方向リンク
    {
        public DiagramPin Pin = null!;
        public Border NoBg = null!;  // NO. 欄（矢印の起点）
        public TextBlock No = null!, Tag = null!, Value = null!, Unit = null!, Desc = null!;
    }
    private class LiveCell { public SeriesView V = null!; public int Row, Col; }
    private class LiveSource   // ライブ対象のセル位置と、その数値セル座標
    {
        public string Workbook = "", Sheet = "", Address = "";
        /// <summary>
        /// Joins the three location parts with ▸. The Cells list is not part of the text.
        /// </summary>
        public override string ToString() => Workbook + " ▸ " + Sheet + " ▸ " + Address;
        public List<LiveCell> Cells = new();
    }
    /// <summary>
    /// Two arrays count as equal only when they are the same instance. Arrays with identical values
    /// stay separate keys, because the hash comes from RuntimeHelpers and ignores the contents.
    /// </summary>
    private sealed class RefEq : IEqualityComparer<double[]>
    { public bool Equals(double[] a, double[] b) => ReferenceEquals(a, b); public int GetHashCode(double[] a) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(a); }

    /// <summary>
    /// Measures the string with a throwaway TextBlock given unlimited space, so the result is the
    /// unwrapped width in device-independent units. Null or empty text returns 0 without building a
    /// control. Creating the TextBlock requires a thread that can host WPF elements.
    /// </summary>
    internal static double TextWidth(string text, string family, double size, FontWeight weight)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        var t = new TextBlock { Text = text, FontFamily = new FontFamily(family), FontSize = size, FontWeight = weight };
        t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return t.DesiredSize.Width;
    }

    private class LimTarget  // 信頼限を書く先の振り分け
    {
        public TagLimit Lim = null!;
        public bool HasRange;
        public double Lo, Hi;
        public int Dec;
        public bool InLib;
    }

    public class HoverRow  // ホバー詳細ポップアップの1行
    {
        public System.Windows.Media.Brush Brush { get; set; } = null!;
        public string Tag { get; set; } = null!;
        public string Value { get; set; } = null!;
        public System.Windows.Media.Brush ValueBrush { get; set; } = null!;
        public string Unit { get; set; } = null!;
        public string Delta { get; set; } = null!;   // 前点比
        public string Rate { get; set; } = null!;    // 変化率
        public System.Windows.Media.Brush DeltaBrush { get; set; } = null!;
    }

    public class LegendRow
    {
        public object Key { get; set; } = null!;
        public string No { get; set; } = null!;
        public string? Tip { get; set; } = null;
        public System.Windows.Media.Brush Brush { get; set; } = null!;
        public string Tag { get; set; } = null!;
        public string Axis { get; set; } = null!;
        public string Value { get; set; } = null!;
        public System.Windows.Media.Brush ValueBrush { get; set; } = null!;
        public string Unit { get; set; } = null!;
        public string Raw { get; set; } = null!;
        public double Dim { get; set; } = 1.0;
        public FontWeight Weight { get; set; } = FontWeights.Normal;
        public FontWeight ValueWeight { get; set; } = FontWeights.SemiBold;  // 太字にすると左右にじむ→細字初期値
    }

    private class SeriesView
    {
        public TagSeries Data = null!;
        public SeriesItem Item = null!;
        public string Hex = null!, BaseHex = null!;
        /// <summary>
        /// A series is shown only if AxisOn holds and its legend entry is not hidden.
        /// </summary>
        public bool Shown => AxisOn && !LegendHidden;
        /// <summary>
        /// Visible must be true. When Item is present, Item.Included must also be true; a null Item
        /// counts as included. For example, Visible = true with Item.Included = false makes AxisOn
        /// false, and then Shown is false whatever LegendHidden holds.
        /// </summary>
        public bool AxisOn => Visible && (Item == null || Item.Included);
        public int Dash;
        public float Width = 1.5f;
        public bool LegendHidden, Visible = true;
        public bool Fill, Log;
        public string AxisName = "L1";
        public ScottPlot.IYAxis Axis = null!;
        public bool RightSide;
        public bool InPlot;
        public double NormLo, NormHi;
        public bool ManualRange;
        public readonly List<ScottPlot.IPlottable> Parts = new();
        public TagLimit Lim = new();
        public HorizontalLine? TagLine;
        /// <summary>
        /// Starts at 1, so a series with no grouping set still counts as a single group.
        /// </summary>
        public int GroupN = 1;
        public int OrigDecimals;     // 元データの小数桁数
        public double[]? RawX, RawY;
        public double RawMin, RawMax;
        public double[]? AggLo, AggHi, AggOpen, AggClose;
        public int ProcStamp;
        public int Filtered;
        public int RawValid;
    }

    private class ViewState
    {
        public double X0, X1;
        public bool AutoY;
        /// <summary>
        /// One entry per Y axis, keyed by the axis object itself, so the stored ranges can be put
        /// back on the same axes.
        /// </summary>
        public Dictionary<ScottPlot.IYAxis, double[]> Y = new();
    }

}
