// Stand-in for Excel's sheets and ranges (Excel cannot run here): cells with values, formulas
// (sums of numbers and cell references), number formats, fills and comments. Cells are never
// merged and hold no array formulas, since nothing in the add-in creates either.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Office.Interop.Excel;

namespace ExcelStandIn
{
    public sealed class ExcelSheet : Worksheet
    {
        internal const int MaxRows = 1048576, MaxColumns = 16384;
        internal readonly ExcelWorkbook Book;
        internal readonly Dictionary<long, CellData> Cells = new Dictionary<long, CellData>();

        internal ExcelSheet(ExcelWorkbook book, string name, string codeName)
        {
            Book = book;
            Name = name;
            CodeName = codeName;
        }

        public object Parent => Book;
        public string CodeName { get; }
        public string Name { get; set; }
        public bool ProtectContents { get; set; }
        public XlSheetVisibility Visible { get; set; } = XlSheetVisibility.xlSheetVisible;
        Range Worksheet.Cells => Whole(0);
        public Range Rows => Whole(1);
        public Range Columns => Whole(2);
        private ExcelRange Whole(int mode) => new ExcelRange(this, new[] { new Rect(1, 1, MaxRows, MaxColumns) }, mode);

        /// <summary>A range by its A1 address, as Worksheet.Range["B2"] or ["A1:C3"].</summary>
        public Range get_Range(object Cell1, object Cell2) => new ExcelRange(this, ((string)Cell1).Split(',').Select(Rect.Parse).ToList());

        internal CellData Cell(int row, int column, bool create)
        {
            long key = (long)row * MaxColumns + column;
            if (!Cells.TryGetValue(key, out var cell) && create) Cells[key] = cell = new CellData();
            return cell;
        }

        /// <summary>The computed value of a cell: the formula's result, else the stored value.</summary>
        internal object ValueOf(int row, int column)
        {
            var cell = Cell(row, column, false);
            if (cell?.Formula == null) return cell?.Value;
            // Only sums of numbers and cells are evaluated here, always giving a double; Excel
            // evaluates any formula and can give text, booleans or errors.
            try { return Evaluate(cell.Formula.Substring(1)); }
            catch (FormatException) { return "#NAME?"; }
        }

        // Sums: "SUM(a,b,...)" or "a+b+...", where each term is a number, a cell or a cell range.
        private double Evaluate(string expression)
        {
            var match = Regex.Match(expression.Trim(), @"^SUM\((.*)\)$", RegexOptions.IgnoreCase);
            var terms = match.Success ? match.Groups[1].Value.Split(',') : expression.Split('+');
            double sum = 0;
            foreach (var term in terms.Select(t => t.Trim()))
            {
                if (double.TryParse(term, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) sum += number;
                else foreach (var cell in (ExcelRange)get_Range(term, null)) sum += ((ExcelRange)cell).Value2 is double d ? d : 0;
            }
            return sum;
        }
    }

    internal sealed class CellData
    {
        public object Value;
        public string Formula;
        public string NumberFormat = "General";
        public int Color = 16777215;
        public int Pattern = (int)XlPattern.xlPatternNone;
        public string Comment;

        public XElement ToXml(long key) => new XElement("cell", new XAttribute("key", key),
            Value == null ? null : new XAttribute(Value is double ? "number" : Value is bool ? "bool" : "text", Convert.ToString(Value, CultureInfo.InvariantCulture)),
            Formula == null ? null : new XAttribute("formula", Formula), new XAttribute("format", NumberFormat),
            new XAttribute("color", Color), new XAttribute("pattern", Pattern), Comment == null ? null : new XAttribute("comment", Comment));

        public static CellData FromXml(XElement e) => new CellData
        {
            Value = e.Attribute("number") != null ? (double)e.Attribute("number") : e.Attribute("bool") != null ? (bool)e.Attribute("bool") : (object)(string)e.Attribute("text"),
            Formula = (string)e.Attribute("formula"),
            NumberFormat = (string)e.Attribute("format"),
            Color = (int)e.Attribute("color"),
            Pattern = (int)e.Attribute("pattern"),
            Comment = (string)e.Attribute("comment")
        };
    }

