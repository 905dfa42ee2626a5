/*
 * Builds a tree of typed data items for a cluster value, or for a VI's connector-pane parameters
 * held in a property dictionary, and lets COM clients reach the fields by index or name. Each
 * constructor stores its arguments and blocks on Init. Init switches to the UI thread, gets the VI
 * from the document, creates one child per recognised field type (recursing into nested clusters),
 * and returns to the background at the caller's priority. The field array and the name list stay
 * parallel. GetItems wraps the fields in a collection that is cached until AddItem appends a
 * default-valued field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading.Tasks;
using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.DataValues;
using NationalInstruments.Shell;
using NationalInstruments.VI.Design;

namespace NationalInstruments.LVNXG.COMServer.Interfaces
{
    /// <summary>
    /// With ClassInterfaceType.None, COM clients reach the object only through the interfaces it
    /// implements.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    internal class ClusterDataItem : Disposable, ILVNXGDataItem, ILVNXGClusterDataItem
    {
        internal const string InterfaceId = "212153C8-814E-43B0-A462-145E437AA48D";

        #region Private Data Members

        private readonly ICompositionHost _host;

        private readonly bool _isReadOnly;
        private readonly Document _document;
        private readonly NIType _niType;

        /// <summary>
        /// _names and _fields are parallel: _names[i] is the name of _fields[i]. Both are filled in
        /// Init and grown together in AddItem.
        /// </summary>
        private List<string> _names;
        private ILVNXGDataItem[] _fields;
        /// <summary>
        /// Created lazily by GetItems and cleared by AddItem, so the next GetItems call wraps the
        /// enlarged field array.
        /// </summary>
        private ILVNXGDataItemCollection _fieldsCollection;
        /// <summary>
        /// True only for the dictionary constructor. It switches Init from reading fields from
        /// _niType and a cluster value to reading connector-pane terminals, with their values taken
        /// from _dictionary.
        /// </summary>
        private readonly bool _holdsDictonary;
        private readonly ExtendedPropertyDictionary _dictionary;

        #endregion

        #region Constructor

        /// <summary>
        /// Reads the cluster's value from the VI using this item's Name. getCurrentValue is passed
        /// to VIHelper and on to every child.
        /// </summary>
        internal ClusterDataItem(ICompositionHost host, Document document, string name, NIType niType, bool isReadOnly, bool getCurrentValue)
        {
            _host = host;
            _document = document;
            Name = name;
            DataItemType = LVNXGDataItemType.Cluster;
            _isReadOnly = isReadOnly;
            _niType = niType;
            // Blocks until Init finishes, so a constructed item always has its fields filled. An
            // exception from Init surfaces here wrapped in an AggregateException.
            Init(getCurrentValue).Wait();
        }

        /// <summary>
        /// Used for nested clusters. The parent passes the field's already-read value, so Init does
        /// not look it up in the VI again.
        /// </summary>
        internal ClusterDataItem(ICompositionHost host, Document document, string name, NIType niType, bool isReadOnly, bool getCurrentValue, ICluster clusterValues)
        {
            _host = host;
            _document = document;
            Name = name;
            DataItemType = LVNXGDataItemType.Cluster;
            _isReadOnly = isReadOnly;
            _niType = niType;
            Init(getCurrentValue, clusterValues).Wait();
        }

        /// <summary>
        /// Dictionary mode: _niType stays at its default and is not used. Fields come from the
        /// connector-pane terminals whose direction matches isReadOnly, and their values come from
        /// the dictionary by terminal name.
        /// </summary>
        internal ClusterDataItem(ICompositionHost host, Document document, string name, bool isReadOnly, ExtendedPropertyDictionary dictonary)
        {
            _host = host;
            _document = document;
            Name = name;
            DataItemType = LVNXGDataItemType.Cluster;
            _isReadOnly = isReadOnly;
            _holdsDictonary = true;
            _dictionary = dictonary;
            Init().Wait();
        }

        /// <summary>
        /// Returns true once the fields are built; the result carries no other information. The
        /// thread priority is captured before switching to the UI thread so the last step can
        /// restore it.
        /// </summary>
        async Task<bool> Init(bool getCurrentValue = true, ICluster clusterValues = null)
        {
            try
            {
                var currentThreadPriority = ActivityHelpers.CurrentThreadPriority;

                // The VI model and its connector pane are read on the UI thread. The matching
                // ContinueOnBackground at the end hands control back.
                await ActivityHelpers.ContinueOnUI(_host);

                var vi = (_document as VIDocument)?.VirtualInstrument;
                // Fails when the document is not a VIDocument or has no VI.
                if (vi == null)
                {
                    throw new InvalidOperationException($"GetVIConnectorPaneControls: Error: Unable to get virtual instrument. VI: ");
                }

                var fields = new List<ILVNXGDataItem>();
                // Read-only items map to Output terminals and writable items to Input terminals.
                // This value is used only in dictionary mode.
                var callDirection = _isReadOnly ? NationalInstruments.CommonModel.ParameterCallDirection.Output : NationalInstruments.CommonModel.ParameterCallDirection.Input;

                // A cluster's fields come from its type and its value; a dictionary's from the VI's connector pane.
                var items = !_holdsDictonary
                    ? _niType.GetFields().Select(field => (Name: field.GetUserDefinedName(), DataType: field.GetDataType()))
                    : vi.ConnectorPane.ConnectedTerminals.Where(terminal => terminal.Parameter.CallDirection == callDirection)
                        .Select(terminal => (terminal.Parameter.Name, ((NationalInstruments.MocCommon.SourceModel.DataItem)terminal.Parameter.Element).DataType));
                // The cluster value is fetched once for the whole cluster, and each field below
                // indexes into it by name.
                if (!_holdsDictonary && clusterValues == null)
                {
                    clusterValues = VIHelper.GetDataItemValue(vi, Name, getCurrentValue) as ICluster;
                }

                foreach (var item in items)
                {
                    var type = item.DataType.GetKind();
                    var niType = item.DataType;
                    var typeName = niType.GetName();

                    // Every child inherits the parent's read-only setting.
                    bool isReadOnly = _isReadOnly;

                    // These ordered checks override the type name so the OpaqueIndirect switch
                    // below can route ActiveX refnums, timestamps and other refnums by a fixed
                    // name. The first match wins. For example, a timestamp type reaches the
                    // "Timestamp" case whatever GetName returned.
                    if (niType.IsActiveXRefnum())
                    {
                        typeName = "AutomationRefnum";
                    }
                    else if (niType.IsTimestamp())
                    {
                        typeName = "Timestamp";
                    }
                    else if (RefnumAttributes.HasRefnumAttribute(niType))
                    {
                        typeName = RefnumAttributes.GetRefnumOrTag(niType).ToString();
                    }

                    // A field of a kind not listed here, or with an OpaqueIndirect name not listed
                    // below, is skipped. NumItems can therefore be smaller than the number of type
                    // fields or terminals.
                    switch (type)
                    {
                        case NITypeKind.UInt8:
                        case NITypeKind.Double:
                        case NITypeKind.Extended:
                        case NITypeKind.Int16:
                        case NITypeKind.Int32:
                        case NITypeKind.Int64:
                        case NITypeKind.Int8:
                        case NITypeKind.Pointer:
                        case NITypeKind.Single:
                        case NITypeKind.UInt16:
                        case NITypeKind.UInt32:
                        case NITypeKind.UInt64:
                        case NITypeKind.ComplexSingle:
                        case NITypeKind.ComplexDouble:
                            {
                                // The raw value is passed as an object together with the kind, and
                                // NumberDataItem receives both.
                                var numberValue = _holdsDictonary ? _dictionary[item.Name] : clusterValues[item.Name];
                                fields.Add(new NumberDataItem(_host, item.Name, type, isReadOnly, numberValue));
                                break;
                            }

                        case NITypeKind.Enum:
                            {
                                // In dictionary mode the enum is built from the document and
                                // getCurrentValue instead of from a value taken from _dictionary.
                                fields.Add(_holdsDictonary ? new EnumDataItem(_host, _document, item.Name, isReadOnly, getCurrentValue) : new EnumDataItem(_host, _document, item.Name, niType, isReadOnly, clusterValues[item.Name]));
                            }
                            break;
                        case NITypeKind.Boolean:
                            {
                                // The casts here and for strings below require the stored value to
                                // have exactly that type.
                                var booleanValue = _holdsDictonary ? (bool)_dictionary[item.Name] : (bool)clusterValues[item.Name];
                                fields.Add(new BooleanDataItem(_host, item.Name, isReadOnly, booleanValue));
                            }

                            break;
                        case NITypeKind.String:
                            {
                                var stringValue = _holdsDictonary ? (string)_dictionary[item.Name] : (string)clusterValues[item.Name];
                                fields.Add(new StringDataItem(_host, item.Name, isReadOnly, stringValue));
                            }
                            break;
                        case NITypeKind.Array:
                        case NITypeKind.FixedSizeArray:
                            // In cluster mode the array receives its element type, that type's
                            // default value and kind, and the field's value. In dictionary mode it
                            // receives only the kind, the document and getCurrentValue.
                            fields.Add(_holdsDictonary ? new ArrayDataItem(_host, _document, item.Name, type, isReadOnly, getCurrentValue) : new ArrayDataItem(_host, _document, item.Name, type, isReadOnly, null, niType.GetElementType().DefaultValue(), niType.GetElementType(), clusterValues[item.Name], niType.GetElementType().GetKind(), getCurrentValue));
                            break;
                        case NITypeKind.Cluster:
                            // Nested clusters recurse through the matching constructor: with a
                            // cluster value in cluster mode, or with a nested
                            // ExtendedPropertyDictionary in dictionary mode.
                            if (!_holdsDictonary)
                            {
                                var clusterValue = (ICluster) clusterValues[item.Name];
                                fields.Add(new ClusterDataItem(_host, _document, item.Name, niType, isReadOnly, getCurrentValue,clusterValue));
                            }
                            else
                            {
                                var clusterValue = (ExtendedPropertyDictionary)_dictionary[item.Name];
                                fields.Add(new ClusterDataItem(_host, _document, item.Name, isReadOnly, clusterValue));
                            }
                            
                            break;

                        case NITypeKind.OpaqueIndirect:
                            switch (typeName)
                            {
                                case "Variant":
                                    fields.Add(_holdsDictonary ? new VariantDataItem(_host, _document, item.Name, isReadOnly, getCurrentValue) : new VariantDataItem(_host, _document, item.Name, isReadOnly, getCurrentValue, clusterValues[item.Name]));
                                    break;

                                case "UInt8AnalogWaveform":
                                case "UInt16AnalogWaveform":
                                case "UInt32AnalogWaveform":
                                case "UInt64AnalogWaveform":
                                case "Int8AnalogWaveform":
                                case "Int16AnalogWaveform":
                                case "Int32AnalogWaveform":
                                case "Int64AnalogWaveform":
                                case "ComplexDoubleAnalogWaveform":
                                case "ComplexSingleAnalogWaveform":
                                case "DoubleAnalogWaveform":
                                case "SingleAnalogWaveform":
                                    // Waveforms receive the field's value in cluster mode and null
                                    // in dictionary mode.
                                    fields.Add(new WaveformDataItem(_host, _document, item.Name, type, typeName, isReadOnly, getCurrentValue, _holdsDictonary ? null : clusterValues[item.Name]));
                                    break;
                                case "Tag":
                                case "Refnum":
                                case "TagRefnum":
                                    // In dictionary mode the refnum value is read from the VI's
                                    // control of the same name, blocking on the returned task.
                                    var refnumValue = _holdsDictonary ? VIHelper.GetControlValues(_host, _document, new List<string> { item.Name }, getCurrentValue).Result[item.Name] : clusterValues[item.Name];
                                    fields.Add(new RefnumDataItem(_host, _document, item.Name, isReadOnly, refnumValue, typeName));
                                    break;
                                case "AutomationRefnum":
                                    // Automation references start with a null value in both modes.
                                    fields.Add(new COMReferenceDataItem(_host,_document,item.Name, isReadOnly, null));
                                    break;
                                case "Cluster":
                                    // This constructor reads the value from the VI by the field
                                    // name rather than taking it from clusterValues.
                                    fields.Add(new ClusterDataItem(_host, _document, item.Name, niType, isReadOnly, getCurrentValue));
                                    break;
                                case "Path":
                                    fields.Add(new PathDataItem(_host, _document, item.Name, isReadOnly, getCurrentValue, _holdsDictonary ? null : (NIPath)clusterValues[item.Name]));
                                    break;
                                case "Timestamp":
                                    fields.Add(_holdsDictonary ? new TimestampDataItem(_host, _document, item.Name, isReadOnly, getCurrentValue) : new TimestampDataItem(_host, item.Name, isReadOnly, (PrecisionDateTime)clusterValues[item.Name]));
                                    break;
                                default:
                                    break;
                            }
                            break;
                        default:
                            break;
                    }
                }

                // The arrays are assigned only after every child is built, so an exception above
                // leaves _fields and _names unassigned.
                _fields = fields.ToArray();
                _names = _fields.Select(field => field.Name).ToList();
                NumItems = _fields.Length;

                await ActivityHelpers.ContinueOnBackground(_host, currentThreadPriority);
            }
            catch (Exception ex)
            {
                // The exception is written to the console and rethrown unchanged, so the
                // constructor's Wait reports it.
                Console.WriteLine(ex.ToString());
                throw;
            }
            return true;
        }

        #endregion

        #region Public Methods

        public string Name {get; private set; }

        /// <summary>
        /// Kept private and exposed only through the explicit ILVNXGDataItem implementation below.
        /// </summary>
        private LVNXGDataItemType DataItemType { get; }

        LVNXGDataItemType ILVNXGDataItem.DataItemType
        {
            get
            {
                return DataItemType;
            }
        }

        public string DataItemTypeName => string.Empty;

        /// <summary>
        /// Set in Init and AddItem to the length of the field array.
        /// </summary>
        public int NumItems { get; private set; }

        /// <summary>
        /// The index is zero-based. An out-of-range index throws IndexOutOfRangeException from the
        /// array.
        /// </summary>
        public ILVNXGDataItem GetNthSubProperty(int index)
        {
            return _fields[index];
        }

        public ILVNXGDataItem GetNthSubPropertyByName(string propertyName)
        {
            // The match is exact and case-sensitive and finds the first field with that name. An
            // unknown name returns null rather than throwing.
            var index = _names.IndexOf(propertyName);
            return index < 0 ? null : _fields[index];
        }

        public string GetNthSubPropertyName(int index)
        {
            // An out-of-range index throws ArgumentOutOfRangeException from the list.
            return _names[index];
        }

        public LVNXGDataItemType GetNthSubPropertyType(int index)
        {
            return _fields[index].DataItemType;
        }

        public ILVNXGDataItemCollection GetItems()
        {
            // Created once and then reused. AddItem resets this cache so the next call includes
            // the new field.
            return _fieldsCollection ?? (_fieldsCollection = new DataItemCollection(_host, _document, _isReadOnly, _fields));
        }

        /// <summary>
        /// Appends a field of the given kind with a default value and returns it. Example: with
        /// three fields, the array grows to four, the new item goes to index 3, its name is added
        /// to _names, and NumItems becomes 4.
        /// </summary>
        public ILVNXGDataItem AddItem(string name, LVNXGDataItemType itemType, string typeName)
        {
            try
            {
                // Checked before the array grows, so a read-only cluster throws with its fields
                // untouched.
                if (_isReadOnly)
                {
                    throw new InvalidOperationException("Cannot set Value for readonly DataItem");
                }
                Array.Resize(ref _fields, _fields.Length + 1);
                switch (itemType)
                {
                    case LVNXGDataItemType.Number:
                        // New numbers are always Double with value 0. The other kinds start at
                        // false, an empty string, an empty path or PrecisionDateTime.MinValue.
                        _fields[_fields.Length - 1] = new NumberDataItem(_host, name, NITypeKind.Double, _isReadOnly, 0);
                        break;
                    case LVNXGDataItemType.Boolean:
                        _fields[_fields.Length - 1] = new BooleanDataItem(_host, name, _isReadOnly, false);
                        break;
                    case LVNXGDataItemType.String:
                        _fields[_fields.Length - 1] = new StringDataItem(_host, name, _isReadOnly, "");
                        break;
                    case LVNXGDataItemType.Path:
                        _fields[_fields.Length - 1] = new PathDataItem(_host, _document, name, _isReadOnly,false, new NIPath());
                        break;
                    case LVNXGDataItemType.Timestamp:
                        _fields[_fields.Length - 1] = new TimestampDataItem(_host, name, _isReadOnly, PrecisionDateTime.MinValue);
                        break;
                    case LVNXGDataItemType.Waveform:
                        // Waveform type names are matched case-insensitively, so
                        // "DoubleAnalogWaveform" and "doubleanalogwaveform" both work. The
                        // spelling as given is still passed to WaveformDataItem.
                        var lowerTypeName = typeName.ToLowerInvariant();
                        switch (lowerTypeName)
                        {
                            case "uint8analogwaveform":
                            case "uint16analogwaveform":
                            case "uint32analogwaveform":
                            case "uint64analogwaveform":
                            case "int8analogwaveform":
                            case "int16analogwaveform":
                            case "int32analogwaveform":
                            case "int64analogwaveform":
                            case "complexdoubleanalogwaveform":
                            case "complexsingleanalogwaveform":
                            case "doubleanalogwaveform":
                            case "singleanalogwaveform":
                                _fields[_fields.Length - 1] = new WaveformDataItem(_host, _document, name, NITypeKind.OpaqueIndirect, typeName, _isReadOnly, false);
                                break;
                            default:
                                throw new ArgumentException($"Invalid typeName - {typeName}", nameof(typeName));
                        }
                        break;
                    default:
                        // Kinds such as Array, Cluster or Enum cannot be added.
                        throw new NotSupportedException();
                }
                _names.Add(name);
                NumItems = _fields.Length;
                _fieldsCollection = null;
                return _fields[_fields.Length - 1];
            }
            catch (Exception exception)
            {
                // On failure the array shrinks back to the name count, dropping the slot added
                // above. _names is extended only after a successful create, so it still has the
                // length from before the call.
                Array.Resize(ref _fields, _names.Count);
                Console.WriteLine(exception);
                throw;
            }
        }
        #endregion
    }
}
