using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Strings;

namespace ZendaBex.Excel
{
    /// <summary>
    /// Hosts the WPF settings panel inside a compact, borderless window.
    /// This wrapper supplies native movement and edge resizing.
    /// </summary>
    internal sealed class HostWindow : Form
    {
        private const int WmNcLButtonDown = 0xA1;
        private const int HtCaption = 2;

        /// <summary>
        /// Creates a floating window around the settings panel.
        /// </summary>
        public HostWindow(Action refreshRibbon, Action refreshView, Action reloadSnips, string initialSection = "Appearance")
        {
            // Declares the layout at 96 DPI so sizes scale with the monitor's DPI.
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = StringTable.LookupString284();
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(1000, 680);
            MinimumSize = new System.Drawing.Size(360, 280);
            BackColor = IconFactory.BorderColor;
            Padding = new Padding(1);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            KeyPreview = true;

            SettingsPanel view = new SettingsPanel(refreshRibbon, refreshView, reloadSnips, initialSection);
            // The panel reports completion as a bool for OK or Cancel, and asks for a drag
            // through AddDragRequested.
            view.AddCompleted(CloseWithResult);
            view.AddDragRequested(BeginDrag);
            System.Windows.Forms.Integration.ElementHost host = new System.Windows.Forms.Integration.ElementHost
            {
                Dock = DockStyle.Fill,
                Child = view,
                BackColor = System.Drawing.Color.White
            };
            Controls.Add(host);
            KeyDown += HandleKeyDown;
        }

        /// <summary>
        /// Re-applies DPI-specific dimensions as soon as the native window is available.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            // Fitted before the base load so the window is sized before it first appears.
            BorderlessDialog.FitFormToScreen(this);
            base.OnLoad(e);
        }

        /// <summary>
        /// Re-applies DPI-specific dimensions when the window is restored and visible.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            BorderlessDialog.FitFormToScreen(this);
        }

        /// <summary>
        /// Re-applies DPI-specific dimensions when Windows moves the window to another monitor.
        /// </summary>
        protected override void OnDpiChanged(DpiChangedEventArgs e)
        {
            base.OnDpiChanged(e);
            BorderlessDialog.FitFormToScreen(this);
        }

        /// <summary>
        /// Intercepts the standard WM_NCHITTEST message to support boundary resizing.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // 0x7E is WM_DISPLAYCHANGE; the window is fitted again when screen resolution or
            // layout changes.
            if (m.Msg == 0x7E) BorderlessDialog.FitFormToScreen(this);
            // Only client-area hits (HTCLIENT = 1) are turned into resize edges; other results
            // from the base handler stay as they are.
            if (m.Msg != 0x84 || (int)m.Result != 1) return;

            long lParam = m.LParam.ToInt64();
            // Screen coordinates are signed 16-bit halves, so the casts keep negative positions on
            // monitors left of or above the primary one.
            Point cursor = this.PointToClient(new Point((short)(lParam & 0xFFFF), (short)((lParam >> 16) & 0xFFFF)));
            // Grip width grows with DPI but never drops below 6 pixels; at 192 DPI it is 12.
            int border = Math.Max(6, DeviceDpi / 16);
            bool left = cursor.X < border;
            bool right = cursor.X >= Width - border;
            bool top = cursor.Y < border;
            bool bottom = cursor.Y >= Height - border;

            // The corners are checked before the edges: 13/14/12 are top-left, top-right and top,
            // 16/17/15 the bottom ones, and 10/11 left and right.
            if (top) m.Result = new IntPtr(left ? 13 : right ? 14 : 12);
            else if (bottom) m.Result = new IntPtr(left ? 16 : right ? 17 : 15);
            else if (left || right) m.Result = new IntPtr(left ? 10 : 11);
        }

        /// <summary>
        /// Starts moving the window as if its caption were being dragged.
        /// </summary>
        private void BeginDrag()
        {
            // A maximized window is not moved, matching how a normal caption behaves.
            if (WindowState == FormWindowState.Maximized) return;
            // The mouse capture is released so Windows can take over the drag.
            ReleaseCapture();
            // Sends a non-client left-button-down on the caption so Windows runs its own move
            // loop.
            SendMessage(Handle, WmNcLButtonDown, new IntPtr(HtCaption), IntPtr.Zero);
        }

        /// <summary>
        /// Closes the window after the settings panel reports OK or Cancel.
        /// </summary>
        private void CloseWithResult(bool accepted)
        {
            DialogResult = accepted ? DialogResult.OK : DialogResult.Cancel;
            Close();
        }

        private void HandleKeyDown(object sender, KeyEventArgs args)
        {
            // KeyPreview lets Escape reach the form even when the hosted panel has focus.
            if (args.KeyCode != Keys.Escape) return;
            DialogResult = DialogResult.Cancel;
            Close();
        }

        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    }
}
