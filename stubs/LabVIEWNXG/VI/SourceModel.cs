// Stand-in for LabVIEW NXG (not the real product): a function's data items, data sets, connector pane, panel and diagram models.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.CommonModel;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.DataValues;
using NationalInstruments.PanelCommon.SourceModel;
using NationalInstruments.SourceModel;
using NationalInstruments.VI.SourceModel;

namespace NationalInstruments.CommonModel
{
    public enum Direction { Input, Output }

    public enum ParameterCallDirection { Input, Output }

    public enum ParameterCallUsage { Required, Recommended, Optional, InputControl }
}

namespace NationalInstruments.MocCommon.SourceModel
{
    public enum Directionality { Control, Indicator }

    public enum FunctionReentrancy { NonReentrant, Reentrant, SharedClone = Reentrant, PreallocatedClone }

    public enum TerminalSide { Left, Right }

    public enum TerminalSize { OneLine }

    public interface IDataItemOwner
    {
        IEnumerable<DataItem> MatchingDataItems(string name);
    }

    public interface IParameter
    {
        string Name { get; }
        ParameterCallDirection CallDirection { get; }
        Element Element { get; }
    }

    public interface ICreateControls { }

    public interface IWiringStart { }

    public interface IWiringEnd { }

    public class PropertySymbol
    {
        public PropertySymbol(string name) { Name = name; }
        public string Name { get; }
    }

    // The values of a function's data items, keyed by compiled name; a value is kept converted to its data item's type.
    public class FunctionDataSet
    {
        private readonly FunctionDefinition _owner;
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public event Action<string> PropertyValueChanged;

        internal FunctionDataSet(FunctionDefinition owner) { _owner = owner; }

        public object GetPropertyValue(string compiledName)
        {
            return _values.TryGetValue(compiledName, out var value) ? value : throw new ArgumentException("No data item with the compiled name " + compiledName);
        }

        public void SetPropertyValue(string compiledName, object value)
        {
            var item = _owner.DataItems.FirstOrDefault(d => d.CompiledName == compiledName) ?? throw new ArgumentException("No data item with the compiled name " + compiledName);
            if (value != null && !DataServices.TryConvertData(value, item.DataType, out value))
            {
                throw new ArgumentException($"The value does not fit {item.Name}, of type {item.DataType}.");
            }
            _values[compiledName] = value;
            PropertyValueChanged?.Invoke(compiledName);
        }
    }

    public class FunctionDefinition : Definition, IDataItemOwner
    {
        private readonly FunctionDataSet _defaultDataSet;
        private readonly FunctionDataSet _currentDataSet;
        private int _nextId;

        public FunctionDefinition()
        {
            _defaultDataSet = new FunctionDataSet(this);
            _currentDataSet = new FunctionDataSet(this);
        }

        internal readonly List<DataItem> DataItems = new List<DataItem>();
        public ConnectorPane ConnectorPane { get; } = new ConnectorPane();
        public FunctionReentrancy Reentrancy { get; set; }

        public FunctionDataSet GetDefaultDataSet() => _defaultDataSet;

        public FunctionDataSet GetCurrentDataSet() => _currentDataSet;

        public IEnumerable<DataItem> MatchingDataItems(string name) => DataItems.Where(d => d.Name == name).ToList();

        public IEnumerable<DataItem> GetParameterDataItems() => ConnectorPane.ConnectedTerminals.Select(t => t.Parameter.Element).OfType<DataItem>().ToList();

        internal DataItem AddDataItem(string name, NIType type, bool isIndicator, object defaultValue)
        {
            var item = new DataItem(this, UniqueName(name), type, isIndicator, "dataItem" + _nextId++);
            DataItems.Add(item);
            defaultValue = defaultValue ?? type.DefaultValue();
            _defaultDataSet.SetPropertyValue(item.CompiledName, defaultValue);
            _currentDataSet.SetPropertyValue(item.CompiledName, defaultValue);
            return item;
        }

        internal string UniqueName(string name, DataItem except = null)
        {
            var unique = name;
            for (int i = 2; DataItems.Any(d => d.Name == unique && d != except); i++)
            {
                unique = name + " " + i;
            }
            return unique;
        }
    }

    public class DataItem : Element, IParameter
    {
        internal DataItem(FunctionDefinition owner, string name, NIType type, bool isIndicator, string compiledName)
        {
            Owner = owner;
            Name = name;
            DataType = type;
            IsIndicator = isIndicator;
            CompiledName = compiledName;
            CallDirection = PreferredDirection;
            var control = type.IsArray() ? new ArrayViewerModel(this) : new UIModel(this);
            SingleBinding = new DataItemBinding(new DataItemBindable(control));
        }

