using System;
using System.Runtime.InteropServices;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.NativeTarget;

namespace NationalInstruments.LVNXG.COMServer.Interfaces
{
    /// <summary>
    /// Class containing methods which call in to native C code API implemented in native dlls.
    /// </summary>
    internal class NativeCInteface
    {
        private readonly NativeExecutionLibrary _nativeExecutionLibrary = NativeExecutionLibrary.Instance;
        private CInterfaceFunctionTable _functionTable;

        #region Delegates

        /// <summary>
        /// Cdecl must match the calling convention of the native exports. A mismatch corrupts the
        /// stack on return.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, ThrowOnUnmappableChar = true, BestFitMapping = false)]
        private delegate IntPtr GetCInterfaceFunctionTableDelegate();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr CloseComponentReferenceDelegate(ref ComponentReference componentReference);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr CloseVIReferenceDelegate(ref VIReference viReference);

        /// <summary>
        /// Options used when opening new references from outside of LabVIEW execution.
        /// Backed by uint so that the bitmask values are not converted to int.
        /// </summary>
        [Flags]
        public enum CInterfaceOpenReferenceFlags : uint
        {
            /// <summary>
            /// No options selected.
            /// </summary>
            None = 0x00000000,
            /// <summary>
            /// Always record document modifications, default value of kbRecordDocMod.
            /// </summary>
            RecordDocModsMask = 0x00000001,
            /// <summary>
            /// Allow saving and editing, default value of kbEditTemplate.
            /// </summary>
            EditTemplateMask = 0x00000002,
            /// <summary>
            /// Prompt when closing VIs, default value of kbPromptAtClose.
            /// </summary>
            PromptAtCloseMask = 0x00000004,
            /// <summary>
            /// Fork new references. This means use a new threadID, quantum, etc.
            /// It is useful when a client wants to run a VI in isolation from the caller.
            /// </summary>
            ForkOp = 0x00000008,
            /// <summary>
            /// Prompt when relinking subvis.
            /// </summary>
            PromptForSubVIs = 0x00000010,
            /// <summary>
            /// Hide the search dialog box.
            /// </summary>
            HideSearchDialogMask = 0x00000020,
            /// <summary>
            /// Use LV's pool of cloned references.
            /// </summary>
            CanUseClonePoolMask = 0x00000040,
            /// <summary>
            /// This option is valid only when creating a reference to a VI, not references to VI Server APIs.
            /// Disable the requirement for the VI to have a root loop. Turning it on will cause the VI to run
            /// once when opened (three times in VI editor - editor operations, run once and close steps).
            /// </summary>
            DoNotRequireRootLoopMask = 0x00010000,
            /// <summary>
            /// <p>By default when calling OpenReferenceFromOutsideExecution, calls to private VIs are not allowed
            /// from outside of LabVIEW.
            /// Calling private VIs is still allowed from other VIs e.g. via the VI Server API or
            /// including SubVI nodes in VIs.</p>
            /// <p>If kbAllowCallingPrivateVIs is set then calls to private VIs are allowed.</p>
            /// </summary>
            AllowCallingPrivateVIs = 0x00040000,
            /// <summary>
            /// Prepare dynamic dispatching. This is an optimization which ensures that subsequent opens in a
            /// dynamic dispatch hierarchy are faster.
            /// It works in the compiled code context by pre-opening all possible dynamic dispatch VIs.
            /// In the LabVIEW application instance context this option checks out VIs for all possible dynamic dispatch VIs,
            /// converts old untyped controls to typed controls, applies templates and accumulates template diffs,
            /// and executes constant folding and disable lesson.
            /// Does nothing in the VI context.
            /// </summary>
            PrepareDynamicDispatchingMask = 0x00080000,
            /// <summary>
            /// Indicates that this operation is being executed in IDE due to hosting of LVOOP VIs/support for Embedded Graph.
            /// </summary>
            Hack = 0x00800000,
        }

