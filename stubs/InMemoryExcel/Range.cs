// Part of the in-memory Excel stand-in (see Application.cs): a rectangular block of cells on one sheet.
using System;
using System.Collections.Generic;
using System.Text;

namespace InMemoryExcel
{
    public partial class Range
    {
        internal Range(Worksheet ws, int row, int col, int lastRow, int lastCol)
        {
            Worksheet = ws;
            Row = row;
            Column = col;
            LastRow = lastRow;
            LastColumn = lastCol;
        }

        public Worksheet Worksheet { get; }
        public Worksheet Parent => Worksheet;
        public Application Application => Worksheet.Application;
        public int Row { get; }
        public int Column { get; }
        internal int LastRow { get; }
        internal int LastColumn { get; }
        internal int RowCount => LastRow - Row + 1;
        internal int ColumnCount => LastColumn - Column + 1;

        public RangeParts Rows => new RangeParts(this, true);
        public RangeParts Columns => new RangeParts(this, false);
        public int Count => RowCount * ColumnCount;
        public long CountLarge => (long)RowCount * ColumnCount;
        public Range Cells => this;
        public Font Font => new Font(this);

        public Areas Areas => new Areas(this);

        /// <summary>Cells[row, col] relative to this range, 1-based; it may reach outside the range.</summary>
        public Range this[int row, int col] =>
            new Range(Worksheet, Row + row - 1, Column + col - 1, Row + row - 1, Column + col - 1);

        /// <summary>Absolute address such as "$A$3:$E$51848", or "$A$1" for one cell.</summary>
        public string Address
        {
            get
            {
                string a = "$" + ColumnName(Column) + "$" + Row;
                return RowCount == 1 && ColumnCount == 1 ? a : a + ":$" + ColumnName(LastColumn) + "$" + LastRow;
            }
        }

        /// <summary>A scalar for one cell, else object[,] with lower bounds 1; numbers are double, empty is null.</summary>
        public object Value2
        {
            get
            {
                if (RowCount == 1 && ColumnCount == 1) return Worksheet.Peek(Row, Column)?.Value;
                var arr = (object[,])Array.CreateInstance(typeof(object), new[] { RowCount, ColumnCount }, new[] { 1, 1 });
                for (int r = 0; r < RowCount; r++)
                    for (int c = 0; c < ColumnCount; c++)
                        arr[r + 1, c + 1] = Worksheet.Peek(Row + r, Column + c)?.Value;
                return arr;
            }
            set
            {
                if (value is Array arr && arr.Rank == 2)
                {
                    int lr = arr.GetLowerBound(0), lc = arr.GetLowerBound(1);
                    for (int r = 0; r < RowCount; r++)
                        for (int c = 0; c < ColumnCount; c++)
                        {
                            // Cells beyond the array's bounds are emptied in this stub, unlike
                            // Excel, which fills them with #N/A when a smaller array is assigned
                            // to a larger range.
                            bool inside = r < arr.GetLength(0) && c < arr.GetLength(1);
                            Store(Row + r, Column + c, inside ? arr.GetValue(lr + r, lc + c) : null);
                        }
                }
                else if (value is Array row && row.Rank == 1)
                {
                    for (int r = 0; r < RowCount; r++)
                        for (int c = 0; c < ColumnCount; c++)
                            Store(Row + r, Column + c, c < row.Length ? row.GetValue(row.GetLowerBound(0) + c) : null);
                }
                else
                {
                    for (int r = Row; r <= LastRow; r++)
                        for (int c = Column; c <= LastColumn; c++)
                            Store(r, c, value);
                }
                Changed();
            }
        }

        /// <summary>The format when all cells share it, else null (Excel's mixed answer).</summary>
        public object NumberFormat
        {
            get
            {
                string first = null;
                for (int r = Row; r <= LastRow; r++)
                    for (int c = Column; c <= LastColumn; c++)
                    {
                        string f = Worksheet.Peek(r, c)?.NumberFormat ?? Worksheet.ColumnFormat(c);
                        if (first == null) first = f;
                        else if (f != first) return null;
                    }
                return first;
            }
            set
            {
                string f = Convert.ToString(value);
                FormatColumns(f);
                Worksheet.EachCell(this, cell => cell.NumberFormat = f);
            }
        }

        /// <summary>
        /// The block around this range bounded by empty rows and columns (cells touching at a corner count).
        /// </summary>
        public Range CurrentRegion
        {
            get
            {
                int r1 = Row, c1 = Column, r2 = LastRow, c2 = LastColumn;
                bool grew = true;
                while (grew)
                {
                    grew = false;
                    while (r1 > 1 && RowHasValue(r1 - 1, c1 - 1, c2 + 1)) { r1--; grew = true; }
                    while (r2 < Worksheet.MaxRows && RowHasValue(r2 + 1, c1 - 1, c2 + 1)) { r2++; grew = true; }
                    while (c1 > 1 && ColumnHasValue(c1 - 1, r1 - 1, r2 + 1)) { c1--; grew = true; }
                    while (c2 < Worksheet.MaxColumns && ColumnHasValue(c2 + 1, r1 - 1, r2 + 1)) { c2++; grew = true; }
                }
                return new Range(Worksheet, r1, c1, r2, c2);
            }
        }

