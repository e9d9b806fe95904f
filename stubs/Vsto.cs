// Stand-in for the VSTO runtime (Microsoft.Office.Tools, Visual Studio Tools for Office), which
// only runs inside Office: the add-in base class and its life cycle, the factory the host hands in,
// and the task pane and smart tag collections, with only the members the add-in calls. The host
// (here stubs/ExcelHostApp) drives the life cycle through IEntryPoint as the runtime does, and
// docks the task panes that the add-in adds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.VisualStudio.Tools.Applications.Runtime;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    /// <summary>Marks the class the runtime constructs when it loads the add-in.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index) { Index = index; }
        public int Index { get; }
    }

    /// <summary>The life cycle the runtime runs on a loaded add-in, in this order.</summary>
    public interface IEntryPoint
    {
        void Initialize();
        void InitializeDataBindings();
        void FinishInitialization();
        void OnShutdown();
    }
}

namespace Microsoft.Office.Tools
{
    public interface Factory
    {
        Ribbon.RibbonFactory GetRibbonFactory();
    }

    /// <summary>The document's data cache, where the host keeps one.</summary>
    public interface CachedDataHost
    {
        bool IsCacheInitialized { get; }
        void FillCachedData(object hostItem);
    }

    public abstract class AddInBase : IEntryPoint
    {
        private readonly IServiceProvider serviceProvider;

        protected AddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            this.serviceProvider = serviceProvider;
        }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected CachedDataHost DataHost => serviceProvider?.GetService(typeof(CachedDataHost)) as CachedDataHost;

        /// <summary>The host's object of the given type, such as Excel's Application.</summary>
        protected T GetHostItem<T>(Type type, string primaryCookie) => (T)serviceProvider.GetService(type);

        protected virtual void Initialize() { }
        protected virtual void InitializeDataBindings() { }
        protected virtual void FinishInitialization() { }
        protected virtual void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);
        protected virtual void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);
        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject() => null;
        public void BeginInit() { }
        public void EndInit() { }

        /// <summary>Office asks the add-in for its services, the ribbon among them, before Startup.</summary>
        public object RequestService(Guid serviceGuid) =>
            serviceGuid == typeof(IRibbonExtensibility).GUID ? CreateRibbonExtensibilityObject() : null;

        void IEntryPoint.Initialize() => Initialize();
        void IEntryPoint.InitializeDataBindings() => InitializeDataBindings();
        void IEntryPoint.FinishInitialization() => FinishInitialization();
        void IEntryPoint.OnShutdown() => OnShutdown();
    }

    /// <summary>The add-in's task panes; the host is told of every pane added, removed or changed.</summary>
    public sealed class CustomTaskPaneCollection : IEnumerable<CustomTaskPane>, IDisposable
    {
        private readonly List<CustomTaskPane> panes = new List<CustomTaskPane>();
        private readonly Action<CustomTaskPane> changed;

        public CustomTaskPaneCollection(Action<CustomTaskPane> changed) { this.changed = changed; }

        public CustomTaskPane Add(UserControl control, string title, object window)
        {
            var pane = new CustomTaskPane(control, title, window, changed);
            panes.Add(pane);
            changed(pane);
            return pane;
        }

        public bool Remove(CustomTaskPane pane)
        {
            if (!panes.Remove(pane)) return false;
            pane.Removed = true;
            changed(pane);
            return true;
        }

        public void BeginInit() { }
        public void EndInit() { }

        public void Dispose()
        {
            foreach (var pane in panes.ToArray()) Remove(pane);
        }

        public IEnumerator<CustomTaskPane> GetEnumerator() => panes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A pane docked in one Excel window; hidden until the add-in shows it.</summary>
    public sealed class CustomTaskPane
    {
        private readonly Action<CustomTaskPane> changed;
        private bool visible;
        private int width = 300;

        internal CustomTaskPane(UserControl control, string title, object window, Action<CustomTaskPane> changed)
        {
            Control = control;
            Title = title;
            Window = window;
            this.changed = changed;
        }

        public UserControl Control { get; }
        public string Title { get; }
        public object Window { get; }
        public bool Removed { get; internal set; }
        public MsoCTPDockPosition DockPosition { get; set; } = MsoCTPDockPosition.msoCTPDockPositionRight;

        public int Width
        {
            get => width;
            set { width = value; changed(this); }
        }

        public bool Visible
        {
            get => visible;
            set { if (visible == value) return; visible = value; changed(this); }
        }
    }

    /// <summary>The add-in declares no smart tags; the collection only takes part in the life cycle.</summary>
    public sealed class SmartTagCollection : IDisposable
    {
        public void BeginInit() { }
        public void EndInit() { }
        public void Dispose() { }
    }
}

namespace Microsoft.Office.Tools.Excel
{
    /// <summary>Handed to the add-in's constructor by the host.</summary>
    public interface ApplicationFactory : Factory
    {
        CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, object hostItemProvider, string primaryCookie, string identifier, object containerComponent);
        SmartTagCollection CreateSmartTagCollection(IServiceProvider serviceProvider, object hostItemProvider, string primaryCookie, string identifier, object containerComponent);
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    public interface RibbonFactory { }

    public abstract class RibbonCollectionBase
    {
        protected RibbonCollectionBase(RibbonFactory factory) { }
    }
}
