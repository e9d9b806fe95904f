/*
 * Lets the user pick two cell selections in one Excel workbook, a value range and a link range,
 * and hands their sheet names, relative A1 addresses and a header flag to RangeSelected
 * subscribers. Each Select button calls Capture, which reads Excel's live selection, checks its
 * shape with ValidateRange and checks that it belongs to the given workbook. Capture then stores
 * that side's sheet, address and size in fields and calls RefreshState. RefreshState compares the
 * two stored shapes and enables Compare only when they agree. The Compare click runs RefreshState
 * again before raising the event.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using App.Strings;
using ZendaBex.Excel;
using Excel = Microsoft.Office.Interop.Excel;

namespace App.Dialogs
{
    // Dialog for choosing the value columns and the link columns, of matching size, in the workbook.
    internal sealed class RangeSelectionForm : BorderlessDialog
    {
        private readonly Excel.Application application;
        private readonly Excel.Workbook workbook;
        /// <summary>
        /// Sheet, address and size of the last accepted value selection, written together by
        /// Capture; a null address means RefreshState treats this side as not chosen yet.
        /// </summary>
        private string valueSheet;
        private string valueRange;
        private int valueRows;
        private int valueColumns;
        /// <summary>
        /// Same data for the link selection, filled by Capture(false).
        /// </summary>
        private string linkSheet;
        private string linkRange;
        private int linkRows;
        private int linkColumns;

        /// <summary>
        /// Raised only from a Compare click that passes RefreshState; the dialog does not close
        /// itself afterwards.
        /// </summary>
        public event EventHandler<ConfirmEventArgs> RangeSelected;

        public RangeSelectionForm(Excel.Application application, Excel.Workbook workbook)
            : this()
        {
            // Rejecting nulls here lets Capture use both objects without checks; the layout is
            // already built by the chained constructor.
            this.application = application ?? throw new ArgumentNullException(StringTable.LookupString145());
            this.workbook = workbook ?? throw new ArgumentNullException(StringTable.LookupString951());
        }

        /// <summary>
        /// Field initializers run before any constructor body, so these controls exist when the
        /// layout code and the capture handlers use them.
        /// </summary>
        private readonly TextBox valueRangeInput = new TextBox();
        private readonly TextBox linkRangeInput = new TextBox();
        private readonly CheckBox headerRowCheck = new CheckBox();
        private readonly Label guidance = new Label();
        private readonly Button compareButton = new Button();

        // Builds the dialog layout.
        internal RangeSelectionForm()
        {
            Text = StringTable.LookupString203();
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(680, 400);
            MinimumSize = new Size(500, 400);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            Font = new Font(StringTable.LookupString64(), 9.5f);
            BackColor = Color.White;
            var root = new TableLayoutPanel
            {
                Name = StringTable.LookupString968(),
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(20, 16, 20, 16),
                BackColor = Color.White,
                AutoScroll = true
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // One auto-sized row per child, added in order: title, description, input grid,
            // guidance text, buttons.
            for (int index = 0; index < 5; index++)
            {
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }

            root.Controls.Add(new Label { Text = StringTable.LookupString203(), AutoSize = true, Font = new Font(StringTable.LookupString273(), 16F), ForeColor = IconFactory.TextDark, Margin = new Padding(0, 0, 0, 2) });
            var description = new Label
            {
                Text = StringTable.LookupString969(),
                AutoSize = true,
                MaximumSize = new Size(630, 0),
                ForeColor = IconFactory.TextMuted,
                Margin = new Padding(0, 0, 0, 14)
            };
            root.Controls.Add(description);

            // Column 0 holds labels, column 1 the stretching read-only boxes, column 2 the Select
            // buttons; row 2 holds the header checkbox.
            var form = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3, RowCount = 3, Margin = new Padding(0) };
            form.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            AttachRangeRow(form, 0, StringTable.LookupString970(), valueRangeInput, (sender, eventArgs) => Capture(true));
            AttachRangeRow(form, 1, StringTable.LookupString971(), linkRangeInput, (sender, eventArgs) => Capture(false));
            headerRowCheck.Text = StringTable.LookupString956();
            headerRowCheck.AutoSize = true;
            headerRowCheck.ForeColor = IconFactory.TextDark;
            headerRowCheck.Margin = new Padding(0, 10, 0, 0);
            // Toggling the header option re-runs validation, because a header row needs at least
            // two selected rows.
            headerRowCheck.CheckedChanged += (sender, eventArgs) => RefreshState();
            form.Controls.Add(headerRowCheck, 1, 2);
            // Spanning columns 1 and 2 lines the checkbox up under the text boxes instead of the
            // labels.
            form.SetColumnSpan(headerRowCheck, 2);
            root.Controls.Add(form);

            guidance.AutoSize = true;
            guidance.MaximumSize = new Size(630, 0);
            guidance.MinimumSize = new Size(0, 48);
            guidance.Padding = new Padding(12);
            guidance.Margin = new Padding(0, 14, 0, 14);
            guidance.BackColor = Color.White;
            guidance.ForeColor = IconFactory.BrandGreen;
            guidance.Text = StringTable.LookupString972();
            root.Controls.Add(guidance);
            root.SizeChanged += (sender, eventArgs) =>
            {
                // Rewraps both labels to the panel's inner width, never narrower than 220; a
                // 680-wide client with 20+20 padding gives 640.
                int wrapWidth = Math.Max(220, root.ClientSize.Width - root.Padding.Horizontal);
                description.MaximumSize = new Size(wrapWidth, 0);
                this.guidance.MaximumSize = new Size(wrapWidth, 0);
            };

            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = new Padding(0) };
            compareButton.Text = StringTable.LookupString973();
            compareButton.AccessibleName = StringTable.LookupString973();
            compareButton.AutoSize = true;
            compareButton.Padding = new Padding(12, 4, 12, 4);
            compareButton.FlatStyle = FlatStyle.Flat;
            compareButton.FlatAppearance.BorderColor = IconFactory.BrandGreen;
            compareButton.BackColor = Color.White;
            compareButton.ForeColor = IconFactory.BrandGreen;
            // Stays disabled until RefreshState finds two compatible ranges.
            compareButton.Enabled = false;
            compareButton.Click += CompareButtonClick;
            var cancel = new Button { Text = StringTable.LookupString125(), AutoSize = true, Padding = new Padding(12, 4, 12, 4), FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = IconFactory.TextDark };
            cancel.FlatAppearance.BorderColor = IconFactory.BorderColor;
            cancel.Click += CancelClick;
            buttons.Controls.Add(compareButton);
            buttons.Controls.Add(cancel);
            root.Controls.Add(buttons);
            Controls.Add(root);
            // Escape clicks cancel, which closes the dialog.
            CancelButton = cancel;
        }

        // Adds a range-input row with a selection button.
        private void AttachRangeRow(TableLayoutPanel parent, int row, string labelText, TextBox input, EventHandler capture)
        {
            parent.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label label = new Label { Text = labelText, AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = IconFactory.TextDark, Font = new Font(StringTable.LookupString273(), 9.5F) };
            // Read-only, so the shown text only changes through Capture and always matches the
            // stored fields.
            input.ReadOnly = true;
            input.Dock = DockStyle.Fill;
            input.BackColor = Color.White;
            input.Margin = new Padding(0, 6, 8, 6);
            Button button = new Button { Text = StringTable.LookupString959(), AutoSize = true, Padding = new Padding(10, 6, 10, 6), Dock = DockStyle.Fill, Margin = new Padding(0, 5, 0, 5), FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = IconFactory.BrandGreen, Cursor = Cursors.Hand };
            button.FlatAppearance.BorderColor = IconFactory.BorderColor;
            button.Click += capture;
            parent.Controls.Add(label, 0, row);
            parent.Controls.Add(input, 1, row);
            parent.Controls.Add(button, 2, row);
        }

        // Captures the current single- or multi-area selection from Excel.
        private void Capture(bool isValueRange)
        {
            try
            {
                // The as cast yields null when the selection is not a range, and ValidateRange
                // reports that with its own message.
                var range = application.Selection as Excel.Range;
                Tuple<int, int> dimensions = ValidateRange(range);
                Excel.Worksheet sheet = range.Worksheet;
                Excel.Workbook owningWorkbook = sheet?.Parent as Excel.Workbook;
                // The selection's sheet must belong to the workbook given to the constructor;
                // anything else raises the error shown in the catch block.
                if (sheet == null || owningWorkbook == null || !object.Equals(owningWorkbook, workbook)) throw new InvalidOperationException(StringTable.LookupString960());
                // A relative A1 address without sheet name; the sheet name is stored separately in
                // valueSheet or linkSheet.
                string captured = range.Address[false, false, Excel.XlReferenceStyle.xlA1];
                if (isValueRange)
                {
                    valueSheet = sheet.Name; valueRange = captured; valueRows = dimensions.Item1; valueColumns = dimensions.Item2;
                    // The box shows sheet name, a separator string and the address; RefreshState
                    // reuses this text in its summary.
                    valueRangeInput.Text = sheet.Name + StringTable.LookupString115() + captured;
                }
                else
                {
                    linkSheet = sheet.Name; linkRange = captured; linkRows = dimensions.Item1; linkColumns = dimensions.Item2;
                    linkRangeInput.Text = sheet.Name + StringTable.LookupString115() + captured;
                }
                RefreshState();
                // Focus moves back to this dialog after the user has been working in the Excel
                // window.
                Activate();
            }
            catch (Exception ex)
            {
                // Any failure, Excel errors included, shows its message in red and disables
                // Compare. That side's stored fields keep their earlier values until a later
                // capture succeeds.
                guidance.ForeColor = Color.FromArgb(176, 55, 55);
                guidance.Text = ex.Message;
                compareButton.Enabled = false;
            }
        }

        /// <summary>
        /// Returns (rows, total columns) across all areas of a possibly multi-area selection. Every
        /// area must have the first area's row count and start row. A1:A10 with C1:D10 gives (10,
        /// 3); A1:A10 with C2:C11 fails because the start rows differ. The column total must be 2
        /// to 10, and the row count 1 to 5000.
        /// </summary>
        private static Tuple<int, int> ValidateRange(Excel.Range range)
        {
            if (range == null) throw new InvalidOperationException(StringTable.LookupString974());
            // Rows stays -1 when there are no areas, so the rows < 1 check catches that case.
            int rows = -1, startRow = -1, columns = 0;
            foreach (Excel.Range area in range.Areas)
            {
                // The first area sets the reference height and start row that every later area
                // must match.
                if (rows < 0) { rows = area.Rows.Count; startRow = area.Row; }
                if (area.Rows.Count != rows || area.Row != startRow) throw new InvalidOperationException(StringTable.LookupString975());
                columns += area.Columns.Count;
            }
            // Columns are checked before rows, so a selection breaking both limits reports the
            // column message.
            if (columns < 2 || columns > 10) throw new InvalidOperationException(StringTable.LookupString976());
            if (rows > 5000) throw new InvalidOperationException(StringTable.LookupString962());
            if (rows < 1) throw new InvalidOperationException(StringTable.LookupString963());
            return Tuple.Create(rows, columns);
        }

        // Reports whether the dialog can proceed and explains why when it cannot.
        private void RefreshState()
        {
            // Checks run in a fixed order and the first failure sets the message: both sides
            // chosen, equal column counts within 2 to 10, equal row counts, then at least two rows
            // when headers are on. For example, value 10x3 and link 10x3 pass; a 9x3 link fails
            // the row check.
            if (string.IsNullOrWhiteSpace(valueRange) || string.IsNullOrWhiteSpace(linkRange))
            {
                compareButton.Enabled = false; guidance.ForeColor = IconFactory.BrandGreen;
                guidance.Text = StringTable.LookupString972();
                return;
            }
            // Only the value side is range-checked here, because equal column counts carry the
            // same limit to the link side.
            if (valueColumns < 2 || valueColumns > 10 || linkColumns != valueColumns)
            {
                compareButton.Enabled = false; guidance.ForeColor = Color.FromArgb(176, 55, 55);
                guidance.Text = StringTable.LookupString977();
                return;
            }
            if (valueRows != linkRows)
            {
                compareButton.Enabled = false; guidance.ForeColor = Color.FromArgb(176, 55, 55);
                guidance.Text = StringTable.LookupString821();
                return;
            }
            if (headerRowCheck.Checked && valueRows < 2)
            {
                compareButton.Enabled = false; guidance.ForeColor = Color.FromArgb(176, 55, 55);
                guidance.Text = StringTable.LookupString823();
                return;
            }
            compareButton.Enabled = true; guidance.ForeColor = IconFactory.BrandGreen;
            // When enabled, the guidance shows both ranges and whether the first row is treated as
            // a header.
            guidance.Text = valueRangeInput.Text + StringTable.LookupString965() + linkRangeInput.Text + (headerRowCheck.Checked ? StringTable.LookupString967() : StringTable.LookupString966());
        }

        // Raises the selected ranges to subscribers.
        private void CompareButtonClick(object sender, EventArgs eventArgs)
        {
            // Validates again at click time, so the event sees the current state of the header
            // checkbox and both ranges.
            RefreshState();
            if (!compareButton.Enabled) return;
            // The handler is copied to a local, so the null check and the call use the same
            // delegate.
            EventHandler<ConfirmEventArgs> handler = RangeSelected;
            if (handler == null) return;
            // Row and column counts are not passed on; subscribers get only sheets, relative
            // addresses and the header flag.
            handler(this, new ConfirmEventArgs
            {
                SourceSheet = valueSheet,
                SourceRange = valueRange,
                TargetSheet = linkSheet,
                TargetRange = linkRange,
                IncludeHeaders = headerRowCheck.Checked
            });
        }

        private void CancelClick(object sender, EventArgs eventArgs) { Close(); }
    }
}
