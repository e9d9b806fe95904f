// Stand-in for Excel's part in running the add-in (Excel and the VSTO runtime cannot run here).
// Opens the workbook named on the command line in the Excel stand-in (stubs/ExcelHost), or a new
// one, after loading the add-in through the VSTO stand-in's life cycle (stubs/Vsto.cs) as Office
// does; shows the first sheet in a grid whose selection is Excel's selection, the ribbon XML the
// add-in returns as buttons and toggles calling its callbacks, and the add-in's task panes docked
// beside the grid. Save and Close raise Excel's workbook events; closing shuts the add-in down.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using ExcelStandIn;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Zendabex.AddIn;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelHostApp
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            System.Windows.Forms.Application.Run(new HostForm(args.Length > 0 ? Path.GetFullPath(args[0]) : null));
        }
    }

    internal sealed class HostForm : Form, Microsoft.Office.Tools.Excel.ApplicationFactory, RibbonFactory, IServiceProvider, IRibbonUI
    {
        private const int RowCount = 40, ColumnCount = 12;
        private readonly ExcelApplication excel = new ExcelApplication();
        private readonly string path;
        private readonly FlowLayoutPanel ribbonBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        private readonly DataGridView grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersWidth = 50 };
        private readonly Panel paneDock = new Panel { Dock = DockStyle.Right, Visible = false };
        private readonly Label paneTitle = new Label { Dock = DockStyle.Top, Height = 24, TextAlign = ContentAlignment.MiddleLeft };
        private readonly List<(ButtonBase button, XElement element, RibbonControl control)> ribbonControls = new List<(ButtonBase, XElement, RibbonControl)>();
        private ThisAddIn addIn;
        private object ribbon;
        private CustomTaskPaneCollection panes;
        private ExcelWorkbook book;

        public HostForm(string path)
        {
            this.path = path;
            Text = "Excel stand-in";
            Size = new Size(1400, 860);
            var menu = new MenuStrip();
            menu.Items.Add("Save", null, (s, e) => Save());
            menu.Items.Add("Close", null, (s, e) => Close());
            grid.ColumnCount = ColumnCount;
            grid.RowCount = RowCount;
            for (int c = 0; c < ColumnCount; c++) grid.Columns[c].HeaderText = ((char)('A' + c)).ToString();
            for (int r = 0; r < RowCount; r++) grid.Rows[r].HeaderCell.Value = (r + 1).ToString();
            grid.SelectionChanged += (s, e) => SelectInExcel();
            Controls.Add(grid);
            Controls.Add(paneDock);
            Controls.Add(ribbonBar);
            Controls.Add(menu);
        }

        private Excel.Worksheet Sheet => book.Worksheets.Cast<Excel.Worksheet>().First();

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Office loads the add-in at its start and asks for its ribbon before Startup; the
            // workbook opens afterwards.
            addIn = new ThisAddIn(this, this);
            IEntryPoint entry = addIn;
            entry.Initialize();
            var extensibility = (IRibbonExtensibility)addIn.RequestService(typeof(IRibbonExtensibility).GUID);
            ribbon = extensibility;
            if (extensibility != null) BuildRibbon(XElement.Parse(extensibility.GetCustomUI("Microsoft.Excel.Workbook")));
            entry.InitializeDataBindings();
            entry.FinishInitialization();
            excel.SheetChange += (sheet, target) => ShowSheet();
            // Excel always shows what the cells hold, also what the add-in writes with events off.
            var repaint = new Timer { Interval = 500, Enabled = true };
            repaint.Tick += (s, a) => ShowSheet();
            // A path to a file that does not exist opens a new workbook here, where Excel reports
            // the missing file.
            book = path != null && File.Exists(path) ? excel.Open(path) : excel.Add();
            ShowSheet();
        }

        /// <summary>The workbook's window becomes active with the host's.</summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            book?.Activate();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (book != null && !book.Close()) { e.Cancel = true; return; }
            book = null;
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            ((IEntryPoint)addIn).OnShutdown();
            base.OnFormClosed(e);
        }

        private void Save()
        {
            try
            {
                if (book.Path.Length > 0) book.Save();
                else
                {
                    using var dialog = new SaveFileDialog { Filter = "Workbook (*.xlsx)|*.xlsx" };
                    string target = path ?? (dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null);
                    if (target != null) book.SaveAs(target);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                MessageBox.Show(this, ex.Message, Text);
            }
            ShowSheet();
        }

        private void ShowSheet()
        {
            if (book == null) return;
            Text = book.Name + " - Excel stand-in";
            for (int r = 0; r < RowCount; r++)
                for (int c = 0; c < ColumnCount; c++)
                {
                    Excel.Range cell = Sheet.Range[Address(r, c)];
                    string text = (string)cell.Text;
                    Color color = ColorTranslator.FromOle((int)cell.Interior.Color);
                    if (!Equals(grid[c, r].Value, text)) grid[c, r].Value = text;
                    if (grid[c, r].Style.BackColor != color) grid[c, r].Style.BackColor = color;
                }
        }

        private void SelectInExcel()
        {
            var cells = grid.SelectedCells.Cast<DataGridViewCell>().ToList();
            if (book == null || cells.Count == 0) return;
            Sheet.Range[Address(cells.Min(c => c.RowIndex), cells.Min(c => c.ColumnIndex)) + ":" +
                Address(cells.Max(c => c.RowIndex), cells.Max(c => c.ColumnIndex))].Select();
        }

        private static string Address(int row, int column) => (char)('A' + column) + (row + 1).ToString();

        private void BuildRibbon(XElement ui)
        {
            XNamespace ns = ui.Name.Namespace;
            Call((string)ui.Attribute("onLoad"), this);
            foreach (var group in ui.Descendants(ns + "group"))
            {
                ribbonBar.Controls.Add(new Label { Text = (string)group.Attribute("label"), AutoSize = true, Margin = new Padding(3, 8, 3, 0), Font = new Font(Font, FontStyle.Bold) });
                // Only a group's direct children become controls, and every kind but toggleButton
                // becomes a plain button; Office draws each kind of control it knows.
                foreach (var element in group.Elements())
                {
                    var control = new RibbonControl((string)element.Attribute("id"), (string)element.Attribute("tag"));
                    ButtonBase button = element.Name.LocalName == "toggleButton" ? new CheckBox { Appearance = Appearance.Button } : new Button();
                    button.AutoSize = true;
                    button.Margin = new Padding(1);
                    button.Click += (s, e) =>
                    {
                        if (button is CheckBox toggle) Call((string)element.Attribute("onAction"), control, toggle.Checked);
                        else Call((string)element.Attribute("onAction"), control);
                    };
                    ribbonBar.Controls.Add(button);
                    ribbonControls.Add((button, element, control));
                }
                ribbonBar.SetFlowBreak(ribbonBar.Controls[ribbonBar.Controls.Count - 1], true);
            }
            ((IRibbonUI)this).Invalidate();
        }

        /// <summary>Office asks every control for its state again.</summary>
        void IRibbonUI.Invalidate()
        {
            if (InvokeRequired) { BeginInvoke(new Action(((IRibbonUI)this).Invalidate)); return; }
            foreach (var (button, element, control) in ribbonControls)
            {
                button.Text = (string)Call((string)element.Attribute("getLabel"), control) ?? (string)element.Attribute("label");
                button.Enabled = (bool?)Call((string)element.Attribute("getEnabled"), control) ?? true;
                if (button is CheckBox toggle) toggle.Checked = (bool?)Call((string)element.Attribute("getPressed"), control) ?? false;
            }
        }

        /// <summary>A callback named in the ribbon XML; like Office, a failing one is only reported.</summary>
        private object Call(string callback, params object[] args)
        {
            if (callback == null) return null;
            try
            {
                return ribbon.GetType().GetMethod(callback).Invoke(ribbon, args);
            }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine(callback + ": " + ex.InnerException);
                return null;
            }
        }

        private void DockPanes()
        {
            // All visible panes share one dock, so the last one sets the title and width, where
            // Office shows each pane on its own.
            var shown = panes.Where(p => p.Visible && Equals(p.Window, excel.ActiveWindow)).ToList();
            paneDock.Controls.Clear();
            foreach (var pane in shown)
            {
                pane.Control.Dock = DockStyle.Fill;
                paneDock.Controls.Add(pane.Control);
                paneTitle.Text = pane.Title;
                paneDock.Width = pane.Width;
            }
            paneDock.Controls.Add(paneTitle);
            paneDock.Visible = shown.Count > 0;
        }

        public CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, object hostItemProvider, string primaryCookie, string identifier, object containerComponent) =>
            panes = new CustomTaskPaneCollection(pane => DockPanes());

        public SmartTagCollection CreateSmartTagCollection(IServiceProvider serviceProvider, object hostItemProvider, string primaryCookie, string identifier, object containerComponent) =>
            new SmartTagCollection();

        public RibbonFactory GetRibbonFactory() => this;

        /// <summary>
        /// Only the Excel application is offered; every other service type gives null.
        /// </summary>
        public object GetService(Type serviceType) => serviceType == typeof(Excel.Application) ? excel : null;

        private sealed class RibbonControl : IRibbonControl
        {
            public RibbonControl(string id, string tag) { Id = id; Tag = tag; }
            public string Id { get; }
            public string Tag { get; }
        }
    }
}
