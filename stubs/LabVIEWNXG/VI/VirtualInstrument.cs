// Stand-in for LabVIEW NXG (not the real product): a VI read from and written to its .gvi file, its errors and its run, and its documents.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NationalInstruments.CommonModel;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.DataValues;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.MocCommon.SourceModel;
using NationalInstruments.NativeTarget;
using NationalInstruments.NativeTarget.Runtime;
using NationalInstruments.PanelCommon.SourceModel;
using NationalInstruments.Shell;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Envoys;

namespace NationalInstruments.VI.SourceModel
{
    // File format: <VirtualInstrument Reentrancy= RunInWindow= Description=> with <DataItem Name= Type= Direction="Input|Output"
    // Usage= Default= Description= Wire= [ElementDefault=] [Position="x,y"] [Connected="false"]/> and <Call Target="a::b.gvi">
    // <Wire Terminal= Source=/></Call>. An indicator's Wire names a control or "callIndex:terminal"; a call input's Source names a control.
    public class VirtualInstrument : FunctionDefinition
    {
        private string _path;
        private NativeTopLevelPanelExecutable _executable;
        private FunctionExecutionService _executionService;

        internal readonly List<MocCommonMethodCall> Calls = new List<MocCommonMethodCall>();

        private VirtualInstrument()
        {
            BlockDiagram = new Diagram(this, false);
            FrontPanel = new Diagram(this, true);
        }

        public static BindingKeyword ModelDefinitionTypeKeyword => (BindingKeyword)"NationalInstruments.LabVIEW.VI.Modeling.VirtualInstrument";
        public Diagram BlockDiagram { get; }
        public Diagram FrontPanel { get; }
        public bool RunInWindow { get; set; }
        public string Description { get; set; } = string.Empty;
        public override IEnumerable<object> Services => new object[] { ExecutionService };
        internal FunctionExecutionService ExecutionService => _executionService ?? (_executionService = new FunctionExecutionService(this));
        internal NativeTopLevelPanelExecutable Executable => _executable ?? (_executable = new NativeTopLevelPanelExecutable(this));

        public static void CreateNewFile(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            new XElement("VirtualInstrument", new XAttribute("Reentrancy", "NonReentrant"), new XAttribute("RunInWindow", "false"), new XAttribute("Description", "")).Save(path);
        }

        public static VirtualInstrument Load(Envoy envoy)
        {
            var vi = new VirtualInstrument { Envoy = envoy, ReferencingEnvoy = envoy, _path = envoy.GetFilePath() };
            vi.Read(XDocument.Load(vi._path).Root);
            return vi;
        }

        private void Read(XElement root)
        {
            Reentrancy = (FunctionReentrancy)Enum.Parse(typeof(FunctionReentrancy), (string)root.Attribute("Reentrancy") ?? "NonReentrant");
            RunInWindow = string.Equals((string)root.Attribute("RunInWindow"), "true", StringComparison.OrdinalIgnoreCase);
            Description = (string)root.Attribute("Description") ?? string.Empty;
            var connected = new List<DataItem>();
            foreach (var element in root.Elements("DataItem"))
            {
                var type = NIType.Parse((string)element.Attribute("Type"));
                var text = (string)element.Attribute("Default");
                var item = AddDataItem((string)element.Attribute("Name"), type, (string)element.Attribute("Direction") == "Output", text == null ? null : DataServices.ParseValue(type, text));
                if (text != null)
                {
                    GetCurrentDataSet().SetPropertyValue(item.CompiledName, DataServices.ParseValue(type, text));
                }
                item.CallUsage = (ParameterCallUsage)Enum.Parse(typeof(ParameterCallUsage), (string)element.Attribute("Usage") ?? "Required");
                item.Description = (string)element.Attribute("Description") ?? string.Empty;
                item.Wire = (string)element.Attribute("Wire");
                var elementDefault = (string)element.Attribute("ElementDefault");
                if (elementDefault != null && item.Control is ArrayViewerModel viewer)
                {
                    viewer.DefaultElementValue = DataServices.ParseValue(type.GetElementType(), elementDefault);
                }
                var position = ((string)element.Attribute("Position"))?.Split(',');
                if (position != null)
                {
                    item.Control.Place(double.Parse(position[0], CultureInfo.InvariantCulture), double.Parse(position[1], CultureInfo.InvariantCulture));
                }
                if ((string)element.Attribute("Connected") != "false")
                {
                    connected.Add(item);
                }
            }
            foreach (var item in connected.Where(d => !d.IsIndicator).Concat(connected.Where(d => d.IsIndicator)))
            {
                ConnectorPane.AddTerminal(item.IsIndicator ? TerminalSide.Right : TerminalSide.Left).Parameter = item;
            }
            ConnectorPane.GrowIfNecessary();
            foreach (var element in root.Elements("Call"))
            {
                var call = MocCommonMethodCall.Create(ElementCreateInfo.ForNew);
                call.Target = new QualifiedName(((string)element.Attribute("Target")).Split(new[] { "::" }, StringSplitOptions.None));
                foreach (var wire in element.Elements("Wire"))
                {
                    call.Wires[(string)wire.Attribute("Terminal")] = (string)wire.Attribute("Source");
                }
                BlockDiagram.AddNode(call);
            }
            LayoutFrontPanel(false);
        }

