using System;
using System.Collections.Generic;
using System.Linq;
using Zendabex.Core.Models;

namespace App.Dialogs
{
    /// <summary>
    /// A table read from the words of a page region (positions in fractions 0..1 of the region):
    /// the bands where no word overlaps another vertically make the rows, and the bands where no
    /// word overlaps another horizontally make the columns.
    /// </summary>
    internal sealed class TableData
    {
        private readonly List<Tuple<double, double>> rows;
        private readonly List<Tuple<double, double>> columns;

        private TableData(IReadOnlyList<WordRecord> words, List<Tuple<double, double>> rows, List<Tuple<double, double>> columns)
        {
            Words = words;
            this.rows = rows;
            this.columns = columns;
        }

        /// <summary>The words the table was read from.</summary>
        public IReadOnlyList<WordRecord> Words { get; }

        /// <summary>At least one row and one column, even for a region without words.</summary>
        public int RowCount => rows.Count;

        public int ColumnCount => columns.Count;

        public static TableData FromWords(IReadOnlyList<WordRecord> words)
        {
            var boxes = (words ?? new WordRecord[0]).Where(w => w != null && !string.IsNullOrWhiteSpace(w.Text)).ToList();
            return new TableData(
                boxes,
                Bands(boxes.Select(w => Tuple.Create(w.Y, w.Y + w.Height))),
                Bands(boxes.Select(w => Tuple.Create(w.X, w.X + w.Width))));
        }

        /// <summary>
        /// The full grid, row-major: cell (r, c) is entry r * ColumnCount + c. Each cell holds the
        /// words whose centre lies in its row and column band, in reading order.
        /// </summary>
        public IReadOnlyList<CellInfo> BuildCells(IReadOnlyList<WordRecord> words)
        {
            var cells = new List<CellInfo>();
            var boxes = (words ?? new WordRecord[0]).Where(w => w != null && !string.IsNullOrWhiteSpace(w.Text)).ToList();
            for (int row = 0; row < RowCount; row++)
            {
                for (int column = 0; column < ColumnCount; column++)
                {
                    var text = string.Join(" ", boxes
                        .Where(w => Band(rows, w.Y + w.Height / 2) == row && Band(columns, w.X + w.Width / 2) == column)
                        .OrderBy(w => w.Line).ThenBy(w => w.Y).ThenBy(w => w.X)
                        .Select(w => w.Text.Trim()));
                    cells.Add(new CellInfo
                    {
                        Row = row,
                        Column = column,
                        Text = text,
                        Left = columns[column].Item1,
                        Right = columns[column].Item2,
                        Top = rows[row].Item1,
                        Bottom = rows[row].Item2
                    });
                }
            }

            return cells;
        }

        /// <summary>The row and column edges, for drawing the grid.</summary>
        public IEnumerable<double> RowEdges() => rows.Select(r => r.Item1).Concat(new[] { rows.Last().Item2 });

        public IEnumerable<double> ColumnEdges() => columns.Select(c => c.Item1).Concat(new[] { columns.Last().Item2 });

        /// <summary>Merges overlapping intervals; the whole range 0..1 when there are none.</summary>
        private static List<Tuple<double, double>> Bands(IEnumerable<Tuple<double, double>> spans)
        {
            var bands = new List<Tuple<double, double>>();
            foreach (var span in spans.OrderBy(s => s.Item1))
            {
                if (bands.Count > 0 && span.Item1 < bands[bands.Count - 1].Item2)
                {
                    bands[bands.Count - 1] = Tuple.Create(bands[bands.Count - 1].Item1, Math.Max(bands[bands.Count - 1].Item2, span.Item2));
                }
                else
                {
                    bands.Add(span);
                }
            }

            if (bands.Count == 0) bands.Add(Tuple.Create(0.0, 1.0));
            return bands;
        }

        /// <summary>The band holding the position, else the nearest one.</summary>
        private static int Band(List<Tuple<double, double>> bands, double position)
        {
            int best = 0;
            double bestDistance = double.MaxValue;
            for (int i = 0; i < bands.Count; i++)
            {
                double distance = position < bands[i].Item1 ? bands[i].Item1 - position : position > bands[i].Item2 ? position - bands[i].Item2 : 0;
                if (distance < bestDistance) { best = i; bestDistance = distance; }
            }

            return best;
        }
    }

    /// <summary>One cell of a table: its position in the grid, its text, and its edges in fractions 0..1 of the region.</summary>
    internal sealed class CellInfo
    {
        public int Row { get; set; }
        public int Column { get; set; }
        public string Text { get; set; }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }
}