        internal FunctionDefinition Owner { get; }
        internal bool IsIndicator { get; }
        internal string Wire { get; set; }
        internal string Description { get; set; } = string.Empty;
        public string Name { get; internal set; }
        public NIType DataType { get; }
        public string CompiledName { get; }
        public ParameterCallDirection CallDirection { get; set; }
        public ParameterCallDirection PreferredDirection => IsIndicator ? ParameterCallDirection.Output : ParameterCallDirection.Input;
        public ParameterCallUsage CallUsage { get; set; }
        public bool AdaptToDiagramType { get; set; }
        public DataItemBinding SingleBinding { get; }
        public object DefaultValue => Owner.GetDefaultDataSet().GetPropertyValue(CompiledName);
        public object CurrentValue => Owner.GetCurrentDataSet().GetPropertyValue(CompiledName);
        Element IParameter.Element => this;
        public override ITransactionManager TransactionManager => Owner.TransactionManager;
        internal UIModel Control => SingleBinding.Bindable.Control;

        public IEnumerable<KeyValuePair<PropertySymbol, object>> AllPropertyValues => new Dictionary<PropertySymbol, object>
        {
            { new PropertySymbol("Name"), Name },
            { new PropertySymbol("UserDescription"), Description },
            { new PropertySymbol("DataType"), DataType },
            { new PropertySymbol("CallDirection"), CallDirection },
            { new PropertySymbol("CallUsage"), CallUsage },
            { new PropertySymbol("DefaultValue"), DefaultValue },
        };
    }

    public class DataItemBinding
    {
        internal DataItemBinding(DataItemBindable bindable) { Bindable = bindable; }
        public DataItemBindable Bindable { get; }
    }

    public class DataItemBindable
    {
        internal DataItemBindable(UIModel control) { Control = control; }
        public UIModel Control { get; }
    }

    // Editing a data item's value as the editor does: the current data set takes it.
    public class DataItemEditor
    {
        private readonly DataItem _dataItem;

        public DataItemEditor(DataItem dataItem) { _dataItem = dataItem; }

        public object CurrentValue
        {
            get => _dataItem.CurrentValue;
            set => _dataItem.Owner.GetCurrentDataSet().SetPropertyValue(_dataItem.CompiledName, value);
        }
    }

    public struct SMPoint
    {
        public SMPoint(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public static bool operator ==(SMPoint a, SMPoint b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(SMPoint a, SMPoint b) => !(a == b);
        public override bool Equals(object obj) => obj is SMPoint p && p == this;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 31);
        public override string ToString() => FormattableString.Invariant($"{X},{Y}");
    }

    public static class TerminalHotspots
    {
        internal const double RowHeight = 10;

        public static SMPoint CreateInputTerminalHotspot(TerminalSize size, uint position) => new SMPoint(0, RowHeight * position + RowHeight / 2);

        public static SMPoint CreateOutputTerminalHotspot(TerminalSize size, double width, uint position) => new SMPoint(width, RowHeight * position + RowHeight / 2);
    }

    public class ConnectorPaneTerminal
    {
        internal ConnectorPaneTerminal(TerminalSide side, SMPoint hotspot) { Side = side; Hotspot = hotspot; }
        public TerminalSide Side { get; }
        public SMPoint Hotspot { get; }
        public IParameter Parameter { get; set; }
    }

    public class ConnectorPane
    {
        private readonly List<ConnectorPaneTerminal> _terminals = new List<ConnectorPaneTerminal>();

        public double Width { get; } = 40;
        public double Height { get; private set; } = 40;
        public IEnumerable<ConnectorPaneTerminal> Terminals => _terminals;
        public IEnumerable<ConnectorPaneTerminal> ConnectedTerminals => _terminals.Where(t => t.Parameter != null).ToList();

        public ConnectorPaneTerminal AddTerminal(TerminalSide side)
        {
            var position = (uint)_terminals.Count(t => t.Side == side);
            var hotspot = side == TerminalSide.Left
                ? TerminalHotspots.CreateInputTerminalHotspot(TerminalSize.OneLine, position)
                : TerminalHotspots.CreateOutputTerminalHotspot(TerminalSize.OneLine, Width, position);
            var terminal = new ConnectorPaneTerminal(side, hotspot);
            _terminals.Add(terminal);
            return terminal;
        }

        public void GrowIfNecessary()
        {
            var rows = Math.Max(_terminals.Count(t => t.Side == TerminalSide.Left), _terminals.Count(t => t.Side == TerminalSide.Right));
            Height = Math.Max(Height, rows * TerminalHotspots.RowHeight);
        }

