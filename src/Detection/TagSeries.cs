/*
 * Describes one detected data column: tag, description, unit and kind, range limits and header
 * bounds, the X/Y samples with bad-value count and source column, observed min/max, display
 * decimals and valid fraction.
 */
namespace FenvoNo.Detection
{
    /// <summary>检测出的一个数据列（一个点位）。</summary>
    public class TagSeries
    {
        public string Tag = "";
        public string Description = "";
        public string Unit = "";
        public string Kind = "其他";           // 压力 / 温度 / 液位 / 流量 / 其他
        public double Lrv = double.NaN;
        public double Urv = double.NaN;
        public double HeaderMin = double.NaN;
        public double HeaderMax = double.NaN;

        public double[] X;
        public double[] Y;
        public int BadCount;
        public int SourceColumn;
        public double DataMin = double.NaN;
        public double DataMax = double.NaN;
        public int Decimals = 2;
        public double ValidFraction = 1.0;
    }
}
