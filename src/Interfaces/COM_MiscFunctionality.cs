/*
 * Exposes a VI's connector pane parameters and automation (ActiveX) reference values as
 * COM-visible objects. ConnectedTerminals fills its list when it is constructed. It moves to the
 * UI thread, walks the VI's parameter data items, and stores one property dictionary per terminal,
 * sorted by name. GetItem and GetItemByName wrap a stored dictionary in a new ConnectedTerminal,
 * whose getters read and convert the dictionary entries on every call. COMReferenceDataItem holds
 * a COM object as a pending value and turns it into a native refnum cookie in GetValueInternal.
 * GetValue reads a live refnum back as a COM object, and CleanupUnmanagedResources releases both
 * the cookie and the COM object.
 */
using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.MocCommon.SourceModel;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.NativeTarget;
using NationalInstruments.NativeTarget.Runtime;
using NationalInstruments.SourceModel;
using NationalInstruments.VI.Design;
using NationalInstruments.Shell;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using NationalInstruments.DataValues;
using NationalInstruments.VI.SourceModel;
namespace NationalInstruments.LVNXG.COMServer.Interfaces
{
    /// <summary>
    /// Read-only COM view of one connector pane terminal, backed by a dictionary built by
    /// ConnectedTerminals; each getter reads that dictionary at call time, so a missing key throws
    /// KeyNotFoundException from the Dictionary indexer.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    internal sealed class ConnectedTerminal : Disposable, ILVNXGConnectedTerminal
    {
        internal const string InterfaceId = "392B2D6F-C94A-467E-9A00-0505528E4D57";
        internal const string LVNXGConnectorPaneTerminalUsageInterfaceId = "DA63039B-BAE9-49E8-AB5E-5787C5EE6DF0";
        #region Constructors
        internal ConnectedTerminal(ICompositionHost host, IDocumentManager docManger, Document document, Dictionary<string, object> terminal)
        {
            // The terminal dictionary is stored by reference, so every ConnectedTerminal created
            // from the same collection entry reads the same object.
            this.Host = host;
            this.DocumentManager = docManger;
            this._document = document;
            this._terminal = terminal;

        }
        #endregion
        #region Private Fields (4)
        private ICompositionHost Host { get; }
        private IDocumentManager DocumentManager { get; }
        private readonly Dictionary<string, object> _terminal;
        private Document _document { get; }
        /// <summary>
        /// Get the Description for a connected terminal.
        /// Corresponds to the property getter for Description of the ILVNXGConnectedTerminal interface.
        /// </summary>
        /// <value>
        /// Returns the user description of a connected terminal.
        /// </value>
        #endregion
        #region Interface Implementations
        #region ILVNXGConnectedTerminal

        string ILVNXGConnectedTerminal.Description
        {
            // Convert.ToString turns a null entry into an empty string; the builder stores null
            // when the UserDescription value is not a string.
            get { return Convert.ToString(_terminal["UserDescription"]); }
        }

        /// <summary>
        /// Get the Name of a connected terminal.
        /// Corresponds to the property getter for Name of the ILVNXGConnectedTerminal interface.
        /// </summary>
        string ILVNXGConnectedTerminal.Name
        {
            get { return Convert.ToString(_terminal["Name"]); }
        }

        /// <summary>
        /// Get the type of data item that a connected terminal is of.
        /// Corresponds to the property getter for DataType of the ILVNXGConnectedTerminal interface.
        /// </summary>
        public LVNXGDataItemType DataType
        {
            // The kind and the type name chosen when the list was built, which may already be
            // rewritten to names such as "Timestamp" or "AutomationRefnum", decide the data item
            // type.
            get { return DataItemUtils.GetDataItemType((NITypeKind)_terminal["DataTypeKind"], _terminal["DataTypeName"].ToString()); }
        }

        /// <summary>
        /// Check if a connected terminal is an input or not.
        /// Corresponds to the property getter for IsInput of the ILVNXGConnectedTerminal interface.
        /// </summary>
        public bool IsInput
        {
            // CallDirection was stored from the enum's ToString, so only a direction named
            // "Input", compared ignoring case, gives true; every other direction gives false.
            get { return Convert.ToString(_terminal["CallDirection"]).Equals("Input", StringComparison.InvariantCultureIgnoreCase); }
        }

        /// <summary>
        /// Get the usage of a connected terminal.
        /// Corresponds to the property getter for Usage of the ILVNXGConnectedTerminal interface.
        /// </summary>
        public LVNXGConnectorPaneTerminalUsage Usage
        {
            get
            {
                // Usage holds the CallUsage enum name; "Recommended" and "Optional" map directly,
                // and any other string, including the empty string from a null entry, falls back
                // to Required.
                switch (Convert.ToString(_terminal["Usage"]))
                {
                    case "Recommended":
                        return LVNXGConnectorPaneTerminalUsage.Recommended;
                    case "Optional":
                        return LVNXGConnectorPaneTerminalUsage.Optional;
                    default:
                        return LVNXGConnectorPaneTerminalUsage.Required;
                }
            }
        }

        /// <summary>
        /// Get the default value for a connected terminal.
        /// Corresponds to the property getter for DefaultValue of the ILVNXGConnectedTerminal interface.
        /// </summary>
        public ILVNXGDataItem DefaultValue
        {
            get
            {
                // A new data item is built on each read from the stored name, kind, type name and
                // NIType; the DefaultValue entry saved in the dictionary is not read here.
                return DataItemUtils.GetLVNXGDataItemInstance(this.Host, this._document, _terminal["Name"].ToString(), (NITypeKind)_terminal["DataTypeKind"], _terminal["DataTypeName"].ToString(), (NIType)_terminal["DataType"], true, false);
            }
        }

        /// <summary>
        /// Get the position index of the terminal in the call.
        /// Corresponds to the property getter for Index of the ILVNXGConnectedTerminal interface.
        /// </summary>
        public int Index
        {
            // TerminalIndex was stored as a boxed int, so this unboxing cast matches; it is the
            // parameter's position in the VI's enumeration, not its position in the name-sorted
            // collection.
            get { return (int)_terminal["TerminalIndex"]; }
        }
        #endregion
        #endregion
    }