        public void Save()
        {
            var connected = ConnectorPane.ConnectedTerminals.Select(t => t.Parameter.Element).ToList();
            new XElement("VirtualInstrument",
                new XAttribute("Reentrancy", Reentrancy), new XAttribute("RunInWindow", RunInWindow ? "true" : "false"), new XAttribute("Description", Description),
                DataItems.Select(d => new XElement("DataItem",
                    new XAttribute("Name", d.Name), new XAttribute("Type", d.DataType.ToString()),
                    new XAttribute("Direction", d.IsIndicator ? "Output" : "Input"), new XAttribute("Usage", d.CallUsage),
                    new XAttribute("Default", DataServices.FormatValue(d.DataType, d.DefaultValue)), new XAttribute("Description", d.Description),
                    d.Wire == null ? null : new XAttribute("Wire", d.Wire),
                    d.Control is ArrayViewerModel viewer ? new XAttribute("ElementDefault", DataServices.FormatValue(d.DataType.GetElementType(), viewer.DefaultElementValue)) : null,
                    d.Control.IsPlaced ? new XAttribute("Position", FormattableString.Invariant($"{d.Control.Left},{d.Control.Top}")) : null,
                    connected.Contains(d) ? null : new XAttribute("Connected", "false"))),
                Calls.Select(c => new XElement("Call", new XAttribute("Target", string.Join("::", c.Target.Identifiers)),
                    c.Wires.Select(w => new XElement("Wire", new XAttribute("Terminal", w.Key), new XAttribute("Source", w.Value))))))
                .Save(_path);
        }

        public IEnumerable<KeyValuePair<PropertySymbol, object>> GetAllProperties() => new Dictionary<PropertySymbol, object>
        {
            { new PropertySymbol("Reentrancy"), Reentrancy },
            { new PropertySymbol("RunInWindow"), RunInWindow },
            { new PropertySymbol("UserDescription"), Description },
        };

        // Places the controls that have no place yet (or all of them): controls in a column on the left, indicators on the right.
        internal void LayoutFrontPanel(bool all)
        {
            foreach (var group in DataItems.GroupBy(d => d.IsIndicator))
            {
                var row = 0;
                foreach (var item in group)
                {
                    if (all || !item.Control.IsPlaced)
                    {
                        item.Control.Place(group.Key ? 200 : 0, 40 * row);
                    }
                    row++;
                }
            }
        }

        internal void RenameWires(string oldName, string newName)
        {
            foreach (var item in DataItems.Where(d => d.Wire == oldName))
            {
                item.Wire = newName;
            }
            foreach (var call in Calls)
            {
                foreach (var key in call.Wires.Where(w => w.Value == oldName).Select(w => w.Key).ToList())
                {
                    call.Wires[key] = newName;
                }
            }
        }

