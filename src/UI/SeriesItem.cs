/*
 * Row view-model for a data grid. Each property raises PropertyChanged so that bound cells update.
 * Derived properties (RowOpacity, BorderBrush, RowBackground, RangeBrush, RangeFontStyle) are
 * recomputed from backing fields on every read, so the setters of their inputs also raise the
 * derived names. Theme brushes are looked up through UiTheme.B on each get rather than cached, so
 * ThemeChanged can refresh colours just by raising notifications. Alarm cells live in two
 * four-slot arrays filled by SetAlarm, whose index selects both the slot and the property names it
 * announces.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace FenvoNo.UI
{
    /// <summary>
    /// 데이터 리스트의 한 항목.
    /// 바인딩 대상은 CLR 속성, 인덱서는 쓰지 않는다 (DataGridCell 바인딩 규칙).
    /// </summary>
    public class SeriesItem : INotifyPropertyChanged
    {

        /// <summary>
        /// Value cells show a dash until a reading is assigned.
        /// </summary>
        private string _c1 = "—", _c2 = "—", _delta = "—";
        private bool _isVisible = true, _included = true;
        private Brush _colorBrush;
        public string Tag { get; set; }
        public string DescText { get; set; } = "";
        public string UnitText { get; set; } = "";
        public string Tip { get; set; } = "";
        public string SubText { get; set; }
        public int Index { get; set; }
        /// <summary>
        /// One-based display number, so an Index of 3 shows "4".
        /// </summary>
        public string No { get { return (Index + 1).ToString(); } }

        public bool Included
        {
            get { return _included; }
            // RowOpacity depends on this flag, so its name is raised too.
            set { _included = value; Notify(); Notify("RowOpacity"); }
        }

        public Brush ColorBrush
        {
            get { return _colorBrush; }
            // BorderBrush returns this brush while the row is selected, so it is re-announced
            // here.
            set { _colorBrush = value; Notify(); Notify("BorderBrush"); }
        }

        public bool IsVisible
        {
            get { return _isVisible; }
            set { _isVisible = value; Notify(); Notify("RowOpacity"); }
        }

        private static Brush NormalBorder { get { return UiTheme.B("Ui.Border"); } }
        private static Brush SelectedBackground { get { return UiTheme.B("Ui.Panel2"); } }

        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // Both selection visuals, border and background, are derived from this flag.
                _isSelected = value; Notify(); Notify("BorderBrush"); Notify("RowBackground");
            }
        }

        public string C1Text
        {
            get { return _c1; }
            set { _c1 = value; Notify(); }
        }

        public string C2Text
        {
            get { return _c2; }
            set { _c2 = value; Notify(); }
        }

        public string DeltaText
        {
            get { return _delta; }
            set { _delta = value; Notify(); }
        }

        private string _range = "";
        public string RangeText
        {
            get { return _range; }
            set
            {
                _range = value; Notify();
            }
        }

        private string _lrl = "";
        public string LrlText
        {
            get { return _lrl; }
            set { _lrl = value; Notify(); }
        }

        private string _url = "";
        public string UrlText
        {
            get { return _url; }
            set { _url = value; Notify(); }
        }
        private bool _rangeAuto = true;
        private string _rangeTip = "";

        private static Brush ManualRangeBrush { get { return UiTheme.B("Ui.Text"); } }
        private static Brush AutoRangeBrush { get { return UiTheme.B("Ui.Faint"); } }

        /// <summary>
        /// True selects the faint brush and italic style, false the plain text brush and normal
        /// style; both derived names are raised so the range cell restyles.
        /// </summary>
        public bool RangeAuto
        {
            get { return _rangeAuto; }
            set
            {
                _rangeAuto = value; Notify();
                Notify("RangeBrush"); Notify("RangeFontStyle");
            }
        }

        public Brush RangeBrush
        {
            get { return _rangeAuto ? AutoRangeBrush : ManualRangeBrush; }
        }

        public FontStyle RangeFontStyle
        {
            get { return _rangeAuto ? FontStyles.Italic : FontStyles.Normal; }
        }

        public string RangeTip
        {
            get { return _rangeTip; }
            set { _rangeTip = value; Notify(); }
        }

        private int _levelIndex;
        /// <summary>
        /// Slot 0 is a dash and slots 1 through AlarmMatrix.Levels hold their own number as text,
        /// so a LevelIndex of 0 shows the dash and 2 shows "2".
        /// </summary>
        private static string[] BuildLevels()
        {
            string[] r = new string[17];
            r[0] = "—";
            for (int i = 1; i <= AlarmMatrix.Levels; i++) r[i] = i.ToString();
            return r;
        }

        /// <summary>
        /// Built once and shared by every row; Levels returns this same instance.
        /// </summary>
        public static readonly string[] LevelChoices = BuildLevels();

        public int LevelIndex
        {
            get { return _levelIndex; }
            set
            {
                _levelIndex = value; Notify("LevelIndex");
            }
        }
        public string[] Levels { get { return LevelChoices; } }
        public static Brush ValueNormal { get { return UiTheme.B("Ui.Value"); } }

        private Brush _c1Brush = ValueNormal;
        public Brush C1Brush
        {
            get { return _c1Brush; }
            // Assigning the same brush reference returns early, so recolouring a cell with an
            // unchanged brush raises no event.
            set { if (_c1Brush == value) return; _c1Brush = value; Notify(); }
        }

        private Brush _c2Brush = ValueNormal;
        public Brush C2Brush
        {
            get { return _c2Brush; }
            set { if (_c2Brush == value) return; _c2Brush = value; Notify(); }
        }

        private static Brush Make(string hex)
        {
            var b = new System.Windows.Media.SolidColorBrush(
                (Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Slots 0 to 3 hold HH, H, L and LL, in the same order as AlNames.
        /// </summary>
        private readonly string[] _al = { "", "", "", "" };
        private readonly Brush[] _alBrush = new Brush[4];
        private static readonly string[] AlNames = { "HH", "H", "L", "LL" };

        public string HHText { get { return _al[0]; } }
        public string HText { get { return _al[1]; } }
        public string LText { get { return _al[2]; } }
        public string LLText { get { return _al[3]; } }
        /// <summary>
        /// A slot whose brush was never set, or was set to null, is shown in gray.
        /// </summary>
        public Brush HHBrush { get { return _alBrush[0] ?? Brushes.Gray; } }
        public Brush HBrush { get { return _alBrush[1] ?? Brushes.Gray; } }
        public Brush LBrush { get { return _alBrush[2] ?? Brushes.Gray; } }
        public Brush LLBrush { get { return _alBrush[3] ?? Brushes.Gray; } }

        /// <summary>
        /// k selects the slot and the pair of property names to raise. For example, SetAlarm(1,
        /// "90", b) stores into slot 1 and raises HText and HBrush. A k outside 0 to 3 throws
        /// IndexOutOfRangeException. Null text is stored as empty.
        /// </summary>
        public void SetAlarm(int k, string text, Brush brush)
        {
            _al[k] = text ?? ""; _alBrush[k] = brush;
            Notify(AlNames[k] + "Text"); Notify(AlNames[k] + "Brush");
        }

        public Brush BorderBrush { get { return _isSelected ? _colorBrush : NormalBorder; } }

        public Brush RowBackground
        {
            get
            {
                return _isSelected ? SelectedBackground : Brushes.Transparent;
            }
        }

        public double RowOpacity
        {
            // Full opacity only when the row is both visible and included; if either flag is false
            // the row is drawn at half opacity.
            get { return (_isVisible && _included) ? 1.0 : 0.50; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 테마 전환 시 호출 — 정적 브러시를 재해석하여 표시를 갱신한다.
        /// </summary>
        public void ThemeChanged()
        {
            // Raising these names makes bindings call the getters again, which look up the current
            // theme brushes.
            Notify("BorderBrush"); Notify("RowBackground"); Notify("RangeBrush");
        }

        private void Notify([CallerMemberName] string name = null)
        {
            // Copying the handler to a local keeps a subscriber that is removed between the check
            // and the call from causing a null invocation. With CallerMemberName, a bare Notify()
            // inside a setter passes that property's name.
            var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(name));
        }
    }
}
