/*
 * Reads a block of worksheet cells from the running Excel instance through late-bound COM and
 * packages it as a RawTable. ReadCurrent picks the block from the active sheet's selection or used
 * range. ReadAgain finds a named workbook and sheet and grows a remembered block to its
 * surrounding table. Both pass the chosen range to ReadRange, which fetches all values in one
 * Value2 call. Number formats are fetched later and row by row through a RowFormatCache, whose Get
 * method is stored in the table as a delegate that still holds the sheet and range objects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using ExcelDna.Integration;
using FenvoNo.Detection;
using FenvoNo.UI;

namespace FenvoNo.ExcelIO
{
    /// <summary>
    /// 通过 Excel COM（后期绑定）读取数据。
    /// 值读取 Range.Value2（日期保持序列号数值），数字格式按需读取。
    /// </summary>
    public static class ExcelReader
    {
        /// <summary>
        /// 读取当前工作表：多格选区按选区读（限于已使用区域）；
        /// 单格选区取所在表格，表格太小时读已使用区域。
        /// </summary>
        public static RawTable ReadCurrent()
        {
            dynamic app = ExcelDnaUtil.Application;
            dynamic ws = app.ActiveSheet;
            if (ws == null)
            {
                MessageBox.Show("请先打开一个工作表。", "FenvoNo");
                return null;
            }

            dynamic target = null;
            dynamic sel = app.Selection;
            try
            {
                // Reading Address throws when the selection is not a cell range; target then stays
                // null and the used range becomes the fallback.
                string addr = sel.Address; // 图表页没有选区
                target = sel;
            }
            catch
            {
                target = null;
            }

            dynamic used;
            try
            {
                used = ws.UsedRange; // 图表页没有单元格区域
            }
            catch
            {
                MessageBox.Show("当前是图表页或不支持的工作表，请切换到数据所在的工作表。", "FenvoNo");
                return null;
            }

            if (target == null)
            {
                target = used;
            }
            else
            {
                // Only the first area of a multi-area selection is read; Areas is 1-based.
                if ((int)target.Areas.Count > 1)
                {
                    target = target.Areas[1];
                }

                // CountLarge can exceed the int range for whole-sheet selections, so it is
                // compared as a double; a count of 1 means a single cell.
                if (Convert.ToDouble(target.CountLarge) <= 1)
                {
                    // 单格选区 → 取所在表格；表格太小时退回已使用区域。
                    dynamic region = target.CurrentRegion;
                    // A region smaller than 3 rows by 2 columns is not treated as a table, for
                    // example a lone value with one neighbour.
                    if ((int)region.Rows.Count >= 3 && (int)region.Columns.Count >= 2)
                    {
                        target = region;
                    }
                    else
                    {
                        target = used;
                    }
                }
                else
                {
                    // If Intersect returns nothing, the selection lies entirely outside the used
                    // range and is kept as it is.
                    dynamic inter = app.Intersect(target, used); // 整列/整行选区只取有数据的部分
                    if (inter != null)
                    {
                        target = inter;
                    }
                }
            }

            return ReadRange(app, ws, target);
        }

        /// <summary>按工作簿、工作表名称和位置重新读取区域，并扩展到所在表格。</summary>
        public static RawTable ReadAgain(string book, string sheetName, int row, int col,
                                         int rows, int cols)
        {
            dynamic app = ExcelDnaUtil.Application;
            dynamic wb = null;
            foreach (dynamic w in app.Workbooks)
            {
                if (string.Equals(Convert.ToString(w.Name), book, StringComparison.OrdinalIgnoreCase))
                {
                    wb = w;
                    break;
                }
            }
            if (wb == null)
                throw new InvalidOperationException(Strings.L("rl.nobook", book));

            dynamic ws = null;
            foreach (dynamic w in wb.Worksheets)
            {
                if (string.Equals(Convert.ToString(w.Name), sheetName, StringComparison.OrdinalIgnoreCase))
                {
                    ws = w;
                    break;
                }
            }
            if (ws == null)
                throw new InvalidOperationException(Strings.L("rl.nosheet", sheetName));

            // 非自动计算模式下先重算本表，保证读到的是最新值。
            try
            {
                if ((int)app.Calculation != -4105 /*xlCalculationAutomatic*/)
                {
                    ws.Calculate();
                }
            }
            catch
            {
                // 重算失败时仍按当前值读取。
            }

            // Sizes below 1 count as 1. For example, row 5, col 2, rows 0 and cols 3 give an end
            // cell of row 5, column 4.
            int r2 = row + Math.Max(1, rows) - 1;
            int c2 = col + Math.Max(1, cols) - 1;
            try
            {
                // The block only grows: each end becomes the larger of the stored extent and the
                // CurrentRegion around the stored top-left cell. A table that gained rows is read
                // in full, while a shrunk table still covers its old extent.
                dynamic region = ws.Cells[row, col].CurrentRegion;
                int rr2 = (int)region.Row + (int)region.Rows.Count - 1;
                int rc2 = (int)region.Column + (int)region.Columns.Count - 1;
                r2 = Math.Max(r2, rr2);
                c2 = Math.Max(c2, rc2);

                dynamic used = ws.UsedRange;
                int ur2 = (int)used.Row + (int)used.Rows.Count - 1;
                int uc2 = (int)used.Column + (int)used.Columns.Count - 1;
                // The used range is added only when it starts exactly at the stored top-left cell.
                // For example, used range A1:F200 with a block stored at row 1, column 1 extends
                // the end to row 200, column 6.
                if ((int)used.Row == row && (int)used.Column == col)
                {
                    r2 = Math.Max(r2, ur2);
                    c2 = Math.Max(c2, uc2);
                }
            }
            catch
            {
                // 取不到表格范围时按原范围读取。
            }

            // If the extension step threw, this is exactly the remembered block.
            dynamic r = ws.Range[ws.Cells[row, col], ws.Cells[r2, c2]];
            return ReadRange(app, ws, r);
        }

        /// <summary>
        /// 读取一个区域的值和位置；数字格式通过 RowFormatCache 按需读取。
        /// </summary>
        private static RawTable ReadRange(dynamic app, dynamic sheet, dynamic range)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // A multi-cell range gives a 2-D array whose lower bounds are kept as R0 and C0 so
            // callers can index from them. A single cell comes back as a scalar and is wrapped in
            // a 1x1 zero-based array.
            object v = range.Value2;
            int rows = (int)range.Rows.Count;
            int cols = (int)range.Columns.Count;
            object[,] cells;
            int r0 = 0, c0 = 0;
            if (v is object[,] a)
            {
                cells = a;
                r0 = a.GetLowerBound(0);
                c0 = a.GetLowerBound(1);
            }
            else
            {
                cells = new object[1, 1];
                cells[0, 0] = v;
            }

            // The logged time covers only the Value2 fetch and the row and column counts.
            Log.Write("读取 Value2：" + rows.ToString("N0") + " 行 × "
                      + cols.ToString("N0") + " 列，" + sw.ElapsedMilliseconds + " ms");

            // Dollar signs are stripped, so $A$1:$C$10 is stored as A1:C10.
            string address = Convert.ToString(range.Address).Replace("$", "");
            string book = "";
            // The book name comes from the sheet's parent, falling back to the active workbook,
            // and stays empty if both fail.
            try
            {
                book = Convert.ToString(sheet.Parent.Name);
            }
            catch
            {
                try
                {
                    book = Convert.ToString(app.ActiveWorkbook.Name);
                }
                catch
                {
                }
            }

            // Get takes 0-based row and column offsets within the range.
            RowFormatCache formats = new RowFormatCache(sheet, range, cols);
            var raw = new RawTable
            {
                Cells = cells,
                R0 = r0,
                C0 = c0,
                Rows = rows,
                Cols = cols,
                FirstRow = (int)range.Row,
                FirstCol = (int)range.Column,
                Source = book + " · " + Convert.ToString(sheet.Name) + "!" + address,
                Book = book,
                Sheet = Convert.ToString(sheet.Name),
                NumberFormat = formats.Get,
                FormatCalls = () => formats.Calls,
            };
            return raw;
        }

        /// <summary>
        /// 按行读取数字格式并缓存；整行同格式时一次 COM 调用即可，
        /// 否则按列二分细分。
        /// </summary>
        private class RowFormatCache
        {
            private readonly dynamic _sheet;
            private readonly dynamic _range;
            private readonly int _cols;
            /// <summary>
            /// Maps a 0-based row offset to that row's formats; a null entry means no single format
            /// string was obtained for that cell.
            /// </summary>
            private readonly Dictionary<int, string[]> _rows = new Dictionary<int, string[]>();
            public int Calls;
            /// <summary>
            /// Once a row read throws, every later lookup goes cell by cell and nothing more is
            /// cached.
            /// </summary>
            private bool _bulkFailed;

            public RowFormatCache(dynamic sheet, dynamic range, int cols)
            {
                _sheet = sheet;
                _range = range;
                _cols = cols;
            }

            public string Get(int r, int c)
            {
                // Columns outside the range return null; rows are not range-checked here.
                if (c < 0 || c >= _cols)
                {
                    return null;
                }

                if (_bulkFailed)
                {
                    return ReadCell(r, c);
                }

                string[] row;
                if (!_rows.TryGetValue(r, out row))
                {
                    row = new string[_cols];
                    try
                    {
                        // Entries stay null where formats are still mixed at a single column or
                        // beyond the depth limit.
                        Fill(r, 0, _cols - 1, row, 0);
                    }
                    catch (Exception ex)
                    {
                        _bulkFailed = true;
                        Log.Write("按行读取数字格式失败，改为逐格读取：" + ex.Message);
                        // The failed row is not stored, so later lookups for it also go through
                        // ReadCell.
                        return ReadCell(r, c);
                    }

                    _rows[r] = row;
                }

                return row[c];
            }

            private string ReadCell(int r, int c)
            {
                try
                {
                    Calls++;
                    // Offsets are turned into 1-based cell indices relative to the range, so (0,0)
                    // is its top-left cell.
                    return Convert.ToString(_range.Cells[r + 1, c + 1].NumberFormat);
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// 一次 COM 调用读取一段列的数字格式；同格式时整段填入，
            /// 否则对半细分。
            /// </summary>
            private void Fill(int r, int c0, int c1, string[] row, int depth)
            {
                Calls++;
                // When the cells in the span differ, NumberFormat is not a string, so the as-cast
                // yields null and the span is split.
                string sig = _sheet.Range[_range.Cells[r + 1, c0 + 1],
                                          _range.Cells[r + 1, c1 + 1]].NumberFormat as string;
                if (sig != null)
                {
                    // 区域内同格式
                    for (int i = c0; i <= c1; i++)
                    {
                        row[i] = sig;
                    }
                    return;
                }

                // Excel has 16384 columns, which is 2^14, so halving always reaches single columns
                // before depth 24; a single column without a string format stays null.
                if (c0 == c1 || depth > 24)
                {
                    return;
                }

                // For example, 6 columns where only column 5 differs take 5 calls. Columns 0–5 are
                // mixed, 0–2 are uniform, 3–5 are mixed, and then 3–4 and 5–5 are each uniform.
                int mid = (c0 + c1) / 2;
                Fill(r, c0, mid, row, depth + 1);
                Fill(r, mid + 1, c1, row, depth + 1);
            }
        }
    }
}
