/*
 * Renders a ScottPlot chart from a WPF control to a uniquely named temporary PNG, reads it back
 * into memory, and puts it on the WPF clipboard as a frozen bitmap built on the application
 * dispatcher. The temporary file is deleted in a finally block, so it is removed even when saving
 * or copying throws. A separate helper inserts an image file at the active cell of Excel's active
 * sheet, either as a red-framed picture shape or by pasting through the clipboard and shrinking
 * the result. Another helper sets a line's visibility only when it differs from the wanted state.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;
using ScottPlot;
using ScottPlot.WPF;
using System.Windows.Threading;

namespace FenvoNo.ExcelIO
{
    public static partial class ChartExport
    {
        public static void ExportChartToClipboard(WpfPlot wpfPlotControl, bool useExactControlSize = false)
        {
            // Clearing first means a failure later on leaves the clipboard empty rather than
            // holding an older image.
            System.Windows.Clipboard.Clear();
            // Refresh and layout run before the size is read so ActualWidth and ActualHeight
            // reflect the current render.
            wpfPlotControl.Refresh();
            wpfPlotControl.UpdateLayout();

            string tempDir = Path.Combine(Path.GetTempPath(), "FenvoNo_Clipboard");
            Directory.CreateDirectory(tempDir);

            // The GUID name keeps repeated exports from colliding on the same file.
            string tempPath = Path.Combine(tempDir, $"FenvoNoChart_{Guid.NewGuid():N}.png");

            try
            {
                if (useExactControlSize)
                {
                    wpfPlotControl.Plot.Save(tempPath, width: (int)wpfPlotControl.ActualWidth, height: (int)wpfPlotControl.ActualHeight);
                }
                else
                {
                    // Falls back to 150 DPI when the control has no presentation source; otherwise
                    // uses the screen scale, e.g. M11 of 1.25 gives 120 DPI, so a 400x300 control
                    // saves as 500x375 pixels.
                    double dpi = 150.0;
                    var source = PresentationSource.FromVisual(wpfPlotControl);
                    if (source != null && source.CompositionTarget != null)
                    {
                        dpi = 96.0 * source.CompositionTarget.TransformToDevice.M11;
                    }

                    int pixelWidth = (int)Math.Round(wpfPlotControl.ActualWidth * (dpi / 96.0));
                    int pixelHeight = (int)Math.Round(wpfPlotControl.ActualHeight * (dpi / 96.0));
                    wpfPlotControl.Plot.Save(tempPath, width: pixelWidth, height: pixelHeight);
                }

                // Read the saved file into a memory array so the file lock is completely released
                byte[] imageBytes = File.ReadAllBytes(tempPath);

                // Process on the UI thread to avoid Hangs
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    using (var ms2 = new MemoryStream(imageBytes))
                    {
                        var bmp2 = new BitmapImage();
                        bmp2.BeginInit();
                        bmp2.StreamSource = ms2;
                        // OnLoad decodes the whole image during EndInit, so disposing the stream
                        // afterwards is fine; Freeze makes the bitmap usable across threads.
                        bmp2.CacheOption = BitmapCacheOption.OnLoad;
                        bmp2.EndInit();
                        bmp2.Freeze();

                        System.Windows.Clipboard.SetImage(bmp2);
                    }
                });
            }
            finally
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }

        private static void PasteToActiveCell(string tempPath, bool showOnChart)
        {
            dynamic app = ExcelDna.Integration.ExcelDnaUtil.Application ?? throw new Exception("Excel not available.");
            dynamic ws = app.ActiveSheet;

            if (showOnChart)
            {
                // Width and Height of -1 keep the picture's own size; the picture is embedded
                // rather than linked.
                dynamic shape = ws.Shapes.AddPicture(
                    tempPath, Microsoft.Office.Core.MsoTriState.msoFalse,
                    Microsoft.Office.Core.MsoTriState.msoCTrue,
                    Left: app.ActiveCell.Left, Top: app.ActiveCell.Top,
                    Width: -1, Height: -1);

                // The shape moves and resizes with the cells beneath it.
                shape.Placement = Microsoft.Office.Interop.Excel.XlPlacement.xlMoveAndSize;

                // Add a red frame so the user knows what to delete later
                shape.Line.ForeColor.RGB = 0x0000FF; // Red in BGR format
                shape.Line.Weight = 1.5;

                app.StatusBar = "Chart pasted. Delete the red shape when finished.";
            }
            else
            {
                // Disposing the image releases its hold on the file before the caller deletes it.
                using (var img = System.Drawing.Image.FromFile(tempPath))
                {
                    System.Windows.Forms.Clipboard.SetImage(img);
                }

                dynamic range = app.ActiveCell;
                ws.Paste(range, false);

                // Heuristic to resize back to original DPI scaling (96 typically, but 150 is default for ScottPlotRenderer in this app)
                // Need 150 setting, otherwise the cell paste defaults into an Excel embedded object scaled per custom clipboard heuristics.
                dynamic picture = ws.Shapes.Item(ws.Shapes.Count);
                // The scale is 0.64, so a pasted picture 625 points wide becomes 400.
                double scale = 96.0 / 150.0;
                picture.Width = picture.Width * scale;
                picture.Height = picture.Height * scale;

                app.StatusBar = "Chart pasted, right-click to Ungroup as Picture.";
            }
        }

        private static void ShowLimitLine(dynamic ls, bool inside)
        {
            // -1 and 0 are the Office true and false values; the property is written only when it
            // differs, avoiding redundant COM writes.
            int visible = inside ? -1 : 0;
            if (Convert.ToInt32(ls.Format.Line.Visible) != visible)
            {
                ls.Format.Line.Visible = visible;
            }
        }
    }
}
