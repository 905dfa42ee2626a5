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

        private List<string> _names;
        private ILVNXGDataItem[] _fields;
        private ILVNXGDataItemCollection _fieldsCollection;
        private readonly bool _holdsDictonary;
        private readonly ExtendedPropertyDictionary _dictionary;

        #endregion

        #region Constructor

        internal ClusterDataItem(ICompositionHost host, Document document, string name, NIType niType, bool isReadOnly, bool getCurrentValue)
        {
            _host = host;
            _document = document;
            Name = name;
            DataItemType = LVNXGDataItemType.Cluster;
            _isReadOnly = isReadOnly;
            _niType = niType;
            Init(getCurrentValue).Wait();
        }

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

        async Task<bool> Init(bool getCurrentValue = true, ICluster clusterValues = null)
        {
            try
            {
                var currentThreadPriority = ActivityHelpers.CurrentThreadPriority;

                await ActivityHelpers.ContinueOnUI(_host);

                var vi = (_document as VIDocument)?.VirtualInstrument;
                if (vi == null)
                {
                    throw new InvalidOperationException($"GetVIConnectorPaneControls: Error: Unable to get virtual instrument. VI: ");
                }

                var fields = new List<ILVNXGDataItem>();
                var callDirection = _isReadOnly ? NationalInstruments.CommonModel.ParameterCallDirection.Output : NationalInstruments.CommonModel.ParameterCallDirection.Input;

                foreach (var connectorPaneTerminal in vi.ConnectorPane.ConnectedTerminals)
                {
                    var dataItem = connectorPaneTerminal.Parameter.Element as NationalInstruments.MocCommon.SourceModel.DataItem;
                    var type = dataItem.DataType.GetKind();
                    var niType = dataItem.DataType;
                    var typeName = niType.GetName();

                    bool isReadOnly = connectorPaneTerminal.Parameter.CallDirection == NationalInstruments.CommonModel.ParameterCallDirection.Output;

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

                    if (connectorPaneTerminal.Parameter.CallDirection != callDirection)
                    {
                        continue;
                    }

                    switch (type)
                    {
                        case NITypeKind.Byte:
                        case NITypeKind.DoubleFloat:
                        case NITypeKind.ExtendedFloat:
                        case NITypeKind.Int16:
                        case NITypeKind.Int32:
                        case NITypeKind.Int64:
                        case NITypeKind.Int8:
                        case NITypeKind.Pointer:
                        case NITypeKind.SingleFloat:
                        case NITypeKind.UInt16:
                        case NITypeKind.UInt32:
                        case NITypeKind.UInt64:
                            {
                                var numberTestValue = _holdsDictonary ? (double) _dictionary[connectorPaneTerminal.Parameter.Name] : (double) clusterValues[connectorPaneTerminal.Parameter.Name];
                                fields.Add(new NumberDataItem(_host, connectorPaneTerminal.Parameter.Name, type, isReadOnly, numberTestValue));
                                break;
                            }

                        case NITypeKind.Enum:
                            {
                                fields.Add(new EnumDataItem(_host, _document, connectorPaneTerminal.Parameter.Name, isReadOnly, getCurrentValue));
                            }
                            break;
                        case NITypeKind.Boolean:
                            {
                                var booleanTestValue = _holdsDictonary ? (bool)_dictionary[connectorPaneTerminal.Parameter.Name] : (bool)clusterValues[connectorPaneTerminal.Parameter.Name];
                                fields.Add(new BooleanDataItem(_host, connectorPaneTerminal.Parameter.Name, isReadOnly, booleanTestValue));
                            }

                            break;
                        case NITypeKind.String:
                            {
                                var stringTestValue = _holdsDictonary ? (string)_dictionary[connectorPaneTerminal.Parameter.Name] : (string)clusterValues[connectorPaneTerminal.Parameter.Name];
                                fields.Add(new StringDataItem(_host, connectorPaneTerminal.Parameter.Name, isReadOnly, stringTestValue));
                            }
                            break;
                        case NITypeKind.Array:
                        case NITypeKind.FixedSizeArray:
                            fields.Add(new ArrayDataItem(_host, _document, connectorPaneTerminal.Parameter.Name, type, isReadOnly, getCurrentValue));
                            break;
                        case NITypeKind.Cluster:
                            if (!_holdsDictonary)
                            {
                                var clusterValueTestValue = (ICluster) clusterValues[connectorPaneTerminal.Parameter.Name];
                                fields.Add(new ClusterDataItem(_host, _document, connectorPaneTerminal.Parameter.Name, niType, isReadOnly, getCurrentValue,clusterValueTestValue));
                            }
                            else
                            {
                                var clusterValueTestValue = (ExtendedPropertyDictionary)_dictionary[connectorPaneTerminal.Parameter.Name];
                                fields.Add(new ClusterDataItem(_host, _document, connectorPaneTerminal.Parameter.Name, isReadOnly, clusterValueTestValue));
                            }
                            
                            break;

                        case NITypeKind.Waveform:
                            switch (typeName)
                            {
                                case "Variant":
                                    fields.Add(new VariantDataItem(_host, _document, connectorPaneTerminal.Parameter.Name, isReadOnly, getCurrentValue));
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
                                    fields.Add(new WaveformDataItem(_host, _document, connectorPaneTerminal.Parameter.Name, type, typeName, isReadOnly, getCurrentValue));
                                    break;
                                case "Tag":
                                case "Refnum":
                                case "TagRefnum":
                                    var refTestValue = VIHelper.GetControlValues(_host, _document, new List<string> { connectorPaneTerminal.Parameter.Name }, getCurrentValue).Result[connectorPaneTerminal.Parameter.Name];
                                    fields.Add(new RefnumDataItem(_host, _document, connectorPaneTerminal.Parameter.Name, isReadOnly, refTestValue, typeName));
                                    break;
                                case "AutomationRefnum":
                                    fields.Add(new COMReferenceDataItem(_host,_document,connectorPaneTerminal.Parameter.Name, isReadOnly, null));
                                    break;
                                case "Cluster":
                                    fields.Add(new ClusterDataItem(_host, _document, connectorPaneTerminal.Parameter.Name, niType, isReadOnly, getCurrentValue));
                                    break;
                                case "Path":
                                    fields.Add(new PathDataItem(_host, _document, connectorPaneTerminal.Parameter.Name, isReadOnly, getCurrentValue));
                                    break;
                                case "Timestamp":
                                    fields.Add(new TimestampDataItem(_host, _document, connectorPaneTerminal.Parameter.Name, isReadOnly, getCurrentValue));
                                    break;
                                default:
                                    break;
                            }
                            break;
                        default:
                            break;
                    }
                }

                _fields = fields.ToArray();
                _names = _fields.Select(field => field.Name).ToList();
                NumItems = _fields.Length;

                await ActivityHelpers.ContinueOnBackground(_host, currentThreadPriority);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                throw;
            }
            return true;
        }

        #endregion

        #region Public Methods

        public string Name {get; private set; }

        private LVNXGDataItemType DataItemType { get; }

        LVNXGDataItemType ILVNXGDataItem.DataItemType
        {
            get
            {
                return DataItemType;
            }
        }

        public string DataItemTypeName => string.Empty;

        public int NumItems { get; private set; }

        public ILVNXGDataItem GetNthSubProperty(int index)
        {
            return _fields[index];
        }

        public ILVNXGDataItem GetNthSubPropertyByName(string propertyName)
        {
            var index = _names.IndexOf(propertyName);
            return _fields[index];
        }

        public string GetNthSubPropertyName(int index)
        {
            return _names[index];
        }

        public LVNXGDataItemType GetNthSubPropertyType(int index)
        {
            return _fields[index].DataItemType;
        }

        public ILVNXGDataItemCollection GetItems()
        {
            return _fieldsCollection ?? (_fieldsCollection = new DataItemCollection(_host, _document, _isReadOnly, _fields));
        }

        public ILVNXGDataItem AddItem(string name, LVNXGDataItemType itemType, string typeName)
        {
            try
            {
                if (_isReadOnly)
                {
                    throw new InvalidOperationException("Cannot set Value for readonly DataItem");
                }
                Array.Resize(ref _fields, _fields.Length + 1);
                switch (itemType)
                {
                    case LVNXGDataItemType.Number:
                        _fields[_fields.Length - 1] = new NumberDataItem(_host, name, NITypeKind.DoubleFloat, _isReadOnly, 0);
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
                        var lowerTypeName = typeName.ToLower();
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
                                _fields[_fields.Length - 1] = new WaveformDataItem(_host, _document, name, NITypeKind.Waveform, typeName, _isReadOnly, false);
                                break;
                            default:
                                throw new ArgumentException($"Invalid typeName - {typeName}", nameof(typeName));
                        }
                        break;
                    default:
                        throw new NotSupportedException();
                }
                _names.Add(name);
                NumItems = _fields.Length;
                return _fields[_fields.Length - 1];
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
                throw;
            }
        }
        #endregion
    }
}
