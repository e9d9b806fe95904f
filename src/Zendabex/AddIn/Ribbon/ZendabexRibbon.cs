/*
 * Serves the ribbon's XML to Office and routes the ribbon's callbacks to the task pane controller.
 * OnLoad keeps the ribbon handle, and RefreshUi later invalidates it. The button, toggle and query
 * callbacks look up the controller anew on each call, and do nothing or answer false while there
 * is none. Command buttons share one handler pair and are told apart by control id through the
 * Commands table. Snip-type toggles are told apart by their tag, read as a SnipType name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using App.Strings;
using Microsoft.Office.Core;
using Zendabex.Core.Models;
using ZendaBex.Excel;

namespace Zendabex.AddIn.Ribbon
{
    /// <summary>
    /// The add-in's ribbon tab, from the XML shipped with the add-in. Office creates it before
    /// Startup, so every callback reaches the pane through the controller only once it exists.
    /// </summary>
    [ComVisible(true)]
    public sealed class ZendabexRibbon : IRibbonExtensibility
    {
        /// <summary>The pane commands of the command buttons, by control id.</summary>
        private static readonly Dictionary<string, Func<string>> Commands = new Dictionary<string, Func<string>>
        {
            ["RefreshSnips"] = StringTable.CommandRefreshSnips, ["EditTestReference"] = StringTable.CommandEditTestReference,
            ["Reload"] = StringTable.CommandReload, ["SyncLinks"] = StringTable.CommandSyncLinks,
            ["ThreadCount"] = StringTable.CommandThreadCount, ["ShowSetup"] = StringTable.CommandShowSetup,
            ["ShowOperations"] = StringTable.CommandShowOperations, ["SelectionChange"] = StringTable.CommandSelectionChange,
            ["LinkSelectedCells"] = StringTable.CommandLinkSelectedCells, ["Analyze"] = StringTable.CommandAnalyze,
            ["Mapping"] = StringTable.CommandMapping, ["EditDocument"] = StringTable.CommandEditDocument,
            ["RunPending"] = StringTable.CommandRunPending, ["RunPartial"] = StringTable.CommandRunPartial,
            ["RunComplete"] = StringTable.CommandRunComplete, ["RunStale"] = StringTable.CommandRunStale,
            ["StartWork"] = StringTable.CommandStartWork, ["ImportProject"] = StringTable.CommandImportProject,
            ["OpenProject"] = StringTable.CommandOpenProject, ["SyncCells"] = StringTable.CommandSyncCells,
            ["OpenLogFolder"] = StringTable.CommandOpenLogFolder, ["OpenWorkingFolder"] = StringTable.CommandOpenWorkingFolder,
            ["CreateSnip"] = StringTable.CommandCreateSnip, ["CreateSnipDirect"] = StringTable.CommandCreateSnipDirect,
            ["ImportFolder"] = StringTable.CommandImportFolder, ["PublishProject"] = StringTable.CommandPublishProject,
        };

        /// <summary>
        /// Null until Office calls OnLoad; until then RefreshUi does nothing.
        /// </summary>
        private IRibbonUI ribbon;

        public ZendabexRibbon()
        {
            // Each construction replaces Current, so it names the latest instance; ExportPanel's
            // RefreshRibbon reaches the loaded ribbon through it.
            Current = this;
        }

        /// <summary>The ribbon Office loaded, once it has asked for it.</summary>
        public static ZendabexRibbon Current { get; private set; }

        /// <summary>
        /// Looked up on every callback rather than cached, so callbacks made before the add-in or
        /// its controller exist see null and are skipped.
        /// </summary>
        private static TaskPaneManager Controller => ApplicationHost.GetAddIn()?.Controller;

        public string GetCustomUI(string ribbonID)
        {
            // The XML is the embedded resource named after this type's full name plus ".xml".
            // ribbonID is not consulted, so every request gets the same XML.
            using (Stream stream = typeof(ZendabexRibbon).Assembly.GetManifestResourceStream(typeof(ZendabexRibbon).FullName + ".xml"))
            using (StreamReader reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary>Asks Office to query every control's state again.</summary>
        public void RefreshUi()
        {
            // Invalidate makes Office call the controls' state callbacks again, such as
            // GetCommandEnabled and GetSnipTypePressed.
            ribbon?.Invalidate();
        }

        public void OnLoad(IRibbonUI ribbonUI) => ribbon = ribbonUI;
        public void OnTogglePane(IRibbonControl control) => Controller?.TogglePane();
        public void OnActivatePane(IRibbonControl control) => Controller?.ActivatePane();
        public void OnClosePane(IRibbonControl control) => Controller?.ReloadPane();
        public void OnRefreshPanel(IRibbonControl control) => Controller?.ReloadDocuments();
        public void OnResetPanel(IRibbonControl control) => Controller?.ResetSelection();
        public void OnClearHighlights(IRibbonControl control) => Controller?.ShowMatches();
        public void OnNextMatch(IRibbonControl control) => Controller?.LinkSelectedRange();
        public void OnPreviousMatch(IRibbonControl control) => Controller?.EditSnip();
        /// <summary>
        /// The Func is invoked on each click, so the command name is read from the string table at
        /// that moment. A control id that is absent from Commands throws KeyNotFoundException.
        /// </summary>
        public void OnCommand(IRibbonControl control) => Controller?.RunCommand(Commands[control.Id]());
        public bool GetCommandEnabled(IRibbonControl control) => Controller?.CanRunCommand(Commands[control.Id]()) ?? false;

        /// <summary>A pressed toggle picks its snip type; releasing it clears the type.</summary>
        public void OnSnipType(IRibbonControl control, bool pressed) =>
            Controller?.SetSnipType(pressed ? (SnipType?)SnipTypeOf(control) : null);

        public bool GetSnipTypePressed(IRibbonControl control) => Controller?.IsSnipType(SnipTypeOf(control)) ?? false;

        /// <summary>The account form is the way to a first sign-in.</summary>
        public void OnAccount(IRibbonControl control)
        {
            using (AccountStatusForm form = new AccountStatusForm())
                form.ShowDialog();
        }

        /// <summary>
        /// The tag must be a SnipType member name with matching case; for example, a tag of
        /// "Number" gives SnipType.Number. A non-numeric tag that names no member makes Enum.Parse
        /// throw ArgumentException.
        /// </summary>
        private static SnipType SnipTypeOf(IRibbonControl control) => (SnipType)Enum.Parse(typeof(SnipType), control.Tag);
    }
}
