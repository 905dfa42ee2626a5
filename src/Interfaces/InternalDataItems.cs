/*
 * Wraps LabVIEW NXG timestamp and variant values as COM-visible data items that can be read from a
 * VI document or built from a value already in hand. TimestampDataItem keeps its value only as
 * local-time text in one fixed invariant-culture pattern and parses that text back when a
 * PrecisionDateTime is needed. VariantDataItem works out the runtime type of a supplied NIVariant,
 * or of the document's data item named Name, and holds a matching inner ILVNXGDataItem built by
 * GetDataItem. Its GetValueInternal turns that inner item back into a typed NIVariant.
 * Constructors that read the document block on an async init that first moves onto the UI thread
 * through ActivityHelpers.ContinueOnUI, and the read-only flag makes every setter and ChangeType
 * throw InvalidOperationException.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Globalization;

using NationalInstruments.Composition;
using NationalInstruments.Shell;
using NationalInstruments.Core;
using NationalInstruments.VI.Design;
using NationalInstruments.DataTypes;
using NationalInstruments.DataValues;
using NationalInstruments.PanelCommon.SourceModel;

namespace NationalInstruments.LVNXG.COMServer.Interfaces
{
    /// <summary>
    /// A timestamp data item whose whole state is a string in the pattern M/d/yyyy h:mm:ss.fff tt,
    /// so a value written through Timestamp is not checked until GetValueInternal parses it.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    internal class TimestampDataItem : ILVNXGDataItem, ILVNXGTimestampDataItem
    {
        #region Members
        internal const string InterfaceId = "CB9C9E13-C132-4AB2-ADC2-3FA4488A077B";
        private readonly ICompositionHost _host;
        /// <summary>
        /// Set only by the document-reading constructor; the value constructor leaves it null, and
        /// only GetCurrentValueAndInit reads it.
        /// </summary>
        private readonly Document _document;
        private readonly bool _isReadOnly;
        /// <summary>
        /// Local-time text, for example 14:05:09.250 local gives the time part 2:05:09.250 PM; the
        /// invariant culture keeps the AM/PM designator and separators the same on every machine.
        /// </summary>
        private string _currentValue;
        #endregion Members

        #region Constructors

        /// <summary>
        /// Formats a known value at once without touching the document or switching threads;
        /// VariantDataItem.GetDataItem and ChangeType create timestamps this way.
        /// </summary>
        internal TimestampDataItem(ICompositionHost host, string name, bool isReadOnly, PrecisionDateTime currentValue)
        {
            _host = host;
            Name = name;
            _isReadOnly = isReadOnly;
            _currentValue = currentValue.ToLocalTime().ToString(@"M/d/yyyy h:mm:ss.fff tt", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the value from the document and blocks on Result until the UI-thread init
        /// finishes, so any failure reaches the caller wrapped in an AggregateException.
        /// </summary>
        internal TimestampDataItem(ICompositionHost host, Document document, string name, bool isReadOnly, bool getCurrentValue)
        {
            _host = host;
            _document = document;
            Name = name;
            _isReadOnly = isReadOnly;
            var t = GetCurrentValueAndInit(getCurrentValue).Result;
        }

        /// <summary>
        /// Moves onto the UI thread before reading VirtualInstrument and uses the first data item
        /// whose name matches; if none matches, FirstOrDefault yields null and the DataType access
        /// throws, and that exception is logged and rethrown.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> GetCurrentValueAndInit(bool getCurrentValue)
        {
            await ActivityHelpers.ContinueOnUI(_host, "GetCurrentValueAndInit");
            try
            {
                var vi = ((VIDocument)_document).VirtualInstrument;
                PrecisionDateTime date;
                if (vi.MatchingDataItems(Name).FirstOrDefault().DataType.GetKind() == NITypeKind.Array)
                {
                    // The boxed value is cast to PrecisionDateTime, so a data item holding any
                    // other type throws InvalidCastException here.
                    date = (PrecisionDateTime)VIHelper.GetDataItemValue(vi, Name, getCurrentValue);
                }
                else
                {
                    date = (PrecisionDateTime)VIHelper.GetDataItemValue(vi, Name, getCurrentValue);
                }
                 

                // Uses the same pattern and culture as the value constructor so GetValueInternal
                // can parse text from either path.
                _currentValue = date.ToLocalTime()
                    .ToString(@"M/d/yyyy h:mm:ss.fff tt", CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex)
            {
                // Writes the exception to the console and then rethrows it with throw, which keeps
                // the original stack trace.
                Console.WriteLine(ex);
                throw;
            }
        }
        #endregion Constructors

        /// <summary>
        /// Parses _currentValue with a format whose FullDateTimePattern matches the stored pattern
        /// and throws a FormatException that quotes the text when parsing fails, for example after
        /// a client set Timestamp to free text; the result is not converted back from local time.
        /// </summary>
        internal PrecisionDateTime GetValueInternal()
        {
            var originalFormat = new System.Globalization.DateTimeFormatInfo
            {
                FullDateTimePattern = @"M/d/yyyy h:mm:ss.fff tt"
            };

            if (!PrecisionDateTime.TryParse(_currentValue, originalFormat, DateTimeStyles.None, out var currentValue))
            {
                throw new FormatException(string.Format("Invalid timestamp - {0}", _currentValue));
            }
            return currentValue;
        }

        public string Name { get; }

        public LVNXGDataItemType DataItemType => LVNXGDataItemType.Timestamp;

        /// <summary>
        /// Both item types here report an empty type name; callers tell them apart by DataItemType.
        /// </summary>
        public string DataItemTypeName => string.Empty;

        /// <summary>
        /// The setter stores the text as given, with no parsing, unless the item is read-only, in
        /// which case it throws InvalidOperationException.
        /// </summary>
        public string Timestamp
        {
            set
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
            get => _currentValue;
        }
    }

    /// <summary>
    /// A variant data item that holds the variant's content as an inner data item; Type records
    /// which kind of item that is and stays Unknown until Init or ChangeType sets it.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    internal class VariantDataItem : Disposable, ILVNXGDataItem, ILVNXGVariantDataItem
    {
        #region Members
        internal const string InterfaceId = "2B6BA203-678D-4CC1-AC23-C28F9512D0FB";
        private readonly ICompositionHost _host;
        private readonly bool _isReadOnly;
        private readonly Document _document;
        /// <summary>
        /// The inner item; it stays null when Init finds neither an NIVariant nor a refnum value to
        /// wrap.
        /// </summary>
        private ILVNXGDataItem _currentValue;
        #endregion Members

        public string Name { get; }

        public LVNXGDataItemType DataItemType => LVNXGDataItemType.Variant;

        public string DataItemTypeName => string.Empty;
        public LVNXGDataItemType Type { get; private set; } = LVNXGDataItemType.Unknown;

        #region Constructors
        /// <summary>
        /// Derives the variant's content from the document's data item named Name, because a null
        /// value is passed to Init.
        /// </summary>
        internal VariantDataItem(ICompositionHost host, Document document, string name, bool isReadOnly,
            bool getCurrentValue)
        {
            _host = host;
            _document = document;
            Name = name;
            _isReadOnly = isReadOnly;
            var t = Init(getCurrentValue, null).Result;
        }

        /// <summary>
        /// Takes the variant's content from currentValue; GetDataItem uses this for nested
        /// variants, so each level unwraps one NIVariant.
        /// </summary>
        internal VariantDataItem(ICompositionHost host, Document document, string name, bool isReadOnly,
            bool getCurrentValue, object currentValue)
        {
            _host = host;
            _document = document;
            Name = name;
            _isReadOnly = isReadOnly;
            var t = Init(getCurrentValue, currentValue).Result;
        }

        /// <summary>
        /// Finds the type either from the supplied value or from the document item, then builds a
        /// refnum inner item or a general one from the NIVariant; it runs on the UI thread.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> Init(bool getCurrentValue, object curValue)
        {
            await ActivityHelpers.ContinueOnUI(_host, "Init");
            try
            {
                var niTypeKind = NITypeKind.Unknown;
                var niTypeName = string.Empty;
                NIType niType;
                NIVariant niVariant = null;
                object defaultUIValue = null;
                if (curValue != null)
                {
                    // For an NIVariant the inner type describes the content; any other supplied
                    // object only yields niType through GetNIType, leaving the kind Unknown, the
                    // name empty and niVariant null.
                    if (curValue is NIVariant variant)
                    {
                        niType = variant.InnerType;
                        niTypeKind = niType.GetKind();
                        niTypeName = niType.GetName();
                        niVariant = variant;
                    }
                    else
                    {
                        niType = curValue.GetNIType();
                    }
                }
                else
                {
                    var vi = ((VIDocument)_document).VirtualInstrument;
                    var item = vi.MatchingDataItems(Name).FirstOrDefault();
                    niType = item.DataType;
                    niTypeKind = niType.GetKind();
                    niTypeName = niType.GetName();
                    // The control bound to the data item; for arrays it is cast to
                    // ArrayViewerModel, which throws InvalidCastException if the bound control is
                    // another model.
                    var uiModel = item.SingleBinding.Bindable.Control;
                    if (niTypeKind == NITypeKind.Array)
                    {
                        niVariant = ((ArrayViewerModel)uiModel).DefaultElementValue as NIVariant;
                        defaultUIValue = ((ArrayViewerModel)uiModel).DefaultElementValue;
                    }
                    else
                    {
                        // getCurrentValue chooses between the item's current and default value;
                        // the as-cast gives null when that value is not an NIVariant, and then no
                        // inner item is built.
                        niVariant = ((getCurrentValue) ? item.CurrentValue : item.DefaultValue) as NIVariant;
                    }
                }

                // The refnum test uses the type returned by GetElementTypeIfArray rather than
                // niType itself.
                var arrayElementType = niType.GetElementTypeIfArray();
                if (arrayElementType.HasRefnumAttribute())
                {
                    // The refnum-or-tag text replaces the type name and is passed to
                    // RefnumDataItem as its type name.
                    niTypeName = arrayElementType.GetRefnumOrTag().ToString();
                    // A refnum wrapper is built only when a value exists, either supplied or taken
                    // from the array default; otherwise Type stays Unknown and _currentValue stays
                    // null.
                    if (curValue != null || defaultUIValue != null)
                    {
                        Type = LVNXGDataItemType.Reference;
                        _currentValue = new RefnumDataItem(_host, _document, Name, _isReadOnly,
                            curValue ?? defaultUIValue, niTypeName);
                    }
                }
                else
                {
                    // These overrides give GetDataItemType the names AutomationRefnum or Timestamp
                    // instead of the raw type name.
                    if (niType.IsActiveXRefnum())
                    {
                        niTypeName = "AutomationRefnum";
                    }
                    else if (niType.IsTimestamp())
                    {
                        niTypeName = "Timestamp";
                    }

                    if (niVariant != null)
                    {
                        // Type comes from the inner type's kind, refined by niTypeName through
                        // GetDataItemType.
                        Type = niVariant.InnerType.GetKind().GetDataItemType(niTypeName);
                        // Stays default(NITypeKind) unless the inner type is an array; only
                        // ArrayDataItem uses it.
                        var arrayElementTypeKind = default(NITypeKind);
                        if (niVariant.InnerType.IsArray())
                        {
                            arrayElementTypeKind = niVariant.InnerType.GetElementType().GetKind();
                        }

                        // The inner item is chosen from the inner type's own kind and name, not
                        // from niTypeName, and is built from the variant's Data.
                        _currentValue = GetDataItem(_host, _document, Name, niVariant.InnerType.GetKind(),
                            niVariant.InnerType.GetName(), _isReadOnly, getCurrentValue, niVariant.Data,
                            arrayElementTypeKind);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Maps a type kind, plus a type name for OpaqueIndirect kinds, to a wrapper that holds
        /// value. For example, an Int32 kind gives a NumberDataItem, and OpaqueIndirect named
        /// Timestamp gives a TimestampDataItem. Only the array case uses the host, document and
        /// isReadOnly parameters; the other cases use the fields, which hold the same values when
        /// called from Init.
        /// </summary>
        private ILVNXGDataItem GetDataItem(ICompositionHost host, Document document, string name, NITypeKind niTypeKind
            , string niTypeName, bool isReadOnly, bool getCurrentValue, object value, NITypeKind arrayElementTypeKind)
        {
            switch (niTypeKind)
            {
                case NITypeKind.Unknown:
                    // An Unknown kind gives a plain DataItem that carries only the name, with no
                    // value.
                    return new DataItem(name);
                case NITypeKind.Double:
                case NITypeKind.Single:
                case NITypeKind.Int8:
                case NITypeKind.Int16:
                case NITypeKind.Int32:
                case NITypeKind.Int64:
                case NITypeKind.UInt8:
                case NITypeKind.UInt16:
                case NITypeKind.UInt32:
                case NITypeKind.UInt64:
                case NITypeKind.Extended:
                case NITypeKind.ComplexSingle:
                case NITypeKind.ComplexDouble:
                    return new NumberDataItem(_host, name, niTypeKind, _isReadOnly, value);

                case NITypeKind.Boolean:
                    // The unboxing cast throws if value is null or not a bool; the string cast
                    // below throws only for a non-string.
                    return new BooleanDataItem(_host, name, _isReadOnly, (bool)value);

                case NITypeKind.String:
                    return new StringDataItem(_host, name, _isReadOnly, (string)value);

                case NITypeKind.Array:
                case NITypeKind.FixedSizeArray: // Both FixedSizeArray and Array types are handled together by ArrayDataItem
                    return new ArrayDataItem(host, document, name, niTypeKind, isReadOnly, getCurrentValue, value, arrayElementTypeKind);

                case NITypeKind.OpaqueIndirect:
                    switch (niTypeName)
                    {
                        case "Variant":
                            // Recursion: the nested VariantDataItem runs Init again on this value.
                            return new VariantDataItem(_host, _document, name, _isReadOnly, getCurrentValue, value);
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
                            return new WaveformDataItem(_host, _document, name, NITypeKind.OpaqueIndirect, niTypeName,
                                _isReadOnly, getCurrentValue, value);
                        case "Path":
                            return new PathDataItem(_host, _document, name, _isReadOnly,
                                getCurrentValue, (NIPath)value);
                        case "Timestamp":
                            return new TimestampDataItem(_host, name, _isReadOnly, (PrecisionDateTime)value);
                        case "TagRefnum":
                        case "Refnum":
                        case "Tag":
                            return new RefnumDataItem(_host, _document, name, _isReadOnly, value, niTypeName);
                        default:
                            // An OpaqueIndirect name not listed above gives ArgumentException, and
                            // any other kind gives NotImplementedException.
                            throw new ArgumentException(string.Format("Invalid typeName - {0}", niTypeName));
                    }
                default:
                    throw new NotImplementedException();
            }
        }
        #endregion Constructors

        /// <summary>
        /// The setter swaps the inner item but leaves Type unchanged; GetValueInternal reads the
        /// new item's own DataItemType, so conversion follows the new item.
        /// </summary>
        public ILVNXGDataItem Value
        {
            set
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
            get => _currentValue;
        }

        /// <summary>
        /// Converts the inner item into an NIVariant tagged with the matching NIType, dispatching
        /// on the inner item's DataItemType; an unset inner item makes the first access throw, and
        /// that exception is logged and rethrown.
        /// </summary>
        internal object GetValueInternal()
        {
            try
            {
                var type = _currentValue.DataItemType;
                switch (type)
                {
                    case LVNXGDataItemType.Unknown:
                        return new NIVariant(null, new NITypeFactory().Unknown);
                    case LVNXGDataItemType.Number:
                        {
                            // The inner item is cast to NumberDataItem to read its numeric Type,
                            // so a Number item must be that class.
                            switch (((NumberDataItem)_currentValue).Type)
                            {
                                case LVNXGNumberType.Int8:
                                    // Signed types and unsigned types up to UInt32 all fit in
                                    // Int64, so they share GetInt64; UInt64 needs GetUInt64
                                    // because a value such as 18446744073709551615 exceeds
                                    // Int64.MaxValue.
                                    return new NIVariant(((ILVNXGNumberDataItem)_currentValue).GetInt64(), new NITypeFactory().Int8);
                                case LVNXGNumberType.Int16:
                                    return new NIVariant(((ILVNXGNumberDataItem)_currentValue).GetInt64(), new NITypeFactory().Int16);
                                case LVNXGNumberType.Int32:
                                    return new NIVariant(((ILVNXGNumberDataItem)_currentValue).GetInt64(), new NITypeFactory().Int32);
                                case LVNXGNumberType.Int64:
                                    return new NIVariant(((ILVNXGNumberDataItem)_currentValue).GetInt64(), new NITypeFactory().Int64);
                                case LVNXGNumberType.UInt8:
                                    return new NIVariant(((ILVNXGNumberDataItem)_currentValue).GetInt64(), new NITypeFactory().UInt8);
                                case LVNXGNumberType.UInt16:
                                    return new NIVariant(((ILVNXGNumberDataItem)_currentValue).GetInt64(), new NITypeFactory().UInt16);
                                case LVNXGNumberType.UInt32:
                                    return new NIVariant(((ILVNXGNumberDataItem)_currentValue).GetInt64(), new NITypeFactory().UInt32);
                                case LVNXGNumberType.UInt64:
                                    return new NIVariant(((ILVNXGNumberDataItem)_currentValue).GetUInt64(), new NITypeFactory().UInt64);
                                case LVNXGNumberType.Single:
                                    // Single, Double and Extended are all read through GetDouble,
                                    // and only the NIType tag tells them apart.
                                    return new NIVariant(((ILVNXGNumberDataItem)_currentValue).GetDouble(), new NITypeFactory().Single);
                                case LVNXGNumberType.Double:
                                    return new NIVariant(((ILVNXGNumberDataItem)_currentValue).GetDouble(), new NITypeFactory().Double);
                                case LVNXGNumberType.Extended:
                                    return new NIVariant(((ILVNXGNumberDataItem)_currentValue).GetDouble(), new NITypeFactory().Extended);
                                case LVNXGNumberType.ComplexSingle:
                                    {
                                        double real = 0;
                                        double imag = 0;
                                        ((ILVNXGNumberDataItem)_currentValue).GetComplexDouble(ref real, ref imag);
                                        // Both parts are read as doubles and narrowed to float, so
                                        // 0.1 becomes the nearest float to 0.1.
                                        return new NIVariant(new ComplexSingle((float)real, (float)imag), new NITypeFactory().ComplexSingle);
                                    }
                                case LVNXGNumberType.ComplexDouble:
                                    {
                                        double real = 0;
                                        double imag = 0;
                                        ((ILVNXGNumberDataItem)_currentValue).GetComplexDouble(ref real, ref imag);
                                        return new NIVariant(new ComplexDouble(real, imag), new NITypeFactory().ComplexDouble);
                                    }
                                default:
                                    throw new ArgumentException("Unsupported Numeric Type");
                            }
                        }
                    case LVNXGDataItemType.String:
                        return new NIVariant(((ILVNXGStringDataItem)_currentValue).GetStringValue(), new NITypeFactory().String);
                    case LVNXGDataItemType.Boolean:
                        return new NIVariant(((ILVNXGBooleanDataItem)_currentValue).GetBooleanValue(), new NITypeFactory().Boolean);
                    case LVNXGDataItemType.Reference:
                        // The refnum item supplies its own value, which is returned without
                        // another NIVariant wrapper.
                        return ((RefnumDataItem)_currentValue).GetRefnumValueInternal();
                    case LVNXGDataItemType.Timestamp:
                        return new NIVariant(((TimestampDataItem)_currentValue).GetValueInternal(),
                            new NITypeFactory().Timestamp);
                    case LVNXGDataItemType.Path:
                        return new NIVariant(((PathDataItem)_currentValue).GetValueInternal(), new NITypeFactory().Path);
                    case LVNXGDataItemType.Variant:
                        // A nested variant is converted recursively and wrapped again under the
                        // Variant type, so nesting depth is kept.
                        return new NIVariant(((VariantDataItem)_currentValue).GetValueInternal(), new NITypeFactory().Variant);
                    case LVNXGDataItemType.Waveform:
                        var waveform = ((WaveformDataItem)_currentValue).GetWaveform();
                        // Waveforms and arrays take their NIType from the produced value, because
                        // the element type is not fixed by DataItemType.
                        return new NIVariant(waveform, waveform.GetNIType());
                    case LVNXGDataItemType.Array:
                        // The array is rebuilt from the item's element Type, with false passed as
                        // the second argument.
                        var array = ((ArrayDataItem)_currentValue).GetCurrentValue(((ArrayDataItem)_currentValue).Type, false);
                        return new NIVariant(array, array.GetNIType());
                    default:
                        throw new NotImplementedException();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        #region Type Conversion Methods

        /// <summary>
        /// Replaces the inner item with a new default-valued item of newType after checking the
        /// read-only flag. The defaults are Number as Double 0, Boolean false, an empty String, a
        /// new NIPath and PrecisionDateTime.MinValue. Array, Reference and Unknown reach the
        /// default case and throw NotImplementedException.
        /// </summary>
        public ILVNXGDataItem ChangeType(LVNXGDataItemType newType, string typeName)
        {
            try
            {
                if (_isReadOnly)
                {
                    throw new InvalidOperationException("Cannot set Value for readonly DataItem");
                }

                ILVNXGDataItem dataItem;
                switch (newType)
                {
                    case LVNXGDataItemType.Number:
                        // Every numeric change gives a Double, whatever numeric type the caller
                        // had in mind.
                        dataItem = new NumberDataItem(_host, Name, NITypeKind.Double, _isReadOnly, 0);
                        break;
                    case LVNXGDataItemType.Boolean:
                        dataItem = new BooleanDataItem(_host, Name, _isReadOnly, false);
                        break;
                    case LVNXGDataItemType.String:
                        dataItem = new StringDataItem(_host, Name, _isReadOnly, string.Empty);
                        break;
                    case LVNXGDataItemType.Path:
                        dataItem = new PathDataItem(_host, _document, Name, _isReadOnly, false, new NIPath());
                        break;
                    case LVNXGDataItemType.Timestamp:
                        dataItem = new TimestampDataItem(_host, Name, _isReadOnly, PrecisionDateTime.MinValue);
                        break;
                    case LVNXGDataItemType.Variant:
                        // The new nested variant reads the document for Name using its default
                        // value, so its content follows the bound data item rather than this one.
                        dataItem = new VariantDataItem(_host, _document, Name, _isReadOnly, false);
                        break;
                    case LVNXGDataItemType.Waveform:
                        {
                            // The name is matched without regard to case, but the caller's
                            // original text is passed on; a null typeName throws here.
                            switch (typeName.ToLowerInvariant())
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
                                    dataItem = new WaveformDataItem(_host, _document, Name, NITypeKind.OpaqueIndirect, typeName, _isReadOnly, false);
                                    break;
                                default:
                                    throw new ArgumentException(string.Format("Invalid typeName - {0}", typeName));
                            }
                            break;
                        }
                    default:
                        throw new NotImplementedException();
                }
                // State changes only after the new item is built, so a throw above leaves the
                // previous inner item and Type in place.
                _currentValue = dataItem;
                Type = newType;
                return dataItem;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        #endregion Type convertion methods
    }
}
