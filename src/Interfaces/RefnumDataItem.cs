/*
 * Wraps one reference-typed data item as a COM object. Its value is kept in one of three fields,
 * picked by the runtime type of the constructor's value: a numeric refnum, a TagRefnum or a plain
 * string. DataItemTypeName, passed in by the caller, decides which field GetRefnumValueInternal
 * turns back into an object. The public get/set pairs read and write the numeric and tag fields
 * directly.
 */
using System.Runtime.InteropServices;
using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.DataValues;
using NationalInstruments.Shell;

namespace NationalInstruments.LVNXG.COMServer.Interfaces
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    internal class RefnumDataItem : Disposable, ILVNXGDataItem, ILVNXGReferenceDataItem
    {
        internal const string InterfaceId = "6AA967C6-5B14-4DA9-9F78-995E9EBD0B3F";

        internal RefnumDataItem(ICompositionHost host, Document document, string name, bool isReadOnly, object currentValue, string dataItemTypeName)
        {
            _host = host;
            _document = document;
            Name = name;
            DataItemType = LVNXGDataItemType.Reference;
            _isReadOnly = isReadOnly;
            // A Refnum keeps only its numeric Value. A value that is neither Refnum nor TagRefnum
            // is cast to string, so any other non-null type throws InvalidCastException.
            if (currentValue is Refnum value)
                _refnumVal = value.Value;
            else if (currentValue is TagRefnum)
                _tagRefnumVal = (TagRefnum) currentValue;
            else
                _tagVal = (string) currentValue;
            DataItemTypeName = dataItemTypeName;
        }

        public string Name { get; }
        public LVNXGDataItemType DataItemType { get; }
        public string DataItemTypeName { get; }

        public long GetRefnumValue()
        {
            return _refnumVal;
        }

        /// <summary>
        /// Builds a new object on each call. "Refnum" yields a Refnum carrying _refnumVal, with
        /// zero left at the Refnum(0) default. "TagRefnum" copies the tag name unless it is empty.
        /// Any other name returns the stored string.
        /// </summary>
        public object GetRefnumValueInternal()
        {
            switch (DataItemTypeName)
            {
                case "Refnum":
                    var refnum = new Refnum(0);
                    if (_refnumVal != 0)
                    {
                        refnum.Value = _refnumVal;
                    }

                    return refnum;
                case "TagRefnum":
                    var tagRefnum = new TagRefnum();
                    if (_tagRefnumVal.Value != string.Empty)
                    {
                        tagRefnum.Value = _tagRefnumVal.Value;
                    }

                    return tagRefnum;
                default:
                    return _tagVal;
            }
        }

        public void SetRefnumValue(long value)
        {
            if (_isReadOnly)
            {
                throw new System.InvalidOperationException("Cannot set Value for readonly DataItem");
            }

            _refnumVal = value;
        }

        /// <summary>
        /// Reads the tag field, which only the constructor (from a TagRefnum) or SetRefnumName
        /// fills.
        /// </summary>
        public string GetRefnumName()
        {
            return _tagRefnumVal.Value;
        }

        public void SetRefnumName(string value)
        {
            if (_isReadOnly)
            {
                throw new System.InvalidOperationException("Cannot set Value for readonly DataItem");
            }

            _tagRefnumVal.Value = value;
        }

        private ICompositionHost _host;
        private readonly bool _isReadOnly;
        private readonly string _tagVal = string.Empty;
        private long _refnumVal;
        private TagRefnum _tagRefnumVal;
        private Document _document;
    }
}
