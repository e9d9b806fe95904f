/*
 * Lets the user choose a test reference and a reserved reference number for one document within a
 * project, plus a project-default flag that callers read back. RefreshNumbers rebuilds the number
 * list from the project's reserved numbers for the current reference text. It runs when the dialog
 * opens, when the reference box loses focus and again on an OK close. Any failure while fetching
 * numbers empties the list and shows the exception message in the status label. An OK close is
 * cancelled unless the reference is non-blank and a positive number is selected.
 */
using System;
using System.Linq;
using Zendabex.Core.Models;
using System.Drawing;
using System.Windows.Forms;
using App.Strings;
using ZendaBex.Excel;

namespace App.Dialogs
{
    /// <summary>
    /// Assigns an automatic reference number and a test reference to a document.
    /// </summary>
    internal sealed class ReferenceDialog : BorderlessDialog
    {
        /// <summary>
        /// Both are kept for RefreshNumbers, which needs the project and the document's id and
        /// stored number to query reserved numbers.
        /// </summary>
        private readonly ProjectState project;
        private readonly DocumentRecord document;

        public string GetReferenceText()
        {
            return this.referenceTextBox.Text.Trim();
        }

        /// <summary>
        /// Falls back to 0 when nothing is selected, for example after a failed refresh set
        /// DataSource to null, and OnDialogClosing treats 0 as no choice.
        /// </summary>
        public int GetSelectedNumber()
        {
            var selected = this.numberComboBox.SelectedItem;
            return selected is int number ? number : 0;
        }

        public bool IsProjectDefaultChecked()
        {
            return this.projectDefaultCheckBox.Checked;
        }

        private readonly TextBox referenceTextBox = new TextBox { Dock = DockStyle.Fill, MaxLength = 80, AccessibleName = StringTable.LookupString915() };
        private readonly ComboBox numberComboBox = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, FormattingEnabled = true, AccessibleName = StringTable.LookupString916() };
        /// <summary>
        /// Starts checked; the dialog only exposes its state through IsProjectDefaultChecked and
        /// never reads it itself.
        /// </summary>
        private readonly CheckBox projectDefaultCheckBox = new CheckBox { Text = StringTable.LookupString917(), Checked = true, AutoSize = true };
        private readonly Label statusLabel = new Label { AutoSize = true, MaximumSize = new Size(490, 0), Padding = new Padding(12), BackColor = IconFactory.PressedTint, ForeColor = IconFactory.BrandGreen };

