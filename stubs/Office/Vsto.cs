// Stand-in for the VSTO runtime (Microsoft.Office.Tools, Microsoft.Office.Tools.Outlook,
// Microsoft.VisualStudio.Tools.Applications.Runtime), written for the GaldeBex add-in's tests and
// host: the add-in base class its generated code builds on, and a public way to start and stop it.
using System;
using OL = Microsoft.Office.Interop.Outlook;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index) { Index = index; }
        public int Index { get; private set; }
    }
}

namespace Microsoft.Office.Tools
{
    /// <summary>The cached-data service of a document; add-ins have none (DataHost is null).</summary>
    public interface ICachedDataHost
    {
        bool IsCacheInitialized { get; }
        void FillCachedData(object component);
        void StartCaching(object component, string memberName);
        void StopCaching(object component, string memberName);
        bool IsCached(object component, string memberName);
        bool NeedsFill(object component, string memberName);
    }

    /// <summary>The add-in's task panes; the stand-in shows none.</summary>
    public class CustomTaskPaneCollection : IDisposable
    {
        internal CustomTaskPaneCollection() { }
        public void BeginInit() { }
        public void EndInit() { }
        public void Dispose() { }
    }
}

namespace Microsoft.Office.Tools.Outlook
{
    /// <summary>What the host hands the add-in: made by the host with its Outlook Application.</summary>
    public class Factory
    {
        private Microsoft.Office.Tools.Ribbon.RibbonFactory _ribbonFactory;

        public Factory(OL.Application application)
        {
            Application = application;
        }

        public OL.Application Application { get; private set; }

        public Microsoft.Office.Tools.Ribbon.RibbonFactory GetRibbonFactory()
        {
            return _ribbonFactory ?? (_ribbonFactory = new Microsoft.Office.Tools.Ribbon.RibbonFactory(this));
        }

        public CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, object hostItemProvider,
            string primaryCookie, string identifier, object containerComponent)
        {
            return new CustomTaskPaneCollection();
        }
    }

    /// <summary>
    /// The base of ThisAddIn. The host runs it with <see cref="RunStartup"/> and
    /// <see cref="RunShutdown"/>; while started, the add-in's ribbons appear in inspectors.
    /// </summary>
    public abstract class OutlookAddInBase
    {
        private readonly Factory _factory;
        private bool _started;

        protected OutlookAddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            _factory = factory;
        }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected ICachedDataHost DataHost { get { return null; } }

        protected virtual void Initialize() { }
        protected virtual void InitializeDataBindings() { }
        protected virtual void FinishInitialization() { }

        protected virtual void OnStartup()
        {
            OL.Raise.Each(Startup, "AddIn.Startup", h => ((EventHandler)h)(this, EventArgs.Empty));
        }

        protected virtual void OnShutdown()
        {
            OL.Raise.Each(Shutdown, "AddIn.Shutdown", h => ((EventHandler)h)(this, EventArgs.Empty));
        }

        /// <summary>The host's Outlook Application (the only host item an Outlook add-in gets).</summary>
        protected T GetHostItem<T>(Type type, string primaryCookie)
        {
            return (T)(object)_factory.Application;
        }

        public void BeginInit() { }
        public void EndInit() { }

        /// <summary>Host: loads the add-in as Outlook does (Initialize, data bindings, then Startup).</summary>
        public void RunStartup()
        {
            if (_started) throw new InvalidOperationException("The add-in is already started.");
            _started = true;
            Initialize();
            InitializeDataBindings();
            _factory.Application.AddIns.Add(this);
            FinishInitialization();
        }

        /// <summary>Host: unloads the add-in as Outlook does when it quits (Shutdown).</summary>
        public void RunShutdown()
        {
            if (!_started) throw new InvalidOperationException("The add-in is not started.");
            _started = false;
            OnShutdown();
            _factory.Application.AddIns.Remove(this);
        }
    }
}
