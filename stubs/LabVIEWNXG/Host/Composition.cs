// Stand-in for LabVIEW NXG (not the real product): composition hosts over MEF and the host manager (shell host first, then one per project).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using System.Reflection;
using NationalInstruments.Shell;

namespace NationalInstruments.Composition
{
    public interface ICompositionHost
    {
        bool IsDisposed { get; }

        T GetSharedExportedValue<T>();

        IEnumerable<Lazy<T>> GetExports<T>();

        T CreateInstance<T>();

        void BeginInvoke(Action action, string activityName);
    }

    public interface ICompositionHostManager
    {
        ReadOnlyCollection<ICompositionHost> Hosts { get; }

        ICompositionHost GetFirstHost(object context);
    }

    public sealed class CompositionHostManager : ICompositionHostManager
    {
        private readonly List<ICompositionHost> _hosts = new List<ICompositionHost>();

        public ReadOnlyCollection<ICompositionHost> Hosts
        {
            get
            {
                lock (_hosts)
                {
                    return _hosts.ToList().AsReadOnly();
                }
            }
        }

        public ICompositionHost GetFirstHost(object context) => Hosts.FirstOrDefault();

        internal void Add(ICompositionHost host)
        {
            lock (_hosts)
            {
                _hosts.Add(host);
            }
        }

        internal void Remove(ICompositionHost host)
        {
            lock (_hosts)
            {
                _hosts.Remove(host);
            }
        }
    }

    // One host per window: the shell's, and one for each opened or created project. Each serves its own
    // document manager and the shared host manager; everything else comes from its MEF container.
    public sealed class CompositionHost : ICompositionHost, IDisposable
    {
        private readonly CompositionContainer _container;

        private CompositionHost(CompositionHostManager manager, ComposablePartCatalog catalog)
        {
            Manager = manager;
            Catalog = catalog;
            _container = new CompositionContainer(catalog);
            DocumentManager = new DocumentManager(this);
            manager.Add(this);
        }

        public static CompositionHost InitializeNew(params Assembly[] assemblies)
        {
            var catalog = new AggregateCatalog(assemblies.Distinct().Select(a => new AssemblyCatalog(a)));
            return new CompositionHost(new CompositionHostManager(), catalog);
        }

        internal CompositionHostManager Manager { get; }

        internal ComposablePartCatalog Catalog { get; }

        public DocumentManager DocumentManager { get; }

        public bool IsDisposed { get; private set; }

        internal CompositionHost CreateProjectHost() => new CompositionHost(Manager, Catalog);

        public T GetSharedExportedValue<T>()
        {
            object value;
            if (typeof(T) == typeof(ICompositionHostManager))
            {
                value = Manager;
            }
            else if (typeof(T) == typeof(IDocumentManager) || typeof(T) == typeof(DocumentManager))
            {
                value = DocumentManager;
            }
            else if (typeof(T) == typeof(ICompositionHost))
            {
                value = this;
            }
            else
            {
                return _container.GetExportedValueOrDefault<T>();
            }
            return (T)value;
        }

        public IEnumerable<Lazy<T>> GetExports<T>() => _container.GetExports<T>();

        public T CreateInstance<T>()
        {
            var instance = (T)Activator.CreateInstance(typeof(T), true);
            _container.SatisfyImportsOnce(instance);
            return instance;
        }

        public void BeginInvoke(Action action, string activityName)
        {
            // activityName is ignored, and the action runs at once on the calling thread before
            // BeginInvoke returns. LabVIEW NXG queues the action to run later on its UI thread.
            action();
        }

        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }
            IsDisposed = true;
            Manager.Remove(this);
            _container.Dispose();
        }
    }
}
