/*
 * Handles ribbon folding and the quick access bar. InitRibbon collects the ribbon pages' buttons
 * into _ribbonCmds before BuildQat, because QatKeys drops any stored key that has no collected
 * button. Fold state is saved under ribbon_fold and the bar's keys as a comma-separated list under
 * QatPref. Every add, remove or reset saves the list and rebuilds the whole bar. Bar buttons hold
 * no logic of their own: they bind text and IsEnabled to the source button and invoke its OnClick
 * through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace FenvoNo.UI
{
    // 功能区的折叠/临时展开与快速访问栏（QAT）。
    // 快速访问栏放的是指向功能区按钮的引用，不复制按钮；按钮文本绑定到原按钮，
    // 换语言两处会一起变。右键按钮可加入或移出快速访问栏。
    public partial class TrendWindow
    {
        private void InitRibbon()
        {
            _ribbonPages = new[] { RtHome, RtView, RtDiagram, RtEvents, RtOutput };
            foreach (var p in _ribbonPages) CollectCommands(p);
            ApplyRibbonFold(UiPrefs.GetBool("ribbon_fold", false));
            BuildQat();
            // PreviewMouseDown tunnels from the window, so a peek closes on any click outside
            // RibbonRoot even when the clicked control handles the event.
            PreviewMouseDown += (s, e) =>
            {
                // 点窗口别处收起临时展开的正文
                if (_ribbonPeek && !IsInside(e.OriginalSource as DependencyObject, RibbonRoot))
                { _ribbonPeek = false; RibbonBody.Visibility = Visibility.Collapsed; }
            };
        }

        /// <summary>
        /// The tab's Tag holds its page index as a string, and nothing happens until InitRibbon has
        /// filled _ribbonPages. Other pages are Hidden rather than Collapsed, so they still take
        /// part in layout.
        /// </summary>
        private void RibbonTab_Checked(object sender, RoutedEventArgs e)
        {
            if (_ribbonPages == null) return;
            int idx = int.Parse((string)((FrameworkElement)sender).Tag);
            for (int i = 0; i < _ribbonPages.Length; i++)
                _ribbonPages[i].Visibility = i == idx ? Visibility.Visible : Visibility.Hidden;
            RibbonBody.ScrollToHorizontalOffset(0);
        }

        private void RibbonTab_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only single clicks start a peek on a folded ribbon; the window-level handler closes
            // it again.
            if (_ribbonFolded && e.ClickCount == 1)
            { _ribbonPeek = true; RibbonBody.Visibility = Visibility.Visible; }
        }

        private void RibbonTab_DoubleClick(object sender, MouseButtonEventArgs e)
        { ToggleRibbonFold(); e.Handled = true; }

        private void RibbonFold_Click(object sender, RoutedEventArgs e) => ToggleRibbonFold();

        private void ToggleRibbonFold()
        {
            ApplyRibbonFold(!_ribbonFolded);
            UiPrefs.SetBool("ribbon_fold", _ribbonFolded);
        }

        private void ApplyRibbonFold(bool fold)
        {
            // Any fold change also ends a peek, so body visibility matches the fold state.
            _ribbonFolded = fold;
            _ribbonPeek = false;
            RibbonBody.Visibility = fold ? Visibility.Collapsed : Visibility.Visible;
            RibbonFoldButton.Content = fold ? "˅" : "˄";
        }

        private static bool IsInside(DependencyObject d, DependencyObject root)
        {
            while (d != null)
            {
                if (d == root) return true;
                // Visual elements are followed up the visual tree; others, such as content
                // elements, up the logical tree.
                d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }
            return false;
        }

        // ---------- 命令收集 ----------

        private void CollectCommands(DependencyObject root)
        {
            // Buttons are treated as leaves, so their content is not searched; popups and
            // PresetPanel are skipped entirely.
            foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            {
                if (child is Popup || child == PresetPanel) continue;
                if (child is ButtonBase bb)
                {
                    // Unnamed buttons are keyed by their first Click handler's method name plus
                    // Tag, and repeats get #2, #3 in traversal order. Example: two unnamed buttons
                    // with handler H and no Tag become cmd:H and cmd:H#2.
                    string key = string.IsNullOrEmpty(bb.Name)
                        ? "cmd:" + ClickHandlerName(bb) + (bb.Tag as string is string t ? "|" + t : "")
                        : bb.Name;
                    string unique = key; int n = 2;
                    while (_ribbonCmds.ContainsKey(unique)) unique = key + "#" + (n++);
                    _ribbonCmds[unique] = bb;
                }
                else CollectCommands(child);
            }
        }

        private static string ClickHandlerName(ButtonBase b)
        {
            try
            {
                // Reads the button's non-public EventHandlersStore to find the first Click
                // handler. If any step is missing or throws, the button's label text is used
                // instead.
                object store = typeof(UIElement).GetProperty("EventHandlersStore",
                    BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(b);
                var m = store?.GetType().GetMethod("GetRoutedEventHandlers",
                    BindingFlags.Public | BindingFlags.Instance);
                var h = m?.Invoke(store, new object[] { ButtonBase.ClickEvent })
                        as RoutedEventHandlerInfo[];
                if (h != null && h.Length > 0 && h[0].Handler != null)
                    return h[0].Handler.Method.Name;
            }
            catch { }
            return LabelOf(b);
        }

        // ---------- 快速访问栏 ----------

        private List<string> QatKeys()
        {
            var s = UiPrefs.GetString(QatPref, null);
            // With nothing stored, the default list is used; stored keys that match no collected
            // button are dropped silently.
            var keys = s == null ? QatDefault.ToList() : s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            return keys.Where(k => _ribbonCmds.ContainsKey(k)).ToList();
        }

        private void SaveQat(List<string> keys) => UiPrefs.SetString(QatPref, string.Join(",", keys));

        private void BuildQat()
        {
            if (_ribbonPages == null) return;
            QatPanel.Children.Clear();
            foreach (var key in QatKeys())
            {
                var src = _ribbonCmds[key];
                var btn = new Button
                {
                    Content = LabelView(src),
                    Padding = new Thickness(5, 0, 5, 0),
                    Margin = new Thickness(1),
                    MinWidth = 22
                };
                btn.ToolTip = src.ToolTip ?? LabelOf(src);
                // Binding IsEnabled to the source disables the bar button whenever the ribbon
                // button is disabled.
                btn.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding("IsEnabled") { Source = src });
                btn.Click += (s, e) => InvokeCommand(src);
                btn.ContextMenu = QatMenu(key, inQat: true);
                QatPanel.Children.Add(btn);
            }
        }

        /// <summary>功能区按钮的显示内容。字符串内容直接绑定；否则取最长的非图标文字块
        /// 绑定其文本，找不到时用按钮的文字标签。</summary>
        private static TextBlock LabelView(ButtonBase src)
        {
            var host = new TextBlock();
            // String content is bound directly. Otherwise panels, decorators and content controls
            // are walked for text blocks not tagged icon and not the ▾ arrow, and the one with the
            // longest trimmed text is bound.
            if (src.Content is string)
            {
                host.SetBinding(TextBlock.TextProperty,
                    new System.Windows.Data.Binding("Content") { Source = src });
                return host;
            }
            var parts = new List<TextBlock>();
            void Walk(object o)
            {
                if (o is TextBlock tb) { if ((tb.Tag as string) != "icon" && tb.Text.Trim() != "▾") parts.Add(tb); }
                else if (o is Panel p) foreach (var k in p.Children) Walk(k);
                else if (o is Decorator d) Walk(d.Child);
                else if (o is ContentControl c) Walk(c.Content);
            }
            Walk(src.Content);
            var text = parts.OrderByDescending(t => t.Text.Trim().Length).FirstOrDefault();
            if (text != null)
                host.SetBinding(TextBlock.TextProperty,
                    new System.Windows.Data.Binding("Text") { Source = text });
            else
                host.Text = LabelOf(src);
            return host;
        }

        private static string LabelOf(ButtonBase b)
        {
            // Unlike LabelView, this returns a fixed string joining every non-icon text block; it
            // is used for tooltips and fallback keys.
            if (b.Content is string s) return s.Trim();
            var parts = new List<string>();
            void Walk(object o)
            {
                if (o is TextBlock tb) { if ((tb.Tag as string) != "icon" && !string.IsNullOrWhiteSpace(tb.Text)) parts.Add(tb.Text.Trim()); }
                else if (o is Panel p) foreach (var k in p.Children) Walk(k);
                else if (o is Decorator d) Walk(d.Child);
                else if (o is ContentControl c) Walk(c.Content);
            }
            Walk(b.Content);
            return string.Join(" ", parts.Where(x => x != "▾")).Trim();
        }

        private static void InvokeCommand(ButtonBase b)
        {
            if (b == null || !b.IsEnabled) return;
            // Calls the protected OnClick so the source button's own Click handlers run as on a
            // real click; a null or disabled button is ignored.
            typeof(ButtonBase).GetMethod("OnClick",
                BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(b, null);
        }

        private ContextMenu QatMenu(string key, bool inQat)
        {
            var menu = new ContextMenu();
            var mi = new MenuItem { Header = L(inQat ? "qat.remove" : "qat.add") };
            mi.Click += (s, e) =>
            {
                var keys = QatKeys();
                // Adding skips keys already present, so this menu never puts one command on the
                // bar twice.
                if (inQat) keys.Remove(key); else if (!keys.Contains(key)) keys.Add(key);
                SaveQat(keys);
                BuildQat();
            };
            menu.Items.Add(mi);
            if (inQat)
            {
                var reset = new MenuItem { Header = L("qat.reset") };
                reset.Click += (s, e) => { UiPrefs.SetString(QatPref, null); BuildQat(); };
                menu.Items.Add(reset);
            }
            return menu;
        }

        private void Ribbon_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // 向上找最近的功能区按钮，弹出加入/移出快速访问栏的菜单
            var d = e.OriginalSource as DependencyObject;
            // Walks up from the clicked element until RibbonRoot. No menu appears for clicks in
            // the bar or preset list, on buttons with their own context menu, or on buttons that
            // were not collected. The offered item depends on whether the key is already on the
            // bar.
            while (d != null && d != RibbonRoot)
            {
                if (d == QatPanel || d == PresetPanel) return;    // 快速访问栏与预设列表不处理
                if (d is ButtonBase hit)
                {
                    if (hit.ContextMenu != null) return;
                    // Reverse lookup over the dictionary; a button that is not found gives a null
                    // key.
                    string key = _ribbonCmds.FirstOrDefault(kv => kv.Value == hit).Key;
                    if (key == null) return;
                    var menu = QatMenu(key, QatKeys().Contains(key));
                    menu.PlacementTarget = hit;
                    menu.IsOpen = true;
                    e.Handled = true;
                    return;
                }
                d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }
        }
    }
}