    internal sealed class Rect
    {
        public readonly int Top, Left, Bottom, Right;
        public Rect(int top, int left, int bottom, int right) { Top = top; Left = left; Bottom = bottom; Right = right; }
        public int Rows => Bottom - Top + 1;
        public int Columns => Right - Left + 1;

        public Rect Intersect(Rect other)
        {
            var r = new Rect(Math.Max(Top, other.Top), Math.Max(Left, other.Left), Math.Min(Bottom, other.Bottom), Math.Min(Right, other.Right));
            return r.Top <= r.Bottom && r.Left <= r.Right ? r : null;
        }

        public static Rect Parse(string address)
        {
            var corners = address.Replace("$", "").Trim().Split(':').Select(ParseCell).ToList();
            var last = corners[corners.Count - 1];
            return new Rect(corners[0].Item1, corners[0].Item2, last.Item1, last.Item2);
        }

        private static Tuple<int, int> ParseCell(string text)
        {
            var match = Regex.Match(text, "^([A-Za-z]{1,3})([0-9]{1,7})$");
            if (!match.Success) throw new COMException("Not a cell address: " + text);
            int column = match.Groups[1].Value.ToUpperInvariant().Aggregate(0, (n, c) => n * 26 + c - 'A' + 1);
            return Tuple.Create(int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture), column);
        }

        public static string ColumnName(int column)
        {
            var name = "";
            for (; column > 0; column = (column - 1) / 26) name = (char)('A' + (column - 1) % 26) + name;
            return name;
        }
    }

    /// <summary>
    /// One or more rectangles of a sheet. Mode 1 and 2 are the Rows and Columns views, whose
    /// Count counts rows or columns.
    /// </summary>
    public sealed class ExcelRange : Range, Interior
    {
        internal readonly ExcelSheet Sheet;
        internal readonly List<Rect> Rects;
        private readonly int mode;

        internal ExcelRange(ExcelSheet sheet, IEnumerable<Rect> rects, int mode = 0)
        {
            Sheet = sheet;
            Rects = rects.ToList();
            this.mode = mode;
        }

        private Rect First => Rects[0];
        private IEnumerable<CellData> Existing(bool create) => CellKeys().Select(k => Sheet.Cell(k.Item1, k.Item2, create)).Where(c => c != null);
        private CellData TopLeft(bool create = false) => Sheet.Cell(First.Top, First.Left, create);
        private CellData Data => TopLeft() ?? new CellData();

        private IEnumerable<Tuple<int, int>> CellKeys()
        {
            foreach (var rect in Rects)
            {
                // A whole sheet only ever holds the cells that were written.
                if ((long)rect.Rows * rect.Columns > 100000)
                {
                    foreach (var key in Sheet.Cells.Keys.ToList())
                    {
                        int row = (int)(key / ExcelSheet.MaxColumns), column = (int)(key % ExcelSheet.MaxColumns);
                        if (rect.Intersect(new Rect(row, column, row, column)) != null) yield return Tuple.Create(row, column);
                    }
                    continue;
                }
                for (int row = rect.Top; row <= rect.Bottom; row++)
                    for (int column = rect.Left; column <= rect.Right; column++) yield return Tuple.Create(row, column);
            }
        }

        private ExcelRange CellAt(int row, int column) => new ExcelRange(Sheet, new[] { new Rect(row, column, row, column) });

        public IEnumerator GetEnumerator() => CellKeys().Select(k => CellAt(k.Item1, k.Item2)).GetEnumerator();

        public Worksheet Worksheet => Sheet;
        public Areas Areas => new ExcelAreas(this);
        public Range Cells => new ExcelRange(Sheet, Rects);
        public Range Rows => new ExcelRange(Sheet, Rects, 1);
        public Range Columns => new ExcelRange(Sheet, Rects, 2);
        public int Count => mode == 1 ? First.Rows : mode == 2 ? First.Columns : (int)Rects.Sum(r => (long)r.Rows * r.Columns);
        public dynamic CountLarge => Rects.Sum(r => (long)r.Rows * r.Columns);
        public int Row => First.Top;
        public int Column => First.Left;

