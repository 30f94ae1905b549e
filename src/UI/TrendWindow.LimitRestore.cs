/*
 * Restores trend limits and ranges from the alarm library. TargetOf builds a LimTarget for a
 * series, DiffText turns the gap between view and target into readable text (empty means nothing
 * to change), and ApplyTarget writes the target onto the view. LimRestore_Click refreshes library
 * sources first when there are any, then RestoreAsk asks for a scope and collects only series with
 * a non-empty diff. After confirmation it applies them with decimals and runs AfterRestore.
 * AskRestoreManual makes the same check for hand-edited series found in the library but leaves
 * decimals alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace FenvoNo.UI
{
    public partial class TrendWindow
    {
        /// <summary>
        /// When the tag is found, alarm limits and level come from the library record and the range
        /// comes from SL/SH, else from SVL/SVH when UseSv is on. Example: SL=SH=0 with UseSv and
        /// SVL=10, SVH=90 gives HasRange with 10..90.
        /// </summary>
        private TrendWindow.LimTarget TargetOf(TrendWindow.SeriesView v)
        {
            var t = new LimTarget { Dec = v.OrigDecimals };
            if (AlarmLibrary.TryGet(v.Data.Tag, out var e))
            {
                var r = e.Rec;
                t.InLib = true;
                t.Lim = new FenvoNo.ExcelIO.TagLimit
                {
                    Tag = v.Data.Tag,
                    Level = r.Level,
                    Source = L("al.src.lib", e.File)
                };
                // 报警限值无条件从库里带回
                for (int i = 0; i < 4; i++) t.Lim.Al[i] = r.Al[i];
                // 趋势上下限优先 SL/SH，其次（启用时）SVL/SVH
                double lo = r.SL, hi = r.SH;
                // !(hi > lo) also holds when either bound is NaN, so a missing SL/SH pair falls
                // through to the SV pair.
                if (!(hi > lo) && AlarmLibrary.UseSv) { lo = r.SVL; hi = r.SVH; }
                if (hi > lo) { t.HasRange = true; t.Lo = lo; t.Hi = hi; t.Lim.Lrl = lo; t.Lim.Url = hi; }
            }
            else t.Lim = new FenvoNo.ExcelIO.TagLimit { Tag = v.Data.Tag };
            // Tags outside the library and library records with no usable range end here. Lo/Hi
            // come from AutoRange but HasRange stays false, so ApplyTarget returns the view to
            // automatic range.
            if (!t.HasRange)
            {
                AutoRange(v.Data, out double lo, out double hi);
                t.Lo = lo; t.Hi = hi;
            }
            return t;
        }

        /// <summary>
        /// Numbers are compared and printed at the series' current decimals, so differences finer
        /// than that precision are not reported.
        /// </summary>
        private string DiffText(TrendWindow.SeriesView v, TrendWindow.LimTarget t, bool withDec)
        {
            int dec = v.Data.Decimals;
            string F(double x) => double.IsNaN(x) ? "—" : FmtNum(x, dec);
            var items = new List<string>();
            if (t.HasRange)
            {
                // An auto-ranged view is listed even when the numbers match, because applying
                // turns on manual range. A manual view at 0..100 against a target of 0..100 adds
                // nothing.
                if (!v.ManualRange || !SameNum(v.NormLo, t.Lo, dec)) items.Add("LRL " + F(v.NormLo) + " → " + F(t.Lo));
                if (!v.ManualRange || !SameNum(v.NormHi, t.Hi, dec)) items.Add("URL " + F(v.NormHi) + " → " + F(t.Hi));
            }
            else if (v.ManualRange)
                items.Add(L("rs.range.auto", F(v.NormLo) + "–" + F(v.NormHi)));
            for (int i = 0; i < 4; i++)
                if (!SameNum(v.Lim.Al[i], t.Lim.Al[i], dec))
                    items.Add(FenvoNo.ExcelIO.TagLimit.Kinds[i] + " " + F(v.Lim.Al[i]) + " → " + F(t.Lim.Al[i]));
            if (v.Lim.Level != t.Lim.Level)
                items.Add(L("al.level") + " " + (v.Lim.Level > 0 ? v.Lim.Level.ToString() : L("rs.nolevel"))
                          + " → " + (t.Lim.Level > 0 ? t.Lim.Level.ToString() : L("rs.nolevel")));
            if (withDec && v.Data.Decimals != t.Dec)
                items.Add(L("rs.dec") + " " + v.Data.Decimals + " → " + t.Dec);
            // Callers treat the empty string as no change, so the not-in-library prefix is only
            // added when there is something to show.
            if (items.Count == 0) return "";
            return (t.InLib ? "" : L("rs.notinlib") + " ") + string.Join("，", items);
        }

        /// <summary>
        /// The view takes the target's TagLimit object itself, and ManualRange follows HasRange.
        /// </summary>
        private void ApplyTarget(TrendWindow.SeriesView v, TrendWindow.LimTarget t, bool withDec)
        {
            v.Lim = t.Lim;
            v.NormLo = t.Lo; v.NormHi = t.Hi;
            v.ManualRange = t.HasRange;
            ApplyRangeToAxis(v);
            if (withDec) v.Data.Decimals = t.Dec;
        }

        private static string ChangeList(
            List<Tuple<TrendWindow.SeriesView, TrendWindow.LimTarget, string>> changes)
        {
            // At most 15 entries are listed; with 20 changes a sixteenth line reports the 5 not
            // shown.
            var shown = changes.Take(15).Select(c => c.Item1.Data.Tag + "　" + c.Item3).ToList();
            if (changes.Count > 15) shown.Add(Strings.L("rs.more", changes.Count - 15));
            return string.Join("\n", shown);
        }

        private void LimRestore_Click(object sender, RoutedEventArgs e)
        {
            if (AlarmLibrary.HasSources)
            {
                StatusHover.Text = L("lib.reading.short");
                // RestoreAsk is posted to the window's dispatcher from the refresh callback so it
                // runs on the UI thread once reading finishes.
                AlarmLibrary.Refresh(false, null, () => Dispatcher.BeginInvoke((Action)RestoreAsk));
            }
            else
                RestoreAsk();
        }

        private void RestoreAsk()
        {
            StatusHover.Text = "";
            string selTag = _selected != null ? _selected.Data.Tag : "—";
            var scopeOpts = _selected != null
                ? new[] { L("rs.sel", selTag), L("rs.all"), L("cancel") }
                : new[] { L("rs.all"), L("cancel") };
            // Option indices depend on whether a series is selected: with a selection 0 is
            // selected, 1 is all and 2 is cancel; without one, 0 is all and 1 is cancel. Any other
            // result, such as closing the dialog, cancels.
            int scope = ChoiceDialog.Ask(this, L("rs.title"), L("rs.scope"), scopeOpts);
            bool all;
            if (_selected != null)
            {
                if (scope != 0 && scope != 1) return;
                all = scope == 1;
            }
            else
            {
                if (scope != 0) return;
                all = true;
            }
            var targets = all ? _views.ToList() : new List<SeriesView> { _selected };
            var changes = new List<Tuple<SeriesView, LimTarget, string>>();
            foreach (var v in targets)
            {
                var t = TargetOf(v);
                var d = DiffText(v, t, true);
                if (d.Length > 0) changes.Add(Tuple.Create(v, t, d));
            }
            if (changes.Count == 0)
            {
                MessageBox.Show(this, L("rs.none"), L("rs.title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string msg = L("rs.confirm", changes.Count) + "\n\n" + ChangeList(changes)
                         + "\n\n" + L("al.note.short");
            if (ChoiceDialog.Ask(this, L("rs.title"), msg, new[] { L("ok"), L("cancel") }) != 0) return;
            foreach (var c in changes) ApplyTarget(c.Item1, c.Item2, true);
            AfterRestore();
            StatusHover.Text = L("rs.done", changes.Count);
        }

        private void AfterRestore()
        {
            // Keeps the decimals box in step with the selected series, since a restore can change
            // its decimals.
            if (_selected != null) DecimalsText.Text = _selected.Data.Decimals.ToString();
            AfterLimitsChanged(true);
            UpdateReadouts();
            RefreshAltView();
        }

        /// <summary>手改过且在库里的位号，先列出与库里的差异让用户确认，
        /// 选恢复则按库里的值覆盖（小数位不变）。
        /// 返回 false 表示取消。</summary>
        private bool AskRestoreManual()
        {
            var changes = new List<Tuple<SeriesView, LimTarget, string>>();
            foreach (var v in _views)
            {
                // Only series whose limits were edited by hand and whose tag is in the library are
                // offered for restore.
                if (!v.Lim.Manual) continue;
                var t = TargetOf(v);
                if (!t.InLib) continue;
                var d = DiffText(v, t, false);
                if (d.Length > 0) changes.Add(Tuple.Create(v, t, d));
            }
            if (changes.Count == 0) return true;
            string msg = L("rs.ref.msg", changes.Count) + "\n\n" + ChangeList(changes)
                         + "\n\n" + L("al.note.short");
            int ask = ChoiceDialog.Ask(this, L("rs.ref.title"), msg,
                new[] { L("rs.ref.restore"), L("rs.ref.keep"), L("cancel") });
            // 0 restores, 1 keeps the manual values and still lets the caller continue, and any
            // other result returns false to cancel.
            if (ask == 0) { foreach (var c in changes) ApplyTarget(c.Item1, c.Item2, false); return true; }
            return ask == 1;
        }
    }
}
