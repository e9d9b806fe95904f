/*
 * Hosts an Excel add-in that forwards Excel application events to a task pane controller and shows
 * or hides its panels according to the local license state. Startup creates the controller and
 * subscribes to the Excel events. It then starts two timers: a thread-pool timer that triggers
 * background session revalidation when the token manager allows it, and a UI-thread timer that
 * rechecks the license every five minutes, or just after an earlier expiry. Each license check
 * shows or hides all panels, refreshes the ribbon, and shows an account dialog when access goes
 * from usable to unusable. Shutdown sets a stopping flag before disposing the timers, so callbacks
 * already in flight cannot re-arm them. A static host class holds the single add-in instance, the
 * factory and a lazily built ribbon collection.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using App.Dialogs;
using App.Strings;
using ZendaBex.Excel;

namespace Zendabex.AddIn
{
    /// <summary>
    /// The attributes mark this class as the VSTO startup object and demand full trust.
    /// </summary>
    [Microsoft.VisualStudio.Tools.Applications.Runtime.StartupObject(0)]
    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    public sealed class ThisAddIn : Microsoft.Office.Tools.AddInBase
    {
        /// <summary>
        /// This is the longest gap between local license checks; a license that expires sooner
        /// shortens the gap in ScheduleLocalLicenseEnforcement.
        /// </summary>
        static readonly TimeSpan LicenseWatchdogInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// This delay is used when the refresh due time has already passed after a refresh attempt,
        /// and after a scheduling error, so repeated failures wait a minute instead of looping.
        /// </summary>
        static readonly TimeSpan LicenseRetryInterval = TimeSpan.FromMinutes(1);
        /// <summary>
        /// This one-shot thread-pool timer is always armed with an infinite period, so each tick
        /// runs once and the next due time is recomputed after every refresh.
        /// </summary>
        System.Threading.Timer licenseRefreshTimer;
        /// <summary>
        /// This UI-thread timer is stopped on each tick and restarted with a newly computed
        /// interval.
        /// </summary>
        System.Windows.Forms.Timer licenseEnforcementTimer;
        /// <summary>
        /// This 0/1 gate is set with Interlocked.Exchange so only one background revalidation runs
        /// at a time; ticks and network events that arrive while it is set are dropped.
        /// </summary>
        int licenseRefreshRunning;
        /// <summary>
        /// This 0/1 gate allows only one account status dialog at a time, even if an evaluation
        /// runs again while the modal dialog is pumping messages.
        /// </summary>
        int licenseDialogShowing;
        /// <summary>
        /// Shutdown sets this first; it is volatile so the thread-pool continuation in
        /// QueueLicenseRefresh sees it and stops rescheduling.
        /// </summary>
        volatile bool licenseSchedulerStopping;
        /// <summary>
        /// The result of the previous evaluation; it stays null until the first one, so the startup
        /// check can never count as a usable-to-unusable transition.
        /// </summary>
        bool? lastLicenseUsable;

        internal Microsoft.Office.Tools.CustomTaskPaneCollection CustomTaskPanes;
        internal Microsoft.Office.Tools.SmartTagCollection VstoSmartTags;
        /// <summary>
        /// Assigned in Initialize from the VSTO host item; every Excel event subscription goes
        /// through this object.
        /// </summary>
        internal Microsoft.Office.Interop.Excel.Application Application;

        /// <summary>
        /// Created in startup; the event handlers use null-conditional access and do nothing when
        /// it is null.
        /// </summary>
        internal TaskPaneManager Controller { get; private set; }

        /// <summary>
        /// Order matters here: the controller must exist before the first evaluation shows or hides
        /// panels. The refresh timer is created dormant, with an infinite due time, and is armed
        /// only by ScheduleNextLicenseRefresh at the end. The first evaluation passes false, so no
        /// dialog can appear while Excel is loading.
        /// </summary>
        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            ErrorLogger.LogStartup();
            AppDomain.CurrentDomain.UnhandledException += DiagnosticUnhandledException;
            Controller = new TaskPaneManager(this, this.Application);
            AttachExcelEvents();
            licenseRefreshTimer = new System.Threading.Timer(LicenseRefreshTick, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;
            licenseEnforcementTimer = new System.Windows.Forms.Timer();
            licenseEnforcementTimer.Tick += LicenseEnforcementTick;
            EvaluateLocalLicenseAccess(false);
            ScheduleLocalLicenseEnforcement();
            ScheduleNextLicenseRefresh(false);
        }

        /// <summary>
        /// Each handler is subscribed separately, so a failing COM subscription is logged and the
        /// rest are still attached.
        /// </summary>
        private void AttachExcelEvents()
        {
            TryExcelEvent("SheetChange", () => this.Application.SheetChange += Application_SheetChange);
            TryExcelEvent("SheetSelectionChange", () => this.Application.SheetSelectionChange += Application_SheetSelectionChange);
            TryExcelEvent("SheetBeforeDoubleClick", () => this.Application.SheetBeforeDoubleClick += Application_SheetBeforeDoubleClick);
            TryExcelEvent("WindowActivate", () => this.Application.WindowActivate += Application_WindowActivate);
            TryExcelEvent("WorkbookAfterSave", () => this.Application.WorkbookAfterSave += Application_WorkbookAfterSave);
            TryExcelEvent("WorkbookBeforeSave", () => this.Application.WorkbookBeforeSave += Application_WorkbookBeforeSave);
            TryExcelEvent("WorkbookBeforeClose", () => this.Application.WorkbookBeforeClose += Application_WorkbookBeforeClose);
        }

        /// <summary>
        /// Uses the same names and order as AttachExcelEvents; a failed removal is logged and the
        /// remaining removals still run.
        /// </summary>
        private void DetachExcelEvents()
        {
            TryExcelEvent("SheetChange", () => this.Application.SheetChange -= Application_SheetChange);
            TryExcelEvent("SheetSelectionChange", () => this.Application.SheetSelectionChange -= Application_SheetSelectionChange);
            TryExcelEvent("SheetBeforeDoubleClick", () => this.Application.SheetBeforeDoubleClick -= Application_SheetBeforeDoubleClick);
            TryExcelEvent("WindowActivate", () => this.Application.WindowActivate -= Application_WindowActivate);
            TryExcelEvent("WorkbookAfterSave", () => this.Application.WorkbookAfterSave -= Application_WorkbookAfterSave);
            TryExcelEvent("WorkbookBeforeSave", () => this.Application.WorkbookBeforeSave -= Application_WorkbookBeforeSave);
            TryExcelEvent("WorkbookBeforeClose", () => this.Application.WorkbookBeforeClose -= Application_WorkbookBeforeClose);
        }

        /// <summary>
        /// Runs one subscription action and logs whether it was accepted; exceptions are logged and
        /// swallowed, so callers never see a failed registration.
        /// </summary>
        private static void TryExcelEvent(string name, Action action)
        {
            try
            {
                action();
                ErrorLogger.Log("Excel event registration accepted: " + name, null);
            }
            catch (Exception ex)
            {
                ErrorLogger.Log("Excel event registration failed: " + name, ex);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and only hands off to QueueLicenseRefresh, which prevents
        /// overlapping refreshes.
        /// </summary>
        private void LicenseRefreshTick(object state)
        {
            QueueLicenseRefresh();
        }

        /// <summary>
        /// When a network becomes available, revalidation is attempted at once instead of waiting
        /// for the timer; a lost network is ignored.
        /// </summary>
        private void NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (e.IsAvailable)
                QueueLicenseRefresh();
        }

        private void LicenseEnforcementTick(object sender, EventArgs e)
        {
            // Stopping first keeps the timer from ticking again while a modal dialog opened by the
            // evaluation is shown; ScheduleLocalLicenseEnforcement then restarts it with a fresh
            // interval.
            licenseEnforcementTimer?.Stop();
            EvaluateLocalLicenseAccess(true);
            ScheduleLocalLicenseEnforcement();
        }

        /// <summary>
        /// Picks the delay before the next local check: five minutes by default, or just past the
        /// session expiry when that comes sooner.
        /// </summary>
        private void ScheduleLocalLicenseEnforcement()
        {
            System.Windows.Forms.Timer timer = licenseEnforcementTimer;
            if (timer == null || licenseSchedulerStopping)
                return;

            TimeSpan delay = LicenseWatchdogInterval;
            try
            {
                Account current = TokenManager.Current.BuildSessionResult();
                if (current.HasKey &&
                    current.Detail != null)
                {
                    // Example: if the detail expires in 90 seconds, the delay becomes 91 seconds,
                    // so the check runs just after expiry rather than up to five minutes late. An
                    // expiry that has already passed, or lies beyond five minutes, keeps the
                    // default.
                    TimeSpan revalidationDelay = current.Detail.ExpiresAt - DateTimeOffset.UtcNow;
                    if (revalidationDelay > TimeSpan.Zero && revalidationDelay < delay)
                        delay = revalidationDelay.Add(TimeSpan.FromSeconds(1));
                }
            }
            catch (Exception ex)
            {
                // On failure the five-minute default stays, so the enforcement timer keeps
                // running.
                ErrorLogger.Log("Local license enforcement schedule evaluation failed.", ex);
            }

            // Clamps the delay to the int millisecond range of Forms.Timer.Interval, with a
            // one-second floor; the five-minute default gives 300000 ms.
            double milliseconds = Math.Max(1000, Math.Min(int.MaxValue, Math.Ceiling(delay.TotalMilliseconds)));
            timer.Interval = (int)milliseconds;
            timer.Start();
        }

        /// <summary>
        /// Arms the one-shot refresh timer for the time the token manager allows. A past due time
        /// fires at once when retryIfOverdue is false (startup) and waits one minute when it is
        /// true (after a refresh). Example: a due time 30 seconds ahead arms a 30-second delay.
        /// </summary>
        private void ScheduleNextLicenseRefresh(bool retryIfOverdue)
        {
            System.Threading.Timer timer = licenseRefreshTimer;
            if (timer == null || licenseSchedulerStopping)
                return;

            try
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;
                DateTimeOffset? dueAt = TokenManager.Current.GetNextAllowedTime(now);
                if (!dueAt.HasValue)
                {
                    // With no allowed time the timer is disarmed; only network availability or
                    // window activation can then trigger a refresh.
                    timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                    return;
                }

                TimeSpan delay = dueAt.Value - now;
                if (delay <= TimeSpan.Zero)
                    delay = retryIfOverdue ? LicenseRetryInterval : TimeSpan.Zero;

                timer.Change(delay, Timeout.InfiniteTimeSpan);
            }
            catch (Exception ex)
            {
                ErrorLogger.Log("License refresh schedule evaluation failed.", ex);
                // The timer was read into a local, so shutdown may dispose it before this call;
                // ObjectDisposedException is ignored in that case.
                try { timer.Change(LicenseRetryInterval, Timeout.InfiniteTimeSpan); }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Access is usable only when the session has a key and the validator reports the feature
        /// for the license scope. Panels and the ribbon are updated on every call, not just when
        /// the result changes.
        /// </summary>
        private void EvaluateLocalLicenseAccess(bool notifyOnTransition)
        {
            try
            {
                Account state = TokenManager.Current.BuildSessionResult();
                bool usable = state.HasKey &&
                    Licensing.LicenseValidator.HasFeature(
                        state.Profile,
                        state.Detail,
                        StringTable.LicenseScope());

                if (Controller != null)
                    Controller.SetAllPanelsVisible(usable);

                Zendabex.AddIn.Ribbon.ZendabexRibbon.Current?.RefreshUi();
                bool? wasUsable = lastLicenseUsable;
                lastLicenseUsable = usable;
                // The dialog appears only when notification is requested, the previous result was
                // exactly true (not null or false), the current result is false, and no dialog is
                // already open.
                if (!usable && notifyOnTransition && wasUsable == true &&
                    Interlocked.Exchange(ref licenseDialogShowing, 1) == 0)
                {
                    try
                    {
                        // The dialog is modal, so this call blocks until the user closes it.
                        using (AccountStatusForm f = new AccountStatusForm())
                            f.ShowDialog(Form.ActiveForm);
                    }
                    finally
                    {
                        // The gate is cleared in finally, so a dialog that throws still lets later
                        // transitions notify.
                        Volatile.Write(ref licenseDialogShowing, 0);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is treated as unusable: panels are hidden and the state is recorded
                // as false, but no dialog is shown from this path.
                ErrorLogger.Log("Local license access evaluation failed; paid features disabled.", ex);
                try
                {
                    if (Controller != null)
                        Controller.SetAllPanelsVisible(false);
                }
                catch (Exception gateException)
                {
                    ErrorLogger.Log("Local license gate closure failed.", gateException);
                }
                // Because false is recorded, a later failing evaluation will not notify again
                // until a usable result has been seen.
                lastLicenseUsable = false;
            }
        }

        private void QueueLicenseRefresh()
        {
            if (licenseSchedulerStopping)
                return;

            // Exchange returns the previous value, so a nonzero result means a refresh is already
            // running and this request is dropped.
            if (Interlocked.Exchange(ref licenseRefreshRunning, 1) != 0)
                return;

            // Task.Run keeps the async revalidation off the caller's thread, which is the UI
            // thread when called from window activation; ConfigureAwait(false) keeps the
            // continuation off the UI context.
            Task.Run(async () =>
            {
                try
                {
                    await TokenManager.Current.GetValidSessionAsync(false).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    ErrorLogger.Log("Background license revalidation failed.", ex);
                }
                finally
                {
                    // The gate is cleared before rescheduling, so a tick from the new schedule is
                    // not dropped; passing true makes an overdue time wait one minute.
                    Volatile.Write(ref licenseRefreshRunning, 0);
                    ScheduleNextLicenseRefresh(true);
                }
            });
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            // The flag is set first so the scheduling methods and QueueLicenseRefresh stop
            // re-arming timers that are about to be disposed.
            licenseSchedulerStopping = true;
            AppDomain.CurrentDomain.UnhandledException -= DiagnosticUnhandledException;
            NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;
            licenseRefreshTimer?.Dispose();
            licenseRefreshTimer = null;
            if (licenseEnforcementTimer != null)
            {
                licenseEnforcementTimer.Stop();
                licenseEnforcementTimer.Dispose();
                licenseEnforcementTimer = null;
            }
            ErrorLogger.Log("Excel add-in shutdown completed.", null);
            DetachExcelEvents();
            if (Controller != null) { Controller.Dispose(); }
        }

        private void Application_SheetChange(object sheet, Range target)
        {
            try
            {
                // Any cell edit invalidates the tracker for the edited sheet's workbook, which is
                // the sheet's Parent; COM errors are ignored.
                ProofTracker.Invalidate((Workbook)target.Worksheet.Parent);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
            }
        }

        private void Application_SheetSelectionChange(object sheet, Range target)
        {
            Controller?.OnSelectionChanged(target);
        }

        private void Application_SheetBeforeDoubleClick(object sheet, Range target, ref bool cancel)
        {
            // Only the pending selection update is cancelled; cancel is left unchanged, so Excel
            // still performs its normal double-click action.
            Controller?.CancelSelectionUpdate();
        }

        private void Application_WindowActivate(Workbook workbook, Window window)
        {
            // Activating a window rechecks the license with notification, restarts the local timer
            // with a fresh interval and queues a background refresh.
            EvaluateLocalLicenseAccess(true);
            ScheduleLocalLicenseEnforcement();
            QueueLicenseRefresh();
            try
            {
                ProofTracker.Invalidate(workbook);
                Controller?.ShowActivePanel();
                Zendabex.AddIn.Ribbon.ZendabexRibbon.Current?.RefreshUi();
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // COM failures while updating the tracker, panel or ribbon go to the trace output
                // only.
                System.Diagnostics.Trace.WriteLine(ex);
            }
        }

        private void Application_WorkbookAfterSave(Workbook workbook, bool success)
        {
            Controller?.OnWorkbookSaved(workbook, success);
        }

        private void Application_WorkbookBeforeSave(Workbook workbook, bool saveAs, ref bool cancel)
        {
            // When IsWorkbookLocked is true the save is cancelled with a message; otherwise the
            // controller is told about the save, and any exception it throws also cancels the
            // save.
            if (Controller?.IsWorkbookLocked(workbook) ?? false)
            {
                cancel = true;
                MessageBoxHelper.ShowMessage(StringTable.SaveBlockedMessage(), StringTable.MessageCaption(), MessageBoxButtons.OK, MessageBoxIcon.None);
                return;
            }
            try
            {
                Controller?.SaveWorkbook(workbook, saveAs);
            }
            catch (Exception ex)
            {
                cancel = true;
                // The shown message is the prefix followed by the exception's own Message text.
                MessageBoxHelper.ShowMessage(StringTable.SaveFailedPrefix() + ex.Message, StringTable.MessageCaption(), MessageBoxButtons.OK, MessageBoxIcon.None);
            }
        }

        private void Application_WorkbookBeforeClose(Workbook workbook, ref bool cancel)
        {
            // A locked workbook cannot be closed; otherwise the close goes ahead without involving
            // the controller.
            if (Controller?.IsWorkbookLocked(workbook) ?? false)
            {
                cancel = true;
                MessageBoxHelper.ShowMessage(StringTable.CloseBlockedMessage(), StringTable.MessageCaption(), MessageBoxButtons.OK, MessageBoxIcon.None);
            }
        }

        private static void DiagnosticUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            // The message records whether the runtime is terminating; a thrown object that is not
            // an Exception is logged with a null exception.
            ErrorLogger.Log(StringTable.UnhandledExceptionPrefix() + args.IsTerminating.ToString(), args.ExceptionObject as Exception);
        }

        protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            // A new ribbon instance is created each time this is called.
            return new Zendabex.AddIn.Ribbon.ZendabexRibbon();
        }

        private void InternalStartup()
        {
            // Both handlers are bound in FinishInitialization, just before OnStartup raises
            // Startup.
            this.Startup += new EventHandler(ThisAddIn_Startup);
            this.Shutdown += new EventHandler(ThisAddIn_Shutdown);
        }

        #region VSTO generated code
        private object missing = System.Type.Missing;

        /// <summary>
        /// General Initialization routine; called just before this instance is created.
        /// </summary>
        /// <param name="factory">The factory for the application.</param>
        /// <param name="serviceProvider">The service provider for the application.</param>
        public ThisAddIn(Microsoft.Office.Tools.Excel.ApplicationFactory factory, System.IServiceProvider serviceProvider)
            : base(factory, serviceProvider, "Zendabex Excel Add-In", "Zendabex")
        {
            // The factory is stored before Initialize runs, because InitializeControls and the
            // ribbon collection read it through ApplicationHost; a second SetFactory call throws.
            ApplicationHost.SetFactory(factory);
        }

        /// <summary>
        /// Initializes the internal state of the Add-in. Called as a part of VSTO runtime's startup life cycle, before the add-in itself is started.
        /// This is where you need to initialize your add-in's properties, declare any event handlers, and call code that must run before the add-in starts.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();
            // Application is set before startup, and all event wiring depends on it.
            this.Application = this.GetHostItem<Microsoft.Office.Interop.Excel.Application>(typeof(Microsoft.Office.Interop.Excel.Application), "Application");
            // If using a custom task pane, it is recommended that it only be instantiated when it is required, rather than instantiating
            // it in Initialize.
            ApplicationHost.SetAddIn(this);
            System.Windows.Forms.Application.EnableVisualStyles();
            this.InitializeCachedData();
            this.InitializeControls();
            this.InitializeComponents();
            this.InitializeData();
        }

        /// <summary>
        /// Called after the VSTO runtime has finished initializing the add-in and right before the add-in starts.
        /// </summary>
        protected override void FinishInitialization()
        {
            this.InternalStartup();
            this.OnStartup();
        }

        /// <summary>
        /// Called after the VSTO runtime has completely initialized and started the add-in.
        /// </summary>
        protected override void InitializeDataBindings()
        {
            this.BeginInitialization();
            this.BindToData();
            this.EndInitialization();
        }

        /// <summary>
        /// Called to initialize cached smart tag related data if data caching is enabled in the document or template.
        /// </summary>
        private void InitializeCachedData()
        {
            // Cached data is filled only when a data host exists and its cache is initialized.
            if (this.DataHost != null && this.DataHost.IsCacheInitialized)
            {
                this.DataHost.FillCachedData(this);
            }
        }
        /// <summary>
        /// Called at the beginning of add-in data initialization when no data cache exists. Use this method
        /// to initialize any methods that you want to run only when the add-in is first started for a given
        /// document or add-in instance.
        /// </summary>
        private void InitializeData()
        {
        }
        /// <summary>
        /// Binds the add-in's properties and methods to a data source in a document. This method is called
        /// only when the document does not already contain cached data for the data binding.
        /// </summary>
        private void BindToData()
        {
        }
        /// <summary>
        /// Called to initialize the internal Visual Studio Tools for Office components and controls
        /// for your document-level customizations.
        /// </summary>
        private void InitializeComponents()
        {
        }
        /// <summary>
        /// Marks the beginning of add-in initialization. Call this method at the beginning of the
        /// InitializeDataBindings method if your add-in modifies the contents of the document during
        /// startup.
        /// </summary>
        private void BeginInitialization()
        {
            // The add-in and both collections enter initialization in this order;
            // EndInitialization ends them in reverse.
            this.BeginInit();
            this.CustomTaskPanes.BeginInit();
            this.VstoSmartTags.BeginInit();
        }
        /// <summary>
        /// Marks the end of add-in initialization. Call this method at the end of the method that
        /// you have added to call BeginInitialization.
        /// </summary>
        private void EndInitialization()
        {
            // Ends initialization in the reverse order of BeginInitialization.
            this.VstoSmartTags.EndInit();
            this.CustomTaskPanes.EndInit();
            this.EndInit();
        }
        private void InitializeControls()
        {
            // Both collections come from the factory stored in the constructor, so the constructor
            // must have run first.
            this.CustomTaskPanes = ApplicationHost.GetFactory().CreateCustomTaskPaneCollection(null, null, "CustomTaskPanes", "CustomTaskPanes", this);
            this.VstoSmartTags = ApplicationHost.GetFactory().CreateSmartTagCollection(null, null, "VstoSmartTags", "VstoSmartTags", this);
        }
        /// <summary>
        /// Called by the add-in when the add-in shuts down.
        /// </summary>
        protected override void OnShutdown()
        {
            ((System.IDisposable)this.VstoSmartTags).Dispose();
            ((System.IDisposable)this.CustomTaskPanes).Dispose();
            // The collections are disposed before the base shutdown runs.
            base.OnShutdown();
        }

        #endregion
    }
}

namespace ZendaBex.Excel
{
    /// <summary>
    /// Static holder for the add-in and its factory. Each setter accepts a value once and throws
    /// NotSupportedException on a second call; the getters return null until their setter has run.
    /// </summary>
    internal sealed class ApplicationHost
    {
        private static Zendabex.AddIn.ThisAddIn _ThisAddIn;
        private static Microsoft.Office.Tools.Excel.ApplicationFactory _Factory;
        private static RibbonCollection _Ribbons;

        private ApplicationHost()
        {
        }

        internal static Zendabex.AddIn.ThisAddIn GetAddIn()
        {
            return _ThisAddIn;
        }

        internal static void SetAddIn(Zendabex.AddIn.ThisAddIn value)
        {
            // A second registration of the add-in is rejected rather than overwriting the first.
            if ((_ThisAddIn != null))
            {
                throw new System.NotSupportedException();
            }
            _ThisAddIn = value;
        }

        internal static Microsoft.Office.Tools.Excel.ApplicationFactory GetFactory()
        {
            return _Factory;
        }

        internal static void SetFactory(Microsoft.Office.Tools.Excel.ApplicationFactory value)
        {
            if ((_Factory != null))
            {
                throw new System.NotSupportedException();
            }
            _Factory = value;
        }

        #region Ribbon
        /// <summary>
        /// Gets the collection of Ribbons created for the add-in.
        /// </summary>
        internal static RibbonCollection GetRibbonCollection()
        {
            // The collection is built on the first call from the stored factory's ribbon factory
            // and reused after that.
            if ((_Ribbons == null))
            {
                _Ribbons = new RibbonCollection(_Factory.GetRibbonFactory());
            }
            return _Ribbons;
        }
        #endregion
    }

    /// <summary>
    /// Exposes the base ribbon collection constructor so ApplicationHost can build it from the
    /// factory's ribbon factory.
    /// </summary>
    internal sealed class RibbonCollection : Microsoft.Office.Tools.Ribbon.RibbonCollectionBase
    {
        internal RibbonCollection(Microsoft.Office.Tools.Ribbon.RibbonFactory factory)
            : base(factory)
        {
        }
    }
}
