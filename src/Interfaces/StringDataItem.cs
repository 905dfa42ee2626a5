/*
 * Wraps one string data item as a COM object that keeps the text in a .NET string. It offers the
 * text as a string, as UTF-8 bytes or as ASCII bytes. Every setter first rejects read-only items
 * and then replaces the stored text, so all three views read the same value.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using NationalInstruments.Composition;
using NationalInstruments.Core;

namespace NationalInstruments.LVNXG.COMServer.Interfaces
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    internal class StringDataItem : Disposable, ILVNXGDataItem, ILVNXGStringDataItem
    {
        internal const string InterfaceId = "CAEC1DBB-A6BF-4BD6-B2F3-4E43210AEF0F";

        internal StringDataItem(ICompositionHost host, string name, bool isReadOnly, string currrentValue)
        {
            _host = host;
            Name = name;
            DataItemType = LVNXGDataItemType.String;
            _isReadOnly = isReadOnly;
            _currentValue = currrentValue;
        }

        public string Name { get; }
        public LVNXGDataItemType DataItemType { get; }
        public string DataItemTypeName => string.Empty;

        string ILVNXGStringDataItem.GetStringValue()
        {
            return _currentValue;
        }

        void ILVNXGStringDataItem.SetStringValue(string value)
        {
            if (_isReadOnly)
            {
                throw new System.InvalidOperationException("Cannot set Value for readonly DataItem");
            }

            _currentValue = value;
        }

        private static byte[] GetBytes(string str)
        {
            return Encoding.GetEncoding("UTF-8").GetBytes(str);
        }

        /// <summary>
        /// Copies the bytes to an array before decoding; for example, bytes C3 A9 decode to é.
        /// </summary>
        private static string GetString(IReadOnlyCollection<byte> bytes)
        {
            return Encoding.GetEncoding("UTF-8").GetString(new List<byte>(bytes).ToArray());
        }

        public byte[] GetString()
        {
            return GetBytes(_currentValue);
        }

        public void SetString(byte[] value)
        {
            if (_isReadOnly)
            {
                throw new InvalidOperationException("Cannot set Value for readonly DataItem");
            }

            _currentValue = GetString(value);
        }

        /// <summary>
        /// Encoding.ASCII replaces each character above 0x7F with '?', so é comes back as the
        /// single byte 0x3F.
        /// </summary>
        public byte[] GetStringAsASCII()
        {
            return Encoding.ASCII.GetBytes(_currentValue);
        }

        /// <summary>
        /// Bytes above 0x7F likewise decode to '?', so a round trip through ASCII can lose
        /// characters.
        /// </summary>
        public void SetStringFromASCII(byte[] value)
        {
            if (_isReadOnly)
            {
                throw new InvalidOperationException("Cannot set Value for readonly DataItem");
            }

            _currentValue = Encoding.ASCII.GetString(value);
        }

        private ICompositionHost _host;
        private readonly bool _isReadOnly;
        private string _currentValue;
    }
}
