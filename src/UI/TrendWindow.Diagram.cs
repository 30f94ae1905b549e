/*
 * Places series tags as pins on a flow-diagram image, draws event markers on the plotted curves
 * and exports presets as Excel line charts. A dropped series becomes a pin stored as a fraction of
 * the image size. Each pin is mirrored by a Border in one of two canvas layers, the pane layer and
 * the background layer. UpdateDiagram syncs those layers and lays them out using the shared pan
 * and zoom fields. Event marks are rebuilt only when a composite cache key changes. Excel builds
 * run one at a time under _xcBusy, and a multi-preset build advances from each build's completion
 * callback.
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
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using ScottPlot;
using FenvoNo;
using FenvoNo.ExcelIO;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using Point = System.Windows.Point;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Orientation = System.Windows.Controls.Orientation;

namespace FenvoNo.UI
{
    // Flow-diagram tag placement, event markers on the curves and Excel chart export.
    public partial class TrendWindow
    {
        /// <summary>
        /// Returns true when d itself or one of its ancestors is a TextBox or CheckBox.
        /// </summary>
        private static bool IsInsideInput(DependencyObject d)
        {
            // The walk stops after 30 ancestors. An input further up than that is not
            // found, and the method returns false.
            for (int i = 0; d != null && i < 30; i++)
            {
                if (d is TextBox || d is CheckBox) return true;
                // VisualTreeHelper.GetParent accepts only Visual or Visual3D, so other elements
                // such as content elements climb through their logical parent instead.
                d = d is Visual || d is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }
            return false;
        }

        private void Diagram_DragOver(object sender, DragEventArgs e)
        {
            // Copy is offered only when a diagram image is loaded and the drag carries a
            // SeriesItem. Handled stops the default drop effect from replacing this choice.
            e.Effects = (_diagramBmp != null && e.Data.GetDataPresent(typeof(SeriesItem)))
                        ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void Diagram_Drop(object sender, DragEventArgs e)
        {
            if (_diagramBmp == null) return;
            if (!(e.Data.GetData(typeof(SeriesItem)) is SeriesItem it)) return;
            Point p = e.GetPosition(DiagramHost);
            // Reverses the LayoutPinBoxes mapping. For example, p.X=250, _dgX=50, _dgScale=2 and
            // PixelWidth=400 give (250-50)/2/400 = 0.25.
            double fx = Clamp01((p.X - _dgX) / _dgScale / _diagramBmp.PixelWidth);
            double fy = Clamp01((p.Y - _dgY) / _dgScale / _diagramBmp.PixelHeight);
            // Pins are unique per tag, so dropping an already pinned series moves its existing pin
            // instead of adding a second one.
            DiagramPin pin = _diagram.Pins.FirstOrDefault(q => q.Tag == it.Tag);
            if (pin == null) { pin = new DiagramPin { Tag = it.Tag }; _diagram.Pins.Add(pin); }
            pin.X = fx; pin.Y = fy;
            // Redraws first, then persists, then notifies; the unpin menu item follows the same
            // order.
            UpdateDiagram();
            SaveDiagramLayout();
            AfterPinsChanged();
            e.Handled = true;
        }

        private void SaveDiagramLayout()
        {
            if (_diagram == null) return;
            // Options are copied into the diagram before saving, so display settings are stored
            // together with the pins.
            _diagram.Options = _dgOpt;
            // Diagrams that are neither embedded nor backed by a local file keep their changes
            // only in memory.
            if (_diagram.Embedded || !string.IsNullOrEmpty(_diagram.LocalFile))
                DiagramStore.SavePins(_diagram);
        }

        private SeriesView ViewOfTag(string tag)
        {
            // Uses exact, case-sensitive tag equality and returns null when no view carries the
            // tag.
            return _views.FirstOrDefault(v => v.Data.Tag == tag);
        }

        // "Show suffix" off → cut a short trailing dotted suffix (up to 4 letters or digits, at least one letter).
        private string DisplayTag(string tag)
        {
            if (_dgOpt.ShowSuffix || string.IsNullOrEmpty(tag)) return tag;
            int i = tag.LastIndexOf('.');
            // Tags whose only dot is the first character, or that end with a dot, are left whole.
            // Examples: "FT101.PV" becomes "FT101", while "FT101.12" (no letter) and "AB.VALUE1"
            // (6 characters) are unchanged.
            if (i <= 0 || i >= tag.Length - 1) return tag;
            string s = tag.Substring(i + 1);
            if (s.Length > 4 || !s.All(char.IsLetterOrDigit) || !s.Any(char.IsLetter)) return tag;
            return tag.Substring(0, i);
        }

        // ===== Pins: draggable annotation boxes floating over the diagram ===========================
        // All positioned at pixel = fractional position × image pixel size × zoom + pan. When the user pans/zooms/
        // restores, just re-LayoutPinBoxes — the fractional positions never change, so pins stick to the image.
        private void UpdateDiagram()
        {
            if (DiagramPane == null) return;
            // The background layer shows boxes only when the diagram is in background mode, the
            // BgBoxes canvas is visible and BgShowBoxes is set.
            bool bgMode = _diagram != null && _dgOpt.Mode == DgBackground
                          && BgBoxes.Visibility == Visibility.Visible && _dgOpt.BgShowBoxes;
            bool paneMode = _diagram != null && DiagramPane.Visibility == Visibility.Visible;
            // Both layers are built as interactive. Layout runs after the sync because newly
            // created boxes have no canvas position until LayoutPinBoxes or LayoutBgDiagram places
            // them.
            SyncBoxes(_pinBoxes, DiagramBoxes, paneMode, true);
            SyncBoxes(_bgBoxes, BgBoxes, bgMode, true);
            LayoutPinBoxes();
            LayoutBgDiagram();
        }

        // Sync a pin-box layer (pane or background) with the pin list. The chart cursor's x is the value base;
        // NaN while there is no cursor.
        private void SyncBoxes(Dictionary<DiagramPin, Border> boxes, Canvas host, bool on, bool interactive)
        {
            // Switching a layer off clears every child of its host canvas along with the
            // dictionary, so each host must hold only pin boxes.
            if (!on || _diagram == null || _diagramBmp == null)
            { if (boxes.Count > 0) { host.Children.Clear(); boxes.Clear(); } return; }
            // Drops boxes whose pin has been removed from the list. ToList snapshots the keys
            // first, because removing from a dictionary while enumerating it throws.
            foreach (DiagramPin p in boxes.Keys.Where(k => !_diagram.Pins.Contains(k)).ToList())
            { host.Children.Remove(boxes[p]); boxes.Remove(p); }
            double x = _c1 != null ? _c1.X : double.NaN;
            // Edit mode follows the toggle that belongs to the layer: BgAdjustToggle for BgBoxes,
            // DiagramEditToggle for the pane.
            bool edit = interactive && (host == BgBoxes
                ? BgAdjustToggle.IsChecked == true : DiagramEditToggle.IsChecked == true);
            foreach (DiagramPin p in _diagram.Pins)
            {
                // Existing Borders are reused and only refilled, so a box that is being dragged
                // keeps its identity and its mouse capture.
                if (!boxes.TryGetValue(p, out Border b))
                {
                    b = MakePinBox(p, interactive);
                    boxes[p] = b;
                    host.Children.Add(b);
                }
                FillPinBox(b, p, ViewOfTag(p.Tag), x, edit, interactive);
            }
        }

        private Border MakePinBox(DiagramPin pin, bool interactive)
        {
            // si indexes the TagFont and ValueFont size tables. Sizes are set only here, since
            // FillPinBox never touches them, so a changed FontSize option applies only to boxes
            // created afterwards.
            int si = _dgOpt.FontSize;
            // Built once and only updated afterwards — never rebuilt while dragging, so nothing loses mouse capture.
            var p = new PinParts { Pin = pin };
            p.No = new TextBlock { FontSize = TagFont[si], FontWeight = FontWeights.Bold, Foreground = DarkText,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // The number badge is TagFont+7 high with a corner radius of half that height, which
            // rounds its ends fully.
            p.NoBg = new Border { MinWidth = TagFont[si] + 7, Height = TagFont[si] + 7, CornerRadius = new CornerRadius((TagFont[si] + 7) / 2),
                Padding = new Thickness(3, 0, 3, 0), Child = p.No, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };
            p.Tag = new TextBlock { FontSize = TagFont[si], FontFamily = new FontFamily("Consolas, Microsoft YaHei UI"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
            p.Value = new TextBlock { FontSize = ValueFont[si], FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Consolas"), VerticalAlignment = VerticalAlignment.Center };
            p.Unit = new TextBlock { FontSize = TagFont[si], Margin = new Thickness(3, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            p.Desc = new TextBlock { FontSize = TagFont[si], MaxWidth = 240, TextTrimming = TextTrimming.CharacterEllipsis };
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(p.NoBg); row.Children.Add(p.Tag); row.Children.Add(p.Value); row.Children.Add(p.Unit);
            var sp = new StackPanel(); sp.Children.Add(row); sp.Children.Add(p.Desc);
            // box.Tag carries the PinParts, so FillPinBox and the mouse handler can reach the text
            // parts and the pin without searching.
            var box = new Border { CornerRadius = new CornerRadius(5), Padding = new Thickness(5, 2, 6, 2), Child = sp, Tag = p };
            if (interactive)
            {
                var menu = new ContextMenu();
                var unpin = new MenuItem { Header = L("dg.unpin") };
                // The lambda captures this pin. Removing it from the list is enough, because the
                // next SyncBoxes call drops the orphaned Border.
                unpin.Click += (s, e) => { _diagram?.Pins.Remove(pin); UpdateDiagram(); SaveDiagramLayout(); AfterPinsChanged(); };
                menu.Items.Add(unpin);
                box.ContextMenu = menu;
                box.MouseLeftButtonDown += PinBox_MouseLeftButtonDown;
            }
            return box;
        }

        private void FillPinBox(Border box, DiagramPin pin, SeriesView v, double x, bool edit, bool interactive)
        {
            var p = (PinParts)box.Tag;
            int bg = _dgOpt.Background;   // 0 = transparent, 1 = dark, 2 = white
            // The border and badge use the series colour, or the muted theme brush when no view
            // exists. tagColor falls back to white if the brush is not a SolidColorBrush.
            var tag = v?.Item.ColorBrush ?? UiTheme.B("Ui.Muted");
            Color tagColor = (tag as SolidColorBrush)?.Color ?? Colors.White;
            bool sel = v != null && v == _selected;

            Brush fg, valFg;
            // Background 2 (white) uses faint text and darkens the value colour by 45%. For
            // example, (200,100,50) becomes (110,55,27).
            if (bg == 2)
            { box.Background = new SolidColorBrush(Color.FromArgb(242, 255, 255, 255)); fg = UiTheme.B("Ui.Faint"); valFg = new SolidColorBrush(Darken(tagColor, 0.45)); }
            else
            { box.Background = bg == 1 ? new SolidColorBrush(Color.FromArgb(230, 14, 18, 24)) : Brushes.Transparent;
              fg = Palette.ToBrush("#E6ECF2"); valFg = tag; }
            box.BorderBrush = tag;
            // Border width is 0 on a transparent, unselected box, 1.8 when selected and 1
            // otherwise.
            box.BorderThickness = new Thickness(bg == 0 && !sel ? 0 : (sel ? 1.8 : 1));
            if (sel) box.Effect = new DropShadowEffect { Color = tagColor, BlurRadius = 12, ShadowDepth = 0, Opacity = 0.85 };
            else box.Effect = bg == 0 ? new DropShadowEffect { Color = Colors.Black, BlurRadius = 4, ShadowDepth = 0, Opacity = 1 } : null;

            p.NoBg.Visibility = _dgOpt.ShowNo ? Visibility.Visible : Visibility.Collapsed;
            p.Tag.Visibility = _dgOpt.ShowTag ? Visibility.Visible : Visibility.Collapsed;
            p.Unit.Visibility = _dgOpt.ShowUnit ? Visibility.Visible : Visibility.Collapsed;
            p.Tag.Foreground = fg; p.Unit.Foreground = fg; p.Desc.Foreground = fg;

            // A pin whose tag has no loaded series shows "?" and a dash at 0.6 opacity. It returns
            // early, so value colouring and description stay as this branch sets them.
            if (v == null)
            {
                p.No.Text = "?"; p.NoBg.Background = UiTheme.B("Ui.Faint");
                p.Tag.Text = DisplayTag(pin.Tag);
                p.Value.Text = "—"; p.Value.Foreground = fg;
                p.Unit.Text = ""; p.Desc.Visibility = Visibility.Collapsed;
                box.Opacity = 0.6; box.ToolTip = interactive ? L("dg.pin.nodata", pin.Tag) : null;
                return;
            }
            // The value is sampled at the chart cursor's x. With no cursor, x is NaN and the value
            // shows as a dash.
            double val = double.IsNaN(x) ? double.NaN : ValueAt(v.Data, x);
            p.No.Text = v.Item.No; p.NoBg.Background = tag;
            p.Tag.Text = DisplayTag(v.Data.Tag);
            p.Value.Text = double.IsNaN(val) ? "—" : Fmt(val, v.Data.Decimals);
            Brush alarm = AlarmBrushAt(v, val);
            // An alarm colour takes priority over the normal colour and is darkened by 25% on a
            // white background.
            p.Value.Foreground = alarm != null
                ? (bg == 2 ? new SolidColorBrush(Darken(((SolidColorBrush)alarm).Color, 0.25)) : alarm)
                : (bg == 2 ? Palette.ToBrush("#1A2230") : SeriesItem.ValueNormal);
            p.Unit.Text = v.Data.Unit;
            p.Desc.Text = v.Data.Description;
            p.Desc.Visibility = (_dgOpt.ShowDesc && !string.IsNullOrEmpty(v.Data.Description)) ? Visibility.Visible : Visibility.Collapsed;
            // Series whose axis is off are dimmed to 0.55 opacity.
            box.Opacity = v.AxisOn ? 1.0 : 0.55;
            if (interactive)
            {
                box.Cursor = edit ? Cursors.SizeAll : Cursors.Hand;
                box.ToolTip = v.Data.Tag + (string.IsNullOrEmpty(v.Data.Description) ? "" : "\n" + v.Data.Description)
                              + "\n" + (edit ? L("dg.pin.tip.edit") : L("dg.pin.tip.view"));
            }
        }

        private static Color Darken(Color c, double k)
        {
            // Scales each channel by 1-k and truncates it on the byte cast. k=0 keeps the colour,
            // k=1 gives black, and the alpha is dropped because FromRgb yields an opaque colour.
            return Color.FromRgb((byte)(c.R * (1 - k)), (byte)(c.G * (1 - k)), (byte)(c.B * (1 - k)));
        }

        private void PinBox_MouseLeftButtonDown(object s, MouseButtonEventArgs e)
        {
            var box = (Border)s;
            DiagramPin pin = ((PinParts)box.Tag).Pin;
            // In edit mode a press starts a drag and records the grab offset from the box's
            // top-left corner, so the box keeps that offset relative to the cursor. DiagramHost,
            // not the box, takes the capture.
            if (DiagramEditToggle.IsChecked == true)
            {
                Point p = e.GetPosition(DiagramHost);
                _dgDragPin = pin;
                _dgDragOffset = new Point(p.X - Canvas.GetLeft(box), p.Y - Canvas.GetTop(box));
                DiagramHost.CaptureMouse();
            }
            else
            {
                // Outside edit mode a click selects the pinned series, if it is loaded.
                SeriesView sv = ViewOfTag(pin.Tag);
                if (sv != null) Select(sv);
            }
            // Marking the press handled keeps the host's ordinary handlers from also receiving it.
            e.Handled = true;
        }

        private void LayoutPinBoxes()
        {
            if (_diagram == null || _diagramBmp == null) return;
            // Positions only the pane layer. For example, X=0.25, W=400, _dgScale=2 and _dgX=50
            // give left = 250.
            double W = _diagramBmp.PixelWidth, H = _diagramBmp.PixelHeight;
            foreach (var kv in _pinBoxes)
            {
                Canvas.SetLeft(kv.Value, kv.Key.X * W * _dgScale + _dgX);
                Canvas.SetTop(kv.Value, kv.Key.Y * H * _dgScale + _dgY);
            }
        }

        private void ClearBoxes()
        {
            // Emptying both dictionaries forces the next SyncBoxes call to rebuild every box from
            // scratch.
            DiagramBoxes.Children.Clear(); _pinBoxes.Clear();
            BgBoxes.Children.Clear(); _bgBoxes.Clear();
        }

        // ===== Events: load / draw / switch / search ==================================================================
        private bool EventsOnPlot => EventsToggle.IsChecked == true && !_tableMode && _events.Count > 0;
        private bool EventLinesAll => EventLinesAllToggle.IsChecked == true;

        private void EventLinesAll_Click(object sender, RoutedEventArgs e)
        {
            // The preference is stored before the lines are rebuilt.
            UiPrefs.SetBool("ev_lines_all", EventLinesAll);
            RebuildEventLines();
        }

        // Focus a single event: its timestamp gets a highlighted guideline
        private void SetEventFocus(EventItem ev)
        {
            // A null argument falls back to the list's selected event. Any event is discarded
            // while events are not shown on the plot.
            if (ev == null) ev = EventList.SelectedItem as EventItem;
            if (!EventsOnPlot) ev = null;
            // Returns early only when the focus is unchanged and the line's presence already
            // matches it. An unchanged event whose line is missing is drawn again.
            if (ev == _evFocus && (ev == null) == (_evFocusLine == null)) return;
            _evFocus = ev;
            if (_evFocusLine != null) { Plt.Remove(_evFocusLine); _evFocusLine = null; }
            if (ev != null)
            {
                _evFocusLine = Plt.Add.VerticalLine(ev.X, 1.5f, P(ev.ColorHex).WithAlpha(0.9), LinePattern.Dashed);
                _evFocusLine.LabelText = "";
                // With autoscale disabled, the guideline does not pull the axis limits toward the
                // event.
                _evFocusLine.EnableAutoscale = false;
            }
            PlotCtl.Refresh();
        }

        private static int MarkRank(EventItem ev)
        {
            int lv = ev.LevelClass();
            // Levels 0 and below also become 5. For example, a return event of level 2 ranks 12
            // and a level-7 non-return event ranks 5.
            int t = lv >= 1 && lv <= 3 ? lv : (lv == 4 ? 4 : 5);
            // Levels 1 to 4 keep their value and everything else becomes 5. Return events are
            // offset by 10, which puts them above every non-return event.
            return ev.IsReturn ? t + 10 : t;
        }

        // Event markers on the curves: a small diamond per in-view event whose tag matches a plotted curve.
        // Rebuilt only when the view/layout/event set/axis ranges change, otherwise the markers stay untouched.
        private void LayoutEventMarks(PixelRect r, double s)
        {
            if (!EventsOnPlot)
            {
                if (EventMarks.Children.Count > 0) EventMarks.Children.Clear();
                // Resetting the key ensures that re-enabling events rebuilds the marks even if
                // nothing else changed.
                _marksKey = "";
                return;
            }
            var sk = new StringBuilder();
            // Range values use round-trip, culture-invariant text, so any change in the limits
            // alters the key and the decimal separator cannot vary.
            sk.Append(ViewMin.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                .Append(ViewMax.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                .Append(r.Left).Append(',').Append(r.Right).Append(',').Append(r.Top).Append(',').Append(r.Bottom).Append('|')
                .Append(_events.Count).Append('|').Append(_eventsVersion).Append('|').Append(_normalized);
            foreach (var v in _views)
            {
                if (v.Shown && v.InPlot)
                {
                    IYAxis ax = AxisOf(v);
                    // Each plotted view adds its hash and its own y-axis range, so rescaling a
                    // single axis invalidates the marks.
                    sk.Append('|').Append(v.GetHashCode()).Append(':')
                        .Append(ax.Min.ToString("R", CultureInfo.InvariantCulture)).Append(':')
                        .Append(ax.Max.ToString("R", CultureInfo.InvariantCulture));
                }
            }
            string key = sk.ToString();
            if (key == _marksKey) return;
            _marksKey = key;
            EventMarks.Children.Clear();

            // Pixel bounds are divided by s to match the other canvas coordinates used here.
            double bot = r.Bottom / s, top = r.Top / s;
            var byTag = new Dictionary<string, SeriesView>();
            foreach (var v in _views)
                if (v.Shown && v.InPlot) byTag[Core(v.Data.Tag)] = v;
            if (byTag.Count == 0) return;

            // Results are cached per raw event tag, nulls included, so a tag that matched nothing
            // is not searched again.
            var match = new Dictionary<string, SeriesView>();   // exact → family cache
            var bgBrush = Palette.ToBrush(PlotTheme.DataBackground);
            int drawn = 0;
            foreach (var e in _events)
            {
                if (e.X < ViewMin || e.X > ViewMax || e.Tag.Length == 0) continue;
                if (!match.TryGetValue(e.Tag, out var v))
                {
                    string key2 = Core(e.Tag);
                    if (!byTag.TryGetValue(key2, out v))
                        foreach (var kv in byTag)
                            if (key2.Length >= 3 && kv.Key.Length >= 3 && (key2.Contains(kv.Key) || kv.Key.Contains(key2)))
                            { v = kv.Value; break; }
                    match[e.Tag] = v;
                }
                if (v == null) continue;
                double yv = ValueAt(v.Data, e.X);
                if (double.IsNaN(yv)) continue;
                double py = ToPlotY(v, yv);
                if (double.IsNaN(py)) continue;
                // The vertical pixel comes from the curve's own y-axis, so a marker sits on that
                // curve even when several axes are in use.
                double px = Plt.GetPixel(new Coordinates(e.X, py), Plt.Axes.Bottom, AxisOf(v)).Y / s;
                if (px < top || px > bot) continue;       // this curve off-screen at this time → no marker
                // Only X is read from this point; the y of 0 has no effect.
                double xL = Plt.GetPixel(new Coordinates(e.X, 0)).X / s;   // the event's own x-line on screen

                // The diamond is 9 units across and centred on its origin, so SetLeft and SetTop
                // put its centre on the curve point.
                var dot = new Polygon
                {
                    Points = new PointCollection { new Point(0, -4.5), new Point(4.5, 0), new Point(0, 4.5), new Point(-4.5, 0) },
                    Fill = e.Brush, Stroke = bgBrush, StrokeThickness = 1
                };
                Canvas.SetLeft(dot, xL);
                Canvas.SetTop(dot, px);
                EventMarks.Children.Add(dot);
                // Drawing stops after MaxCurveMarks diamonds, so later in-view events get no
                // marker.
                if ((++drawn) >= MaxCurveMarks) return;
            }
        }

        // ===== Excel chart: build a line chart per configured preset =====
        private void ExcelChart_Click(object sender, RoutedEventArgs e)
        {
            // The menu opens below the clicked control, or below ExcelChartBtn when the sender is
            // not a UIElement.
            var menu = new ContextMenu { PlacementTarget = sender as UIElement ?? ExcelChartBtn, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            int configured = 0;
            for (int i = 0; i < PresetStore.Slots; i++)
            {
                var p = _presets[i];
                if (p == null) continue;
                configured++;
                // The slot is copied because a for-loop variable captured by the click lambdas
                // would hold its final value by the time they run.
                int slot = i;
                string target = string.IsNullOrEmpty(p.ChartSheet) ? L("xc.new") : L("xc.upd", p.ChartSheet);
                var item = new MenuItem { Header = L("xc.item", i + 1, p.Name, target) };
                item.Click += (s, a) => BuildExcelChart(slot);
                var roll = new MenuItem { Header = L("xc.roll") };
                roll.Click += (s, a) => BuildExcelChart(slot, rolling: true);
                menu.Items.Add(item); menu.Items.Add(roll);
            }
            if (configured == 0)
            {
                menu.Items.Add(new MenuItem { Header = L("xc.empty"), IsEnabled = false });
            }
            else
            {
                menu.Items.Add(new Separator());
                var all = new MenuItem { Header = L("xc.all") };
                // The build-all item always starts at slot 0. Each preset is built with its stored
                // rolling flag.
                all.Click += (s, a) => BuildAllExcelCharts(0);
                menu.Items.Add(all);
            }
            menu.IsOpen = true;
        }

        // Build configured presets sequentially (from `from`): async op, so chain to the next one in its callback
        private void BuildAllExcelCharts(int from)
        {
            int i = from;
            while (i < PresetStore.Slots && _presets[i] == null) i++;
            if (i >= PresetStore.Slots) return;
            // The next step runs from the build's completion callback. If BuildExcelChart exits
            // early because another build is busy, `then` is never called and the chain stops.
            BuildExcelChart(i, () => BuildAllExcelCharts(i + 1), _presets[i].ChartRolling);
        }

        private void BuildExcelChart(int slot, Action then = null, bool rolling = false)
        {
            var p = _presets[slot];
            // _xcBusy allows only one export at a time; a request made while busy is ignored
            // without any message.
            if (p == null || _xcBusy) return;
            var spec = MakeChartSpec(slot, p, rolling);
            // A preset with no tags reports this and still calls `then`, so a build-all run moves
            // past it.
            if (spec.Tags.Count == 0) { StatusHover.Text = L("xc.none", slot + 1); then?.Invoke(); return; }
            _xcBusy = true;
            StatusHover.Text = L("xc.busy", slot + 1);
            // The result is posted to the UI dispatcher before any control, the preset or the busy
            // flag is touched.
            ChartExport.Build(spec, (sheet, err) => Dispatcher.BeginInvoke(new Action(() =>
            {
                _xcBusy = false;
                // On error `then` is not called, so a build-all run stops at the failed preset.
                if (err != null) { StatusHover.Text = L("xc.fail", slot + 1, err); return; }
                // Presets are written back only when the sheet name or the rolling flag differs
                // from the stored values.
                if (!string.Equals(p.ChartSheet, sheet, StringComparison.Ordinal) || p.ChartRolling != rolling)
                { p.ChartSheet = sheet; p.ChartRolling = rolling; SavePresetsToWorkbook(); }
                StatusHover.Text = L("xc.done", slot + 1, sheet, spec.Tags.Count);
                Log.Write("Excel 图表 P" + (slot + 1) + " → " + sheet + "，" + spec.Tags.Count + " 个位号");
                then?.Invoke();
            })));
        }
    }
}
