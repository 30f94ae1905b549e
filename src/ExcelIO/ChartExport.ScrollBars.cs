/*
 * Drives worksheet objects through late-bound COM calls: setting a named scroll bar from a
 * fraction, recalculating the sheet and deleting an object.
 */
namespace FenvoNo.ExcelIO
{
    using global::ExcelDna.Integration;
    using global::ExcelDna.Integration.CustomUI;
    using global::System;
    using global::System.ComponentModel;
    using global::System.Globalization;
    using global::System.IO;
    using global::System.Reflection;
    using global::System.Runtime.InteropServices;
    using global::System.Threading.Tasks;

    public static partial class ChartExport
    {
        #region Excel chart embedding

        private static void SetBar(object ws, string name, double frac)
        {
            // Any exception, such as a missing scroll bar, is swallowed and leaves the bar
            // unchanged.
            try
            {
                dynamic sb = (ws as dynamic).ScrollBars(name);
                // Scales and rounds; with Steps of 100, a fraction of 0.257 gives 26.
                int v = (int)Math.Round(Clamp01(frac) * Steps);
                // Writes only when the value differs.
                if (Convert.ToInt32(sb.Value) != v) sb.Value = v;
            }
            catch { }
        }

        private static void Recalc(object ws)
        {
            (ws as dynamic).Calculate();
        }

        private static void DeleteOld(object old)
        {
            (old as dynamic).Delete();
        }

        #endregion

    }
}
