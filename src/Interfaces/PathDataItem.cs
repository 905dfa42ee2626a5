using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.DataValues;
using NationalInstruments.PanelCommon.SourceModel;
using NationalInstruments.Shell;
using NationalInstruments.VI.Design;

namespace NationalInstruments.LVNXG.COMServer.Interfaces
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    internal class PathDataItem : ILVNXGDataItem, ILVNXGPathDataItem
    {
        internal const string InterfaceId = "3C8E5167-FA5F-40FD-A790-6AAAD38DAA09";
        public LVNXGDataItemType DataItemType => LVNXGDataItemType.Path;
        public string DataItemTypeName => string.Empty;

        internal NIPath GetValueInternal()
        {
            return WindowsPathParser.Instance.ParsePath(_currentValue);
        }

        public string Path
        {
            get => _currentValue;
            set
            {
                if (_isReadOnly)
                {
                    throw new InvalidOperationException("Cannot set Value for readonly DataItem");
                }

                _currentValue = value;
            }
        }

        internal PathDataItem(ICompositionHost host, Document document, string name, bool isReadOnly, bool getCurrentValue,
            NIPath currentValue = null)
        {
            _host = host;
            _document = document;
            Name = name;
            _isReadOnly = isReadOnly;
            var _ = Init(getCurrentValue, currentValue).Result;
        }

        private async Task<bool> Init(bool getCurrentValue, NIPath currentValue)
        {
            var priority = ActivityHelpers.CurrentThreadPriority.Priority;
            await _host.ContinueOnUI();
            try
            {
                if (currentValue == null)
                {
                    var virtualInstrument = ((VIDocument) _document).VirtualInstrument;
                    var dataItem = virtualInstrument.MatchingDataItems(Name).FirstOrDefault();
                    if (dataItem.DataType.GetKind() == NITypeKind.Array)
                    {
                        var target = dataItem.SingleBinding.Bindable.Control;
                        currentValue = ((ArrayViewerModel) target).DefaultElementValue as NIPath;
                    }
                    else
                    {
                        currentValue = VIHelper.GetDataItemValue(virtualInstrument, Name, getCurrentValue) as NIPath;
                    }
                }

                _currentValue = currentValue != null ? currentValue.ToWindowsPath() : string.Empty;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }

            await _host.ContinueOnBackground(priority);
            return true;
        }


        public string Name { get; }
        private readonly ICompositionHost _host;
        private readonly Document _document;
        private readonly bool _isReadOnly;
        private string _currentValue;
    }
}
