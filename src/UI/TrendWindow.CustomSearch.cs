/*
 * Keeps a user's saved searches, each a name and a query, in the "ev_custom" preference and shows
 * them as chips with match counts. LoadCustom reads and cleans the stored string, and SaveCustom
 * writes it back, drops deleted queries from the active CustomKind filter, and refreshes the event
 * view. Every edit reloads from storage, changes the list and saves it again. Matchers are cached
 * per query in _customCache, and chip counts are cached in _customCount until the counting key
 * changes. PassCustom keeps an event when any selected query matches it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.Stylers;
using FenvoNo.ExcelIO;
using CheckBox = System.Windows.Controls.CheckBox;
using MessageBox = System.Windows.MessageBox;

namespace FenvoNo.UI
{
    /// <summary>
    /// 나만의 검색 — 자주 쓰는 검색식을 이름을 붙여 설정에 저장하는 칩 묶음.
    /// 이름을 비우면 검색식이 그대로 이름이다.
    /// </summary>
    public partial class TrendWindow
    {
        // 검색식별 매처 캐시 — 흐린 검색 설정이 바뀌면 다시 만든다.
        private EventSearch CustomMatcher(string q)
        {
            // A cached matcher is reused only if it was built with the current fuzzy setting;
            // otherwise it is rebuilt and replaces the entry for that query.
            bool f = FuzzyOn;
            if (!_customCache.TryGetValue(q, out var m) || m.Fuzzy != f) _customCache[q] = m = new EventSearch(q, f);
            return m;
        }

        private bool PassCustom(EventItem ev, HashSet<string> queries)
        {
            // The searchable text is built once per event and shared by every query tested below.
            string hay = SearchHay(ev);
            // Queries are OR-ed: the first match wins, and an empty set returns false.
            foreach (var q in queries)
            {
                var m = CustomMatcher(q);
                // Empty matchers are skipped, so a blank query never lets an event through.
                if (!m.IsEmpty && m.Match(hay)) return true;
            }
            return false;
        }

        // ── 저장소 (이름·검색식) ──

        private static List<CustomSearch> LoadCustom()
        {
            var list = new List<CustomSearch>();
            // Records are split on the unit-separator character, and a missing preference becomes
            // an empty string with no records.
            foreach (var raw in (UiPrefs.GetString("ev_custom", "") ?? "").Split(new[] { '\u001F' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Each record is the name, the record-separator character, then the query; a
                // record without the separator is treated as a bare query.
                var f = raw.Split('\u001E');
                // For example, a record with name "Alarms" and query "alarm fail" gives Name
                // "Alarms", while a record "pump" with no separator gives Name and Query both
                // "pump".
                string q = f.Length > 1 ? f[1] : f[0];
                // Blank queries and any later duplicate of a query are dropped, so Query works as
                // the unique key for rename, delete and filters.
                if (q.Trim().Length == 0 || list.Any(c => c.Query == q)) continue;
                list.Add(new CustomSearch { Name = f[0].Length > 0 ? f[0] : q, Query = q });
            }
            return list;
        }

        private void SaveCustom(List<CustomSearch> list)
        {
            // An empty list writes null to clear the preference; otherwise only the first
            // MaxCustom entries are stored.
            UiPrefs.SetString("ev_custom", list.Count == 0 ? null
                : string.Join("\u001F", list.Take(MaxCustom).Select(c => c.Name + "\u001E" + c.Query)));
            if (_evFilters.TryGetValue(CustomKind, out var f))
            {   // 지워진 나만의 검색은 필터 선택에서도 떼어낸다
                // A query kept in the filter selection is removed when no saved search has it any
                // more, and an empty selection removes the whole CustomKind filter.
                f.RemoveWhere(q => !list.Any(c => c.Query == q));
                if (f.Count == 0) _evFilters.Remove(CustomKind);
            }
            ApplyEventView();
        }

        // ── 칩 ──

        private void BuildCustomChips(List<EventItem> basis)
        {
            // Returns early while the chip panel is not present, so it is safe to call before the
            // UI is built.
            if (StatsCustom == null) return;
            var list = LoadCustom();
            // The count-cache key combines the basis size, its first and last X, the fuzzy flag
            // and the search box text; for example 120 events from X 3 to X 98 with fuzzy off
            // gives "120|3|98|False|text".
            string key = $"{basis.Count}|{(basis.Count > 0 ? $"{basis[0].X}|{basis[basis.Count - 1].X}" : "")}|{FuzzyOn}|{SearchBox?.Text}";
            if (key != _customCountKey) { _customCount.Clear(); _customCountKey = key; }   // 구간·검색 설정이 바뀌면 다시 센다
            StatsCustomTitle.Text = L("cs.title", list.Count, MaxCustom);
            StatsCustom.Children.Clear();
            foreach (var cs in list)
            {
                var m = CustomMatcher(cs.Query);
                if (!_customCount.TryGetValue(cs.Query, out int n))
                    _customCount[cs.Query] = n = m.IsEmpty ? 0 : basis.Count(ev => m.Match(SearchHay(ev)));
                // The last argument marks chips whose query matches no events.
                var chip = Chip(cs.Name + "  " + n, "#7FB4FF", CustomKind, cs.Query, n == 0);
                chip.ToolTip = L("tip.cs.chip", cs.Query);
                var item = cs;
                var menu = new ContextMenu();
                var mSearch = new MenuItem { Header = L("cs.tosearch") };
                mSearch.Click += (_, _) => { SearchBox.Text = item.Query; SearchBox.Focus(); SearchBox.CaretIndex = item.Query.Length; };
                var mRename = new MenuItem { Header = L("pre.rename") };
                mRename.Click += (_, _) => RenameCustom(item.Query);
                var mDel = new MenuItem { Header = L("cs.delete") };
                // Delete reloads the stored list instead of using the loop's list, so a change
                // made since the chips were built is kept.
                mDel.Click += (_, _) => { var l = LoadCustom(); l.RemoveAll(c => c.Query == item.Query); SaveCustom(l); };
                menu.Items.Add(mSearch);
                menu.Items.Add(mRename);
                menu.Items.Add(new Separator());
                menu.Items.Add(mDel);
                chip.ContextMenu = menu;
                StatsCustom.Children.Add(chip);
            }
            if (list.Count == 0)
                StatsCustom.Children.Add(new TextBlock { Text = L("cs.none"), Foreground = UiTheme.B("Ui.Faint"), FontSize = 11, TextWrapping = TextWrapping.Wrap });
        }

        // ── 추가·이름 바꾸기·관리 ──

        /// <summary>검색 칸의 식을 이름을 물어 나만의 검색으로 저장한다.</summary>
        private void CustomAdd_Click(object sender, RoutedEventArgs e)
        {
            // The trimmed search box text is what gets saved, so surrounding spaces never create
            // separate entries.
            string q = (SearchBox.Text ?? "").Trim();
            if (q.Length == 0)
            {
                ChoiceDialog.Ask(this, L("cs.name"), L("cs.empty"), L("ok"));
                return;
            }
            var list = LoadCustom();
            // An existing query is only reported in the status bar; no dialog is shown and nothing
            // is saved.
            if (list.Any(c => c.Query == q))
            {
                StatusHover.Text = L("cs.exists", q);
                return;
            }
            if (list.Count >= MaxCustom)
            {
                ChoiceDialog.Ask(this, L("cs.name"), L("cs.full", MaxCustom), L("ok"));
                return;
            }
            // AskText returning null means the prompt was cancelled; an empty name falls back to
            // the query, in the same way LoadCustom does.
            string name = AskText(L("cs.name"), L("cs.name.prompt", q), q);
            if (name == null) return;
            list.Add(new CustomSearch { Name = name.Length > 0 ? name : q, Query = q });
            SaveCustom(list);
            // After saving, the search is remembered and the stats panel is expanded so the new
            // chip is visible.
            RememberSearch();
            StatsExpander.IsExpanded = true;
        }

        /// <summary>
        /// The entry is found by query; when it is gone, nothing happens.
        /// </summary>
        private void RenameCustom(string query)
        {
            var list = LoadCustom();
            var cs = list.FirstOrDefault(x => x.Query == query);
            if (cs == null) return;
            string name = AskText(L("cs.name"), L("cs.name.prompt", cs.Query), cs.Name);
            // An empty or cancelled name leaves the old name as it is, unlike adding, where an
            // empty name becomes the query.
            if (string.IsNullOrEmpty(name)) return;
            cs.Name = name;
            SaveCustom(list);
        }

        /// <summary>나만의 검색 메뉴 — 관리·내보내기·가져오기·모두 지우기.</summary>
        private void CustomMenu_Click(object sender, RoutedEventArgs e)
        {
            // The list is read once here, so export and the clear-all confirmation use the list as
            // it was when the menu opened.
            var list = LoadCustom();
            var menu = new ContextMenu { PlacementTarget = (UIElement)sender, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            // Manage, export and clear are disabled when no searches are saved; import stays
            // enabled.
            var mManage = new MenuItem { Header = L("cs.manage"), IsEnabled = list.Count > 0 };
            mManage.Click += (_, _) => ManageCustom();
            var mExport = new MenuItem { Header = L("cs.export.all"), IsEnabled = list.Count > 0 };
            mExport.Click += (_, _) => ExportCustom(list);
            var mImport = new MenuItem { Header = L("cs.import") };
            mImport.Click += (_, _) => ImportCustom();
            var mClear = new MenuItem { Header = L("cs.clearall"), IsEnabled = list.Count > 0 };
            // Only choice 0 (OK) clears; SaveCustom with an empty list erases the preference and
            // any custom filter.
            mClear.Click += (_, _) => { if (ChoiceDialog.Ask(this, L("cs.name"), L("cs.clearall.ask", list.Count), L("ok"), L("cancel")) == 0) SaveCustom(new List<CustomSearch>()); };
            menu.Items.Add(mManage);
            menu.Items.Add(new Separator());
            menu.Items.Add(mExport);
            menu.Items.Add(mImport);
            menu.Items.Add(new Separator());
            menu.Items.Add(mClear);
            menu.IsOpen = true;
        }

        private void ManageCustom()
        {
            var list = LoadCustom();
            if (list.Count == 0) return;
            // The window is owned by this window and shown modally further down, so the list
            // cannot change underneath it.
            var win = new Window { Owner = this };
            DialogLook.Apply(win, L("cs.manage.title"), 520);
            var root = new DockPanel { Margin = new Thickness(16, 14, 16, 12) };
            var boxes = new List<CheckBox>();
            var stack = new StackPanel();
            foreach (var c in list)
            {
                // Each checkbox keeps its CustomSearch in Tag; when the name equals the query,
                // only the query is shown.
                var box = new CheckBox { Content = c.Name == c.Query ? c.Query : $"{c.Name}   ({c.Query})", Foreground = DialogLook.Fg, Margin = new Thickness(0, 2, 0, 2), Tag = c };
                boxes.Add(box);
                stack.Children.Add(box);
            }
            var all = new CheckBox { Content = L("cs.selall"), Foreground = DialogLook.Muted, Margin = new Thickness(0, 0, 0, 6) };
            // The select-all box copies its own state to every row.
            all.Click += (_, _) => boxes.ForEach(b => b.IsChecked = all.IsChecked == true);
            DockPanel.SetDock(all, Dock.Top);
            root.Children.Add(all);
            var del = new Button { Content = L("cs.delsel") };
            var expB = new Button { Content = L("cs.expsel") };
            var close = new Button { Content = L("cs.close"), IsCancel = true };
            del.Click += (_, _) =>
            {
                // Checked rows are turned into a set of queries, and the list loaded above is
                // filtered by it.
                var kill = boxes.Where(b => b.IsChecked == true).Select(b => ((CustomSearch)b.Tag).Query).ToHashSet();
                // Nothing is saved when no row is checked, but the window closes in either case.
                if (kill.Count > 0) { list.RemoveAll(c => kill.Contains(c.Query)); SaveCustom(list); }
                win.Close();
            };
            // Export leaves the dialog open so more rows can be exported or deleted afterwards.
            expB.Click += (_, _) =>
            {
                var sel = boxes.Where(b => b.IsChecked == true).Select(b => (CustomSearch)b.Tag).ToList();
                if (sel.Count > 0) ExportCustom(sel);
            };
            close.Click += (_, _) => win.Close();
            // The top and bottom docked parts are added before the scroll viewer, so the list,
            // added last, fills the space between them.
            var buttons = DialogLook.Buttons(del, expB, close);
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);
            root.Children.Add(new ScrollViewer { Content = stack, MaxHeight = 420, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto });
            win.Content = root;
            win.ShowDialog();
        }
    }
}
