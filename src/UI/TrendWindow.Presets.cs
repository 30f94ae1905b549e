/*
 * Handles cursor paging, the playback and grid controls, five preset slots kept with the workbook,
 * and re-reading the source range. _presetAll holds every loaded preset. ViewPresets fills the
 * five-entry _presets from it for the current sheet, and each save, rename or clear that changes
 * the list is followed by ViewPresets (when slot contents change), BuildPresetButtons and
 * SavePresetsToWorkbook, in that order. Workbook writes stay off until the asynchronous load has
 * delivered its list. The reload runs its read and detection inside a queued ExcelAction, and the
 * result is always posted back through the Dispatcher to FinishReload, which clears the _reloading
 * guard.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FenvoNo.Detection;
using FenvoNo.ExcelIO;
using ExcelDna.Integration;

namespace FenvoNo.UI
{
    // 图表主窗口：展示全部趋势。
    public partial class TrendWindow : Window
    {
        // 光标跳出时把视野平移回来。只平移、不缩放，视野里能看见的点数就还是原来那么多。
        private void PageTo(double x)
        {
            // 把光标放到视野靠左 5% 处，贴边再靠左右边
            double w = ViewMax - ViewMin;                       // 视野宽度不变
            // Worked example: view 100–200 (w = 100), x = 500 gives lo = 495; with _xMax = 550, lo
            // + w = 595 overshoots, so lo = 450. The lower clamp runs last, so if the view is
            // wider than the data range, the left edge is pinned to _xMin.
            double lo = x - w * 0.05;
            if (lo + w > _xMax) lo = _xMax - w;
            if (lo < _xMin) lo = _xMin;
            // SetX moves the view; the readouts and the plot are then refreshed by hand for the
            // new span.
            SetX(lo, lo + w);
            UpdateReadouts();
            PlotCtl.Refresh();
        }

        // ---------- 播放 ----------
        private void PlayStep_Click(object sender, RoutedEventArgs e)
        {
            // Playback is stopped first, so the timer does not move the cursor while it is being
            // stepped by hand.
            StopPlay(); SetActive(1);
            // The button's Tag must be an integer string in invariant format, such as a signed
            // step count; any other Tag throws a FormatException here.
            StepCursor(int.Parse((string)((FrameworkElement)sender).Tag, CultureInfo.InvariantCulture));
            PlotHost.Focus();                       // 保持键盘操作进度条
        }
        private void PlaySpeed_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The null-conditional covers a selection event that fires while PlaySpeed is still
            // unassigned; items without a string Tag leave _playSpeed unchanged.
            ComboBoxItem item = PlaySpeed?.SelectedItem as ComboBoxItem;
            string t = item == null ? null : item.Tag as string;
            if (t != null) _playSpeed = double.Parse(t, CultureInfo.InvariantCulture);
        }

        // 格线开关
        private void Grid_Click(object sender, RoutedEventArgs e)
        {
            _gridAutoHidden = false;    // 人自己点过，之后不再不改动里的关
            ApplyGrid();
        }
        private void ApplyGrid()
        {
            // IsChecked is a nullable bool, so an indeterminate (null) toggle hides the grid just
            // as false does.
            if (GridToggle.IsChecked == true) Plt.ShowGrid();
            else Plt.HideGrid();
            PlotCtl.Refresh();
        }

        // ---------- 调图预设：P1–P5 一键恢复选位号/显隐/线型/视野/光标/归一化/图绑定 ----------
        // _presets 是当前图纸（工作簿名+页名）最终显示的五槽；_presetAll 是载入的全部预设。
        private string PresetSheet { get { return _res == null ? "" : _res.Sheet ?? ""; } }

        // 把载入的预设校准到当前图纸：本图专属的盖过通用的
        private void ViewPresets()
        {
            for (int slot = 0; slot < PresetStore.Slots; slot++)                // 五个槽按本图重算：这张图的盖按钮，离开这张图就不该亮着
            {
                // A preset whose Sheet equals the current sheet (case-insensitive, null read as
                // "") beats a shared one whose Sheet is empty; if neither exists the slot becomes
                // null. When PresetSheet is "", shared presets already match the first query.
                _presets[slot] = _presetAll.FirstOrDefault(p => p.Slot == slot
                                          && string.Equals(p.Sheet ?? "", PresetSheet, StringComparison.OrdinalIgnoreCase))
                                 ?? _presetAll.FirstOrDefault(p => p.Slot == slot && string.IsNullOrEmpty(p.Sheet));
            }
        }

        /// <summary>
        /// Buttons are built at once from whatever _presets holds, then rebuilt when the stored
        /// list arrives; BeginInvoke runs the callback on the window's dispatcher, where the UI
        /// fields can be touched.
        /// </summary>
        private void LoadPresets()
        {
            BuildPresetButtons();
            PresetStore.Load(list => Dispatcher.BeginInvoke(new Action(() =>
            {
                _presetAll = list;
                // Until this flag is set, SavePresetsToWorkbook returns early, so an edit made
                // before loading finishes cannot overwrite the stored table with a partial list.
                _presetsLoaded = true;       // 此后的存/删才回写
                ViewPresets();
                BuildPresetButtons();
            })));
        }
        // 预设随工作簿走：增删改立刻写回工作簿里的预设表
        private void SavePresetsToWorkbook()
        {
            if (!_presetsLoaded) return;
            // The whole list, not just the changed slot, is written; a failed write only shows a
            // status message and leaves the in-memory list as it is.
            PresetStore.Save(_presetAll, ok => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!ok) StatusHover.Text = L("pre.savefail");
            })));
        }
        // 槽按钮 P1..P5：单击=调出，右键=存入/改名/清除，Ctrl+单击=直接存入
        private void BuildPresetButtons()
        {
            // All buttons are recreated on every change, so the bold style and the enabled menu
            // items always reflect the current _presets.
            PresetPanel.Children.Clear();
            for (int slot = 0; slot < PresetStore.Slots; slot++)
            {
                // The lambdas below capture this per-iteration copy; capturing slot directly would
                // share one variable across all buttons.
                int s = slot;
                PresetData p = _presets[slot];
                var b = new Button { Content = "P" + (slot + 1), MinWidth = 34, Tag = s };
                if (p != null) { b.FontWeight = FontWeights.Bold; b.Foreground = Palette.ToBrush("#5AA9FF"); }
                b.ToolTip = PresetTip(s);
                b.Click += (o, e) =>
                {
                    // The slot is read at click time: an empty slot or Ctrl+click saves, and any
                    // other click applies.
                    if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 || _presets[s] == null) SavePreset(s);
                    else ApplyPreset(s);
                };
                var menu = new ContextMenu();
                var save = new MenuItem { Header = L("pre.save") }; save.Click += (o, e) => SavePreset(s);
                // Enabled states use p from build time, which stays correct because every change
                // rebuilds the buttons.
                var ren = new MenuItem { Header = L("pre.rename"), IsEnabled = p != null };
                ren.Click += (o, e) => RenamePreset(s);
                var clr = new MenuItem { Header = L("pre.clear"), IsEnabled = p != null };
                clr.Click += (o, e) => ClearPreset(s);
                menu.Items.Add(save); menu.Items.Add(ren); menu.Items.Add(clr);
                var chart = new MenuItem { Header = L("xc.menu"), IsEnabled = p != null };
                // ChartRolling is taken from the preset at click time; a slot emptied since then
                // passes false.
                chart.Click += (o, e) => BuildExcelChart(s, null, _presets[s]?.ChartRolling ?? false);
                menu.Items.Add(new Separator()); menu.Items.Add(chart);
                b.ContextMenu = menu;
                PresetPanel.Children.Add(b);
            }
        }

        // 悬浮工具提示：预设名 + 视野范围 + 含几个点 + 保存时间（+ 值域截图）
        private object PresetTip(int slot)
        {
            PresetData p = _presets[slot];
            var sp = new StackPanel { MaxWidth = 360 };
            if (p == null)
            {
                sp.Children.Add(new TextBlock { Text = L("pre.empty", slot + 1), TextWrapping = TextWrapping.Wrap });
                return sp;
            }
            sp.Children.Add(new TextBlock { Text = "P" + (slot + 1) + "  " + p.Name, FontWeight = FontWeights.Bold });
            sp.Children.Add(new TextBlock { Text = FormatX(p.X0) + "  →  " + FormatX(p.X1), Margin = new Thickness(0, 2, 0, 0) });
            // The count covers tags saved as visible, not every tag stored in the preset.
            sp.Children.Add(new TextBlock { Text = L("pre.info", p.Tags.Count(t => t.Visible), p.Saved.ToString("yyyy-MM-dd HH:mm")), Foreground = Brushes.Gray });
            if (string.IsNullOrEmpty(p.Sheet)) sp.Children.Add(new TextBlock { Text = L("pre.shared"), Foreground = Brushes.Gray, FontSize = 11 });
            // OnLoad decodes the bytes during EndInit so the stream can be disposed; Freeze makes
            // the image immutable. Unreadable bytes are swallowed and the tooltip simply has no
            // picture.
            if (p.Thumbnail != null)
            {
                try
                {
                    var img = new System.Windows.Media.Imaging.BitmapImage();
                    using (var ms = new MemoryStream(p.Thumbnail))
                    { img.BeginInit(); img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; img.StreamSource = ms; img.EndInit(); }
                    img.Freeze();
                    sp.Children.Add(new Image { Source = img, Width = 340, Margin = new Thickness(0, 6, 0, 0) });
                }
                catch { }
            }
            sp.Children.Add(new TextBlock { Text = L("pre.hint"), Foreground = Brushes.Gray, FontSize = 11, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap });
            return sp;
        }

        /// <summary>
        /// Flow: confirm overwrite, propose a name, ask, then snapshot. Cancelling either dialog
        /// leaves everything unchanged.
        /// </summary>
        private void SavePreset(int slot)
        {
            PresetData old = _presets[slot];
            if (old != null && MessageBox.Show(this, L("pre.overwrite", slot + 1, old.Name), "FenvoNo", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            string name = old == null ? null : old.Name;
            // Example: a view from 0 to 3600 proposes FormatX(0) + " – " + FormatX(3600) when the
            // slot has no name yet.
            if (string.IsNullOrEmpty(name)) name = FormatX(ViewMin) + " – " + FormatX(ViewMax);
            name = AskText(L("pre.name.title", slot + 1), L("pre.name"), name);
            // Only cancel gives null; an empty entry comes back as "" and is stored as the name.
            if (name == null) return;
            PresetData p = CapturePreset(); p.Name = name; p.Slot = slot; p.Sheet = PresetSheet;
            // Only this sheet's entry for the slot is replaced; a shared preset in the same slot
            // stays in _presetAll, shadowed by the new one.
            _presetAll.RemoveAll(x => x.Slot == slot && string.Equals(x.Sheet ?? "", PresetSheet, StringComparison.OrdinalIgnoreCase));
            _presetAll.Add(p);
            ViewPresets(); BuildPresetButtons(); SavePresetsToWorkbook();
            StatusHover.Text = L("pre.saved", slot + 1, name);
        }

        /// <summary>
        /// The preset object is renamed in place; it is the same instance held in _presetAll, so
        /// the slot assignment need not be recomputed. Renaming a shared preset renames it for
        /// every sheet.
        /// </summary>
        private void RenamePreset(int slot)
        {
            PresetData p = _presets[slot];
            if (p == null) return;
            string name = AskText(L("pre.name.title", slot + 1), L("pre.name"), p.Name);
            if (name == null) return;
            p.Name = name; BuildPresetButtons(); SavePresetsToWorkbook();
        }

        private void PresetClearAll_Click(object sender, RoutedEventArgs e)
        {
            // Counts the slots shown for this sheet; shadowed shared presets are not included.
            int n = _presets.Count(p => p != null);
            if (n == 0) return;                  // 行末尾也有这个按钮：没有预设可清的时候点一下不该弹窗
            if (MessageBox.Show(this, L("pre.clearall.ask", n), "FenvoNo", MessageBoxButton.OKCancel,
                                MessageBoxImage.Question) != MessageBoxResult.OK) return;
            // Only the presets currently shown are removed; a shared preset that one of them
            // shadowed will reappear in that slot after ViewPresets.
            foreach (var p in _presets) if (p != null) _presetAll.Remove(p);
            ViewPresets(); BuildPresetButtons(); SavePresetsToWorkbook();
        }

        private void ClearPreset(int slot)
        {
            // As with clear-all, removing a sheet-specific entry can uncover a shared preset for
            // the same slot.
            PresetData p = _presets[slot];
            if (p == null) return;
            if (MessageBox.Show(this, L("pre.clearask", slot + 1, p.Name), "FenvoNo", MessageBoxButton.OKCancel,
                                MessageBoxImage.Question) != MessageBoxResult.OK) return;
            _presetAll.Remove(p);                    // 本图专属、还是通用：只删这一条，复用过的图不丢它的
            ViewPresets(); BuildPresetButtons(); SavePresetsToWorkbook();
        }

        // 把当前图的所有设定快照成一份预设
        private PresetData CapturePreset()
        {
            // DiagramIndex -1 and DiagramMode DgOff mark a snapshot taken with no diagram bound;
            // ApplyPreset reads -1 that way.
            var p = new PresetData
            {
                Saved = DateTime.Now,
                X0 = ViewMin, X1 = ViewMax,
                C1 = _c1.X, C2 = _c2.X, ActiveCursor = _active,
                AutoY = _autoY, Normalized = _normalized,
                ViewKind = (int)_viewKind,
                Selected = _selected?.Data.Tag ?? "",
                DiagramIndex = _diagram == null ? -1 : _diagrams.IndexOf(_diagram),
                DiagramMode  = _diagram != null ? _dgOpt.Mode : DgOff,
                Annotations = SerializeAnnotations()
            };
            // Index records each view's list position so MatchPresetTags can pair by position
            // first and fall back to name matching when the list order has changed.
            foreach (SeriesView v in _views)
            {
                // Inc is 1 unless Included is explicitly false, so a null Included counts as
                // listed.
                p.Tags.Add(new PresetTag
                {
                    Tag = v.Data.Tag, Index = _views.IndexOf(v),
                    Visible = v.Visible, LegendHidden = v.LegendHidden, Fill = v.Fill, Log = v.Log,
                    Inc = v.Item.Included != false ? 1 : 0,
                    Color = v.BaseHex, Width = v.Width, Dash = v.Dash, Decimals = v.Data.Decimals,
                    AxisMin = v.Axis.Min, AxisMax = v.Axis.Max
                });
            }
            // 视野截图：预设保存人看得到的值域
            p.Thumbnail = MakeThumbnail();
            return p;
        }

        // 把图表画面渲染成小截图，附在预设上
        private byte[] MakeThumbnail()
        {
            try
            {
                // Scaled to 360 px wide with the aspect ratio kept: a 1440 px render gives s =
                // 0.25. Math.Max keeps a zero width from dividing by zero.
                System.Windows.Media.Imaging.BitmapSource src = RenderView();
                double s = 360.0 / Math.Max(1, src.PixelWidth);
                var scaled = new System.Windows.Media.Imaging.TransformedBitmap(src, new System.Windows.Media.ScaleTransform(s, s));
                var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(scaled));
                // Any failure is logged and null is returned, so the preset is still saved, only
                // without a thumbnail.
                using (var ms = new MemoryStream()) { enc.Save(ms); return ms.ToArray(); }
            }
            catch (Exception ex) { Log.Error("预设缩略图", ex); return null; }
        }

        // 把预设里的位号与当前列表对上：先按序号配，再按名字找
        private Dictionary<SeriesView, PresetTag> MatchPresetTags(PresetData p, out int missing)
        {
            // Example: tags [A@0, B@1] against views [B, A]. Position 0 now holds B, so A goes to
            // rest, and B likewise; the second pass then finds both by name. ContainsKey stops two
            // tags from claiming one view.
            var map = new Dictionary<SeriesView, PresetTag>();
            var rest = new List<PresetTag>();
            foreach (PresetTag t in p.Tags)
            {
                if (t.Index >= 0 && t.Index < _views.Count &&
                    string.Equals(_views[t.Index].Data.Tag, t.Tag, StringComparison.OrdinalIgnoreCase) &&
                    !map.ContainsKey(_views[t.Index])) map[_views[t.Index]] = t;
                else rest.Add(t);
            }
            missing = 0;
            foreach (PresetTag t in rest)
            {
                SeriesView v = _views.FirstOrDefault(w => !map.ContainsKey(w) &&
                    string.Equals(w.Data.Tag, t.Tag, StringComparison.OrdinalIgnoreCase));
                if (v != null) map[v] = t;
                else if (t.Visible) missing++;   // 当前列表里找不到它：那图本来就显示不出来
            }
            return map;
        }

        private void ApplyPreset(int slot)
        {
            PresetData p = _presets[slot];
            if (p == null) return;
            Dictionary<SeriesView, PresetTag> map = MatchPresetTags(p, out int missing);
            // Records a history entry before any state changes.
            PushHistory(null);
            // 视图先回折线：调样式控件在表格视图里禁用了，调不动
            if (_viewKind != ViewKind.Line) { LineViewRadio.IsChecked = true; ViewMode_Click(null, null); }
            // 样式 / 选中 / 显隐
            foreach (var kv in map)
            {
                SeriesView v = kv.Key; PresetTag t = kv.Value;
                v.Width = t.Width; v.Dash = t.Dash; v.Data.Decimals = t.Decimals;
                // An invalid colour leaves the view's colour alone; BaseHex keeps the stored value
                // while Hex holds the theme-adapted one used for drawing and for the number badge.
                if (PlotTheme.IsHex(t.Color))
                {
                    v.BaseHex = t.Color; v.Hex = PlotTheme.Adapt(t.Color); v.Item.ColorBrush = Palette.ToBrush(v.Hex);
                    Border badge;
                    if (_numBadges.TryGetValue(v, out badge)) badge.Background = v.Item.ColorBrush;
                }
                // Parts are rebuilt only when the fill flag really changes.
                if (v.Fill != t.Fill) { v.Fill = t.Fill; RebuildParts(v); }  // 填充与极限线是两回事，单独建的
                ApplyStyle(v);
                ApplyVisibility(v);
                RefreshLimitTexts(v);
            }
            // 预设没开归一化、又有位号用对数刻度 → 切到对数
            bool rngLog = !p.Normalized && p.Tags.Any(t => t.Log);
            // Example: a non-normalized preset with any log tag selects NormLogRadio, and a
            // normalized one selects range regardless of log flags. Norm_Click runs only on a
            // mismatch.
            if (p.Normalized != _normalized || rngLog != _logScale)
            {
                (p.Normalized ? NormRangeRadio : rngLog ? NormLogRadio : NormNoneRadio).IsChecked = true;
                Norm_Click(null, null);     // 状态不一致才切换
            }
            // 图绑定：调出位号后按图重设（DiagramIndex = -1 表示存预设时没有绑定图）
            if (p.DiagramIndex >= 0 && p.DiagramIndex < _diagrams.Count)
            {
                // Only a different diagram is pushed into the picker. A saved index that is now
                // out of range matches neither branch and leaves the current diagram as it is.
                if (!ReferenceEquals(_diagrams[p.DiagramIndex], _diagram)) DiagramPicker.SelectedItem = _diagrams[p.DiagramIndex];
                SetDiagramMode(p.DiagramMode, false);
            }
            else if (_diagram != null && p.DiagramIndex < 0) SetDiagramMode(DgOff, false);
            // 纵轴：先设定，再放视野
            _autoY = p.AutoY;
            // AutoY is set before SetX, and manual axis limits are applied afterwards; a pair is
            // skipped when either end is NaN or Max is not above Min.
            AutoYToggle.IsChecked = p.AutoY;
            SetX(p.X0, p.X1);
            if (!p.AutoY)
            {
                foreach (var kv in map)
                {
                    SeriesView v = kv.Key; PresetTag t = kv.Value;
                    if (!double.IsNaN(t.AxisMin) && !double.IsNaN(t.AxisMax) && t.AxisMax > t.AxisMin)
                    { v.Axis.Min = t.AxisMin; v.Axis.Max = t.AxisMax; }
                }
            }
            // Cursors are clamped into the data range: with _xMin 0 and _xMax 100, a saved C1 of
            // 150 lands on 100.
            _c1.X = Math.Max(_xMin, Math.Min(_xMax, p.C1));
            _c2.X = Math.Max(_xMin, Math.Min(_xMax, p.C2));
            // Any saved value other than 2 activates cursor 1.
            SetActive(p.ActiveCursor == 2 ? 2 : 1);
            LoadAnnotations(p.Annotations);
            // 选中的位号
            SeriesView sel = _views.FirstOrDefault(w => string.Equals(w.Data.Tag, p.Selected, StringComparison.OrdinalIgnoreCase));
            // 预设里的跟随快照与预设无关：调出时清掉，免得离开这次调出手选位号时复位到旧状态
            _followSnapshot = null;
            // 显式按预设写回每个位号的列表状态与显隐
            int listed = 0, shown = 0;
            // Every view is written, not only matched ones: views absent from the preset end up
            // unlisted, hidden and with their legend entry shown.
            foreach (SeriesView v in _views)
            {
                PresetTag t;
                map.TryGetValue(v, out t);
                // Example: Inc -1 with Visible true gives listed; Inc 0 with Visible true gives
                // unlisted yet marked visible.
                bool inc = t != null && (t.Inc >= 0 ? t.Inc == 1 : t.Visible);   // Inc 是 -1 即旧版预设，没记列表位：沿用旧规则（显示即在列表里）
                bool vis = t != null && t.Visible;
                v.Item.Included = inc;
                v.Visible = vis;
                v.Item.IsVisible = vis;
                v.LegendHidden = t != null && t.LegendHidden;
                ApplyVisibility(v);
                if (inc) listed++;
                if (inc && vis) shown++;
            }
            // Called once after the loop, so listing changes are processed together rather than
            // per view.
            IncludedChanged();
            Log.Write("调出预设 P" + (slot + 1) + "「" + p.Name + "」：列表 " + listed + " 个位号，显示 " + shown + " 条" +
                      (p.Tags.Any(t => t.Inc < 0) ? "（旧版预设，按显示状态恢复）" : ""));
            // Axes, alarm lines, overlays, selection, readouts and legend are refreshed only after
            // all per-view state is final, then the plot is redrawn.
            UpdateGridAxis();
            RebuildAlarmLines();
            RestackOverlays();
            if (sel != null) Select(sel);
            UpdateReadouts();
            UpdateTagsAndLegend();
            LayoutOverlay();
            PlotCtl.Refresh();
            // 最后按预设里的视图切到对应页签
            if (p.ViewKind != (int)ViewKind.Line)
            {
                (p.ViewKind == (int)ViewKind.Table ? TableViewRadio : p.ViewKind == (int)ViewKind.Scatter ? ScatterViewRadio
                   : p.ViewKind == (int)ViewKind.Corr ? CorrViewRadio : LagViewRadio).IsChecked = true;
                // The saved view is switched to last because the style settings above need the
                // line view; a ViewKind that is not Table, Scatter or Corr falls through to the
                // lag view.
                ViewMode_Click(null, null);
            }
            // The missing count comes from MatchPresetTags, and the old-preset note is appended
            // whenever any tag has Inc below zero.
            StatusHover.Text = (missing > 0 ? L("pre.loaded.missing", slot + 1, p.Name, missing) : L("pre.loaded", slot + 1, p.Name))
                + L("pre.counts", listed, shown)
                + (p.Tags.Any(t => t.Inc < 0) ? L("pre.old") : "");
        }

        // 简易输入框（WPF 没有 InputBox）。取消返回 null
        private string AskText(string title, string prompt, string initial)
        {
            // The initial text is null-safe; with the selection made in Loaded, typing replaces
            // the proposed name.
            var box = new TextBox { Text = initial ?? "", MinWidth = 320, Margin = new Thickness(0, 6, 0, 10), Padding = new Thickness(4, 3, 4, 3) };
            var ok = new Button { Content = L("ok"), IsDefault = true, MinWidth = 72, Margin = new Thickness(0, 0, 8, 0) };
            // IsCancel lets Esc close the dialog with a false result, and IsDefault maps Enter to
            // OK.
            var cancel = new Button { Content = L("cancel"), IsCancel = true, MinWidth = 72 };
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            row.Children.Add(ok); row.Children.Add(cancel);
            var panel = new StackPanel { Margin = new Thickness(14) };
            panel.Children.Add(new TextBlock { Text = prompt });
            panel.Children.Add(box); panel.Children.Add(row);
            var dlg = new Window
            {
                Title = title, Content = panel, Owner = this,
                SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false
            };
            // Setting DialogResult true closes the dialog and makes ShowDialog return true; the
            // result is trimmed.
            ok.Click += (o, e) => { dlg.DialogResult = true; };
            dlg.Loaded += (o, e) => { box.Focus(); box.SelectAll(); };
            return dlg.ShowDialog() == true ? box.Text.Trim() : null;
        }

        // ---------- 重新读取数据 ----------
        // “重新读取数据”按钮：名单背后的表还在，再读一遍数据即可。
        // 读数在工作簿线程做（ReadAgain 要锁 Excel）；产出的新快照派回界面线程合并并重绘。
        private void ReloadData_Click(object sender, RoutedEventArgs e)
        {
            // _reloading blocks a second request until FinishReload runs, and live mode refuses
            // with an explicit message.
            if (_reloading) return;
            if (_liveOn)
            {
                // 实时模式在持续取数：明着提示而不是静默
                MessageBox.Show(this, L("rl.live"), "FenvoNo", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            // The local copy fixes which source the queued action reads, even if _res is replaced
            // before it runs.
            DetectionResult res = _res;
            // A missing book or sheet name, or a row count of zero or less, means there is no
            // region to read again.
            if (string.IsNullOrEmpty(res.Book) || string.IsNullOrEmpty(res.Sheet) || res.RangeRows <= 0)
            {
                MessageBox.Show(this, L("rl.nosource"), "FenvoNo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _reloading = true;
            ReloadBtn.IsEnabled = false;
            StatusHover.Text = L("rl.reading");
            // The button stays disabled from here until FinishReload.
            Xl.Queue(new ExcelDna.Integration.ExcelAction(() =>
            {
                DetectionResult nr = null; string err = null;
                try
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // 整块重读原来的区域
                    RawTable raw = FenvoNo.ExcelIO.ExcelReader.ReadAgain(res.Book, res.Sheet, res.RangeRow, res.FirstCol,
                                                              res.RangeRows, res.RangeCols);
                    // The re-read block goes through the same detection as the data the window was
                    // opened with.
                    nr = FenvoNo.Detection.TableDetector.Detect(raw);
                    Log.Write("重新读取数据：" + nr.Source + "；" + nr.Series.Count + " 个位号，" + sw.ElapsedMilliseconds + " ms");
                }
                catch (Exception ex) { err = ex.Message; Log.Error("重新读取数据", ex); }
                // Posted on success and on failure alike, so the guard and the button are always
                // restored; nr is null whenever err is set.
                Dispatcher.BeginInvoke(new Action(() => FinishReload(nr, err)));
            }));
        }
        private void FinishReload(DetectionResult nr, string err)
        {
            // State is reset first, so every exit path below leaves the button usable.
            _reloading = false;
            ReloadBtn.IsEnabled = true;
            StatusHover.Text = "";
            if (err != null) { Fail(L("rl.err", err)); return; }
            if (nr == null || nr.Series.Count == 0)
            {
                var sb = new System.Text.StringBuilder(L("rl.noseries"));
                // The detector's notes are listed under the message to explain why no series were
                // found.
                if (nr != null) foreach (string n in nr.Notes) sb.Append("\n· ").Append(n);
                Fail(sb.ToString()); return;
            }
            // A change between time-based and non-time data is rejected before anything is merged
            // into the window.
            if (nr.HasTime != _res.HasTime) { Fail(L("rl.timechg")); return; }
            // A merge failure is logged and reported like a read failure.
            try { MergeReload(nr); }
            catch (Exception ex) { Log.Error("重新读取数据（合并）", ex); Fail(L("rl.err", ex.Message)); }
        }
        private void Fail(string text)
        {
            // The status line shows a short failure note while the full text appears in a warning
            // box.
            StatusHover.Text = L("rl.failed");
            MessageBox.Show(this, text, "FenvoNo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
