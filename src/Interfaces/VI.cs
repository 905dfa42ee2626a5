/*
 * Wraps one VI of the active project for COM clients. The constructor records either a
 * '::'-separated qualified name or a file path, and OpenVI, CreateVI or AddVI must then bind
 * _viDocument, which every property and later method reads. Each async helper saves the thread
 * priority, hops to the UI thread through ActivityHelpers for source-model work, then hops back,
 * while the public COM members block on these tasks with Wait or Result. ExecuteVI deploys and
 * runs the VI, caching native component and VI handles. Those handles are closed through
 * LVNXGApplication.NativeCInterface by disposal, the finalizer and CleanupRuntimeReferences.
 */
using System;
using System.IO;
using NationalInstruments.Shell;
using NationalInstruments.Core;
using NationalInstruments.VI.Design;
using System.Linq;
using System.Runtime.InteropServices;
using NationalInstruments.SourceModel.Envoys;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel.Composition;
using NationalInstruments.LVNXG.COMServer.Interfaces;
using NationalInstruments.LVNXG.COMServer.ExternalCode;
using NationalInstruments.ComponentEditor.SourceModel;
using NationalInstruments.Compiler;
using NationalInstruments.NativeTarget;
using NationalInstruments.NativeTarget.Compiler;
using System.Reflection;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.SourceModel;
using NationalInstruments.CommonModel;
using System.Diagnostics;
using System.Windows;
using NationalInstruments.MocCommon.SourceModel;
using NationalInstruments.Composition;



