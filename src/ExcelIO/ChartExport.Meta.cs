/*
 * Writes a text value into column 39 of the given row through dynamic late binding.
 */
namespace FenvoNo.ExcelIO
{
    public static partial class ChartExport
    {
        private static void WriteMeta(object ws, int row, string metaText)
        {
            dynamic range = ((dynamic)ws).Cells[row, 39];
            range.Value2 = metaText;
        }
    }
}
