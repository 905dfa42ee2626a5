/*
 * Exposes the out-of-process COM application object that opens or creates projects, returns the
 * plugin object and reports an ID and version, along with the class factory COM uses to create it.
 * All instances share static native state. The constructor adds to a reference count and, on the
 * first instance, builds the native C function table and two cleanup maps keyed by project path
 * and by VI path. Other code records VI and COM references through the Add methods so they can be
 * released per project, per VI or all at once. When the count drops to zero, everything recorded
 * is cleaned up and the next construction starts over.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.XPath;
using NationalInstruments.Compiler;
using NationalInstruments.Core;
using NationalInstruments.LVNXG.COMServer.ExternalCode;


namespace NationalInstruments.LVNXG.COMServer.Interfaces
{
    /// <summary>
    /// Represents the application exposed to application running in the outer process.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid(LVNXGApplication.ClassId)]
    [ComVisible(true)]
    public sealed class LVNXGApplication : Disposable, ILVNXGApplication
    {
        /// <summary>
        /// ClassId is the COM class identity used in the Guid attribute. InterfaceId is the IID the
        /// class factory accepts besides IDispatch and IUnknown.
        /// </summary>
        internal const string ClassId = "DC26CFDE-9DF1-4432-9584-F4B6726EB16C";
        internal const string InterfaceId = "38E5106E-7BC2-4B4B-A6D7-46E477CC0039";
        /// <summary>
        /// Guards all static state below. Monitor locks are reentrant, so the cleanup methods can
        /// call each other while holding it.
        /// </summary>
        private static readonly object LockObj = new object();

        #region static fields

        /// <summary>
        /// VI references to release, keyed by project path. It is null before the first
        /// initialization and after a full teardown.
        /// </summary>
        private static Dictionary<string, List<VI>> _mprojectDictionary;
        /// <summary>
        /// COM references to release, keyed by VI path, so a VI's COM objects can be released
        /// before the VI itself.
        /// </summary>
        private static Dictionary<string, List<COMReferenceDataItem>> _comReferenceDictonary;
        internal static NativeCInteface NativeCInterface;
        private static bool _isInitialized; //maintain whether native resources have been initialized or not.
        private static int _initCount; //count of the number of objects stacked at a time.

        #endregion

        #region com registration

        [EditorBrowsable(EditorBrowsableState.Never)]
        [ComRegisterFunction]
        public static void Register(Type t)
        {
            try
            {
                // Registers the type as a local server when regasm runs. Failures are printed and
                // rethrown so registration still fails.
                COMHelper.RegasmRegisterLocalServer(t);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw;
            }
        }
        [EditorBrowsable(EditorBrowsableState.Never)]
        [ComUnregisterFunction]
        public static void Unregister(Type t)
        {
            try
            {
                COMHelper.RegasmUnregisterLocalServer(t);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Each constructor calls this, and every call counts. Only the first call after a teardown
        /// creates the native table and the empty maps; for example, three constructions give a
        /// count of 3 and one initialization.
        /// </summary>
        internal static void InitUnmanagedResources()
        {
            lock (LockObj)
            {
                _initCount++;
                if (_isInitialized) return;
                NativeCInterface = new NativeCInteface();
                NativeCInterface.InitializeCInterfaceFunctionTable();
                _mprojectDictionary = new Dictionary<string, List<VI>>();
                _comReferenceDictonary = new Dictionary<string, List<COMReferenceDataItem>>();
                _isInitialized = true;
            }
        }

        /// <summary>
        /// Records a COM reference under its VI path, creating the list on first use, and appends
        /// duplicates. While uninitialized, the reference is dropped, which also keeps this from
        /// touching the null map after teardown.
        /// </summary>
        internal static void AddActiveXRefforCleanup(string viPath, COMReferenceDataItem comReference)
        {
            lock (LockObj)
            {
                if (_isInitialized)
                {
                    if (!_comReferenceDictonary.ContainsKey(viPath))
                    {
                        _comReferenceDictonary.Add(viPath, new List<COMReferenceDataItem>());
                    }
                    _comReferenceDictonary[viPath].Add(comReference);
                }
            }
        }

        /// <summary>
        /// Follows the same pattern for VI references filed under their project path.
        /// </summary>
        internal static void AddVIRefforCleanup(string projectPath, VI viRef)
        {
            lock (LockObj)
            {
                if (_isInitialized)
                {
                    if (!_mprojectDictionary.ContainsKey(projectPath))
                    {
                        _mprojectDictionary.Add(projectPath, new List<VI>());
                    }
                    _mprojectDictionary[projectPath].Add(viRef);
                }
            }
        }

        /// <summary>
        /// An empty or null path releases every recorded COM reference and nulls the map. A path
        /// that is not in the map is a no-op. References that are already disposed are skipped.
        /// </summary>
        internal static void CleanupNativeCOMRefList(string viPath)
        {
            lock (LockObj)
            {
                if(_comReferenceDictonary == null) return;
                if (string.IsNullOrEmpty(viPath))
                {
                    foreach (var viref in _comReferenceDictonary)
                    {
                        foreach (var comReference in viref.Value)
                        {
                            if (!comReference.IsDisposed)
                            {
                                comReference.CleanupUnmanagedResources();
                            }
                        }
                    }
                    _comReferenceDictonary = null;
                    return;
                }

                if (!_comReferenceDictonary.ContainsKey(viPath))
                {
                    return;
                }
                foreach (var comReference in _comReferenceDictonary[viPath])
                {
                    if (!comReference.IsDisposed)
                    {
                        comReference.CleanupUnmanagedResources();
                    }
                }

                _comReferenceDictonary.Remove(viPath);
            }
        }

        /// <summary>
        /// An empty or null path releases every VI, then every COM reference, then nulls the map.
        /// Otherwise only the VIs under that project are released, each one after the COM
        /// references filed under its Path.
        /// </summary>
        internal static void CleanupNativeVIRefList(string projectPath)
        {
            lock (LockObj)
            {
                if (_mprojectDictionary == null) return;

                if (string.IsNullOrEmpty(projectPath))
                {
                    foreach (var viref in _mprojectDictionary)
                    {
                        foreach (var vI in viref.Value)
                        {
                            if (!vI.IsDisposed )
                            {
                                vI.CleanupUnmanagedResources();    
                            }
                        }
                    }
                    // This also clears COM references filed under VIs that were already disposed
                    // and so were skipped in the loop above.
                    CleanupNativeCOMRefList(string.Empty);
                    _mprojectDictionary = null;
                    return;
                }

                if (!_mprojectDictionary.ContainsKey(projectPath)) return;

                foreach (var vI in _mprojectDictionary[projectPath])
                {
                    if (!vI.IsDisposed)
                    {
                        // Releases the VI's COM references before the VI itself. A disposed VI is
                        // skipped, so its COM entries stay in the map until a full cleanup.
                        CleanupNativeCOMRefList(vI.Path);
                        vI.CleanupUnmanagedResources();                       
                    }
                }
                _mprojectDictionary.Remove(projectPath);
            }
        }


        public LVNXGApplication()
        {
            InitUnmanagedResources();
        }

        /// <summary>
        /// Releases this instance's share of the static state before the base class finishes its
        /// own disposal.
        /// </summary>
        protected override void DisposeUnmanagedResources()
        {
            DisposeUnmanagedResources_Internal();
            base.DisposeUnmanagedResources();
        }

        /// <summary>
        /// Decrements the shared count and returns while the count is still above zero. At zero or
        /// below, it releases all VIs and COM references, drops the native interface, clears the
        /// flag and resets the count to zero, so the next constructor reinitializes. For example,
        /// with a count of 2, the first call leaves 1 and does nothing else.
        /// </summary>
        private static void DisposeUnmanagedResources_Internal()
        {
            lock (LockObj)
            {
                _initCount--;
                if (_initCount > 0) return;

                CleanupNativeVIRefList(string.Empty);
                NativeCInterface = null;
                _isInitialized = false;
                _initCount = 0;
            }
        }

        /// <summary>
        /// Destructor 
        /// </summary>
        ~LVNXGApplication()
        {
            DisposeUnmanagedResources_Internal();
        }

        /// <summary>
        /// Specifies whether this instance is in valid state.
        /// </summary>
        public bool IsValid
        {
            get { return true; }
        }

        #region ILVNXGApplication Members

        /// <summary>
        /// Opens a specified project file.
        /// </summary>
        /// <param name="projectPath">The full path of the project to open.</param>
        /// <returns>An instance of <see cref="ILVNXGProject"/>.</returns>
        public ILVNXGProject OpenProject(string projectPath)
        {
            try
            {
                var project = new Project(projectPath);
                project.OpenProject();
                return project;
            }
            catch (AggregateException e)
            {
                // Rewraps an AggregateException as an InvalidOperationException whose message
                // names this method and the innermost exception's message. The full aggregate text
                // is kept in Source.
                var ex = new InvalidOperationException($@"Error thrown in {MethodBase.GetCurrentMethod().Name} - {e.GetBaseException().Message}");
                ex.Source = e.ToString();
                throw ex;
            }
            catch (Exception ex)
            {
                // Any other exception is printed and rethrown with its original stack.
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Closing a project is not supported.
        /// </summary>
        /// <param name="projectPath">Project path.</param>
        public void CloseProject(string projectPath)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Creates a new project
        /// </summary>
        /// <param name="projectPath">The full path of the project to create.</param>
        /// <returns>An instance of <see cref="ILVNXGProject"/>.</returns>
        public ILVNXGProject CreateProject(string projectPath)
        {
            try
            {
                var project = new Project(projectPath);
                project.CreateProject();
                return project;
            }
            catch (AggregateException e)
            {
                var ex = new InvalidOperationException($@"Error thrown in {MethodBase.GetCurrentMethod().Name} - {e.GetBaseException().Message}");
                ex.Source = e.ToString();
                throw ex;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Gets the plugins.
        /// </summary>
        /// <returns>An instance of <see cref="ILVNXGCOMPlugins"/>.</returns>
        public ILVNXGCOMPlugins GetPlugins()
        {
            // Returns a new plugin object on each call. Nothing here composes its imports, so its
            // getters fall back to the host lookup.
            return new COMPlugins();
        }

        private string _uniqueID;

        /// <summary>
        /// Gets the unique identifier for the application
        /// </summary>
        public string UniqueID
        {
            get
            {
                // The ID is generated once per instance on first read and then kept. Repeated
                // reads on one object match, while separate instances differ.
                if (string.IsNullOrEmpty(_uniqueID))
                {
                    _uniqueID = Guid.NewGuid().ToString();
                }
                return _uniqueID;
            }
        }

        private string _version;
        private IApplicationFeatureSet _featureSet;

        /// <summary>
        /// Gets the App Version.
        /// </summary>
        public string Version
        {
            get
            {
                // The feature set and the version string are both cached after the first read. The
                // lookup needs COMServerInitializer.LastHost to be set.
                if (!string.IsNullOrEmpty(_version))
                    return _version;
                _featureSet = _featureSet ?? COMServerInitializer.LastHost.GetSharedExportedValue<IApplicationFeatureSet>();
                _version = _featureSet.ApplicationVersion.ToString();
                return _version;
            }
        }

        #endregion
    }

    internal class LVNXGApplicationClassFactory : IClassFactory
    {
        #region Implementation of IClassFactory

        /// <summary>
        /// Aggregation is refused, and only the application interface, IDispatch or IUnknown is
        /// served. ThrowExceptionForHR throws for these failure codes, so S_OK is returned only
        /// once ppvObject holds a pointer. Each call constructs a new application, which adds one
        /// to the shared count.
        /// </summary>
        public int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
        {
            ppvObject = IntPtr.Zero;

            if (pUnkOuter != IntPtr.Zero)
            {
                Marshal.ThrowExceptionForHR(CoreHResults.CLASS_E_NOAGGREGATION);
            }

            if (riid == new Guid(LVNXGApplication.InterfaceId) || riid == CommonGuids.IDispatch || riid == CommonGuids.IUnknown)
            {
                ppvObject = Marshal.GetComInterfaceForObject(new LVNXGApplication(), typeof(ILVNXGApplication));

            }
            else
            {
                Marshal.ThrowExceptionForHR(CoreHResults.E_NOINTERFACE);
            }

            return CoreHResults.S_OK;
        }

        /// <summary>
        /// Lock requests are acknowledged without any counting.
        /// </summary>
        public int LockServer(bool fLock)
        {
            return CoreHResults.S_OK;
        }

        #endregion
    }
}
