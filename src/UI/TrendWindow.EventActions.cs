/*
 * Draws event markers on the trend plot and turns mouse input on the plot into cursor drags,
 * panning or box zoom. It also imports, saves and writes back events and their notes, and drives
 * the event filter, event list and legend toggles. _allEvents holds every event, _events holds
 * those currently shown, and _notes keeps saved flag/note/action triples by event key between
 * saves. PreviewMouseDown picks the drag kind in _drag and records the press point and pan start
 * ranges, which PreviewMouseMove then reads. Most changes end by refreshing readouts and calling
 * PlotCtl.Refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ScottPlot;
using ScottPlot.Plottables;

namespace FenvoNo.UI
{
    public partial class TrendWindow : Window
    {
        // —— 事件旗标：光标条上的小三角 + 标签 ——

        /// <summary>在光标条上按 10 像素一格给可见事件摆三角旗标和文字标签（标签互不重叠）。</summary>
        private void LayoutEventFlags(PixelRect r, double s)
        {
            // Removes the triangles and labels left by the previous layout, which are recognised
            // by a Tag that is an EventItem or a List<EventItem>; children with other tags stay.
            // The loop runs backwards so RemoveAt does not shift indices still to be visited.
            for (int i = CursorBand.Children.Count - 1; i >= 0; i--)
            {
                var old = CursorBand.Children[i] as FrameworkElement;
                if (old != null && (old.Tag is EventItem || old.Tag is List<EventItem>))
                    CursorBand.Children.RemoveAt(i);
            }
            // Returning after the removal means hiding events also clears any flags already drawn.
            if (!EventsOnPlot) return;

            // The rectangle's edges are divided by s so they match the units used for Canvas
            // positions on the band.
            double left = r.Left / s, right = r.Right / s;
            // A SortedDictionary keeps the 10-unit slots in left-to-right order, so flags are
            // created in screen order.
            var buckets = new SortedDictionary<int, List<EventItem>>();
            foreach (EventItem ev in _events)
            {
                if (ev.X < ViewMin || ev.X > ViewMax) continue;
                // Example: an event at 127 units with left at 40 gives floor(87 / 10) = slot 8,
                // and its triangle is later centred at 40 + 8 * 10 + 5 = 125.
                int slot = (int)Math.Floor((Plt.GetPixel(new Coordinates(ev.X, 0)).X / s - left) / 10);
                List<EventItem> list;
                if (!buckets.TryGetValue(slot, out list)) buckets[slot] = list = new List<EventItem>();
                list.Add(ev);
            }
            // With no visible events the band is left empty and its Clip is not changed.
            if (buckets.Count == 0) return;

            // extra is how far the plot's top edge lies below the band, less one unit. Adding it
            // lets the triangles hang below the band's own height, and the enlarged Clip keeps
            // them visible; top is at least 15 so a label fits above the triangle.
            double extra = Math.Max(0, r.Top / s - 1);
            double top = Math.Max(15, CursorBand.ActualHeight - 7 + extra);
            CursorBand.Clip = new RectangleGeometry(new Rect(0, 0, CursorBand.ActualWidth, CursorBand.ActualHeight + extra));

            var flags = new List<Tuple<double, EventItem, List<EventItem>>>();
            foreach (KeyValuePair<int, List<EventItem>> kv in buckets)
            {
                // The event with the lowest MarkRank colours the slot's triangle and supplies its
                // label; the earliest X breaks ties.
                EventItem lead = kv.Value.OrderBy(x => MarkRank(x)).ThenBy(x => x.X).First();
                double cx = left + kv.Key * 10 + 5;
                flags.Add(Tuple.Create(cx, lead, kv.Value));
                var tri = new System.Windows.Shapes.Polygon
                {
                    Points = new PointCollection { new Point(0, 0), new Point(10, 0), new Point(5, 7) },
                    Fill = lead.Brush,
                    Tag = kv.Value,
                    ToolTip = FlagTip(kv.Value)
                };
                // The triangle is 10 wide and 7 tall, pointing down, so its tip lands 7 units
                // below top.
                if (kv.Value.Count > 1) { tri.Stroke = Brushes.White; tri.StrokeThickness = 0.8; }   // 一格里有多条：白边
                Canvas.SetLeft(tri, cx - 5);
                Canvas.SetTop(tri, top);
                // Inserting at index 0 draws the flag beneath the band's existing children.
                CursorBand.Children.Insert(0, tri);
            }

            var taken = new List<Tuple<double, double>>();
            // Labels are placed in priority order (lowest MarkRank, then left to right), so when
            // two would collide the higher-priority one keeps its place and the later one is
            // dropped.
            foreach (var f in flags.OrderBy(h => MarkRank(h.Item2)).ThenBy(h => h.Item1))
            {
                EventItem ev = f.Item2;
                // Tag is preferred as the label; an event with neither tag nor text gets a
                // triangle but no label.
                string label = ev.Tag.Length > 0 ? ev.Tag : ev.Text.Trim();
                if (label.Length == 0) continue;
                // Labels longer than 14 characters are cut to 13 plus an ellipsis. A slot holding
                // 3 events then gets " +2" appended.
                if (label.Length > 14) label = label.Substring(0, 13) + "…";
                if (f.Item3.Count > 1) label += " +" + (f.Item3.Count - 1);
                var tb = new TextBlock
                {
                    Text = label,
                    Foreground = ev.Brush,
                    FontSize = 10,
                    LineHeight = 13,
                    LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                    Tag = ev,
                    ToolTip = FlagTip(f.Item3)
                };
                // Measuring with unlimited space gives the label's natural width before it is
                // positioned.
                tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double w = tb.DesiredSize.Width;
                // The label starts 6 units right of the triangle centre, just past its right edge.
                // Near the right end it is pulled left so that it ends at right, and if that
                // pushes it past left it is skipped.
                double x0 = Math.Min(right - w, f.Item1 + 6);
                if (x0 < left) continue;
                double x1 = x0 + w;
                // Labels must keep a 6-unit gap. Example: with one label at 100–140 already
                // placed, a new one at 144–170 is rejected because 144 < 146.
                if (taken.Any(t => x0 < t.Item2 + 6 && x1 > t.Item1 - 6)) continue;   // 与已放的标签重叠
                taken.Add(Tuple.Create(x0, x1));
                Canvas.SetLeft(tb, x0);
                // The label sits 15 units above the triangle, clamped so it never goes above the
                // band's top.
                Canvas.SetTop(tb, Math.Max(0, top - 15));
                CursorBand.Children.Insert(0, tb);
            }
        }

        /// <summary>
        /// Builds the tooltip text: one line per event, sorted by time and capped at 15, followed
        /// by a "… +N" line for the remainder. TrimEnd drops the final line break.
        /// </summary>
        private static string FlagTip(List<EventItem> list)
        {
            var sb = new StringBuilder();
            foreach (EventItem ev in list.OrderBy(x => x.X).Take(15))
                sb.AppendLine(ev.TimeText + "  " + (ev.LevelText.Length > 0 ? ev.LevelText + "  " : "")
                    + ev.CategoryText + "  " + ev.Tag + "  " + ev.Text.Trim());
            if (list.Count > 15) sb.AppendLine("… +" + (list.Count - 15));
            return sb.ToString().TrimEnd();
        }

        /// <summary>横向 6 像素内离鼠标最近的可见事件。</summary>
        private EventItem NearestEvent(Pixel px)
        {
            if (!EventsOnPlot) return null;
            EventItem best = null;
            // The threshold is strict and scaled, so only events less than 6 scaled pixels away
            // qualify; on equal distance the earlier event in _events wins.
            double bestD = 6 * Scale;
            foreach (EventItem ev in _events)
            {
                if (ev.X < ViewMin || ev.X > ViewMax) continue;
                double d = Math.Abs(Plt.GetPixel(new Coordinates(ev.X, 0)).X - px.X);
                if (d < bestD) { bestD = d; best = ev; }
            }
            return best;
        }

        private void HighlightEvent(EventItem ev)
        {
            // Exactly one item ends up highlighted; passing null clears the highlight on all of
            // them.
            foreach (EventItem item in _events) item.Highlight = ReferenceEquals(item, ev);
            SetEventFocus(ev);
            if (ev != null && SideTabs.SelectedIndex == 2) EventList.ScrollIntoView(ev);   // 事件页打开时滚到它
        }

        private void BuildFlagChoices()
        {
            // Rebuilds the display labels in the same order as EventItem.Flags.
            FlagChoices.Clear();
            foreach (var f in EventItem.Flags) FlagChoices.Add(EventItem.FlagLabel(f));
        }

        // —— 事件：导入 / 保存 / 写回 ——

        private void EventsImport_Click(object sender, RoutedEventArgs e)
        {
            EventSourceDialog dlg = new EventSourceDialog(Resources) { Owner = this };   // 复用设置窗的配色
            // A cancelled dialog or an empty result leaves the current events untouched;
            // dlg.Append tells SetEvents whether to add to them or replace them.
            if (dlg.ShowDialog() != true || dlg.Result == null || dlg.Result.Count == 0) return;
            SetEvents(dlg.Result, dlg.Append);
        }

        /// <summary>保存批注：可单独保存，也可带事件表一起写。</summary>
        private void EventsSaveNotes_Click(object sender, RoutedEventArgs e)
        {
            // ChoiceDialog.Ask returns the index of the chosen button: 0 saves notes alone, 1
            // writes the whole event table, and any other value cancels.
            int flagged = _allEvents.Count(ev => ev.HasFlag);
            int pick = ChoiceDialog.Ask(this, L("ev.savenotes"),
                L("ev.save.ask", flagged, _allEvents.Count, "WB_事件标注"),
                L("ev.save.sep"), L("ev.save.with"), L("cancel"));
            if (pick == 1) { EventsWrite_Click(sender, e); return; }     // 带事件表一起写
            if (pick != 0) return;
            foreach (EventItem ev in _allEvents)                        // 先去掉表里被清空的旧批注
                if (!ev.HasFlag) _notes.Remove(ev.Key);
            List<EventItem> withFlags = _allEvents.Where(ev => ev.HasFlag).ToList();
            // Keys of the current flagged events, so the merge below does not add them a second
            // time.
            var keyed = new HashSet<string>(withFlags.Select(ev => ev.Key));
            foreach (EventItem ev in withFlags) _notes[ev.Key] = new[] { ev.Flag, ev.Note, ev.Action };
            // 合并以前保存过、当前事件表里没有的非空批注（key = 毫秒|位号）
            foreach (KeyValuePair<string, string[]> kv in _notes)
            {
                if (keyed.Contains(kv.Key)) continue;
                string[] v = kv.Value;
                // Entries whose flag, note and action are all empty are skipped; entries with only
                // two elements are treated as having no action.
                if (v[0].Length == 0 && v[1].Length == 0 && (v.Length < 3 || v[2].Length == 0)) continue;
                // Keys have the form "milliseconds|tag". The number before the first bar is
                // divided by 8.64e7 to get days, so 43200000 becomes X = 0.5. Keys without a bar
                // or with a non-numeric prefix are not saved.
                int bar = kv.Key.IndexOf('|');
                double ms;
                if (bar >= 0 && double.TryParse(kv.Key.Substring(0, bar), NumberStyles.Float, CultureInfo.InvariantCulture, out ms))
                    withFlags.Add(new EventItem
                    {
                        X = ms / 8.64e7,
                        Tag = kv.Key.Substring(bar + 1),
                        Flag = v[0],
                        Note = v[1],
                        Action = v.Length > 2 ? v[2] : ""
                    });
            }
            // SaveNotes reports a count, and a negative value means failure. The callback is
            // posted through the Dispatcher so the status text is set on the UI thread.
            FenvoNo.ExcelIO.EventSheet.SaveNotes(withFlags, n => Dispatcher.BeginInvoke(new Action(() =>
                StatusHover.Text = n >= 0 ? L("st.notes", n, "WB_事件标注") : L("st.notes.fail"))));
        }

        /// <summary>把全部事件（含批注）写回事件表。</summary>
        private void EventsWrite_Click(object sender, RoutedEventArgs e)
        {
            // The snapshot is what gets written, and the flagged count in the status message is
            // taken from that same list. A null name leaves the status unchanged.
            List<EventItem> copy = _allEvents.ToList();
            FenvoNo.ExcelIO.EventSheet.Write(copy, name => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (name != null)
                    StatusHover.Text = L("st.events.written", name) + L("ev.written.notes", copy.Count(ev => ev.HasFlag));
            })));
        }

        // —— 事件：显隐 / 筛选 / 列表 ——

        private void EventsToggle_Click(object sender, RoutedEventArgs e)
        {
            RebuildEventLines();
        }
        private void EventFilter_Click(object sender, RoutedEventArgs e) => ApplyEventView();
        private void EventFilterClear_Click(object sender, RoutedEventArgs e)
        {
            // Resets all filters, the search text and the range selector to its first entry. The
            // pending search timer is stopped so a delayed search cannot reapply the old text.
            _evFilters.Clear();
            SearchBox.Text = "";
            EvRange.SelectedIndex = 0;
            _searchTimer?.Stop();
            ApplyEventView();
        }

        private void NearSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider value is truncated to an integer. NearText is checked for null because
            // ValueChanged can fire while the window's XAML is still loading.
            _nearN = (int)e.NewValue;
            if (NearText != null) NearText.Text = _nearN.ToString();
            // Proximity is only recomputed when some events are shown.
            if (_events.Count > 0) UpdateProximity();
        }

        // —— 事件：手工添加 / 批注 ——

        private void EventsClear_Click(object sender, RoutedEventArgs e)
        {
            if (_allEvents.Count == 0) return;
            // TrimEnd strips the ellipsis from the menu text so it can serve as the dialog title;
            // only the first button clears the list.
            int pick = ChoiceDialog.Ask(this, L("ev.clear").TrimEnd('…'),
                L("ev.clear.ask", _allEvents.Count), L("ok"), L("cancel"));
            if (pick != 0) return;
            _allEvents.Clear();
            _evFilters.Clear();
            ApplyEventView();
        }

        private void EventAdd_Click(object sender, RoutedEventArgs e) => AddEventAtC1();

        private void EventText_KeyDown(object sender, KeyEventArgs e)
        {
            // Marking Return as handled stops the key from being processed any further after the
            // event is added.
            if (e.Key == Key.Return) { AddEventAtC1(); e.Handled = true; }
        }

        /// <summary>在游标1位置新增一条事件（事件区下拉框选类型）。</summary>
        private void AddEventAtC1()
        {
            string text = EventTextBox.Text.Trim();
            if (text.Length == 0) return;
            // A SelectedIndex of -1 becomes 0, and larger values are clamped to the last category.
            int ci = Math.Max(0, EventCategory.SelectedIndex);
            var ev = new EventItem
            {
                X = _c1.X,
                Text = text,
                Category = EventItem.Categories[Math.Min(ci, EventItem.Categories.Length - 1)],
                Tag = _selected != null ? _selected.Data.Tag : "",
                Source = "manual"
            };
            _allEvents.Add(ev);
            // Keeps _allEvents ordered by time after the new event is appended.
            _allEvents.Sort((a, b) => a.X.CompareTo(b.X));
            EventTextBox.Text = "";
            ApplyEventView();
            // The flag stops EventList_SelectionChanged from moving the view and cursor 1 when the
            // new event is selected.
            _suppressEventSelect = true;
            EventList.SelectedItem = ev;
            _suppressEventSelect = false;
        }

        // —— 事件批注（个人关注事件）——

        private void EventNote_Click(object sender, RoutedEventArgs e)
        {
            var fe = (FrameworkElement)sender;
            EventItem ev = fe.DataContext as EventItem;
            if (ev == null) return;
            NoteFlagCombo.ItemsSource = FlagChoices;
            // Clearing DataContext first forces the popup to rebind even when the same event is
            // opened twice.
            NotePopup.DataContext = null;              // 每次重新绑定
            NotePopup.DataContext = ev;
            NotePopup.PlacementTarget = fe;
            NotePopup.IsOpen = true;
            // Focus is deferred at Input priority so it happens after the popup has opened and can
            // receive the keyboard.
            Dispatcher.BeginInvoke(new Action(() => { NoteBox.Focus(); NoteBox.SelectAll(); }), DispatcherPriority.Input);
            e.Handled = true;                          // 不要选中该行
        }

        private void NoteOk_Click(object sender, RoutedEventArgs e) => NotePopup.IsOpen = false;

        private void ActionBox_KeyDown(object sender, KeyEventArgs e)
        {                                              // 措施框里 Enter 是换行，关闭靠 Esc / Ctrl+Enter
            if (e.Key == Key.Escape || (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Control) != 0))
            { NotePopup.IsOpen = false; e.Handled = true; }
        }

        private void NoteBox_KeyDown(object sender, KeyEventArgs e)
        {
            // In the single-line note box, Return and Escape both close the popup.
            if (e.Key == Key.Return || e.Key == Key.Escape)
            { NotePopup.IsOpen = false; e.Handled = true; }
        }

        private void EventList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressEventSelect) return;
            EventItem ev = EventList.SelectedItem as EventItem;
            if (ev == null) return;
            if (_tableMode)                            // 表格视图下先切回曲线视图
            {
                LineViewRadio.IsChecked = true;
                ViewMode_Click(null, null);
            }
            double target = ev.X;
            // target stays at the event's time when LowerBound returns an index past the end of
            // the series.
            if (AlignAfterToggle.IsChecked == true && _selected != null && _selected.Data.X.Length != 0)
            {                                          // 跳到所选曲线在此之后最近的数据点
                double[] xs = _selected.Data.X;
                int i = LowerBound(xs, ev.X);
                if (i < xs.Length) target = xs[i];
            }
            double span = ViewMax - ViewMin;
            // The view is only recentred when the target falls outside its middle 80%. Example: in
            // a view of 0–100, a target at 95 is past 90, so the view becomes 45–145 with the same
            // span. PushHistory runs first so the previous view can be restored.
            if (target < ViewMin + span * 0.1 || target > ViewMax - span * 0.1)   // 靠边或在视图外才重新居中
            {
                PushHistory(null);
                SetX(target - span / 2, target + span / 2);
            }
            // Cursor 1 always moves to the target and becomes the active cursor, whether or not
            // the view moved.
            _c1.X = target;
            SetActive(1);
            UpdateReadouts();
            PlotCtl.Refresh();
        }

        // —— 图例：双击只看它 / 单击关显示 / 栏里开关 ——

        private void LegendRow_Click(object sender, MouseButtonEventArgs e)
        {
            var fe = sender as FrameworkElement;
            var row = fe?.DataContext as LegendRow;
            var v = row?.Key as SeriesView;
            if (v == null) return;
            if (e.ClickCount == 2)
            {
                bool othersShown = _views.Any(w => InLegend(w) && w != v && !w.LegendHidden);   // 还有别的在显示 → 只显示它；否则全部恢复
                foreach (SeriesView w in _views) w.LegendHidden = othersShown && w != v;
            }
            else v.LegendHidden = !v.LegendHidden;
            AfterLegendChange();
            e.Handled = true;
        }

        /// <summary>
        /// A series counts as in the legend when it is visible and either has no Item or its Item
        /// is included.
        /// </summary>
        private static bool InLegend(SeriesView v) => v.Visible && (v.Item == null || v.Item.Included);

        private void LegendShowHide_Click(object sender, MouseButtonEventArgs e)
        {
            bool anyHidden = _views.Any(w => InLegend(w) && w.LegendHidden);   // 混合态按「有隐」处理：点一下全补齐，再点全关
            foreach (SeriesView v in _views) if (InLegend(v)) v.LegendHidden = !anyHidden;
            AfterLegendChange();
            e.Handled = true;
        }

        private void LegendCollapse_Click(object sender, MouseButtonEventArgs e)
        {
            // Only the legend's layout is rebuilt here; no series' visibility changes.
            _legendCollapsed = !_legendCollapsed;
            UpdateTagsAndLegend();
            e.Handled = true;
        }

        private void AfterLegendChange()
        {
            // Visibility is applied before axes and readouts are recomputed, because those depend
            // on which series are shown.
            foreach (SeriesView v in _views) ApplyVisibility(v);
            UpdateGridAxis();
            if (_autoY) AutoScaleY();   // 图例增删后重算纵轴范围
            UpdateReadouts();
            UpdateTagsAndLegend();
            RefreshAltView();   // 表格视图列开关随图例栏同步
            PlotCtl.Refresh();
        }

        // —— 光标拖动命中 ——

        private bool NearCursor(VerticalLine line, Pixel px)
        {
            // A hit only counts within the vertical extent of the data area and within 6 scaled
            // pixels of the line horizontally, inclusive.
            PixelRect dr = Plt.LastRender.DataRect;
            if (px.Y < dr.Top || px.Y > dr.Bottom) return false;
            float x = Plt.GetPixel(new Coordinates(line.X, 0)).X;
            return Math.Abs(x - px.X) <= 6 * Scale;
        }

        // —— 鼠标：左键光标/盒缩放、中键平移、右键放置游标2、双击重置 ——

        private void PlotHost_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Background, annotation and alarm-line handlers claim the press first; only presses
            // none of them takes reach the plot logic below.
            if (BgDown(e)) return;
            if (_tipPinned && HoverTip.IsMouseOver) return;   // 锁定时点在提示里 → 交给它滚动
            if (AnnDown(e)) return;                           // 批注
            if (AlarmDragDown(e)) return;                     // 拖动报警线

            // 点在图例上：不交给图表
            if (LegendBox.IsMouseOver) return;

            Pixel px = PlotCtl.GetPlotPixelPosition(e);

            // A left double-click resets the view before any drag can start.
            if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2)
            {
                ResetView();
                e.Handled = true;
                return;
            }
            PlotHost.Focus();   // 点图表区域即获得焦点，快捷键随之可用（不必先点击别处）

            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            bool panMode = PanModeRadio.IsChecked == true;

            // Right presses are always marked handled, but cursor 2 is only placed when the press
            // is inside the data area.
            if (e.ChangedButton == MouseButton.Right)
            {
                RenderDetails rd = Plt.LastRender;                       // 不在绘图区内不许摆游标
                if (rd.DataRect.Contains(px))
                    PlaceCursor(2, Plt.GetCoordinates(px, null, null).X);
                e.Handled = true;
                return;
            }

            // The crosshair and hover state are cleared before any drag begins.
            HideCrosshair();
            SetHover(false, double.NaN);

            if (e.ChangedButton == MouseButton.Middle)
                BeginPan(px);
            else if (e.ChangedButton == MouseButton.Left)
            {
                if (NearCursor(_c1, px))
                {
                    _drag = DragKind.Cursor1;
                    SetActive(1);
                    PlotCtl.Cursor = Cursors.SizeWE;
                }
                else if (NearCursor(_c2, px))
                {
                    _drag = DragKind.Cursor2;
                    SetActive(2);
                    PlotCtl.Cursor = Cursors.SizeWE;
                }
                else if (shift ^ panMode)        // 平移模式或按住 Shift → 拖动平移
                    BeginPan(px);
                else        // 默认：左键拖画盒缩放
                    BeginBox(px, e.GetPosition(Overlay));
            }
            else return;

            // Stores the press button and point. _moved becomes true in PreviewMouseMove once the
            // pointer leaves a 3-pixel square around _downPx.
            _downButton = e.ChangedButton;
            _downPx = px;
            _moved = false;
            PlotHost.CaptureMouse();
            e.Handled = true;
        }

        private void BeginPan(Pixel px)
        {
            _drag = DragKind.Pan;
            _panX0 = ViewMin;
            _panX1 = ViewMax;
            float x0 = Plt.GetPixel(new Coordinates(_panX0, 0)).X;
            float x1 = Plt.GetPixel(new Coordinates(_panX1, 0)).X;
            // Example: a view of 0–100 spanning 500 pixels gives 0.2 units per pixel. When the
            // span is 1 pixel or less, the factor is 0 and horizontal dragging does nothing.
            _unitsPerPx = Math.Abs(x1 - x0) > 1 ? (_panX1 - _panX0) / (x1 - x0) : 0;

            _panY.Clear();
            _panYOn = false;
            foreach (ScottPlot.IYAxis ax in VisibleAxes())
            {
                float yLo = Plt.GetPixel(new Coordinates(_panX0, ax.Min), Plt.Axes.Bottom, ax).Y;
                float yHi = Plt.GetPixel(new Coordinates(_panX0, ax.Max), Plt.Axes.Bottom, ax).Y;
                // Pixel Y grows downwards, so yLo is greater than yHi and the factor comes out
                // positive.
                double unitsPerPx = Math.Abs(yLo - yHi) > 1 ? (ax.Max - ax.Min) / (yLo - yHi) : 0;
                // Each record holds the axis, its starting Min and Max, and its units per pixel,
                // so every move is computed from the start of the pan rather than added to the
                // last move.
                _panY.Add(Tuple.Create(ax, ax.Min, ax.Max, unitsPerPx));
            }
            // _pendingState holds the view as it was before the pan began.
            _pendingState = Capture();
            PlotCtl.Cursor = Cursors.SizeAll;
        }

        private void BeginBox(Pixel px, Point dip)
        {
            _drag = DragKind.Box;
            // The box's origin is kept in Overlay coordinates in device-independent units,
            // separate from the plot pixel used for hit tests.
            _downDip = dip;
            Canvas.SetLeft(BoxRect, dip.X);
            Canvas.SetTop(BoxRect, dip.Y);
            BoxRect.Width = 0;
            BoxRect.Height = 0;
            BoxRect.Visibility = Visibility.Visible;
        }

        private void PlotHost_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (BgMove(e)) return;
            if (AnnMove(e)) return;                   // 批注按钮拖动
            if (AlarmDragMove(e)) return;             // 拖报警线状态中

            Pixel px = PlotCtl.GetPlotPixelPosition(e);
            // Once set, _moved stays true for the rest of the press, even if the pointer comes
            // back.
            if (Math.Abs(px.X - _downPx.X) > 3 || Math.Abs(px.Y - _downPx.Y) > 3) _moved = true;

            switch (_drag)
            {
                case DragKind.Cursor1:
                case DragKind.Cursor2:
                    {
                        double x = Plt.GetCoordinates(px).X;
                        // The cursor is clamped to the overlap of the visible range and the data
                        // range from _xMin to _xMax, then snapped.
                        x = Math.Max(Math.Max(ViewMin, _xMin), Math.Min(Math.Min(ViewMax, _xMax), x));
                        (_drag == DragKind.Cursor1 ? _c1 : _c2).X = Snap(x);
                        UpdateReadouts();          // 拖动只改读数/游标，不触发 ApplyVisibility
                        PlotCtl.Refresh();
                        break;
                    }

                case DragKind.Pan:
                    {
                        // dx is measured from the press point, not from the last move. Example:
                        // dragging 50 pixels right at 0.2 units per pixel moves the view 10 units
                        // left, so the content follows the pointer.
                        double dx = (px.X - _downPx.X) * _unitsPerPx;
                        double dy = px.Y - _downPx.Y;
                        // Vertical panning switches on once and stays on for the rest of the drag.
                        // Auto Y is turned off so it does not undo the manual axis ranges.
                        if (!_panYOn && Math.Abs(dy) > 3)         // 纵向分段触发：先只平移横轴，
                        {                                          // 真的往上/下拖时才转为平移数值轴
                            _panYOn = true;
                            _autoY = false;
                            AutoYToggle.IsChecked = false;
                        }
                        if (_panYOn)
                        {
                            foreach (var rec in _panY)
                            {
                                double shift = dy * rec.Item4;          // 视觉拖拽方向：内容跟手指走
                                rec.Item1.Min = rec.Item2 + shift;
                                rec.Item1.Max = rec.Item3 + shift;
                            }
                        }
                        SetX(_panX0 - dx, _panX1 - dx);
                        break;
                    }

                case DragKind.Box:
                    UpdateBox(px, e.GetPosition(Overlay));
                    break;

                default:
                    {
                        // With no drag active, a move only updates the status text, pointer shape,
                        // crosshair and hover highlights.
                        Coordinates c = Plt.GetCoordinates(px);
                        StatusHover.Text = L("st.mouse") + " " + FormatX(c.X);
                        bool nearC = NearCursor(_c1, px) || NearCursor(_c2, px);
                        PlotCtl.Cursor = nearC ? Cursors.SizeWE
                            : (PanModeRadio.IsChecked == true ? Cursors.Hand : Cursors.Cross);

                        UpdateCrosshair(px, e.GetPosition(Overlay));
                        RenderDetails rd = Plt.LastRender;
                        // Hover time and event hover are cleared whenever the pointer is outside
                        // the data area.
                        if (rd.DataRect.Contains(px)) { SetHover(true, c.X); SetEventHover(c.X); }
                        else { SetHover(false, double.NaN); SetEventHover(double.NaN); }
                        SetHoverCurve(HitCurve(px));              // 悬停命中曲线（不限绘图区内）
                        AlarmHoverCursor(e, px);
                        break;
                    }
            }
        }
    }
}