        bool RowHasValue(int row, int fromCol, int toCol)
        {
            for (int c = fromCol; c <= toCol; c++)
                if (Worksheet.HasValue(row, c)) return true;
            return false;
        }

        bool ColumnHasValue(int col, int fromRow, int toRow)
        {
            for (int r = fromRow; r <= toRow; r++)
                if (Worksheet.HasValue(r, col)) return true;
            return false;
        }

        /// <summary>Makes this range the selection of its sheet and activates the sheet.</summary>
        public void Select()
        {
            Worksheet.Activate();
            Worksheet.Selection = this;
        }

        /// <summary>There are no column widths or row heights to fit in memory.</summary>
        public void AutoFit() { }

        public void Clear()
        {
            var keys = new List<long>();
            foreach (long k in Worksheet.CellMap.Keys)
            {
                int r = (int)(k / Worksheet.MaxColumns) + 1, c = (int)(k % Worksheet.MaxColumns) + 1;
                if (r >= Row && r <= LastRow && c >= Column && c <= LastColumn) keys.Add(k);
            }
            foreach (long k in keys) Worksheet.CellMap.Remove(k);
            FormatColumns("General");
        }

        void Store(int row, int col, object value)
        {
            object v = value switch
            {
                null => null,
                string s => s.Length == 0 ? null : s,
                bool b => b,
                DateTime d => d.ToOADate(),
                double d => d,
                IConvertible n when n.GetTypeCode() is >= TypeCode.SByte and <= TypeCode.Decimal => Convert.ToDouble(n),
                _ => Convert.ToString(value),
            };
            if (v == null && Worksheet.Peek(row, col) == null) return;
            Cell cell = Worksheet.At(row, col);
            // As typed into Excel: text beginning with "=" or "@" is a formula (kept, not calculated,
            // its value empty) unless the cell is formatted as text.
            bool formula = v is string t && (t[0] == '=' || t[0] == '@') && cell.NumberFormat != "@";
            cell.Formula = formula ? (string)v : null;
            cell.Value = formula ? null : v;
        }

        public static string ColumnName(int col)
        {
            var sb = new StringBuilder();
            for (; col > 0; col = (col - 1) / 26) sb.Insert(0, (char)('A' + (col - 1) % 26));
            return sb.ToString();
        }

        /// <summary>"A1", "$A$1:$C$5", "A:C" (whole columns) or "1:3" (whole rows).</summary>
        public static Range Parse(Worksheet ws, string address)
        {
            string[] parts = address.Replace("$", "").ToUpperInvariant().Split(':');
            ParseRef(parts[0], out int r1, out int c1);
            int r2 = r1, c2 = c1;
            if (parts.Length > 1) ParseRef(parts[1], out r2, out c2);
            if (c1 == 0) { c1 = 1; c2 = Worksheet.MaxColumns; }
            if (r1 == 0) { r1 = 1; r2 = Worksheet.MaxRows; }
            return new Range(ws, Math.Min(r1, r2), Math.Min(c1, c2), Math.Max(r1, r2), Math.Max(c1, c2));
        }

        static void ParseRef(string s, out int row, out int col)
        {
            int i = 0;
            col = 0;
            while (i < s.Length && char.IsLetter(s[i])) col = col * 26 + (s[i++] - 'A' + 1);
            row = i < s.Length ? int.Parse(s.Substring(i)) : 0;
        }
    }

    public class Areas
    {
        readonly Range _range;

        internal Areas(Range range) { _range = range; }

        /// <summary>
        /// Always 1 in this stub, unlike Excel, where a range made of several separate blocks
        /// reports one area per block.
        /// </summary>
        public int Count => 1;

        public Range this[int index] => index == 1 ? _range : throw new ArgumentOutOfRangeException(nameof(index));
    }

    /// <summary>Range.Rows / Range.Columns (and the sheet's): Count, [n] or ["A:C"].</summary>
    public partial class RangeParts
    {
        readonly Range _range;
        readonly bool _rows;

        internal RangeParts(Range range, bool rows)
        {
            _range = range;
            _rows = rows;
        }

        public int Count => _rows ? _range.RowCount : _range.ColumnCount;

        public Range this[object index]
        {
            get
            {
                if (index is string s) return Range.Parse(_range.Worksheet, s.Contains(':') ? s : s + ":" + s);
                int n = Convert.ToInt32(index) - 1;
                return _rows
                    ? new Range(_range.Worksheet, _range.Row + n, _range.Column, _range.Row + n, _range.LastColumn)
                    : new Range(_range.Worksheet, _range.Row, _range.Column + n, _range.LastRow, _range.Column + n);
            }
        }

    }

    public partial class Font
    {
        readonly Range _range;

        internal Font(Range range) { _range = range; }

        public object Bold
        {
            // Reads only the top-left cell in this stub, unlike Excel, which reports a mixed
            // result when the range's cells differ in boldness.
            get => _range.Worksheet.Peek(_range.Row, _range.Column)?.Bold ?? false;
            set
            {
                bool b = Convert.ToBoolean(value);
                _range.Worksheet.EachCell(_range, cell => cell.Bold = b);
            }
        }
    }
}