        // The VI that a call names: a file envoy of the same project whose qualified name ends with the call's target.
        internal VirtualInstrument ResolveCall(MocCommonMethodCall call)
        {
            var envoy = Envoy?.Project?.GetDescendantsBreadthFirst().OfType<Envoy>()
                .FirstOrDefault(e => e.IsReferencedFileEnvoy() && call.Target.MatchesAllOrEndingSegmentOf(e.MakeAbsoluteQualifiedName()));
            try
            {
                return envoy == null || !System.IO.File.Exists(envoy.GetFilePath()) ? null : envoy.ReferenceDefinition as VirtualInstrument;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public IEnumerable<string> GetErrors() => GetErrors(new HashSet<VirtualInstrument>());

        private IEnumerable<string> GetErrors(HashSet<VirtualInstrument> visiting)
        {
            var errors = new List<string>();
            if (!visiting.Add(this))
            {
                return errors;
            }
            var callees = Calls.Select(ResolveCall).ToList();
            for (int i = 0; i < Calls.Count; i++)
            {
                var target = string.Join("::", Calls[i].Target.Identifiers);
                if (callees[i] == null)
                {
                    errors.Add($"{Name}: the called VI {target} is not there.");
                    continue;
                }
                if (callees[i].GetErrors(visiting).Any())
                {
                    errors.Add($"{Name}: the called VI {target} is broken.");
                }
                foreach (var wire in Calls[i].Wires)
                {
                    if (!callees[i].GetParameterDataItems().Any(p => p.Name == wire.Key && !p.IsIndicator))
                    {
                        errors.Add($"{Name}: the called VI {target} has no input {wire.Key}.");
                    }
                    errors.AddRange(WireErrors(wire.Value, callees));
                }
            }
            foreach (var item in DataItems.Where(d => d.IsIndicator && d.Wire != null))
            {
                errors.AddRange(WireErrors(item.Wire, callees));
            }
            visiting.Remove(this);
            return errors;
        }

        private IEnumerable<string> WireErrors(string source, List<VirtualInstrument> callees)
        {
            if (TryParseCallSource(source, out var index, out var terminal))
            {
                if (index >= callees.Count || (callees[index] != null && !callees[index].GetParameterDataItems().Any(p => p.Name == terminal && p.IsIndicator)))
                {
                    yield return $"{Name}: a wire starts at {source}, which is not a call node output.";
                }
            }
            else if (!DataItems.Any(d => d.Name == source && !d.IsIndicator))
            {
                yield return $"{Name}: a wire starts at {source}, which is not a control.";
            }
        }

        private static bool TryParseCallSource(string source, out int index, out string terminal)
        {
            var colon = source.IndexOf(':');
            terminal = colon < 0 ? null : source.Substring(colon + 1);
            index = -1;
            return colon > 0 && int.TryParse(source.Substring(0, colon), NumberStyles.None, CultureInfo.InvariantCulture, out index);
        }

        private string Name => Envoy == null ? Path.GetFileName(_path) : string.Join("::", Envoy.MakeAbsoluteQualifiedName().Identifiers);

        // Computes every indicator from the wires: a control's value (from inputs), or a call node output (the called VI run with its own wires);
        // each value is converted to the indicator's type. An unwired indicator gives its default.
        internal Dictionary<DataItem, object> Evaluate(Func<DataItem, object> inputs, HashSet<VirtualInstrument> running)
        {
            if (!running.Add(this))
            {
                throw new InvalidOperationException($"{Name} calls itself.");
            }
            var callOutputs = new Dictionary<int, Dictionary<DataItem, object>>();
            object Source(string source)
            {
                if (!TryParseCallSource(source, out var index, out var terminal))
                {
                    return inputs(DataItems.First(d => d.Name == source && !d.IsIndicator));
                }
                if (!callOutputs.TryGetValue(index, out var outputs))
                {
                    var call = Calls[index];
                    var callee = ResolveCall(call) ?? throw new InvalidOperationException($"{Name}: the called VI is not there.");
                    outputs = callOutputs[index] = callee.Evaluate(p => call.Wires.TryGetValue(p.Name, out var s) ? ConvertTo(p, Source(s)) : p.DefaultValue, running);
                }
                return outputs.First(o => o.Key.Name == terminal).Value;
            }
            var results = DataItems.Where(d => d.IsIndicator).ToDictionary(d => d, d => d.Wire == null ? d.DefaultValue : ConvertTo(d, Source(d.Wire)));
            running.Remove(this);
            return results;
        }

        private static object ConvertTo(DataItem item, object value)
        {
            return DataServices.TryConvertData(value, item.DataType, out var converted)
                ? converted
                : throw new InvalidOperationException($"The value wired to {item.Name} does not convert to {item.DataType}.");
        }
    }
}

namespace NationalInstruments.VI.Design
{
    using NationalInstruments.VI.SourceModel;

    public class DataflowDocument : Document
    {
        public DataflowDocument(Envoy envoy) : base(envoy) { }

        internal VirtualInstrument Function => (VirtualInstrument)Envoy.ReferenceDefinition;
        public object ActiveClonePath => null;

        public ITopLevelExecutable GetExecutableFunction(object clonePath) => Function.Executable;

        public IFunctionExecutionService QueryFunctionExecutionService() => Function.ExecutionService;
    }

    public class VIDocument : DataflowDocument
    {
        public VIDocument(Envoy envoy) : base(envoy) { }

        public VirtualInstrument VirtualInstrument => Function;
        public bool RunInWindow => Function.RunInWindow;

        public override void Save()
        {
            Function.Save();
            base.Save();
        }
    }
}