        /// <summary>Cells[row, column] counts from the range's first cell; Cells[n] runs along its rows.</summary>
        public dynamic this[object RowIndex, object ColumnIndex]
        {
            get
            {
                int row = Convert.ToInt32(RowIndex, CultureInfo.InvariantCulture);
                if (ColumnIndex == null || ColumnIndex == Type.Missing)
                    return CellAt(First.Top + (row - 1) / First.Columns, First.Left + (row - 1) % First.Columns);
                return CellAt(First.Top + row - 1, First.Left + Convert.ToInt32(ColumnIndex, CultureInfo.InvariantCulture) - 1);
            }
        }

        public Range get_Offset(object RowOffset, object ColumnOffset)
        {
            int rows = Number(RowOffset), columns = Number(ColumnOffset);
            return new ExcelRange(Sheet, Rects.Select(r => new Rect(r.Top + rows, r.Left + columns, r.Bottom + rows, r.Right + columns)));
        }

        public Range get_Resize(object RowSize, object ColumnSize)
        {
            int rows = RowSize == null || RowSize == Type.Missing ? First.Rows : Number(RowSize);
            int columns = ColumnSize == null || ColumnSize == Type.Missing ? First.Columns : Number(ColumnSize);
            return new ExcelRange(Sheet, new[] { new Rect(First.Top, First.Left, First.Top + rows - 1, First.Left + columns - 1) });
        }

        private static int Number(object value) => value == null || value == Type.Missing ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        private static bool Flag(object value, bool absent) => value == null || value == Type.Missing ? absent : Convert.ToBoolean(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// ReferenceStyle and RelativeTo are ignored, so the address is always in A1 style, whereas
        /// Excel gives R1C1 style when asked.
        /// </summary>
        public string get_Address(object RowAbsolute, object ColumnAbsolute, XlReferenceStyle ReferenceStyle, object External, object RelativeTo)
        {
            string rowMark = Flag(RowAbsolute, true) ? "$" : "", columnMark = Flag(ColumnAbsolute, true) ? "$" : "";
            Func<int, int, string> cell = (row, column) => columnMark + Rect.ColumnName(column) + rowMark + row;
            var address = string.Join(",", Rects.Select(r => cell(r.Top, r.Left) + (r.Rows * r.Columns == 1 ? "" : ":" + cell(r.Bottom, r.Right))));
            return Flag(External, false) ? "[" + Sheet.Book.Name + "]" + Sheet.Name + "!" + address : address;
        }

        public dynamic MergeCells => false;
        public Range MergeArea => this;
        public dynamic HasArray => false;

        public dynamic Value2
        {
            // Reads only the first cell, whereas Excel gives a two-dimensional array of values for
            // a range of more than one cell.
            get => Sheet.ValueOf(First.Top, First.Left);
            set
            {
                foreach (var cell in Existing(true)) Store(cell, value);
                Sheet.Book.App.Changed(this);
            }
        }

        /// <summary>As Excel reads a typed value: "=..." is a formula, and unless the cell is formatted as text, numbers and TRUE/FALSE are converted.</summary>
        private static void Store(CellData cell, object value)
        {
            cell.Formula = null;
            if (value is DateTime date) value = date.ToOADate();
            if (value is string text && cell.NumberFormat != "@")
            {
                if (text.StartsWith("=", StringComparison.Ordinal)) { cell.Formula = text; value = null; }
                else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) value = number;
                else if (bool.TryParse(text, out var flag)) value = flag;
            }
            else if (value != null && !(value is string) && !(value is bool)) value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            cell.Value = value is string s && s.Length == 0 ? null : value;
        }

        private bool IsDateFormat => Data.NumberFormat != "General" && Data.NumberFormat != "@" && Regex.IsMatch(Data.NumberFormat, "[dmy]", RegexOptions.IgnoreCase);
        private DateTime AsDate(double serial) => DateTime.FromOADate(serial + (Sheet.Book.Date1904 ? 1462 : 0));

        /// <summary>Value gives dates as DateTime where Value2 gives their serial number.</summary>
        public dynamic get_Value(object RangeValueDataType)
        {
            var value = Value2;
            return value is double serial && IsDateFormat ? AsDate(serial) : value;
        }

