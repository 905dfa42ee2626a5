/*
 * Holds one named Boolean value for COM clients. The value given at construction is returned by
 * GetBooleanValue and replaced by SetBooleanValue, which refuses every write when the item was
 * built read-only. The item reports its kind as Boolean and an empty type name, so the collection
 * value gatherer casts it to the Boolean interface.
 */
using System;
using System.Runtime.InteropServices;
using NationalInstruments.Composition;
using NationalInstruments.Core;

namespace NationalInstruments.LVNXG.COMServer.Interfaces
{
    /// <summary>
    ///     Boolean data item exposed over COM. It holds a value that can be read,
    ///     and that can be set unless the item is read-only.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    internal class BooleanDataItem : Disposable, ILVNXGDataItem, ILVNXGBooleanDataItem
    {
        internal const string InterfaceId = "A30B5B27-14E8-4018-B046-73736904AED5";

        #region Private Data Members

        private ICompositionHost _host;

        private readonly bool _isReadOnly;
        private bool _currentValue;

        #endregion

        #region Constructor
        internal BooleanDataItem(ICompositionHost host, string name, bool isReadOnly, bool currentValue)
        {
            _host = host;
            Name = name;
            DataItemType = LVNXGDataItemType.Boolean;
            _isReadOnly = isReadOnly;
            _currentValue = currentValue;
        }
        #endregion

        #region Public Methods

        public string Name { get; }

        public LVNXGDataItemType DataItemType { get; }

        public string DataItemTypeName => string.Empty;

        bool ILVNXGBooleanDataItem.GetBooleanValue()
        {
            return _currentValue;
        }

        /// <summary>
        /// A read-only item throws InvalidOperationException and keeps its stored value. Otherwise
        /// the new value only overwrites the field.
        /// </summary>
        void ILVNXGBooleanDataItem.SetBooleanValue(bool value)
        {
            if (_isReadOnly)
                throw new InvalidOperationException("Cannot set Value for readonly DataItem");

            _currentValue = value;
        }

        #endregion
    }
}
