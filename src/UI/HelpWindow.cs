/*
 * Shows one non-modal help window that renders a Markdown help text, embedded in the assembly, as
 * a WPF FlowDocument. The window has a table of contents on the left and a search box above it.
 * Build parses the text line by line into headings, paragraphs, lists and tables, and records one
 * Section per heading with its title, searchable raw text and heading paragraph. ApplySearch
 * filters the table of contents by that text; on Enter it also rebuilds the document with matches
 * highlighted and scrolls to the first hit. The static _open field keeps a single window alive
 * until it closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace FenvoNo.UI
{
    /// <summary>应用内帮助：左侧目录（可按标题过滤）+ 右侧渲染好的文档，可搜索。帮助文本本地就在程序集里。</summary>
    public sealed class HelpWindow : Window
    {
        /// <summary>
        /// Static brushes shared by every instance and every rebuild: Mark is the background of
        /// search hits, CodeBg of inline code and HeadBg of table header rows.
        /// </summary>
        private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(31, 39, 51));
        private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(90, 102, 119));
        private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(29, 95, 184));
        private static readonly Brush Rule = new SolidColorBrush(Color.FromRgb(213, 219, 227));
        private static readonly Brush HeadBg = new SolidColorBrush(Color.FromRgb(238, 242, 247));
        private static readonly Brush CodeBg = new SolidColorBrush(Color.FromRgb(240, 242, 245));
        private static readonly Brush Mark = new SolidColorBrush(Color.FromRgb(255, 229, 107));

        private readonly TextBox _search = new TextBox();
        private readonly TextBlock _hits = new TextBlock();
        private readonly ListBox _toc = new ListBox();
        private readonly FlowDocumentScrollViewer _view = new FlowDocumentScrollViewer();
        /// <summary>
        /// Each Build replaces this list wholesale, so Section objects from an earlier build are
        /// stale afterwards, which is why ApplySearch recomputes its hit list after calling Build.
        /// </summary>
        private List<Section> _sections = new List<Section>();
        /// <summary>
        /// The one live window; ShowHelp also checks IsLoaded, and the Closed handler resets this
        /// to null.
        /// </summary>
        private static HelpWindow _open;
        /// <summary>
        /// Records the language the current text was built with, so ShowHelp can compare it with
        /// Strings.English and reload only when it changed.
        /// </summary>
        private bool English;

        /// <summary>同一时间只开一个帮助窗口：已开就切到它（语言变了就换文本）。</summary>
        public static void ShowHelp(Window owner = null)
        {
            // Reuse path: a loaded window is reloaded only if the language changed, restored if
            // minimised, and activated instead of opening a second one.
            if (_open != null && _open.IsLoaded)
            {
                if (_open.English != Strings.English) _open.Reload();
                if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
                _open.Activate();
                return;
            }
            _open = new HelpWindow();
            // The owner is attached only when it is loaded; otherwise the window opens with no
            // owner at the default position.
            if (owner != null && owner.IsLoaded) { _open.Owner = owner; _open.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
            _open.Closed += (s, e) => _open = null;
            _open.Show();
        }

        private HelpWindow()
        {
            // Layout is built in code: a 270-pixel side panel (search box, hit count, table of
            // contents), a 1-pixel separator, then the document viewer.
            Width = 1060; Height = 760; MinWidth = 640; MinHeight = 400;
            Background = Brushes.White;
            FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI");
            ShowInTaskbar = true;

            var side = new DockPanel { Width = 270, Margin = new Thickness(10, 10, 6, 10) };
            var searchRow = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            _search.Height = 26; _search.Padding = new Thickness(4, 3, 4, 3);
            _search.FontSize = 13;
            // Typing only filters the table of contents; Enter also highlights and jumps, and
            // marking it handled keeps the key from going further.
            _search.TextChanged += (s, e) => ApplySearch(false);
            _search.KeyDown += (s, e) => { if (e.Key == Key.Return) { ApplySearch(true); e.Handled = true; } };
            searchRow.Children.Add(_search);
            DockPanel.SetDock(searchRow, Dock.Top);
            side.Children.Add(searchRow);
            _hits.Foreground = Muted; _hits.FontSize = 11; _hits.Margin = new Thickness(2, 0, 0, 6);
            DockPanel.SetDock(_hits, Dock.Top);
            side.Children.Add(_hits);
            _toc.BorderThickness = new Thickness(0);
            _toc.FontSize = 13;
            // Replacing ItemsSource clears the selection to null, and the type test skips that
            // case so only a real pick scrolls.
            _toc.SelectionChanged += (s, e) => { if (_toc.SelectedItem is Section sec) ScrollTo(sec); };
            side.Children.Add(_toc);

            _view.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _view.IsToolBarVisible = false;
            _view.Zoom = 100;

            var split = new DockPanel();
            var sep = new Border { Width = 1, Background = Rule };
            // 两次 DockPanel.SetDock 虽然都发生在任何布局之前，但为保证「分隔条
            // 永远在目录和正文之间」，显式用两个 Dock.Left 子项，由声明顺序排版
            DockPanel.SetDock(side, Dock.Left);
            DockPanel.SetDock(sep, Dock.Left);
            split.Children.Add(side);
            split.Children.Add(sep);
            // The viewer is added last with no Dock value, so the DockPanel's default last-child
            // fill gives it all remaining width.
            split.Children.Add(_view);
            Content = split;

            // Handling Escape and Ctrl+F in the window's preview event makes them work whichever
            // child control has focus.
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape) { Close(); e.Handled = true; }
                else if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
                { _search.Focus(); _search.SelectAll(); e.Handled = true; }
            };
            // The first Reload fills the title, tooltip, document and table of contents before the
            // window is shown.
            Reload();
        }

        private void Reload()
        {
            // Rebuilding without highlight and then reapplying the current query keeps the search
            // box filtering the new sections after a language switch.
            English = Strings.English;
            Title = English ? "FenvoNo Help" : "FenvoNo 帮助";
            _search.ToolTip = English ? "Search (Enter: highlight and jump to the first match; Ctrl+F)" : "搜索（回车：高亮并跳到第一处；Ctrl+F）";
            Build(null);
            ApplySearch(false);
        }

        private static string LoadText(bool english)
        {
            // The text comes from an embedded resource picked by language; a missing resource
            // yields a minimal Markdown document, so Build still produces one Section titled Help.
            var name = english ? "FenvoNo.Help.help-en.md" : "FenvoNo.Help.help-zh.md";
            using (var s = typeof(HelpWindow).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) return "# Help\n\nHelp text not found.";
                // StreamReader reads UTF-8 by default and detects a byte-order mark if one is
                // present.
                using (var r = new System.IO.StreamReader(s)) return r.ReadToEnd();
            }
        }

        /// <summary>回车（jump=true）= 高亮 + 跳到第一处命中；打字只过滤目录。高亮是跟本次搜索走的临时色块，不是常态。</summary>
        private void ApplySearch(bool jump)
        {
            // An empty or whitespace-only query restores the full list; on Enter it also rebuilds
            // without highlight to clear the marks left by an earlier Enter search.
            var q = _search.Text.Trim();
            if (q.Length == 0)
            {
                if (jump) Build(null);
                _toc.ItemsSource = _sections;
                _hits.Text = English ? "Type to search" : "输入关键字搜索";
                return;
            }
            // A section matches when the query appears case-insensitively anywhere in its
            // collected text (heading, paragraphs, list items, table cells), not only in its
            // title.
            var keep = _sections.Where(s => s.Text.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            _toc.ItemsSource = keep;
            // With 3 matches while typing, the English label reads "3 sections · Enter to
            // highlight"; after Enter the hint part is dropped.
            _hits.Text = keep.Count == 0 ? (English ? "No match" : "没有找到")
                : (English ? keep.Count + " sections" : "在 " + keep.Count + " 节里找到") + (jump ? "" : (English ? " · Enter to highlight" : " · 回车高亮"));
            if (!jump || keep.Count == 0) return;
            // 回车后用高亮重建，目录保持同样的命中列表
            var firstTitle = keep[0].Title;
            Build(q);
            keep = _sections.Where(s => s.Text.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            _toc.ItemsSource = keep;
            var first = keep.FirstOrDefault(s => s.Title == firstTitle) ?? keep.FirstOrDefault();
            // 跳转必须等文档排版完，改异步：用户先看到高亮正文，跳转在下一帧 —— 回车立刻有反馈
            Dispatcher.BeginInvoke(new Action(() => ScrollTo(first)),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void ScrollTo(Section sec)
        {
            // A null section, or one without a heading paragraph, does nothing.
            if (sec?.Head == null) return;
            // FindScroll looks for the ScrollViewer inside the viewer's template; without one,
            // BringIntoView is the coarser fallback.
            var viewer = FindScroll(_view);
            if (viewer == null) { sec.Head.BringIntoView(); return; }
            // Forcing layout first lets GetCharacterRect return a real position; an empty rect
            // still falls back to BringIntoView.
            _view.UpdateLayout();
            var rect = sec.Head.ContentStart.GetCharacterRect(LogicalDirection.Forward);
            if (rect.IsEmpty) { sec.Head.BringIntoView(); return; }
            // Adds rect.Top to the current offset, minus a 12-pixel gap, floored at zero. Example:
            // offset 400 and rect.Top 300 give 688.
            viewer.ScrollToVerticalOffset(Math.Max(0, viewer.VerticalOffset + rect.Top - 12));
        }

        /// <summary>
        /// Depth-first search of the visual tree that checks the node before its children and
        /// returns the first ScrollViewer, or null if there is none.
        /// </summary>
        private static ScrollViewer FindScroll(DependencyObject d)
        {
            if (d is ScrollViewer sv) return sv;
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); i++)
            {
                var r = FindScroll(System.Windows.Media.VisualTreeHelper.GetChild(d, i));
                if (r != null) return r;
            }
            return null;
        }

        /// <summary>帮助小书原文是 Markdown：标题/列表/表格/粗体/反引号代码 都渲染成文档元素。
        /// 没有命中但仍重建，是为了清掉上次搜索留下的高亮色块。</summary>
        private void Build(string highlight)
        {
            // Each Build makes a fresh document and Section list and assigns them to the viewer
            // and _sections only at the end, so a rebuild fully replaces old highlights and
            // sections.
            var doc = new FlowDocument
            {
                FontFamily = FontFamily,
                FontSize = 14,
                Foreground = Ink,
                LineHeight = 22,
                PagePadding = new Thickness(28, 18, 28, 28),
                TextAlignment = TextAlignment.Left,
            };
            var sections = new List<Section>();
            // Holds the Section of the latest heading; text before the first heading is rendered
            // but belongs to no Section, so search cannot find it.
            Section cur = null;

            var para = new List<string>();
            // list is the current top-level List, sub is the nested List under its last item, and
            // rows collects table rows until FlushTable runs.
            List list = null;
            List sub = null;
            List<string[]> rows = null;

            // 段落/列表里出现的原文片段进当前节的搜索文本（搜索靠它定位）
            void AddText(string t) { if (cur != null) cur.Text += "\n" + t; }

            // 这些函数依赖 doc/para/rows 等局部量，收成局部函数
            void FlushPara()
            {
                if (para.Count == 0) return;
                // Consecutive prose lines are joined with spaces into one paragraph, so a
                // hard-wrapped Markdown paragraph reflows.
                var text = string.Join(" ", para);
                var p = new Paragraph { Margin = new Thickness(0, 0, 0, 10) };
                AddInlines(p.Inlines, text, highlight);
                doc.Blocks.Add(p);
                AddText(text);
                para.Clear();
            }
            // Ending a list only forgets it; its items are already in the document.
            void FlushList() { list = null; sub = null; }
            void FlushTable()
            {
                if (rows == null) return;
                var grid = new Table { CellSpacing = 0, BorderBrush = Rule, BorderThickness = new Thickness(1, 1, 0, 0), Margin = new Thickness(0, 2, 0, 12) };
                // The column count is the widest row, and shorter rows are padded with empty cells
                // below. With exactly two columns the widths are 1* and 2*, giving the second
                // column two thirds; otherwise all columns are equal.
                int cols = rows.Max(r => r.Length);
                for (int i = 0; i < cols; i++)
                    grid.Columns.Add(new TableColumn { Width = i == 0 && cols == 2 ? new GridLength(1, GridUnitType.Star) : new GridLength(cols == 2 ? 2 : 1, GridUnitType.Star) });
                var group = new TableRowGroup();
                for (int ri = 0; ri < rows.Count; ri++)
                {
                    var r = new TableRow();
                    // The first collected row is styled as the header, whether or not a separator
                    // row followed it.
                    if (ri == 0) r.Background = HeadBg;
                    for (int ci = 0; ci < cols; ci++)
                    {
                        var text = ci < rows[ri].Length ? rows[ri][ci] : "";
                        var p = new Paragraph { Margin = new Thickness(0), FontSize = 13 };
                        if (ri == 0) p.FontWeight = FontWeights.SemiBold;
                        AddInlines(p.Inlines, text, highlight);
                        r.Cells.Add(new TableCell(p) { BorderBrush = Rule, BorderThickness = new Thickness(0, 0, 1, 1), Padding = new Thickness(8, 4, 8, 4) });
                        AddText(text);
                    }
                    group.Rows.Add(r);
                }
                grid.RowGroups.Add(group);
                doc.Blocks.Add(grid);
                // Clearing rows lets the next table line start a new table.
                rows = null;
            }
            void FlushAll() { FlushPara(); FlushList(); FlushTable(); }

            // Normalising CRLF to LF before splitting keeps carriage returns out of the lines;
            // TrimEnd drops any other trailing whitespace.
            foreach (var raw in LoadText(English).Replace("\r\n", "\n").Split('\n'))
            {
                var line = raw.TrimEnd();
                // A blank line ends the current paragraph, list and table.
                if (line.Length == 0) { FlushAll(); continue; }

                // 标题
                var h = Regex.Match(line, @"^(#{1,3}) (.+)$");
                if (h.Success)
                {
                    FlushAll();
                    int lvl = h.Groups[1].Value.Length;
                    var txt = h.Groups[2].Value;
                    var p = new Paragraph
                    {
                        FontSize = lvl == 2 ? 18 : lvl == 1 ? 24 : 15,
                        FontWeight = FontWeights.Bold,
                        Foreground = lvl == 1 ? Accent : Ink,
                        Margin = new Thickness(0, lvl == 1 ? 18 : 14, 0, 8),
                    };
                    if (lvl == 1) { p.BorderBrush = Rule; p.BorderThickness = new Thickness(0, 0, 0, 1); p.Padding = new Thickness(0, 0, 0, 4); }
                    AddInlines(p.Inlines, txt, highlight);
                    doc.Blocks.Add(p);
                    // Every heading starts its own Section, but Level is capped at 2, so level-3
                    // headings are indented like level 2 in the table of contents.
                    cur = new Section { Level = Math.Min(lvl, 2), Title = txt, Text = txt, Head = p };
                    sections.Add(cur);
                    continue;
                }

                // 表格（| a | b | / |---|---|），分隔行不进表
                if (line.StartsWith("|"))
                {
                    FlushPara(); FlushList();
                    // Outer pipes are trimmed before splitting, so "| a | b |" gives cells "a" and
                    // "b". A row whose cells are all dashes (at least three, optional colons) is
                    // the separator and is dropped.
                    var cells = line.Trim('|').Split('|').Select(c => c.Trim()).ToArray();
                    if (!cells.All(c => Regex.IsMatch(c, @"^:?-{3,}:?$"))) { if (rows == null) rows = new List<string[]>(); rows.Add(cells); }
                    continue;
                }
                // Any non-table line closes an open table before it is handled.
                FlushTable();

                // 列表
                var li = Regex.Match(line, @"^( *)(- |\d+\. )(.+)$");
                if (li.Success)
                {
                    FlushPara();
                    bool nested = li.Groups[1].Value.Length >= 2, numbered = char.IsDigit(li.Groups[2].Value[0]);
                    var body = li.Groups[3].Value;
                    var item = new Paragraph { Margin = new Thickness(0, 0, 0, 3) };
                    AddInlines(item.Inlines, body, highlight);
                    AddText(body);
                    // A nested item goes into a circle-marked sublist inside the last top-level
                    // item; with no top-level item yet, it becomes a top-level item instead.
                    if (nested && list != null && list.ListItems.Count > 0)
                    {
                        if (sub == null)
                        {
                            sub = new List { MarkerStyle = TextMarkerStyle.Circle, Margin = new Thickness(0, 2, 0, 4), Padding = new Thickness(18, 0, 0, 0) };
                            list.ListItems.LastListItem.Blocks.Add(sub);
                        }
                        sub.ListItems.Add(new ListItem(item));
                    }
                    else
                    {
                        // Switching between numbered and bulleted items starts a new top-level
                        // list so the markers match; any top-level item also ends the sublist.
                        if (list == null || numbered != (list.MarkerStyle == TextMarkerStyle.Decimal))
                        {
                            list = new List { MarkerStyle = numbered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc, Margin = new Thickness(0, 0, 0, 10), Padding = new Thickness(22, 0, 0, 0) };
                            doc.Blocks.Add(list);
                        }
                        sub = null;
                        list.ListItems.Add(new ListItem(item));
                    }
                    continue;
                }
                // A prose line ends any list, so the following text becomes a paragraph rather
                // than part of the last item.
                FlushList();
                // 散文行 = 当前段落的一部分（不能直接各开一个段落，否则会一行一行地散开）
                para.Add(line.Trim());
            }
            // The final flush emits whatever paragraph, list or table the text ended in.
            FlushAll();
            _sections = sections;
            _view.Document = doc;
        }

        /// <summary>行内：**粗体**、`代码`（顺带把命中的搜索词高亮）。</summary>
        private static void AddInlines(InlineCollection target, string text, string highlight)
        {
            // 先按 **..** / `..` 切块
            foreach (Match m in Regex.Matches(text, @"\*\*(.+?)\*\*|`([^`]+)`|[^*`]+|[*`]"))
            {
                // The pattern puts bold in group 1 and code in group 2, plain text otherwise; an
                // unpaired "*" or "`" comes out as plain text. Example: "press **Ctrl** or `F1`"
                // gives plain "press ", bold "Ctrl", plain " or ", code "F1".
                if (m.Groups[1].Success)
                {
                    var bold = new Bold();
                    AddRuns(bold.Inlines, m.Groups[1].Value, highlight, null);
                    target.Add(bold);
                }
                else if (m.Groups[2].Success)
                {
                    // Code spans get the code background and a monospace font; hits inside them
                    // take the Mark background instead.
                    AddRuns(target, m.Groups[2].Value, highlight, CodeBg, new FontFamily("Consolas, Microsoft YaHei UI"));
                }
                else AddRuns(target, m.Value, highlight, null);
            }
        }

        /// <summary>把一段文字里的搜索命中词做成黄色高亮 Run，其余按原样。</summary>
        private static void AddRuns(InlineCollection target, string text, string highlight, Brush bg,
            FontFamily font = null)
        {
            // Splits text at each case-insensitive occurrence of highlight, with gaps in bg and
            // hits in Mark. Matching is per chunk, so a query spanning a bold boundary is not
            // marked. Example: "Save and save" with "save" gives Mark "Save", " and ", Mark
            // "save".
            int start = 0;
            if (!string.IsNullOrEmpty(highlight))
            {
                int i = text.IndexOf(highlight, StringComparison.OrdinalIgnoreCase);
                while (i >= 0)
                {
                    if (i > start) target.Add(MakeRun(text.Substring(start, i - start), bg, font));
                    target.Add(MakeRun(text.Substring(i, highlight.Length), Mark, font));
                    start = i + highlight.Length;
                    i = text.IndexOf(highlight, start, StringComparison.OrdinalIgnoreCase);
                }
            }
            // The tail, or the whole text when nothing is highlighted, goes last; empty text adds
            // no Run.
            if (start < text.Length) target.Add(MakeRun(text.Substring(start), bg, font));
        }

        private static Run MakeRun(string t, Brush bg, FontFamily font)
        {
            var r = new Run(t);
            // A null bg or font leaves the Run inheriting from its parent.
            if (bg != null) r.Background = bg;
            if (font != null) r.FontFamily = font;
            return r;
        }

        /// <summary>
        /// One per heading: Title for the table of contents, Text gathering the heading plus raw
        /// body text for search, and Head for scrolling. ToString is what the ListBox shows,
        /// indenting every entry whose Level is not 1 by four spaces.
        /// </summary>
        private sealed class Section
        {
            public int Level;
            public string Title;
            public string Text;
            public Paragraph Head;
            public override string ToString() => (Level == 1 ? "" : "    ") + Title;
        }
    }
}
