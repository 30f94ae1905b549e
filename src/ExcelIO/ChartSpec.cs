/*
 * Plain data holders for a trend chart: ChartSpec describes one slot's data rows, X display range,
 * Y data range and colours, and carries a list of ChartTagSpec, one per tag with its source
 * column, line style and alarm values. There is no logic here, so every field is public and
 * mutable and is read or written directly by callers.
 */
namespace FenvoNo.ExcelIO
{
    /// <summary>圖表上的單一 tag</summary>
    public class ChartTagSpec
    {
        public int    SrcCol;             // 來源資料表的欄位（0-based）
        public string Tag = "";           // 變量名
        public string Desc = "";          // 描述
        public string Unit = "";          // 單位
        public string No = "";            // 單號
        /// <summary>
        /// Null until assigned; nothing here checks that SnapX and SnapY have the same length.
        /// </summary>
        public double[] SnapX;            // 快照點 X
        public double[] SnapY;            // 快照點 Y
        public int    Dash;               // 線型
        public string Color = "#5AA9FF";  // tag 顏色
        public float  Width = 1.5f;       // 線寬
        public int    Decimals = 2;       // 小數位數
        /// <summary>
        /// Four alarm values, each NaN by default; AlarmHex and AlarmTableHex also have four slots,
        /// whose entries start as null.
        /// </summary>
        public double[] Alarms = { double.NaN, double.NaN, double.NaN, double.NaN };
        public string[] AlarmHex = new string[4]; // 警報顏色（原始 hex）
        public string[] AlarmTableHex = new string[4];
        /// <summary>
        /// These start as NaN rather than zero, so an unset limit compares false against any
        /// number.
        /// </summary>
        public double Lrl = double.NaN, Url = double.NaN;
        public double NormLo = double.NaN, NormHi = double.NaN;
    }

    /// <summary>一個趨勢圖插槽的完整規格</summary>
    public class ChartSpec
    {
        public int    Slot;               // 趨勢插槽號
        public int    Row0;               // 資料列起點（0-based）
        /// <summary>
        /// Null until filled; nothing here ties its length to Row0.
        /// </summary>
        public double[] RowX;             // X 軸各點原始值
        public int    TimeCol;            // 時間欄（0-based）
        public bool   Log;                // Y 軸對數刻度

        public double X0, X1;             // 顯示區間（左右邊）
        public double DMin, DMax;         // 數據 Y 範圍

        public bool   Rolling;            // rolling 趨勢圖
        public bool   FromTrend;
        public string PresetName = "";    // 來源預置名
        public string SheetName = "";     // 來源工作表
        public string Book = "";          // 來源活頁簿
        public string SrcSheet = "";

        public bool   HasTime = true;     // 有否時間欄
        public string WindowNote = "";    // 備註

        /// <summary>
        /// C1 and C2 start as NaN, and each has its own default colour below.
        /// </summary>
        public double C1 = double.NaN;
        public double C2 = double.NaN;
        public string C1Color = "#8A94A3";
        public string C2Color = "#E0464E";

        public string Bg = "#FFFFFF";

        public string PlotBg   = "#FFFFFF";               // 繪圖區背景
        public string AxisText = "#4A5566";               // 軸刻度/坐標文字
        public string Grid     = "#E0E0E0";               // 格線
        public string Text     = "#1F2733";               // 一般文字

        /// <summary>
        /// Starts empty rather than null, so callers can add tags straight away.
        /// </summary>
        public System.Collections.Generic.List<ChartTagSpec> Tags = new System.Collections.Generic.List<ChartTagSpec>();
    }
}