        // A stable FNV-1a hash of the connected terminals: place, name, type, direction and usage of each parameter.
        internal int ComputeChecksum()
        {
            uint hash = 2166136261;
            foreach (var terminal in ConnectedTerminals.OrderBy(t => t.Side).ThenBy(t => t.Hotspot.Y))
            {
                var item = terminal.Parameter.Element as DataItem;
                var text = $"{terminal.Side}@{terminal.Hotspot}:{terminal.Parameter.Name}:{item?.DataType}:{terminal.Parameter.CallDirection}:{item?.CallUsage};";
                foreach (var b in System.Text.Encoding.UTF8.GetBytes(text))
                {
                    hash = (hash ^ b) * 16777619;
                }
            }
            return unchecked((int)hash);
        }
    }

    public class Diagram : Element
    {
        private readonly VirtualInstrument _owner;
        private readonly bool _isPanel;

        internal Diagram(VirtualInstrument owner, bool isPanel) { _owner = owner; _isPanel = isPanel; }

        public override ITransactionManager TransactionManager => _owner.TransactionManager;

        public IEnumerable<Element> Children => _isPanel
            ? _owner.DataItems.Where(d => d.Control.IsPlaced).SelectMany(d => new Element[] { d.Control, d.Control.Label }).ToList()
            : _owner.Calls.Cast<Element>().ToList();

        public void AddNode(Element node)
        {
            var call = (MocCommonMethodCall)node;
            call.Owner = _owner;
            _owner.Calls.Add(call);
        }

        // Wires a source (a control's terminal or a call output) to a sink (an indicator's terminal or a call input).
        public void WireWithin(IWiringStart start, IWiringEnd end)
        {
            var ends = new object[] { start, end };
            var control = ends.OfType<DataItemTerminal>().FirstOrDefault(t => !t.DataItem.IsIndicator)?.DataItem;
            var indicator = ends.OfType<DataItemTerminal>().FirstOrDefault(t => t.DataItem.IsIndicator)?.DataItem;
            var callInput = ends.OfType<WireableTerminal>().FirstOrDefault(t => t.Direction == Direction.Input);
            var callOutput = ends.OfType<WireableTerminal>().FirstOrDefault(t => t.Direction == Direction.Output);
            var source = control?.Name ?? (callOutput == null ? null : _owner.Calls.IndexOf((MocCommonMethodCall)callOutput.Node) + ":" + callOutput.Name);
            if (source == null || (indicator == null && callInput == null))
            {
                throw new InvalidOperationException("A wire needs a source and a sink.");
            }
            if (indicator != null)
            {
                indicator.Wire = source;
            }
            else
            {
                callInput.Node.Wires[callInput.Name] = source;
            }
        }
    }

    public class ElementCreateInfo
    {
        public static ElementCreateInfo ForNew { get; } = new ElementCreateInfo();
    }

    public class MethodCall : Element
    {
        private List<WireableTerminal> _terminals;

        internal VirtualInstrument Owner { get; set; }
        internal Dictionary<string, string> Wires { get; } = new Dictionary<string, string>();

        public override ITransactionManager TransactionManager => Owner.TransactionManager;

        // One terminal per connector pane parameter of the called VI.
        public IEnumerable<WireableTerminal> WireableTerminals => _terminals ?? (_terminals = Owner.ResolveCall((MocCommonMethodCall)this)?.GetParameterDataItems()
            .Select(p => new WireableTerminal(this, p)).ToList() ?? throw new InvalidOperationException("The called VI is not there."));
    }

    public class MocCommonMethodCall : MethodCall
    {
        public static MocCommonMethodCall Create(ElementCreateInfo info) => new MocCommonMethodCall();

        public QualifiedName Target { get; set; }
    }

    public class WireableTerminal : Element, ICreateControls, IWiringStart, IWiringEnd
    {
        internal WireableTerminal(MethodCall node, DataItem parameter)
        {
            Node = node;
            Parameter = parameter;
        }

        internal MethodCall Node { get; }
        internal DataItem Parameter { get; }
        internal string Name => Parameter.Name;
        public string Description => Parameter.Name;
        public Direction Direction => Parameter.CallDirection == ParameterCallDirection.Input ? Direction.Input : Direction.Output;
        public object Connectable => this;
        public Diagram Diagram => Node.Owner.BlockDiagram;
        public override ITransactionManager TransactionManager => Node.Owner.TransactionManager;
    }

