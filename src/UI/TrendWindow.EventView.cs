/*
 * Builds the event list of the trend window. It assigns alarm classes to SOE events, filters the
 * full event collection into the shown list, and fills the statistics chips whose clicks toggle
 * filters. It also shades and scrolls the list around the hover or cursor position and draws event
 * lines on the plot. ApplyEventView is the hub: it refills _events from _allEvents, then refreshes
 * counts, statistics, proximity shading and plot lines. Chip clicks and ResolveSoeColors(true)
 * call back into it. The binary searches on X assume _events keeps the ascending X order of
 * _allEvents. _followCenter and _eventsVersion are shared state that ApplyEventView resets and
 * bumps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using FenvoNo.ExcelIO;

namespace FenvoNo.UI
{
    public partial class TrendWindow
    {
        /// <summary>按位号量程等级给 SOE 事件定报警类别（限值表补充项 + 当前曲线）。</summary>
        void ResolveSoeColors(bool redraw)
        {
            if (_allEvents.Count == 0) return;

            // _views are written after _limitExtra, so a live curve's level replaces a limit-table
            // level with the same core name; level 0 entries are never stored.
            var levels = new Dictionary<string, int>();
            foreach (var kv in _limitExtra)
            {
                if (kv.Value.Level > 0) levels[Core(kv.Key)] = kv.Value.Level;
            }
            foreach (var v in _views)
            {
                if (v.Lim.Level > 0) levels[Core(v.Data.Tag)] = v.Lim.Level;
            }

            // Caches the resolved level per raw tag, so the fallback scan over all levels runs
            // once per distinct tag and not once per event.
            var byTag = new Dictionary<string, int>();
            foreach (var e in _allEvents)
            {
                if (e.Category != "SOE") continue;

                var cls = 0;
                var kind = e.AlarmKind();
                // Events with a negative alarm kind or an empty tag keep class 0.
                if (kind >= 0 && e.Tag.Length > 0)
                {
                    if (!byTag.TryGetValue(e.Tag, out var level))
                    {
                        var core = Core(e.Tag);
                        if (!levels.TryGetValue(core, out level))
                        {
                            level = 0;
                            // Fallback matches by substring in either direction, and the first key
                            // in dictionary enumeration order wins, e.g. core "FIC1011" takes the
                            // level stored under "FIC101".
                            foreach (var kv in levels)
                            {
                                if (core.Contains(kv.Key) || kv.Key.Contains(core)) { level = kv.Value; break; }
                            }
                        }
                        byTag[e.Tag] = level;
                    }
                    if (level > 0) cls = AlarmMatrix.ClassOf(level, kind);
                }
                // Only changed events are written, and colors are refreshed only when redraw is
                // set; with redraw false the caller must repaint later.
                if (e.SoeClass != cls)
                {
                    e.SoeClass = cls;
                    if (redraw) e.RefreshColor();
                }
            }

            if (redraw)
            {
                // Version is bumped before ApplyEventView, which bumps it again, so anything
                // caching on it rebuilds.
                _eventsVersion++;
                ApplyEventView();
            }
        }

        void ApplyNotes()
        {
            foreach (var e in _allEvents)
            {
                // A note entry holds flag at [0] and note at [1], plus an action only when a third
                // element exists; events without an entry keep their current values.
                if (!_notes.TryGetValue(e.Key, out var n)) continue;
                e.Flag = n[0];
                e.Note = n[1];
                e.Action = n.Length > 2 ? n[2] : "";
            }
        }

        void ApplyEventView()
        {
            var hideReturn = HideReturnToggle.IsChecked == true;
            var onlyTag = OnlyTagToggle.IsChecked == true && _selected != null;
            var selTag = _selected != null ? _selected.Data.Tag : "";
            var chatter = ChatteringTags();
            var search = CurrentSearch();
            var findMode = FindModeToggle.IsChecked == true;
            int hits = 0, fuzzyHits = 0;
            var shown = new List<EventItem>();
            foreach (var e in _allEvents)
            {
                // Filters apply in order: hidden returns, selected-tag restriction, chip filters
                // and time range. The search is tested only on events that pass all of them.
                if (hideReturn && e.IsReturn) continue;
                if (onlyTag && !TagMatches(e.Tag, selTag)) continue;
                if (!PassChipFilters(e, chatter) || !PassRange(e)) continue;

                // In find mode matching events are only marked with SearchHit and all events stay
                // listed; otherwise non-matching events are dropped.
                var hit = search != null && search.Match(SearchHay(e));
                // LastFuzzy describes the Match call just made, so it must be read right after
                // Match for the same event.
                if (search != null && search.LastFuzzy && hit) fuzzyHits++;
                e.SearchHit = findMode && hit;
                if (search != null && !findMode && !hit) continue;
                if (hit) hits++;
                shown.Add(e);
            }

            // _events is refilled in place, keeping the same collection object.
            _events.Clear();
            foreach (var e in shown) _events.Add(e);
            UpdateSearchInfo(search, hits, fuzzyHits, findMode);

            // The statistics basis ignores toggles and chip filters and narrows only by a
            // filtering search, so chip counts do not drop to the current chip selection.
            var basis = search != null && !findMode
                ? _allEvents.Where(ev => search.Match(SearchHay(ev))).ToList()
                : _allEvents.ToList();

            // 搜索有命中，但被筛选全部挡掉
            var conflict = search != null && !findMode && _evFilters.Count > 0 && shown.Count == 0 && basis.Count > 0;
            // The bar shows only when the search alone has hits but the chip filters leave nothing
            // shown.
            ConflictBar.Visibility = conflict ? Visibility.Visible : Visibility.Collapsed;

            foreach (var e in _allEvents)
            {
                // Every event in _allEvents gets a tag brush, including hidden ones, so a later
                // filter change shows correct colors without recomputing.
                e.TagBrush = selTag.Length > 0 && TagMatches(e.Tag, selTag)
                    ? _selected.Item.ColorBrush : UiTheme.B("Ui.Muted");
            }

            ClearFilterButton.Visibility = AnyEventFilter ? Visibility.Visible : Visibility.Collapsed;
            ClearFilterInline.Visibility = ClearFilterButton.Visibility;
            UpdateEventsCount();
            UpdateStats(chatter, basis);
            // Reset so FollowEvents does not skip the new center as unchanged.
            _followCenter = -1;
            _eventsVersion++;
            UpdateProximity();
            RebuildEventLines();
        }

        static bool TagMatches(string evTag, string selTag)
        {
            // An empty tag on either side never matches.
            if (string.IsNullOrEmpty(evTag) || string.IsNullOrEmpty(selTag)) return false;
            var a = Core(evTag);
            var b = Core(selTag);
            // Matches by substring either way, e.g. "FIC101" matches "FIC101A".
            return a == b || a.Contains(b) || b.Contains(a);
        }

        /// <summary>位号核心名：去掉短前缀、常见后缀与分隔符。</summary>
        static string Core(string tag)
        {
            // Worked example: " ab.fic-101.pv" becomes "AB.FIC-101.PV", the short prefix is cut to
            // "FIC-101.PV", ".PV" is stripped, and removing "-" gives "FIC101".
            var s = tag.Trim().ToUpperInvariant();
            var dot = s.IndexOf('.');
            // The prefix is dropped only when the dot is at index 1 to 4 and text follows it.
            if (dot > 0 && dot <= 4 && s.Length > dot + 1) s = s.Substring(dot + 1);
            foreach (var suffix in new[] { ".PV", ".SV", ".MV", ".OP", ".OUT", "_ALM", "_PV", "-PV" })
            {
                // Suffixes are tried once each in array order, so "X_ALM" loses "_ALM" but a
                // suffix earlier in the list is not retried afterwards.
                if (s.EndsWith(suffix)) s = s.Substring(0, s.Length - suffix.Length);
            }
            return s.Replace("-", "").Replace("_", "").Replace(" ", "");
        }

        HashSet<string> ChatteringTags()
        {
            var set = new HashSet<string>();
            // 只看报警，且按标签分组
            var byTag = new Dictionary<string, List<double>>();
            foreach (var e in _allEvents)
            {
                // Only active alarms of category "报警" with a tag count; return events and other
                // categories are ignored.
                if (e.IsReturn || e.Category != "报警" || e.Tag.Length == 0) continue;
                if (!byTag.TryGetValue(e.Tag, out var times)) byTag[e.Tag] = times = [];
                times.Add(e.X);
            }

            // X is measured in days, so ten minutes is 10/1440 of a day.
            const double window = 10.0 / (24 * 60); // 10 分钟
            foreach (var kv in byTag)
            {
                var times = kv.Value;
                // A tag chatters when any five consecutive alarms span at most ten minutes, e.g.
                // alarms at 0, 2, 4, 6 and 9 minutes: 9 − 0 ≤ 10. Times are taken in list order,
                // so this relies on ascending X.
                for (var i = 4; i < times.Count; i++)
                {
                    if (times[i] - times[i - 4] <= window) { set.Add(kv.Key); break; }
                }
            }
            return set;
        }

        void UpdateStats(HashSet<string> chatter, List<EventItem> basis)
        {
            var alarms = 0; var inView = 0; var returns = 0; var noLevel = 0;
            Dictionary<string, int> byLevel = new(),
                byCat = new(),
                byTag = new(),
                byTagWorstLevel = new(),
                bySource = new();
            foreach (var e in basis)
            {
                // Returns are counted and skipped here, so they join neither category nor level
                // counts. Their sources are added by the second loop below.
                if (e.IsReturn) { returns++; continue; }
                // Non-alarm events and P0 alarms go to noLevel but still count in category and
                // source totals.
                if (e.Category != "报警" || IsP0(e.Level)) noLevel++;
                else
                {
                    alarms++;
                    if (e.X >= ViewMin && e.X <= ViewMax) inView++;

                    var levelKey = e.Level.Length == 0 ? "—" : e.Level;
                    byLevel[levelKey] = byLevel.TryGetValue(levelKey,
                        out var n) ? n + 1 : 1;

                    if (e.Tag.Length > 0)
                    {
                        byTag[e.Tag] = byTag.TryGetValue(e.Tag,
                            out var bt) ? bt + 1 : 1;

                        var cl = e.LevelClass();
                        // A smaller positive class is treated as worse, so each tag keeps its
                        // minimum class for chip color.
                        if (cl > 0 &&
                            (!byTagWorstLevel.TryGetValue(e.Tag, out var w) || cl < w))
                            byTagWorstLevel[e.Tag] = cl;
                    }
                }

                byCat[e.Category] = byCat.TryGetValue(e.Category, out var c)
                    ? c + 1 : 1;

                var src = e.Source ?? "";
                if (src.Length > 0)
                    bySource[src] = bySource.TryGetValue(src, out var s)
                        ? s + 1 : 1;
            }

            // The "in search" prefix appears only when a filtering search has narrowed the basis.
            StatsTotal.Text = (basis.Count != _allEvents.Count ? L("stats.insearch") : "")
                + L("stats.total", alarms, inView, returns, noLevel);
            // Selected values with no events are added as zero before chips are built, so a
            // selected chip stays visible but faded.
            AddSelectedValues("level", byLevel);
            AddSelectedValues("cat", byCat);

            StatsLevels.Children.Clear();
            // Numeric levels sort ascending; anything not numeric, such as "—", sorts last through
            // int.MaxValue.
            foreach (var kv in byLevel.OrderBy(k => LevelSortKey(k.Key)).ThenBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            {
                var lvcls = EventItem.ClassOfLevelText(kv.Key);
                var lvhex = lvcls >= 0 ? AlarmMatrix.Hex(lvcls) : "#F4CF4E";
                // Labels normalize case, e.g. key "p2" with 5 events shows "P2  5"; the "—" key
                // shows as "—".
                StatsLevels.Children.Add(Chip($"{(kv.Key == "—" ? "" : "P")}{kv.Key.TrimStart('P', 'p')}" + "  " + kv.Value, lvhex, "level", kv.Key, kv.Value == 0));
            }

            StatsCats.Children.Clear();
            foreach (var kv in byCat.OrderByDescending(k => k.Value))
                StatsCats.Children.Add(Chip(EventItem.CategoryLabel(kv.Key) + "  " + kv.Value, EventItem.CategoryColor(kv.Key), "cat", kv.Key, kv.Value == 0));

            foreach (var e in basis)
            {
                if (!e.IsReturn)
                    continue;
                if ((e.Source ?? "").Length > 0)
                    bySource[e.Source] = bySource.TryGetValue(e.Source,
                        out var s) ? s + 1 : 1;
            }
            StatsSources.Children.Clear();
            foreach (var kv in bySource.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                StatsSources.Children.Add(Chip(kv.Key + "  " + kv.Value, "#93A0B2", "src", kv.Key, kv.Value == 0));
            // Source chips are still built and counted, but the panel and its title are always
            // collapsed.
            StatsSourcesTitle.Visibility = StatsSources.Visibility = Visibility.Collapsed;

            StatsFlags.Children.Clear();
            foreach (var f in EventItem.Flags)
            {
                if (f.Length == 0) continue;
                // Empty flag values are skipped, and a flag chip appears only when at least one
                // event in the basis carries it.
                var n = basis.Count(e => e.Flag == f);
                if (n > 0)
                    StatsFlags.Children.Add(Chip(EventItem.FlagLabel(f) + "  " + n, "#F4CF4E", "flag", f, false));
            }
            var noteCount = basis.Count(e => e.Note.Length > 0);
            if (noteCount > 0)
                StatsFlags.Children.Add(Chip(L("ev.hasnote") + "  " + noteCount, "#F4CF4E", "flag", NoteKey, false));
            var actionCount = basis.Count(e => e.Action.Length > 0);
            if (actionCount > 0)
                StatsFlags.Children.Add(Chip(L("ev.hasaction") + "  " + actionCount, "#F4CF4E", "flag", ActionKey, false));
            StatsFlagsTitle.Visibility = StatsFlags.Visibility = StatsFlags.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            AddSelectedValues("src", bySource);

            // 前 10 名 ∪ 仍被筛选显式选中的标签（不并入会出现选中却消失）
            StatsTags.Children.Clear();
            // The tag list is the ten busiest tags plus any tag still selected in the filter, so a
            // selected tag never vanishes; its count may be 0.
            var topTags = byTag.OrderByDescending(k => k.Value).Take(10)
                .Select(k => k.Key).ToList();
            if (_evFilters.TryGetValue("tag", out var selTags))
                foreach (var s in selTags)
                    if (!topTags.Contains(s)) topTags.Add(s);
            foreach (var tag in topTags)
            {
                var count = byTag.TryGetValue(tag, out var bt) ? bt : 0;
                StatsTags.Children.Add(Chip(tag + "  " + count, byTagWorstLevel.TryGetValue(tag, out var cl) ? AlarmMatrix.Hex(cl) : "#93A0B2", "tag", tag, count == 0));
            }
            if (topTags.Count == 0)
                StatsTags.Children.Add(new TextBlock { Text = L("stats.none"), Foreground = UiTheme.B("Ui.Faint"), FontSize = 11 });

            StatsChatter.Children.Clear();
            // Up to ten chattering tags, ordered by alarm count in the basis; tags without an
            // alarm level class fall back to a fixed color.
            foreach (var tag in chatter.OrderByDescending(t => byTag.TryGetValue(t, out var n) ? n : 0).Take(10))
                StatsChatter.Children.Add(Chip(tag + "  " + (byTag.TryGetValue(tag, out var n) ? n : 0), byTagWorstLevel.TryGetValue(tag, out var cl) ? AlarmMatrix.Hex(cl) : "#FF6B8B", "chatter", tag, false));
            if (chatter.Count == 0)
                StatsChatter.Children.Add(new TextBlock { Text = L("stats.none"), Foreground = UiTheme.B("Ui.Faint"), FontSize = 11 });

            BuildCustomChips(basis);
        }

        /// <summary>
        /// "P0", "p0" and "0" are P0; empty or non-numeric text is not.
        /// </summary>
        static bool IsP0(string level) =>
            int.TryParse((level ?? "").Trim().TrimStart('P', 'p'), out var n) && n == 0;

        static int LevelSortKey(string level) =>
            int.TryParse((level ?? "").Trim().TrimStart('P', 'p'), out var n) ? n : int.MaxValue;

        Button Chip(string text, string hex, string kind, string value, bool zero = false)
        {
            // A chip is selected when the filter set for its kind contains its value; selected
            // chips swap fill and text colors.
            var sel = _evFilters.TryGetValue(kind, out var s) && s.Contains(value);
            var b = new Button
            {
                Content = text,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 0, 4, 4),
                MinWidth = 0
            };
            b.Background = sel ? Palette.ToBrush(hex) : UiTheme.B("Ui.Panel2");
            b.Foreground = sel ? DarkText : Palette.ToBrush(hex);
            b.BorderBrush = Palette.ToBrush(hex);
            // Kind and value travel in the button's Tag joined by \x01, and the click handler
            // splits them back.
            b.Tag = kind + "\x01" + value;
            b.Opacity = zero && !sel ? 0.4 : 1.0; // 灰：该值在当前档再无事件
            b.Click += (s2, _) =>
            {
                var parts = ((string)((Button)s2).Tag).Split('\x01');
                if (!_evFilters.TryGetValue(parts[0], out var set))
                    _evFilters[parts[0]] = set = [];
                // Clicking toggles the value. An emptied set is removed so the kind no longer
                // counts as an active filter, then the whole view is rebuilt.
                if (!set.Remove(parts[1])) set.Add(parts[1]);
                if (set.Count == 0) _evFilters.Remove(parts[0]);
                ApplyEventView();
            };
            return b;
        }

        static Brush MakeFrozen(Color c)
        {
            // A frozen brush is read-only and can be shared freely, including across threads.
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        #region 事件跟随

        void FollowEvents(int center)
        {
            // Mode 2 is the "no follow" radio; then the list is never scrolled.
            if (_followMode == 2) return;
            // Follows only while side tab 2 is selected and the list is visible; _followCenter is
            // not updated otherwise.
            if (SideTabs.SelectedIndex != 2 || !EventList.IsVisible) return;
            if (center < 0 || center >= _events.Count || center == _followCenter) return;

            _followCenter = center;
            _eventScroll ??= FindDescendant<ScrollViewer>(EventList);
            if (_eventScroll != null && _eventScroll.CanContentScroll
                && VirtualizingPanel.GetScrollUnit(EventList) == ScrollUnit.Item
                && _eventScroll.ViewportHeight > 0)
            {
                // With item-based scrolling the offset counts items, so half the viewport is
                // subtracted to center, e.g. viewport 21 and center 100 give offset 90.
                _eventScroll.ScrollToVerticalOffset(Math.Max(0, center - (_eventScroll.ViewportHeight - 1) / 2));
            }
            else
            {
                EventList.ScrollIntoView(_events[center]);
            }

            var want = center;
            // Rows may not be laid out yet, so the final centering runs later at Background
            // priority with up to three tries.
            Dispatcher.BeginInvoke(new Action(() => CenterEventRow(want, 3)), DispatcherPriority.Background);
        }

        void CenterEventRow(int idx, int tries)
        {
            // Stops when tries run out or a newer center has replaced this one.
            if (tries <= 0 || idx != _followCenter || _eventScroll == null || idx >= _events.Count) return;

            // An unrealized or zero-height row is first brought into view, and centering is
            // retried.
            if (EventList.ItemContainerGenerator.ContainerFromIndex(idx) is not FrameworkElement row || row.ActualHeight <= 0)
            {
                EventList.ScrollIntoView(_events[idx]);
                RetryCenterEventRow(idx, tries);
                return;
            }

            // Pixel distance of the row's middle from the viewport's middle; within half a row
            // nothing is done.
            var off = row.TranslatePoint(new Point(0, 0), _eventScroll).Y + row.ActualHeight / 2 - _eventScroll.ActualHeight / 2;
            if (Math.Abs(off) < row.ActualHeight / 2) return;

            var byItem = _eventScroll.CanContentScroll && VirtualizingPanel.GetScrollUnit(EventList) == ScrollUnit.Item;
            // In item mode pixels convert to rows using height plus 2, e.g. off 90 with rows 20
            // high scrolls round(90/22) = 4 items.
            _eventScroll.ScrollToVerticalOffset(Math.Max(0, _eventScroll.VerticalOffset + (byItem ? Math.Round(off / (row.ActualHeight + 2)) : off)));
            RetryCenterEventRow(idx, tries);
        }

        // 行还没排好版：稍后（Background 优先级）再试一次，次数递减。
        void RetryCenterEventRow(int idx, int tries)
            => Dispatcher.BeginInvoke(new Action(() => CenterEventRow(idx, tries - 1)), DispatcherPriority.Background);

        /// <summary>筛选中仍选着、但计数里没有的值补 0，芯片才不会消失（按 0 淡显）。</summary>
        void AddSelectedValues(string kind, Dictionary<string, int> counts)
        {
            if (!_evFilters.TryGetValue(kind, out var sel)) return;
            foreach (var s in sel)
                if (!counts.ContainsKey(s)) counts[s] = 0;
        }

        void FollowCursor_Click(object sender, RoutedEventArgs e)
        {
            // 1 follows clicks, 2 follows nothing, and any other radio state gives 0, which
            // follows hover.
            _followMode = FollowClickRadio.IsChecked == true ? 1 : FollowNoneRadio.IsChecked == true ? 2 : 0;
            UiPrefs.SetString("ev_follow_mode", _followMode.ToString(System.Globalization.CultureInfo.InvariantCulture));
            _followCenter = -1;
            // Outside hover mode any stored hover position is cleared, so proximity falls back to
            // the cursor.
            if (_followMode != 0 && !double.IsNaN(_evHoverX))
            {
                _evHoverX = double.NaN;
                _evHoverIdx = int.MinValue;
            }
            if (_events.Count > 0) UpdateProximity();
        }

        static T FindDescendant<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null) return null;
            // Depth-first search in child order, returning the first match; a null root yields
            // null.
            for (int n = VisualTreeHelper.GetChildrenCount(root), i = 0; i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T hit) return hit;
                var deeper = FindDescendant<T>(child);
                if (deeper != null) return deeper;
            }
            return null;
        }

        /// <summary>最后一个 X ≤ cx 的事件下标（容差 0.5 ms），没有则 -1。</summary>
        int EventIndexAt(double cx)
        {
            // Half a millisecond expressed in days. The search is an upper bound, e.g. X =
            // [1,2,2,3] and cx = 2 return index 2; cx below the first X returns -1.
            const double eps = 0.0005 / 86400;
            int lo = 0, hi = _events.Count;
            while (lo < hi)
            {
                var mid = (lo + hi) >> 1;
                if (_events[mid].X <= cx + eps) lo = mid + 1;
                else hi = mid;
            }
            return lo - 1;
        }

        int NearestEventIndex(double x)
        {
            var i = EventIndexAt(x);
            // The next event wins only when strictly closer, so ties go to the earlier one. With
            // no event at or before x the first event is chosen, and an empty list gives -1.
            if (i + 1 < _events.Count && (i < 0 || _events[i + 1].X - x < x - _events[i].X)) i++;
            return i;
        }

        void SetEventHover(double x)
        {
            if (_events.Count == 0) return;
            // Hover is honored only in mode 0; in other modes the call acts as a clear.
            if (_followMode != 0) x = double.NaN;
            if (double.IsNaN(x) && double.IsNaN(_evHoverX)) return;

            var idx = double.IsNaN(x) ? int.MinValue : NearestEventIndex(x);
            _evHoverX = x;
            // An unchanged index skips the update while hovering, but a clear always updates.
            if (idx == _evHoverIdx && !double.IsNaN(x)) return;
            _evHoverIdx = idx;
            UpdateProximity();
        }

        void UpdateProximity()
        {
            if (_events.Count == 0) return;

            // Position source, in order: hover position, the active cursor line when _c1 exists,
            // then the left edge of the view.
            var at = !double.IsNaN(_evHoverX) ? _evHoverX : _c1 != null ? CursorLine(_active).X : ViewMin;
            const double eps = 0.0005 / 86400;
            int lo = 0, hi = _events.Count;
            while (lo < hi)
            {
                var mid = (lo + hi) >> 1;
                if (_events[mid].X <= at + eps) lo = mid + 1;
                else hi = mid;
            }
            var cur = lo - 1;
            // Hover picks the nearest event, while cursor and view edge pick the last event at or
            // before the position.
            if (!double.IsNaN(_evHoverX)) cur = NearestEventIndex(_evHoverX);
            var center = Math.Max(0, cur);
            FollowEvents(center);

            var ev = cur >= 0 ? _events[cur] : null;
            // Keeps at most one event flagged as current.
            if (_currentEvent != null && !ReferenceEquals(_currentEvent, ev)) _currentEvent.IsCurrent = false;
            _currentEvent = ev;
            if (ev != null) ev.IsCurrent = true;

            var blue = (Color)ColorConverter.ConvertFromString("#2E6BD6");
            for (var i = 0; i < _events.Count; i++)
            {
                var dist = Math.Abs(i - center);
                // When nothing lies at or before the position, cur is -1 and center is 0, so every
                // nearby event gets the future brush.
                if (i > cur && dist <= _nearN)
                {
                    _events[i].ProxBrush = FutureBrush;
                    _events[i].Dim = 0.7;
                }
                else if (dist <= _nearN)
                {
                    // Alpha falls linearly from 170 at the center to 30 at distance _nearN, e.g.
                    // _nearN 5 and distance 2 give 114. Max(1) avoids dividing by zero when _nearN
                    // is 0.
                    var b = new SolidColorBrush(Color.FromArgb((byte)(170 - 140.0 * dist / Math.Max(1, _nearN)), blue.R, blue.G, blue.B));
                    b.Freeze();
                    _events[i].ProxBrush = b;
                    _events[i].Dim = 1.0;
                }
                else
                {
                    _events[i].ProxBrush = Brushes.Transparent;
                    _events[i].Dim = 0.55;
                }
            }
        }

        #endregion

        void RebuildEventLines()
        {
            // Old lines are removed from the plot before the list is cleared; otherwise they would
            // stay drawn with no reference to them.
            foreach (var line in _eventLines) Plt.Remove(line);
            _eventLines.Clear();

            var show = EventsToggle.IsChecked == true && EventLinesAll;
            _marksKey = "";
            // Focus is dropped when the focused event is no longer among the shown events.
            if (_evFocus != null && !_events.Contains(_evFocus)) SetEventFocus(null);

            if (show)
            {
                var inView = _events.Count(e => e.X >= ViewMin && e.X <= ViewMax);
                // Above the limit only a status message is shown and no lines are drawn in the
                // view.
                if (inView > MaxEventLines)
                {
                    StatusHover.Text = L("ev.toomany", inView, MaxEventLines);
                }
                else
                {
                    foreach (var e in _events)
                    {
                        if (e.X < ViewMin || e.X > ViewMax) continue;
                        // Return events that have a level class are drawn fainter than other
                        // events.
                        var color = P(e.ColorHex).WithAlpha(e.IsReturn && e.LevelClass() >= 0 ? 0.4 : 0.8);
                        var line = Plt.Add.VerticalLine(e.X, 1.2f, color, ScottPlot.LinePattern.DenselyDashed);
                        line.LabelText = "";
                        // Autoscale is off so event lines never widen the axis limits.
                        line.EnableAutoscale = false;
                        _eventLines.Add(line);
                    }
                }
            }

            RestackOverlays();
            LayoutOverlay();
            PlotCtl.Refresh();
        }

        void UpdateEventsCount()
        {
            if (EventsCount == null) return;
            EventsCount.Text = L("ev.shown", _events.Count, _allEvents.Count);
            EventsEmpty.Visibility = _allEvents.Count == 0
                ? Visibility.Visible : Visibility.Collapsed;
            // Shows the first cursor's X when it exists, otherwise just the "C1: " label.
            EventAddHint.Text = "C1: " + (_c1 == null ? "" : FormatX(_c1.X));
        }
    }
}