        /// <summary>
        /// Struct which maps closely to the native CInterface_FunctionTableStruct
        /// </summary>
        private struct CInterfaceFunctionTable
        {
            /// <summary>
            /// This struct is filled by Marshal.PtrToStructure using its field layout. Field order,
            /// count and types must match the native struct exactly, because adding, removing or
            /// reordering a field shifts every later function pointer.
            /// </summary>
            public int Version;
            public IntPtr InitLVClientFn;
            public IntPtr UninitLVClientFn;
            public IntPtr WaitLVClientReadyFn;
            public IntPtr OpenAppRefFn;
            public IntPtr SetParamTableFlagsFn;
            public IntPtr ReserveVIForCallFn;
            public IntPtr UnReserveVIFn;
            public IntPtr LVCallExFn;
            public IntPtr CloseAppRefFn;
            public IntPtr CloseVIRefFn;
            public IntPtr GetEntryPointECFn;
            public IntPtr ReleaseEntryPointECFn;
            public IntPtr GetAppPropertyTDPFn;
            public IntPtr GetVIPropertyTDPFn;
            public IntPtr GetVIMethParamTDPFn;
            public IntPtr LVGetAppPropertyFn;
            public IntPtr LVGetVIPropertyFn;
            public IntPtr AppInvokeMethFn;
            public IntPtr VIInvokeMethFn;
            public IntPtr TDPNFromCPTMFn;
            public IntPtr CreateLVClassInstanceFn;
            public IntPtr LVResizeArrayFn;
            public IntPtr LVAllocateClusterFn;
            public IntPtr LStrFromPtrFn;
            public IntPtr FTextToPathFn;
            public IntPtr FSetPathTypeFn;
            public IntPtr FPathToDSStringFn;
            public IntPtr FIsAPathFn;
            public IntPtr DeflateDataFn;
            public IntPtr ConvertToLVAutoRefnumFn;
            public IntPtr ConvertToAXDispatchPtrFn;
            public IntPtr OleFreeInterfaceFromCookieFn;
            public IntPtr ConvertNumFn;
            public IntPtr BldDllConvertToLVDataFn;
            public IntPtr BldDllConvertToAXVariantFn;
            public IntPtr BldDllConvertLVDataToNICOMFn;
            public IntPtr BldDllConvertNICOMToLVDataFn;
            public IntPtr TSCookieToNameFn;
            public IntPtr TSNameToCookieFn;
            public IntPtr TSSesnToCookieFn;
            public IntPtr DSNewHClrFn;
            public IntPtr DSSetHandleSizeOrNewHandleFn;
            public IntPtr DSDisposeHandleFn;
            public IntPtr FDestroyPathFn;
            public IntPtr MoveBlockFn;
            public IntPtr TSCookieToSesnFn;
            public IntPtr TSCleanCookieFn;
            public IntPtr LVArrayGetNthEltFn;
            public IntPtr LVClustGetNthEltFn;
            public IntPtr InitDotNETFrameworkFn;
            public IntPtr GGetOneErrorCodeFn;
            public IntPtr ConvertCInterfaceTypeDescToTDRFn;
            public IntPtr ReleaseCInterfaceAllocatedTDRFn;
            public IntPtr BldDllConvertToAXVariantWithOptionsFn;
            public IntPtr CInterfaceATime128ToWinSYSTEMTIMEFn;
            public IntPtr CInterfaceWinSYSTEMTIMEToATime128Fn;
            public IntPtr NormalizeEnumValueFn;
            public IntPtr TSRefObjToCookieFn;
            public IntPtr TSCookieToRefObjFn;
            public IntPtr TSGetDotNetRefnumForIUnknownFn;
            public IntPtr TSGetIUnknownFromDotNetRefnumFn;
            public IntPtr TSReleaseDotNetRefnumFn;
            public IntPtr WaitLVShuttingDownFn;
            public IntPtr UninitLVClientNoDelayFn;
            public IntPtr OpenGLLFn;
            public IntPtr CloseComponentReferenceFn;
            public IntPtr OpenVIReferenceByNameFn;
            public IntPtr GetGLLRunTimeVersionFn;
            public IntPtr GetMembersExportedFromGLLFn;
            public IntPtr ShowFrontPanelFn;
            public IntPtr GetGllRteProductVersionStringFn;
            public IntPtr CloseFrontPanelFn;
        }
        #endregion

        /// <summary>
        /// These delegate caches are static, so all instances share them. Each one is built on
        /// first use from the table or library loaded at that moment and is kept for the rest of
        /// the process.
        /// </summary>
        private static CloseVIReferenceDelegate _closeVIReference;
        private static CloseComponentReferenceDelegate _closeComponentReference;
        private static NCGOpenComponentReferenceByNameWithoutAutoCleanupDelegate _getComponentByNameForCCode;
        private static NCGOpenVIReferenceFromOutsideExecutionDelegate _openViReferenceContext;

        /// <summary>
        /// Initialize the C Interface Function Table object from pointer returned by library.
        /// </summary>
        internal void InitializeCInterfaceFunctionTable()
        {
            // The cast fails with InvalidCastException unless the shared execution library is an
            // NCGLibrary. The exported GetCInterfaceFunctionTable is invoked once here to obtain
            // the table pointer.
            var functionTablePointer = ((NCGLibrary)_nativeExecutionLibrary).NativeInstance.LoadFunction<GetCInterfaceFunctionTableDelegate>("GetCInterfaceFunctionTable")();
            // The native table is copied by value. Any later change to the native memory is not
            // seen through _functionTable.
            _functionTable = (CInterfaceFunctionTable)Marshal.PtrToStructure(functionTablePointer, typeof(CInterfaceFunctionTable));
        }

