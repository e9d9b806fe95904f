/*
 * Keeps one Excel task pane per Excel window and one WorkbookTracker per open workbook, and sends
 * ribbon commands and selection changes to the pane of the active window. Commands go through
 * WithCockpit and WithSnipPane, which create the pane on demand, show it and report any failure in
 * a message box. Selection changes restart a short timer, and its tick runs UpdateCockpitContext,
 * which opens a pane only for ranges holding tagged proof cells and only while the license session
 * is valid. EnsureActiveWorkbookTracking drops panes and trackers whose windows or workbooks have
 * closed, before most lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Dialogs;
using App.Strings;
using Zendabex.AddIn;
using Zendabex.Core.Models;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace ZendaBex.Excel
{
    internal sealed class TaskPaneManager : IDisposable
    {
        private readonly ThisAddIn addIn;
        private readonly Application excelApplication;
        /// <summary>
        /// Keyed by the Excel window handle, so each window of a workbook gets its own pane.
        /// </summary>
        private readonly Dictionary<int, PaneEntry> panes = new Dictionary<int, PaneEntry>();
        /// <summary>
        /// Keyed by workbook and shared by every pane of that workbook; a tracker outlives pane
        /// recreation and is disposed only when its workbook is no longer open.
        /// </summary>
        private readonly Dictionary<Workbook, WorkbookTracker> offlineSessions = new Dictionary<Workbook, WorkbookTracker>();
        /// <summary>
        /// Debounce delay in milliseconds for selection updates; see OnSelectionChanged.
        /// </summary>
        private readonly Timer cockpitTimer = new Timer { Interval = 90 };

        public TaskPaneManager(ThisAddIn addIn, Application excelApplication)
        {
            this.addIn = addIn;
            this.excelApplication = excelApplication;
            // The timer stops first, so each restart yields a single update. The selection is read
            // again when the timer fires, and a COMException just skips that update.
            cockpitTimer.Tick += delegate
            {
                cockpitTimer.Stop();
                try
                {
                    if (excelApplication.Ready) UpdateCockpitContext(excelApplication.Selection as Range);
                }
                catch (COMException)
                {
                }
            };
        }

        /// <summary>
        /// Any exception while building or checking the session counts as no valid session.
        /// </summary>
        private static bool HasValidSession()
        {
            try
            {
                Account account = TokenManager.Current.BuildSessionResult();
                return account.Profile != null && account.IsValid && Licensing.LicenseValidator.HasFeature(account.Profile, account.Detail, StringTable.TokenAudience());
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the pane of the active window, creating it if needed. An existing pane is reused
        /// only if it still belongs to the active workbook; otherwise it is removed and disposed
        /// and a new one is built. Throws InvalidOperationException when there is no active
        /// workbook or window.
        /// </summary>
        private PaneEntry GetActivePane(bool pruneClosed = true)
        {
            if (pruneClosed) EnsureActiveWorkbookTracking();
            Workbook workbook = excelApplication.ActiveWorkbook;
            Window activeWindow = excelApplication.ActiveWindow;
            if (workbook == null || activeWindow == null) throw new InvalidOperationException(StringTable.NoActiveWindow());

            PaneEntry existing;
            if (panes.TryGetValue(activeWindow.Hwnd, out existing))
            {
                if (Equals(existing.Workbook, workbook)) return existing;
                addIn.CustomTaskPanes.Remove(existing.TaskPane);
                existing.Panel.Dispose();
                panes.Remove(activeWindow.Hwnd);
            }

            WorkbookTracker session;
            // Creates the workbook's tracker on first use, so all of its windows share one
            // session.
            if (!offlineSessions.TryGetValue(workbook, out session))
                offlineSessions[workbook] = session = new WorkbookTracker();

            ExportPanel documentsPane = new ExportPanel(excelApplication, workbook, session);
            // A new panel starts active or inactive according to the license check at the time it
            // is created.
            documentsPane.SetActive(HasValidSession());
            CustomTaskPane taskPane = addIn.CustomTaskPanes.Add(documentsPane, StringTable.PaneTitle(), activeWindow);
            taskPane.DockPosition = Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionRight;
            // The width is 55% of the window width, kept between 400 and 760. Examples: a
            // 1000-wide window gives 550, a 600-wide window gives 330 and is raised to 400, and a
            // 1600-wide window gives 880 and is cut to 760.
            taskPane.Width = Math.Max(400, Math.Min(760, (int)(activeWindow.Width * 0.55)));

            PaneEntry entry = new PaneEntry { Workbook = workbook, Panel = documentsPane, TaskPane = taskPane };
            panes[activeWindow.Hwnd] = entry;
            return entry;
        }

        /// <summary>
        /// Any exception, including the no-active-window case, is shown as a warning box instead of
        /// propagating to the caller.
        /// </summary>
        private void WithSnipPane(Action<PaneEntry> action)
        {
            try
            {
                action(GetActivePane(true));
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowMessage(ex.Message, StringTable.PaneTitle(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Makes the pane visible and refreshes it before running the action, so a command always
        /// acts on a shown, current panel.
        /// </summary>
        private void WithCockpit(Action<ExportPanel> action)
        {
            WithSnipPane(delegate(PaneEntry entry)
            {
                entry.TaskPane.Visible = true;
                entry.Panel.Refresh();
                action(entry.Panel);
            });
        }

        public void TogglePane()
        {
            WithSnipPane(delegate(PaneEntry entry)
            {
                // Refreshes only when the toggle makes the pane visible.
                entry.TaskPane.Visible = !entry.TaskPane.Visible;
                if (entry.TaskPane.Visible) entry.Panel.Refresh();
            });
        }

        public void ActivatePane()
        {
            WithCockpit(delegate(ExportPanel cockpit) { cockpit.Refresh(); });
        }

        public void RunCommand(string command)
        {
            WithCockpit(delegate(ExportPanel cockpit) { cockpit.RunCommand(command); });
        }

        /// <summary>
        /// Unlike the commands, this never creates a pane; it returns false when the active window
        /// has none. IsSnipType below works the same way.
        /// </summary>
        public bool CanRunCommand(string command)
        {
            Window window = excelApplication.ActiveWindow;
            PaneEntry current;
            if (window == null || !panes.TryGetValue(window.Hwnd, out current)) return false;
            return current.Panel.CanRunCommand(command);
        }

        public void ReloadPane()
        {
            WithCockpit(delegate(ExportPanel cockpit) { cockpit.Reload(); });
        }

        public void SetSnipType(SnipType? snipType)
        {
            WithCockpit(delegate(ExportPanel cockpit) { cockpit.SetSnipType(snipType); });
        }

        public bool IsSnipType(SnipType snipType)
        {
            Window window = excelApplication.ActiveWindow;
            PaneEntry current;
            return window != null && panes.TryGetValue(window.Hwnd, out current) && current.Panel.IsSnipType(snipType);
        }

        public void ResetSelection()
        {
            WithCockpit(delegate(ExportPanel cockpit) { cockpit.ResetSelection(); });
        }

        public void ShowMatches()
        {
            WithCockpit(delegate(ExportPanel cockpit) { cockpit.ShowMatches(); });
        }

        public void ReloadDocuments()
        {
            WithCockpit(delegate(ExportPanel cockpit) { cockpit.ReloadDocuments(); });
        }

        public void LinkSelectedRange()
        {
            WithCockpit(delegate(ExportPanel cockpit) { cockpit.LinkSelectedRangeCommand(); });
        }

        public void EditSnip()
        {
            WithCockpit(delegate(ExportPanel cockpit) { cockpit.EditSnip(); });
        }

        public void CancelSelectionUpdate()
        {
            cockpitTimer.Stop();
        }

        /// <summary>
        /// Each call restarts the 90 ms countdown, so quick successive selection changes lead to a
        /// single update after the last one. The range argument is not used, because the tick reads
        /// the current Selection instead.
        /// </summary>
        public void OnSelectionChanged(Range range)
        {
            cockpitTimer.Stop();
            cockpitTimer.Start();
        }

        /// <summary>
        /// Runs on the timer tick. Focus is captured once a valid session is confirmed and is
        /// restored in finally with the panel that was updated, so a pane update does not take
        /// focus away from the sheet.
        /// </summary>
        private void UpdateCockpitContext(Range range)
        {
            IntPtr windowHandle = IntPtr.Zero;
            IntPtr previousFocus = IntPtr.Zero;
            ExportPanel focusPanel = null;
            try
            {
                Workbook workbook = excelApplication.ActiveWorkbook;
                if (workbook == null) return;
                Window window = excelApplication.ActiveWindow;
                if (window == null) return;

                PaneEntry activeEntry;
                // Without a valid session, the existing pane of this window is only switched
                // inactive, and no pane is created.
                if (!HasValidSession())
                {
                    PaneEntry inactivePanes;
                    if (panes.TryGetValue(window.Hwnd, out inactivePanes)) inactivePanes.Panel.SetActive(false);
                    return;
                }

                windowHandle = new IntPtr(window.Hwnd);
                previousFocus = WindowFocusHelper.CaptureFocus(windowHandle);
                if (panes.TryGetValue(window.Hwnd, out activeEntry))
                {
                    focusPanel = activeEntry.Panel;
                    activeEntry.Panel.OnRangeSelected(range);
                }
                // A locked workbook (IsWorkbookLocked reads IsLocked) still updates an existing
                // panel, but it never opens a new pane.
                if (IsWorkbookLocked(workbook)) return;

                // Ranges with no proof cell or no tags only clear the current match on an existing
                // pane; no new pane is opened for them.
                if (!ProofTracker.HasProofCell(range) || new SnipCellWriter(excelApplication).GetTags(range).Count == 0)
                {
                    if (window != null && panes.TryGetValue(window.Hwnd, out activeEntry)) activeEntry.Panel.ClearMatch();
                    return;
                }

                // Creates the pane if needed, without first pruning closed windows and workbooks.
                PaneEntry current = GetActivePane(false);
                focusPanel = current.Panel;
                current.Panel.OnRangeSelected(range);
                // The pane is shown only when the range holds a linked snip, and it is never hidden here.
                if (current.Panel.HasLinkedSnip(range) && !current.TaskPane.Visible) current.TaskPane.Visible = true;
            }
            catch (COMException)
            {
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(StringTable.SelectionUpdateFailed() + ex.Message);
            }
            finally
            {
                WindowFocusHelper.RestoreFocus(focusPanel, windowHandle, previousFocus);
            }
        }

        /// <summary>
        /// Does nothing for workbooks that have no tracker yet, that is, workbooks that never had a
        /// pane. OnWorkbookSaved below works the same way.
        /// </summary>
        public void SaveWorkbook(Workbook workbook, bool allowReadOnly)
        {
            WorkbookTracker session;
            if (offlineSessions.TryGetValue(workbook, out session)) session.Save(allowReadOnly);
        }

        public void OnWorkbookSaved(Workbook workbook, bool success)
        {
            WorkbookTracker session;
            if (offlineSessions.TryGetValue(workbook, out session)) session.MarkPending(success);
        }

        /// <summary>
        /// An untracked workbook counts as unlocked.
        /// </summary>
        public bool IsWorkbookLocked(Workbook workbook)
        {
            WorkbookTracker session;
            return offlineSessions.TryGetValue(workbook, out session) && session.IsLocked();
        }

        public void ShowActivePanel()
        {
            EnsureActiveWorkbookTracking();
            Window window = excelApplication.ActiveWindow;
            PaneEntry activeEntry;
            if (window != null && panes.TryGetValue(window.Hwnd, out activeEntry) && activeEntry.TaskPane.Visible)
            {
                activeEntry.Panel.Refresh();
            }
        }

        /// <summary>
        /// Prunes closed entries, then passes the flag to SetActive on every remaining panel; the
        /// task panes' Visible property is not changed.
        /// </summary>
        public void SetAllPanelsVisible(bool active)
        {
            EnsureActiveWorkbookTracking();
            foreach (PaneEntry entry in panes.Values)
            {
                entry.Panel.SetActive(active);
            }
        }

        /// <summary>
        /// Collects the open workbooks and their window handles. It then removes each pane whose
        /// window is gone or whose workbook is closed, and disposes the trackers of closed
        /// workbooks.
        /// </summary>
        private void EnsureActiveWorkbookTracking()
        {
            HashSet<int> openWindowHandles = new HashSet<int>();
            HashSet<Workbook> openWorkbooks = new HashSet<Workbook>();
            foreach (Workbook workbook in excelApplication.Workbooks)
            {
                openWorkbooks.Add(workbook);
                foreach (Window window in workbook.Windows)
                {
                    openWindowHandles.Add(window.Hwnd);
                }
            }

            // Stale entries are copied to a list first, because removing from a dictionary while
            // enumerating it throws.
            List<KeyValuePair<int, PaneEntry>> stalePanes = panes.Where(delegate(KeyValuePair<int, PaneEntry> item)
            {
                return !openWindowHandles.Contains(item.Key) || !openWorkbooks.Contains(item.Value.Workbook);
            }).ToList();
            foreach (KeyValuePair<int, PaneEntry> item in stalePanes)
            {
                // A failed removal is ignored so that the panel is still disposed and the entry
                // dropped.
                try
                {
                    addIn.CustomTaskPanes.Remove(item.Value.TaskPane);
                }
                catch (COMException) { }
                catch (ArgumentException) { }
                item.Value.Panel.Dispose();
                panes.Remove(item.Key);
            }

            List<Workbook> closedWorkbooks = offlineSessions.Keys.Where(delegate(Workbook workbook)
            {
                return !openWorkbooks.Contains(workbook);
            }).ToList();
            foreach (Workbook workbook in closedWorkbooks)
            {
                offlineSessions[workbook].Dispose();
                offlineSessions.Remove(workbook);
            }
        }

        /// <summary>
        /// Stops the timer before disposing the panels, so no tick can reach a disposed panel.
        /// </summary>
        public void Dispose()
        {
            cockpitTimer.Stop();
            cockpitTimer.Dispose();
            foreach (PaneEntry entry in panes.Values)
            {
                entry.Panel.Dispose();
            }
            foreach (WorkbookTracker session in offlineSessions.Values) session.Dispose();
            panes.Clear();
            offlineSessions.Clear();
        }

        /// <summary>
        /// Holds the workbook, panel and Office task pane for one window; the workbook is checked
        /// on reuse and when pruning.
        /// </summary>
        private sealed class PaneEntry
        {
            public Workbook Workbook;
            public ExportPanel Panel;
            public CustomTaskPane TaskPane;
        }
    }
}
