/*
 * Builds modal message boxes from a BorderlessDialog while keeping the standard MessageBox-style
 * call shape and DialogResult values. CreateMessageBox returns an unshown dialog: an icon column,
 * a scrolling white message area, and a right-aligned button row derived from the
 * MessageBoxButtons value. Its height is sized from the measured message text. The ShowMessage
 * overloads own the dialog, showing it modally and disposing it before returning the clicked
 * result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using App.Strings;

namespace ZendaBex.Excel
{
    // Builds message boxes in the add-in's own dialog style,
    // while still returning ordinary DialogResult values to callers.
    internal static class MessageBoxHelper
    {
        /// <summary>
        /// Uses the currently active form as owner, which may be null; the other overload then
        /// shows the dialog without an owner.
        /// </summary>
        public static DialogResult ShowMessage(string message, string caption = "Zendabex", MessageBoxButtons buttons =
            MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
        {
            return ShowMessage(Form.ActiveForm, message, caption, buttons, icon);
        }

        public static DialogResult ShowMessage(IWin32Window owner, string message, string caption = "Zendabex", MessageBoxButtons buttons =
            MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
        {
            // The using block disposes the dialog once ShowDialog returns.
            using (BorderlessDialog dialog = CreateMessageBox(message, caption, buttons, icon))
            {
                return owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
            }
        }

        /// <summary>
        /// The caller owns the returned dialog and must dispose it.
        /// </summary>
        internal static BorderlessDialog CreateMessageBox(string message, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            // Hand (the same value as Error and Stop) and Exclamation (the same as Warning) get
            // one icon name; every other value, including None, gets the other. Both are rendered
            // at 32 pixels.
            Bitmap iconImage = IconFactory.RenderIconAt(icon == MessageBoxIcon.Hand || icon == MessageBoxIcon.Exclamation ? StringTable.LookupString224() : StringTable.LookupString214(), 32);
            BorderlessDialog dialog = new BorderlessDialog
            {
                Text = caption,
                ClientSize = new Size(460, 150),
                MinimumSize = new Size(360, 140),
                StartPosition = FormStartPosition.CenterParent,
                Padding = new Padding(22)
            };

            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // A fixed 44-pixel column holds the 32-pixel icon and its 12-pixel right margin, and
            // the message takes the remaining width.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            PictureBox iconBox = new PictureBox { Image = iconImage, Width = 32, Height = 32, Margin = new Padding(0, 0, 12, 0) };
            // The bitmap is disposed together with the picture box that shows it.
            iconBox.Disposed += delegate { iconImage.Dispose(); };
            layout.Controls.Add(iconBox, 0, 0);

            Panel messagePanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };
            Label messageLabel = new Label
            {
                Name = StringTable.LookupString283(),
                Text = message ?? StringTable.LookupString74(),
                AutoSize = true,
                MaximumSize = new Size(450, 0),
                BackColor = Color.White,
                ForeColor = IconFactory.TextDark,
                Location = Point.Empty
            };
            messagePanel.Controls.Add(messageLabel);
            // Leaves room for a vertical scrollbar plus 4 pixels, with a floor of 100, so wrapped
            // text does not run under the scrollbar when the panel scrolls.
            messagePanel.SizeChanged += delegate { messageLabel.MaximumSize = new Size(Math.Max(100, messagePanel.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4), 0); };
            layout.Controls.Add(messagePanel, 1, 0);

            FlowLayoutPanel buttonRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                Height = 52,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(0, 10, 0, 0)
            };
            // Values not listed here, including OK, fall through to a single OK button.
            DialogResult[] results = buttons == MessageBoxButtons.YesNo ? new[] { DialogResult.Yes, DialogResult.No } :
                buttons == MessageBoxButtons.YesNoCancel ? new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel } :
                buttons == MessageBoxButtons.OKCancel ? new[] { DialogResult.OK, DialogResult.Cancel } :
                buttons == MessageBoxButtons.RetryCancel ? new[] { DialogResult.Retry, DialogResult.Cancel } :
                buttons == MessageBoxButtons.AbortRetryIgnore ? new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore } :
                new[] { DialogResult.OK };
            // With right-to-left flow the first button added sits rightmost, so adding in reverse
            // puts the array in left-to-right order: Yes, No, Cancel. The first entry becomes the
            // accept button and the last the cancel button; with a lone OK, both are OK.
            for (int index = results.Length - 1; index >= 0; index--)
            {
                DialogResult result = results[index];
                // The caption is the enum name, for example "Retry".
                Button button = new Button { Text = result.ToString(), DialogResult = result, AutoSize = true, MinimumSize = new Size(88, 34) };
                buttonRow.Controls.Add(button);
                if (index == 0) dialog.AcceptButton = button;
                if (index == results.Length - 1) dialog.CancelButton = button;
            }

            // The button row, added last, docks to the bottom first, and the filling layout takes
            // what remains.
            dialog.Controls.Add(layout);
            dialog.Controls.Add(buttonRow);
            // Text is measured with word wrapping at 340 pixels, then 100 is added and the result
            // is clamped to 140–360. A 20-pixel height gives 140; 300 gives 360, and the message
            // panel scrolls.
            int textHeight = TextRenderer.MeasureText(message ?? StringTable.LookupString74(), dialog.Font, new Size(340, int.MaxValue), TextFormatFlags.WordBreak).Height;
            dialog.ClientSize = new Size(460, Math.Max(140, Math.Min(360, textHeight + 100)));
            return dialog;
        }
    }
}