    public class MergeScriptBuildResult
    {
        internal MergeScriptBuildResult(WireableTerminal terminal, Directionality directionality) { Terminal = terminal; Directionality = directionality; }
        internal WireableTerminal Terminal { get; }
        internal Directionality Directionality { get; }
    }

    public static class WireableTerminalExtensions
    {
        public static Task<MergeScriptBuildResult> CreateControlMergeScriptAsync(this WireableTerminal terminal, ICreateControls createControls, Directionality directionality)
        {
            return Task.FromResult(new MergeScriptBuildResult(terminal, directionality));
        }
    }

    // The terminal of a control or indicator on the diagram.
    public class DataItemTerminal : Element, IWiringStart, IWiringEnd
    {
        internal DataItemTerminal(DataItem dataItem) { DataItem = dataItem; }
        internal DataItem DataItem { get; }
    }

    // Creates a control or an indicator of a call terminal's type (with the called VI's default) in the calling VI.
    public class DataAccessor
    {
        private DataAccessor(DataItem dataItem) { DataItem = dataItem; Terminal = new DataItemTerminal(dataItem); }

        public DataItem DataItem { get; }
        public Element Terminal { get; }

        public string DataItemName
        {
            get => DataItem.Name;
            set
            {
                var owner = (VirtualInstrument)DataItem.Owner;
                var name = owner.UniqueName(value, DataItem);
                owner.RenameWires(DataItem.Name, name);
                DataItem.Name = name;
            }
        }

        public static DataAccessor CreateFromTerminal(WireableTerminal terminal, bool isControl, ICreateControls createControls, MergeScriptBuildResult result)
        {
            var owner = terminal.Node.Owner;
            var item = owner.AddDataItem(terminal.Description, terminal.Parameter.DataType, !isControl, terminal.Parameter.DefaultValue);
            item.Description = terminal.Parameter.Description;
            return new DataAccessor(item);
        }
    }

    public class FileTypeAndInfo
    {
        internal FileTypeAndInfo(string extension, Action<string> createNewFile) { Metadata = extension; Value = createNewFile; }
        public string Metadata { get; }
        public Action<string> Value { get; }
    }

    public interface IFileTypeManager
    {
        FileTypeAndInfo GetFileTypeAndInfo(BindingKeyword modelDefinitionType);
    }

    [Export(typeof(IFileTypeManager))]
    public class FileTypeManager : IFileTypeManager
    {
        /// <summary>
        /// Only the VI model type has a file type in this stub and any other throws, unlike NXG,
        /// which registers file types for many kinds of documents.
        /// </summary>
        public FileTypeAndInfo GetFileTypeAndInfo(BindingKeyword modelDefinitionType)
        {
            return modelDefinitionType.Equals(VirtualInstrument.ModelDefinitionTypeKeyword)
                ? new FileTypeAndInfo(".gvi", VirtualInstrument.CreateNewFile)
                : throw new ArgumentException("No file type for " + modelDefinitionType.LocalName);
        }
    }
}

namespace NationalInstruments.PanelCommon.SourceModel
{
    using NationalInstruments.MocCommon.SourceModel;

    public interface IDefaultValueProvider
    {
        object CurrentValue { get; }
        object DefaultValue { get; }
    }

    // The front panel control of a data item; it is its own label's owner and provides its values.
    public class UIModel : Element, IDefaultValueProvider
    {
        internal UIModel(DataItem dataItem) { DataItem = dataItem; Label = new LabelModel(this); }

        internal DataItem DataItem { get; }
        internal LabelModel Label { get; }
        internal bool IsPlaced { get; private set; }
        internal double Left { get; private set; }
        internal double Top { get; private set; }
        public object CurrentValue => DataItem.CurrentValue;
        public object DefaultValue => DataItem.DefaultValue;

        public IDefaultValueProvider GetDefaultValueProvider() => this;

        public Directionality GetDirection() => DataItem.IsIndicator ? Directionality.Indicator : Directionality.Control;

        internal void Place(double left, double top)
        {
            IsPlaced = true;
            Left = left;
            Top = top;
        }
    }

    public class ArrayViewerModel : UIModel
    {
        internal ArrayViewerModel(DataItem dataItem) : base(dataItem)
        {
            DefaultElementValue = dataItem.DataType.GetElementType().DefaultValue();
        }

        public object DefaultElementValue { get; internal set; }
    }

    public class LabelModel : Element
    {
        internal LabelModel(UIModel owner) { LabelOwner = owner; }
        public UIModel LabelOwner { get; }
        public string Text => LabelOwner.DataItem.Name;
    }
}
