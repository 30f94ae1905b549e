/*
 * Dialog showing, for each curve name, its match from the alarm library, colored by match kind,
 * plus an editable combo box for choosing a library tag. Typing in a combo filters a snapshot of
 * all library tags taken when the dialog opens. On OK, Save writes TagMap entries only for rows
 * the operator changed, and Saved reports how many were written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FenvoNo.ExcelIO;

namespace FenvoNo.UI
{
    #region 位号匹配对话框

    /// <summary>
    /// 逐条曲线列出它在报警库里匹配到的位号；操作员可手动指定位号，或选「自动」恢复自动匹配。
    /// </summary>
    public class TagMatchDialog : Window
    {
        /// <summary>
        /// The leading control character keeps this marker from ever equaling a typed tag.
        /// </summary>
        const string Auto = "\u0001auto";
        public int Saved { get; private set; }   // 保存时改动了几个位号的映射（0 = 一个没动，调用方别去重绘）
        /// <summary>
        /// Each row holds the curve name, its combo box and the tag shown when the dialog opened.
        /// </summary>
        readonly List<Tuple<string, ComboBox, string>> _rows = new List<Tuple<string, ComboBox, string>>();

        public TagMatchDialog(IList<string> curveTags)
        {
            DialogLook.Apply(this, Strings.L("tm.title"), 760);
            var root = new StackPanel { Margin = new Thickness(16) };
            root.Children.Add(DialogLook.Label(Strings.L("tm.hint"), muted: true));

            var grid = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(24) });
            AddCell(grid, DialogLook.Label(Strings.L("tm.col.curve"), muted: true), 0, 0);
            AddCell(grid, DialogLook.Label(Strings.L("tm.col.kind"), muted: true), 0, 1);
            AddCell(grid, DialogLook.Label(Strings.L("tm.col.tag"), muted: true), 0, 2);
            // Taken once, so a library refresh while the dialog is open does not change the
            // suggestions.
            var all = AlarmLibrary.AllTags();
            int rr = 1;
            foreach (string curve in curveTags)
            {
                MatchResult r = AlarmLibrary.Resolve(curve);
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
                AddCell(grid, new TextBlock { Text = curve, FontFamily = new FontFamily("Consolas"), Foreground = DialogLook.Fg, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = curve }, rr, 0);
                // Four tones: accepted manual, accepted automatic, no match, and a match that was
                // not accepted.
                string tone = r.Accepted ? (r.Kind == MatchKind.Manual ? "#C792EA" : "#3FD8A8") : (r.Kind == MatchKind.None ? "#FF6B8B" : "#F4CF4E");
                AddCell(grid, new TextBlock { Text = TagMatch.KindText(r.Kind), Foreground = Palette.ToBrush(tone), VerticalAlignment = VerticalAlignment.Center }, rr, 1);
                var cb = new ComboBox { IsEditable = true, Height = 24, Margin = new Thickness(0, 2, 0, 2) };
                cb.Items.Add(new ComboBoxItem { Content = Strings.L("tm.auto"), Tag = Auto });
                // Offers the match candidates, or just the matched tag if there are none.
                foreach (string c in (r.Candidates.Count > 0 ? r.Candidates : (r.Tag == null ? new List<string>() : new List<string> { r.Tag }))) cb.Items.Add(c);
                string keep = r.Accepted ? r.Tag : "";               // 必须记下原值：用户若没动这一项，就别去写手动映射
                cb.Text = keep;
                cb.KeyUp += (s, e) =>
                {
                    // The arrow keys move through the open list; rebuilding it would drop the highlight.
                    if (e.Key == System.Windows.Input.Key.Up || e.Key == System.Windows.Input.Key.Down) return;
                    // 按输入的内容从报警库里筛候选（最多 30 条）
                    string q = (cb.Text ?? "").Trim().ToUpperInvariant();
                    // One character would match too much, so filtering starts at two.
                    if (q.Length < 2) return;
                    // Case-insensitive substring match, capped at 30 suggestions.
                    var hits = all.Where(x => x.ToUpperInvariant().Contains(q)).Take(30).ToList();
                    // Rebuilding the item list can change the edit text, so it is saved and
                    // restored.
                    string keepText = cb.Text;
                    while (cb.Items.Count > 1) cb.Items.RemoveAt(1);
                    foreach (string x in hits) cb.Items.Add(x);
                    cb.Text = keepText;
                    cb.IsDropDownOpen = hits.Count > 0;
                };
                AddCell(grid, cb, rr, 2);
                _rows.Add(Tuple.Create(curve, cb, keep));
                rr++;
            }
            root.Children.Add(new ScrollViewer { Content = grid, MaxHeight = 460, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            // Save runs before DialogResult is set, since setting it closes the window.
            var ok = new Button { Content = Strings.L("ok"), IsDefault = true }; ok.Click += (s, e) => { Save(); DialogResult = true; };
            var cancel = new Button { Content = Strings.L("cancel"), IsCancel = true };
            root.Children.Add(DialogLook.Buttons(ok, cancel));
            Content = root;
        }

        static void AddCell(Grid g, UIElement e, int row, int col) { Grid.SetRow(e, row); Grid.SetColumn(e, col); g.Children.Add(e); }

        void Save()
        {
            // 只写两头：清空/选「自动」（=回到自动）与键入的 **实际存在于报警库** 的名字。
            foreach (var row in _rows)
            {
                ComboBox cb = row.Item2;
                // Automatic only when the special first item itself is selected, not when its
                // label is typed.
                bool auto = cb.SelectedItem is ComboBoxItem i && i.Tag as string == Auto;
                string now = auto ? "" : (cb.Text ?? "").Trim();
                if (!auto && now == row.Item3) continue;             // 用户没动这一项
                // Cleared text passes this check and is written as "" like the automatic choice.
                if (!auto && now.Length > 0 && !AlarmLibrary.TryGetTable(now, out _)) continue;   // 不是报警库里的真名 —— 丢弃
                // The counter lets the caller skip redrawing when nothing changed.
                TagMap.Set(row.Item1, now); Saved++;
            }
        }
    }

    #endregion
}
