/*
 * Presents a waveform value (integer, floating-point or complex analog, or digital) to COM clients
 * as a composite data item with four fields in a fixed order: start time t0, sample interval dt in
 * seconds, the sample array Y, and an attributes array. The short constructor builds empty fields
 * whose sample element type is picked from the type name. The constructor that takes a value
 * splits a supplied or VI-read waveform into those fields through Init, running on the UI thread.
 * The index and name lookups all read the shared _fields array and _names list, which both
 * constructors fill with matching positions. GetWaveform goes the other way, rebuilding a typed
 * waveform from the fields' current values and copying attribute entries back through
 * UpdateAttributes.
 */
#region Using Directives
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
using NationalInstruments.PanelCommon.SourceModel;

#endregion

namespace NationalInstruments.LVNXG.COMServer.Interfaces
{
    /// <summary>
    /// Implementation of the <see cref="ILVNXGDataItem"/> interface for waveform data items.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    internal class WaveformDataItem : Disposable, ILVNXGDataItem, ILVNXGWaveformDataItem, ILVNXGClusterDataItem
    {
        internal const string InterfaceId = "6D1B96FE-A8A2-4B49-BB6B-3980A05A54C6";

        #region Member Variables

        /// <summary>
        /// Host passed to every sub-item and used by Init to reach the UI thread before the VI
        /// model is read.
        /// </summary>
        private readonly ICompositionHost _host;
        /// <summary>
        /// Read-only flag handed unchanged to every sub-item and to the collection built by
        /// GetItems, so the whole tree shares one setting.
        /// </summary>
        private readonly bool _isReadOnly;
        /// <summary>
        /// Document given to the array sub-items; Init also casts it to VIDocument to look up the
        /// named data item, so that path needs a VI document.
        /// </summary>
        private readonly Document _document;
        private NITypeKind _niTypeKind;

        // Holds the names of the sub data items
        private IList<string> _names;

        // The sub data items for the waveform
        private ILVNXGDataItem[] _fields;

        #endregion

        #region Constructor

        /// <summary>
        /// Create a Waveform Data Item with default sub items
        /// </summary>
        /// <param name="host">Composition Host</param>
        /// <param name="document">VI Document</param>
        /// <param name="name">The name of the item</param>
        /// <param name="niTypeKind">NITypeKind of subitem</param>
        /// <param name="niTypeName">Name of NITypeKind of subitem</param>
        /// <param name="isReadOnly">Is the item read-only</param>
        /// <param name="getCurrentValue">Flag to signal if we should get the value from the front panel or not</param>
        internal WaveformDataItem(
            ICompositionHost host,
            Document document,
            string name,
            NITypeKind niTypeKind,
            string niTypeName,
            bool isReadOnly,
            bool getCurrentValue)
        {
            // Builds an empty waveform item of the element type named by niTypeName, with t0 at
            // the minimum timestamp, dt of zero, an empty Y and no attributes.
            _host = host;
            _document = document;
            Name = name;
            DataItemType = LVNXGDataItemType.Waveform;

            _isReadOnly = isReadOnly;
            _niTypeKind = niTypeKind;
            DataItemTypeName = niTypeName;

            // Four fields, in the order t0, dt, Y, attributes; every index used in this class (0
            // to 3) assumes this layout.
            NumItems = 4;
            // _fields is still null here, and Array.Resize on a null array allocates a new array
            // of the requested length, so this yields four empty slots.
            Array.Resize(ref _fields, NumItems);
            // Positions in this list must match the slots in _fields, because
            // GetNthSubPropertyByName turns a name into an index with IndexOf and then reads
            // _fields at that index.
            _names = new List<string> {"t0", "dt", "Y", "attributes"};

            // Slots 0, 1 and 3 do not depend on the element type, so they are filled before the
            // switch; only slot 2 varies.
            _fields[0] = new TimestampDataItem(_host, _names[0], _isReadOnly, PrecisionDateTime.MinValue);
            _fields[1] = new NumberDataItem(_host, _names[1], NITypeKind.Double, _isReadOnly, 0);
            // The attributes field starts from a new, empty property dictionary, so a fresh item
            // carries no attribute entries.
            _fields[3] = new ArrayDataItem(_host, _document, _names[3], NITypeKind.Array,
                _isReadOnly, new ExtendedPropertyDictionary());
            // Picks the CLR element type of the empty Y array from the type name, for example
            // "Int16AnalogWaveform" gives an empty Int16 array tagged NITypeKind.Int16. Complex
            // names use ComplexDouble or ComplexSingle elements.
            switch (DataItemTypeName)
            {

                case "UInt8AnalogWaveform":
                    _fields[2] = new ArrayDataItem(_host, _document, _names[2], NITypeKind.Array,
                        _isReadOnly, getCurrentValue, new byte[] { }, NITypeKind.UInt8);
                    break;
                case "UInt16AnalogWaveform":
                    _fields[2] = new ArrayDataItem(_host, _document, _names[2], NITypeKind.Array,
                        _isReadOnly, getCurrentValue, new UInt16[] { }, NITypeKind.UInt16);
                    break;
                case "UInt32AnalogWaveform":
                    _fields[2] = new ArrayDataItem(_host, _document, _names[2], NITypeKind.Array,
                        _isReadOnly, getCurrentValue, new UInt32[] { }, NITypeKind.UInt32);
                    break;
                case "UInt64AnalogWaveform":
                    _fields[2] = new ArrayDataItem(_host, _document, _names[2], NITypeKind.Array,
                        _isReadOnly, getCurrentValue, new UInt64[] { }, NITypeKind.UInt64);
                    break;
                case "Int8AnalogWaveform":
                    _fields[2] = new ArrayDataItem(_host, _document, _names[2], NITypeKind.Array,
                        _isReadOnly, getCurrentValue, new sbyte[] { }, NITypeKind.Int8);
                    break;
                case "Int16AnalogWaveform":
                    _fields[2] = new ArrayDataItem(_host, _document, _names[2], NITypeKind.Array,
                        _isReadOnly, getCurrentValue, new Int16[] { }, NITypeKind.Int16);
                    break;
                case "Int32AnalogWaveform":
                    _fields[2] = new ArrayDataItem(_host, _document, _names[2], NITypeKind.Array,
                        _isReadOnly, getCurrentValue, new Int32[] { }, NITypeKind.Int32);
                    break;
                case "Int64AnalogWaveform":
                    _fields[2] = new ArrayDataItem(_host, _document, _names[2], NITypeKind.Array,
                        _isReadOnly, getCurrentValue, new Int64[] { }, NITypeKind.Int64);
                    break;
                case "ComplexDoubleAnalogWaveform":
                    _fields[2] = new ArrayDataItem(_host, _document, _names[2], NITypeKind.Array,
                        _isReadOnly, getCurrentValue, new ComplexDouble[] { }, NITypeKind.ComplexDouble);
                    break;
                case "ComplexSingleAnalogWaveform":
                    _fields[2] = new ArrayDataItem(_host, _document, _names[2], NITypeKind.Array, _isReadOnly,
                        getCurrentValue, new ComplexSingle[] { }, NITypeKind.ComplexSingle);
                    break;
                case "DoubleAnalogWaveform":
                    _fields[2] = new ArrayDataItem(_host, _document, _names[2], NITypeKind.Array, _isReadOnly,
                        getCurrentValue, new double[] { }, NITypeKind.Double);
                    break;
                case "SingleAnalogWaveform":
                    _fields[2] = new ArrayDataItem(_host, _document, _names[2], NITypeKind.Array, _isReadOnly,
                        getCurrentValue, new Single[] { }, NITypeKind.Single);
                    break;
                default:
                    // Any other name throws here, including "DigitalWaveform", which only the
                    // value-taking constructor accepts.
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Builds the item from a waveform value; when currentValue is null, the value is read from
        /// the VI document instead. All field construction is done by Init.
        /// </summary>
        internal WaveformDataItem(
            ICompositionHost host,
            Document document,
            string name,
            NITypeKind niTypeKind,
            string niTypeName,
            bool isReadOnly,
            bool getCurrentValue,
            object currentValue)
        {
            _host = host;
            _document = document;
            Name = name;
            DataItemType = LVNXGDataItemType.Waveform;
            _isReadOnly = isReadOnly;
            _niTypeKind = niTypeKind;
            DataItemTypeName = niTypeName;
            // Blocks on Init through Task.Result, so the fields exist once the constructor
            // returns; any exception from Init reaches the caller wrapped in an
            // AggregateException.
            var t = Init(getCurrentValue, currentValue).Result;
        }

        /// <summary>
        /// Fills _fields and _names from a waveform value, reading it from the VI when none was
        /// given, and returns true once every field is set.
        /// </summary>
        private async Task<bool> Init(bool getCurrentValue, object currentValue)
        {
            // Waits on the host's ContinueOnUI task before the VI model and its controls are read;
            // everything below runs after that await.
            await _host.ContinueOnUI("Init");
            try
            {
                // With no supplied value, looks up the first VI data item whose name matches Name
                // and takes the value from there.
                if (currentValue == null)
                {
                    var viModel = ((VIDocument)_document).VirtualInstrument;
                    var dataItem = viModel.MatchingDataItems(Name).FirstOrDefault();
                    var dType = dataItem.DataType.GetKind();

                    var dataItemUIModel = dataItem.SingleBinding.Bindable.Control;

                    // When the data item is an array, its control is an ArrayViewerModel, and the
                    // control's default element value, a single waveform, is used instead of the
                    // whole array.
                    if (dType == NITypeKind.Array)
                    {
                        currentValue = ((ArrayViewerModel)dataItemUIModel).DefaultElementValue;
                    }
                    else
                    {
                        // Otherwise the helper reads the value, and getCurrentValue selects
                        // between reading from the front panel or not, as that flag is passed
                        // through.
                        currentValue = VIHelper.GetDataItemValue(viModel, Name, getCurrentValue);
                    }
                }
                // Same four-slot layout and name order as the short constructor, so the lookups
                // behave the same whichever constructor ran.
                NumItems = 4;
                Array.Resize(ref _fields, NumItems);
                _names = new List<string> { "t0", "dt", "Y", "attributes" };

                //Update Fields
                switch (DataItemTypeName)
                {

                    case "UInt8AnalogWaveform":
                        {
                            // Each analog case splits the waveform the same way: t0 from the
                            // precision start time, dt as the sample interval in seconds (an
                            // interval of 1 ms gives 0.001), Y from the raw sample data, and
                            // attributes from the extended properties.
                            var item = currentValue as AnalogWaveform<byte>;

                            _fields[0] = new TimestampDataItem(_host, _names[0], _isReadOnly,
                                item.PrecisionTiming.StartTime);
                            _fields[1] = new NumberDataItem(_host, _names[1], NITypeKind.Double, _isReadOnly,
                                item.PrecisionTiming.SampleInterval.TotalSeconds);
                            _fields[2] = new ArrayDataItem(_host,
                            _document, _names[2], NITypeKind.Array,
                                _isReadOnly, getCurrentValue, item.GetRawData(), NITypeKind.UInt8);
                            _fields[3] = new ArrayDataItem(_host, _document, _names[3], NITypeKind.Array,
                                _isReadOnly, item.ExtendedProperties);
                            break;
                        }
                    case "UInt16AnalogWaveform":
                        {
                            var item = currentValue as AnalogWaveform<UInt16>;
                            _fields[0] = new TimestampDataItem(_host, _names[0], _isReadOnly,
                                item.PrecisionTiming.StartTime);
                            _fields[1] = new NumberDataItem(_host, _names[1], NITypeKind.Double, _isReadOnly,
                                item.PrecisionTiming.SampleInterval.TotalSeconds);
                            _fields[2] = new ArrayDataItem(_host, _document, _names[2], NITypeKind.Array,
                                _isReadOnly, getCurrentValue, item.GetRawData(), NITypeKind.UInt16);
                            _fields[3] = new ArrayDataItem(_host, _document, _names[3], NITypeKind.Array,
                                _isReadOnly, item.ExtendedProperties);
                            break;
                        }
                    case "UInt32AnalogWaveform":
                        {
                            var item = currentValue as AnalogWaveform<UInt32>;
                            _fields[0] = new TimestampDataItem(_host, _names[0], _isReadOnly,
                                item.PrecisionTiming.StartTime);
                            _fields[1] = new NumberDataItem(_host, _names[1], NITypeKind.Double, _isReadOnly,
                                item.PrecisionTiming.SampleInterval.TotalSeconds);
                            _fields[2] = new ArrayDataItem(_host, _document, _names[2], NITypeKind.Array,
                                _isReadOnly, getCurrentValue, item.GetRawData(), NITypeKind.UInt32);
                            _fields[3] = new ArrayDataItem(_host, _document, _names[3], NITypeKind.Array,
                                _isReadOnly, item.ExtendedProperties);
                            break;
                        }
                    case "UInt64AnalogWaveform":
                        {
                            var item = currentValue as AnalogWaveform<UInt64>;
                            _fields[0] = new TimestampDataItem(_host, _names[0], _isReadOnly,
                                item.PrecisionTiming.StartTime);
                            _fields[1] = new NumberDataItem(_host, _names[1], NITypeKind.Double, _isReadOnly,
                                item.PrecisionTiming.SampleInterval.TotalSeconds);
                            _fields[2] = new ArrayDataItem(_host, _document, _names[2], NITypeKind.Array,
                                _isReadOnly, getCurrentValue, item.GetRawData(), NITypeKind.UInt64);
                            _fields[3] = new ArrayDataItem(_host, _document, _names[3], NITypeKind.Array,
                                _isReadOnly, item.ExtendedProperties);
                            break;
                        }
                    case "Int8AnalogWaveform":
                        {
                            var item = currentValue as AnalogWaveform<sbyte>;
                            _fields[0] = new TimestampDataItem(_host, _names[0], _isReadOnly,
                                item.PrecisionTiming.StartTime);
                            _fields[1] = new NumberDataItem(_host, _names[1], NITypeKind.Double, _isReadOnly,
                                item.PrecisionTiming.SampleInterval.TotalSeconds);
                            _fields[2] = new ArrayDataItem(_host, _document, _names[2], NITypeKind.Array,
                                _isReadOnly, getCurrentValue, item.GetRawData(), NITypeKind.Int8);
                            _fields[3] = new ArrayDataItem(_host, _document, _names[3], NITypeKind.Array,
                                _isReadOnly, item.ExtendedProperties);
                            break;
                        }
                    case "Int16AnalogWaveform":
                        {
                            var item = currentValue as AnalogWaveform<Int16>;
                            _fields[0] = new TimestampDataItem(_host, _names[0], _isReadOnly,
                                item.PrecisionTiming.StartTime);
                            _fields[1] = new NumberDataItem(_host, _names[1], NITypeKind.Double, _isReadOnly,
                                item.PrecisionTiming.SampleInterval.TotalSeconds);
                            _fields[2] = new ArrayDataItem(_host, _document, _names[2], NITypeKind.Array,
                                _isReadOnly, getCurrentValue, item.GetRawData(), NITypeKind.Int16);
                            _fields[3] = new ArrayDataItem(_host, _document, _names[3], NITypeKind.Array,
                                _isReadOnly, item.ExtendedProperties);
                            break;
                        }
                    case "Int32AnalogWaveform":
                        {
                            var item = currentValue as AnalogWaveform<Int32>;
                            _fields[0] = new TimestampDataItem(_host, _names[0], _isReadOnly,
                                item.PrecisionTiming.StartTime);
                            _fields[1] = new NumberDataItem(_host, _names[1], NITypeKind.Double, _isReadOnly,
                                item.PrecisionTiming.SampleInterval.TotalSeconds);
                            _fields[2] = new ArrayDataItem(_host, _document, _names[2], NITypeKind.Array,
                                _isReadOnly, getCurrentValue, item.GetRawData(), NITypeKind.Int32);
                            _fields[3] = new ArrayDataItem(_host, _document, _names[3], NITypeKind.Array,
                                _isReadOnly, item.ExtendedProperties);
                            break;
                        }
                    case "Int64AnalogWaveform":
                        {
                            var item = currentValue as AnalogWaveform<Int64>;
                            _fields[0] = new TimestampDataItem(_host, _names[0], _isReadOnly,
                                item.PrecisionTiming.StartTime);
                            _fields[1] = new NumberDataItem(_host, _names[1], NITypeKind.Double, _isReadOnly,
                                item.PrecisionTiming.SampleInterval.TotalSeconds);
                            _fields[2] = new ArrayDataItem(_host,
                                _document, _names[2], NITypeKind.Array,
                                _isReadOnly, getCurrentValue, item.GetRawData(), NITypeKind.Int64);
                            _fields[3] = new ArrayDataItem(_host,
                                _document, _names[3], NITypeKind.Array,
                                _isReadOnly, item.ExtendedProperties);
                            break;
                        }
                    case "ComplexDoubleAnalogWaveform":
                        {
                            // Complex type names expect a ComplexWaveform rather than an
                            // AnalogWaveform; the fields come from the same four parts.
                            var item = currentValue as ComplexWaveform<ComplexDouble>;
                            _fields[0] = new TimestampDataItem(_host, _names[0], _isReadOnly,
                                item.PrecisionTiming.StartTime);
                            _fields[1] = new NumberDataItem(_host, _names[1], NITypeKind.Double, _isReadOnly,
                                item.PrecisionTiming.SampleInterval.TotalSeconds);
                            _fields[2] = new ArrayDataItem(_host, _document,
                                _names[2], NITypeKind.Array,
                                _isReadOnly, getCurrentValue, item.GetRawData()
                                , NITypeKind.ComplexDouble);
                            _fields[3] = new ArrayDataItem(_host, _document, _names[3], NITypeKind.Array,
                                _isReadOnly, item.ExtendedProperties);
                            break;
                        }
                    case "ComplexSingleAnalogWaveform":
                        {
                            var item = currentValue as ComplexWaveform<ComplexSingle>;
                            _fields[0] = new TimestampDataItem(_host, _names[0], _isReadOnly,
                                item.PrecisionTiming.StartTime);
                            _fields[1] = new NumberDataItem(_host, _names[1], NITypeKind.Double, _isReadOnly,
                                item.PrecisionTiming.SampleInterval.TotalSeconds);
                            _fields[2] = new ArrayDataItem(_host, _document,
                                _names[2], NITypeKind.Array,
                                _isReadOnly, getCurrentValue, item.GetRawData(), NITypeKind.ComplexSingle);
                            _fields[3] = new ArrayDataItem(_host, _document,
                                _names[3], NITypeKind.Array,
                                _isReadOnly, item.ExtendedProperties);
                            break;
                        }
                    case "DoubleAnalogWaveform":
                        {
                            var item = currentValue as AnalogWaveform<double>;
                            _fields[0] = new TimestampDataItem(_host, _names[0], _isReadOnly,
                                item.PrecisionTiming.StartTime);
                            _fields[1] = new NumberDataItem(_host, _names[1], NITypeKind.Double, _isReadOnly,
                                item.PrecisionTiming.SampleInterval.TotalSeconds);
                            _fields[2] = new ArrayDataItem(_host,
                                _document, _names[2], NITypeKind.Array,
                                _isReadOnly, getCurrentValue, item.GetRawData(), NITypeKind.Double);
                            _fields[3] = new ArrayDataItem(_host,
                                _document, _names[3], NITypeKind.Array,
                                _isReadOnly, item.ExtendedProperties);
                            break;
                        }
                    case "SingleAnalogWaveform":
                        {
                            var item = currentValue as AnalogWaveform<Single>;
                            _fields[0] = new TimestampDataItem(_host, _names[0], _isReadOnly,
                                item.PrecisionTiming.StartTime);
                            _fields[1] = new NumberDataItem(_host, _names[1], NITypeKind.Double, _isReadOnly,
                                item.PrecisionTiming.SampleInterval.TotalSeconds);
                            _fields[2] = new ArrayDataItem(_host,
                                _document, _names[2], NITypeKind.Array,
                                _isReadOnly, getCurrentValue, item.GetRawData(), NITypeKind.Single);
                            _fields[3] = new ArrayDataItem(_host,
                                _document, _names[3], NITypeKind.Array,
                                _isReadOnly, item.ExtendedProperties);
                            break;
                        }
                    // A digital waveform supplies t0, dt and attributes, but Y is set to an empty
                    // byte array rather than taken from the waveform's samples.
                    case "DigitalWaveform":
                        {
                            var item = currentValue as DigitalWaveform;
                            _fields[0] = new TimestampDataItem(_host, _names[0], _isReadOnly,
                                item.PrecisionTiming.StartTime);
                            _fields[1] = new NumberDataItem(_host, _names[1], NITypeKind.Double, _isReadOnly,
                                item.PrecisionTiming.SampleInterval.TotalSeconds);
                            _fields[2] = new ArrayDataItem(_host,
                                _document, _names[2], NITypeKind.Array,
                                _isReadOnly, getCurrentValue, new byte[] { }, NITypeKind.UInt8);
                            _fields[3] = new ArrayDataItem(_host,
                                _document, _names[3], NITypeKind.Array,
                                _isReadOnly, item.ExtendedProperties);
                            break;
                        }
                    default:
                        // Type names outside the cases above throw, which ends up inside the
                        // AggregateException seen by the constructor.
                        throw new NotImplementedException();
                }
            }
            catch (Exception e)
            {
                // Prints the exception to the console, then rethrows it with its original stack
                // trace.
                Console.WriteLine(e);
                throw;
            }

            // The value only gives the task a result for the constructor's Task.Result to wait on.
            return true;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the name of data item.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets type of DataItem.
        /// </summary>
        public LVNXGDataItemType DataItemType { get; }

        /// <summary>
        /// Type of Data Item
        /// </summary>
        public string DataItemTypeName { get; }

        /// <summary>
        /// Gets number of sub-items in a DataItem.
        /// </summary>
        public int NumItems { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Gets n-th sub-item of data item.
        /// </summary>
        /// <param name="index">Index startig at 0 to retrive the n-th sub-item.</param>
        /// <returns>ILVNXGDataItem interface.</returns>
        public ILVNXGDataItem GetNthSubProperty(int index)
        {
            // The index must be 0 to 3; anything else throws IndexOutOfRangeException from the
            // array access.
            return _fields[index];
        }

        /// <summary>
        /// Gets the sub-item whoes name is <c>propertyName</c> of data item.
        /// </summary>
        /// <param name="propertyName">Property Name using RepeatedBlock Naming. i.e. elem[]</param>
        /// <returns>ILVNXGDataItem interface.</returns>
        public ILVNXGDataItem GetNthSubPropertyByName(string propertyName)
        {
            // IndexOf on the list uses the default string equality, so matching is exact and
            // case-sensitive: "Y" returns field 2, while "y" returns null.
            var index = _names.IndexOf(propertyName);
            return index < 0 ? null : _fields[index];
        }

        /// <summary>
        /// Gets the n-th sub-item name of data item.
        /// </summary>
        /// <param name="index">Index startig at 0 to retrive the n-th sub-item.</param>
        /// <returns>String Name of Sub-Property.</returns>
        public string GetNthSubPropertyName(int index)
        {
            // Uses the same 0 to 3 positions as GetNthSubProperty, so name and item at one index
            // always describe the same field.
            return _names[index];
        }

        /// <summary>
        /// Gets the n-th sub-item type of data item.
        /// </summary>
        /// <param name="index">Index startig at 0 to retrive the n-th sub-item.</param>
        /// <returns>LVNXGDataItemType.</returns>
        public LVNXGDataItemType GetNthSubPropertyType(int index)
        {
            // Reports the sub-item's own type, so index 0 gives the timestamp type, 1 the number
            // type and 2 and 3 the array type.
            return _fields[index].DataItemType;
        }

        /// <summary>
        /// Gets sub-items as ILVNXGDataItemCollection interface.
        /// </summary>
        /// <returns>ILVNXGDataItemCollection interface.</returns>
        public ILVNXGDataItemCollection GetItems()
        {
            // A new collection object is built from the current fields on each call, using the
            // same host, document and read-only flag as this item.
            return new DataItemCollection(_host, _document, _isReadOnly, _fields);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Update the waveform attributes from the attributes sub item.
        /// </summary>
        /// <param name="dictonary">The dictionary to update.</param>
        private void UpdateAttributes(ExtendedPropertyDictionary dictonary)
        {
            // Reads the attributes field (slot 3) as an array of clusters and adds one dictionary
            // entry per cluster element to the target dictionary.
            var attrItem = _fields[3] as ILVNXGArrayDataItem;
            var clusterArray = attrItem.GetClusterArray();
            foreach (var child in clusterArray)
            {
                // Only the first sub-item of each cluster is read: its Name becomes the key and
                // its own value becomes the entry value. For example, a number item named "gain"
                // holding 2.5 adds gain = 2.5.
                var key = child.GetNthSubProperty(0);
                switch (key.DataItemType)
                {
                    // Array and cluster values are skipped, and types with no case here are
                    // skipped too, so only scalar values reach the dictionary.
                    case LVNXGDataItemType.Array:
                        break;
                    case LVNXGDataItemType.Cluster:
                        break;
                    case LVNXGDataItemType.Boolean:
                        dictonary.Add(key.Name, (key as ILVNXGBooleanDataItem).GetBooleanValue());
                        break;
                    case LVNXGDataItemType.Number:
                        dictonary.Add(key.Name, (key as ILVNXGNumberDataItem).GetDouble());
                        break;
                    case LVNXGDataItemType.String:
                        // String values are taken through the ASCII getter before being stored.
                        dictonary.Add(key.Name, (key as ILVNXGStringDataItem).GetStringAsASCII());
                        break;
                    case LVNXGDataItemType.Path:
                        dictonary.Add(key.Name, (key as ILVNXGPathDataItem).Path);
                        break;
                    case LVNXGDataItemType.Timestamp:
                        dictonary.Add(key.Name, (key as ILVNXGTimestampDataItem).Timestamp);
                        break;
                }
            }

        }

        /// <summary>
        /// Rebuilds a typed waveform from the current field values: samples from Y, timing from t0
        /// and dt, and attributes from the attributes array. The case is chosen by
        /// DataItemTypeName.
        /// </summary>
        public object GetWaveform()
        {
            switch (DataItemTypeName)
            {
                case "UInt8AnalogWaveform":
                    {
                        // Samples are read as doubles and cast to the element type; the cast drops
                        // any fraction, so 3.7 becomes 3.
                        var value = AnalogWaveform<byte>.FromArray1D(
                            Array.ConvertAll((_fields[2] as ILVNXGArrayDataItem).GetDoubleArray(),
                                x => (byte)(x)));
                        // dt is taken as seconds for a regular interval, and the t0 timestamp text
                        // is parsed with DateTime.Parse and then converted to local time before it
                        // becomes the start time.
                        value.Timing = WaveformTiming.CreateWithRegularInterval(
                            TimeSpan.FromSeconds((_fields[1] as ILVNXGNumberDataItem).GetDouble()),
                            DateTime.Parse((_fields[0] as ILVNXGTimestampDataItem).Timestamp).ToLocalTime());
                        // Attribute entries from slot 3 are added to the new waveform's own
                        // property dictionary, which starts out empty.
                        UpdateAttributes(value.ExtendedProperties);
                        return value;
                    }

                case "UInt16AnalogWaveform":
                    {
                        var value = AnalogWaveform<UInt16>.FromArray1D(
                            Array.ConvertAll((_fields[2] as ILVNXGArrayDataItem).GetDoubleArray(),
                                x => (UInt16)(x)));
                        value.Timing = WaveformTiming.CreateWithRegularInterval(
                            TimeSpan.FromSeconds((_fields[1] as ILVNXGNumberDataItem).GetDouble()),
                            DateTime.Parse((_fields[0] as ILVNXGTimestampDataItem).Timestamp).ToLocalTime());
                        UpdateAttributes(value.ExtendedProperties);
                        return value;
                    }
                case "UInt32AnalogWaveform":
                    {
                        var value = AnalogWaveform<UInt32>.FromArray1D(
                            Array.ConvertAll((_fields[2] as ILVNXGArrayDataItem).GetDoubleArray(),
                                x => (UInt32)(x)));
                        value.Timing = WaveformTiming.CreateWithRegularInterval(
                            TimeSpan.FromSeconds((_fields[1] as ILVNXGNumberDataItem).GetDouble()),
                            DateTime.Parse((_fields[0] as ILVNXGTimestampDataItem).Timestamp).ToLocalTime());
                        UpdateAttributes(value.ExtendedProperties);
                        return value;
                    }
                case "UInt64AnalogWaveform":
                    {
                        // 64-bit samples are read through GetUInt64Array instead of through
                        // doubles, which cannot hold every 64-bit value exactly.
                        var value = AnalogWaveform<UInt64>.FromArray1D(
                            (_fields[2] as ILVNXGArrayDataItem).GetUInt64Array());
                        value.Timing = WaveformTiming.CreateWithRegularInterval(
                            TimeSpan.FromSeconds((_fields[1] as ILVNXGNumberDataItem).GetDouble()),
                            DateTime.Parse((_fields[0] as ILVNXGTimestampDataItem).Timestamp).ToLocalTime());
                        UpdateAttributes(value.ExtendedProperties);
                        return value;
                    }
                case "Int8AnalogWaveform":
                    {
                        var value = AnalogWaveform<sbyte>.FromArray1D(
                            Array.ConvertAll((_fields[2] as ILVNXGArrayDataItem).GetDoubleArray(), x => (sbyte)(x)));
                        value.Timing = WaveformTiming.CreateWithRegularInterval(
                            TimeSpan.FromSeconds((_fields[1] as ILVNXGNumberDataItem).GetDouble()),
                            DateTime.Parse((_fields[0] as ILVNXGTimestampDataItem).Timestamp).ToLocalTime());
                        UpdateAttributes(value.ExtendedProperties);
                        return value;
                    }
                case "Int16AnalogWaveform":
                    {
                        var value = AnalogWaveform<Int16>.FromArray1D(
                            Array.ConvertAll((_fields[2] as ILVNXGArrayDataItem).GetDoubleArray(), x => (Int16)(x)));
                        value.Timing = WaveformTiming.CreateWithRegularInterval(
                            TimeSpan.FromSeconds((_fields[1] as ILVNXGNumberDataItem).GetDouble()),
                            DateTime.Parse((_fields[0] as ILVNXGTimestampDataItem).Timestamp).ToLocalTime());
                        UpdateAttributes(value.ExtendedProperties);
                        return value;
                    }
                case "Int32AnalogWaveform":
                    {
                        var value = AnalogWaveform<Int32>.FromArray1D(
                            Array.ConvertAll((_fields[2] as ILVNXGArrayDataItem).GetDoubleArray(), x => (Int32)(x)));
                        value.Timing = WaveformTiming.CreateWithRegularInterval(
                            TimeSpan.FromSeconds((_fields[1] as ILVNXGNumberDataItem).GetDouble()),
                            DateTime.Parse((_fields[0] as ILVNXGTimestampDataItem).Timestamp).ToLocalTime());
                        UpdateAttributes(value.ExtendedProperties);
                        return value;
                    }
                case "Int64AnalogWaveform":
                    {
                        // Like the unsigned case, signed 64-bit samples bypass the double array to
                        // keep their full precision.
                        var value =
                            AnalogWaveform<Int64>.FromArray1D((_fields[2] as ILVNXGArrayDataItem).GetInt64Array());
                        value.Timing = WaveformTiming.CreateWithRegularInterval(
                            TimeSpan.FromSeconds((_fields[1] as ILVNXGNumberDataItem).GetDouble()),
                            DateTime.Parse((_fields[0] as ILVNXGTimestampDataItem).Timestamp).ToLocalTime());
                        UpdateAttributes(value.ExtendedProperties);
                        return value;
                    }
                case "ComplexDoubleAnalogWaveform":
                    {
                        // The complex getters are reached through the concrete ArrayDataItem type
                        // rather than the array interface, so slot 2 must be that class for this
                        // cast to work.
                        var value =
                            ComplexWaveform<ComplexDouble>.FromArray1D(
                                    (_fields[2] as ArrayDataItem).GetComplexDoubleArray());
                        var timing = WaveformTiming.CreateWithRegularInterval(
                            TimeSpan.FromSeconds((_fields[1] as ILVNXGNumberDataItem).GetDouble()),
                            DateTime.Parse((_fields[0] as ILVNXGTimestampDataItem).Timestamp).ToLocalTime()
                            );
                        // Complex waveforms receive their timing through PrecisionTiming,
                        // converted from the regular-interval timing built just above.
                        value.PrecisionTiming = PrecisionWaveformTiming.FromWaveformTiming(timing);
                        UpdateAttributes(value.ExtendedProperties);
                        return value;
                    }
                case "ComplexSingleAnalogWaveform":
                    {
                        var value =
                            ComplexWaveform<ComplexSingle>.FromArray1D(
                                    (_fields[2] as ArrayDataItem).GetComplexSingleArray());
                        var timing = WaveformTiming.CreateWithRegularInterval(
                            TimeSpan.FromSeconds((_fields[1] as ILVNXGNumberDataItem).GetDouble()),
                            DateTime.Parse((_fields[0] as ILVNXGTimestampDataItem).Timestamp).ToLocalTime()
                            );
                        value.PrecisionTiming = PrecisionWaveformTiming.FromWaveformTiming(timing);
                        UpdateAttributes(value.ExtendedProperties);
                        return value;
                    }
                case "DoubleAnalogWaveform":
                    {
                        // Double samples need no conversion, so the array from slot 2 is used as
                        // it is.
                        var value =
                            AnalogWaveform<Double>.FromArray1D((_fields[2] as ILVNXGArrayDataItem).GetDoubleArray());
                        var timing = WaveformTiming.CreateWithRegularInterval(
                            TimeSpan.FromSeconds((_fields[1] as ILVNXGNumberDataItem).GetDouble()),
                            DateTime.Parse((_fields[0] as ILVNXGTimestampDataItem).Timestamp).ToLocalTime()
                            );
                        value.Timing = timing;
                        UpdateAttributes(value.ExtendedProperties);
                        return value;
                    }
                case "SingleAnalogWaveform":
                    {
                        // Narrowing each double to Single can lose precision, for example 0.1 is
                        // stored as the nearest float value.
                        var value =
                            AnalogWaveform<Single>.FromArray1D(
                                Array.ConvertAll((_fields[2] as ILVNXGArrayDataItem).GetDoubleArray(),
                                    x => (Single)(x)));
                        var timing = WaveformTiming.CreateWithRegularInterval(
                            TimeSpan.FromSeconds((_fields[1] as ILVNXGNumberDataItem).GetDouble()),
                            DateTime.Parse((_fields[0] as ILVNXGTimestampDataItem).Timestamp).ToLocalTime()
                            );
                        value.Timing = timing;
                        UpdateAttributes(value.ExtendedProperties);
                        return value;
                    }
                case "DigitalWaveform":
                    // The digital case returns a new waveform built from an empty port array; the
                    // t0, dt and attributes fields are not read for it.
                    return DigitalWaveform.FromPort(new byte[0]);
                default:
                    // Unknown type names throw, matching the constructors' handling of the same
                    // names.
                    throw new NotImplementedException();
            }

        }

        public ILVNXGDataItem AddItem(string name, LVNXGDataItemType itemType, string typeName)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
