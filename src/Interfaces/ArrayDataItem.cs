/*
 * Presents an array value to COM clients as a data item and hands its elements back as typed .NET
 * arrays or as arrays of per-element data items. The value can come from one of several places:
 * the matching data item of a VI document, a value given at construction, values a client sets
 * later, or a dictionary of cluster fields. Each constructor records that source in _dataSource
 * and blocks on Init, which fills the per-dimension sizes and bounds and derives the array type
 * (_mType) from the element kind. Getters switch on _dataSource to fetch the raw array, then
 * either return it directly or reshape and convert it into the shape held in _dimSizes, using
 * CreateNdArray and SetArrayElementValue. Setters replace _currentValue and switch the source to
 * UserData, and SetArrayDimensionsandBounds changes the shape that later getters use to size their
 * results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.DataValues;
using NationalInstruments.PanelCommon.SourceModel;
using NationalInstruments.VI.Design;
using NationalInstruments.VI.SourceModel;

namespace NationalInstruments.LVNXG.COMServer.Interfaces
{
	/// <summary>
	/// No class interface is generated for this COM-visible type, so COM clients reach it only
	/// through the two data item interfaces it implements. The suppression covers the static
	/// helpers further down.
	/// </summary>
	[SuppressMessage("Microsoft.Interoperability", "CA1407:AvoidStaticMembersInComVisibleTypes")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	internal class ArrayDataItem : Disposable, ILVNXGDataItem, ILVNXGArrayDataItem
	{
		internal const string InterfaceId = "D4B24D49-18DF-42C8-9D8A-FE69B99D1157";

		internal const string LVNXGArrayTypeInterfaceId = "E9915DF3-5E64-4AC8-B8F2-AD5E598D0ED8";

		/// <summary>
		/// Element type name. Init and GetStringArrayasBytes overwrite it. GetCurrentValue,
		/// GetStringArray and GetStringArray_Internal test it for "Path", "Timestamp" or
		/// "ByteArray" before they look at Type, so its value can override the array type when a
		/// getter is chosen.
		/// </summary>
		private string _arrayElementTypeKindName = string.Empty;

		private readonly ICompositionHost _host;

		/// <summary>
		/// Checked by every setter and by the Type and IsFixed setters. When it is true they throw
		/// InvalidOperationException and change nothing.
		/// </summary>
		private readonly bool _isReadOnly;

		private readonly NationalInstruments.Shell.Document _document;

		/// <summary>
		/// IsFixed reads this kind. Only NITypeKind.Array counts as variable-sized, and the IsFixed
		/// setter toggles between FixedSizeArray and Array.
		/// </summary>
		private NITypeKind _niTypeKind;

		/// <summary>
		/// Fallback source for the path, byte and complex getters when _currentValue is null.
		/// _getCurrentValue chooses between its CurrentValue and its DefaultValue.
		/// </summary>
		private IDefaultValueProvider _defaultValueProvider;

		private NITypeKind _arrayElementTypeKind;

		private NIType _arrayElementType;

		/// <summary>
		/// Length of each dimension, one entry per rank. CreateNdArray uses it as the shape of
		/// converted results, and CalculateNumElements multiplies it to size the item arrays.
		/// </summary>
		private long[] _dimSizes;

		/// <summary>
		/// Inclusive upper index of each dimension, so an empty dimension has -1.
		/// </summary>
		private long[] _upperBounds;

		/// <summary>
		/// Lower index of each dimension. Init records the source array's lower bounds, or 0 for
		/// cluster fields and empty shapes.
		/// </summary>
		private long[] _lowerBounds;

		/// <summary>
		/// Starts as the element type name. For reference elements Init replaces it with
		/// "TagRefnum", "Refnum" or "Tag", and GetReferenceArray and GetVariantArray switch on that
		/// text to pick the element type.
		/// </summary>
		public string DataItemTypeName { get; private set; } = string.Empty;

		/// <summary>
		/// Default element value. DefaultArrayElementValue wraps it, and GetClusterArray uses it to
		/// fill slots beyond the stored data.
		/// </summary>
		private object _defaultElementValue;

		/// <summary>
		/// The value given at construction or by a Set* call. It is read whenever _dataSource is
		/// InternalStoredData or UserData, and some getters read it without checking the source.
		/// </summary>
		private object _currentValue;

		/// <summary>
		/// Passed to VIHelper.GetDataItemValue and used to choose CurrentValue over DefaultValue on
		/// the default value provider.
		/// </summary>
		private readonly bool _getCurrentValue;

		/// <summary>
		/// Chooses where the getters read from. Only the constructors and the Set* methods assign
		/// it, and every Set* method sets UserData.
		/// </summary>
		private DataSource _dataSource;

		/// <summary>
		/// True only for the dictionary constructor. In that mode Init takes the element count from
		/// the dictionary and GetClusterArray builds one cluster item per dictionary entry.
		/// </summary>
		private readonly bool _holdsDictonary;

		private readonly ExtendedPropertyDictionary _dictionary;

		private NITypeKind _enumTypeKind;

		/// <summary>
		/// Array type derived by Init and exposed through Type. GetCurrentValue, the conversions
		/// and DefaultArrayElementValue switch on it.
		/// </summary>
		private LVNXGArrayType _mType;

		/// <summary>
		/// Set once SetArrayDimensionsandBounds has been called. Until then, GetVariantArray
		/// returns an empty array when no value is available instead of building placeholder
		/// elements.
		/// </summary>
		private bool _arraySizeSet;

		/// <summary>
		/// Used when the caller already knows the element type, its default and the value. The
		/// value is stored as InternalStoredData, and Init runs with hasData true and no default
		/// lookup, so the shape comes from arrayValue and not from the VI.
		/// </summary>
		internal ArrayDataItem(ICompositionHost host, NationalInstruments.Shell.Document document, string name, NITypeKind niTypeKind, bool isReadOnly, IDefaultValueProvider defaultValueProvider, object defaultElementValue, NIType arrayElementType, object arrayValue, NITypeKind arrayElementTypeKind, bool getCurrentValue)
		{
			this._host = host;
			this._document = document;
			this.Name = name;
			this.DataItemType = LVNXGDataItemType.Array;
			this._niTypeKind = niTypeKind;
			this._defaultValueProvider = defaultValueProvider;
			this._defaultElementValue = defaultElementValue;
			this._arrayElementTypeKind = arrayElementTypeKind;
			this._arrayElementType = arrayElementType;
			// Init's cluster branch switches on this name when the document has no matching data
			// item.
			this._arrayElementTypeKindName = this._arrayElementType.GetName();
			this._isReadOnly = isReadOnly;
			this._getCurrentValue = getCurrentValue;
			this.DataItemTypeName = this._arrayElementTypeKindName;
			this._currentValue = arrayValue;
			this._dataSource = DataSource.InternalStoredData;
			// Blocks on Init so the bounds and _mType are set before the constructor returns.
			_ = this.Init(false, getCurrentValue, true).Result;
		}

		/// <summary>
		/// Reads everything from the VI document. Init with hasData false looks up the data item
		/// named Name, takes the default value provider, the element type and the default element
		/// from its control, and fetches the value to size the dimensions. Getters then read live
		/// from the VI because the source is CompiledVI.
		/// </summary>
		internal ArrayDataItem(ICompositionHost host, NationalInstruments.Shell.Document document, string name, NITypeKind niTypeKind, bool isReadOnly, bool getCurrentValue)
		{
			this._host = host;
			this._document = document;
			this.Name = name;
			this.DataItemType = LVNXGDataItemType.Array;
			this._niTypeKind = niTypeKind;
			this._isReadOnly = isReadOnly;
			this._getCurrentValue = getCurrentValue;
			this._dataSource = DataSource.CompiledVI;
			_ = this.Init(true, getCurrentValue, false).Result;
		}

		/// <summary>
		/// Used when only the value and the element kind are known. The default element is chosen
		/// from the kind here, and Init sizes the dimensions from the stored value.
		/// </summary>
		internal ArrayDataItem(ICompositionHost host, NationalInstruments.Shell.Document document, string name, NITypeKind niTypeKind, bool isReadOnly, bool getCurrentValue, object value, NITypeKind arrayElementTypeKind)
		{
			this._host = host;
			this._document = document;
			this.Name = name;
			this.DataItemType = LVNXGDataItemType.Array;
			this._niTypeKind = niTypeKind;
			this._isReadOnly = isReadOnly;
			this._getCurrentValue = getCurrentValue;
			this._arrayElementTypeKind = arrayElementTypeKind;
			this._currentValue = value;
			this._dataSource = DataSource.InternalStoredData;
			// ComplexExtended leaves the default element null. Every kind not listed, including
			// the integer and floating kinds, gets a boxed int 0, while Boolean and String get
			// values of their own type that DefaultArrayElementValue can cast.
			switch (this._arrayElementTypeKind)
			{
				case NITypeKind.ComplexDouble:
					this._defaultElementValue = default(ComplexDouble);
					break;
				case NITypeKind.ComplexSingle:
					this._defaultElementValue = default(ComplexSingle);
					break;
				case NITypeKind.ComplexExtended:
					break;
				case NITypeKind.Boolean:
					this._defaultElementValue = false;
					break;
				case NITypeKind.String:
					this._defaultElementValue = string.Empty;
					break;
				default:
					this._defaultElementValue = 0;
					break;
			}
			// The first flag has no effect here, because Init reads defaults only on its hasData
			// false path.
			_ = this.Init(true, getCurrentValue, true).Result;
		}

		/// <summary>
		/// Wraps a dictionary of cluster fields as a one-dimensional cluster array. The
		/// ClusterArray source makes the per-type getters return empty results, while
		/// GetClusterArray reads _dictionary directly.
		/// </summary>
		internal ArrayDataItem(ICompositionHost host, NationalInstruments.Shell.Document document, string name, NITypeKind niTypeKind, bool isReadOnly, ExtendedPropertyDictionary dictonary)
		{
			this._host = host;
			this._document = document;
			this.Name = name;
			this.DataItemType = LVNXGDataItemType.Array;
			this._niTypeKind = niTypeKind;
			this._isReadOnly = isReadOnly;
			this._holdsDictonary = true;
			this._dictionary = dictonary;
			this._dataSource = DataSource.ClusterArray;
			this._arrayElementTypeKind = NITypeKind.Cluster;
			this._defaultElementValue = 0;
			_ = this.Init(true, false, true).Result;
		}

		/// <summary>
		/// Fills the dimension, bound and array type fields from whichever value is available, and
		/// always returns true. The result is consumed only through .Result in the constructors.
		/// </summary>
		private async Task<bool> Init(bool shouldInitDefalutValueItems, bool getCurrentValue, bool hasData)
		{
            // Dictionary mode gives one dimension sized by the entry count and returns before any
            // document access. For example, 3 entries give size 3 with bounds 0..2, and an empty
            // dictionary gives size 0 with upper bound -1.
            if (this._holdsDictonary)
            {
                Array.Resize(ref this._dimSizes, 1);
                Array.Resize(ref this._upperBounds, 1);
                Array.Resize(ref this._lowerBounds, 1);
                this._lowerBounds[0] = 0L;
                this._upperBounds[0] = this._dictionary.Count - 1;
                this._dimSizes[0] = this._dictionary.Count;
                this._mType = LVNXGArrayType.Cluster;
                return true;
            }
            // The document lookups below run between ContinueOnUI and ContinueOnBackground, and
            // the priority captured here is passed back when the code returns to the background.
            AsyncTaskPriority priority = ActivityHelpers.CurrentThreadPriority.Priority;
            await this._host.ContinueOnUI("Init");
            Array array = null;
            VirtualInstrument vi = ((VIDocument)this._document).VirtualInstrument;
            // Takes the first data item matching Name, or null. A null match gives an empty rank-1
            // shape below and makes the cluster branch fall back on _arrayElementTypeKindName.
            NationalInstruments.MocCommon.SourceModel.DataItem singleDataItem = vi.MatchingDataItems(this.Name).FirstOrDefault<NationalInstruments.MocCommon.SourceModel.DataItem>();
            ClusterFieldCollection clusterFields = null;
            if (!hasData)
            {
                // Defaults are taken from the bound control only when the caller asks for them and
                // a data item matched. The control is cast to ArrayViewerModel to read its default
                // element.
                if (shouldInitDefalutValueItems && singleDataItem != null)
                {
                    UIModel control = singleDataItem.SingleBinding.Bindable.Control;
                    this._defaultValueProvider = control.GetDefaultValueProvider();
                    this._defaultElementValue = ((ArrayViewerModel)control).DefaultElementValue;
                    this._arrayElementType = singleDataItem.DataType.GetElementType();
                    this._arrayElementTypeKind = singleDataItem.DataType.GetElementType().GetKind();
                    // For enum elements the kind of the underlying data type is kept separately in
                    // _enumTypeKind.
                    if (this._arrayElementTypeKind == NITypeKind.Enum)
                    {
                        this._enumTypeKind = singleDataItem.DataType.GetElementType().GetDataType().GetKind();
                    }
                }
                // The value is fetched twice and tried as a plain Array and as a
                // ClusterFieldCollection. At most one of the two casts succeeds.
                array = VIHelper.GetDataItemValue(vi, this.Name, getCurrentValue) as Array;
                clusterFields = VIHelper.GetDataItemValue(vi, this.Name, getCurrentValue) as ClusterFieldCollection;
            }
            else
            {
                // With hasData the stored value is sized the same way, so an int[2,3] passed in
                // gives the same bounds as one read from the VI.
                array = this._currentValue as Array;
                clusterFields = this._currentValue as ClusterFieldCollection;
            }
            await this._host.ContinueOnBackground(priority, "Init");
            // Copies each dimension's length and bounds from the array. For example, int[2,3]
            // gives sizes {2,3}, lower bounds {0,0} and upper bounds {1,2}.
            if (array != null)
            {
                int rank = array.Rank;
                Array.Resize<long>(ref this._dimSizes, rank);
                Array.Resize<long>(ref this._upperBounds, rank);
                Array.Resize<long>(ref this._lowerBounds, rank);
                for (int i = 0; i < rank; i++)
                {
                    this._dimSizes[i] = array.GetLength(i);
                    this._upperBounds[i] = array.GetUpperBound(i);
                    this._lowerBounds[i] = array.GetLowerBound(i);
                }
            }
            else if (clusterFields != null)
            {
                // Cluster field collections get their rank and lengths from ListHelper, and every
                // lower bound is set to 0.
                int rank = ListHelper.GetRank(clusterFields);
                Array.Resize<long>(ref this._dimSizes, rank);
                Array.Resize<long>(ref this._upperBounds, rank);
                Array.Resize<long>(ref this._lowerBounds, rank);
                for (int j = 0; j < rank; j++)
                {
                    this._dimSizes[j] = ListHelper.GetLength(clusterFields, j);
                    this._upperBounds[j] = ListHelper.GetUpperBound(clusterFields, j);
                    this._lowerBounds[j] = 0L;
                }
            }
            else
            {
                // With no value, the shape is empty: the rank comes from the data item's type, or
                // 1 without one, and each dimension has size 0, lower bound 0 and upper bound -1.
                int rank = ((singleDataItem != null) ? singleDataItem.DataType.GetRank() : 1);
                Array.Resize<long>(ref this._dimSizes, rank);
                Array.Resize<long>(ref this._lowerBounds, rank);
                Array.Resize<long>(ref this._upperBounds, rank);
                for (int k = 0; k < rank; k++)
                {
                    this._dimSizes[k] = (this._lowerBounds[k] = 0L);
                    this._upperBounds[k] = -1L;
                }
            }
            // Numeric, Boolean, String and Enum kinds map one to one onto array types. Any kind
            // not listed falls to Unknown at the end.
            switch (this._arrayElementTypeKind)
            {
                case NITypeKind.Int8:
                    this._mType = LVNXGArrayType.Int8;
                    break;
                case NITypeKind.Int16:
                    this._mType = LVNXGArrayType.Int16;
                    break;
                case NITypeKind.Int32:
                    this._mType = LVNXGArrayType.Int32;
                    break;
                case NITypeKind.Int64:
                    this._mType = LVNXGArrayType.Int64;
                    break;
                case NITypeKind.UInt8:
                    this._mType = LVNXGArrayType.UInt8;
                    break;
                case NITypeKind.UInt16:
                    this._mType = LVNXGArrayType.UInt16;
                    break;
                case NITypeKind.UInt32:
                    this._mType = LVNXGArrayType.UInt32;
                    break;
                case NITypeKind.UInt64:
                    this._mType = LVNXGArrayType.UInt64;
                    break;
                case NITypeKind.Single:
                    this._mType = LVNXGArrayType.Single;
                    break;
                case NITypeKind.Double:
                    this._mType = LVNXGArrayType.Double;
                    break;
                case NITypeKind.Extended:
                    this._mType = LVNXGArrayType.Extended;
                    break;
                case NITypeKind.ComplexSingle:
                    this._mType = LVNXGArrayType.ComplexSingle;
                    break;
                case NITypeKind.ComplexDouble:
                    this._mType = LVNXGArrayType.ComplexDouble;
                    break;
                case NITypeKind.ComplexExtended:
                    this._mType = LVNXGArrayType.ComplexExtended;
                    break;
                case NITypeKind.Boolean:
                    this._mType = LVNXGArrayType.Boolean;
                    break;
                case NITypeKind.String:
                    this._mType = LVNXGArrayType.String;
                    break;
                case NITypeKind.Enum:
                    this._mType = LVNXGArrayType.Enum;
                    break;
                // Cluster and OpaqueIndirect kinds start as Cluster. When the element type is not
                // a true cluster, its type name then picks Waveform, Path, Timestamp, Reference or
                // Unknown.
                case NITypeKind.OpaqueIndirect:
                case NITypeKind.Cluster:
                    this._mType = LVNXGArrayType.Cluster;
                    if (singleDataItem != null)
                    {
                        // Element kind and name are replaced by those of the array's element type,
                        // so later getters switch on names such as "Path" or
                        // "DoubleAnalogWaveform".
                        if (!singleDataItem.DataType.GetElementType().IsCluster())
                        {
                            string name = singleDataItem.DataType.GetElementTypeIfArray().GetName();
                            NITypeKind kind = singleDataItem.DataType.GetElementTypeIfArray().GetKind();
                            NIType elementTypeIfArray = singleDataItem.DataType.GetElementTypeIfArray();
                            // For refnum element types the refnum or tag text replaces the type
                            // name, so only "TagRefnum", "Refnum" or "Tag" avoid the
                            // NotImplementedException below.
                            if (RefnumAttributes.HasRefnumAttribute(elementTypeIfArray))
                            {
                                name = RefnumAttributes.GetRefnumOrTag(elementTypeIfArray).ToString();
                            }
                            switch (name)
                            {
                                case "DigitalWaveform":
                                case "Variant":
                                    this._mType = LVNXGArrayType.Unknown;
                                    this._arrayElementTypeKind = kind;
                                    this._arrayElementTypeKindName = name;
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
                                    this._mType = LVNXGArrayType.Waveform;
                                    this._arrayElementTypeKind = kind;
                                    this._arrayElementTypeKindName = name;
                                    break;
                                case "Path":
                                    this._mType = LVNXGArrayType.Path;
                                    this._arrayElementTypeKind = kind;
                                    this._arrayElementTypeKindName = name;
                                    break;
                                case "Timestamp":
                                    this._mType = LVNXGArrayType.Timestamp;
                                    this._arrayElementTypeKind = kind;
                                    this._arrayElementTypeKindName = name;
                                    break;
                                case "TagRefnum":
                                case "Refnum":
                                case "Tag":
                                    this._mType = LVNXGArrayType.Reference;
                                    this._arrayElementTypeKind = kind;
                                    this._arrayElementTypeKindName = name;
                                    // Reference elements also overwrite DataItemTypeName, which
                                    // GetReferenceArray and GetVariantArray switch on to choose
                                    // TagRefnum, Refnum or string elements.
                                    this.DataItemTypeName = name;
                                    break;
                                default:
                                    // Any other element type name stops construction with
                                    // NotImplementedException.
                                    throw new NotImplementedException();
                            }
                        }
                    }
                    else
                    {
                        // Without a data item, the name captured by the constructor decides.
                        // "Cluster" keeps Cluster, and any other name not listed, including the
                        // empty initial value, throws NotImplementedException.
                        switch (this._arrayElementTypeKindName)
                        {
                            case "Cluster":
                                break;
                            case "DigitalWaveform":
                            case "Variant":
                                this._mType = LVNXGArrayType.Unknown;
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
                                this._mType = LVNXGArrayType.Waveform;
                                break;
                            case "Path":
                                this._mType = LVNXGArrayType.Path;
                                break;
                            case "Timestamp":
                                this._mType = LVNXGArrayType.Timestamp;
                                break;
                            default:
                                throw new NotImplementedException();
                        }
                    }
                    break;
                default:
                    this._mType = LVNXGArrayType.Unknown;
                    break;
            }
            return true;
        }

        public string Name { get; }

		public LVNXGDataItemType DataItemType { get; }

		/// <summary>
		/// Reads or overrides the derived array type. Setting it converts no stored data; it only
		/// changes which getter GetCurrentValue picks and the element type CreateNdArray allocates.
		/// </summary>
		public LVNXGArrayType Type
		{
			get
			{
				return this._mType;
			}
			set
			{
				if (!this._isReadOnly)
				{
					this._mType = value;
					return;
				}
				throw new InvalidOperationException("Cannot set Value for readonly DataItem");
			}
		}

		/// <summary>
		/// Reports fixed for every kind except NITypeKind.Array, so an item built with
		/// FixedSizeArray, or with any other kind, reads as fixed.
		/// </summary>
		public bool IsFixed
		{
			get
			{
				NITypeKind niTypeKind = this._niTypeKind;
				if (niTypeKind != NITypeKind.Array)
				{
					return true;
				}
				return false;
			}
			set
			{
				if (!this._isReadOnly)
				{
					this._niTypeKind = (value ? NITypeKind.FixedSizeArray : NITypeKind.Array);
					return;
				}
				throw new InvalidOperationException("Cannot set Value for readonly DataItem");
			}
		}

		/// <summary>
		/// Builds a new data item for the default element on each call. Numeric, Boolean and String
		/// items are named Name plus " (DefaultValue)", and the others reuse Name. Extended and
		/// Unknown are not listed and reach the NotImplementedException at the end.
		/// </summary>
		public ILVNXGDataItem DefaultArrayElementValue
		{
			get
			{
				LVNXGArrayType type = this.Type;
				switch (type)
				{
				case LVNXGArrayType.Int8:
				case LVNXGArrayType.Int16:
				case LVNXGArrayType.Int32:
				case LVNXGArrayType.Int64:
				case LVNXGArrayType.UInt8:
				case LVNXGArrayType.UInt16:
				case LVNXGArrayType.UInt32:
				case LVNXGArrayType.UInt64:
				case LVNXGArrayType.Single:
				case LVNXGArrayType.Double:
				case LVNXGArrayType.ComplexSingle:
				case LVNXGArrayType.ComplexDouble:
				case LVNXGArrayType.ComplexExtended:
					// The element kind is passed along so the number item knows its width; the
					// default element is passed as stored, which may be a boxed int 0.
					return new NumberDataItem(this._host, this.Name + " (DefaultValue)", this._arrayElementTypeKind, this._isReadOnly, this._defaultElementValue);
				case LVNXGArrayType.Boolean:
					// The cast needs a bool default; the third constructor sets false for Boolean,
					// and a control default is used when Init reads one.
					return new BooleanDataItem(this._host, this.Name + " (DefaultValue)", this._isReadOnly, (bool)this._defaultElementValue);
				case LVNXGArrayType.String:
					return new StringDataItem(this._host, this.Name + " (DefaultValue)", this._isReadOnly, (string)this._defaultElementValue);
				case LVNXGArrayType.Waveform:
					return new WaveformDataItem(this._host, this._document, this.Name, this._niTypeKind, this._arrayElementTypeKindName, this._isReadOnly, false, this._defaultElementValue);
				case LVNXGArrayType.Enum:
					// Enum, Variant and Reference defaults are built from the document by name,
					// without the stored default element.
					return new EnumDataItem(this._host, this._document, this.Name, this._isReadOnly);
				case LVNXGArrayType.Variant:
					return new VariantDataItem(this._host, this._document, this.Name, this._isReadOnly, false);
				case LVNXGArrayType.Path:
					return new PathDataItem(this._host, this._document, this.Name, this._isReadOnly, false, this._defaultElementValue as NIPath);
				case LVNXGArrayType.Timestamp:
					return new TimestampDataItem(this._host, this.Name, this._isReadOnly, (PrecisionDateTime)this._defaultElementValue);
				case LVNXGArrayType.Reference:
					return new VariantDataItem(this._host, this._document, this.Name, this._isReadOnly, false);
				// Non-dictionary clusters wrap the default element as an ICluster, or null if it
				// is not one. In dictionary mode each entry is added to a new dictionary, and that
				// dictionary, not _dictionary, is handed to the new item.
				case LVNXGArrayType.Cluster:
					if (!this._holdsDictonary)
					{
						return new ClusterDataItem(this._host, this._document, this.Name, this._arrayElementType, this._isReadOnly, false, this._defaultElementValue as ICluster);
					}
					ExtendedPropertyDictionary value = new ExtendedPropertyDictionary();
					if (this._dictionary.Count > 0)
					{
						IDictionaryEnumerator enumerator = this._dictionary.GetEnumerator();
						while (enumerator.MoveNext())
						{
							value.Add((string)enumerator.Key, enumerator.Value);
						}
					}
					return new ClusterDataItem(this._host, this._document, this.Name, this._isReadOnly, value);
				}
				throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Name checks come first, so a "Path", "Timestamp" or "ByteArray" element name routes to
		/// its own getter whatever the type argument says. After that the type picks the
		/// conversion: Single, Double and Extended share the double path, Enum returns a flat ulong
		/// array, and Variant always returns an empty NIVariant array.
		/// </summary>
		internal Array GetCurrentValue(LVNXGArrayType type, bool getCurrentValue)
		{
			if (this._arrayElementTypeKindName == "Path")
			{
				return this.GetPathArray();
			}
			if (this._arrayElementTypeKindName == "Timestamp")
			{
				return this.GetPrecisionDateTimeArray();
			}
			if (this._arrayElementTypeKindName == "ByteArray")
			{
				return this.GetByteArray();
			}
			LVNXGArrayType lvnxgarrayType = type;
			switch (lvnxgarrayType)
			{
			case LVNXGArrayType.Int8:
				return this.GetInt8Array();
			case LVNXGArrayType.Int16:
				return this.GetInt16Array();
			case LVNXGArrayType.Int32:
				return this.GetInt32Array();
			case LVNXGArrayType.Int64:
				return this.GetInt64Array_Internal();
			case LVNXGArrayType.UInt8:
				return this.GetUInt8Array();
			case LVNXGArrayType.UInt16:
				return this.GetUInt16Array();
			case LVNXGArrayType.UInt32:
				return this.GetUInt32Array();
			case LVNXGArrayType.UInt64:
				return this.GetUInt64Array_Internal();
			case LVNXGArrayType.Single:
			case LVNXGArrayType.Double:
			case LVNXGArrayType.Extended:
				return this.GetDoubleArray_Internal();
			case LVNXGArrayType.ComplexSingle:
				return this.GetComplexSingleArray();
			case LVNXGArrayType.ComplexDouble:
				return this.GetComplexDoubleArray();
			case LVNXGArrayType.Boolean:
				return this.GetBooleanArray_Internal();
			case LVNXGArrayType.String:
				return this.GetStringArray_Internal();
			case LVNXGArrayType.Cluster:
			case LVNXGArrayType.Waveform:
				return this.GetClusterArray();
			case LVNXGArrayType.Enum:
				return this.GetUInt64Array();
			case LVNXGArrayType.Variant:
				return new NIVariant[0];
			case LVNXGArrayType.Reference:
				return this.GetReferenceArray();
			default:
				throw new ArgumentException("Unsupported Numeric Type");
			}
		}

        /// <summary>
        /// With a stored value, each element must be a VariantDataItem whose Value is an
        /// ArrayDataItem. Its doubles become one string through GetString, so {72,105} gives "Hi".
        /// Without a stored value, the provider's value is cast to string[], and with neither the
        /// result is empty.
        /// </summary>
        private string[] GetByteArray()
        {
            Array array = null;
            if (this._currentValue != null)
            {
                array = (Array)this._currentValue;
                string[] array2 = new string[array.Length];
                int num = 0;
                foreach (object obj in array)
                {
                    VariantDataItem variantDataItem = (VariantDataItem)obj;
                    double[] s = (variantDataItem.Value as ArrayDataItem).GetDoubleArray();
                    array2[num] = GetString(s);
                    num++;
                }
                return array2;
            }
            if (this._defaultValueProvider != null)
            {
                array = this._getCurrentValue ? (Array)this._defaultValueProvider.CurrentValue : (Array)this._defaultValueProvider.DefaultValue;
            }
            if (array != null)
            {
                return (string[])array;
            }
            return new string[0];
        }

        /// <summary>
        /// CompiledVI returns the VI's array unconverted. For stored values each element must be a
        /// VariantDataItem, whose inner value is cast according to DataItemTypeName. A missing
        /// array gives an empty typed array, and an array with more than one dimension gives null.
        /// </summary>
        private Array GetReferenceArray()
        {
            Array array = null;
            switch (this._dataSource)
            {
                case DataSource.CompiledVI:
                    array = VIHelper.GetDataItemValue(((VIDocument)this._document).VirtualInstrument, this.Name, this._getCurrentValue) as Array;
                    break;
                case DataSource.InternalStoredData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.UserData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.Unknown:
                case DataSource.ClusterArray:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            if (this._dataSource == DataSource.CompiledVI)
            {
                return array;
            }
            if (array == null)
            {
                string dataItemTypeName = this.DataItemTypeName;
                if (dataItemTypeName == "TagRefnum")
                {
                    return new TagRefnum[0];
                }
                if (dataItemTypeName == "Refnum")
                {
                    return new Refnum[0];
                }
                if (dataItemTypeName == "Tag")
                {
                    return new string[0];
                }
            }
            if (array.Rank != 1)
            {
                return null;
            }
            int num = 0;
            // All three buffers are filled by position, but only the one matching DataItemTypeName
            // is returned. A name that is not one of the three throws on the first element.
            TagRefnum[] array2 = new TagRefnum[array.Length];
            Refnum[] array3 = new Refnum[array.Length];
            string[] array4 = new string[array.Length];
            foreach (object obj in array)
            {
                VariantDataItem variantDataItem = (VariantDataItem)obj;
                object valueInternal = variantDataItem.GetValueInternal();
                string dataItemTypeName2 = this.DataItemTypeName;
                if (!(dataItemTypeName2 == "TagRefnum"))
                {
                    if (!(dataItemTypeName2 == "Refnum"))
                    {
                        if (!(dataItemTypeName2 == "Tag"))
                        {
                            throw new ArgumentOutOfRangeException();
                        }
                        array4[num] = (string)valueInternal;
                    }
                    else
                    {
                        array3[num] = (Refnum)valueInternal;
                    }
                }
                else
                {
                    array2[num] = (TagRefnum)valueInternal;
                }
                num++;
            }
            switch (this.DataItemTypeName)
            {
                case "TagRefnum":
                    return array2;
                case "Refnum":
                    return array3;
                case "Tag":
                    return array4;
                default:
                    return null;
            }
        }

        /// <summary>
        /// CompiledVI and InternalStoredData must already hold PrecisionDateTime values. UserData
        /// must hold strings, which are parsed one by one; a null stored array gives an empty
        /// result, and the first string that fails to parse throws FormatException naming it. Any
        /// other source throws ArgumentOutOfRangeException.
        /// </summary>
        private PrecisionDateTime[] GetPrecisionDateTimeArray()
        {
            switch (this._dataSource)
            {
                case DataSource.CompiledVI:
                    {
                        Array array = VIHelper.GetDataItemValue(((VIDocument)this._document).VirtualInstrument, this.Name, this._getCurrentValue) as Array;
                        if (array == null)
                        {
                            return new PrecisionDateTime[0];
                        }
                        return (PrecisionDateTime[])array;
                    }
                case DataSource.InternalStoredData:
                    return (PrecisionDateTime[])this._currentValue;
                case DataSource.UserData:
                    {
                        Array array2 = (Array)this._currentValue;
                        if (array2 == null)
                        {
                            return new PrecisionDateTime[0];
                        }
                        PrecisionDateTime[] array3 = new PrecisionDateTime[array2.Length];
                        int num = 0;
                        // A new format object with only the full pattern set. The pattern matches
                        // the one GetStringArray and GetStringArray_Internal use when formatting
                        // timestamps.
                        DateTimeFormatInfo dateTimeFormatInfo = new DateTimeFormatInfo();
                        dateTimeFormatInfo.FullDateTimePattern = "M/d/yyyy h:mm:ss.fff tt";
                        foreach (object obj in array2)
                        {
                            string inputString = (string)obj;
                            if (!PrecisionDateTime.TryParse(inputString, dateTimeFormatInfo, DateTimeStyles.None, out PrecisionDateTime result))
                            {
                                throw new FormatException(string.Format("Invalid timestamp - {0}", inputString));
                            }
                            array3[num] = result;
                            num++;
                        }
                        return array3;
                    }
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Ignores _dataSource. A stored value wins, then the provider's value, then an empty
        /// array. Stored elements may be NIPath values, used as they are, or strings parsed as
        /// Windows paths.
        /// </summary>
        private NIPath[] GetPathArray()
        {
            Array array = null;
            if (this._currentValue != null)
            {
                array = (Array)this._currentValue;
                NIPath[] array2 = new NIPath[array.Length];
                int num = 0;
                foreach (object s in array)
                {
                    array2[num] = s as NIPath ?? WindowsPathParser.Instance.ParsePath((string)s);
                    num++;
                }
                return array2;
            }
            if (this._defaultValueProvider != null)
            {
                array = this._getCurrentValue ? (Array)this._defaultValueProvider.CurrentValue : (Array)this._defaultValueProvider.DefaultValue;
            }
            if (array == null)
            {
                return new NIPath[0];
            }
            return (NIPath[])array;
        }

        /// <summary>
        /// Shared pattern of the narrow integer getters. Fetch the raw array for the current
        /// source, return an empty typed array when there is none, otherwise allocate the input
        /// element type of Type in the _dimSizes shape and copy the elements in enumeration order,
        /// converting each one.
        /// </summary>
        private Array GetInt8Array()
        {
            Array array = null;
            // CompiledVI reads the VI on every call. InternalStoredData and UserData read
            // _currentValue. Unknown and ClusterArray leave the array null, which yields the empty
            // result.
            switch (this._dataSource)
            {
                case DataSource.CompiledVI:
                    array = VIHelper.GetDataItemValue(((VIDocument)this._document).VirtualInstrument, this.Name, this._getCurrentValue) as Array;
                    break;
                case DataSource.InternalStoredData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.UserData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.Unknown:
                case DataSource.ClusterArray:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            if (array == null)
            {
                return new sbyte[0];
            }
            Array array2 = ArrayDataItem.CreateNdArray(this._dimSizes, this.Type, true);
            int num = 0;
            foreach (object value in array)
            {
                // Convert.ToSByte throws OverflowException for values outside -128..127 and rounds
                // fractional values, for example 2.5 to 2 and 3.5 to 4.
                ArrayDataItem.SetArrayElementValue(array2, Convert.ToSByte(value), num);
                num++;
            }
            return array2;
        }

        /// <summary>
        /// Same pattern producing byte elements. Convert.ToByte rejects values outside 0..255 with
        /// OverflowException.
        /// </summary>
        private Array GetUInt8Array()
        {
            Array array = null;
            switch (this._dataSource)
            {
                case DataSource.CompiledVI:
                    array = VIHelper.GetDataItemValue(((VIDocument)this._document).VirtualInstrument, this.Name, this._getCurrentValue) as Array;
                    break;
                case DataSource.InternalStoredData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.UserData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.Unknown:
                case DataSource.ClusterArray:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            if (array == null)
            {
                return new byte[0];
            }
            Array array2 = ArrayDataItem.CreateNdArray(this._dimSizes, this.Type, true);
            int num = 0;
            foreach (object value in array)
            {
                ArrayDataItem.SetArrayElementValue(array2, Convert.ToByte(value), num);
                num++;
            }
            return array2;
        }

        /// <summary>
        /// Same pattern producing ushort elements. Values outside 0..65535 throw OverflowException
        /// during conversion.
        /// </summary>
        private Array GetUInt16Array()
        {
            Array array = null;
            switch (this._dataSource)
            {
                case DataSource.CompiledVI:
                    array = VIHelper.GetDataItemValue(((VIDocument)this._document).VirtualInstrument, this.Name, this._getCurrentValue) as Array;
                    break;
                case DataSource.InternalStoredData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.UserData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.Unknown:
                case DataSource.ClusterArray:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            if (array == null)
            {
                return new ushort[0];
            }
            Array array2 = ArrayDataItem.CreateNdArray(this._dimSizes, this.Type, true);
            int num = 0;
            foreach (object value in array)
            {
                ArrayDataItem.SetArrayElementValue(array2, Convert.ToUInt16(value), num);
                num++;
            }
            return array2;
        }

        /// <summary>
        /// Same pattern producing short elements. Values outside the short range throw
        /// OverflowException during conversion.
        /// </summary>
        private Array GetInt16Array()
        {
            Array array = null;
            switch (this._dataSource)
            {
                case DataSource.CompiledVI:
                    array = VIHelper.GetDataItemValue(((VIDocument)this._document).VirtualInstrument, this.Name, this._getCurrentValue) as Array;
                    break;
                case DataSource.InternalStoredData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.UserData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.Unknown:
                case DataSource.ClusterArray:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            if (array == null)
            {
                return new short[0];
            }
            Array array2 = ArrayDataItem.CreateNdArray(this._dimSizes, this.Type, true);
            int num = 0;
            foreach (object value in array)
            {
                ArrayDataItem.SetArrayElementValue(array2, Convert.ToInt16(value), num);
                num++;
            }
            return array2;
        }

        /// <summary>
        /// Same pattern producing uint elements. Negative values throw OverflowException during
        /// conversion.
        /// </summary>
        private Array GetUInt32Array()
        {
            Array array = null;
            switch (this._dataSource)
            {
                case DataSource.CompiledVI:
                    array = VIHelper.GetDataItemValue(((VIDocument)this._document).VirtualInstrument, this.Name, this._getCurrentValue) as Array;
                    break;
                case DataSource.InternalStoredData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.UserData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.Unknown:
                case DataSource.ClusterArray:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            if (array == null)
            {
                return new uint[0];
            }
            Array array2 = ArrayDataItem.CreateNdArray(this._dimSizes, this.Type, true);
            int num = 0;
            foreach (object value in array)
            {
                ArrayDataItem.SetArrayElementValue(array2, Convert.ToUInt32(value), num);
                num++;
            }
            return array2;
        }

        /// <summary>
        /// Same pattern producing int elements. The result always takes the stored shape, so a flat
        /// source of 6 values with sizes {2,3} comes back as int[2,3].
        /// </summary>
        private Array GetInt32Array()
        {
            Array array = null;
            switch (this._dataSource)
            {
                case DataSource.CompiledVI:
                    array = VIHelper.GetDataItemValue(((VIDocument)this._document).VirtualInstrument, this.Name, this._getCurrentValue) as Array;
                    break;
                case DataSource.InternalStoredData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.UserData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.Unknown:
                case DataSource.ClusterArray:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            if (array == null)
            {
                return new int[0];
            }
            Array array2 = ArrayDataItem.CreateNdArray(this._dimSizes, this.Type, true);
            int num = 0;
            foreach (object value in array)
            {
                ArrayDataItem.SetArrayElementValue(array2, Convert.ToInt32(value), num);
                num++;
            }
            return array2;
        }

        /// <summary>
        /// Allocates a zero-based array of the given shape. Its element type comes from
        /// GetTypeForInputs or GetTypeForOutputs; for example, sizes {2,3} with Int16 for input
        /// give short[2,3]. A size of 0 gives an empty array of the same rank.
        /// </summary>
        private static Array CreateNdArray(long[] dimSizes, LVNXGArrayType arrayType, bool forInput)
        {
            return Array.CreateInstance(forInput ? ArrayDataItem.GetTypeForInputs(arrayType) : ArrayDataItem.GetTypeForOutputs(arrayType), dimSizes);
        }

        /// <summary>
        /// Element types for the Int64, UInt64, Boolean and String getters. Narrow integers and
        /// floats widen to double, and Boolean is mapped only here. Extended, Enum and the
        /// non-scalar types throw ArgumentOutOfRangeException.
        /// </summary>
        private static Type GetTypeForOutputs(LVNXGArrayType arrayType)
        {
            switch (arrayType)
            {
                case LVNXGArrayType.Int8:
                case LVNXGArrayType.Int16:
                case LVNXGArrayType.Int32:
                case LVNXGArrayType.UInt8:
                case LVNXGArrayType.UInt16:
                case LVNXGArrayType.UInt32:
                case LVNXGArrayType.Single:
                case LVNXGArrayType.Double:
                    return typeof(double);
                case LVNXGArrayType.Int64:
                    return typeof(long);
                case LVNXGArrayType.UInt64:
                    return typeof(ulong);
                case LVNXGArrayType.ComplexSingle:
                    return typeof(ComplexSingle);
                case LVNXGArrayType.ComplexDouble:
                    return typeof(ComplexDouble);
                case LVNXGArrayType.String:
                    return typeof(string);
                case LVNXGArrayType.Timestamp:
                    return typeof(PrecisionDateTime);
                case LVNXGArrayType.Boolean:
                    return typeof(bool);
                default:
                    throw new ArgumentOutOfRangeException("arrayType", arrayType, null);
            }
        }

        /// <summary>
        /// Exact element types for the narrow integer and double getters. Single is widened to
        /// double, and Boolean is not mapped here, so it throws ArgumentOutOfRangeException like
        /// the non-scalar types.
        /// </summary>
        private static Type GetTypeForInputs(LVNXGArrayType arrayType)
        {
            switch (arrayType)
            {
                case LVNXGArrayType.Int8:
                    return typeof(sbyte);
                case LVNXGArrayType.Int16:
                    return typeof(short);
                case LVNXGArrayType.Int32:
                    return typeof(int);
                case LVNXGArrayType.Int64:
                    return typeof(long);
                case LVNXGArrayType.UInt8:
                    return typeof(byte);
                case LVNXGArrayType.UInt16:
                    return typeof(ushort);
                case LVNXGArrayType.UInt32:
                    return typeof(uint);
                case LVNXGArrayType.UInt64:
                    return typeof(ulong);
                case LVNXGArrayType.Single:
                    return typeof(double);
                case LVNXGArrayType.Double:
                case LVNXGArrayType.Extended:
                    return typeof(double);
                case LVNXGArrayType.ComplexSingle:
                    return typeof(ComplexSingle);
                case LVNXGArrayType.ComplexDouble:
                    return typeof(ComplexDouble);
                case LVNXGArrayType.String:
                    return typeof(string);
                case LVNXGArrayType.Timestamp:
                    return typeof(PrecisionDateTime);
                default:
                    throw new ArgumentOutOfRangeException("arrayType", arrayType, null);
            }
        }

        /// <summary>
        /// Turns a flat index into per-dimension indices, last dimension fastest, which matches the
        /// enumeration order of .NET arrays. For shape {2,3} and i=4: 4%3=1 leaves 1, then 1%2=1,
        /// giving [1,1]. Beyond capacity the outer index wraps, so i=7 gives [0,1].
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods")]
        private static void SetArrayElementValue(Array array, object value, int i)
        {
            int[] array2 = new int[array.Rank];
            for (int j = array.Rank - 1; j >= 0; j--)
            {
                int length = array.GetLength(j);
                array2[j] = i % length;
                i /= length;
            }
            array.SetValue(value, array2);
        }

        /// <summary>
        /// Shared by Single, Double and Extended items.
        /// </summary>
        private Array GetDoubleArray_Internal()
        {
            Array array = null;
            switch (this._dataSource)
            {
                case DataSource.CompiledVI:
                    array = VIHelper.GetDataItemValue(((VIDocument)this._document).VirtualInstrument, this.Name, this._getCurrentValue) as Array;
                    break;
                case DataSource.InternalStoredData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.UserData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.Unknown:
                case DataSource.ClusterArray:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            if (array == null)
            {
                return new double[0];
            }
            // The fast path checks the rank held in _dimSizes, not the rank of the fetched array,
            // and returns that array itself cast to double[]. Every other case is converted
            // element by element into the stored shape.
            if (this.Type == LVNXGArrayType.Double && this._dimSizes.Length == 1)
            {
                return (double[])array;
            }
            Array array2 = ArrayDataItem.CreateNdArray(this._dimSizes, this.Type, true);
            int num = 0;
            foreach (object value in array)
            {
                ArrayDataItem.SetArrayElementValue(array2, Convert.ToDouble(value), num);
                num++;
            }
            return array2;
        }

        /// <summary>
        /// Always returns a flat double array.
        /// </summary>
        public double[] GetDoubleArray()
        {
            Array array = null;
            switch (this._dataSource)
            {
                case DataSource.CompiledVI:
                    array = VIHelper.GetDataItemValue(((VIDocument)this._document).VirtualInstrument, this.Name, this._getCurrentValue) as Array;
                    break;
                case DataSource.InternalStoredData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.UserData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.Unknown:
                case DataSource.ClusterArray:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            if (array == null)
            {
                return new double[0];
            }
            // A one-dimensional Double source is returned as it is, not copied.
            if (this.Type == LVNXGArrayType.Double && array.Rank == 1)
            {
                return (double[])array;
            }
            double[] array2 = new double[array.Length];
            if (this.Type == LVNXGArrayType.Double)
            {
                // Multi-dimensional Double data is copied as raw bytes, 8 per element, so
                // double[2,2] moves 32 bytes in row order. Other types are converted one element
                // at a time.
                Buffer.BlockCopy(array, 0, array2, 0, array.Length * 8);
            }
            else
            {
                long num = 0L;
                foreach (object value in array)
                {
                    array2[num] = Convert.ToDouble(value);
                    num += 1L;
                }
            }
            return array2;
        }

        /// <summary>
        /// Returns the fetched array itself when Type is Int64 and the stored rank is 1. Otherwise
        /// it fills a long array of the stored shape, since GetTypeForOutputs maps Int64 to long.
        /// </summary>
        public Array GetInt64Array_Internal()
        {
            Array array = null;
            switch (this._dataSource)
            {
                case DataSource.CompiledVI:
                    array = VIHelper.GetDataItemValue(((VIDocument)this._document).VirtualInstrument, this.Name, this._getCurrentValue) as Array;
                    break;
                case DataSource.InternalStoredData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.UserData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.Unknown:
                case DataSource.ClusterArray:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            if (array == null)
            {
                return new long[0];
            }
            if (this.Type == LVNXGArrayType.Int64 && this._dimSizes.Length == 1)
            {
                return array;
            }
            Array array2 = ArrayDataItem.CreateNdArray(this._dimSizes, this.Type, false);
            int num = 0;
            foreach (object value in array)
            {
                ArrayDataItem.SetArrayElementValue(array2, Convert.ToInt64(value), num);
                num++;
            }
            return array2;
        }

        /// <summary>
        /// Always returns a flat long array. Int64 data is block-copied at 8 bytes per element, and
        /// any other element type goes through Convert.ToInt64, which rounds fractional values.
        /// </summary>
        public long[] GetInt64Array()
        {
            Array array = null;
            switch (this._dataSource)
            {
                case DataSource.CompiledVI:
                    array = VIHelper.GetDataItemValue(((VIDocument)this._document).VirtualInstrument, this.Name, this._getCurrentValue) as Array;
                    break;
                case DataSource.InternalStoredData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.UserData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.Unknown:
                case DataSource.ClusterArray:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            if (array == null)
            {
                return new long[0];
            }
            long[] array2 = new long[array.Length];
            if (this.Type == LVNXGArrayType.Int64)
            {
                Buffer.BlockCopy(array, 0, array2, 0, array.Length * 8);
            }
            else
            {
                long num = 0L;
                foreach (object value in array)
                {
                    array2[num] = Convert.ToInt64(value);
                    num += 1L;
                }
            }
            return array2;
        }

        /// <summary>
        /// Like GetInt64Array_Internal, with ulong elements. Convert.ToUInt64 throws
        /// OverflowException for negative values.
        /// </summary>
        public Array GetUInt64Array_Internal()
        {
            Array array = null;
            switch (this._dataSource)
            {
                case DataSource.CompiledVI:
                    array = VIHelper.GetDataItemValue(((VIDocument)this._document).VirtualInstrument, this.Name, this._getCurrentValue) as Array;
                    break;
                case DataSource.InternalStoredData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.UserData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.Unknown:
                case DataSource.ClusterArray:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            if (array == null)
            {
                return new ulong[0];
            }
            if (this.Type == LVNXGArrayType.UInt64 && this._dimSizes.Length == 1)
            {
                return (ulong[])array;
            }
            Array array2 = ArrayDataItem.CreateNdArray(this._dimSizes, this.Type, false);
            int num = 0;
            foreach (object value in array)
            {
                ArrayDataItem.SetArrayElementValue(array2, Convert.ToUInt64(value), num);
                num++;
            }
            return array2;
        }

        /// <summary>
        /// Flat ulong result, also used by GetCurrentValue for Enum items. Only UInt64 data is
        /// block-copied; enum values and other types go through Convert.ToUInt64 one by one.
        /// </summary>
        public ulong[] GetUInt64Array()
        {
            Array array = null;
            switch (this._dataSource)
            {
                case DataSource.CompiledVI:
                    array = VIHelper.GetDataItemValue(((VIDocument)this._document).VirtualInstrument, this.Name, this._getCurrentValue) as Array;
                    break;
                case DataSource.InternalStoredData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.UserData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.Unknown:
                case DataSource.ClusterArray:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            if (array == null)
            {
                return new ulong[0];
            }
            ulong[] array2 = new ulong[array.Length];
            if (this.Type == LVNXGArrayType.UInt64)
            {
                Buffer.BlockCopy(array, 0, array2, 0, array.Length * 8);
            }
            else
            {
                long num = 0L;
                foreach (object value in array)
                {
                    array2[num] = Convert.ToUInt64(value);
                    num += 1L;
                }
            }
            return array2;
        }

        /// <summary>
        /// A one-dimensional Boolean source is returned as it is. Otherwise the elements are copied
        /// unconverted into a bool array of the stored shape.
        /// </summary>
        public Array GetBooleanArray_Internal()
        {
            Array array = null;
            switch (this._dataSource)
            {
                case DataSource.CompiledVI:
                    array = VIHelper.GetDataItemValue(((VIDocument)this._document).VirtualInstrument, this.Name, this._getCurrentValue) as Array;
                    break;
                case DataSource.InternalStoredData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.UserData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.Unknown:
                case DataSource.ClusterArray:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            if (array == null)
            {
                return new bool[0];
            }
            if (this.Type == LVNXGArrayType.Boolean && this._dimSizes.Length == 1)
            {
                return array;
            }
            Array array2 = ArrayDataItem.CreateNdArray(this._dimSizes, this.Type, false);
            int num = 0;
            foreach (object value in array)
            {
                ArrayDataItem.SetArrayElementValue(array2, value, num);
                num++;
            }
            return array2;
        }

        /// <summary>
        /// Flat copy using one byte per element, which is the size of a bool in a managed array, so
        /// a bool[2,2] source moves 4 bytes.
        /// </summary>
        public bool[] GetBooleanArray()
        {
            Array array = null;
            switch (this._dataSource)
            {
                case DataSource.CompiledVI:
                    array = VIHelper.GetDataItemValue(((VIDocument)this._document).VirtualInstrument, this.Name, this._getCurrentValue) as Array;
                    break;
                case DataSource.InternalStoredData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.UserData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.Unknown:
                case DataSource.ClusterArray:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            if (array == null)
            {
                return new bool[0];
            }
            bool[] array2 = new bool[array.Length];
            Buffer.BlockCopy(array, 0, array2, 0, array.Length);
            return array2;
        }

        /// <summary>
        /// Splits complex elements into parallel real and imaginary arrays, in enumeration order. A
        /// missing source gives both outputs the same zero-length array. A type other than
        /// ComplexSingle or ComplexDouble throws InvalidDataException on the first element, but not
        /// when the source is empty.
        /// </summary>
        public void GetComplexDoubleArray(out double[] realArray, out double[] imaginaryArray)
        {
            Array array = null;
            switch (this._dataSource)
            {
                case DataSource.CompiledVI:
                    array = VIHelper.GetDataItemValue(((VIDocument)this._document).VirtualInstrument, this.Name, this._getCurrentValue) as Array;
                    break;
                case DataSource.InternalStoredData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.UserData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.Unknown:
                case DataSource.ClusterArray:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            if (array == null)
            {
                double[] array2 = new double[0];
                realArray = (array2);
                imaginaryArray = array2;
                return;
            }
            imaginaryArray = new double[array.Length];
            realArray = new double[array.Length];
            long num = 0L;
            foreach (object obj in array)
            {
                switch (this.Type)
                {
                    // The guard lets a ComplexSingle item hold either ComplexSingle elements or
                    // ComplexDouble elements, such as those stored by SetComplexDoubleArray.
                    // ComplexDouble items always cast to ComplexDouble.
                    case LVNXGArrayType.ComplexSingle when obj is ComplexSingle:
                        {
                            ComplexSingle complexSingle = (ComplexSingle)obj;
                            imaginaryArray[num] = complexSingle.Imaginary;
                            realArray[num] = complexSingle.Real;
                            break;
                        }
                    case LVNXGArrayType.ComplexSingle:
                    case LVNXGArrayType.ComplexDouble:
                        {
                            ComplexDouble complexDouble = (ComplexDouble)obj;
                            imaginaryArray[num] = complexDouble.Imaginary;
                            realArray[num] = complexDouble.Real;
                            break;
                        }
                    default:
                        throw new InvalidDataException("Unsupported Complext DataItem Type");
                }
                num += 1L;
            }
        }

        /// <summary>
        /// A one-dimensional String source is returned as it is. Otherwise a string array of the
        /// stored shape is filled: path elements become Windows paths, timestamp elements become
        /// local-time text, and anything else is copied unconverted.
        /// </summary>
        public Array GetStringArray_Internal()
        {
            Array array = null;
            switch (this._dataSource)
            {
                case DataSource.CompiledVI:
                    array = VIHelper.GetDataItemValue(((VIDocument)this._document).VirtualInstrument, this.Name, this._getCurrentValue) as Array;
                    break;
                case DataSource.InternalStoredData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.UserData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.Unknown:
                case DataSource.ClusterArray:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            if (array == null)
            {
                return new string[0];
            }
            if (this.Type == LVNXGArrayType.String && this._dimSizes.Length == 1)
            {
                return (string[])array;
            }
            Array array2 = ArrayDataItem.CreateNdArray(this._dimSizes, this.Type, false);
            int num = 0;
            string arrayElementTypeKindName = this._arrayElementTypeKindName;
            if (!(arrayElementTypeKindName == "Path"))
            {
                if (!(arrayElementTypeKindName == "Timestamp"))
                {
                    foreach (object value in array)
                    {
                        ArrayDataItem.SetArrayElementValue(array2, value, num);
                        num++;
                    }
                    return array2;
                }
                foreach (object obj in array)
                {
                    PrecisionDateTime valueParam = (PrecisionDateTime)obj;
                    // Converted to local time and formatted with the invariant culture, so the
                    // text does not depend on the machine's culture and uses the pattern the
                    // UserData timestamp parser expects.
                    ArrayDataItem.SetArrayElementValue(array2, valueParam.ToLocalTime().ToString("M/d/yyyy h:mm:ss.fff tt", CultureInfo.InvariantCulture), num);
                    num++;
                }
                return array2;
            }
            foreach (object value2 in array)
            {
                NIPath niPath = (NIPath)value2;
                ArrayDataItem.SetArrayElementValue(array2, niPath.ToWindowsPath(), num);
                num++;
            }
            return array2;
        }

        /// <summary>
        /// Always returns a flat string array.
        /// </summary>
        public string[] GetStringArray()
        {
            Array array = null;
            switch (this._dataSource)
            {
                case DataSource.CompiledVI:
                    array = VIHelper.GetDataItemValue(((VIDocument)this._document).VirtualInstrument, this.Name, this._getCurrentValue) as Array;
                    break;
                case DataSource.InternalStoredData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.UserData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.Unknown:
                case DataSource.ClusterArray:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            if (array == null)
            {
                return new string[0];
            }
            // Multi-dimensional sources are flattened with each element cast to string, so Path
            // and Timestamp names get no conversion on this path.
            if (array.Rank > 1)
            {
                string[] array2 = new string[array.Length];
                long num = 0L;
                foreach (object obj in array)
                {
                    string text = (string)obj;
                    array2[num] = text;
                    num += 1L;
                }
                return array2;
            }
            string arrayElementTypeKindName = this._arrayElementTypeKindName;
            if (!(arrayElementTypeKindName == "Path"))
            {
                if (arrayElementTypeKindName == "Timestamp")
                {
                    string[] array4 = new string[array.Length];
                    long num3 = 0L;
                    foreach (object obj3 in array)
                    {
                        // Timestamp entries may already be text, as when a client set strings, and
                        // are then kept as they are. PrecisionDateTime values are formatted like
                        // in GetStringArray_Internal.
                        array4[num3] = obj3 as string ?? ((PrecisionDateTime)obj3).ToLocalTime().ToString("M/d/yyyy h:mm:ss.fff tt", CultureInfo.InvariantCulture);
                        num3 += 1L;
                    }
                    return array4;
                }
                // Any other element name needs the source to be a string[] already.
                return (string[])array;
            }
            string[] array3 = new string[array.Length];
            long num2 = 0L;
            foreach (object obj2 in array)
            {
                // Path entries keep any string as it is and turn NIPath values into Windows path
                // text.
                array3[num2] = obj2 as string ?? ((NIPath)obj2).ToWindowsPath();
                num2 += 1L;
            }
            return array3;
        }

        /// <summary>
        /// Wraps each element in a VariantDataItem. The count is the larger of the actual length
        /// and the product of the stored sizes.
        /// </summary>
        public ILVNXGVariantDataItem[] GetVariantArray()
        {
            Array array = null;
            switch (this._dataSource)
            {
                case DataSource.CompiledVI:
                    array = VIHelper.GetDataItemValue(((VIDocument)this._document).VirtualInstrument, this.Name, this._getCurrentValue) as Array;
                    break;
                case DataSource.InternalStoredData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.UserData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.Unknown:
                case DataSource.ClusterArray:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            // CalculateNumElements reads _dimSizes[0], so at least one dimension must be set.
            long num = this.CalculateNumElements();
            if (array == null)
            {
                // With no value, placeholders are built only after SetArrayDimensionsandBounds.
                // Reference items get a default TagRefnum, a default Refnum, or an empty string
                // for any other name; all other items get a variant of unknown type.
                if (!_arraySizeSet)
                    return new ILVNXGVariantDataItem[0];
                ILVNXGVariantDataItem[] array2 = new ILVNXGVariantDataItem[num];
                for (int num2 = 0; num2 < num; num2++)
                {
                    if (this.Type == LVNXGArrayType.Reference)
                    {
                        object valueParam;
                        switch (this.DataItemTypeName)
                        {
                            case "TagRefnum":
                                valueParam = default(TagRefnum);
                                break;
                            case "Refnum":
                                valueParam = default(Refnum);
                                break;
                            default:
                                valueParam = string.Empty;
                                break;
                        }
                        array2[num2] = new VariantDataItem(this._host, this._document, this.Name, this._isReadOnly, this._getCurrentValue, valueParam);
                    }
                    else
                    {
                        array2[num2] = new VariantDataItem(this._host, this._document, this.Name, this._isReadOnly, this._getCurrentValue, new NIVariant(null, new NITypeFactory().Unknown));
                    }
                }
                return array2;
            }
            num = Math.Max(array.Length, num);
            ILVNXGVariantDataItem[] array3 = new ILVNXGVariantDataItem[num];
            int num3 = 0;
            foreach (object value in array)
            {
                array3[num3] = new VariantDataItem(this._host, this._document, this.Name, this._isReadOnly, this._getCurrentValue, value);
                num3++;
            }
            if (num <= array.Length)
            {
                return array3;
            }
            // Padding slots are named Name plus their index, so sizes {3} with one value give
            // items named Name, Name1 and Name2.
            for (int i = array.Length; i < num; i++)
            {
                array3[i] = new VariantDataItem(this._host, this._document, this.Name + i, this._isReadOnly, this._getCurrentValue, new NIVariant(null, new NITypeFactory().Unknown));
            }
            return array3;
        }

        /// <summary>
        /// Returns each string as a variant holding its ASCII bytes, typed as an Int8 array.
        /// Characters outside ASCII become '?' under Encoding.ASCII.
        /// </summary>
        public ILVNXGVariantDataItem[] GetStringArrayasBytes()
        {
            Array array = null;
            switch (this._dataSource)
            {
                case DataSource.CompiledVI:
                    array = VIHelper.GetDataItemValue(((VIDocument)this._document).VirtualInstrument, this.Name, this._getCurrentValue) as Array;
                    break;
                case DataSource.InternalStoredData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.UserData:
                    array = (Array)this._currentValue;
                    break;
                case DataSource.Unknown:
                case DataSource.ClusterArray:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            long num = this.CalculateNumElements();
            ILVNXGVariantDataItem[] array2;
            int num2 = 0;
            // Sets shared state: after any call, GetCurrentValue routes to GetByteArray whatever
            // the array type is.
            this._arrayElementTypeKindName = "ByteArray";
            if (array == null)
            {
                // With no value, every slot holds a variant with a null value, named Name plus its
                // index. Unlike GetVariantArray, this happens even when no size was set.
                var items = new ILVNXGVariantDataItem[num];
                for (int j = 0; j < num; j++)
                {
                    items[j] = new VariantDataItem(this._host, this._document, this.Name + j, this._isReadOnly, this._getCurrentValue, new NIVariant(null, new NITypeFactory().Int8.MakeArray()));
                }
                return items;
            }
            num = Math.Max(array.Length, this.CalculateNumElements());
            array2 = new ILVNXGVariantDataItem[num];
            foreach (object obj in array)
            {
                // Each element must be a string. The variant holds its ASCII bytes.
                array2[num2] = new VariantDataItem(this._host, this._document, this.Name, this._isReadOnly, this._getCurrentValue, new NIVariant(Encoding.ASCII.GetBytes((string)obj), new NITypeFactory().Int8.MakeArray()));
                num2++;
            }
            if (num <= array.Length)
            {
                return array2;
            }
            for (int j = array.Length; j < num; j++)
            {
                // Padding slots hold empty byte arrays and all share the name Name.
                array2[j] = new VariantDataItem(this._host, this._document, this.Name, this._isReadOnly, this._getCurrentValue, new NIVariant(new byte[0], new NITypeFactory().Int8.MakeArray()));
            }
            return array2;
        }

        /// <summary>
        /// In dictionary mode, returns one cluster item per entry, each wrapping a single-entry
        /// dictionary named by its key. Otherwise wraps each cluster or waveform of the value,
        /// trims to the product of the stored sizes, and fills the remaining slots from the default
        /// element.
        /// </summary>
        public ILVNXGClusterDataItem[] GetClusterArray()
        {
            if (this._holdsDictonary)
            {
                long num = this.CalculateNumElements();
                ILVNXGClusterDataItem[] elements = new ILVNXGClusterDataItem[num];
                if (num == 0L)
                {
                    return elements;
                }
                int i = 0;
                // Keys and values are enumerated separately and paired by position: the i-th key
                // goes with the i-th value.
                List<string> keys = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<string>(this._dictionary.Keys));
                foreach (object value in this._dictionary.Values)
                {
                    if (i >= num)
                    {
                        break;
                    }
                    ExtendedPropertyDictionary extendedValue = new ExtendedPropertyDictionary();
                    extendedValue.Add(keys[i], value);
                    elements[i] = new ClusterDataItem(this._host, this._document, keys[i], this._isReadOnly, extendedValue);
                    i++;
                }
                if (num <= this._dictionary.Count)
                {
                    return elements;
                }
                // Dictionary slots beyond the entry count share this one empty dictionary. For
                // example, 2 entries with sizes {4} give the two keyed items plus items named
                // Name2 and Name3.
                ExtendedPropertyDictionary value2 = new ExtendedPropertyDictionary();
                for (i = this._dictionary.Count; i < num; i++)
                {
                    elements[i] = new ClusterDataItem(this._host, this._document, this.Name + i, this._isReadOnly, value2);
                }
                return elements;
            }
            else
            {
                object arrayValue = null;
                switch (this._dataSource)
                {
                    case DataSource.CompiledVI:
                        arrayValue = VIHelper.GetDataItemValue(((VIDocument)this._document).VirtualInstrument, this.Name, this._getCurrentValue);
                        break;
                    case DataSource.InternalStoredData:
                    case DataSource.UserData:
                        arrayValue = this._currentValue;
                        break;
                    case DataSource.Unknown:
                    case DataSource.ClusterArray:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
                Array array = arrayValue as Array;
                ClusterFieldCollection clusterFieldCollection = arrayValue as ClusterFieldCollection;
                long num = this.CalculateNumElements();
                // An empty result comes back only when there is no value and the stored size is 0.
                // With a size but no value, every slot gets the default element.
                if (array == null && clusterFieldCollection == null && num == 0L)
                {
                    return new ILVNXGClusterDataItem[0];
                }
                ILVNXGClusterDataItem[] array2 = new ILVNXGClusterDataItem[num];
                int num2 = 0;
                int num3 = 0;
                // Only Cluster and Waveform items are supported here; every other type throws
                // NotImplementedException. GetCurrentValue sends both of these types to this
                // method.
                switch (this._mType)
                {
                    case LVNXGArrayType.Cluster:
                        if (array != null)
                        {
                            if (this._dataSource == DataSource.UserData)
                            {
                                // Client-set items are reused rather than wrapped, and resized to
                                // the larger of their count and the stored size. Array.Resize
                                // copies them into a new array, whose extra slots the loop below
                                // then fills with defaults.
                                array2 = (ILVNXGClusterDataItem[])array;
                                num3 = array.Length;
                                Array.Resize(ref array2, (int)Math.Max(num, num3));
                            }
                            else
                            {
                                foreach (object value in array)
                                {
                                    // Sources longer than the stored size are cut off at the
                                    // stored size, which also keeps array2 from being indexed past
                                    // its end.
                                    if (num2 >= num)
                                    {
                                        break;
                                    }
                                    array2[num2] = new ClusterDataItem(this._host, this._document, this.Name, this._arrayElementType,
                                        this._isReadOnly, this._getCurrentValue, value as ICluster);
                                    num2++;
                                }
                                num3 = array.Length;
                            }
                        }
                        else if (clusterFieldCollection != null)
                        {
                            foreach (ICluster cluster in clusterFieldCollection)
                            {
                                if (num2 >= num)
                                {
                                    break;
                                }
                                array2[num2] = new ClusterDataItem(this._host, this._document, this.Name,
                                    this._arrayElementType, this._isReadOnly, this._getCurrentValue, cluster);
                                num2++;
                            }
                            num3 = ListHelper.GetLength(clusterFieldCollection);
                        }
                        // Pads from the end of the real data. For example, sizes {5} with 3 source
                        // values fill slots 3 and 4 from the default element.
                        if (num > num3)
                        {
                            num2 = num3;
                            while (num2 < num)
                            {
                                array2[num2] = new ClusterDataItem(this._host, this._document, this.Name,
                                    this._arrayElementType, this._isReadOnly, this._getCurrentValue, this._defaultElementValue as ICluster);
                                num2++;
                            }
                        }
                        break;
                    // Same layout as the cluster case, built from waveform items that carry the
                    // element name and kind, so the waveform element type is kept.
                    case LVNXGArrayType.Waveform:
                        if (array != null)
                        {
                            if (this._dataSource == DataSource.UserData)
                            {
                                array2 = (ILVNXGClusterDataItem[])array;
                                num3 = array.Length;
                                Array.Resize(ref array2, (int)Math.Max(num, num3));
                            }
                            else
                            {
                                foreach (object value in array)
                                {
                                    if (num2 >= num)
                                    {
                                        break;
                                    }
                                    array2[num2] = new WaveformDataItem(this._host, this._document,
                                        this.Name, this._niTypeKind, this._arrayElementTypeKindName,
                                        this._isReadOnly, this._getCurrentValue, value);
                                    num2++;
                                }
                                num3 = array.Length;
                            }
                        }
                        else if (clusterFieldCollection != null)
                        {
                            foreach (ICluster cluster in clusterFieldCollection)
                            {
                                if (num2 >= num)
                                {
                                    break;
                                }
                                array2[num2] = new WaveformDataItem(this._host, this._document, this.Name,
                                    this._niTypeKind, this._arrayElementTypeKindName, this._isReadOnly,
                                    this._getCurrentValue, cluster);
                                num2++;
                            }
                            num3 = ListHelper.GetLength(clusterFieldCollection);
                        }
                        if (num > num3)
                        {
                            num2 = num3;
                            while (num2 < num)
                            {
                                array2[num2] = new WaveformDataItem(this._host, this._document, this.Name,
                                    this._niTypeKind, this._arrayElementTypeKindName, this._isReadOnly,
                                    this._getCurrentValue, this._defaultElementValue);
                                num2++;
                            }
                        }
                        break;
                    default:
                        throw new NotImplementedException();
                }
                return array2;
            }
        }

        /// <summary>
        /// Ignores _dataSource. A stored ComplexSingle[] is returned as it is. Any other stored
        /// array must hold ComplexDouble values, which are narrowed to float parts, losing
        /// precision. Without a stored value the provider's value is used, and with neither the
        /// result is empty.
        /// </summary>
        internal ComplexSingle[] GetComplexSingleArray()
        {
            Array array;
            if (this._currentValue != null)
            {
                ComplexSingle[] array2 = this._currentValue as ComplexSingle[];
                if (array2 != null)
                {
                    return array2;
                }
                float[] array3 = new float[((Array)this._currentValue).Length];
                float[] array4 = new float[((Array)this._currentValue).Length];
                long num = 0L;
                foreach (object obj in ((Array)this._currentValue))
                {
                    ComplexDouble complexDouble = (ComplexDouble)obj;
                    array3[num] = Convert.ToSingle(complexDouble.Real);
                    array4[num] = Convert.ToSingle(complexDouble.Imaginary);
                    num += 1L;
                }
                return ComplexSingle.ComposeArray(array3, array4);
            }
            array = null;
            if (this._defaultValueProvider != null)
            {
                array = this._getCurrentValue ? (Array)this._defaultValueProvider.CurrentValue : (Array)this._defaultValueProvider.DefaultValue;
            }
            if (array == null)
            {
                return new ComplexSingle[0];
            }
            return (ComplexSingle[])array;
        }

        /// <summary>
        /// A stored value must be a ComplexDouble[] and is returned as it is. Otherwise the
        /// provider's value is cast, and with neither the result is empty.
        /// </summary>
        internal ComplexDouble[] GetComplexDoubleArray()
        {
            if (this._currentValue != null)
            {
                return (ComplexDouble[])this._currentValue;
            }
            Array array = null;
            if (this._defaultValueProvider != null)
            {
                array = this._getCurrentValue ? (Array)this._defaultValueProvider.CurrentValue : (Array)this._defaultValueProvider.DefaultValue;
            }
            if (array == null)
            {
                return new ComplexDouble[0];
            }
            return (ComplexDouble[])array;
        }

        /// <summary>
        /// Shared pattern of the setters. Refuse read-only items, pass the argument and its
        /// parameter name, read by reflection, to Verifier.VerifyArgumentIsNotNull, keep the
        /// reference and switch to UserData. The shape is not updated, so converted results keep
        /// the sizes set earlier.
        /// </summary>
        public void SetClusterArray(ILVNXGClusterDataItem[] arrayValue)
        {
            if (!this._isReadOnly)
            {
                Verifier.VerifyArgumentIsNotNull(arrayValue, (System.Reflection.MethodBase.GetCurrentMethod().GetParameters()).ElementAt(0).Name);
                this._currentValue = arrayValue;
                this._dataSource = DataSource.UserData;
                return;
            }
            throw new InvalidOperationException("Cannot set Value for readonly DataItem");
        }

        /// <summary>
        /// Fast paths return this same reference. With sizes {3}, a 5-element array comes back
        /// whole from GetDoubleArray but is placed through the wrapping index in shaped results.
        /// </summary>
        public void SetDoubleArray(double[] arrayValue)
        {
            if (!this._isReadOnly)
            {
                Verifier.VerifyArgumentIsNotNull(arrayValue, (System.Reflection.MethodBase.GetCurrentMethod().GetParameters()).ElementAt(0).Name);
                this._currentValue = arrayValue;
                this._dataSource = DataSource.UserData;
                return;
            }
            throw new InvalidOperationException("Cannot set Value for readonly DataItem");
        }

        public void SetInt64Array(long[] arrayValue)
        {
            if (!this._isReadOnly)
            {
                Verifier.VerifyArgumentIsNotNull(arrayValue, (System.Reflection.MethodBase.GetCurrentMethod().GetParameters()).ElementAt(0).Name);
                this._currentValue = arrayValue;
                this._dataSource = DataSource.UserData;
                return;
            }
            throw new InvalidOperationException("Cannot set Value for readonly DataItem");
        }

        public void SetUInt64Array(ulong[] arrayValue)
        {
            if (!this._isReadOnly)
            {
                Verifier.VerifyArgumentIsNotNull(arrayValue, (System.Reflection.MethodBase.GetCurrentMethod().GetParameters()).ElementAt(0).Name);
                this._currentValue = arrayValue;
                this._dataSource = DataSource.UserData;
                return;
            }
            throw new InvalidOperationException("Cannot set Value for readonly DataItem");
        }

        public void SetBooleanArray(bool[] arrayValue)
        {
            if (!this._isReadOnly)
            {
                Verifier.VerifyArgumentIsNotNull(arrayValue, (System.Reflection.MethodBase.GetCurrentMethod().GetParameters()).ElementAt(0).Name);
                this._currentValue = arrayValue;
                this._dataSource = DataSource.UserData;
                return;
            }
            throw new InvalidOperationException("Cannot set Value for readonly DataItem");
        }

        /// <summary>
        /// Both parts are checked and combined into one ComplexDouble array. GetComplexSingleArray
        /// narrows that array when Type is ComplexSingle.
        /// </summary>
        public void SetComplexDoubleArray(double[] realData, double[] imaginaryData)
        {
            if (!this._isReadOnly)
            {
                Verifier.VerifyArgumentIsNotNull(realData, System.Reflection.MethodBase.GetCurrentMethod().GetParameters().ElementAt(0).Name);
                Verifier.VerifyArgumentIsNotNull(imaginaryData, System.Reflection.MethodBase.GetCurrentMethod().GetParameters().ElementAt(1).Name);
                this._currentValue = ComplexDouble.ComposeArray(realData, imaginaryData);
                this._dataSource = DataSource.UserData;
                return;
            }
            throw new InvalidOperationException("Cannot set Value for readonly DataItem");
        }

        /// <summary>
        /// Text for Path or Timestamp items is parsed or passed through by the matching getters.
        /// Timestamps set here must use the format GetPrecisionDateTimeArray parses.
        /// </summary>
        public void SetStringArray(string[] arrayValue)
        {
            if (!this._isReadOnly)
            {
                Verifier.VerifyArgumentIsNotNull(arrayValue, System.Reflection.MethodBase.GetCurrentMethod().GetParameters().ElementAt(0).Name);
                this._currentValue = arrayValue;
                this._dataSource = DataSource.UserData;
                return;
            }
            throw new InvalidOperationException("Cannot set Value for readonly DataItem");
        }

        public void SetVariantArray(ILVNXGVariantDataItem[] arrayValue)
        {
            if (!this._isReadOnly)
            {
                Verifier.VerifyArgumentIsNotNull(arrayValue, System.Reflection.MethodBase.GetCurrentMethod().GetParameters().ElementAt(0).Name);
                this._currentValue = arrayValue;
                this._dataSource = DataSource.UserData;
                return;
            }
            throw new InvalidOperationException("Cannot set Value for readonly DataItem");
        }

        /// <summary>
        /// Stored as it is. GetByteArray later reads each item's Value as an ArrayDataItem of
        /// doubles and turns those doubles into characters.
        /// </summary>
        public void SetStringArrayasBytes(ILVNXGVariantDataItem[] arrayValue)
        {
            if (!this._isReadOnly)
            {
                Verifier.VerifyArgumentIsNotNull(arrayValue, System.Reflection.MethodBase.GetCurrentMethod().GetParameters().ElementAt(0).Name);
                this._currentValue = arrayValue;
                this._dataSource = DataSource.UserData;
                return;
            }
            throw new InvalidOperationException("Cannot set Value for readonly DataItem");
        }

        /// <summary>
        /// Hands out the field arrays themselves. An in-process caller that writes into them
        /// changes this item's shape.
        /// </summary>
        public void GetArrayDimensionsandBounds(out long[] dimensionSizes, out long[] lowerBounds, out long[] upperBounds)
        {
            dimensionSizes = this._dimSizes;
            lowerBounds = this._lowerBounds;
            upperBounds = this._upperBounds;
        }

        /// <summary>
        /// Replaces the shape used by later getters and turns on placeholder elements in
        /// GetVariantArray. Dictionary items accept at most one dimension. The arrays are kept by
        /// reference and are not checked against each other.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods")]
        public void SetArrayDimensionsandBounds(long[] dimensionSizes, long[] lowerBounds, long[] upperBounds)
        {
            if (!this._isReadOnly)
            {
                if (this._holdsDictonary)
                {
                    if (lowerBounds.Length > 1 || upperBounds.Length > 1 || dimensionSizes.Length > 1)
                    {
                        throw new InvalidOperationException("Cannot change rank of Waveform attributes");
                    }
                }
                this._dimSizes = dimensionSizes;
                // Empty upper bounds are derived as size minus one, so sizes {2,3} give {1,2}.
                // Empty lower bounds become zeros of the same rank.
                this._upperBounds = ((upperBounds.Length != 0) ? upperBounds : dimensionSizes.Select(size => size - 1).ToArray());
                this._lowerBounds = ((lowerBounds.Length != 0) ? lowerBounds : new long[this._dimSizes.Length]);
                _arraySizeSet = true;
                return;
            }
            throw new InvalidOperationException("Cannot set Value for readonly DataItem");
        }

        /// <summary>
        /// Product of all dimension sizes. For example, {2,3} gives 6, and any size of 0 gives 0.
        /// Needs at least one dimension.
        /// </summary>
        private long CalculateNumElements()
        {
            long num = this._dimSizes[0];
            for (long num2 = 1L; num2 < this._dimSizes.Length; num2 += 1L)
            {
                num *= this._dimSizes[num2];
            }
            return num;
        }

        /// <summary>
        /// Builds a string with one character per double. The cast truncates toward zero, so 65.0
        /// and 65.9 both give 'A'.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods")]
        private static string GetString(IReadOnlyCollection<double> bytes)
        {
            char[] array = new char[bytes.Count];
            int num = 0;
            foreach (double num2 in bytes)
            {
                array[num] = (char)num2;
                num++;
            }
            return new string(array);
        }

    }
}
