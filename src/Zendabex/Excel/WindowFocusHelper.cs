using System;
using System.Windows.Forms;

namespace ZendaBex.Excel
{
    /// <summary>
    /// Keeps the keyboard focus on the sheet while the pane updates, and lowers Excel's window
    /// from topmost while a snip is captured. The window is the form that holds the pane.
    /// </summary>
    internal static class WindowFocusHelper
    {
        /// <summary>The control that has the keyboard focus now, or zero.</summary>
        public static IntPtr CaptureFocus(IntPtr windowHandle)
        {
            Control focused = Form.ActiveForm;
            while (focused is ContainerControl container && container.ActiveControl != null)
                focused = container.ActiveControl;
            return focused != null && focused.Focused ? focused.Handle : IntPtr.Zero;
        }

        /// <summary>Gives the focus back when the panel took it during the update.</summary>
        public static void RestoreFocus(Control panel, IntPtr windowHandle, IntPtr previousFocus)
        {
            if (panel == null || previousFocus == IntPtr.Zero || panel.IsDisposed || !panel.ContainsFocus) return;
            Control.FromHandle(previousFocus)?.Focus();
        }

        /// <summary>Sets the window's topmost state and returns the state it had.</summary>
        public static bool SetTopMost(Control owner, IntPtr windowHandle, bool topMost)
        {
            Form window = Control.FromHandle(windowHandle) as Form ?? owner?.FindForm();
            if (window == null) return false;
            bool previous = window.TopMost;
            window.TopMost = topMost;
            return previous;
        }
    }
}
