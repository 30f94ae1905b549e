/*
 * Excel-DNA calls these on load and unload: opening checks the ribbon and then hooks events, and
 * closing unhooks the events before stopping the ribbon.
 */
using ExcelDna.Integration;
using FenvoNo.ExcelIO;

namespace FenvoNo
{
    /// <summary>加载项入口：Excel-DNA 在加载 / 卸载时调用。</summary>
    public class AddIn : IExcelAddIn
    {
        public void AutoOpen()
        {
            RibbonLoader.CheckOnOpen();
            ExcelEvents.Hook();
        }

        public void AutoClose()
        {
            ExcelEvents.Unhook();
            RibbonLoader.Stop();
        }
    }
}