        /// <summary>
        /// Creates the dialog for the supplied project and document.
        /// </summary>
        public ReferenceDialog(ProjectState projectState, DocumentRecord documentRecord)
        {
            this.project = projectState;
            this.document = documentRecord;
            Text = StringTable.LookupString918();
            ClientSize = new Size(560, 285);
            this.MinimumSize = new Size(520, 280);
            this.Padding = new Padding(22);
            StartPosition = FormStartPosition.CenterParent;
            // Uses the document's own test reference, unless that is null, empty or whitespace, in
            // which case the project's reference is used.
            this.referenceTextBox.Text = string.IsNullOrWhiteSpace(documentRecord.TestReference) ? projectState.TestReference : documentRecord.TestReference;
            // Only the displayed text is formatted, so the list items stay ints and SelectedItem
            // can still be matched with "is int".
            this.numberComboBox.Format += delegate (object sender, ListControlConvertEventArgs args)
            {
                args.Value = ((int)args.ListItem).ToString(StringTable.LookupString109());
            };
            // Two columns split 70/30 and four auto-sized rows: labels, then text box and combo
            // box, then the checkbox, then the status label, with the last two spanning both
            // columns.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 2,
                RowCount = 4
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30f));
            for (int row = 0; row < 4; row++)
            {
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }

            layout.Controls.Add(new Label { Text = StringTable.LookupString915(), AutoSize = true, Margin = new Padding(0, 0, 12, 8) }, 0, 0);
            layout.Controls.Add(new Label { Text = StringTable.LookupString230(), AutoSize = true, Margin = new Padding(0, 0, 0, 8) }, 1, 0);
            this.referenceTextBox.Margin = new Padding(0, 0, 14, 18);
            this.numberComboBox.Margin = new Padding(0, 0, 0, 18);
            layout.Controls.Add(this.referenceTextBox, 0, 1);
            layout.Controls.Add(this.numberComboBox, 1, 1);
            this.projectDefaultCheckBox.Margin = new Padding(0, 0, 0, 18);
            layout.Controls.Add(this.projectDefaultCheckBox, 0, 2);
            layout.SetColumnSpan(this.projectDefaultCheckBox, 2);
            this.statusLabel.Text = StringTable.LookupString919();
            layout.Controls.Add(this.statusLabel, 0, 3);
            layout.SetColumnSpan(this.statusLabel, 2);
            FlowLayoutPanel buttonRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft
            };
            Button okButton = new Button { Text = StringTable.LookupString920(), AutoSize = true, DialogResult = DialogResult.OK };
            Button cancelButton = new Button { Text = StringTable.LookupString125(), AutoSize = true, DialogResult = DialogResult.Cancel };
            buttonRow.Controls.Add(okButton);
            buttonRow.Controls.Add(cancelButton);
            // Keeps the auto-sized status label wrapping within the layout's width, never narrower
            // than 100; a layout 516 wide gives a maximum of 510.
            layout.SizeChanged += delegate
            {
                this.statusLabel.MaximumSize = new Size(Math.Max(100, layout.ClientSize.Width - 6), 0);
            };
            Controls.Add(layout);
            Controls.Add(buttonRow);
            AcceptButton = okButton;
            CancelButton = cancelButton;
            // The reference text drives which numbers are reserved, so the list is rebuilt when
            // the user leaves the box rather than on every keystroke.
            this.referenceTextBox.Leave += this.OnReferenceLeave;
            FormClosing += this.OnDialogClosing;
            // Called last, once every control exists, so the combo box is filled before the dialog
            // is shown.
            this.RefreshNumbers();
        }

        private void RefreshNumbers()
        {
            try
            {
                // The first call has nothing selected, so it starts from the document's stored
                // number; later calls keep the user's current choice.
                int currentReference = this.numberComboBox.SelectedItem is int selectedNumber ? selectedNumber : this.document.ReferenceNumber;
                // Only the first 1000 reserved numbers are offered.
                var availableReferences = Licensing.XrefNumbering.GetReservedNumbersForDocument(this.project, this.GetReferenceText(), this.document.Id).Take(1000).ToList();
                // A current number beyond those first 1000 but still reserved is appended, so an
                // existing selection is not lost when the list is cut short.
                if (currentReference > 0 && !availableReferences.Contains(currentReference) && Licensing.XrefNumbering.GetReservedNumbersForDocument(this.project, this.GetReferenceText(), this.document.Id).Contains(currentReference))
                {
                    availableReferences.Add(currentReference);
                }

                // The list is sorted before binding, so an appended number moves into ascending
                // order.
                this.numberComboBox.DataSource = availableReferences.OrderBy(number => number).ToList();
                // The earlier number is reselected only if it is still in the new list.
                if (availableReferences.Contains(currentReference))
                {
                    this.numberComboBox.SelectedItem = currentReference;
                }

                // A successful refresh restores the green default status, replacing any earlier
                // error text.
                this.statusLabel.ForeColor = IconFactory.BrandGreen;
                this.statusLabel.Text = StringTable.LookupString919();
            }
            catch (Exception ex)
            {
                // Clearing the data source leaves no selection, so GetSelectedNumber returns 0 and
                // an OK close stays blocked.
                this.numberComboBox.DataSource = null;
                this.statusLabel.ForeColor = IconFactory.DangerRed;
                this.statusLabel.Text = ex.Message;
            }
        }

        private void OnReferenceLeave(object sender, EventArgs args)
        {
            this.RefreshNumbers();
        }

        private void OnDialogClosing(object sender, FormClosingEventArgs args)
        {
            if (this.DialogResult != DialogResult.OK)
            {
                return;
            }

            // The list is refreshed first because the reference text may have changed without a
            // Leave event, for example when Enter triggers the accept button from inside the text
            // box.
            this.RefreshNumbers();
            if (string.IsNullOrWhiteSpace(this.GetReferenceText()) || this.GetSelectedNumber() <= 0)
            {
                args.Cancel = true;
                this.statusLabel.ForeColor = IconFactory.DangerRed;
                this.statusLabel.Text = StringTable.LookupString921();
            }
        }
    }
}