        /// <summary>
        /// Close the component reference.
        /// </summary>
        /// <param name="componentReference">Component Reference.</param>
        /// <returns>Returns error status.</returns>
        internal MgErr CloseComponentReference(ref ComponentReference componentReference)
        {
            if (_closeComponentReference == null)
            {
                // The table must already be initialized. Otherwise CloseComponentReferenceFn is a
                // zero pointer when the delegate is first created.
                _closeComponentReference = (CloseComponentReferenceDelegate)Marshal.GetDelegateForFunctionPointer(_functionTable.CloseComponentReferenceFn, typeof(CloseComponentReferenceDelegate));
            }

            // The reference is passed by ref so the native side can update the caller's copy when
            // it closes it.
            return _closeComponentReference(ref componentReference);
        }

        /// <summary>
        /// Close the VI reference.
        /// </summary>
        /// <param name="viReference">VI Reference.</param>
        /// <returns>Returns error status.</returns>
        internal MgErr CloseVIReference(ref VIReference viReference)
        {
            if (_closeVIReference == null)
            {
                _closeVIReference = (CloseVIReferenceDelegate)Marshal.GetDelegateForFunctionPointer(_functionTable.CloseVIRefFn, typeof(CloseVIReferenceDelegate));
            }

            return _closeVIReference(ref viReference);
        }

        /// <summary>
        /// Get the reference to a VI by name.
        /// </summary>
        /// <param name="context">Native Context.</param>
        /// <param name="componentReference">Component Reference.</param>
        /// <param name="viName">VI Name.</param>
        /// <returns>VI Reference</returns>
        internal VIReference NcgGetViReferenceContext(NativeLVContext context, ComponentReference componentReference, string viName)
        {
            if (_openViReferenceContext == null)
            {
                // This entry point is loaded by name from the native library rather than taken
                // from the function table.
                _openViReferenceContext = ((NCGLibrary)NativeExecutionLibrary.Instance).NativeInstance
                    .LoadFunction<NCGOpenVIReferenceFromOutsideExecutionDelegate>("NCGOpenVIReferenceFromOutsideExecution");
            }

            // The name is marshaled to a UTF-8 native buffer, which is freed straight after the
            // native call returns.
            var viNamePtr = Utf8Marshaler.GetInstance(string.Empty).MarshalManagedToNative(viName);
            // AllowCallingPrivateVIs permits opening private VIs from outside execution, and Hack
            // marks the open as IDE hosting. The three zero pointers pass no status, code or
            // error-string out-parameters.
            var viReference = _openViReferenceContext(
                            context,
                            CInterfaceOpenReferenceFlags.AllowCallingPrivateVIs | CInterfaceOpenReferenceFlags.Hack,
                            viNamePtr,
                            componentReference,
                            IntPtr.Zero,
                            IntPtr.Zero,
                            IntPtr.Zero);
            Utf8Marshaler.GetInstance(string.Empty).CleanUpNativeData(viNamePtr);
            return viReference;
        }

        /// <summary>
        /// Get the reference to a component by name.
        /// </summary>
        /// <param name="applicationReference">Application Reference.</param>
        /// <param name="componentName">Component Name.</param>
        /// <returns>Component Reference</returns>
        internal ComponentReference NcgGetComponentReferenceByNameForCCode(ApplicationReference applicationReference, string componentName)
        {
            if (_getComponentByNameForCCode == null)
            {
                _getComponentByNameForCCode = ((NCGLibrary)NativeExecutionLibrary.Instance).NativeInstance
                    .LoadFunction<NCGOpenComponentReferenceByNameWithoutAutoCleanupDelegate>("NCGOpenComponentReferenceByNameWithoutAutoCleanup");
            }

            var componentNamePtr = Utf8Marshaler.GetInstance(string.Empty).MarshalManagedToNative(componentName);
            var componentReference = _getComponentByNameForCCode(
                        applicationReference,
                        componentNamePtr,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        IntPtr.Zero);
            Utf8Marshaler.GetInstance(string.Empty).CleanUpNativeData(componentNamePtr);
            return componentReference;
        }

        /// <summary>
        /// Parameter order and types must match the native export's signature, because the delegate
        /// is bound only by name.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate VIReference NCGOpenVIReferenceFromOutsideExecutionDelegate(
                NativeLVContext context,
                CInterfaceOpenReferenceFlags options,
                IntPtr viName,
                ComponentReference componentRef,
                IntPtr status,
                IntPtr code,
                IntPtr errorLStrHandle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate ComponentReference NCGOpenComponentReferenceByNameWithoutAutoCleanupDelegate(
                ApplicationReference applicationReference,
                IntPtr componentName,
                IntPtr status,
                IntPtr code,
                IntPtr errorLStrHandle);
    }
}
