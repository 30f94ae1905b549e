/*
 * Holds which list-view columns are shown and how wide each column is, and raises PropertyChanged
 * for both so bindings follow. Boolean toggles go through Set, and widths go through the string
 * indexer, which clamps the value and notifies under the indexer name. Load and Save round-trip
 * everything as one semicolon-separated line of key=value pairs in the local application data
 * folder. Load applies values through the same setters, so listeners see each loaded change. Both
 * methods swallow every exception, so a missing or corrupt file leaves the current or default
 * values in place.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace FenvoNo.UI
{
    /// <summary>
    /// List-view column visibility plus per-column widths. Range and alarm columns each have their
    /// own header toggle. Per-project widths live under the w.* keys (no header-switch meaning).
    /// </summary>
    public class ListColumns : INotifyPropertyChanged
    {
        /// <summary>
        /// Sets the order in which Save writes the w.* entries; every key here also has a default
        /// in Defaults.
        /// </summary>
        public static readonly string[] WidthKeys = { "tag", "desc", "unit", "lrl", "url", "level", "hh", "h", "l", "ll", "c1", "c2", "delta" };
        private static readonly Dictionary<string, double> Defaults = new Dictionary<string, double> {
            { "tag", 110 }, { "desc", 100 }, { "unit", 40 }, { "lrl", 54 }, { "url", 54 }, { "level", 48 },
            { "hh", 46 }, { "h", 46 }, { "l", 46 }, { "ll", 46 }, { "c1", 66 }, { "c2", 66 }, { "delta", 60 }
        };

        private bool _no = true, _desc = true, _unit = true, _range = true, _alarm = true, _c1 = true, _c2 = true, _delta = true;
        /// <summary>
        /// Starts as a copy of Defaults, so SetWidth accepts exactly these keys unless the indexer
        /// setter has added others.
        /// </summary>
        private readonly Dictionary<string, double> _w = new Dictionary<string, double>(Defaults);

        public bool ShowNo { get => _no; set => Set(ref _no, value); }
        public bool ShowDesc { get => _desc; set => Set(ref _desc, value); }
        public bool ShowUnit { get => _unit; set => Set(ref _unit, value); }
        public bool ShowRange { get => _range; set => Set(ref _range, value); }
        public bool ShowAlarm { get => _alarm; set => Set(ref _alarm, value); }
        public bool ShowC1 { get => _c1; set => Set(ref _c1, value); }
        public bool ShowC2 { get => _c2; set => Set(ref _c2, value); }
        public bool ShowDelta { get => _delta; set => Set(ref _delta, value); }

        /// <summary>Clamped 24..400. Setting emits Item[] so bindings refresh.</summary>
        public double this[string key]
        {
            // A key with no stored width reads as 50.
            get => _w.TryGetValue(key, out double v) ? v : 50.0;
            set
            {
                // Clamps before comparing, so 500 stores 400 and 10 stores 24; a change smaller
                // than 0.01 raises no event.
                double nv = Math.Max(24.0, Math.Min(400.0, value));
                if (_w.TryGetValue(key, out double cur) && Math.Abs(cur - nv) < 0.01) return;
                _w[key] = nv;
                // "Item[]" tells WPF bindings that any indexer value may have changed.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            }
        }
        public double GetWidth(string key) => this[key];
        /// <summary>
        /// Unlike the indexer setter, this ignores unknown keys, so a stray w.* entry in the file
        /// cannot add a width.
        /// </summary>
        public void SetWidth(string key, double w) { if (_w.ContainsKey(key)) this[key] = w; }
        public double DefaultWidth(string key) => Defaults.TryGetValue(key, out double v) ? v : 50.0;

        public event PropertyChangedEventHandler PropertyChanged;

        private void Set(ref bool field, bool value, [CallerMemberName] string name = null)
        {
            // Skipping unchanged values avoids a redundant notification, for example when Load
            // sets a toggle to the value it already has.
            if (field == value) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FenvoNo", "columns.txt");

        public void Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string part in File.ReadAllText(FilePath).Split(';'))
                {
                    string[] kv = part.Split('=');
                    if (kv.Length != 2) continue;
                    // Only an exact "1" turns a column on; any other value, including "true",
                    // turns it off.
                    bool val = kv[1].Trim() == "1";
                    // A w.* entry whose value fails to parse falls into the switch, where no case
                    // matches, so it is ignored.
                    if (kv[0].Trim().StartsWith("w.") && double.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double wv))
                        SetWidth(kv[0].Trim().Substring(2), wv);
                    else switch (kv[0].Trim())
                    {
                        case "no": ShowNo = val; break;
                        case "desc": ShowDesc = val; break;
                        case "unit": ShowUnit = val; break;
                        case "range": ShowRange = val; break;
                        case "alarm": ShowAlarm = val; break;
                        case "c1": ShowC1 = val; break;
                        case "c2": ShowC2 = val; break;
                        case "delta": ShowDelta = val; break;
                    }
                }
            }
            catch { }
        }

        public void Save()
        {
            string B(bool b) => b ? "1" : "0";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, "no=" + B(_no) + ";desc=" + B(_desc) + ";unit=" + B(_unit) +
                    ";range=" + B(_range) + ";alarm=" + B(_alarm) +
                    ";c1=" + B(_c1) + ";c2=" + B(_c2) + ";delta=" + B(_delta) +
                    string.Concat(WidthKeys.Select(k => ";w." + k + "=" + StoredWidth(this[k]))));
            }
            catch { }
        }
        /// <summary>
        /// Math.Round rounds halves to even, so 54.5 is saved as 54; the invariant culture matches
        /// the invariant parse in Load.
        /// </summary>
        internal static string StoredWidth(double w) => Math.Round(w).ToString(CultureInfo.InvariantCulture);
    }
}
