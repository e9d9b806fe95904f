/*
 * Lets the user pick two single-column ranges from the workbook's current selection, checks that
 * they can be paired, and raises an event with both sheet and range picks plus a header flag. Each
 * pick button calls CaptureSelection, which checks the selection, stores its sheet, relative
 * address and row count, and then calls UpdateReadiness. UpdateReadiness turns the execute button
 * on or off and writes the status text. OnExecute runs that check once more before building
 * SelectionEventArgs for handlers added through AddConfirmedHandler. The shared fields only change
 * through a pick that passes every check.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using App.Strings;
using ZendaBex.Excel;
using Excel = Microsoft.Office.Interop.Excel;

namespace ZendaBex.Excel {
    /// <summary>
    /// Carries the first and second picks as a sheet name and a relative A1 address each, plus
    /// whether the header box was checked.
    /// </summary>
    internal sealed class SelectionEventArgs : EventArgs {
        public SelectionEventArgs() { }
        public string FirstSheet { get; set; }
        public string FirstRange { get; set; }
        public string SecondSheet { get; set; }
        public string SecondRange { get; set; }
        public bool IncludeHeaders { get; set; }
    }
}

namespace App.Dialogs {
    internal sealed class RangePickerForm : BorderlessDialog {
        /// <summary>
        /// Selection is read from this application, and each pick must lie in this workbook.
        /// </summary>
        readonly Excel.Application _application;
        readonly Excel.Workbook _workbook;
        /// <summary>
        /// State of the first pick. It stays null until a valid pick is made, and UpdateReadiness
        /// uses that to keep the execute button off.
        /// </summary>
        private string _arbeitsblattName;
        private string _adresse;
        /// <summary>
        /// Row count of the first pick, compared with _vorlageZeilenanzahl so both ranges pair up
        /// row by row.
        /// </summary>
        private int _zeilenanzahl;
        private string _vorlageName;
        private string _vorlageAdresse;
        private int _vorlageZeilenanzahl;
        /// <summary>
        /// The event is private, so outside code can only subscribe and unsubscribe through the two
        /// methods below.
        /// </summary>
        private event EventHandler<SelectionEventArgs> ExecuteRequested;

        public void AddConfirmedHandler(EventHandler<SelectionEventArgs> eventHandler)
        {
            ExecuteRequested += eventHandler;
        }

        public void RemoveConfirmedHandler(EventHandler<SelectionEventArgs> eventHandler)
        {
            ExecuteRequested -= eventHandler;
        }

        /// <summary>
        /// Chains to the parameterless constructor so the controls exist before the Excel
        /// references are stored. Either argument being null throws.
        /// </summary>
        public RangePickerForm(Excel.Application application, Excel.Workbook workbook) : this()
        { _application = application ?? throw new ArgumentNullException(StringTable.ApplicationArgumentName()); _workbook = workbook ?? throw new ArgumentNullException(StringTable.LookupString951()); }

        private readonly TextBox geldTextBox = new TextBox();
        readonly TextBox vorlageTextBox = new TextBox();
        readonly CheckBox headerCheckBox = new CheckBox();
        readonly Label summaryLabel = new Label();
        readonly Button executeButton = new Button();

        /// <summary>
        /// Builds the whole layout. The form is TopMost so it stays above the Excel window while
        /// the user selects cells there.
        /// </summary>
        internal RangePickerForm() {
            Text = StringTable.DialogTitle();
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(640, 390);
            MinimumSize = new Size(480, 390);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            Font = new Font(StringTable.DefaultFontFamily(), 9.5F);
            BackColor = Color.White;

            // The five auto-sized rows hold, in order, the heading, intro, pick grid, status label
            // and button bar.
            TableLayoutPanel mainLayout = new TableLayoutPanel { Name = StringTable.LookupString952(), Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(20, 16, 20, 16), BackColor = Color.White };
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label heading = new Label { Text = StringTable.DialogTitle(), AutoSize = true, Font = new Font(StringTable.LabelFontFamily(), 16F), ForeColor = IconFactory.TextDark, Margin = new Padding(0, 0, 0, 2) };
            mainLayout.Controls.Add(heading);

            Label intro = new Label { Text = StringTable.LookupString953(), AutoSize = true, MaximumSize = new Size(590, 0), ForeColor = IconFactory.TextMuted, Margin = new Padding(0, 0, 0, 14) };
            mainLayout.Controls.Add(intro);

            // Grid of label, read-only box and pick button per row. Row 2 holds the header check
            // box under the boxes, spanning the box and button columns.
            TableLayoutPanel fields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3, RowCount = 3, Margin = new Padding(0) };
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            AddSelectionRow(fields, 0, StringTable.LookupString954(), geldTextBox, OnFirstPickClick);
            AddSelectionRow(fields, 1, StringTable.LookupString955(), vorlageTextBox, OnSecondPickClick);
            headerCheckBox.Text = StringTable.LookupString956();
            headerCheckBox.AutoSize = true;
            headerCheckBox.ForeColor = IconFactory.TextDark;
            headerCheckBox.Margin = new Padding(0, 10, 0, 0);
            headerCheckBox.CheckedChanged += OnHeaderCheckedChanged;
            fields.Controls.Add(headerCheckBox, 1, 2);
            fields.SetColumnSpan(headerCheckBox, 2);
            mainLayout.Controls.Add(fields);

            summaryLabel.AutoSize = true;
            summaryLabel.MaximumSize = new Size(590, 0);
            summaryLabel.MinimumSize = new Size(0, 48);
            summaryLabel.Padding = new Padding(12);
            summaryLabel.Margin = new Padding(0, 14, 0, 14);
            summaryLabel.BackColor = IconFactory.PressedTint;
            summaryLabel.ForeColor = IconFactory.BrandGreen;
            summaryLabel.Text = StringTable.LookupString957();
            mainLayout.Controls.Add(summaryLabel);
            // Keeps the wrapping labels as wide as the panel's inner width, with 200 as the floor.
            // For example, a 640-pixel panel minus 40 pixels of padding gives 600.
            mainLayout.SizeChanged += delegate { int width = Math.Max(200, mainLayout.ClientSize.Width - mainLayout.Padding.Horizontal); intro.MaximumSize = new Size(width, 0); summaryLabel.MaximumSize = new Size(width, 0); };

            // Right-to-left flow places the first added control, the execute button, at the far
            // right.
            FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = new Padding(0) };
            executeButton.Text = StringTable.LookupString958();
            executeButton.AccessibleName = StringTable.LookupString958();
            executeButton.AutoSize = true;
            executeButton.Padding = new Padding(12, 4, 12, 4);
            executeButton.FlatStyle = FlatStyle.Flat;
            executeButton.FlatAppearance.BorderSize = 0;
            executeButton.BackColor = IconFactory.BrandGreen;
            executeButton.ForeColor = Color.White;
            // Starts disabled because nothing is picked yet. Only UpdateReadiness turns it on.
            executeButton.Enabled = false;
            executeButton.Click += OnExecute;
            Button cancelButton = new Button { Text = StringTable.CancelText(), AutoSize = true, Padding = new Padding(12, 4, 12, 4), FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = IconFactory.TextDark };
            cancelButton.FlatAppearance.BorderColor = IconFactory.BorderColor;
            cancelButton.Click += OnCancelClick;
            actions.Controls.Add(executeButton);
            actions.Controls.Add(cancelButton);
            mainLayout.Controls.Add(actions);
            mainLayout.AutoScroll = true;
            Controls.Add(mainLayout);
            // Lets Escape trigger the cancel button, which closes the form.
            CancelButton = cancelButton;
        }

        void AddSelectionRow(TableLayoutPanel panel, int row, string labelText, TextBox box, EventHandler captureHandler) {
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label label = new Label { Text = labelText, AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = IconFactory.TextDark, Font = new Font(StringTable.LabelFontFamily(), 9.5F) };
            // Read-only, so the text can only come from a successful pick.
            box.ReadOnly = true;
            box.Dock = DockStyle.Fill;
            box.BackColor = Color.White;
            box.Margin = new Padding(0, 6, 8, 6);
            Button button = new Button { Text = StringTable.LookupString959(), AutoSize = true, Padding = new Padding(10, 6, 10, 6), Dock = DockStyle.Fill, Margin = new Padding(0, 5, 0, 5), FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = IconFactory.BrandGreen, Cursor = Cursors.Hand };
            button.FlatAppearance.BorderColor = IconFactory.BorderColor;
            button.Click += captureHandler;
            panel.Controls.Add(label, 0, row);
            panel.Controls.Add(box, 1, row);
            panel.Controls.Add(button, 2, row);
        }

        /// <summary>
        /// The argument chooses which slot to fill: true means the first pick, false the second. A
        /// failed pick leaves both slots as they were.
        /// </summary>
        void CaptureSelection(bool isGelddatei) {
            try {
                // The cast yields null when the selection is not cells, for example a shape, and
                // ValidateSimpleRange rejects null.
                Excel.Range selection = _application.Selection as Excel.Range;
                ValidateSimpleRange(selection);
                Excel.Worksheet sheet = selection.Worksheet;
                Excel.Workbook parent = sheet?.Parent as Excel.Workbook;
                // Rejects ranges from any workbook other than the one passed to the constructor.
                if (sheet == null || parent == null || !object.Equals(parent, _workbook))
                    throw new InvalidOperationException(StringTable.LookupString960());
                // Builds a relative A1 address with no dollar signs, such as B2:B11, which is the
                // form passed on in the event.
                string address = selection.Address[false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing];
                if (isGelddatei) {
                    _arbeitsblattName = sheet.Name;
                    _adresse = address;
                    _zeilenanzahl = selection.Rows.Count;
                    geldTextBox.Text = sheet.Name + StringTable.SheetAddressSeparator() + address;
                } else {
                    _vorlageName = sheet.Name;
                    _vorlageAdresse = address;
                    _vorlageZeilenanzahl = selection.Rows.Count;
                    vorlageTextBox.Text = sheet.Name + StringTable.SheetAddressSeparator() + address;
                }
                // Re-evaluates readiness with the new pick. Activate then brings the dialog back
                // to the front after the user has clicked into Excel.
                UpdateReadiness();
                Activate();
            } catch (Exception ex) {
                // Any failure, including COM errors, is shown as red status text and disables
                // execution until a later pick succeeds.
                summaryLabel.ForeColor = Color.FromArgb(176, 55, 55);
                summaryLabel.Text = ex.Message;
                executeButton.Enabled = false;
            }
        }

        /// <summary>
        /// Accepts only one contiguous area that is exactly one column wide and has from 1 to 5000
        /// rows. Each failed check throws with its own message.
        /// </summary>
        static void ValidateSimpleRange(Excel.Range selection) {
            if (selection == null || selection.Areas.Count != 1) throw new InvalidOperationException(StringTable.InvalidSelectionMessage());
            if (selection.Columns.Count != 1) throw new InvalidOperationException(StringTable.LookupString961());
            if (selection.Rows.Count > 5000) throw new InvalidOperationException(StringTable.LookupString962());
            if (selection.Rows.Count < 1) throw new InvalidOperationException(StringTable.LookupString963());
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failing one sets the status and returns.
        /// First both picks must exist, then their row counts must match, then the header rule must
        /// hold.
        /// </summary>
        void UpdateReadiness() {
            if (string.IsNullOrWhiteSpace(_adresse) || string.IsNullOrWhiteSpace(_vorlageAdresse)) {
                executeButton.Enabled = false;
                summaryLabel.ForeColor = IconFactory.BrandGreen;
                summaryLabel.Text = StringTable.LookupString957();
                return;
            }
            // For example, B2:B11 has 10 rows and C2:C10 has 9, so the pair is refused.
            if (_zeilenanzahl != _vorlageZeilenanzahl) {
                executeButton.Enabled = false;
                summaryLabel.ForeColor = Color.FromArgb(176, 55, 55);
                summaryLabel.Text = StringTable.LookupString821();
                return;
            }
            // With headers checked, a pick of one row is refused, so at least two rows are needed.
            if (headerCheckBox.Checked && _zeilenanzahl < 2) {
                executeButton.Enabled = false;
                summaryLabel.ForeColor = Color.FromArgb(176, 55, 55);
                summaryLabel.Text = StringTable.LookupString964();
                return;
            }
            executeButton.Enabled = true;
            summaryLabel.ForeColor = IconFactory.BrandGreen;
            // Summary of both picks joined by a separator, followed by text that depends on the
            // header box.
            summaryLabel.Text = geldTextBox.Text + StringTable.LookupString965() + vorlageTextBox.Text + (headerCheckBox.Checked ? StringTable.LookupString967() : StringTable.LookupString966());
        }

        /// <summary>
        /// Handles the execute click. Raising the event does not close the dialog.
        /// </summary>
        void OnExecute(object sender, EventArgs args) {
            // Re-checks readiness so the event never fires on a state that has since become
            // invalid.
            UpdateReadiness();
            if (!executeButton.Enabled) return;
            // Copies the delegate to a local so the null check and the call use the same
            // invocation list.
            var handler = ExecuteRequested;
            if (handler == null) return;
            var eventArgs = new SelectionEventArgs();
            eventArgs.FirstSheet = _arbeitsblattName;
            eventArgs.FirstRange = _adresse;
            eventArgs.SecondSheet = _vorlageName;
            eventArgs.SecondRange = _vorlageAdresse;
            eventArgs.IncludeHeaders = headerCheckBox.Checked;
            handler(this, eventArgs);
        }

        /// <summary>
        /// Fills the first slot from the current Excel selection.
        /// </summary>
        void OnFirstPickClick(object sender, EventArgs args) { CaptureSelection(true); }

        void OnSecondPickClick(object sender, EventArgs args) { CaptureSelection(false); }

        /// <summary>
        /// Toggling the header box can change the outcome of the row check, so readiness is
        /// re-evaluated.
        /// </summary>
        void OnHeaderCheckedChanged(object sender, EventArgs args) { UpdateReadiness(); }

        /// <summary>
        /// Closes without raising the event.
        /// </summary>
        void OnCancelClick(object sender, EventArgs args) { Close(); }
    }
}
