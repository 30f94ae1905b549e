/*
 * Keeps part of the trend window's state and its constructor, along with scroll-bar syncing and
 * event-list search. UpdateScrollBars lays the current X view onto HScroll and one reference Y
 * axis onto VScroll. The scroll handlers turn bar positions back into axis limits and refresh the
 * plot. Typing in the search box is debounced through a 200 ms timer before ApplyEventView runs,
 * FindStep walks the shown events, and search history is saved in UiPrefs as one delimited string.
 * The constructor restores preferences, applies theme and texts before the ribbon, binds the lists
 * and builds the panels; only results with time load notes, workbook events and the folder scan.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FenvoNo.Detection;
using FenvoNo.ExcelIO;

namespace FenvoNo.UI
{
    public partial class TrendWindow : Window
    {
        private double _filterBelow = double.NaN;
        private double _refValue = double.NaN;
        private double _filteredPct = double.NaN;
        /// <summary>
        /// Keys are double[] instances compared through RefEq, not by their contents.
        /// </summary>
        private readonly Dictionary<double[], int> _liveHistLen = new Dictionary<double[], int>(new RefEq());
        private bool _liveFollow = true;
        private string _marksKey = "";
        private FenvoNo.ExcelIO.DiagramOptions _dgOpt = new FenvoNo.ExcelIO.DiagramOptions();
        private double _dgScale = 1d;
        private readonly Dictionary<DiagramPin, Border> _pinBoxes = new Dictionary<DiagramPin, Border>();
        private readonly Dictionary<DiagramPin, Border> _bgBoxes = new Dictionary<DiagramPin, Border>();
        private GridLength _dgRowHeight = new GridLength(1.1, GridUnitType.Star);
        private DateTime _dgOptsClosedAt = DateTime.MinValue;
        private readonly Stopwatch _playClock = new Stopwatch();
        private double _playSpeed = 60d;
        private PresetData[] _presets = new PresetData[PresetStore.Slots];
        private List<PresetData> _presetAll = new List<PresetData>();
        private readonly Dictionary<string, ButtonBase> _ribbonCmds = new Dictionary<string, ButtonBase>();
        /// <summary>
        /// Full scrollable vertical range last computed by UpdateScrollBars; VScroll_Scroll returns
        /// early while _vHi is still NaN.
        /// </summary>
        private double _vLo = double.NaN, _vHi = double.NaN;

        private double _panelWidth = 350, _fontSize = 15;
        private readonly List<Tuple<ScottPlot.IYAxis, double, double, double>> _panY = new List<Tuple<ScottPlot.IYAxis, double, double, double>>();
        private DateTime _lastYWheel = DateTime.MinValue;
        private DateTime _lastHoverRefresh = DateTime.MinValue;
        private double _hoverX = double.NaN;
        /// <summary>
        /// Picks the axis the vertical bar follows: the normalized axis in normalized mode, else
        /// the selected series' own axis if its axis is on, else the first view with its axis on.
        /// Null means there is nothing to scroll, and UpdateScrollBars then disables VScroll.
        /// </summary>
        private ScottPlot.IYAxis VRefAxis()
        {
            if (_normalized) return _normAxis;
            if (_selected != null && _selected.AxisOn) return OwnAxis(_selected);
            SeriesView f = _views.FirstOrDefault(v => v.AxisOn); return f != null ? OwnAxis(f) : null;
        }
        /// <summary>
        /// Collects plot-space Y values for every view whose axis is on and maps to ax: its normal
        /// range, data min and max, and each alarm level. NaN and infinite values are skipped by
        /// take.
        /// </summary>
        private void VExtent(ScottPlot.IYAxis ax, out double lo, out double hi)
        {
            double mn = double.MaxValue, mx = double.MinValue;
            Action<double> take = x => { if (!double.IsNaN(x) && !double.IsInfinity(x)) { mn = Math.Min(mn, x); mx = Math.Max(mx, x); } };
            if (_normalized)
            {
                // With -5 and 105 the 5% pad below adds 5.5 to each side, so lo = -10.5 and hi =
                // 110.5.
                take(-5); take(105); // 归一化时纵轴恒 0–100 外加少许余量
            }
            else
            {
                foreach (SeriesView v in _views)
                {
                    if (!v.AxisOn || OwnAxis(v) != ax) continue;
                    take(ToPlotY(v, v.NormLo)); take(ToPlotY(v, v.NormHi)); take(ToPlotY(v, v.Data.DataMin)); take(ToPlotY(v, v.Data.DataMax));
                    foreach (double y in v.Lim.Al) take(ToPlotY(v, y)); // 告警线也算进去，便于滚动到看见告警线
                }
            }
            // If take never accepted a value, mn is still MaxValue and mx is still MinValue, so
            // the current axis limits are used instead.
            if (mn > mx) { mn = ax.Min; mx = ax.Max; }
            double pad = (mx - mn) * 0.05; // 数据上下留 5% 余量，避免长期在视野边沿
            lo = mn - pad; hi = mx + pad;
        }
        private void UpdateScrollBars()
        {
            if (HScroll == null || VScroll == null) return;
            if (!Dragging(HScroll))
            {
                // The bar is enabled only when the visible span is more than 0.1% narrower than
                // the data width; with dw = 100 and sp = 99.95 it stays disabled.
                double dw = _xMax - _xMin, sp = ViewMax - ViewMin;
                bool en = dw > 0 && sp > 0 && sp < dw * 0.999;
                HScroll.IsEnabled = en;
                // 滑块大小反映实际显示区域（两个按钮之间）；停用时保持整条铺满
                HScroll.Minimum = _xMin; HScroll.Maximum = en ? _xMax - sp : _xMin;
                // When disabled, the positive viewport over a zero-length range keeps the thumb
                // full; 1e-9 keeps it positive when the data width is zero.
                HScroll.ViewportSize = en ? sp : Math.Max(dw, 1e-9);
                HScroll.LargeChange = sp * 0.9; HScroll.SmallChange = sp * 0.1;
                // ViewMin is clamped into the bar's range so Value is never out of bounds.
                HScroll.Value = Math.Max(HScroll.Minimum, Math.Min(HScroll.Maximum, ViewMin));
            }
            if (!Dragging(VScroll))
            {
                // Caches the axis so VScroll_Scroll pans the same axis that the bar was laid out
                // for.
                ScottPlot.IYAxis ax = VRefAxis(); _vRef = ax;
                if (ax == null) { VScroll.IsEnabled = false; return; }
                double sp = ax.Max - ax.Min;
                // The extent is widened to include the current axis limits, so a view panned
                // beyond the data still fits inside the bar's range.
                double lo, hi; VExtent(ax, out lo, out hi); lo = Math.Min(lo, ax.Min); hi = Math.Max(hi, ax.Max); _vLo = lo; _vHi = hi;
                // The bar is inverted: Value 0 puts the axis top at hi. Example: lo 0, hi 100,
                // axis 40–60 gives sp 20, room 80, Maximum 80 and Value 100 − 60 = 40.
                double room = hi - lo - sp;
                // Scrolling is enabled only when the spare room exceeds 0.1% of the visible span.
                bool ven = sp > 0 && room > sp * 0.001;
                VScroll.IsEnabled = ven;
                VScroll.Minimum = 0; VScroll.Maximum = ven ? room : 0;
                VScroll.ViewportSize = sp > 0 ? sp : 1;
                VScroll.LargeChange = sp * 0.9; VScroll.SmallChange = sp * 0.1;
                VScroll.Value = Math.Max(0, Math.Min(VScroll.Maximum, hi - ax.Max));
            }
        }
        // 当前是否正拖拽着这个滚动条，让用户的拖动不被程序刷新拉回。
        private static bool Dragging(ScrollBar sb) => sb.Track?.Thumb != null && sb.Track.Thumb.IsDragging;
        /// <summary>
        /// Ignores EndScroll, because the last Track event has already set the view. It keeps the
        /// current span and moves the window to start at NewValue; a span that is not positive, or
        /// is NaN, does nothing.
        /// </summary>
        private void HScroll_Scroll(object sender, ScrollEventArgs e)
        {
            if (e.ScrollEventType == ScrollEventType.EndScroll) return;
            double span = ViewMax - ViewMin; if (!(span > 0)) return;
            SetX(e.NewValue, e.NewValue + span);
        }
        private void VScroll_Scroll(object sender, ScrollEventArgs e)
        {
            if (e.ScrollEventType == ScrollEventType.EndScroll) return;
            ScottPlot.IYAxis ax = _vRef ?? VRefAxis();
            if (ax == null || double.IsNaN(_vHi)) return;
            double windowLen = ax.Max - ax.Min; if (!(windowLen > 0)) return;
            // 纯平移：各轴按同一比例平移，跨度不变
            double f = (_vHi - e.NewValue - ax.Max) / windowLen;
            // Negligible shifts return before auto-Y is switched off.
            if (Math.Abs(f) < 1e-12) return;
            // 勾上"选中": 平移选中曲线所在轴; 否则平移显示的全部轴
            List<ScottPlot.IYAxis> targets = (VScrollSel.IsChecked == true || _normalized) ? new List<ScottPlot.IYAxis> { ax } : VisibleAxes();
            foreach (ScottPlot.IYAxis a in targets)
            {
                double d = f * (a.Max - a.Min), lo = a.Min + d, hi = a.Max + d;
                a.Min = lo; a.Max = hi;
            }
            _autoY = false; AutoYToggle.IsChecked = false; // 手动平移过纵坐标 → 同缩放一样关闭自动
            // Fill baselines depend on the new axis limits, so they are updated before the
            // refresh.
            UpdateFillBaselines();
            PlotCtl.Refresh();
        }
        private void VScrollMode_Click(object sender, RoutedEventArgs e)
        {
            // Swaps the button label between the two resource keys and then lays the bar out
            // again.
            VScrollSel.SetResourceReference(ContentProperty, VScrollSel.IsChecked == true ? "S_vs_sel" : "S_vs_all");
            UpdateScrollBars();
        }

        /// <summary>
        /// Returns null for a blank query. The parsed EventSearch is reused until the raw text or
        /// the fuzzy flag changes, and a search that parses as empty also yields null.
        /// </summary>
        private EventSearch CurrentSearch()
        {
            string q = SearchBox?.Text ?? "";
            if (q.Trim().Length == 0) return null;
            bool f = FuzzyOn;
            if (_search == null || _search.Query != q || _search.Fuzzy != f) _search = new EventSearch(q, f);
            return _search.IsEmpty ? null : _search;
        }
        /// <summary>
        /// Builds the haystack on first use and stores it on the event, so later searches reuse it.
        /// </summary>
        private static string SearchHay(EventItem ev) => ev.SearchHay ?? (ev.SearchHay = EventSearch.Haystack(ev));
        // 搜索词、范围、表头筛选中任一非默认即视为"正在筛选"
        private bool AnyEventFilter => _evFilters.Count > 0 || (SearchBox != null && SearchBox.Text.Trim().Length > 0) || (EvRange != null && EvRange.SelectedIndex > 0);
        /// <summary>
        /// Every filter kind must pass (AND), while inside one kind any chosen value is enough
        /// (OR). Unknown kinds pass.
        /// </summary>
        private bool PassChipFilters(EventItem ev, HashSet<string> chatter)
        {
            foreach (KeyValuePair<string, HashSet<string>> kv in _evFilters)
            {
                HashSet<string> s = kv.Value; bool ok;
                switch (kv.Key)
                {
                    // Alarms without a level are filed under the "—" chip (UpdateStats).
                    case "level": ok = s.Contains(ev.Level.Length == 0 && ev.Category == "报警" ? "—" : ev.Level); break;
                    case "cat": ok = s.Contains(ev.Category); break;
                    case "tag": ok = s.Contains(ev.Tag); break;
                    // A chatter chip matches only when the tag is chosen and also appears in the
                    // chatter set passed in.
                    case "chatter": ok = s.Contains(ev.Tag) && chatter.Contains(ev.Tag); break;
                    // A null source is matched as the empty string.
                    case "src": ok = s.Contains(ev.Source ?? ""); break;
                    // Flag chips match the flag itself, or the NoteKey and ActionKey
                    // pseudo-entries when the event has a non-empty note or action.
                    case "flag": ok = s.Contains(ev.Flag) || (s.Contains(NoteKey) && ev.Note.Length > 0) || (s.Contains(ActionKey) && ev.Action.Length > 0); break;
                    case CustomKind: ok = PassCustom(ev, s); break;
                    default: ok = true; break;
                }
                if (!ok) return false;
            }
            return true;
        }
        /// <summary>
        /// Range index 0 keeps everything and 1 keeps events inside the visible X window, bounds
        /// included. Index 2 keeps events between the two cursors in either order, and passes
        /// everything if either cursor is missing.
        /// </summary>
        private bool PassRange(EventItem ev)
        {
            int m = EvRange?.SelectedIndex ?? 0;
            if (m == 1) return ev.X >= ViewMin && ev.X <= ViewMax;
            if (m == 2 && _c1 != null && _c2 != null) { double lo = Math.Min(_c1.X, _c2.X), hi = Math.Max(_c1.X, _c2.X); return ev.X >= lo && ev.X <= hi; }
            return true;
        }
        private void UpdateSearchInfo(EventSearch search, int matches, int fuzzy, bool findMode)
        {
            if (SearchInfo == null) return;
            if (search == null) { SearchInfo.Text = ""; return; }
            // The fuzzy count is appended only when it is above zero.
            string t = L("ev.matches", matches);
            if (fuzzy > 0) t += " · " + L("ev.fuzzy", fuzzy);
            SearchInfo.Text = t;
        }
        // —— 事件列表搜索：输入后 0.2s 静置才筛（省得逐字母把几千行事件列表筛一遍） ——
        private void QueueEventFilter()
        {
            // The timer is created once at Background priority; each tick stops it first, so the
            // filter runs once per pause rather than repeatedly.
            if (_searchTimer == null) { _searchTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(200) }; _searchTimer.Tick += (s, e) => { _searchTimer.Stop(); ApplyEventView(); }; }
            // Restarting on every keystroke pushes the filter back another 200 ms.
            _searchTimer.Stop(); _searchTimer.Start();
        }
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SearchHint != null) SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            QueueEventFilter();
        }
        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter saves the query and runs a pending debounced filter at once, so FindStep sees
            // current SearchHit flags. Shift+Enter steps backwards.
            if (e.Key == Key.Return)
            {
                RememberSearch();
                if (_searchTimer != null && _searchTimer.IsEnabled) { _searchTimer.Stop(); ApplyEventView(); }
                FindStep((Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? -1 : 1); e.Handled = true;
            }
            else if (e.Key == Key.Escape) { SearchBox.Text = ""; e.Handled = true; }
        }
        private void SearchBox_LostFocus(object sender, RoutedEventArgs e) => RememberSearch();
        /// <summary>
        /// Counts as on when the toggle does not exist yet, or when it is checked.
        /// </summary>
        private bool FuzzyOn => FuzzyToggle == null || FuzzyToggle.IsChecked == true;
        private void Fuzzy_Click(object sender, RoutedEventArgs e) { UiPrefs.SetBool("ev_fuzzy", FuzzyToggle.IsChecked == true); ApplyEventView(); }
        private void ConflictKeepSearch_Click(object sender, RoutedEventArgs e) { _evFilters.Clear(); ApplyEventView(); }
        private void ConflictKeepChips_Click(object sender, RoutedEventArgs e) { _searchTimer?.Stop(); SearchBox.Text = ""; ApplyEventView(); }
        private void FindMode_Click(object sender, RoutedEventArgs e) { UiPrefs.SetBool("ev_findmode", FindModeToggle.IsChecked == true); ApplyEventView(); }
        /// <summary>
        /// Selection changes raised before the window has loaded are ignored.
        /// </summary>
        private void EvRange_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (IsLoaded) ApplyEventView(); }
        private void FindPrev_Click(object sender, RoutedEventArgs e) => FindStep(-1);
        private void FindNext_Click(object sender, RoutedEventArgs e) => FindStep(1);
        private void FocusEventSearch()
        {
            // Index 2 is the events tab. Focus is deferred to Input priority so it happens after
            // the tab switch has been processed.
            SideTabs.SelectedIndex = 2;
            Dispatcher.BeginInvoke(new Action(() => { SearchBox.Focus(); SearchBox.SelectAll(); }), System.Windows.Threading.DispatcherPriority.Input);
        }
        /// <summary>
        /// In find mode it steps only among SearchHit events; otherwise it steps through every
        /// shown event, and beeps when there are none. It moves from the selected event by dir.
        /// With no selection it starts from cursor 1, or from the view's left edge, and takes the
        /// first event after or the last event before that point, with a small tolerance.
        /// </summary>
        private void FindStep(int dir)
        {
            bool findMode = FindModeToggle.IsChecked == true;
            List<EventItem> list = findMode ? _events.Where(ev => ev.SearchHit).ToList() : _events.ToList();
            if (list.Count == 0) { System.Media.SystemSounds.Beep.Play(); return; }
            int i;
            {
                EventItem cur = EventList.SelectedItem as EventItem;
                int ci = cur != null ? list.IndexOf(cur) : -1;
                if (ci >= 0) i = ci + dir;
                else
                {
                    double cx = _c1 != null ? _c1.X : ViewMin, eps = 5.787037037037037e-09;
                    if (dir > 0) { i = list.FindIndex(ev => ev.X > cx + eps); if (i < 0) i = 0; }
                    else { i = list.FindLastIndex(ev => ev.X < cx - eps); if (i < 0) i = list.Count - 1; }
                }
            }
            // Wraps at both ends: stepping forward from the last of 5 items lands on index 0.
            if (i >= list.Count) i = 0; if (i < 0) i = list.Count - 1;
            EventItem next = list[i];
            EventList.SelectedItem = next; EventList.ScrollIntoView(next);
            // The position is shown as 1-based, out of the total in the list.
            if (findMode) SearchInfo.Text = L("ev.findpos", i + 1, list.Count);
        }
        // —— 搜索历史（持久化，最新在前，最多 10 条） ——
        private List<string> SearchHistory() => UiPrefs.GetString("ev_search_hist", "").Split(new[] { '\u001F' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        /// <summary>
        /// Trims the query and moves a duplicate to the front instead of adding it twice. The list
        /// is cut to MaxSearchHistory and joined with U+001F, the same separator SearchHistory
        /// splits on.
        /// </summary>
        private void RememberSearch()
        {
            string q = SearchBox.Text.Trim(); if (q.Length == 0) return;
            List<string> list = SearchHistory();
            list.RemoveAll(x => x == q); list.Insert(0, q);
            if (list.Count > MaxSearchHistory) list.RemoveRange(MaxSearchHistory, list.Count - MaxSearchHistory);
            UiPrefs.SetString("ev_search_hist", string.Join("\u001F", list));
        }
        /// <summary>
        /// Builds a new menu under the button on each click, with a disabled placeholder when the
        /// history is empty.
        /// </summary>
        private void SearchHistory_Click(object sender, RoutedEventArgs e)
        {
            ContextMenu menu = new ContextMenu { PlacementTarget = (UIElement)sender, Placement = PlacementMode.Bottom };
            List<string> list = SearchHistory();
            if (list.Count == 0) menu.Items.Add(new MenuItem { Header = L("stats.none"), IsEnabled = false });
            foreach (string q in list)
            {
                MenuItem mi = new MenuItem { Header = q };
                // Setting the text starts the debounced filter, and the caret goes to the end of
                // the query.
                mi.Click += (s2, e2) => { SearchBox.Text = q; SearchBox.Focus(); SearchBox.CaretIndex = q.Length; };
                menu.Items.Add(mi);
            }
            if (list.Count > 0)
            {
                menu.Items.Add(new Separator());
                MenuItem clear = new MenuItem { Header = L("ev.hist.clear") };
                clear.Click += (s2, e2) => UiPrefs.SetString("ev_search_hist", null);
                menu.Items.Add(clear);
            }
            menu.IsOpen = true;
        }

        /// <summary>
        /// Shorthand for Strings.L, formatting a localized text by key.
        /// </summary>
        private static string L(string key, params object[] args) => Strings.L(key, args);

        private readonly List<SeriesView> _views = new List<SeriesView>();
        private bool _autoY = true;
        private int _active = 1;
        private readonly ObservableCollection<SeriesItem> _items = new ObservableCollection<SeriesItem>();
        /// <summary>
        /// Bound to SeriesList in the constructor; _items holds the full set.
        /// </summary>
        private readonly ObservableCollection<SeriesItem> _itemsShown = new ObservableCollection<SeriesItem>();
        private readonly ObservableCollection<SeriesItem> _pickShown = new ObservableCollection<SeriesItem>();
        private readonly List<EventItem> _allEvents = new List<EventItem>();
        /// <summary>
        /// Bound to EventList and walked by FindStep; _allEvents holds the unfiltered events.
        /// </summary>
        private readonly ObservableCollection<EventItem> _events = new ObservableCollection<EventItem>();
        private readonly Dictionary<string, string[]> _notes = new Dictionary<string, string[]>();
        /// <summary>
        /// Maps a filter kind to the chosen values that PassChipFilters checks.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _evFilters = new Dictionary<string, HashSet<string>>();
        private int _nearN = 10;
        private readonly List<ScottPlot.Plottables.VerticalLine> _eventLines = new List<ScottPlot.Plottables.VerticalLine>();
        private readonly Stack<ViewState> _history = new Stack<ViewState>();
        private readonly Dictionary<string, string> _tableHeaders = new Dictionary<string, string>();
        private readonly Dictionary<string, int> _tableDecimals = new Dictionary<string, int>();
        /// <summary>
        /// Tag keys here ignore case.
        /// </summary>
        private readonly Dictionary<string, FenvoNo.ExcelIO.TagLimit> _limitExtra = new Dictionary<string, FenvoNo.ExcelIO.TagLimit>(StringComparer.OrdinalIgnoreCase);
        private readonly List<ScottPlot.IPlottable> _alarmLines = new List<ScottPlot.IPlottable>();
        private readonly List<Border> _alarmMarks = new List<Border>(), _alarmLabels = new List<Border>();
        private int _alDragK = -1;
        private double _alDragOrig = double.NaN;
        private readonly List<ScottPlot.IPlottable> _anaC1Marks = new List<ScottPlot.IPlottable>();
        private List<SeriesView> _anaYs = new List<SeriesView>();
        private double _anaLastA = double.NaN, _anaLastB = double.NaN;
        private double _lagBestDx = double.NaN;
        // 标注工具
        private readonly List<Annotation> _anns = new List<Annotation>();
        private readonly List<Tuple<Annotation, string, Point, Point, Rect>> _annHits = new List<Tuple<Annotation, string, Point, Point, Rect>>();
        private readonly Dictionary<string, EventSearch> _customCache = new Dictionary<string, EventSearch>();
        private readonly Dictionary<string, int> _customCount = new Dictionary<string, int>();
        private string _customCountKey = "";
        private readonly ObservableCollection<DiagramDoc> _diagrams = new ObservableCollection<DiagramDoc>();
        private double _dataStep = 1 / 1440.0;
        private string _calTarget = "start";
        private DateTime _calMonth = DateTime.Today;
        private DateTime _periodClosedAt = DateTime.MinValue;
        private readonly HashSet<string> _paletteUsed = new HashSet<string>();
        private string _timeFmt = "HH:mm:ss", _shortFmt = "HH:mm:ss";
        private readonly Dictionary<SeriesView, Border> _numBadges = new Dictionary<SeriesView, Border>();
        private readonly Dictionary<SeriesView, Border> _tagBadges = new Dictionary<SeriesView, Border>();
        private readonly Dictionary<SeriesView, Border> _axisBadges = new Dictionary<SeriesView, Border>();
        private readonly TimeTickGenerator _timeTicks = new TimeTickGenerator();
        /// <summary>
        /// Runs as a field initializer, before the constructor body.
        /// </summary>
        private Point _legendOff = LoadLegendOff();
        public string WorkbookFile { get; set; } = "";
        public string WorkbookFolder { get; set; } = "";
        private int _followCenter = -1;
        private double _evHoverX = double.NaN;
        private int _evHoverIdx = int.MinValue;
        private bool _gridBefore = true;
        public ObservableCollection<string> FlagChoices { get; } = new ObservableCollection<string>();
        private DateTime _popupClosedAt = DateTime.MinValue;
        private DateTime _helpClosedAt = DateTime.MinValue;

        public TrendWindow(DetectionResult result)
        {
            InitializeComponent();
            NumberToggle.IsChecked = UiPrefs.GetBool("numbers", true);
            int m;
            // A stored mode from 0 to 2 is used when it parses and is in range. Otherwise the
            // older boolean ev_follow decides: true gives 0, and false gives 2, so a stored "5"
            // falls back to it.
            _followMode = int.TryParse(UiPrefs.GetString("ev_follow_mode", ""), out m) && m >= 0 && m <= 2 ? m : UiPrefs.GetBool("ev_follow", true) ? 0 : 2;
            (_followMode == 0 ? FollowMouseRadio : _followMode == 1 ? FollowClickRadio : FollowNoneRadio).IsChecked = true;
            EventLinesAllToggle.IsChecked = UiPrefs.GetBool("ev_lines_all", false);
            AutoFolderToggle.IsChecked = UiPrefs.GetBool("ev_autofolder", true);
            FindModeToggle.IsChecked = UiPrefs.GetBool("ev_findmode", false);
            FuzzyToggle.IsChecked = UiPrefs.GetBool("ev_fuzzy", true);
            // SelectionChanged bubbles up from child selectors, so only changes from SideTabs
            // itself to the events tab count. UpdateProximity is queued at Loaded priority, which
            // lets pending data binding and rendering run first.
            SideTabs.SelectionChanged += (s2, e2) =>
            {
                if (!ReferenceEquals(e2.OriginalSource, SideTabs) || SideTabs.SelectedIndex != 2) return;
                _followCenter = -1;
                Dispatcher.BeginInvoke(new Action(() => { if (_events.Count > 0) UpdateProximity(); }), System.Windows.Threading.DispatcherPriority.Loaded);
            };
            // With no events at all, the event view is still applied once when the window loads.
            Loaded += (s3, e3) => { if (_allEvents.Count == 0) ApplyEventView(); };
            // Theme and texts go into the resources before the ribbon reads them.
            UiTheme.Apply(Resources);
            Strings.Apply(Resources);
            InitRibbon();   // after the texts: the quick-access bar takes its labels and tooltips from the ribbon buttons
            ((ListColumns)Resources["Cols"]).Load();
            // Tick labels follow the language chosen by Strings.
            _timeTicks.English = Strings.English;
            _res = result;
            Title = "FenvoNo — " + result.Source;
            // The lists are bound to the filtered collections, not to the full ones.
            SeriesList.ItemsSource = _itemsShown;
            TagPickList.ItemsSource = _pickShown;
            EventList.ItemsSource = _events;
            LoadLogo();
            BuildPlot();
            ApplySeriesFilter();
            BuildPalette();
            BuildThemeSlots();
            LoadPresets();
            LoadAnnotationsFromWorkbook();
            BuildEventCategories();
            BuildFlagChoices();
            // Playback stops when the window closes.
            Closed += (s2, e2) => StopPlay();
            // Without a time axis, the play, time-range and events groups are disabled.
            if (!_res.HasTime)
            {
                PlayGroup.IsEnabled = false;
                TimeRangePanel.IsEnabled = false;
                EventsGroup.IsEnabled = false;
            }
            ApplyFontSize(_fontSize);
            UpdateStatusLeft();
            UpdateDetectText();
            UpdateEventsCount();
            ResetView();
            CopyrightText.Text = "© " + DateTime.Now.Year;
            BuildCalendarWeekdays();
            InitLimits();
            LoadFollowSetting();
            UpdateDiagramButtons();
            LoadDiagramFromWorkbook();
            if (_res.HasTime)
            {
                // The notes callback is posted back to the dispatcher so _notes is changed on the
                // UI thread; incoming keys overwrite existing ones before ApplyNotes runs.
                EventSheet.LoadNotes(dict => Dispatcher.BeginInvoke(new Action(() =>
                {
                    foreach (KeyValuePair<string, string[]> kv in dict) _notes[kv.Key] = kv.Value;
                    ApplyNotes();
                })));
                LoadWorkbookEvents();
                // Starting the folder scan waits until the window has loaded.
                Loaded += (s0, e0) => StartFolderScan();
            }
        }
        /// <summary>
        /// Reads the logo embedded in the assembly and returns quietly if it is missing. OnLoad
        /// reads the whole stream before the using block disposes it, and Freeze makes the bitmap
        /// read-only; any failure is logged instead of thrown.
        /// </summary>
        private void LoadLogo()
        {
            try
            {
                using (Stream s = typeof(TrendWindow).Assembly.GetManifestResourceStream("FenvoNo.Assets.logo.png"))
                {
                    if (s == null) return;
                    BitmapImage bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = s;
                    bmp.EndInit();
                    bmp.Freeze();
                    LogoImage.Source = bmp;
                }
            }
            catch (Exception ex) { Log.Error("加载 logo", ex); }
        }
        /// <summary>
        /// Converts a hex colour string to a ScottPlot colour through Palette.
        /// </summary>
        private static ScottPlot.Color P(string hex) => Palette.ToPlot(hex);
        private ScottPlot.Plot Plt => PlotCtl.Plot;
        /// <summary>
        /// Falls back to 1 when the control reports a display scale that is not positive.
        /// </summary>
        private double Scale => PlotCtl.DisplayScale > 0 ? PlotCtl.DisplayScale : 1;
    }
}
