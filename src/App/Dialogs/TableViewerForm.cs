/*
 * Shows one PDF page region next to an editable grid of the table parsed from that region's words,
 * so the user can check and correct cell text. The constructor builds the TableData and the grid
 * at once, but opens the document only when the form is first shown. Errors in opening or
 * rendering go through FailLoading, which stores the exception and closes the form with Cancel.
 * After an OK close, the caller reads the table through GetResult, GetCells and GetCellText.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using App.Strings;
using ZendaBex.Excel;
using Zendabex.Core.Models;
using Licensing;

namespace App.Dialogs
{
    internal sealed class TableViewerForm : BorderlessDialog
    {
        private readonly PdfPageViewer viewer;
        private readonly DataGridView grid;
        /// <summary>
        /// Words passed in by the caller, kept so the cells can be rebuilt from them on each
        /// RebuildGrid.
        /// </summary>
        private readonly IReadOnlyList<WordRecord> sourceWords;
        /// <summary>
        /// User edits keyed by CellKey, that is by cell bounds, so an edit stays with the same
        /// rectangle even if its row or column index changes between rebuilds.
        /// </summary>
        private readonly Dictionary<string, string> editedCells;
        private readonly Label sizeLabel;
        /// <summary>
        /// Stays null unless FailLoading runs; callers check it through GetLoadError after the form
        /// closes.
        /// </summary>
        private Exception loadError;
        private TableData result;
        /// <summary>
        /// Null until the first RebuildGrid; after that it holds the cells the grid was last filled
        /// from.
        /// </summary>
        private IReadOnlyList<CellInfo> cells;

        protected override bool UseWorkingAreaLayout()
        {
            return true;
        }

        public Exception GetLoadError()
        {
            return loadError;
        }

        public TableData GetResult()
        {
            return result;
        }

        public IReadOnlyList<CellInfo> GetCells()
        {
            return cells;
        }

        /// <summary>
        /// Both sizes come straight from result, not from the grid, so they are valid even before
        /// the grid is built.
        /// </summary>
        public int RowCount
        {
            get { return result.RowCount; }
        }

        public int ColumnCount
        {
            get { return result.ColumnCount; }
        }

        public TableViewerForm(string documentPath, int pageNumber, RectangleF region, IReadOnlyList<WordRecord> words)
        {
            viewer = new PdfPageViewer();
            editedCells = new Dictionary<string, string>();
            sourceWords = words;
            // Must be set before RebuildGrid and before the Shown handler, since both read result.
            result = TableData.FromWords(words);

            Text = StringTable.LookupString981();
            ClientSize = new Size(1180, 900);
            MinimumSize = new Size(760, 650);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font(StringTable.UiFontName(), 9f);
            AutoScaleMode = AutoScaleMode.Dpi;

            // Horizontal orientation stacks the panels, with the page viewer on top and the grid
            // below; the minimum sizes keep each pane usable when the splitter is dragged.
            SplitContainer split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal,
                Size = new Size(1100, 650),
                SplitterDistance = 610,
                Panel1MinSize = 320,
                Panel2MinSize = 190
            };

            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToOrderColumns = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = true,
                BackgroundColor = Color.White,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                MultiSelect = false,
                ColumnHeadersHeight = 36,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                EnableHeadersVisualStyles = false
            };
            // These header colours take effect only because EnableHeadersVisualStyles is false
            // above.
            grid.ColumnHeadersDefaultCellStyle.BackColor = IconFactory.BrandGreen;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font(StringTable.UiFontName(), 9f, FontStyle.Bold);
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.RowHeadersDefaultCellStyle.Font = new Font(StringTable.UiFontName(), 9f, FontStyle.Bold);

            split.Panel1.Controls.Add(viewer);
            split.Panel2.Controls.Add(grid);

            FlowLayoutPanel filterBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(8, 4, 8, 4),
                WrapContents = true
            };
            // The three filters are shown as toggle buttons and map to SetWordFilter(null), (true)
            // and (false).
            RadioButton allRadio = new RadioButton { Text = StringTable.LookupString982(), Checked = true, AutoSize = true, Appearance = Appearance.Button };
            RadioButton gridLinesRadio = new RadioButton { Text = StringTable.LookupString983(), AutoSize = true, Appearance = Appearance.Button };
            RadioButton cellsRadio = new RadioButton { Text = StringTable.LookupString984(), AutoSize = true, Appearance = Appearance.Button };
            // CheckedChanged fires both on the button being cleared and on the one being set, so
            // each handler acts only when its own button becomes checked.
            allRadio.CheckedChanged += delegate
            {
                if (allRadio.Checked) viewer.SetWordFilter(null);
            };
            gridLinesRadio.CheckedChanged += delegate
            {
                if (gridLinesRadio.Checked) viewer.SetWordFilter(true);
            };
            cellsRadio.CheckedChanged += delegate
            {
                if (cellsRadio.Checked) viewer.SetWordFilter(false);
            };
            filterBar.Controls.AddRange(new Control[] { allRadio, gridLinesRadio, cellsRadio });

            sizeLabel = new Label { AutoSize = true, Padding = new Padding(12, 7, 0, 0) };
            filterBar.Controls.Add(sizeLabel);

            Label hintLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 46,
                Padding = new Padding(10, 4, 10, 4),
                Text = StringTable.LookupString985()
            };
            // Grows the hint label to fit its wrapped text whenever its width changes. Example: at
            // width 420 with horizontal padding 20, the text is measured 400 wide, and the height
            // is the measured text height plus 8 of vertical padding plus 6. The width never drops
            // below 120, even for a very narrow label.
            hintLabel.SizeChanged += delegate
            {
                hintLabel.Height = TextRenderer.MeasureText(
                    hintLabel.Text,
                    hintLabel.Font,
                    new Size(Math.Max(120, hintLabel.Width - hintLabel.Padding.Horizontal), int.MaxValue),
                    TextFormatFlags.WordBreak).Height + hintLabel.Padding.Vertical + 6;
            };

            FlowLayoutPanel buttonBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                Padding = new Padding(8),
                FlowDirection = FlowDirection.RightToLeft
            };
            Button confirmButton = new Button { Text = StringTable.LookupString986(), AutoSize = true };
            confirmButton.Click += delegate
            {
                // Commits any cell still being edited, so GetCellText after close sees the typed
                // value.
                grid.EndEdit();
                DialogResult = DialogResult.OK;
                Close();
            };
            // Cancel closes through its DialogResult with no handler, and Escape maps to it
            // through CancelButton below.
            Button cancelButton = new Button { Text = StringTable.CancelText(), AutoSize = true, DialogResult = DialogResult.Cancel };
            buttonBar.Controls.AddRange(new Control[] { confirmButton, cancelButton });

            // The split is added first so its Fill docking takes only the space left over by the
            // bars docked to the top and bottom.
            Controls.Add(split);
            Controls.Add(hintLabel);
            Controls.Add(filterBar);
            Controls.Add(buttonBar);
            CancelButton = cancelButton;

            // The grid is built once, before the document opens; the render-failed event closes
            // the form through FailLoading.
            RebuildGrid();
            viewer.AddRenderFailedHandler(FailLoading);
            // The document is opened only after the form is visible. The loadError check skips
            // ShowTable once FailLoading has recorded an error, and any exception thrown here
            // takes the same path.
            Shown += delegate
            {
                try
                {
                    viewer.OpenDocument(documentPath);
                    if (loadError == null)
                    {
                        viewer.ShowTable(pageNumber, region, result);
                    }
                }
                catch (Exception ex)
                {
                    FailLoading(ex);
                }
            };
        }

        /// <summary>
        /// Used both as the viewer's render-failed handler and by the Shown catch block. The Cancel
        /// result together with a non-null GetLoadError tells the caller that loading failed rather
        /// than that the user cancelled.
        /// </summary>
        private void FailLoading(Exception ex)
        {
            loadError = ex;
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Builds a key from the cell's four bounds, each formatted with the invariant culture so
        /// the key does not change with the user's decimal separator.
        /// </summary>
        private static string CellKey(CellInfo cell)
        {
            return string.Join(
                StringTable.KeySeparator(),
                new[] { cell.Left, cell.Top, cell.Right, cell.Bottom }
                    .Select(value => value.ToString(StringTable.LookupString1098(), CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Saves the grid's current text as edits, recomputes the cells from result and the source
        /// words, recreates the columns and rows, and refills them with saved edits taking priority
        /// over the parsed text.
        /// </summary>
        private void RebuildGrid()
        {
            // Commits the active edit so the comparison below reads the value the user typed.
            grid.EndEdit();
            // On the first call cells is null, so no edits are saved and the grid is filled only
            // with parsed text.
            if (cells != null)
            {
                foreach (CellInfo cell in cells)
                {
                    string text = GetCellText(cell.Row, cell.Column);
                    // A cell whose text equals its parsed text drops its stored edit, so an edit
                    // the user reverts stops overriding the parsed value.
                    if (text != cell.Text)
                    {
                        editedCells[CellKey(cell)] = text;
                    }
                    else
                    {
                        editedCells.Remove(CellKey(cell));
                    }
                }
            }

            cells = result.BuildCells(sourceWords);
            grid.Rows.Clear();
            grid.Columns.Clear();
            // Column names are 0-based and header captions are 1-based; for example, column index
            // 2 shows a header ending in "3".
            for (int column = 0; column < ColumnCount; column++)
            {
                grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = StringTable.LookupString987() + column.ToString(),
                    HeaderText = StringTable.LookupString988() + (column + 1).ToString(),
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                    MinimumWidth = 92
                });
            }

            // Adds RowCount empty rows at once; every cell's Row and Column must fall inside
            // RowCount and ColumnCount for the indexing below.
            grid.Rows.Add(RowCount);
            foreach (CellInfo cell in cells)
            {
                string edited;
                grid.Rows[cell.Row].Cells[cell.Column].Value = editedCells.TryGetValue(CellKey(cell), out edited) ? edited : cell.Text;
            }

            // Row headers are numbered from 1, matching the column captions.
            for (int row = 0; row < RowCount; row++)
            {
                grid.Rows[row].HeaderCell.Value = (row + 1).ToString();
            }

            // Shows the table size as rows and columns joined by string-table separators; it is
            // refreshed on each rebuild.
            sizeLabel.Text = RowCount.ToString() + StringTable.LookupString989() + ColumnCount.ToString() + StringTable.LookupString990();
        }

        public string GetCellText(int row, int column)
        {
            // Convert.ToString turns a null cell value into an empty string, so empty cells read
            // back as "".
            return Convert.ToString(grid.Rows[row].Cells[column].Value);
        }
    }
}
