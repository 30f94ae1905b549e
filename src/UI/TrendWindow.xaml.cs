/*
 * Lets the user pick alarm limit lines on the trend plot and start dragging them vertically. An
 * edit toggle gates the feature, and turning it on also forces the alarm lines visible.
 * AlarmDragTarget finds what is under the mouse. It first walks up the visual tree from the
 * clicked element to an alarm value mark whose Tag holds the series and limit index. In edit mode
 * it then measures pixel distance to each shown limit line. AlarmHoverCursor and AlarmDragDown
 * both rely on it, and AlarmDragDown stores the series, limit index and starting value in the drag
 * fields before capturing the mouse.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FenvoNo.ExcelIO;

namespace FenvoNo.UI
{
    public partial class TrendWindow : Window
    {
        /// <summary>
        /// Series whose alarm limit is being dragged, or null when no drag is running;
        /// AlarmHoverCursor reads it to leave the cursor alone mid-drag.
        /// </summary>
        private SeriesView _alDragV;
        private bool _alConfirming;
        private Border _alDragTip;
        private SeriesView _hoverCurve;
        private DispatcherTimer _limSaveTimer;
        private bool _limLoaded;
        private ViewKind _viewKind;
        private const int AnaMaxPoints = 30000;
        private const int CorrMaxTags = 30;
        private const int CorrMaxRows = 20000;
        private const int LagMaxRows = 20000;
        private const int LagFineRows = 200000;
        private const int LagMaxSteps = 400;
        private bool _anaInit;
        private bool _anaFilling;
        private bool _anaPending;
        private SeriesView _anaWantX;
        private SeriesView _anaWantY;
        private double[] _anaPx;
        private double[] _anaPy;
        private double[] _anaPt;
        private SeriesView _anaX;
        private System.Windows.Point _anaDown;
        private SeriesView _lagX;
        private SeriesView _lagY;
        private ScottPlot.Plottables.Scatter _lagShadow;
        private SeriesView _lagShadowV;
        private double _lagShadowDx;
        private string _annTool;
        private Annotation _annSel;
        private Annotation _annCreating;
        private Annotation _annMoving;
        private string _annMovePart;
        private ScottPlot.Pixel _annDownPx;
        private double _annX1;
        private double _annY1;
        private double _annX2;
        private double _annY2;
        private double _annDx;
        private double _annDy;
        private bool _annLoaded;
        private bool _bgDragging;
        private bool _bgMoved;
        private DiagramPin _bgDragPin;
        private System.Windows.Point _bgDownPos;
        private System.Windows.Point _bgPinOffset;
        private double _bgPanDx0;
        private double _bgPanDy0;
        private DispatcherTimer _bgSaveTimer;
        private const int MaxCustom = 50;
        private const string CustomKind = "custom";
        private const int DgOff = 0;
        private const int DgSplit = 1;
        private const int DgBackground = 2;
        private DiagramDoc _diagram;
        private bool _pickerSyncing;
        private bool _gridAutoHidden;
        private System.Windows.Media.Imaging.BitmapSource _diagramBmp;
        private double _diagramLum;
        private double _dgX;
        private double _dgY;
        private bool _dgNeedFit;
        private bool _dgSyncing;
        private System.Windows.Point _dgPanStart;
        private System.Windows.Point _dgPanOrigin;
        private bool _dgPanning;
        private DiagramPin _dgDragPin;
        private System.Windows.Point _dgDragOffset;
        private System.Windows.Point _rowDragStart;
        private SeriesItem _rowDragItem;
        private Dictionary<SeriesView, Tuple<bool, bool>> _followSnapshot;
        private const int MaxCurveMarks = 600;
        private ScottPlot.Plottables.VerticalLine _evFocusLine;
        private EventItem _evFocus;
        private bool _xcBusy;
        private const int LiveMaxPoints = 86400;
        private LiveSource _live;
        private DispatcherTimer _liveTimer;
        private bool _liveOn;
        private bool _liveSetting;
        private bool _liveReading;
        private DateTime _liveLastOk;
        private bool _unitAxis;
        private Dictionary<SeriesView, SeriesView> _leaders;
        private Period _period;
        private int _lineStyle;
        private int _filterMode;
        private int _cmpMode;
        private SeriesView _cmpRef;
        private bool _refFixed;
        private bool _refBuilding;
        private int _procStamp;
        private bool _inProc;
        private DispatcherTimer _playTimer;
        private bool _presetsLoaded;
        private bool _reloading;
        private StackPanel[] _ribbonPages;
        private bool _ribbonFolded;
        private bool _ribbonPeek;
        private const string QatPref = "qat2";
        private ScottPlot.IYAxis _vRef;
        private const string NoteKey = "\u0001note";
        private const string ActionKey = "\u0001action";
        private const int MaxSearchHistory = 10;
        private DispatcherTimer _searchTimer;
        private EventSearch _search;
        private const string C1Hex = "#C7D1DE";
        private const string C2Hex = "#FF6B8B";
        private const int MaxInitiallyVisible = 3;
        private const int MaxSegments = 300;
        private const int MaxTableRows = 5000;
        private const double FillAlpha = 0.22;
        private FenvoNo.Detection.DetectionResult _res;
        private const int MaxEventLines = 300;
        private ScottPlot.Plottables.VerticalLine _c1;
        private ScottPlot.Plottables.VerticalLine _c2;
        private Border _c1Badge;
        private Border _c2Badge;
        private ScottPlot.IYAxis _normAxis;
        private SeriesView _selected;
        private double _xMin;
        private double _xMax;
        private bool _normalized;
        private bool _suppressSlider;
        private TagSource _tagSrc;
        private TipMode _tipMode;
        private bool _hovering;
        private bool _panelCollapsed;
        private bool _suppressEventSelect;
        private DragKind _drag;
        private MouseButton _downButton;
        private ScottPlot.Pixel _downPx;
        private System.Windows.Point _downDip;
        private double _panX0;
        private double _panX1;
        private double _unitsPerPx;
        private bool _panYOn;
        private ViewState _pendingState;
        private bool _moved;
        private int _rightCount;
        private bool _unitDirty;
        private bool _restackQueued;
        private bool _inEventRebuild;
        private System.Windows.Point? _legendDrag;
        private bool _tipPinned;
        private const int EventMargin = 100;
        private int _trimmedEvents;
        private int _followMode;
        private EventItem _currentEvent;
        private int _eventsVersion;
        private ScrollViewer _eventScroll;
        private bool _legendCollapsed;
        private DateTime _calStart;
        private DateTime _calEnd;
        private const int DefaultDecimals = 2;
        private bool _logScale;

        private bool AlarmEditOn
        {
            // Counts as on only when the toggle exists and IsChecked is exactly true, so an
            // unchecked or indeterminate (null) state reads as off.
            get { return AlarmEditToggle != null && AlarmEditToggle.IsChecked == true; }
        }

        private void AlarmEdit_Click(object sender, RoutedEventArgs e)
        {
            // editing needs the alarm lines on screen
            if (AlarmEditOn && AlarmLinesToggle.IsChecked != true)
            {
                AlarmLinesToggle.IsChecked = true;
                // Setting IsChecked alone does not draw the lines here, so they are rebuilt right
                // away for the proximity search to have targets.
                RebuildAlarmLines();
            }
            // The overlay and plot are refreshed on every click, in either direction, so marks and
            // lines match the new mode.
            LayoutOverlay();
            PlotCtl.Refresh();
        }

        /// <summary>The alarm line under the mouse: an alarm value mark that was
        /// clicked, or (in edit mode) the nearest alarm line within a few pixels.</summary>
        private Tuple<SeriesView, int> AlarmDragTarget(MouseEventArgs e, ScottPlot.Pixel px)
        {
            DependencyObject node = e.OriginalSource as DependencyObject;
            // Climbs from the element actually hit, such as text inside a mark, until it reaches a
            // Border registered as an alarm mark or runs out of parents.
            while (node != null && !(node is Border nb && _alarmMarks.Contains(nb)))
                node = VisualTreeHelper.GetParent(node);
            // A mark hit wins even when edit mode is off, and its Tag supplies the series and
            // limit slot directly.
            if (node is Border mark && mark.Tag is Tuple<SeriesView, int> hit)
                return hit;

            // Outside edit mode, or with the lines hidden, only a direct hit on a mark counts, so
            // nothing further is searched.
            if (!AlarmEditOn || AlarmLinesToggle.IsChecked != true) return null;
            ScottPlot.PixelRect rect = Plt.LastRender.DataRect;
            // Presses on axes or margins never pick a line.
            if (!rect.Contains(px)) return null;

            // Tolerance is 4 scaled by Scale, so a Scale of 1.5 gives 6 pixels. best shrinks as
            // closer lines are found, which makes the nearest line win.
            double best = 4.0 * Scale;
            Tuple<SeriesView, int> found = null;
            foreach (SeriesView v in _views)
            {
                if (!AlarmShownFor(v)) continue;
                ScottPlot.IYAxis axis = AxisOf(v);
                // Each series has four limit slots; a slot is skipped when its value is NaN or
                // when AlarmMatrix gives it no class at the series' Level.
                for (int k = 0; k < 4; k++)
                {
                    double level = v.Lim.Al[k];
                    if (double.IsNaN(level) || AlarmMatrix.ClassOf(v.Lim.Level, k) == AlarmMatrix.None) continue;
                    // The limit is converted to plotted y, which may differ from the raw value,
                    // and NaN means it cannot be placed on the plot.
                    double y = ToPlotY(v, level);
                    if (double.IsNaN(y)) continue;
                    // Only vertical distance matters, so any x works and ViewMin is used. The
                    // pixel is taken on the series' own y axis, because series can sit on
                    // different axes.
                    double dist = Math.Abs((double)Plt.GetPixel(new ScottPlot.Coordinates(ViewMin, y), Plt.Axes.Bottom, axis).Y - (double)px.Y);
                    // With <=, a tie goes to the later series or slot in iteration order.
                    if (dist <= best)
                    {
                        best = dist;
                        found = Tuple.Create(v, k);
                    }
                }
            }
            // Null when no line lies within the tolerance.
            return found;
        }

        private void AlarmHoverCursor(MouseEventArgs e, ScottPlot.Pixel px)
        {
            // While a drag is running the drag logic owns the cursor.
            if (_alDragV != null) return;
            // This only sets the resize cursor and never resets it, so the default cursor must
            // come from elsewhere.
            if (AlarmEditOn && AlarmDragTarget(e, px) != null)
                PlotCtl.Cursor = Cursors.SizeNS;
        }

        private bool AlarmDragDown(MouseButtonEventArgs e)
        {
            // Only single left presses start a drag; anything else returns false so the caller can
            // treat the press normally.
            if (e.ChangedButton != MouseButton.Left || e.ClickCount > 1) return false;
            ScottPlot.Pixel px = PlotCtl.GetPlotPixelPosition(e);
            Tuple<SeriesView, int> target = AlarmDragTarget(e, px);
            if (target == null) return false;
            _alDragV = target.Item1;
            _alDragK = target.Item2;
            // The limit's value before any movement is recorded here, because the drag will
            // overwrite Lim.Al.
            _alDragOrig = _alDragV.Lim.Al[_alDragK];
            PlotHost.Focus();
            // Mouse capture keeps move and release events coming to the host even when the pointer
            // leaves it during the drag.
            PlotHost.CaptureMouse();
            PlotCtl.Cursor = Cursors.SizeNS;
            // The tip is placed in AlarmMarkLayer coordinates so it lines up with the marks.
            ShowDragTip(e.GetPosition(AlarmMarkLayer));
            // Marking the event handled stops later handlers on the route from acting on it, and
            // returning true tells the caller the press was consumed.
            e.Handled = true;
            return true;
        }
    }
}
