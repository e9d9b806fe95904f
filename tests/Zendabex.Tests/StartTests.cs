/*
 * Loads the add-in through the same entry-point sequence Office runs, with the nested Office class
 * as host: it is the application factory, ribbon factory, service provider and ribbon UI, and it
 * serves an ExcelApplication as the Interop Application. IClassFixture creates one Office for the
 * whole class and disposes it after the last test, and disposal must leave every Excel event
 * unwired. The tests drive ribbon callbacks and workbook operations and check how TaskPaneManager
 * docks, hides and drops panes and when it refuses saving and closing. Since the load is shared,
 * each test closes the workbooks it opens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;
using System.Xml.Linq;
using ExcelStandIn;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Xunit;
using Zendabex.AddIn;
using Zendabex.AddIn.Ribbon;
using ZendaBex.Excel;
using Interop = Microsoft.Office.Interop.Excel;

namespace Zendabex.Tests
{
    /// <summary>
    /// The add-in loaded as Office loads it. The host holds one add-in per process, so the tests
    /// share one load.
    /// </summary>
    public sealed class StartTests : IClassFixture<StartTests.Office>
    {
        private readonly Office office;

        /// <summary>
        /// xUnit passes in the shared fixture, so every test sees the same add-in, ribbon and pane
        /// collection.
        /// </summary>
        public StartTests(Office office) { this.office = office; }

        [Fact]
        public void LifeCycle_StartsTheController_WiresExcelEvents_AndLoadsTheRibbonXml()
        {
            Assert.Same(office.AddIn, ApplicationHost.GetAddIn());
            Assert.NotNull(office.AddIn.Controller);
            // A non-null backing field means the controller attached a handler to that event.
            Assert.All(Office.Events, name => Assert.NotNull(office.Handlers(name)));

            // Every callback the XML names is a public method of the ribbon, and every command
            // button names a pane command.
            XElement ui = XElement.Parse(office.Ribbon.GetCustomUI("Microsoft.Excel.Workbook"));
            // Attributes whose names start with "on" or "get" are treated as callbacks, and each
            // must name a public method, because GetMethod with no flags finds only public ones.
            var callbacks = ui.DescendantsAndSelf().Attributes().Where(a => a.Name.LocalName.StartsWith("on") || a.Name.LocalName.StartsWith("get")).ToList();
            Assert.Contains(callbacks, a => a.Value == "OnAccount");
            Assert.All(callbacks, a => Assert.NotNull(typeof(ZendabexRibbon).GetMethod(a.Value)));
            var commands = ui.Descendants().Where(e => (string)e.Attribute("onAction") == "OnCommand").ToList();
            // Every button whose onAction is OnCommand is counted, and exactly 26 are expected.
            Assert.Equal(26, commands.Count);
            // The returned bool is discarded, so each id only has to be accepted without throwing.
            Assert.All(commands, e => office.Ribbon.GetCommandEnabled(new Control((string)e.Attribute("id"), null)));
            Assert.Same(office.Ribbon, ZendabexRibbon.Current);
            // Set through IRibbonUI.Invalidate, so the ribbon must have asked for a refresh during
            // load.
            Assert.True(office.Invalidated);
            Assert.False(office.PressedBeforeStartup);
        }

        [Fact]
        public void RibbonToggle_ReachesTheTaskPaneManager_WhichDocksOnePanePerWindow_AndDropsItWithItsWorkbook()
        {
            ExcelWorkbook book = office.Excel.Add();
            // The first toggle creates a pane for the active window and shows it, hosting an
            // ExportPanel.
            office.Ribbon.OnTogglePane(new Control("TogglePane", null));
            CustomTaskPane pane = Assert.Single(office.Panes);
            Assert.True(pane.Visible);
            Assert.IsType<ExportPanel>(pane.Control);
            Assert.Same(office.Excel.ActiveWindow, pane.Window);
            Assert.False(office.Ribbon.GetSnipTypePressed(new Control("SnipTypeText", "Text")));

            // A second toggle hides the same pane instead of creating another one.
            office.Ribbon.OnTogglePane(new Control("TogglePane", null));
            Assert.False(Assert.Single(office.Panes).Visible);

            Assert.True(book.Close());
            // Once the workbook is closed, refreshing visibility drops its pane and disposes the
            // pane's control.
            office.AddIn.Controller.SetAllPanelsVisible(false);
            Assert.Empty(office.Panes);
            Assert.True(pane.Control.IsDisposed);
        }

        [Fact]
        public void SaveAndClose_AreRefusedWithAMessage_WhileThePanesOperationRuns()
        {
            string path = Path.Combine(Path.GetTempPath(), "zdx-start-" + Guid.NewGuid().ToString("N") + ".xlsx");
            ExcelWorkbook book = office.Excel.Add();
            book.SaveAs(path);
            office.Ribbon.OnTogglePane(new Control("TogglePane", null));
            // The per-workbook trackers live in a private field, so they are reached by reflection
            // to lock one directly.
            var sessions = (Dictionary<Interop.Workbook, WorkbookTracker>)typeof(TaskPaneManager).GetField("offlineSessions", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(office.AddIn.Controller);
            var messages = new List<string>();
            // Each refusal shows a message box, answered here as the user would.
            var answer = new Timer { Interval = 50 };
            answer.Tick += (_, _) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
                {
                    // Gathers the label text from the box's top-level controls and from their
                    // direct children, then answers OK to close the box.
                    messages.Add(string.Join(" ", box.Controls.Cast<System.Windows.Forms.Control>().SelectMany(c => c.Controls.Cast<System.Windows.Forms.Control>().Concat(new[] { c })).OfType<Label>().Select(l => l.Text)));
                    box.DialogResult = DialogResult.OK;
                }
            };
            answer.Start();
            try
            {
                sessions[book].SetLocked(true);
                // While locked, both Save and Close are refused, and each refusal shows one box,
                // hence two messages.
                Assert.False(book.Save());
                Assert.False(book.Close());
                Assert.Equal(2, messages.Count);

                sessions[book].SetLocked(false);
                // After unlocking, Close succeeds and releases the workbook before the next test.
                Assert.True(book.Close());
            }
            finally
            {
                answer.Dispose();
                File.Delete(path);
            }
        }

        /// <summary>
        /// Passed to ribbon callbacks in place of Office's control; the tag carries the snip type
        /// name, for example "Text".
        /// </summary>
        private sealed class Control : IRibbonControl
        {
            public Control(string id, string tag) { Id = id; Tag = tag; }
            public string Id { get; }
            public string Tag { get; }
        }

        /// <summary>Office's part: the factory and services it hands in, and the life cycle it runs.</summary>
        public sealed class Office : Microsoft.Office.Tools.Excel.ApplicationFactory, RibbonFactory, IServiceProvider, IRibbonUI, IDisposable
        {
            public readonly ExcelApplication Excel = new ExcelApplication();
            public readonly ThisAddIn AddIn;
            public readonly ZendabexRibbon Ribbon;
            public readonly bool PressedBeforeStartup;
            /// <summary>
            /// Filled when the add-in asks the factory for its pane collection, so tests can
            /// inspect the panes it creates.
            /// </summary>
            public CustomTaskPaneCollection Panes;
            public bool Invalidated;

            public Office()
            {
                AddIn = new ThisAddIn(this, this);
                IEntryPoint entry = AddIn;
                // Initialize runs first, as Office runs it, before the ribbon is requested.
                entry.Initialize();
                // The ribbon is obtained by the IRibbonExtensibility GUID, the way Office asks for
                // it.
                Ribbon = (ZendabexRibbon)AddIn.RequestService(typeof(IRibbonExtensibility).GUID);
                Ribbon.OnLoad(this);
                // Office asks for the ribbon's state before Startup, with no controller yet.
                PressedBeforeStartup = Ribbon.GetSnipTypePressed(new Control("SnipTypeText", "Text"));
                // This toggle is sent before Startup with no controller yet; here it only has to
                // complete without throwing.
                Ribbon.OnTogglePane(new Control("TogglePane", null));
                entry.InitializeDataBindings();
                entry.FinishInitialization();
            }

            public static readonly string[] Events = { "SheetChange", "SheetSelectionChange", "SheetBeforeDoubleClick", "WindowActivate", "WorkbookAfterSave", "WorkbookBeforeSave", "WorkbookBeforeClose" };

            /// <summary>
            /// Reads ExcelApplication's private backing field for the named event, which is null
            /// while no handler is attached.
            /// </summary>
            public object Handlers(string name) => typeof(ExcelApplication).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Excel);

            /// <summary>Shutdown unwires every Excel event.</summary>
            public void Dispose()
            {
                ((IEntryPoint)AddIn).OnShutdown();
                // Runs after OnShutdown, so each event must be back to null.
                Assert.All(Events, name => Assert.Null(Handlers(name)));
            }

            /// <summary>
            /// The collection is kept in Panes; its callback does nothing.
            /// </summary>
            public CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, object hostItemProvider, string primaryCookie, string identifier, object containerComponent) =>
                Panes = new CustomTaskPaneCollection(pane => { });

            public SmartTagCollection CreateSmartTagCollection(IServiceProvider serviceProvider, object hostItemProvider, string primaryCookie, string identifier, object containerComponent) =>
                new SmartTagCollection();

            public RibbonFactory GetRibbonFactory() => this;
            /// <summary>
            /// Only the Interop Application is served; every other service request gets null.
            /// </summary>
            public object GetService(Type serviceType) => serviceType == typeof(Interop.Application) ? Excel : null;
            public void Invalidate() => Invalidated = true;
        }
    }
}