        public dynamic Text
        {
            get
            {
                var value = Value2;
                if (value is bool flag) return flag ? "TRUE" : "FALSE";
                if (!(value is double number)) return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                // The cell's format is applied as a .NET format string rather than by Excel's
                // format rules, so only simple formats come out as Excel shows them.
                if (IsDateFormat) return AsDate(number).ToString(Data.NumberFormat.Replace("m", "M"), CultureInfo.InvariantCulture);
                return Data.NumberFormat == "General" || Data.NumberFormat == "@" ? number.ToString(CultureInfo.InvariantCulture) : number.ToString(Data.NumberFormat, CultureInfo.InvariantCulture);
            }
        }

        public dynamic Formula
        {
            // Formula also reads only the first cell, whereas Excel gives an array for a range of
            // more than one cell.
            get => Data.Formula ?? Convert.ToString(Data.Value, CultureInfo.InvariantCulture) ?? "";
            set => Value2 = value;
        }

        public dynamic HasFormula
        {
            get
            {
                var flags = CellKeys().Select(k => Sheet.Cell(k.Item1, k.Item2, false)?.Formula != null).Distinct().ToList();
                return flags.Count == 1 ? flags[0] : (object)null;
            }
        }

        public dynamic NumberFormat
        {
            // Gives the first cell's format, whereas Excel gives null when the cells' formats
            // differ.
            get => Data.NumberFormat;
            set { foreach (var cell in Existing(true)) cell.NumberFormat = (string)value; }
        }

        public Interior Interior => this;

        dynamic Interior.Color
        {
            get => Data.Color;
            set { foreach (var cell in Existing(true)) { cell.Color = Convert.ToInt32(value); cell.Pattern = 1; } }
        }

        dynamic Interior.Pattern
        {
            get => Data.Pattern;
            set
            {
                foreach (var cell in Existing(true))
                {
                    cell.Pattern = Convert.ToInt32(value);
                    if (cell.Pattern == (int)XlPattern.xlPatternNone) cell.Color = 16777215;
                }
            }
        }

        public Comment Comment => TopLeft()?.Comment == null ? null : new ExcelComment(TopLeft());

        public Comment AddComment(object Text)
        {
            var cell = TopLeft(true);
            if (cell.Comment != null) throw new COMException("The cell already has a comment.");
            cell.Comment = Convert.ToString(Text, CultureInfo.InvariantCulture) ?? "";
            return new ExcelComment(cell);
        }

        /// <summary>
        /// Type and Value are ignored and only cells with a comment are found; Excel picks the
        /// cells by the type asked for.
        /// </summary>
        public Range SpecialCells(XlCellType Type, object Value)
        {
            var keys = CellKeys().Where(k => Sheet.Cell(k.Item1, k.Item2, false)?.Comment != null).ToList();
            if (keys.Count == 0) throw new COMException("No cells were found.");
            return new ExcelRange(Sheet, keys.Select(k => new Rect(k.Item1, k.Item2, k.Item1, k.Item2)));
        }

        public object Select()
        {
            Sheet.Book.App.Select(this);
            return true;
        }

        public object ClearContents()
        {
            foreach (var cell in Existing(false)) { cell.Value = null; cell.Formula = null; }
            Sheet.Book.App.Changed(this);
            return true;
        }
    }

    internal sealed class ExcelComment : Comment
    {
        private readonly CellData cell;
        public ExcelComment(CellData cell) { this.cell = cell; }
        /// <summary>
        /// Only reads the comment and ignores its arguments; in Excel, passing Text sets the
        /// comment's text.
        /// </summary>
        public string Text(object Value, object Start, object Overwrite) => cell.Comment;
        public void Delete() => cell.Comment = null;
    }

    /// <summary>The rectangles of a range, each as a range of its own.</summary>
    internal sealed class ExcelAreas : Areas
    {
        private readonly ExcelRange range;

        public ExcelAreas(ExcelRange range) { this.range = range; }

        public int Count => range.Rects.Count;

        public IEnumerator GetEnumerator() => range.Rects.Select(rect => new ExcelRange(range.Sheet, new[] { rect })).GetEnumerator();
    }
}
