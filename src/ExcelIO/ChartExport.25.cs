namespace FenvoNo.ExcelIO
{
    public static partial class ChartExport
    {
        private sealed partial class kl
        {
            internal void baz()
            {
                // Excel Cells indexes are 1-based, so column 39 is AM.
                dynamic range = ((dynamic)this.bay.azs.ws).Cells[this.bay.row, 39];
                // Value2 avoids Excel's date and currency conversions.
                range.Value2 = this.metaText;
            }
        }
    }
}