    /// <summary>
    /// Define a class for the enumeration of connected terminals.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    internal sealed class ConnectedTerminals : Disposable, ILVNXGConnectedTerminals
    {
        internal const string InterfaceId = "9D0A861A-2B08-44FF-A959-88E5022B4979";

        /// <summary>
        /// Holds the connected terminals, keyed by terminal name.
        /// </summary>
        readonly SortedList<string, Dictionary<string, object>> _terminalsCollection =
        new SortedList<string, Dictionary<string, object>>();
        #region Constructors
        internal ConnectedTerminals(ICompositionHost host, IDocumentManager docManger, Document document)
        {
            this.Host = host;
            this.DocumentManager = docManger;
            this._document = document;
            // Blocking on Result makes the list complete before the constructor returns; a failure
            // while loading surfaces here wrapped in an AggregateException.
            _ = UpdateConectedTerminalsList().Result;
        }
        #endregion
        #region Private Fields (3)
        private readonly Document _document;
        private ICompositionHost Host { get; }
        private IDocumentManager DocumentManager { get; }
        #endregion
        #region Private Helpers
        /// <summary>
        /// Records the caller's thread priority, moves to the UI thread to read the VI model, then
        /// returns to a background thread with that priority; on an exception the catch logs and
        /// rethrows, so that return step is not reached.
        /// </summary>
        private async Task<bool> UpdateConectedTerminalsList()
        {
            try
            {
                var priority = ActivityHelpers.CurrentThreadPriority.Priority;
                await ActivityHelpers.ContinueOnUI(Host, "UpdateConectedTerminalsList");
                // The cast throws InvalidCastException unless the document's referenced file
                // service is a SourceFileReferencedFileService whose main definition is a
                // VirtualInstrument.
                var vi = (VirtualInstrument)((SourceFileReferencedFileService)_document.ReferencedFileService).ReferencedFile.MainDefinition;
                if (vi == null)
                {
                    throw new InvalidOperationException("GetVIConnectorPaneControls: Error: Unable to get virtual instrument. VI: ");
                }

                // i counts parameters in enumeration order and becomes TerminalIndex, so the first
                // parameter gets 0 even though the collection is later ordered by name.
                var i = 0;
                foreach (NationalInstruments.MocCommon.SourceModel.DataItem item in vi.GetParameterDataItems())
                {
                    var type = item.DataType;
                    var kind = type.GetKind();
                    var typename = type.GetName();
                    var defaultValue = item.DefaultValue;
                    // Special types get a replacement name that DataItemUtils can match. ActiveX
                    // refnums become "AutomationRefnum", timestamps become "Timestamp", and other
                    // refnum-attributed types, or arrays of them, use the element type's refnum or
                    // tag name. The checks run in this order, so an ActiveX refnum never reaches
                    // the general refnum branch.
                    if (type.IsActiveXRefnum())
                    {
                        typename = "AutomationRefnum";
                    }
                    else if (type.IsTimestamp())
                    {
                        typename = "Timestamp";
                    }
                    else if (RefnumAttributes.HasRefnumAttribute(type))
                    {
                        typename = RefnumAttributes.GetRefnumOrTag(type.GetElementTypeIfArray()).ToString();
                    }

                    var terminal = new Dictionary<string, object>
                    {
                        {"Name", item.Name },
                        {"DataType", item.DataType },
                        {"CallDirection", item.CallDirection.ToString() },
                        {"Usage", item.CallUsage.ToString() },
                        {"UserDescription", item.AllPropertyValues.FirstOrDefault(v => v.Key.Name.Equals("UserDescription", StringComparison.OrdinalIgnoreCase)).Value as String },
                        {"DataTypeKind", kind },
                        {"DataTypeName", typename },
                        {"DefaultValue", defaultValue },
                        {"TerminalIndex", i },
                    };
                    // SortedList.Add throws ArgumentException on a duplicate name, which aborts
                    // the whole load; keys use the default string comparer, so the collection's
                    // order is name order.
                    this._terminalsCollection.Add(item.Name, terminal);
                    i++;
                }
                await ActivityHelpers.ContinueOnBackground(Host, priority, "UpdateConectedTerminalsList");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
            return true;
        }
        /// <summary>
        /// The index selects by sorted name order, not by TerminalIndex. For example, parameters
        /// "b" then "a" get TerminalIndex 0 and 1, but GetItem(0) returns "a" with Index 1.
        /// ElementAt throws ArgumentOutOfRangeException outside 0 to Count-1.
        /// </summary>
        public ILVNXGConnectedTerminal GetItem(Int32 index)
        {
            return new ConnectedTerminal(this.Host, this.DocumentManager, this._document, this._terminalsCollection.ElementAt(index).Value);
        }
        /// <summary>
        /// Get a connected terminal with the name specified.
        /// Corresponds to the method GetItemByName of the ILVNXGConnectedTerminals interface.
        /// <param name="name">Name of the connector pane terminal to be retrieved</param>
        /// <returns>Returns the terminal with the name specified.</returns>
        /// </summary>
        public ILVNXGConnectedTerminal GetItemByName(String name)
        {
            // The SortedList indexer throws KeyNotFoundException when no terminal has this name;
            // matching uses the default string comparer, which is case-sensitive.
            return new ConnectedTerminal(this.Host, this.DocumentManager, this._document, this._terminalsCollection[name]);
        }
        #endregion
        #region Public Properties (1)

        /// <summary>
        /// Get the number of terminals in the list of connected terminals.
        /// Corresponds to the property getter for Count of the ILVNXGConnectedTerminals interface.
        /// </summary>
        public Int32 Count
        {
            get { return this._terminalsCollection.Count; }
        }
        #endregion
    }

    /// <summary>
    /// Automation data item that moves a COM object between .NET and the native runtime. SetValue
    /// stores the object as pending, GetValueInternal registers it and returns a refnum holding its
    /// cookie, and GetValue returns the COM object behind the VI's current refnum.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    internal class COMReferenceDataItem : Disposable, ILVNXGDataItem, ILVNXGAutomationReferenceDataItem
    {
        internal const string InterfaceId = "715A498A-E7C0-4449-8463-BA15AE551517";

        readonly ICompositionHost _host;

        readonly bool _isReadOnly;

        readonly Document _document;

        /// <summary>
        /// The finalizer logs any exception from Dispose so that none escapes on the finalizer
        /// thread.
        /// </summary>
        ~COMReferenceDataItem()
        {
            try
            {
                Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

        }

        /// <summary>
        /// Pending COM object set by the constructor or SetValue; it is released and cleared by
        /// CleanupUnmanagedResources.
        /// </summary>
        object _currentValue;

        /// <summary>
        /// Native cookie from the last GetValueInternal call; 0 means no cookie is held.
        /// </summary>
        int _automationCookie;

        internal COMReferenceDataItem(ICompositionHost host, Document document, string name, bool isReadOnly, object currentValue = null)
        {
            _host = host;
            _document = document;
            Name = name;
            DataItemType = LVNXGDataItemType.Automation;
            _isReadOnly = isReadOnly;
            _currentValue = currentValue;
        }

        public string Name { get; }

        public LVNXGDataItemType DataItemType { get; }
        public String DataItemTypeName
        {
            get
            {
                return String.Empty;
            }
        }

        public object GetValue()
        {
            IntPtr iUnknownPtr = IntPtr.Zero;
            try

            {
                // Reads the current value of the VI data item named Name; the refnum's value is
                // the automation cookie, and a cookie of 0 means no object is attached, so null is
                // returned.
                var automationCookie = (int)((Refnum)VIHelper.GetDataItemValue(((VIDocument)_document).VirtualInstrument, Name, getCurrentValue: true)).Value;
                if (automationCookie == 0)
                {
                    return null;
                }
                else
                {
                    // GetObjectForIUnknown takes its own reference for the wrapper it returns, so
                    // releasing iUnknownPtr in the finally block still leaves the returned object
                    // usable.
                    iUnknownPtr = ((NativeRuntimeExecutionLibrary)NativeExecutionLibrary.Instance).GetIUnknownPointerForActiveXRefnum(automationCookie);
                    return Marshal.GetObjectForIUnknown(iUnknownPtr);
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
            finally
            {
                if (iUnknownPtr != IntPtr.Zero)
                {
                    Marshal.Release(iUnknownPtr);
                }
            }
        }

        internal Refnum GetValueInternal()
        {
            var refnumval = new Refnum(0);
            // With no pending object the result is a refnum with value 0, and no cookie is created
            // or released.
            if (_currentValue == null)
            {
                return refnumval;
            }
            IntPtr iUnknownPtr = IntPtr.Zero;
            try
            {
                // GetIUnknownForObject adds a COM reference, which the finally block releases
                // after the runtime has issued the cookie.
                iUnknownPtr = Marshal.GetIUnknownForObject(_currentValue);
                // The first data item matching Name supplies the NIType, which is converted into
                // the native type that the runtime needs to describe the refnum.
                var parameter =
                    ((IDataItemOwner)((VIDocument)_document).VirtualInstrument).MatchingDataItems(Name).
                        FirstOrDefault();
                NIType type = parameter.DataType;
                NativeDataType nativeDataType;
                var jsonTypeSerialization = _host.GetSharedExportedValue<IJsonTypeSerialization>();
                
                nativeDataType = ((NativeDataLibrary)NativeExecutionLibrary.Instance).CreateNativeDataTypeFromNIType(
                    type, jsonTypeSerialization, NativeLVContext.NullContext);
                // A cookie from an earlier call is released before a new one is issued, so this
                // item holds at most one cookie. When no cookie is held, which is on the first
                // call and after a cleanup, the item is instead registered with LVNXGApplication
                // for cleanup under the document's storage path.
                if (_automationCookie != 0)
                {
                    ((NativeRuntimeExecutionLibrary)NativeExecutionLibrary.Instance).ReleaseActiveXRefnum(_automationCookie);
                }
                else
                {
                    LVNXGApplication.AddActiveXRefforCleanup(_document.StoragePath, this);
                }
                _automationCookie = ((NativeRuntimeExecutionLibrary)NativeExecutionLibrary.Instance)
                    .GetActiveXControlRefnum(iUnknownPtr, nativeDataType);
                // The refnum carries the new cookie; calling twice with the same object releases
                // cookie A and returns a refnum holding the new cookie B.
                refnumval.Value = _automationCookie;
            }
            finally
            {
                Marshal.Release(iUnknownPtr);
            }
            return refnumval;
        }

        /// <summary>
        /// Runs the managed-path cleanup and suppresses finalization, so the finalizer does not
        /// repeat the work.
        /// </summary>
        protected override void DisposeUnmanagedResources()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the cookie first and then the COM object; any exception is logged rather than
        /// thrown, and the finally block zeroes both fields, so a second call returns at the first
        /// check.
        /// </summary>
        internal void CleanupUnmanagedResources()
        {
            if (_automationCookie == 0 && _currentValue == null)
            {
                return;
            }

            try
            {
                if (_automationCookie != 0)
                {
                    ((NativeRuntimeExecutionLibrary) (NativeExecutionLibrary.Instance)).ReleaseActiveXRefnum(
                        _automationCookie);
                    _automationCookie = 0;
                }


                if (_currentValue == null)
                {
                    return;
                }

                // ReleaseComObject lowers the reference count of the runtime callable wrapper for
                // the pending object.
                Marshal.ReleaseComObject(_currentValue);
                _currentValue = null;

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            finally
            {
                _automationCookie = 0;
                _currentValue = null;
            }

        }

        /// <summary>
        /// Only disposing set to true runs cleanup; false returns without touching either field.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }
            if (_automationCookie == 0 && _currentValue == null)
            {
                return;
            }
            CleanupUnmanagedResources();
        }
        /// <summary>
        /// Replaces the pending object without releasing the previous one; the new object gets a
        /// cookie only on the next GetValueInternal call. A read-only item throws
        /// InvalidOperationException, which is logged and rethrown.
        /// </summary>
        public void SetValue(object value)
        {
            try
            {
                if (!_isReadOnly)
                {
                    _currentValue = value;
                }
                else
                {
                    throw new InvalidOperationException("Cannot set Value for readonly DataItem");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }


    }
}
