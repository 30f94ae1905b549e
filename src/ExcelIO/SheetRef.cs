/*
 * Holds a sheet's workbook, name and size, and formats them as one display line.
 */
namespace FenvoNo.ExcelIO
{
    public class SheetRef
    {
        public string Workbook;
        public string Sheet;
        public int Rows;
        public int Cols;
        public override string ToString()
        {
            // For example, workbook Book, sheet Data, 3 rows and 4 columns give "Book ▸ Data  (3 ×
            // 4)".
            return Workbook + " ▸ " + Sheet + "  (" + Rows + " × " + Cols + ")";
        }
    }
}
