/*
 * Exposes a COM-visible project object that opens, creates and saves a project in the running
 * editor, and hands out VI, component and project-item wrappers for it. Each synchronous COM entry
 * point blocks on a private async helper. The helper moves to the UI thread through
 * COMServerInitializer.LastHost, does the work there, and returns to the background at the
 * captured priority. The project is tied to a composition host by comparing its stored path,
 * ignoring case, with each live host's active project storage path. OpenProject or CreateProject
 * must run first, because they set DocumentManager and _Project, which the other members read. A
 * separate envoy service, built by its factory, clears native VI references before a project
 * closes.
 */
namespace NationalInstruments.LVNXG.COMServer.Interfaces
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;
    using NationalInstruments.Composition;
    using NationalInstruments.Core;
    using NationalInstruments.LVNXG.COMServer.ExternalCode;
    using NationalInstruments.Shell;
    using NationalInstruments.SourceModel;
    using NationalInstruments.SourceModel.Envoys;

    [ExportEnvoyServiceFactory(typeof(IPreProjectCloseService))]
    public class PreProjectCloseServiceFactory : EnvoyServiceFactory
    {
        protected override EnvoyService CreateService()
        {
            // When the COM server has not recorded a host yet, no service is created, so no
            // pre-close cleanup runs for that close.
            return COMServerInitializer.LastHost == null ? null : COMServerInitializer.LastHost.CreateInstance<PreProjectCloseService>();
        }
    }

    internal class PreProjectCloseService : EnvoyService, IPreProjectCloseService
    {
        /// <summary>
        /// Clears the native VI reference list for the storage path of the service's Project and
        /// always returns false; allowPrompts is not read.
        /// </summary>
        public bool PerformPreCloseAction(bool allowPrompts)
        {
            LVNXGApplication.CleanupNativeVIRefList(Project.StoragePath);
            return false;
        }
    }

    [ClassInterface(ClassInterfaceType.None), ComVisible(true)]
    internal sealed class Project : Disposable, ILVNXGProject
    {
        internal const string InterfaceId = "CADCF0B4-4F7B-4E10-9906-E01B08A4256F";
        /// <summary>
        /// Static, so it is shared by every Project instance: only one OpenProject call runs at a
        /// time across all of them.
        /// </summary>
        private static readonly object LockObj = new object();
        private readonly string _projectPath;

        /// <summary>
        /// Requires a non-empty rooted path, for example "C:\p\x" is accepted while "p\x" is
        /// rejected; the path is stored unchanged and later compared ignoring case.
        /// </summary>
        internal Project(string projectPath)
        {
            if (string.IsNullOrEmpty(projectPath))
            {
                throw new ArgumentException(@"Project: Project path is empty.");
            }
            if (!Path.IsPathRooted(projectPath))
            {
                throw new ArgumentException(@"Project: Project path is invalid.");
            }

            this._projectPath = projectPath;
        }

        /// <summary>
        /// Stays null until OpenProject or CreateProject succeeds.
        /// </summary>
        public IDocumentManager DocumentManager { get; private set; }
        
        public void OpenProject()
        {
            try
            {
                lock (LockObj)
                {
                    // Waiting on Result means any failure inside OpenProjectAsync arrives wrapped
                    // in an AggregateException.
                    _ = OpenProjectAsync().Result;
                }
            }
            catch (AggregateException ex)
            {
                // Unwraps to the innermost message, producing "Error thrown in OpenProject -
                // <message>", and keeps the full exception text in Source for COM callers.
                throw new InvalidOperationException(string.Format("Error thrown in {0} - {1}", MethodBase.GetCurrentMethod().Name, ex.GetBaseException().Message)) { Source = ex.ToString() };
            }
            catch (Exception ex)
            {
                // Any other exception is logged to the console and rethrown unchanged.
                Console.WriteLine(ex);
                throw;
            }
        }

        private NationalInstruments.SourceModel.Envoys.Project _Project { get; set; }

        /// <summary>
        /// Reads the project loaded by OpenProject or CreateProject; _Project is null before either
        /// has run.
        /// </summary>
        public string Name => _Project.ProjectFileName;


        /// <summary>
        /// Every access scans the hosts again and blocks on the result; the value is null when no
        /// live host has this project active.
        /// </summary>
        private ICompositionHost Host
        {
            get
            {
                return GetHostInternal().Result;
            }
        }

        /// <summary>
        /// True only when a live host currently has this project active and that host is not
        /// disposed.
        /// </summary>
        public bool IsValid
        {
            get
            {
                ICompositionHost host = GetHostInternal().Result;
                return host != null && !host.IsDisposed;
            }
        }

        /// <summary>
        /// Scans the host list on the UI thread, then returns to the background with the caller's
        /// original priority token.
        /// </summary>
        private async Task<ICompositionHost> GetHostInternal()
        {
            ICompositionHost theHost = null;
            AsyncTaskPriorityToken originalPriorityToken = ActivityHelpers.CurrentThreadPriority;
            await ActivityHelpers.ContinueOnUI(COMServerInitializer.LastHost);
            // Picks the first non-disposed host whose active storage path equals _projectPath
            // ignoring case, so "C:\P\A" matches "c:\p\a".
            foreach (ICompositionHost cHost in COMServerInitializer.LastHost.GetSharedExportedValue<ICompositionHostManager>().Hosts)
            {
                if (cHost.IsDisposed == false)
                {
                    ////The coming line is to stop import VI's into anonymous project while creating new project or extracting new project from a storage
                    if (_projectPath.Equals(cHost.GetSharedExportedValue<IDocumentManager>().ActiveProjectStoragePath, StringComparison.OrdinalIgnoreCase))
                    {
                        theHost = cHost;
                        break;
                    }
                }
            }
            await ActivityHelpers.ContinueOnBackground(COMServerInitializer.LastHost, originalPriorityToken);
            return theHost;
        }

        /// <summary>
        /// Loads, one after another, every envoy in the default build spec that refers to a source
        /// file existing on disk. It returns true on every path, including when there is no default
        /// build spec.
        /// </summary>
        private static async Task<bool> ForceLoadAllComponents(ITargetScopeService targetScope)
        {
            Envoy defaultBuildSpecEnvoy = DefaultComponentHelpers.GetDefaultBuildSpecEnvoy(targetScope);
            if (defaultBuildSpecEnvoy == null)
            {
                return true;
            }
            foreach (Envoy component in defaultBuildSpecEnvoy.Envoys)
            {
                if (component.IsSourceFileReference() &&
                    File.Exists(component.GetFilePath()))
                {
                    //force the envoy to load and lock it so its SourceReferenceChanged event handlers will fire
                    await component.LoadAsync();
                }
            }
            return true;
        }

        /// <summary>
        /// Opens the project through LastHost's document manager, then finds the host that now has
        /// this path active and takes its document manager and project from it.
        /// </summary>
        private async Task<bool> OpenProjectAsync()
        {
            AsyncTaskPriorityToken originalPriorityToken = ActivityHelpers.CurrentThreadPriority;
            await ActivityHelpers.ContinueOnUI(COMServerInitializer.LastHost);

            try
            {
                await COMServerInitializer.LastHost.GetSharedExportedValue<IDocumentManager>().OpenProjectAsync(false, null, _projectPath);

                System.Collections.ObjectModel.ReadOnlyCollection<ICompositionHost> hosts = COMServerInitializer.LastHost.GetSharedExportedValue<ICompositionHostManager>().Hosts;
                foreach (ICompositionHost cHost in hosts)
                {
                    if (cHost.IsDisposed == false)
                    {
                        ////The coming line is to stop import VI's into anonymous project while creating new project or extracting new project from a storage
                        if (_projectPath.Equals(cHost.GetSharedExportedValue<IDocumentManager>().ActiveProjectStoragePath, StringComparison.OrdinalIgnoreCase))
                        {
                            DocumentManager = cHost.GetSharedExportedValue<IDocumentManager>();
                            _Project = DocumentManager.ActiveProject;
                            // Loads components for every child target scope in turn before leaving
                            // the host loop.
                            foreach (ITargetScopeService targetScope in _Project.ChildScopes)
                            {
                                await ForceLoadAllComponents(targetScope);
                            }
                            break;
                        }
                    }
                }

                // No host matched the path. The exception is logged and rethrown by the catch
                // below and reaches OpenProject wrapped, where it becomes an
                // InvalidOperationException.
                if (this.DocumentManager == null)
                {
                    throw new FileNotFoundException(@"Project File not found", _projectPath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }

            // Reached only on success; when an exception is thrown, the switch back to the
            // background is skipped.
            await ActivityHelpers.ContinueOnBackground(COMServerInitializer.LastHost, originalPriorityToken);
            return true;
        }

        public void ShowProject()
        {
            throw new NotSupportedException();
        }

        public void CreateProject()
        {
            // Unlike OpenProject, this takes no lock and does not translate exceptions, so
            // failures surface to the caller as an AggregateException.
            _ = CreateProjectAsync().Result;
        }

        private async Task<bool> CreateProjectAsync()
        {
            AsyncTaskPriorityToken originalPriorityToken = ActivityHelpers.CurrentThreadPriority;
            await ActivityHelpers.ContinueOnUI(COMServerInitializer.LastHost);

            ProjectCreateInfo info = new ProjectCreateInfo(false, _projectPath, null);
            //Workaround to take care of a defect with NewProjectAsync. When using "non-RBF project", storagePath got to the default value and does not respect '_projectPath'. 
            var host = await COMServerInitializer.LastHost.GetSharedExportedValue<IDocumentManager>().NewProjectAsync(info);
            // Uses the document manager of the host returned by NewProjectAsync, not LastHost's
            // own.
            IDocumentManager documentManager = host.GetSharedExportedValue<IDocumentManager>();
            // The storage path change runs in a NoUndo transaction that is committed only after
            // the save completes; if SaveAsync throws, the transaction is disposed without a
            // commit.
            using (IActiveTransaction transaction = documentManager.ActiveProject.TransactionManager.BeginTransaction("Set Project Path", TransactionPurpose.NoUndo))
            {
                documentManager.ActiveProject.StoragePath = _projectPath;
                //Save project with storage path set
                await documentManager.ActiveProject.SaveAsync();
                transaction.Commit();
            }

            await ActivityHelpers.ContinueOnBackground(COMServerInitializer.LastHost, originalPriorityToken);

            // These fields are set only after the switch back to the background thread, so they
            // stay null if any earlier step throws.
            this.DocumentManager = documentManager;
            _Project = documentManager.ActiveProject;
            return true;
        }

        public ILVNXGVI GetVI(string viName)
        {
            try
            {
                // Passes an empty target name because an existing VI is opened by name alone.
                VI vi = new VI(Host, DocumentManager, string.Empty, viName);
                vi.OpenVI();
                return vi;
            }
            catch (AggregateException ex)
            {
                throw new InvalidOperationException(string.Format("Error thrown in {0} - {1}", MethodBase.GetCurrentMethod().Name, ex.GetBaseException().Message)) { Source = ex.ToString() };
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        public ILVNXGVI CreateVI(string targetName, string viName)
        {
            try
            {
                // "This Computer" in any casing maps to "DevSystem"; any other target name is
                // passed through. Both branches then create the VI and save the project. A null
                // targetName throws here and is logged and rethrown by the general handler.
                if (targetName.ToLower().Equals(@"this computer"))
                {
                    targetName = @"DevSystem";

                    VI vi = new VI(Host, DocumentManager, targetName, viName);
                    vi.CreateVI();

                    // Saves the whole project synchronously so the new VI is written to disk
                    // before it is returned.
                    _ = SaveProjectAsync().Result;

                    return vi;
                }
                else
                {
                    VI vi = new VI(Host, DocumentManager, targetName, viName);
                    vi.CreateVI();

                    _ = SaveProjectAsync().Result;

                    return vi;
                }
            }
            catch (AggregateException ex)
            {
                throw new InvalidOperationException(string.Format("Error thrown in {0} - {1}", MethodBase.GetCurrentMethod().Name, ex.GetBaseException().Message)) { Source = ex.ToString() };
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        public ILVNXGVI AddVI(string targetName, string viPath)
        {
            try
            {
                // Same target mapping as CreateVI; the braced block after it runs for every
                // target.
                if (targetName.ToLower().Equals(@"this computer"))
                {
                    targetName = @"DevSystem";
                }
                {
                    VI vi = new VI(Host, DocumentManager, targetName, viPath);
                    vi.AddVI();

                    _ = SaveProjectAsync().Result;

                    return vi;
                }
            }
            catch (AggregateException ex)
            {
                throw new InvalidOperationException(string.Format("Error thrown in {0} - {1}", MethodBase.GetCurrentMethod().Name, ex.GetBaseException().Message)) { Source = ex.ToString() };
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Resolves Host afresh for each thread switch, which rescans the hosts each time.
        /// </summary>
        private async Task<bool> SaveProjectAsync()
        {
            AsyncTaskPriorityToken originalPriorityToken = ActivityHelpers.CurrentThreadPriority;
            await ActivityHelpers.ContinueOnUI(Host);

            await DocumentManager.ActiveProject.SaveAsync();

            await ActivityHelpers.ContinueOnBackground(Host, originalPriorityToken);
            return true;
        }

        public ILVNXGProjectItems GetProjectItems()
        {
            // Wraps the current host, document manager and loaded project; nothing is enumerated
            // until the wrapper is used.
            ProjectItems projectItems = new ProjectItems(Host, DocumentManager, _Project);
            return projectItems;
        }

        public void ShowWindow()
        {
            // Restores the process's main window if it is minimized, then brings it to the
            // foreground.
            Process cProcess = Process.GetCurrentProcess();
            if (NativeMethods.IsIconic(cProcess.MainWindowHandle))
            {
                NativeMethods.ShowWindowAsync(cProcess.MainWindowHandle, NativeMethods.SW_RESTORE);
            }
            NativeMethods.SetForegroundWindow(cProcess.MainWindowHandle);
        }

        public ILVNXGComponent GetComponent(string targetName, string componentNameorPath)
        {
            try
            {
                // Same "this computer" mapping as CreateVI; the component is opened without saving
                // the project.
                if (targetName.ToLower().Equals(@"this computer"))
                {
                    targetName = @"DevSystem";

                    Component component = new Component(Host, DocumentManager, targetName, componentNameorPath);
                    component.OpenComponent();
                    return component;
                }
                else
                {
                    Component component = new Component(Host, DocumentManager, targetName, componentNameorPath);
                    component.OpenComponent();
                    return component;
                }
            }
            catch (AggregateException ex)
            {
                throw new InvalidOperationException(string.Format("Error thrown in {0} - {1}", MethodBase.GetCurrentMethod().Name, ex.GetBaseException().Message)) { Source = ex.ToString() };
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }
    }
}
