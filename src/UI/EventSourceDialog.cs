/*
 * Lets the user pick an event table from a workbook sheet, the current selection or a CSV file,
 * assign its columns to event fields, and preview the parsed events. Every source ends in Load;
 * the asynchronous sheet reads post their result through Dispatcher.BeginInvoke. Load takes a
 * saved mapping matched by the table's header signature, or a detected one, and fills the nine
 * column combos. Editing a combo or the header box rebuilds the mapping in Map_Changed, and both
 * paths call UpdatePreview, which re-parses the table and decides whether OK is enabled. Ok_Click
 * parses once more into Result and can save the mapping under the same signature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using FenvoNo.ExcelIO;

namespace FenvoNo.UI
{
    /// <summary>搭载表选取 + 列语义映射 + 预览。关键：按表头指纹记忆映射，
    /// 第二次同结构表直接复用。</summary>
    public partial class EventSourceDialog : Window
    {
        /// <summary>
        /// Set only in Ok_Click, so it stays null after Cancel.
        /// </summary>
        public List<EventItem> Result { get; private set; }
        public bool Append => AppendCheck.IsChecked == true;

        private EventTable _table;
        private EventMapping _mapping;
        /// <summary>
        /// While true, Map_Changed ignores combo events. Otherwise each SelectedIndex assignment in
        /// Load would rebuild _mapping from half-set combos and overwrite the template or detected
        /// mapping.
        /// </summary>
        private bool _loading;
        private readonly ComboBox[] _combos;

        public EventSourceDialog(ResourceDictionary strings)
        {
            InitializeComponent();
            // Only string keys starting with "S_" are copied into the window's own resources.
            foreach (var key in strings.Keys)
                if (key is string k && k.StartsWith("S_")) Resources[key] = strings[key];
            _combos = new[] { MapTime, MapDate, MapTag, MapText, MapValue,
                              MapCategory, MapType, MapLevel, MapState };
            RefreshSheets();
        }

        private void RefreshSheets()
        {
            SheetList.Items.Clear();
            SheetList.Items.Add(Strings.L("evsrc.loading"));
            EventSheet.ListSheets(list =>
            {
                // The sheet list is filled on the dispatcher thread.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    SheetList.Items.Clear();
                    foreach (var s in list) SheetList.Items.Add(s);
                    // The placeholder strings are not SheetRef items, so selecting one is ignored
                    // by SheetList_SelectionChanged.
                    if (list.Count == 0) SheetList.Items.Add(Strings.L("evsrc.nosheet"));
                }));
            });
        }

        // ---- 源 ----

        private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshSheets();

        private void SheetList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(SheetList.SelectedItem is SheetRef sr)) return;
            SourceTitle.Text = sr.ToString();
            Summary.Text = Strings.L("evsrc.loading");
            EventSheet.ReadSheet(sr.Workbook, sr.Sheet, 200000, t => Dispatcher.BeginInvoke(new Action(() => Load(t))));
        }

        private void Selection_Click(object sender, RoutedEventArgs e)
        {
            Summary.Text = Strings.L("evsrc.loading");
            EventSheet.ReadSelection(t => Dispatcher.BeginInvoke(new Action(() => Load(t))));
        }

        private void Csv_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "CSV / 文本|*.csv;*.txt|*.*|*.*" };
            if (dlg.ShowDialog(this) != true) return;
            // The CSV read runs synchronously. On failure the message replaces the summary and the
            // previously loaded table stays in place.
            try { Load(EventImport.ReadCsv(dlg.FileName)); }
            catch (Exception ex) { Summary.Text = ex.Message; Log.Error("读取 CSV", ex); }
        }

        // ---- 映射 ----

        private void Load(EventTable t)
        {
            // A null or empty table drops the previous one, disables OK and shows the empty message.
            if (t == null || t.Rows == 0) { _table = null; Summary.Text = Strings.L("evsrc.empty"); OkButton.IsEnabled = false; return; }
            _table = t;
            SourceTitle.Text = t.Source;
            // 模板命中则复用，否则用启发式猜
            string sig = EventImport.Signature(t);
            // A remembered template takes priority over detection.
            _mapping = EventImport.LoadTemplate(sig) ?? EventImport.Detect(t);

            _loading = true;
            // 下拉内容：列 A/B/C … + 表头预览
            foreach (var cb in _combos)
            {
                cb.Items.Clear();
                // Entry 0 means "unmapped", so combo index = column index + 1. Mapping -1 selects
                // "—", and column C (index 2) selects entry 3.
                cb.Items.Add("—");
                for (int c = 0; c < t.Cols; c++)
                {
                    // Row 0 is used as the label even when the mapping says there is no header.
                    // Labels longer than 24 characters are cut with an ellipsis.
                    string head = t.Text(0, c);
                    cb.Items.Add(ColumnLetter(c) + "  " + (head.Length > 24 ? head.Substring(0, 24) + "…" : head));
                }
            }
            MapTime.SelectedIndex = _mapping.Time + 1;
            MapDate.SelectedIndex = _mapping.Date + 1;
            MapTag.SelectedIndex = _mapping.Tag + 1;
            MapText.SelectedIndex = _mapping.Text + 1;
            MapValue.SelectedIndex = _mapping.Value + 1;
            MapCategory.SelectedIndex = _mapping.Category + 1;
            MapType.SelectedIndex = _mapping.Type + 1;
            MapLevel.SelectedIndex = _mapping.Level + 1;
            MapState.SelectedIndex = _mapping.State + 1;
            HeaderCheck.IsChecked = _mapping.HasHeader;
            _loading = false;
            UpdatePreview();
        }

        /// <summary>
        /// Bijective base-26 conversion. For c=0 it gives "A" and for c=25 "Z". For c=27, n=28
        /// gives r=1 ("B"), then n=1 gives r=0 ("A"), so the result is "AB".
        /// </summary>
        private static string ColumnLetter(int c)
        {
            int n = c + 1; string s = "";
            while (n > 0) { int r = (n - 1) % 26; s = (char)('A' + r) + s; n = (n - 1) / 26; }
            return s;
        }

        private void Map_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading || _table == null) return;
            // All fields are read back from the combos, so entry 0 turns into -1.
            _mapping = new EventMapping
            {
                Time = MapTime.SelectedIndex - 1, Date = MapDate.SelectedIndex - 1,
                Tag = MapTag.SelectedIndex - 1, Text = MapText.SelectedIndex - 1,
                Value = MapValue.SelectedIndex - 1, Category = MapCategory.SelectedIndex - 1,
                Type = MapType.SelectedIndex - 1, Level = MapLevel.SelectedIndex - 1,
                State = MapState.SelectedIndex - 1,
                HasHeader = HeaderCheck.IsChecked == true
            };
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            if (_table == null) return;
            var items = EventImport.Parse(_table, _mapping);
            int fired = items.Count(ev => !ev.IsReturn);
            var cats = items.GroupBy(ev => ev.Category).OrderByDescending(g => g.Count())
                            .Select(g => EventItem.CategoryLabel(g.Key) + " " + g.Count());
            // The source row count is shown minus one when the first row is a header.
            Summary.Text = Strings.L("evsrc.summary", _table.Rows - (_mapping.HasHeader ? 1 : 0), items.Count, fired)
                + "  ·  " + string.Join("  ", cats);
            // OK needs at least one parsed event and a mapped time column.
            OkButton.IsEnabled = items.Count > 0 && _mapping.Time >= 0;

            // 预览表
            var dt = new System.Data.DataTable();
            dt.Columns.Add(Strings.L("ev.col.time"));
            dt.Columns.Add(Strings.L("ev.col.tag"));
            dt.Columns.Add(Strings.L("ev.col.text"));
            dt.Columns.Add(Strings.L("ev.col.cat"));
            dt.Columns.Add(Strings.L("level"));
            dt.Columns.Add(Strings.L("evsrc.state"));
            // Only the first 60 events are previewed, and text over 60 characters is cut to 59
            // plus an ellipsis.
            foreach (var ev in items.Take(60))
                dt.Rows.Add(ev.TimeText, ev.Tag, ev.Text.Length > 60 ? ev.Text.Substring(0, 59) + "…" : ev.Text,
                            EventItem.CategoryLabel(ev.Category), ev.Level, ev.IsReturn ? "↓" : "");
            Preview.ItemsSource = dt.DefaultView;
        }

        private void Preview_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            // The DataTable columns are named with the localized headers, so the text column is
            // found by the same localized string.
            if (e.PropertyName == Strings.L("ev.col.text"))
                e.Column.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (_table == null) return;
            // Parsing again uses the current _mapping rather than the preview's copy.
            Result = EventImport.Parse(_table, _mapping);
            // The signature comes from the same table, so a later load of a table with the same
            // headers finds this mapping.
            if (RememberCheck.IsChecked == true) EventImport.SaveTemplate(EventImport.Signature(_table), _mapping);
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
