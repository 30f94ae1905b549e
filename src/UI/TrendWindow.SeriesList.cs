/*
 * Handles the side panel of the trend window: collapsing it, exporting or copying the plot as an
 * image, filling the data table, and the tag list with its filter, tick boxes, range editing,
 * decimals, column widths, colours, line styles and theme slots. Most handlers change state on a
 * SeriesView or SeriesItem first and then call a fixed chain of refreshes (axis, auto Y, readouts,
 * legend, alternate view, overlay, plot). IncludedChanged is the shared path for any change to
 * which tags are in the list. _selected is the series that the decimals, colour, width and dash
 * controls act on. _itemsShown and _pickShown are rebuilt by ApplySeriesFilter, so handlers that
 * read them after a change call it first, directly or through IncludedChanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using FenvoNo.Detection;

namespace FenvoNo.UI
{
    public partial class TrendWindow : Window
    {
        // ---------- 折叠 / 导出 ----------
        private void Collapse_Click(object sender, RoutedEventArgs e)
        {
            // Each click flips between the collapsed state and the expanded state.
            _panelCollapsed = !_panelCollapsed;
            if (_panelCollapsed)
            {
                // The current width is saved before the column shrinks, with a floor of 240, so
                // expanding again never restores a panel narrower than 240.
                _panelWidth = Math.Max(240, PanelCol.ActualWidth);
                // A 26-wide strip stays visible so the collapse button can still be clicked.
                PanelCol.Width = new GridLength(26);
                SplitterCol.Width = new GridLength(0);
                SideTabs.Visibility = Visibility.Collapsed;      // 收起时按钮随面板一起收进去
                PanelSplitter.Visibility = Visibility.Collapsed;
                CollapseButton.Content = "◀";
            }
            else
            {
                // Restores the width saved at the last collapse.
                PanelCol.Width = new GridLength(_panelWidth);
                SplitterCol.Width = new GridLength(5);
                SideTabs.Visibility = Visibility.Visible;
                PanelSplitter.Visibility = Visibility.Visible;
                CollapseButton.Content = "▶";
            }
        }

        private void ExportPng_Click(object sender, RoutedEventArgs e)
        {
            // The default file name carries the current local time, so repeated exports do not
            // collide.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "PNG|*.png",
                FileName = "FenvoNo_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png",
            };
            // ShowDialog returns null or false on cancel, and then nothing is written.
            if (dlg.ShowDialog(this) != true) return;
            SavePng(dlg.FileName);
            StatusHover.Text = L("st.saved") + dlg.FileName;
        }

        private void CopyImage_Click(object sender, RoutedEventArgs e)
        {
            // The view is rendered once, before the loop, so every retry reuses the same bitmap.
            var bmp = RenderView();
            // Clipboard.SetImage throws COMException while another process holds the clipboard.
            // Try three times with a pause of 100 ms between tries, then report busy.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try { Clipboard.SetImage(bmp); StatusHover.Text = L("st.copied"); return; }
                catch (COMException) { System.Threading.Thread.Sleep(100); }
            }
            StatusHover.Text = L("st.clipbusy");
        }

        /// <summary>按实际版面像素渲染整个绘图区（含标题栏、图例、标签）。</summary>
        private BitmapSource RenderView()
        {
            // Renders the parent element of CursorBand, which holds the whole plotting area.
            FrameworkElement target = CursorBand.Parent as FrameworkElement;
            // Example: with Scale 1.5, dpi is 144, and an 800×500 area gives a 1200×750 bitmap.
            // The size never drops below 400×300.
            double dpi = 96 * Scale;
            int w = (int)Math.Max(400, target.ActualWidth * Scale);
            int h = (int)Math.Max(300, target.ActualHeight * Scale);
            var bmp = new RenderTargetBitmap(w, h, dpi, dpi, PixelFormats.Pbgra32);

            // 滚动条只是「位置/有无更多数据」的指示，导出要背景+图表+图例，不要黑带
            Visibility hv = HScroll.Visibility, vv = VScroll.Visibility, sv = VScrollSel.Visibility;
            // Hidden rather than Collapsed, so the scroll bars keep their layout space and the
            // chart does not shift or resize during capture.
            HScroll.Visibility = VScroll.Visibility = VScrollSel.Visibility = Visibility.Hidden;
            try
            {
                // Forces a layout pass so the hidden scroll bars are already applied when Render
                // runs.
                target.UpdateLayout();
                // The finally block restores the scroll bars even if rendering throws.
                bmp.Render(target);
            }
            finally { HScroll.Visibility = hv; VScroll.Visibility = vv; VScrollSel.Visibility = sv; }
            // Freezing makes the bitmap immutable, so the clipboard and the encoder can use it
            // after this method returns.
            bmp.Freeze();
            return bmp;
        }

        private void SavePng(string path)
        {
            var enc = new PngBitmapEncoder();
            // Renders a fresh bitmap, so the PNG matches the view at the moment of saving.
            enc.Frames.Add(BitmapFrame.Create(RenderView()));
            using (var fs = File.Create(path)) enc.Save(fs);
        }

        private void RebuildTable()
        {
            // In aggregated mode the period table replaces the per-sample table completely.
            if (Aggregated) { RebuildPeriodTable(); return; }
            // Only series that are currently shown become columns. Column c0 is the time or row
            // index, and c1 onward follow list order.
            var list = _views.Where(v => v.Shown).ToList();
            var dt = new DataTable();
            // The header and decimal maps are cleared and refilled before ItemsSource is set at
            // the end, because the grid's AutoGeneratingColumn handler reads them while it builds
            // the columns.
            _tableHeaders.Clear();
            _tableDecimals.Clear();          // 按位号的小数位格式化
            dt.Columns.Add("c0", typeof(string));
            _tableHeaders["c0"] = _res.HasTime ? L("ev.col.time") : L("row");
            for (int i = 0; i < list.Count; i++)
            {
                string col = "c" + (i + 1);
                dt.Columns.Add(col, typeof(double));
                var d = list[i].Data;
                _tableHeaders[col] = d.Tag + (string.IsNullOrEmpty(d.Unit) ? "" : " (" + d.Unit + ")");
                // Decimals are clamped to 0..6; for example, 9 becomes 6 and -1 becomes 0.
                _tableDecimals[col] = Math.Max(0, Math.Min(6, d.Decimals));
            }
            if (list.Count > 0)
            {
                // The first shown series sets the row times. The visible X window, widened by XTol
                // on both sides, is mapped to an index range [lo, hi).
                double[] xs = list[0].Data.X;
                int lo = LowerBound(xs, ViewMin - XTol), hi = LowerBound(xs, ViewMax + XTol);
                int span = Math.Max(0, hi - lo);
                // Example: span 12000 with MaxTableRows 5000 gives stride ceil(2.4) = 3, which
                // yields 4000 rows. When span is 0, stride is 1 and no row is added.
                int stride = Math.Max(1, (int)Math.Ceiling(span / (double)MaxTableRows));  // 表格最多 5000 行
                // This compares array references: when every series shares the same X array, index
                // k is valid for all of them and no lookup by time is needed.
                bool sameX = list.All(v => v.Data.X == xs);
                for (int k = lo; k < hi; k += stride)
                {
                    DataRow r = dt.NewRow();
                    double t = xs[k];
                    // Without a time axis, the X value is rounded and shown as a row number using
                    // invariant formatting.
                    r[0] = _res.HasTime ? FormatX(t) : Math.Round(t).ToString(CultureInfo.InvariantCulture);
                    for (int i = 0; i < list.Count; i++)
                    {
                        double y = sameX ? list[i].Data.Y[k] : ValueAt(list[i].Data, t);
                        // NaN is stored as DBNull, so the cell shows empty instead of "NaN".
                        r[i + 1] = double.IsNaN(y) ? (object)DBNull.Value : y;
                    }
                    dt.Rows.Add(r);
                }
                // The status line is set only when there is at least one series. The step note
                // appears only when rows were skipped.
                StatusHover.Text = L("st.table", dt.Rows.Count.ToString("N0")) + (stride > 1 ? L("st.table.step", span.ToString("N0"), stride) : "") + L("st.table.copy");
            }
            TableGrid.ItemsSource = dt.DefaultView;
        }

        /// <summary>表格按 CSV 列名取原始中文表头（不做 7 字截断）。</summary>
        private void TableGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            // Column names such as "c1" are mapped back to the tag-and-unit headers that
            // RebuildTable recorded.
            if (_tableHeaders.TryGetValue(e.PropertyName, out string text))
                e.Column.Header = text;
            if (_tableDecimals.TryGetValue(e.PropertyName, out int dec)
                && e.Column is DataGridTextColumn tc && tc.Binding is Binding b)
            {
                // Example: dec 2 gives "F2", so 3.14159 displays as 3.14. The numeric columns are
                // also right-aligned.
                b.StringFormat = "F" + dec;
                tc.ElementStyle = new Style(typeof(TextBlock)) { Setters = { new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right) } };
            }
        }

        // ---------- 子集 ----------
        private SeriesView ViewOf(object dataContext)
            => dataContext is SeriesItem it ? _views.FirstOrDefault(v => v.Item == it) : null;

        /// <summary>按搜索文本过滤列表（大小写不敏感、多关键词皆须命中）。</summary>
        private void ApplySeriesFilter()
        {
            // Terms are split on spaces only. An empty filter gives no terms, and All over no
            // terms is true, so every item passes.
            string[] terms = (SeriesFilterBox.Text ?? "").Trim().ToLowerInvariant()
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // _itemsShown collects every included item whether or not it matches the filter text.
            // Only _pickShown depends on the filter.
            _itemsShown.Clear();           // 行上的 ×（从列表移除）显示集
            _pickShown.Clear();            // 右侧勾选面板显示集（全集，所见即所能勾）
            foreach (var it in _items)
            {
                // Matching is a lowercase substring search over tag, subtext and tip joined by
                // spaces. Every term must occur.
                string hay = (it.Tag + " " + it.SubText + " " + it.Tip).ToLowerInvariant();
                bool ok = terms.All(t => hay.Contains(t));
                if (ok) _pickShown.Add(it);
                if (it.Included) _itemsShown.Add(it);
            }
            TagPickHint.Text = terms.Length > 0
                ? L("taglist.found", _pickShown.Count)
                : L("taglist.hint");
            // The count label always shows included items over all items, whatever the filter.
            UpdateFilterCount();
        }

        private void UpdateFilterCount()
        {
            SeriesFilterCount.Text = _items.Count(it => it.Included) + " / " + _items.Count;
        }

        private void SeriesFilterBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplySeriesFilter();
            // Typing opens the pick popup, but only while the box has keyboard focus, so text set
            // from code does not pop it open. Clearing the text closes the popup.
            bool has = (SeriesFilterBox.Text ?? "").Trim().Length > 0;
            if (has && TagPickToggle.IsChecked != true && SeriesFilterBox.IsKeyboardFocusWithin) TagPickToggle.IsChecked = true;
            else if (!has && TagPickToggle.IsChecked == true) TagPickToggle.IsChecked = false;
        }

        private void SeriesFilterBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the pick popup and Down or Enter opens it. Both keys are marked
            // handled so the text box does not process them.
            if (e.Key == Key.Escape) { TagPickToggle.IsChecked = false; e.Handled = true; }
            else if (e.Key == Key.Down || e.Key == Key.Return) { TagPickToggle.IsChecked = true; e.Handled = true; }
        }

        /// <summary>复选：显示开则在图里也打开该位号（系列视图 LegendHidden=false）。</summary>
        private void Included_Click(object sender, RoutedEventArgs e)
        {
            // Only ticking on reveals the legend entry. Unticking just flows through
            // IncludedChanged.
            if ((sender as FrameworkElement)?.DataContext is SeriesItem it && it.Included)
            {
                var v = _views.FirstOrDefault(w => w.Item == it);
                if (v != null) v.LegendHidden = false;
            }
            IncludedChanged();
        }

        private void TagPickAll_Click(object sender, MouseButtonEventArgs e)
        {
            // Acts only on the items currently matching the filter, not on the whole list.
            foreach (var it in _pickShown) it.Included = true;
            foreach (var v in _views) if (_pickShown.Contains(v.Item)) v.LegendHidden = false;
            IncludedChanged();
            e.Handled = true;   // 不触发行选中
        }

        private void TagPickNone_Click(object sender, MouseButtonEventArgs e)
        {
            // Unticking does not touch LegendHidden, so the legend state is kept for when an item
            // is ticked again.
            foreach (var it in _pickShown) it.Included = false;
            IncludedChanged();
            e.Handled = true;
        }

        /// <summary>被纳入的位号集变化：先应用可见性 + 刷过滤计数，再统一刷轴 / 读数 / 标签 / 切换视图 / 重绘。</summary>
        private void IncludedChanged()
        {
            // Visibility is applied first, because the axis, auto-scale and readout steps below
            // depend on which series are shown.
            foreach (var v in _views) ApplyVisibility(v);
            // This rebuilds _itemsShown, which later steps and callers such as
            // RemoveSelectedFromList read afterwards.
            ApplySeriesFilter();
            UpdateGridAxis();
            if (_autoY) AutoScaleY();
            UpdateReadouts();
            UpdateTagsAndLegend();
            RefreshAltView();
            LayoutOverlay();
            PlotCtl.Refresh();
        }

        // ---------- 归一化量程（与标准归一比较一致：0~1 = 工程量程） ----------
        private static string FmtRange(double lo, double hi, int dec)
        {
            // If either end is NaN, the result is an empty string, which RangeCommit treats as a
            // request for the automatic range.
            if (double.IsNaN(lo) || double.IsNaN(hi)) return "";
            // Example: with dec 2 the format is "0.##", so 0 and 100 give "0~100" and 0.5 gives
            // "0.5". The format always allows at least one decimal place.
            string f = "0." + new string('#', Math.Max(1, dec));
            return lo.ToString(f, CultureInfo.InvariantCulture) + "~" + hi.ToString(f, CultureInfo.InvariantCulture);
        }

        /// <summary>自动量程：优先 LRV/URV；没有就按数据极值加 5% 余量。</summary>
        private static void AutoRange(TagSeries s, out double lo, out double hi)
        {
            // LRV/URV are used only when both are numbers and URV is strictly above LRV.
            if (!double.IsNaN(s.Lrv) && !double.IsNaN(s.Urv) && s.Urv > s.Lrv)
            { lo = s.Lrv; hi = s.Urv; return; }
            double span = s.DataMax - s.DataMin;
            // Example: DataMin 10 and DataMax 30 give span 20, pad 1, so the range is 9~31. With
            // flat data at 100, pad is max(1, 0.5) = 1, so 99~101. With flat data at 0, pad is
            // 0.5.
            double pad = span > 0 ? span * 0.05 : Math.Max(Math.Abs(s.DataMax) * 0.01, 0.5);
            lo = s.DataMin - pad; hi = s.DataMax + pad;
        }

        private static bool TryParseRange(string s, out double lo, out double hi)
        {
            lo = hi = double.NaN;
            // Full-width tilde and comma, and the word 到, are normalised to ASCII separators
            // before splitting.
            string t = (s ?? "").Replace('～', '~').Replace('，', ',').Replace("到", "~");
            var parts = t.Split(new[] { '~', ',' }, StringSplitOptions.RemoveEmptyEntries);
            // If splitting on separators does not give exactly two parts, the text is split on
            // whitespace instead, so "0 100" also parses.
            if (parts.Length != 2) parts = t.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) return false;
            // The non-short-circuit & makes both parses run, so hi is parsed even when lo fails.
            // The result is true only if both succeed.
            return double.TryParse(parts[0].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out lo)
                & double.TryParse(parts[1].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out hi);
        }

        private void RangeEdit_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            // Enter moves focus to the plot, so LostFocus commits the text a second time. By then
            // it is the written-back range, which RangeCommit leaves alone.
            RangeCommit(sender as TextBox);
            // Moving focus away from the text box is what triggers the second commit through
            // LostFocus.
            PlotHost.Focus();     // 回绘图区：保留鼠标 X、滚轮/方向键可继续用
        }

        private void RangeEdit_LostFocus(object sender, RoutedEventArgs e) => RangeCommit(sender as TextBox);

        private void RangeCommit(TextBox tb)
        {
            var it = tb?.DataContext as SeriesItem;
            SeriesView v = _views.FirstOrDefault(w => w.Item == it);
            // Nothing is done if the box is not bound to an item that has a view.
            if (v == null) return;
            string s = (tb.Text ?? "").Trim();
            // The range as shown is no edit, so it does not turn an automatic range manual.
            if (s.Length > 0 && s == FmtRange(v.NormLo, v.NormHi, v.Data.Decimals)) return;
            if (s.Length == 0)                                  // 清空 → 回到自动量程
            {
                AutoRange(v.Data, out double al, out double ah);
                v.NormLo = al; v.NormHi = ah; v.ManualRange = false;
            }
            else if (TryParseRange(s, out double lo, out double hi) && hi > lo)
            {
                // Only a strictly increasing pair is accepted. Equal or reversed ends fall through
                // to the else branch.
                v.NormLo = lo; v.NormHi = hi; v.ManualRange = true;
            }
            else                                                // 格式不对：不改，把显示刷回去
            {
                // On invalid input the last good range is written back and nothing is redrawn.
                it.RangeText = FmtRange(v.NormLo, v.NormHi, v.Data.Decimals);
                return;
            }
            it.RangeText = FmtRange(v.NormLo, v.NormHi, v.Data.Decimals);
            // Only normalized plots draw with NormLo/NormHi, so only then are the series parts
            // rebuilt and restyled.
            if (_normalized)
            {
                RebuildParts(v);
                ApplyStyle(v);
                ApplyVisibility(v);
            }
            UpdateGridAxis();
            if (_autoY) AutoScaleY();
            LayoutOverlay();
            PlotCtl.Refresh();
        }
        /// <summary>
        /// Time of the last pick-popup close. MinValue means it has never closed, so the first
        /// click is never swallowed.
        /// </summary>
        private DateTime _tagPickClosedAt = DateTime.MinValue;

        private void TagPickPopup_Closed(object sender, EventArgs e) => _tagPickClosedAt = DateTime.Now;

        /// <summary>弹层开着、点标签页头：关弹层不触发切换，避免出现「又打开了」的感觉。</summary>
        private void TagPickToggle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A click within 250 ms of the popup closing is the same click that closed it.
            // Swallowing it keeps the toggle off.
            if ((DateTime.Now - _tagPickClosedAt).TotalMilliseconds < 250)
            {
                TagPickToggle.IsChecked = false;
                e.Handled = true;
            }
        }

        private void SeriesFilterClear_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the text runs SeriesFilterBox_TextChanged, which closes the pick popup.
            // Focus then returns to the plot.
            SeriesFilterBox.Text = "";
            PlotHost.Focus();
        }

        private void SeriesCheckAll_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag chooses the action: "1" shows all, anything else hides all.
            bool on = (string)((FrameworkElement)sender).Tag == "1";
            foreach (var it in _itemsShown)              // 只作用于当前显示子集
            {
                var v = _views.FirstOrDefault(w => w.Item == it);
                // When showing, an item is skipped only if it is already visible and included.
                // When hiding, it is skipped if it is already hidden.
                if (v == null || (v.Visible == on && (!on || it.Included))) continue;   // 已经是目标态：跳过，免一次无谓重绘
                v.Visible = on;
                it.IsVisible = on;
                if (on) { v.LegendHidden = false; it.Included = true; }                 // 全选顺带打开图例
                ApplyVisibility(v);
            }
            // The refreshes run once after the loop, not once per item.
            UpdateFilterCount();
            UpdateGridAxis();
            if (_autoY) AutoScaleY();
            UpdateReadouts();
            RefreshAltView();
            PlotCtl.Refresh();
        }
        /// <summary>左列表「清除未选」：把当前子集里没勾眼的位号整批从列表移出，
        /// 走与行尾×同一条 RemoveFromList。</summary>
        private void SeriesClearUnticked_Click(object sender, RoutedEventArgs e)
        {
            // Removal acts on items whose eye is off, and only among those in _itemsShown.
            var toRemove = _itemsShown.Where(it => !it.IsVisible).ToList();
            if (toRemove.Count == 0) return;
            RemoveFromList(toRemove);
            Log.Write("清除未选：移出 " + toRemove.Count + " 个位号，列表剩 " + _items.Count(it => it.Included) + " 个");
        }

        private void RowRemove_MouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;  // 不触发行选中

        private void RowRemove_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if ((sender as FrameworkElement)?.DataContext is SeriesItem it)
                RemoveFromList(new[] { it });
        }

        private void RemoveSelectedFromList()
        {
            SeriesItem it = _selected?.Item;
            if (it == null || !it.Included) return;
            // The position is taken before removal, because IncludedChanged rebuilds _itemsShown
            // without the removed item.
            int i = _itemsShown.IndexOf(it);             // 从列表剔除；图里跟着消
            RemoveFromList(new[] { it });
            if (i >= 0 && _itemsShown.Count > 0)         // 移除后选中同一位置的位号
            {
                // Example: removing index 3 of 5 selects the item that moved into index 3.
                // Removing the last item selects the new last one.
                var vv = _views.FirstOrDefault(v => v.Item == _itemsShown[Math.Min(i, _itemsShown.Count - 1)]);
                if (vv != null) Select(vv);
            }
        }

        private void RemoveFromList(IEnumerable<SeriesItem> items)
        {
            // Removing from the list only clears Included. The series and its settings stay in
            // _views.
            foreach (var it in items) it.Included = false;
            IncludedChanged();
        }

        private void Row_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (ViewOf((sender as FrameworkElement)?.DataContext) is SeriesView v) Select(v);
        }

        private void Visible_Click(object sender, RoutedEventArgs e)
        {
            var v = ViewOf((sender as FrameworkElement)?.DataContext);
            if (v == null) return;
            // The item's IsVisible already holds the new eye state from its binding, and the view
            // copies it.
            v.Visible = v.Item.IsVisible;
            if (v.Visible) { v.LegendHidden = false; v.Item.Included = true; }   // 点眼即显示：同时放开图例隐藏
            ApplyVisibility(v);
            UpdateFilterCount();
            UpdateGridAxis();
            if (_autoY) AutoScaleY();
            else if (v.Shown && !_normalized) FitAxis(v, ViewMin, ViewMax);
            UpdateReadouts();
            RefreshAltView();
            PlotCtl.Refresh();
        }

        private void DecimalsAll_Click(object sender, RoutedEventArgs e)
        {
            if (_selected == null) return;
            int dec = _selected.Data.Decimals;
            // Copies the selected series' decimals to every series, including ones not currently
            // shown.
            foreach (var v in _views) { v.Data.Decimals = dec; RefreshLimitTexts(v); }
            UpdateReadouts();
            RefreshAltView();
            StatusHover.Text = L("st.decall", dec);
        }

        // ---------- 小数位数（△ 加一位 / ▽ 减一位，范围 0~6） ----------
        private void DecimalsStep_Click(object sender, RoutedEventArgs e)
        {
            if (_selected == null) return;
            // The button's Tag holds the step that is added. The result is clamped, so 6 + 1 stays
            // 6 and 0 - 1 stays 0.
            int dec = Math.Max(0, Math.Min(6, _selected.Data.Decimals + int.Parse((string)((FrameworkElement)sender).Tag)));
            _selected.Data.Decimals = dec;
            DecimalsText.Text = dec.ToString();
            RefreshLimitTexts(_selected);
            UpdateReadouts();
            RefreshAltView();
        }

        // ---------- 列显示 / 宽度 ----------
        private void ColsMenuButton_Click(object sender, MouseButtonEventArgs e)
        {
            // The menu is placed under the list header instead of at the mouse. Handling the event
            // keeps the header from reacting to the click.
            var cm = (ContextMenu)Resources["ColsMenu"];
            cm.PlacementTarget = ListHeader;
            cm.Placement = PlacementMode.Bottom;
            cm.IsOpen = true;
            e.Handled = true;
        }

        /// <summary>
        /// Column visibility is saved when the menu closes, not on each toggle.
        /// </summary>
        private void ColsMenu_Closed(object sender, RoutedEventArgs e) => ((ListColumns)Resources["Cols"]).Save();

        private void ColThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            var c = (ListColumns)Resources["Cols"];
            string name = (string)((FrameworkElement)sender).Tag;
            // Each drag step adds its horizontal change to the current width. Saving waits until
            // DragCompleted.
            c.SetWidth(name, c.GetWidth(name) + e.HorizontalChange);
        }

        private void ColThumb_DragCompleted(object sender, DragCompletedEventArgs e)
            => ((ListColumns)Resources["Cols"]).Save();

        // 双击分隔条: 该列宽度自适应到最长值
        private void ColThumb_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            var c = (ListColumns)Resources["Cols"];
            string name = (string)((FrameworkElement)sender).Tag;
            // This starting value is also the result for columns the switch does not measure, and
            // for any column when _views is empty.
            double w = 24;                                   // 纯图标列兜底宽
            foreach (var v in _views)
            {
                var it = v.Item;
                string txt;
                switch (name)
                {
                    case "tag":
                        // The tag column is measured in the semibold list font at the window font
                        // size, with 4 extra.
                        w = Math.Max(w, TextWidth(it.Tag, "Consolas", FontSize, FontWeights.SemiBold) + 4);
                        continue;
                    case "desc": txt = it.DescText; break;
                    case "unit": txt = it.UnitText; break;
                    case "level":                            // 图元 + 数字宽固定, 不随数据变
                        // The level column always takes its default width, whatever the data.
                        w = c.DefaultWidth("level");
                        continue;
                    case "lrl": txt = it.LrlText; break;
                    case "url": txt = it.UrlText; break;
                    case "hh": txt = it.HHText; break;
                    case "h": txt = it.HText; break;
                    case "l": txt = it.LText; break;
                    case "ll": txt = it.LLText; break;
                    case "c1":
                        // The cursor and delta columns are measured in Consolas at the window font
                        // size, with 6 extra.
                        w = Math.Max(w, TextWidth(it.C1Text, "Consolas", FontSize, FontWeights.Normal) + 6);
                        continue;
                    case "c2":
                        w = Math.Max(w, TextWidth(it.C2Text, "Consolas", FontSize, FontWeights.Normal) + 6);
                        continue;
                    case "delta":
                        w = Math.Max(w, TextWidth(it.DeltaText, "Consolas", FontSize, FontWeights.Normal) + 6);
                        continue;
                    default:
                        continue;
                }
                // Description and unit are measured in a proportional font with 6 extra. The other
                // text columns use Consolas with 12 extra, all at size 11.
                bool mono = name != "desc" && name != "unit";
                w = Math.Max(w, TextWidth(txt, mono ? "Consolas" : "Microsoft YaHei", 11, FontWeights.Normal) + (mono ? 12 : 6));
            }
            c.SetWidth(name, w);          // SetWidth 内部钳到 MinWidth
            c.Save();
            e.Handled = true;
        }

        /// <summary>列菜单每次打开刷新表头名。</summary>
        private void ColsMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Headers are looked up again from their Tag keys on every open, so a change of
            // language shows up without rebuilding the menu.
            foreach (var o in ((ContextMenu)sender).Items)
                if (o is MenuItem mi && mi.Tag is string k) mi.Header = L(k);
        }

        private void Swatch_Click(object sender, RoutedEventArgs e)
        {
            if (_selected == null) return;
            var v = _selected;
            // BaseHex comes from the swatch button's Tag. Hex is that colour adapted to the active
            // theme, and Hex is what gets drawn.
            v.BaseHex = (string)((Button)sender).Tag;      // 持久化值；显示色按当前配色换算
            v.Hex = PlotTheme.Adapt(v.BaseHex);
            v.Item.ColorBrush = Palette.ToBrush(v.Hex);
            // The numbered badge for the series, if there is one, is recoloured to match.
            if (_numBadges.TryGetValue(v, out Border b)) b.Background = v.Item.ColorBrush;
            ApplyStyle(v);
            StatsTag.Foreground = v.Item.ColorBrush;
            StyleTag.Foreground = v.Item.ColorBrush;
            HighlightSwatch();
            UpdateTagsAndLegend();
            LayoutOverlay();
            PlotCtl.Refresh();
        }

        private void HighlightSwatch()
        {
            if (PalettePanel == null) return;
            foreach (var ch in PalettePanel.Children)
                if (ch is Button b)
                    b.BorderBrush = (_selected != null && (string)b.Tag == _selected.BaseHex) ? Brushes.White : Brushes.Transparent;
        }

        private void WidthSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The label follows the slider even when the change comes from code. _suppressSlider
            // stops such changes from being written to the series.
            if (WidthText != null) WidthText.Text = e.NewValue.ToString("0.0") + " px";
            if (_suppressSlider || _selected == null) return;
            _selected.Width = (float)e.NewValue;
            ApplyStyle(_selected);
            PlotCtl.Refresh();
        }

        private void Dash_Click(object sender, RoutedEventArgs e)
        {
            // The dash style number comes from the button's Tag. A Tag that does not parse is
            // ignored.
            if (_selected == null || !(sender is Button b) || !int.TryParse(Convert.ToString(b.Tag), out int d)) return;
            _selected.Dash = d;
            ApplyStyle(_selected);
            MarkDashButtons();
            PlotCtl.Refresh();
        }

        private void MarkDashButtons()
        {
            foreach (var ch in DashPanel.Children)
                if (ch is Button b)
                    b.BorderBrush = (_selected != null && Convert.ToString(b.Tag) == _selected.Dash.ToString()) ? Brushes.White : Brushes.Transparent;
        }

        // ---------- 配色案面板：4 槽色块 / 点切换 / 右键改 ----------
        private void BuildThemeSlots()
        {
            // The slot row is rebuilt from scratch, so the active highlight and tooltips always
            // reflect PlotTheme.
            ThemeSlots.Children.Clear();
            for (int i = 0; i < PlotTheme.SlotCount; i++)
            {
                // A per-iteration copy of the index. The lambdas would otherwise all share the
                // loop variable and see its final value.
                int slot = i;
                var b = new Button
                {
                    Width = 26, Height = 22, Margin = new Thickness(0, 0, 4, 0),
                    Tag = slot, Cursor = Cursors.Hand,
                    Background = Palette.ToBrush(PlotTheme.Slots[i]),
                    BorderThickness = new Thickness(2),
                    BorderBrush = i == PlotTheme.Active ? Palette.ToBrush("#2962FF") : UiTheme.B("Ui.Border"),
                    ToolTip = L("theme.slot", i + 1, PlotTheme.Slots[i]),
                    Template = SlotTemplate(),
                };
                // Clicking activates the slot, rebuilds the row so the blue border moves to it,
                // then reapplies the theme.
                b.Click += (s, e) => { PlotTheme.SetActive(slot); BuildThemeSlots(); ApplyTheme(); };
                // Right-click opens the editor for that slot, and the event is handled so no
                // context menu appears.
                b.MouseRightButtonUp += (s, e) => { EditThemeSlot(slot); e.Handled = true; };
                ThemeSlots.Children.Add(b);
            }
        }

        /// <summary>只换个圆角矩形外形（Background/Border 走模板绑定）。</summary>
        private static ControlTemplate SlotTemplate()
        {
            // The template draws only a rounded Border, with its colours and thickness bound to
            // the button's own properties, so hover and press visuals are gone.
            var t = new ControlTemplate { TargetType = typeof(Button) };
            var bd = new FrameworkElementFactory(typeof(Border));
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            bd.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
            bd.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
            bd.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = RelativeSource.TemplatedParent });
            t.VisualTree = bd;
            return t;
        }

        /// <summary>
        /// Editing starts from whichever slot is active at the time of the click.
        /// </summary>
        private void ThemeEdit_Click(object sender, RoutedEventArgs e) => EditThemeSlot(PlotTheme.Active);
    }
}
