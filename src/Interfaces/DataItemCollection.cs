/*
 * Builds the data items for one direction of a VI's connector pane, or wraps a list of existing
 * items, and turns those items back into a name-to-value dictionary that can be written to the
 * VI's controls. The direction constructor blocks on Init, which runs on the UI thread, creates
 * one typed item per matching terminal, and then returns to the background.
 * GetControlValuesInternal walks the items recursively, turning scalars into plain values and
 * clusters and waveforms into nested dictionaries. SetControlValues passes that dictionary to
 * VIHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.Shell;
using NationalInstruments.VI.Design;

namespace NationalInstruments.LVNXG.COMServer.Interfaces
{
    /// <summary>
    ///     A DataItemCollection contains all input or output parameters for a VI
    ///     based on the calldirection specified.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(false)]
    public sealed class DataItemCollection : Disposable, ILVNXGDataItem, ILVNXGDataItemCollection
    {
        #region Variables

        internal const string InterfaceId = "5E967E83-70D0-4FC9-955C-E0A00CCB78BE";

        #endregion Variables

        #region Private Data Members

        private readonly ICompositionHost _host;
        private bool _isReadOnly;
        private readonly Document _document;
        /// <summary>
        /// Holds the items in terminal order for the direction constructor, or in the given order
        /// for the wrapping constructor. NumItems is its count.
        /// </summary>
        private readonly List<ILVNXGDataItem> _fields = new List<ILVNXGDataItem>();
        /// <summary>
        /// Left at its default in the wrapping constructor, where it is not used.
        /// </summary>
        private readonly NationalInstruments.CommonModel.ParameterCallDirection _callDirection;

        #endregion Private Data Members

        #region Public Properties

        public string Name { get; }

        public LVNXGDataItemType DataItemType { get; }

        public string DataItemTypeName => string.Empty;

        public int NumItems => _fields.Count;

        #endregion Public Properties

        #region Constructor

        /// <summary>
        /// Wraps items built elsewhere, such as a cluster's fields. The name is empty and no VI
        /// lookup happens.
        /// </summary>
        internal DataItemCollection(ICompositionHost host, Document document, bool isReadOnly, IEnumerable<ILVNXGDataItem> items)
        {
            _host = host;
            _document = document;
            Name = string.Empty;
            DataItemType = LVNXGDataItemType.Collection;
            _isReadOnly = isReadOnly;
            // AddRange copies the references into this list, so later replacements in the caller's
            // array do not show up here.
            _fields.AddRange(items);
        }
        /// <summary>
        /// Names the collection "Input" or "Output" from callDirection. Only terminals with that
        /// direction become items.
        /// </summary>
        internal DataItemCollection(ICompositionHost host, Document document, bool isReadOnly, NationalInstruments.CommonModel.ParameterCallDirection callDirection, bool getCurrentValue)
        {
            _host = host;
            _document = document;
            Name = callDirection == NationalInstruments.CommonModel.ParameterCallDirection.Input ? "Input" : "Output";
            DataItemType = LVNXGDataItemType.Collection;
            _isReadOnly = isReadOnly;
            _callDirection = callDirection;
            // Blocks until Init completes. Exceptions from Init reach the caller wrapped in an
            // AggregateException.
            Init(getCurrentValue).Wait();
        }

        /// <summary>
        /// Returns true once done. The thread priority is captured first so ContinueOnBackground
        /// can restore it after the UI-thread work.
        /// </summary>
        async Task<bool> Init(bool getCurrentValue)
        {
            
            try
            {
                var currentThreadPriority = ActivityHelpers.CurrentThreadPriority;

                await ActivityHelpers.ContinueOnUI(_host);
                // This is a direct cast, so a document that is not a VIDocument throws
                // InvalidCastException here. A missing VI is reported by the check below.
                var vi = ((VIDocument) _document).VirtualInstrument;
                if (vi ==null)
                {
                    throw new InvalidOperationException($"GetVIConnectorPaneControls: Error: Unable to get virtual instrument. VI: ");
                }

                foreach (var connectorPaneTerminal in vi.ConnectorPane.ConnectedTerminals)
                {
                    var type = ((NationalInstruments.MocCommon.SourceModel.DataItem)connectorPaneTerminal.Parameter.Element).DataType.GetKind();
                    var niType = ((NationalInstruments.MocCommon.SourceModel.DataItem)connectorPaneTerminal.Parameter.Element).DataType;
                    var typeName = niType.GetName();

                    // Read-only status follows the direction, not the isReadOnly argument: output
                    // terminals are read-only and input terminals are writable.
                    bool isReadOnly = _callDirection == NationalInstruments.CommonModel.ParameterCallDirection.Output;

                            // The first matching check fixes the name used by the OpaqueIndirect
                            // switch. For example, a timestamp type goes to the "Timestamp" case
                            // whatever GetName returned.
                            if (niType.IsActiveXRefnum())
                            {
                                typeName =  "AutomationRefnum";
                            }
                            else if (niType.IsTimestamp())
                            {
                                typeName = "Timestamp";
                            }
                            else if (RefnumAttributes.HasRefnumAttribute(niType))
                            {
                                typeName = RefnumAttributes.GetRefnumOrTag(niType).ToString();
                            }

                    // Terminals of the other direction are skipped only after their type has been
                    // read, so every connected terminal is inspected.
                    if (connectorPaneTerminal.Parameter.CallDirection != _callDirection)
                        continue;
                    // Unlisted kinds and unlisted OpaqueIndirect names add nothing, so NumItems
                    // can be less than the number of matching terminals.
                    switch (type)
                    {
                        case NITypeKind.Pointer:
                        case NITypeKind.Int8:
                        case NITypeKind.Int16:
                        case NITypeKind.Int32:
                        case NITypeKind.Int64:
                        case NITypeKind.UInt8:
                        case NITypeKind.UInt16:
                        case NITypeKind.UInt32:
                        case NITypeKind.UInt64:
                        case NITypeKind.Single:
                        case NITypeKind.Double:
                        case NITypeKind.Extended:
                        case NITypeKind.ComplexSingle:
                        case NITypeKind.ComplexDouble:

                            // Each scalar terminal makes its own blocking GetControlValues call
                            // for a one-name list and takes that name's entry from the result.
                            _fields.Add(new NumberDataItem(_host, connectorPaneTerminal.Parameter.Name, type, isReadOnly, VIHelper.GetControlValues(_host, _document, new List<string> { connectorPaneTerminal.Parameter.Name }, getCurrentValue).Result[connectorPaneTerminal.Parameter.Name]));
                            break;
                        case NITypeKind.Enum:
                            // Enums, arrays, clusters, variants, paths and timestamps receive the
                            // document and getCurrentValue instead of a value read here.
                            _fields.Add(new EnumDataItem(_host, _document, connectorPaneTerminal.Parameter.Name, isReadOnly, getCurrentValue));
                            break;

                        case NITypeKind.Boolean:
                            // The cast requires the returned value to be a bool, and the string
                            // case below requires a string.
                            _fields.Add(new BooleanDataItem(_host, connectorPaneTerminal.Parameter.Name, isReadOnly, (bool)VIHelper.GetControlValues(_host, _document, new List<string> { connectorPaneTerminal.Parameter.Name }, getCurrentValue).Result[connectorPaneTerminal.Parameter.Name]));
                            break;
                        case NITypeKind.String:
                            _fields.Add(new StringDataItem(_host, connectorPaneTerminal.Parameter.Name, isReadOnly, (string)VIHelper.GetControlValues(_host, _document, new List<string> { connectorPaneTerminal.Parameter.Name }, getCurrentValue).Result[connectorPaneTerminal.Parameter.Name]));
                            break;
                        case NITypeKind.Array:
                        case NITypeKind.FixedSizeArray:
                            _fields.Add(new ArrayDataItem(_host, _document, connectorPaneTerminal.Parameter.Name, type, isReadOnly, getCurrentValue));
                            break;
                        case NITypeKind.Cluster:
                            _fields.Add(new ClusterDataItem(_host, _document, connectorPaneTerminal.Parameter.Name, niType, isReadOnly, getCurrentValue));
                            break;
                        case NITypeKind.OpaqueIndirect:

                            switch (typeName)
                            {
                                case "Variant":
                                    _fields.Add(new VariantDataItem(_host,_document,connectorPaneTerminal.Parameter.Name, isReadOnly, getCurrentValue));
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
                                    // Waveforms at the top level are given a null value.
                                    _fields.Add(new WaveformDataItem(_host,_document,connectorPaneTerminal.Parameter.Name, type, typeName, isReadOnly, getCurrentValue, null));
                                    break;
                                case "Tag":
                                case "Refnum":
                                case "TagRefnum":
                                    var refnumValue = VIHelper.GetControlValues(_host, _document, new List<string> { connectorPaneTerminal.Parameter.Name }, getCurrentValue).Result[connectorPaneTerminal.Parameter.Name];
                                    _fields.Add(new RefnumDataItem(_host, _document, connectorPaneTerminal.Parameter.Name, isReadOnly, refnumValue, typeName));
                                    break;
                                case "AutomationRefnum":
                                    // Automation references start with a null value.
                                    _fields.Add(new COMReferenceDataItem(_host, _document, connectorPaneTerminal.Parameter.Name, isReadOnly, null));
                                    break;
                                case "Cluster":
                                    _fields.Add(new ClusterDataItem(_host, _document, connectorPaneTerminal.Parameter.Name, niType, isReadOnly, getCurrentValue));
                                    break;
                                        case "Path":
                                            _fields.Add(new PathDataItem(_host, _document, connectorPaneTerminal.Parameter.Name, isReadOnly, getCurrentValue));
                                            break;
                                        case "Timestamp":
                                            _fields.Add(new TimestampDataItem(_host, _document, connectorPaneTerminal.Parameter.Name, isReadOnly, getCurrentValue));
                                            break;
                                        default:
                                            break;
                            }

                            break;
                        default:
                            break;
                    }
                }

                await ActivityHelpers.ContinueOnBackground(_host,currentThreadPriority);
            }
            catch (Exception exception)
            {
                // Logs the exception, then rethrows it with its original stack trace.
                Console.WriteLine(exception);
                throw;
            }

            return true;
        }

        /// <summary>
        /// Collects every item's value and writes them all to the VI's controls in one VIHelper
        /// call. It blocks on that task and returns its result.
        /// </summary>
        internal bool SetControlValues(bool getCurrentValue)
        {
            try
            {
                return VIHelper.SetControlValues(_host, _document, GetControlValuesInternal(_fields, getCurrentValue)).Result;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
                throw;
            }
            
        }

        internal Dictionary<string, object> GetControlValuesInternal(bool getCurrentValue)
        {
            return GetControlValuesInternal(_fields, getCurrentValue);
        }

        /// <summary>
        /// Builds one entry per field, keyed by field name. A repeated name makes Dictionary.Add
        /// throw ArgumentException. A field of an unhandled kind still gets an entry, with a null
        /// value.
        /// </summary>
        internal static Dictionary<string, object> GetControlValuesInternal(List<ILVNXGDataItem> fields, bool getCurrentValue)
        {
            var controlValues = new Dictionary<string, object>(fields.Count);

            foreach (var field in fields)
            {
                object value = null;
                switch (field.DataItemType)
                {
                    case LVNXGDataItemType.Number:
                        {
                            double real = 0, imaginary = 0;
                            // Numbers are widened by their reported type: signed kinds become
                            // long, unsigned kinds become ulong, and Single, Double and Extended
                            // become double. For example, an Int8 field holding -3 yields the long
                            // -3.
                            switch (((NumberDataItem)field).Type)
                            {
                                case LVNXGNumberType.Int8:
                                case LVNXGNumberType.Int16:
                                case LVNXGNumberType.Int32:
                                case LVNXGNumberType.Int64:
                                    value = ((ILVNXGNumberDataItem)field).GetInt64();
                                    break;
                                case LVNXGNumberType.UInt8:
                                case LVNXGNumberType.UInt16:
                                case LVNXGNumberType.UInt32:
                                case LVNXGNumberType.UInt64:
                                    value = ((ILVNXGNumberDataItem)field).GetUInt64();
                                    break;
                                case LVNXGNumberType.Single:
                                case LVNXGNumberType.Double:
                                case LVNXGNumberType.Extended:
                                    value = ((ILVNXGNumberDataItem)field).GetDouble();
                                    break;
                                // Complex values are read as two doubles. For ComplexSingle both
                                // parts are narrowed to float.
                                case LVNXGNumberType.ComplexSingle:
                                    ((ILVNXGNumberDataItem)field).GetComplexDouble(ref real, ref imaginary);
                                    value = new ComplexSingle((float)real, (float)imaginary);
                                    break;
                                case LVNXGNumberType.ComplexDouble:
                                    ((ILVNXGNumberDataItem)field).GetComplexDouble(ref real, ref imaginary);
                                    value = new ComplexDouble(real, imaginary);
                                    break;
                                // A number type not listed here throws ArgumentException and stops
                                // the whole gathering.
                                default:
                                    throw new ArgumentException("Unsupported Numeric Type");
                            }
                        }
                        break;
                    case LVNXGDataItemType.String:
                        value = ((ILVNXGStringDataItem)field).GetStringValue();
                        break;

                    case LVNXGDataItemType.Boolean:
                        value = ((ILVNXGBooleanDataItem)field).GetBooleanValue();
                        break;
                    case LVNXGDataItemType.Array:
                        // For most array kinds the value from GetCurrentValue is used as returned.
                        // Only cluster and waveform arrays are converted further.
                        value = ((ArrayDataItem)field).GetCurrentValue(((ArrayDataItem)field).Type, getCurrentValue);
                        switch (((ArrayDataItem)field).Type)
                        {
                            case LVNXGArrayType.Cluster:
                                // A cluster array becomes a list of dictionaries, one per element,
                                // each built recursively from that element's field collection. For
                                // example, an array of two clusters with fields X and Y gives two
                                // dictionaries, each with keys X and Y.
                                var clusterValueList = new List<Dictionary<string, object>>(((Array)value).Length);

                                var clusters = (ILVNXGClusterDataItem[])value;
                                foreach (var element in clusters)
                                {
                                     clusterValueList.Add(GetControlValuesInternal(((DataItemCollection) element.GetItems())._fields, getCurrentValue));
                                }
                                value = clusterValueList;
                                break;
                            case LVNXGArrayType.Waveform:
                                var waveformValueList = new List<Dictionary<string, object>>(((Array)value).Length);
                                // Waveform arrays are handled the same way, with their elements
                                // cast to the cluster interface.
                                var waveforms = (ILVNXGClusterDataItem[])value;
                                foreach (var element in waveforms)
                                {
                                    waveformValueList.Add(GetControlValuesInternal(((DataItemCollection)element.GetItems())._fields, getCurrentValue));
                                }
                                value = waveformValueList;
                                break;
                        }
                        break;
                    case LVNXGDataItemType.Cluster:
                        var fieldCluster = (ClusterDataItem)field;
                        // A cluster becomes a nested dictionary through its cached
                        // DataItemCollection. The cast relies on GetItems returning that class,
                        // which ClusterDataItem.GetItems does.
                        value = GetControlValuesInternal(((DataItemCollection)fieldCluster.GetItems())._fields, getCurrentValue);
                        break;
                    case LVNXGDataItemType.Waveform:
                        var wfDataItem = (WaveformDataItem)field;
                        // Waveforms are flattened into a dictionary the same way as clusters.
                        value = GetControlValuesInternal(((DataItemCollection)wfDataItem.GetItems())._fields, getCurrentValue);
                        break;
                    case LVNXGDataItemType.Reference:
                        // Reference, Automation, Path, Timestamp and Variant items supply their
                        // values through internal getters on their concrete classes.
                        value = ((RefnumDataItem)field).GetRefnumValueInternal();
                        break;
                    case LVNXGDataItemType.Enum:
                        value = ((ILVNXGEnumDataItem)field).GetEnumValue();
                        break;
                    case LVNXGDataItemType.Automation:
                        value = ((COMReferenceDataItem)field).GetValueInternal();
                        break;
                    case LVNXGDataItemType.Path:
                        value = ((PathDataItem) field).GetValueInternal();
                        break;
                    case LVNXGDataItemType.Timestamp:
                        value = ((TimestampDataItem)field).GetValueInternal();
                        break;
                    case LVNXGDataItemType.Variant:
                        value = ((VariantDataItem)field).GetValueInternal();
                        break;
                }
                controlValues.Add(field.Name, value);
            }
            return controlValues;
        }

        #endregion Constructor

        #region Public Methods

        public ILVNXGDataItem GetNthSubProperty(int index)
        {
            return _fields[index];
        }

        public ILVNXGDataItem GetNthSubPropertyByName(string propertyName)
        {
            // The match is case-insensitive under the invariant culture and returns the first item
            // with that name, or null when none matches. This differs from ClusterDataItem's
            // case-sensitive lookup.
            return _fields.Find(item => string.Compare(item.Name, propertyName, StringComparison.InvariantCultureIgnoreCase) == 0);
        }

        public string GetNthSubPropertyName(int index)
        {
            // An out-of-range index throws ArgumentOutOfRangeException from the list.
            return _fields[index].Name;
        }

        public LVNXGDataItemType GetNthSubPropertyType(int index)
        {
            return _fields[index].DataItemType;
        }

        #endregion Public Methods
    }
}
