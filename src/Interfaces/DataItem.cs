/*
 * Minimal data item that carries only a name. It reports Unknown as its kind and an empty type
 * name, so GetControlValuesInternal, which has no case for Unknown, adds it with a null value.
 */
using System.Runtime.InteropServices;
using NationalInstruments.Core;

namespace NationalInstruments.LVNXG.COMServer.Interfaces
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    internal class DataItem : Disposable, ILVNXGDataItem
    {
        internal const string InterfaceId = "5F2524A0-30F9-44FF-98B3-6FC30534E059";
        internal const string LVNXGDataItemTypeInterfaceId = "4C26D53F-0C87-4B1D-8827-8A69FB4AB9C5";

        public string DataItemTypeName { get; } = string.Empty;

        internal DataItem(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public LVNXGDataItemType DataItemType => LVNXGDataItemType.Unknown;
    }
}
