/*
 * Exposes one enum-typed data item of a VI document over COM as a snapshot. The enumeration names,
 * the numeric width and a current value are captured when the object is built, and after that they
 * live only in this object's fields. Two constructors read these from the document by name through
 * Init, and they wait for it synchronously. The third constructor takes them straight from the
 * caller.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.PanelCommon.SourceModel;
using NationalInstruments.Shell;
using NationalInstruments.VI.Design;

namespace NationalInstruments.LVNXG.COMServer.Interfaces
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    internal class EnumDataItem : Disposable, ILVNXGDataItem, ILVNXGEnumDataItem
    {
        internal const string InterfaceId = "7335EBD1-87E6-4CC9-8532-5969B3B9E699";
        public LVNXGDataItemType DataItemType { get; } = LVNXGDataItemType.Enum;

        /// <summary>
        /// Looks the item up in the document. _getCurrentValue stays false here, so Init takes the
        /// data item's CurrentValue.
        /// </summary>
        internal EnumDataItem(ICompositionHost host, Document document, string name, bool isReadOnly)
        {
            _host = host;
            _document = document;
            Name = name;
            _isReadOnly = isReadOnly;
            var _ = Init().Result;
        }

        /// <summary>
        /// Builds from a caller-supplied type and value without touching the document. The names
        /// come from niType, but Type is chosen from the runtime NI type of currentValue.
        /// </summary>
        internal EnumDataItem(ICompositionHost host, Document document, string name, NIType niType, bool isReadOnly, object currentValue)
        {
            _host = host;
            _document = document;
            Name = name;
            _isReadOnly = isReadOnly;
            _currentValue = currentValue;
            _names = niType.GetEnumerationNames().ToArray();
            switch (_currentValue.GetNIType().GetKind())
            {
                case NITypeKind.UInt8:
                    Type = LVNXGNumberType.UInt8;
                    break;

                case NITypeKind.UInt16:
                    Type = LVNXGNumberType.UInt16;
                    break;

                case NITypeKind.UInt32:
                    Type = LVNXGNumberType.UInt32;
                    break;

                default:
                    Type = LVNXGNumberType.Unknown;
                    break;
            }
        }

        /// <summary>
        /// Same as the first constructor, except that a true getCurrentValue makes Init read the
        /// value through VIHelper.GetDataItemValue instead of CurrentValue.
        /// </summary>
        internal EnumDataItem(ICompositionHost host, Document document, string name, bool isReadOnly,
            bool getCurrentValue)
        {
            _host = host;
            _document = document;
            Name = name;
            _isReadOnly = isReadOnly;
            _getCurrentValue = getCurrentValue;
            var _ = Init().Result;
        }

        /// <summary>
        /// Fills _names, _currentValue and Type from the first data item in the VI that matches
        /// Name. Its Boolean result exists only so constructors can block on .Result.
        /// </summary>
        private async Task<bool> Init()
        {
            // Saves the caller's thread priority before moving to the UI thread, so that
            // ContinueOnBackground can restore it at the end.
            var priority = ActivityHelpers.CurrentThreadPriority.Priority;
            await _host.ContinueOnUI();
            var dataItem =
                ((VIDocument) _document).VirtualInstrument
                .MatchingDataItems(Name)
                .FirstOrDefault();
            var type = dataItem.DataType;
            var niTypeKind = dataItem.DataType.GetKind();
            var target = dataItem.SingleBinding.Bindable.Control;
            // For an array of enums the control is an ArrayViewerModel. Its default element value
            // becomes the current value, and the names and width come from the element type.
            if (niTypeKind == NITypeKind.Array)
            {
                _currentValue = ((ArrayViewerModel) target).DefaultElementValue;
                _names = dataItem.DataType.GetElementType().GetEnumerationNames().ToArray();
                niTypeKind = _currentValue.GetNIType().GetKind();
            }
            else
            {
                niTypeKind = dataItem.DataType.GetDataType().GetKind();
                _names = type.GetEnumerationNames().ToArray();
                _currentValue = _getCurrentValue
                    ? VIHelper.GetDataItemValue(((VIDocument) _document).VirtualInstrument, Name,
                        _getCurrentValue)
                    : dataItem.CurrentValue;
            }


            // Only 8-, 16- and 32-bit unsigned kinds map to a width. For example, a UInt16-backed
            // enum gives LVNXGNumberType.UInt16, and any other kind gives Unknown.
            switch (niTypeKind)
            {
                case NITypeKind.UInt8:
                {
                    Type = LVNXGNumberType.UInt8;
                    break;
                }
                case NITypeKind.UInt16:
                {
                    Type = LVNXGNumberType.UInt16;
                    break;
                }
                case NITypeKind.UInt32:
                {
                    Type = LVNXGNumberType.UInt32;
                    break;
                }
                default:
                    Type = LVNXGNumberType.Unknown;
                    break;
            }

            await _host.ContinueOnBackground(priority);

            return true;
        }


        public string Name { get; }
        public string DataItemTypeName => string.Empty;

        public LVNXGNumberType Type { get; private set; }

        /// <summary>
        /// A stored UInt8 value of 3 returns 3u. A value that a uint cannot hold raises
        /// OverflowException.
        /// </summary>
        public uint GetEnumValue()
        {
            return Convert.ToUInt32(_currentValue);
        }

        /// <summary>
        /// Stores a uint whatever Type says, and nothing is written back to the document.
        /// </summary>
        public void SetEnumValue(uint value)
        {
            if (_isReadOnly)
            {
                throw new InvalidOperationException("Cannot set Value for readonly DataItem");
            }

            _currentValue = value;
        }

        /// <summary>
        /// Hands out the stored array itself, so later calls see any changes a caller makes to it.
        /// </summary>
        public void GetEnumValues(out string[] names)
        {
            names = _names;
        }

        private readonly ICompositionHost _host;
        private readonly bool _isReadOnly;
        private readonly Document _document;
        private object _currentValue;
        private string[] _names;
        private readonly bool _getCurrentValue;
    }
}
