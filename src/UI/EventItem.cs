using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace FenvoNo.UI
{
    /// <summary>One WinCC message as a timeline event.</summary>
    public class EventItem : INotifyPropertyChanged
    {
        public static string TimeFormat = "MM-dd HH:mm:ss.fff";

        // Frozen brushes interned by hex (plus a faint marker), shared by every row.
        private static readonly Dictionary<string, Brush> _brushCache = new Dictionary<string, Brush>();

        public static readonly string[] Categories = {
            "操作", "报警", "SOE", "诊断", "联锁", "维修", "备注" };
        /// <summary>
        /// Index 0, the empty string, means "no flag". FlagIndex reads any value not listed here as
        /// 0.
        /// </summary>
        public static readonly string[] Flags = { "", "真实", "误报", "已处理", "待分析" };
        /// <summary>
        /// Millisecond identity for a row. An OADate day is 86,400,000 ms, so X = 45000.5 gives
        /// "3888043200000|" plus the tag. Invariant culture keeps the key the same on any locale.
        /// Two rows with the same tag in the same millisecond share a key.
        /// </summary>
        public string Key => Math.Round(X * 86400000.0).ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + Tag;

        public double X { get; set; }                 // OADate, the time axis
        public bool IsReturn { get; set; }            // state = 0 / NORMAL

        /// <summary>Row background used when the row is not highlighted.</summary>
        private Brush _proxBrush = Brushes.Transparent;

        private double _dim = 1;
        public double Dim { get => _dim; set { _dim = value; Notify(); } }
        private bool _current;
        public bool IsCurrent
        {
            get => _current;
            set { if (_current != value) { _current = value; Notify(); } }
        }

        /// <summary>Alarm-severity class from the SOE device class; 0 or less means unknown.</summary>
        public int SoeClass;

        /// <summary>
        /// Frozen so that one instance can be shared by every row.
        /// </summary>
        private static Brush MakeHot()
        {
            var b = new SolidColorBrush(Color.FromArgb(245, 61, 132, 245));
            b.Freeze();
            return b;
        }

        /// <summary>Background of a highlighted row; it wins over the ProxBrush.</summary>
        private static readonly Brush HotBrush = MakeHot();
        private bool _highlight;
        public bool Highlight
        {
            get => _highlight;
            // RowBackground depends on this flag, so its change must be raised together with this
            // one.
            set { if (_highlight != value) { _highlight = value; Notify(); Notify(nameof(RowBackground)); } }
        }
        public Brush RowBackground => _highlight ? HotBrush : _proxBrush;

        public Brush ProxBrush
        {
            get => _proxBrush;
            // There is no equality check, so every set raises both notifications.
            set { _proxBrush = value; Notify(); Notify(nameof(RowBackground)); }
        }

        public string Tag { get; set; } = "";         // variable name, alarm name, operator
        public string Text { get; set; } = "";        // message text / action
        public string Category { get; set; } = "备注";// normalized class (操作/报警/SOE/…)
        public string Level { get; set; } = "";       // alarm priority / lvl
        public string Value { get; set; } = "";       // new value at the event
        public string Source { get; set; } = "";      // station / file — shown as grey ghost
        public Brush TagBrush { get; set; } = Palette.ToBrush("#93A0B2");

        // User annotations.
        private string _flag = "", _note = "";
        private string _action = "";
        public bool SearchHit { get => _hit; set { if (_hit != value) { _hit = value; Notify(); } } }
        public bool HasFlag => _flag.Length > 0 || _note.Length > 0 || _action.Length > 0;
        public string Flag
        {
            get => _flag;
            // Null is stored as "", so HasFlag and the haystack never see null. Dropping the
            // cached haystack makes the next search include the new value.
            set { _flag = value ?? ""; SearchHay = null; Notify(); Notify(nameof(HasFlag)); Notify(nameof(FlagIndex)); }
        }
        public int FlagIndex
        {
            // A free-form flag that is not in Flags reads as index 0, while HasFlag still reports
            // it.
            get { int i = Array.IndexOf(Flags, _flag); return i < 0 ? 0 : i; }
            // Out-of-range indexes are ignored, and setting the current flag again is skipped, so
            // it causes no extra notifications or cache clears.
            set { if (value >= 0 && value < Flags.Length && Flags[value] != _flag) Flag = Flags[value]; }
        }
        public string Note
        {
            get => _note;
            set { _note = value ?? ""; SearchHay = null; Notify(); Notify(nameof(HasFlag)); }
        }
        // What was done about it.
        public string Action
        {
            get => _action;
            set { _action = value ?? ""; SearchHay = null; Notify(); Notify(nameof(HasFlag)); }
        }

        private bool _hit;
        // Cached search haystack. Cleared whenever Flag/Note/Action change so an edit can't
        // keep matching its old value.
        internal string SearchHay;
        public string TimeText => DateTime.FromOADate(X).ToString(TimeFormat);
        /// <summary>Category plus a return marker so a clear is still obvious when the
        /// state column is off. The Source ghost stays in the tooltip, not here.</summary>
        public string CategoryText => CategoryLabel(Category) + (IsReturn ? " ↓" : "");
        /// <summary>Alarm priority the way an operator reads it. WinCC's Priority 99 is its
        /// own "no priority set" default, so it shows as empty rather than a raw "99".</summary>
        public string LevelText =>
            Level.Length > 0 && Level != "99" ? "P" + Level.TrimStart('P', 'p') : "";
        /// <summary>Row colour: the level colour for alarm rows, otherwise the event-type colour.
        /// A cleared alarm is drawn faint.</summary>
        public Brush Brush => BrushOf(ColorHex, IsReturn && LevelClass() >= 0);

        /// <summary>Level colour of an alarm row, faint when it is a clear.</summary>
        // Null = no level to paint (non-alarm, or an off-matrix 99).
        public Brush LevelBrush => LevelClass() < 0 ? null : BrushOf(ColorHex, IsReturn);

        /// <summary>False for non-alarm rows and off-matrix priorities.</summary>
        public bool HasLevelColor => LevelClass() >= 0;
        // Alarm rows take their colour from the level matrix, everything else from the
        // event-type palette.
        public string ColorHex
        {
            get
            {
                int c = LevelClass();
                // For example, an alarm with Level "P2" takes matrix class 2, and a 操作 row takes
                // "#5AA9FF".
                return c >= 0 ? AlarmMatrix.Hex(c) : CategoryColor(Category);
            }
        }

        /// <summary>The alarm's level class from its priority text, -1 for non-alarm rows.
        /// SOE rows without a usable priority fall back to their SoeClass.</summary>
        public int LevelClass()
        {
            // Only 报警 and SOE rows have a level class.
            bool soe = Category == "SOE";
            if (Category != "报警" && !soe) return -1;
            // A parsable priority always wins over SoeClass.
            int byLevel = ClassOfLevelText(Level);
            if (byLevel >= 0) return byLevel;
            if (!soe) return -1;
            // For example, an SOE row with Level "" and SoeClass 0 gets class 1, and with SoeClass
            // 3 it gets 3.
            return SoeClass > 0 ? SoeClass : 1;     // 未知 device class → 1
        }
        public static int ClassOfLevelText(string level)
        {
            // Every leading P or p is stripped, so "P2", "p2" and "PP2" all read as 2.
            string p = (level ?? "").Trim().TrimStart('P', 'p');
            int c;
            // "99" and negative numbers give -1. "0" or "7" give 4. "P3" gives 3.
            return p.Length == 0 || !int.TryParse(p, out c) || c < 0 || c == 99 ? -1
                : (c < 1 || c > 3 ? 4 : c);          // 1..3 = P1..P3, any other priority 4
        }

        /// <summary>0/1/2/3 for HH/HI/LO/LL, read from the value first and otherwise from an
        /// HH/LL word in the text; -1 when neither says.</summary>
        public int AlarmKind()
        {
            // Every spelling in the value column counts, including single H or L. The text is
            // searched only for HH/HIHI/LL/LOLO, so "HI" in a message gives -1.
            int k = KindWord((Value ?? "").Trim());
            if (k >= 0) return k;
            foreach (string w in (Text ?? "").Split(
                new[] { ' ', '\t', ',', ';', '(', ')', '[', ']', '-', ':', '/' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                string u = w.ToUpperInvariant();
                if (u == "HH" || u == "HIHI" || u == "LL" || u == "LOLO") return KindWord(u);
            }
            return -1;
        }
        static int KindWord(string w)
        {
            switch (w.ToUpperInvariant())
            {
                case "HH": case "HIHI": case "PVHH": return 0;
                case "HI": case "PVHI": case "HIGH": case "H": return 1;
                case "LO": case "PVLO": case "LOW": case "L": return 2;
                case "LL": case "LOLO": case "PVLL": return 3;
                default: return -1;
            }
        }

        /// <summary>Recolour after the level matrix changed.</summary>
        public void RefreshColor()
        {
            Notify(nameof(Brush)); Notify(nameof(LevelBrush)); Notify(nameof(HasLevelColor));
        }

        static Brush BrushOf(string hex, bool faint)
        {
            // The normal and faint variants of one hex are cached under separate keys, e.g.
            // "#F4CF4E" and "#F4CF4E~".
            string key = hex + (faint ? "~" : "");
            Brush b;
            if (_brushCache.TryGetValue(key, out b)) return b;
            var c = (Color)ColorConverter.ConvertFromString(hex);
            // Half alpha replaces whatever alpha the hex carried.
            if (faint) c.A = 128;
            var sb = new SolidColorBrush(c);
            // Frozen so the cached brush can be shared by every row with this colour.
            sb.Freeze();
            _brushCache[key] = sb;
            return sb;
        }

        public static string CategoryColor(string c)
        {
            switch (c)
            {
                case "操作": return "#5AA9FF";
                case "报警": return "#F4CF4E";
                case "SOE":  return "#FF9447";
                case "诊断": return "#B794FF";
                case "联锁": return "#FF6464";
                case "维修": return "#3FD8A8";
                default:     return "#93A0B2";
            }
        }

        /// <summary>The localized label of a stored category.</summary>
        public static string CategoryLabel(string c)
        {
            switch (c)
            {
                case "操作": return Strings.L("ev.cat.op");
                case "报警": return Strings.L("ev.cat.alarm");
                case "SOE":  return "SOE";
                case "诊断": return Strings.L("ev.cat.diag");
                case "联锁": return Strings.L("ev.cat.trip");
                case "维修": return Strings.L("ev.cat.maint");
                default:     return Strings.L("ev.cat.note");
            }
        }

        /// <summary>Stored flag values are Chinese; display follows the UI language.</summary>
        public static string FlagLabel(string f)
        {
            switch (f)
            {
                case "真实": return Strings.L("flag.real");
                case "误报": return Strings.L("flag.false");
                case "已处理": return Strings.L("flag.done");
                case "待分析": return Strings.L("flag.todo");
                case "": return Strings.L("flag.none");
                default: return f;          // free-form operator tags stay verbatim
            }
        }

        /// <summary>Fuzzy mapping of the free-text Class/Category and Type/Source columns
        /// onto the fixed categories.</summary>
        public static string NormalizeCategory(string c, string type = null)
        {
            // Null parts concatenate as empty, so (null, null) gives "备注". The checks run in order
            // and the first hit wins: "SOE alarm" becomes SOE, and "system alarm" becomes 诊断.
            string k = (c + " " + type).Trim().ToLowerInvariant();
            if (k.Length == 0) return "备注";
            if (k.Contains("soe") || k.Contains("sequence")) return "SOE";
            if (k.Contains("diag") || k.Contains("诊断") || k.Contains("system") || k.Contains("sys"))
                return "诊断";
            if (k.Contains("联锁") || k.Contains("trip") || k.Contains("interlock") ||
                k.Contains("esd") || k.Contains("sis"))
                return "联锁";
            if (k.Contains("报警") || k.Contains("alarm") || k.Contains("alm") || k.Contains("lvl") || k.Contains("level"))
                return "报警";
            if (k.Contains("操作") || k.Contains("opset") || k.Contains("oper") || k.Contains("event") || k.Contains("action") || k.Contains("change"))
                return "操作";
            if (k.Contains("维修") || k.Contains("检修") || k.Contains("maint") || k.Contains("repair"))
                return "维修";
            if (k.Contains("备注") || k.Contains("note") || k.Contains("comment")) return "备注";
            return "备注";
        }

        public static bool IsReturnState(string state)
        {
            // The state is compared trimmed and lower-cased. Null or unlisted states count as not
            // a return.
            string s = (state ?? "").Trim().ToLowerInvariant();
            return s == "0" || s == "normal" || s == "rtn" || s == "return" || s == "off" ||
                   s == "恢复" || s == "cleared" || s == "clear" || s == "inactive" || s == "ok";
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name when no name is passed.
        /// </summary>
        void Notify([CallerMemberName] string n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
