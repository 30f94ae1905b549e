namespace FenvoNo.ExcelIO
{
    public static partial class ChartExport
    {
    }
}
