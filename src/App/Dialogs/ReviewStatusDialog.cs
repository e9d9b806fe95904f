/*
 * Shows a fixed-size modal dialog for picking a snip's review status and entering a comment, both
 * filled in from the given snip. The caller reads the choice back through Status and Comment once
 * the dialog closes, typically after the OK result.
 */
using System.Drawing;
using System.Windows.Forms;
using App.Strings;
using ZendaBex.Excel;
using Zendabex.Core.Models;

namespace App.Dialogs
{
    internal sealed class ReviewStatusDialog : BorderlessDialog
    {
        private readonly ComboBox statusBox;
        private readonly TextBox commentBox;

        public ReviewStatusDialog(SnipRecord snip)
        {
            Text = StringTable.LookupString978();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(430, 230);

            Label statusLabel = new Label { Text = StringTable.LookupString979(), Location = new Point(18, 18), AutoSize = true };
            // DropDownList stops free typing, so only the three statuses added below can be
            // picked.
            statusBox = new ComboBox { Location = new Point(18, 42), Width = 390, DropDownStyle = ComboBoxStyle.DropDownList };
            statusBox.Items.AddRange(new object[] { ReviewStatus.Prepared, ReviewStatus.Reviewed, ReviewStatus.Rejected });
            // Preselects the snip's current status; this is matched against the three items just
            // added.
            statusBox.SelectedItem = snip.Status;

            Label commentLabel = new Label { Text = StringTable.LookupString980(), Location = new Point(18, 78), AutoSize = true };
            commentBox = new TextBox { Location = new Point(18, 102), Width = 390, Height = 70, Multiline = true, Text = snip.Comment };

            Button okButton = new Button { Text = StringTable.OkText(), DialogResult = DialogResult.OK, Location = new Point(222, 186), Width = 90 };
            Button cancelButton = new Button { Text = StringTable.CancelText(), DialogResult = DialogResult.Cancel, Location = new Point(318, 186), Width = 90 };

            Controls.Add(statusLabel);
            Controls.Add(statusBox);
            Controls.Add(commentLabel);
            Controls.Add(commentBox);
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            // Enter closes with OK and Escape closes with Cancel, through the DialogResult set on
            // each button.
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        public ReviewStatus Status
        {
            // Casts whatever item is selected back to ReviewStatus; the combo box holds only
            // ReviewStatus values.
            get { return (ReviewStatus)statusBox.SelectedItem; }
        }

        public string Comment
        {
            // Trimmed, so a comment of only whitespace comes back as an empty string.
            get { return commentBox.Text.Trim(); }
        }
    }
}
