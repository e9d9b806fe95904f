/*
 * Asks whether to remove cell links, naming the cell count and, for a single snip, saying that the
 * snip goes too. After ShowDialog returns OK, IsOptionChecked tells whether the cells' contents
 * are to be cleared as well.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ZendaBex.Excel
{
    /// <summary>
    /// Confirms removing the cell links of a number of cells (or one snip with its links), with
    /// the option to clear the cells' contents as well.
    /// </summary>
    internal sealed class ChoiceDialog : BorderlessDialog
    {
        private readonly CheckBox clearCells = new CheckBox { Text = "Also clear the cell contents", AutoSize = true, Location = new Point(20, 70) };

        public ChoiceDialog(int cellCount, bool singleSnip)
        {
            Text = "Remove cell links";
            ClientSize = new Size(420, 160);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            var message = new Label
            {
                AutoSize = false,
                Location = new Point(20, 18),
                Size = new Size(380, 44),
                Text = singleSnip
                    ? "Remove the selected snip and its link from " + cellCount + " cell(s)?"
                    : "Remove the cell links of " + cellCount + " cell(s)?"
            };
            // Each button's DialogResult closes the modal form with that result; AcceptButton and
            // CancelButton below bind the buttons to Enter and Esc.
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(224, 112), Size = new Size(85, 30) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(315, 112), Size = new Size(85, 30) };
            Controls.AddRange(new Control[] { message, clearCells, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public bool IsOptionChecked() => clearCells.Checked;
    }
}
