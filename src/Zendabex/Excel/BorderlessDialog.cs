using System;
using System.Drawing;
using System.Windows.Forms;
using App.Strings;

namespace ZendaBex.Excel
{
    /// <summary>
    /// The base form of the add-in's dialogs: a white surface in the dialog font, centred on its
    /// owner and kept on the screen. The large dialogs ask for the screen's working area through
    /// UseWorkingAreaLayout.
    /// </summary>
    internal class BorderlessDialog : Form
    {
        public BorderlessDialog()
        {
            BackColor = Color.White;
            Font = new Font(StringTable.DefaultFontName(), 9F);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
        }

        /// <summary>True for a dialog that may use up to the whole working area of its screen.</summary>
        protected virtual bool UseWorkingAreaLayout() { return false; }

        protected override void OnLoad(EventArgs e)
        {
            if (UseWorkingAreaLayout())
            {
                // The designed size is kept where it fits; a smaller screen shrinks the dialog to
                // nine tenths of its working area.
                Rectangle area = Screen.FromControl(this).WorkingArea;
                Size = new Size(Math.Min(Width, area.Width * 9 / 10), Math.Min(Height, area.Height * 9 / 10));
            }

            FitFormToScreen(this);
            base.OnLoad(e);
        }

        /// <summary>Shrinks the form to the working area of its screen and moves it fully onto it.</summary>
        public static void FitFormToScreen(Form form)
        {
            Rectangle area = Screen.FromControl(form).WorkingArea;
            int width = Math.Min(form.Width, area.Width);
            int height = Math.Min(form.Height, area.Height);
            if (width != form.Width || height != form.Height) form.Size = new Size(width, height);
            int left = Math.Max(area.Left, Math.Min(form.Left, area.Right - width));
            int top = Math.Max(area.Top, Math.Min(form.Top, area.Bottom - height));
            if (left != form.Left || top != form.Top) form.Location = new Point(left, top);
        }
    }
}