namespace NationalInstruments.LVNXG.COMServer.Interfaces
{
    /// <summary>
    /// An internal implementation of ILVNXGVI
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    internal sealed class VI : Disposable, ILVNXGVI
    {
        internal const string InterfaceId = "2CCE0CA8-3F86-4F34-8A67-85661C8ABC36";
        internal const string ShowFrontPanelOptionsInterfaceId = "384AC9D4-90E5-44A5-BA97-52602F710468";
        internal const string VIStatesInterfaceId = "3367D166-BE0E-4F7E-AF39-454B22CD9E3D";

        private readonly ICompositionHost _host;
        private readonly IDocumentManager _documentManager;
        /// <summary>
        /// Bound by OpenVI, CreateVI or AddVI; the properties and ILVNXGVI methods dereference it
        /// without a null check, so one of those calls must have succeeded first.
        /// </summary>
        private VIDocument _viDocument;
       
        /// <summary>
        /// Assigned in the constructor only for the '::' form; AddVIAsync replaces it with the
        /// bound document's absolute name, and OpenVIAsync, CreateVIAsync and IsValidAsync look
        /// documents up by it.
        /// </summary>
        private QualifiedName _qualifiedName;
        /// <summary>
        /// Copy produced by ScriptEngine for reentrant or preallocated-clone VIs; ExecuteVI
        /// rebuilds it when it is null or its envoy no longer reports a valid state.
        /// </summary>
        private VIDocument _scriptedVIDocument;

        /// <summary>
        /// Native handles resolved on the first ExecuteVIAsync run; while this is Invalid, each run
        /// deploys first and the dispose path skips closing.
        /// </summary>
        private ComponentReference _componentReference;
        private VIReference _viReference;

        #region Internal Properties
        public string TargetName { get; }
        public string Name { get; set; }
        /// <summary>
        /// Stays empty unless the constructor received a path rather than a qualified name.
        /// </summary>
        private readonly string _viPath = string.Empty;
        #endregion

        #region Constructors
        /// <summary>
        /// Null or empty input throws. Example: 'P::T::C.gcomp::F.gvi' splits into four identifiers
        /// and TargetName becomes 'T', ignoring targetName; a path such as 'D:\dir\F.gvi' is kept
        /// whole, Name becomes 'F.gvi' and TargetName comes from the argument.
        /// </summary>
        internal VI(ICompositionHost host, IDocumentManager docManger, string targetName, string viNameorPath)
        {
            _host = host;
            _documentManager = docManger;

            if (String.IsNullOrEmpty(viNameorPath))
            {
                throw new ArgumentException("Open VI: VI name or path is empty.");
            }

            if (viNameorPath.Contains("::"))
            {
                Name = viNameorPath;
                // Because the string contains '::', the split always yields at least two segments,
                // so ElementAt(1) exists, though it may be empty, as in 'F::' giving an empty
                // target name; StringSplitOptions.None keeps such empty segments.
                _qualifiedName = new QualifiedName(Name.Split(new string[] { "::" }, StringSplitOptions.None));
                TargetName = _qualifiedName.Identifiers.ElementAt(1);
            }
            else
            {
                _viPath = viNameorPath;
                Name = System.IO.Path.GetFileName(_viPath);
                TargetName = targetName;
            }
        }
        /// <summary>
        /// Uses the same release routine as Dispose, CleanupRuntimeReferences and the finalizer.
        /// </summary>
        internal void CleanupUnmanagedResources()
        {
            DisposeUnmanagedResources_Internal();
        }

        protected override void DisposeUnmanagedResources()
        {
            DisposeUnmanagedResources_Internal();
            base.DisposeUnmanagedResources();
        }

        private void DisposeUnmanagedResources_Internal()
        {
            try
            {
                // Only the component handle is tested, because ExecuteVIAsync sets the VI handle
                // only after a valid component handle. The VI handle, which was obtained from the
                // component handle, is closed first. Both are then reset to Invalid, so a repeated
                // call skips this block.
                if (_componentReference != ComponentReference.Invalid && LVNXGApplication.NativeCInterface != null)
                {
                    LVNXGApplication.NativeCInterface.CloseVIReference(ref _viReference);
                    LVNXGApplication.NativeCInterface.CloseComponentReference(ref _componentReference);
                    _viReference = NationalInstruments.ExecutionFramework.VIReference.Invalid;
                    _componentReference = ComponentReference.Invalid;
                }
                // Runs whether or not native handles were open; any failure here, including one
                // from reading Path, is written to the console and swallowed, so disposal and
                // finalization do not throw.
                LVNXGApplication.CleanupNativeCOMRefList(Path);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        public void CleanupRuntimeReferences()
        {
            DisposeUnmanagedResources_Internal();
        }
        #endregion

        #region Destructors
        /// <summary>
        /// Releases the native handles even if the COM client never disposes the object.
        /// </summary>
        ~VI()
        {
            DisposeUnmanagedResources_Internal();
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// Static, so OpenVI calls are serialized across every VI instance; CreateVI and AddVI do
        /// not take this lock.
        /// </summary>
        private readonly static object LockObj = new object();

        internal void OpenVI()
        {
            try
            {
                lock (LockObj)
                {
                    // Blocks the calling COM thread until the UI-thread work finishes; a failure
                    // arrives as an AggregateException, which is logged and rethrown unchanged.
                    OpenVIAsync().Wait();

                    // Registers this instance under its project's storage path so LVNXGApplication
                    // can clean it up later.
                    LVNXGApplication.AddVIRefforCleanup(_viDocument.Envoy.Project.StoragePath, this);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        internal void CreateVI()
        {
            try
            {                 
                    CreateVIAsync().Wait();
                    LVNXGApplication.AddVIRefforCleanup(_viDocument.Envoy.Project.StoragePath, this);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Unlike OpenVI and CreateVI, there is no catch here; AddVIAsync logs, and the
        /// AggregateException from Wait reaches the caller.
        /// </summary>
        internal void AddVI()
        {
             AddVIAsync().Wait();
             LVNXGApplication.AddVIRefforCleanup(_viDocument.Envoy.Project.StoragePath, this);
        }

        /// <summary>
        /// Matches a project child scope whose name equals TargetName taken as a single-segment
        /// qualified name.
        /// </summary>
        private bool IsTargetScope(IQualifiedScope scope)
        {
            return scope.Name == new QualifiedName(TargetName);
        }

        /// <summary>
        /// Filter OpenVIAsync uses to find an already open document for _qualifiedName by comparing
        /// it with the document's absolute qualified name.
        /// </summary>
        private bool IsQualifiedNameEndingOf(Document document)
        {
            return _qualifiedName.MatchesAllOrEndingSegmentOf(document.Envoy.MakeAbsoluteQualifiedName());
        }

        /// <summary>
        /// Adds a new VI named by _qualifiedName to the active project, binds and saves it, all on
        /// the UI thread inside a user-initiated transaction. The transaction is committed only
        /// after the save returns; an exception leaves it disposed without commit and is logged and
        /// rethrown.
        /// </summary>
        private async Task<bool> CreateVIAsync()
        {
            try
            {
                // schedule 'UI thread' task already starts a background priority task, 
                // so we need to restore the current thread's priority before continuing
                AsyncTaskPriority savedPriority = ActivityHelpers.CurrentThreadPriority.Priority;
                await ActivityHelpers.ContinueOnUI(_host, "CreateVIAsync");

                // The transaction and the locked source file are both disposed at the end of their
                // using blocks, the file before the commit.
                using (var trans = _documentManager.ActiveProject.TransactionManager.BeginTransaction("Create New VI", TransactionPurpose.UserInitiated))
                {
                    using (ILockedSourceFile lsf = _documentManager.ActiveProject.AddNewVI(_qualifiedName))
                    {
                        _viDocument = (VIDocument)_documentManager.BindDocument(lsf.Envoy);
                        _viDocument.Save();
                    }
                    trans.Commit();
                }

                // Restores the priority saved before the UI hop, because scheduling the UI task
                // started a background-priority task.
                await ActivityHelpers.ContinueOnBackground(_host, savedPriority, "CreateVIAsync");

                // A null document leaves nothing bound and is reported as a missing file carrying
                // the VI name.
                if (_viDocument == null)
                {
                    throw new System.IO.FileNotFoundException("CreateVIAsync error - File name: " + Name);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }

            return true;
        }

        /// <summary>
        /// Adds an existing VI file at _viPath to the component folder named in that path, under
        /// the target scope named TargetName. It then opens the file's document and saves all
        /// documents. A missing file, target scope or component ends in an exception that is logged
        /// and rethrown.
        /// </summary>
        private async Task<bool> AddVIAsync()
        {
            try
            {
                // schedule 'UI thread' task already starts a background priority task, 
                // so we need to restore the current thread's priority before continuing
                AsyncTaskPriority savedPriority = ActivityHelpers.CurrentThreadPriority.Priority;
                await ActivityHelpers.ContinueOnUI(_host, "AddVIAsync");

                // When the file does not exist, nothing is bound and the null check after
                // switching back throws FileNotFoundException.
                if (File.Exists(_viPath))
                {
                    var itsTargetScope = (ITargetScopeService)_documentManager.ActiveProject.ChildScopes.FirstOrDefault(this.IsTargetScope);
                    if (itsTargetScope == null)
                    {
                        throw new NullReferenceException(String.Format("Unable to obtain TargetScope for Component under target - {0}", TargetName));
                    }
                    // Example: 'D:\P\C.gcomp\Sub\F.gvi' splits into segments. 'C.gcomp' is the
                    // first segment containing 'gcomp', so componentName becomes 'C.gcomp' and
                    // fileNamewithNamespace becomes 'C'. 'Sub' is then appended to give 'C\Sub',
                    // and 'F.gvi' is skipped because it contains 'gvi'. Segments before the
                    // component are ignored.
                    var paths = _viPath.Split(System.IO.Path.DirectorySeparatorChar);
                    var componentName = String.Empty;
                    var fileNamewithNamespace = String.Empty;

                    foreach (var fileName in paths)
                    {
                        if (componentName.IsEmpty())
                        {
                            if (fileName.Contains("gcomp"))
                            {
                                componentName = fileName;
                                fileNamewithNamespace = System.IO.Path.GetFileNameWithoutExtension(componentName);
                            }
                        }
                        else
                        {
                            if (!fileName.Contains("gvi"))
                                fileNamewithNamespace = System.IO.Path.Combine(fileNamewithNamespace, fileName);
                        }
                    }
                    var itsBuildSpec = itsTargetScope.GetDefaultBuildSpecEnvoy();
                    // Looks up the component in the target's default build spec by exact name,
                    // such as 'C.gcomp'.
                    var dst = itsBuildSpec.Envoys.FirstOrDefault(e => e.Name.Equals(componentName));

                    if (dst == null)
                    {
                        throw new NullReferenceException(String.Format("Unable to obtain Component - {0} under target - {1}", componentName, TargetName));
                    }
                    // Loads the component before its definition is read below and releases the
                    // lock at once; a null locked file throws.
                    using (var lsf = await dst.LoadAsync())
                    {
                        if (lsf == null)
                        {
                            throw new ArgumentNullException("lsf");
                        }
                    }

                    var componentDefinition = (ComponentDefinition)dst.ReferenceDefinition;
                    // Because && binds tighter than ||, a namespace is taken either when its name
                    // is single and fileNamewithNamespace is empty, or when its relative
                    // dependency name equals the folder segments. For example, 'C\Sub' is compared
                    // as the two-segment name C, Sub. With no match, the root namespace is used
                    // below.
                    var dfileParentNamespace = componentDefinition.GetDescendantComponentNamespaces().FirstOrDefault(compNamespace => compNamespace.Name.IsSingle && fileNamewithNamespace.IsEmpty() || compNamespace.MakeRelativeDependencyName() == new QualifiedName(fileNamewithNamespace.Split(System.IO.Path.DirectorySeparatorChar)));

                    Envoy relFile;
                    using (var action = _documentManager.ActiveProject.TransactionManager.BeginTransaction("Create New VI", TransactionPurpose.Other))
                    {
                        var config = componentDefinition.GetOrCreateDefaultComponentConfigurationReference();
                        var def = dfileParentNamespace ?? componentDefinition.RootNamespace;
                        // The file is added inside its own transaction, which is committed before
                        // the document is opened.
                        relFile = config.AddExistingFile(def, _viPath);
                        action.Commit();
                    }

                    if (relFile != null)
                    {
                        // The load is awaited and its lock released at once, so the file is loaded
                        // before EditDocument opens it.
                        using (await relFile.LoadAsync())
                        {
                        }

                        _viDocument = (VIDocument)relFile.EditDocument();
                        // Replaces _qualifiedName, which the path constructor leaves unassigned,
                        // so IsValid and other name lookups use the added file's absolute name.
                        _qualifiedName = _viDocument.Envoy.MakeAbsoluteQualifiedName();

                        await _documentManager.SaveAllAsync();
                    }
                }                

                await ActivityHelpers.ContinueOnBackground(_host, savedPriority, "AddVIAsync");

                if (_viDocument == null)
                {
                    throw new System.IO.FileNotFoundException("AddVIAsync error -  File not found: " + _viPath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex); throw;
            }

            return true;
        }

        /// <summary>
        /// Reuses an already open document matching _qualifiedName. Otherwise it loads the envoy by
        /// that name, takes its document and waits for compilation. Since _qualifiedName is
        /// assigned in the constructor only for the '::' form, this lookup relies on that form.
        /// </summary>
        private async Task<bool> OpenVIAsync()
        {
            try
            {
                // schedule 'UI thread' task already starts a background priority task, 
                // so we need to restore the current thread's priority before continuing
                AsyncTaskPriority savedPriority = ActivityHelpers.CurrentThreadPriority.Priority;
                await ActivityHelpers.ContinueOnUI(_host, "OpenVIAsync");

                var allOpenDocuments = _documentManager.OpenDocuments.Where(IsQualifiedNameEndingOf);

                // With several matches, the first in OpenDocuments order wins.
                var document = allOpenDocuments.FirstOrDefault();
                if (document == null)
                {
                    var viEnvoy = await _documentManager.LoadEnvoyAsync(_qualifiedName);

                    if (viEnvoy == null)
                    {
                        throw new ArgumentException("LoadEnvoyAsync: Error opening document:" + _qualifiedName);
                    }

                    document = viEnvoy.GetDocument();

                    // Only a newly loaded VI is waited on; an already open one is returned without
                    // waiting for compilation.
                    await viEnvoy.WaitForVIToCompileAsync();
                }

                await ActivityHelpers.ContinueOnBackground(_host, savedPriority, "OpenVIAsync");
                // Assigned after returning to background, so a failure anywhere above leaves the
                // previous value in place.
                _viDocument = (VIDocument)document;

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }

            return true;
        }




        /// <summary>
        /// Reads ActiveProject on the UI thread and, unlike the other helpers, does not switch back
        /// or restore the priority; GetChecksumAsync continues from here.
        /// </summary>
        private async Task<NationalInstruments.SourceModel.Envoys.Project> GetProjectAsync()
        {
            await ActivityHelpers.ContinueOnUI(_host, "GetProjectAsync");
            return _documentManager.ActiveProject;
        }

        /// <summary>
        /// Checks run in this order. No execution service or any warning means Busy, and errors
        /// mean Broken. An incomplete compile, or a NullReferenceException while asking, also means
        /// Busy. Only then is the active clone's execution state read: no executable counts as
        /// Idle, and a state that is not idle, running top level or reserved stays Unknown.
        /// </summary>
        private async Task<LVNXGVIStates> GetExecutionState(DataflowDocument viDocument)
        {                                 
            Verifier.VerifyArgumentIsNotNull(viDocument, nameof(viDocument));
            var returnResult = LVNXGVIStates.Unknown;

            // schedule 'UI thread' task already starts a background priority task, 
            // so we need to restore the current thread's priority before continuing
            AsyncTaskPriority savedPriority = ActivityHelpers.CurrentThreadPriority.Priority;
            await ActivityHelpers.ContinueOnUI(_host, "GetExecutionState");

            CompilerService cs = CompilerServiceHelper.GetCompilerService(viDocument.Envoy);
            var executionService = viDocument.QueryFunctionExecutionService();

            if (executionService == null)
            {
                returnResult = LVNXGVIStates.Busy;
            }
            else if (executionService.HasErrors())
            {
                returnResult = LVNXGVIStates.Broken;
            }
            else if (executionService.HasMessages(MessageSeverity.Warning, cs.DefaultSpecAndQName))
            {
                returnResult = LVNXGVIStates.Busy;
            }
            else
            {
                try
                {
                    //Check if compiling.
                    SemanticRevisionId resourcesDependencyChecksum;
                    if (!cs.IsCompileComplete(out resourcesDependencyChecksum))
                    {
                        returnResult = LVNXGVIStates.Busy;
                    }
                }
                catch (NullReferenceException)
                {
                    returnResult = LVNXGVIStates.Busy;
                }

                if (returnResult == LVNXGVIStates.Unknown)
                {
                    var executableFunction = viDocument.GetExecutableFunction(viDocument.ActiveClonePath);
                    if (executableFunction != null)
                    {
                        if (executableFunction.CurrentSimpleExecutionState.IsIdle())
                        {
                            // Even when idle, any pending compile is awaited before Idle is
                            // reported.
                            await viDocument.Envoy.WaitForVIToCompileAsync();
                            returnResult = LVNXGVIStates.Idle;
                        }
                        else if (executableFunction.CurrentSimpleExecutionState.IsRunningTopLevel())
                        {
                            returnResult = LVNXGVIStates.Running;
                        }
                        else if (executableFunction.CurrentSimpleExecutionState.IsReserved())
                        {
                            returnResult = LVNXGVIStates.Reserved;
                        }
                    }
                    else
                    {
                        returnResult = LVNXGVIStates.Idle;
                    }
                }
            }

            await ActivityHelpers.ContinueOnBackground(_host, savedPriority, "GetExecutionState");
            return returnResult;
        }
        #endregion

        #region ILVNXGVI's Properties
        /// <summary>
        /// Reads the storage path under the model read lock.
        /// </summary>
        public string Path
        {
            get
            {
                using (_viDocument.VirtualInstrument.AcquireModelReadLock())
                {
                    return _viDocument.StoragePath;
                }
            }
        }

        public string Description
        {
            get
            {
                try
                {
                    // Result blocks the COM thread. A failure arrives as an AggregateException and
                    // is rethrown as InvalidOperationException, carrying the innermost message
                    // and, in Source, the full aggregate text; the method name here reads
                    // 'get_Description'.
                    return GetVIDesc_Internal().Result;

                }
                catch (AggregateException aggEx)
                {
                    throw new InvalidOperationException($"Error thrown in {MethodBase.GetCurrentMethod().Name} - {aggEx.GetBaseException().Message}") { Source = aggEx.ToString() };
                }
                catch (Exception genEx)
                {
                    Console.WriteLine(genEx);
                    throw;
                }

            }
        }

        private async Task<string> GetVIDesc_Internal()
        {
            try
            {
                // schedule 'UI thread' task already starts a background priority task, 
                // so we need to restore the current thread's priority before continuing
                AsyncTaskPriority savedPriority = ActivityHelpers.CurrentThreadPriority.Priority;
                await ActivityHelpers.ContinueOnUI(_host, "GetVIDesc_Internal");

                var valueDictionary = _viDocument.VirtualInstrument.GetAllProperties();
                // Matches the property key 'UserDescription' ignoring case; a missing key or a
                // non-string value yields null.
                var desc = valueDictionary.FirstOrDefault(v => v.Key.Name.Equals("UserDescription", StringComparison.OrdinalIgnoreCase)).Value as string;

                await ActivityHelpers.ContinueOnBackground(_host, savedPriority, "GetVIDesc_Internal");
                return desc;

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        public int Checksum
        {
            get
            {
                try
                {
                    return GetChecksumAsync().Result;
                }
                catch (AggregateException aggEx)
                {
                    throw new InvalidOperationException($"Error thrown in {MethodBase.GetCurrentMethod().Name} - {aggEx.GetBaseException().Message}") { Source = aggEx.ToString() };
                }
                catch (Exception genEx)
                {
                    Console.WriteLine(genEx);
                    throw;
                }
            }
        }

        /// <summary>
        /// Starts a compile of the VI and waits on its progress token. It then reads the connector
        /// pane checksum from the project's persistent signature cache, under the compiler's
        /// default spec and name. The cast requires a NativeCompileSignature; any failure is logged
        /// and rethrown.
        /// </summary>
        private async Task<int> GetChecksumAsync()
        {
            try
            {
                var project = await GetProjectAsync();
                var cache = project.GetPersistentCache();
                var viCompilerService = _viDocument.Envoy.GetCompilerService();
                var cancellationToken = new CompileCancellationToken();
                var progressToken = new ProgressToken();
                viCompilerService.AsynchronousCompile(null, _viDocument.Envoy, cancellationToken, progressToken);
                await progressToken.WaitAsync(cancellationToken);
                return ((NativeCompileSignature)cache.SignatureCache[viCompilerService.DefaultSpecAndQName].
                    CompileSignature).ConnectorPaneChecksum;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }
        
        /// <summary>
        /// Unlike Description and Checksum, an AggregateException from Result reaches the caller
        /// untranslated.
        /// </summary>
        public LVNXGVIStates State
        {
            get 
            {
                return GetExecutionState(_viDocument).Result;
            }
        }

        public string URL
        {
            get
            {
                // Returns the envoy's relative storage path, read under the envoy's model read
                // lock.
                using (_viDocument.Envoy.AcquireModelReadLock())
                {
                    return _viDocument.Envoy.RelativeStoragePath;
                }
            }
        }

        public string URLAbsQualifiedName
        {
            get
            {
                using (_viDocument.Envoy.AcquireModelReadLock())
                {
                    // Takes the absolute qualified name under the envoy's read lock and returns
                    // its user-visible string form.
                    var qualifiedName = _viDocument.Envoy.MakeAbsoluteQualifiedName();

                    return qualifiedName.ToUserVisibleString();
                }
            }
        }
        #endregion

        #region ILVNXGVI  methods
        public ILVNXGConnectedTerminals GetConnectedTerminals()
        {
            // Returns a new wrapper over the bound document on each call.
            return new ConnectedTerminals(_host, _documentManager, _viDocument);
        }

        public bool IsValid()
        {
            return IsValidAsync().Result;
        }

        /// <summary>
        /// Reports whether the file referenced by _qualifiedName is loaded; it does not look at
        /// _viDocument.
        /// </summary>
        private async Task<bool> IsValidAsync()
        {
            // schedule 'UI thread' task already starts a background priority task, 
            // so we need to restore the current thread's priority before continuing
            AsyncTaskPriority savedPriority = ActivityHelpers.CurrentThreadPriority.Priority;
            await ActivityHelpers.ContinueOnUI(_host, "IsValidAsync");

            var refEnvoy = _documentManager.GetReferencingFileEnvoy(_qualifiedName);
            var boolResult = refEnvoy.IsReferencedFileLoaded();

            await ActivityHelpers.ContinueOnBackground(_host, savedPriority, "IsValidAsync");
            return boolResult;
        }
        /// <summary>
        /// Switches the VI to its panel editor, then restores the process main window if it is
        /// minimized and brings it to the foreground.
        /// </summary>
        public void ShowWindow()
        {
            ShowWindowAsync().Wait(); 
            var proc = Process.GetCurrentProcess();
            if (NativeMethods.IsIconic(proc.MainWindowHandle))
            {
                NativeMethods.ShowWindowAsync(proc.MainWindowHandle, NativeMethods.SW_RESTORE);
            }
            NativeMethods.SetForegroundWindow(proc.MainWindowHandle);
        }

        private async Task<bool> ShowWindowAsync()
        {
            // schedule 'UI thread' task already starts a background priority task, 
            // so we need to restore the current thread's priority before continuing
            AsyncTaskPriority savedPriority = ActivityHelpers.CurrentThreadPriority.Priority;
            await ActivityHelpers.ContinueOnUI(_host, "ShowWindowAsync");
            VIHelper.SwitchEditor(_documentManager, _viDocument, "Panel");

            await ActivityHelpers.ContinueOnBackground(_host, savedPriority, "ShowWindowAsync");
            return true;
        }

        /// <summary>
        /// The path depends on the VI's reentrancy. Non-reentrant VIs run on _viDocument under a
        /// named mutex, while reentrant and preallocated-clone VIs run on a scripted copy. Any
        /// other reentrancy value returns null. Outputs are read through a DataItemCollection over
        /// whichever document ran.
        /// </summary>
        public ILVNXGDataItemCollection ExecuteVI(ILVNXGDataItemCollection inputs, LVNXGShowFrontPanelOptions showFrontPanelOptions, bool breakonEntry)
        {
            try
            {
                // A disposed composition host means the project is gone, so no document access is
                // attempted.
                if (_host.IsDisposed)
                {
                    throw new InvalidOperationException($"VI reference for {Name} is invalid in Project.");
                }

                var reentrancy = _viDocument.VirtualInstrument.Reentrancy;

                if (reentrancy == FunctionReentrancy.NonReentrant)
                {
                    // Named after the VI's absolute qualified name, so calls for the same VI from
                    // any instance, and from other processes, wait for each other.
                    Mutex mutex = new Mutex(false, _viDocument.Envoy.MakeAbsoluteQualifiedName().ToString());

                    try
                    {
                        // Waits indefinitely; the mutex is released before it is disposed, even
                        // when the run throws.
                        if (mutex.WaitOne(-1))
                        {
                            try
                            {
                                _ = ExecuteVIAsync(_viDocument, inputs, breakonEntry).Result;
                                return new DataItemCollection(_host, _viDocument, true, ParameterCallDirection.Output, true);
                            }
                            finally
                            {
                                mutex.ReleaseMutex();
                            }
                        }
                    }
                    finally
                    {
                        if (mutex != null)
                        {
                            mutex.Dispose();
                        }
                    }

                }
                else
                {
                    if (reentrancy == FunctionReentrancy.PreallocatedClone
                        || reentrancy == FunctionReentrancy.Reentrant)
                    {
                        if (_scriptedVIDocument == null || !_scriptedVIDocument.Envoy.IsValidState())
                        {
                            string filePath = _viDocument.StoragePath;
                            var comp = GetComponent() as Component;
                            // Blocks on the scripted copy's creation; the copy is reused across
                            // calls while its envoy stays valid.
                            _scriptedVIDocument = ScriptEngine.DropVIandCreateControlsAsync(_documentManager, comp, _viDocument.VirtualInstrument, filePath).Result;
                        }

                        if (_scriptedVIDocument != null)
                        {
                            _ = ExecuteVIAsync(_scriptedVIDocument, inputs, breakonEntry).Result;
                            return new DataItemCollection(_host, _scriptedVIDocument, true, ParameterCallDirection.Output, true);
                        }
                    }
                }
            }
            catch (AggregateException aggEx)
            {
                // Unwraps failures from the blocked tasks into an InvalidOperationException naming
                // 'ExecuteVI' with the innermost message.
                throw new InvalidOperationException($"Error thrown in {MethodBase.GetCurrentMethod().Name} - {aggEx.GetBaseException().Message}") { Source = aggEx.ToString() };
            }
            catch (Exception genEx)
            {
                Console.WriteLine(genEx);
                throw;
            }

            return null;
        }

        public ILVNXGDataItemCollection GetInputDataItemCollection()
        {
            if (_host.IsDisposed)
            {
                throw new InvalidOperationException($"VI reference for {Name} is invalid in Project.");
            }

            return new DataItemCollection(_host, _viDocument, false, ParameterCallDirection.Input, false);
        }

        /// <summary>
        /// Builds and opens a new Component wrapper on each call, named by the absolute name of the
        /// envoy manager that owns the VI's envoy.
        /// </summary>
        public ILVNXGComponent GetComponent()
        {
            if (_host.IsDisposed)
            {
                throw new InvalidOperationException($"VI reference for {Name} is invalid in Project.");
            }

            var component = new Component(_host, _documentManager, TargetName, _viDocument.Envoy.EnvoyManager.MakeAbsoluteQualifiedName().ToUserVisibleString());
            component.OpenComponent();
            return component;
        }

        /// <summary>
        /// Reads the input values and deploys while the native handles are unresolved. On the first
        /// run it resolves those handles from the master executable's native context. It then runs
        /// the VI with its component and display names, and closes the panel window afterwards when
        /// RunInWindow is set.
        /// </summary>
        private async Task<bool> ExecuteVIAsync(VIDocument viDocument, ILVNXGDataItemCollection inputs, bool breakonEntry)
        {
            try
            {
                var allOpenInputs = (DataItemCollection)inputs;
                var inputControlDictionary = allOpenInputs.GetControlValuesInternal(true);

                if (_componentReference == ComponentReference.Invalid)
                {
                    // The deploy repeats on every run until a component handle has been resolved.
                    await viDocument.VirtualInstrument.ReferencingEnvoy.DeployAsync();
                }

                ITopLevelExecutable executable = viDocument.VirtualInstrument.GetExecutionService().MasterExecutable;
                if ((_componentReference == ComponentReference.Invalid) && (executable != null))
                {
                    // The master executable is read after the deploy, and these casts require the
                    // native local executable and native runtime library types.
                    LocalNativeExecutableFunction nativeExecutable = (LocalNativeExecutableFunction)executable;
                    ApplicationReference ar = ((NationalInstruments.NativeTarget.Runtime.NativeRuntimeExecutionLibrary)NativeExecutionLibrary.Instance).GetApplicationReferenceFromContext(((NationalInstruments.NativeTarget.Runtime.NativeTopLevelPanelExecutable)(nativeExecutable)).LVContext);
                    _componentReference = LVNXGApplication.NativeCInterface.NcgGetComponentReferenceByNameForCCode(ar, viDocument.Envoy.GetComponentName());
                    if (_componentReference != ComponentReference.Invalid)
                    {
                        // The VI handle is looked up only when the component handle was found, by
                        // the VI's full display name within that component.
                        _viReference = LVNXGApplication.NativeCInterface.NcgGetViReferenceContext(((NationalInstruments.NativeTarget.Runtime.NativeTopLevelPanelExecutable)(nativeExecutable)).LVContext, _componentReference, viDocument.Envoy.GetFullDisplayName());
                    }
                }
                
                // Runs with the control values taken from the input collection; breakonEntry is
                // passed through unchanged.
                var returnValue = await viDocument.VirtualInstrument.RunAsync(inputControlDictionary, breakonEntry, viDocument.Envoy.GetComponentName(), viDocument.Envoy.GetFullDisplayName());

                if (viDocument?.RunInWindow == true)
                {
                    AsyncTaskPriority savedPriority = ActivityHelpers.CurrentThreadPriority.Priority;
                    await ActivityHelpers.ContinueOnUI(_host, "ExecuteVIAsync");
                    // On the UI thread, closes the first WPF window whose executable function is
                    // this run's master executable, if one exists.
                    System.Linq.Enumerable.OfType<PanelExecutionWindow>(Application.Current.Windows).FirstOrDefault(w => w.ExecutableFunction == executable)?.CloseWhenPossible();
                    await ActivityHelpers.ContinueOnBackground(_host, savedPriority, "ExecuteVIAsync");
                }
                
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        #endregion
    }
}
