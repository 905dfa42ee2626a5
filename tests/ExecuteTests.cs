/*
 * Runs VIs through the client's ExecuteVI and checks both the values that come back and what the
 * run leaves behind in the host. Open writes a project with one VI whose body is DataItem
 * elements, rewrites the VI file's reentrancy and window attributes, and opens it through the
 * Application. SetEchoInputs and AssertEchoOutputs fill and check the Echo VI's controls and
 * indicators. Other helpers reach past the client into the composition hosts, document manager and
 * native runtime to check named mutexes, open reference counts, execution states and run windows.
 * Each test ends by closing the run's references in one of the ways it covers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Composition;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.LVNXG.COMServer.Interfaces;
using NationalInstruments.NativeTarget;
using NationalInstruments.NativeTarget.Runtime;
using NationalInstruments.Shell;
using NationalInstruments.VI.Design;
using Xunit;

namespace NationalInstruments.LVNXG.COMServer.Tests
{
    /// <summary>
    /// Shares the "COM server" collection with the data item tests, so xUnit runs these tests one
    /// at a time with those.
    /// </summary>
    [Collection("COM server")]
    public class ExecuteTests
    {
        // The stand-in diagram wires each indicator to a control; the run converts the value to the indicator's type.
        private const string Echo =
            "<DataItem Name=\"Count\" Type=\"Int32\" Direction=\"Input\" Usage=\"Required\" Default=\"1\" Description=\"\"/>" +
            "<DataItem Name=\"Text\" Type=\"String\" Direction=\"Input\" Usage=\"Optional\" Default=\"a\" Description=\"\"/>" +
            "<DataItem Name=\"Flag\" Type=\"Boolean\" Direction=\"Input\" Usage=\"Optional\" Default=\"false\" Description=\"\"/>" +
            "<DataItem Name=\"Values\" Type=\"Array&lt;Double&gt;\" Direction=\"Input\" Usage=\"Optional\" Default=\"[]\" Description=\"\"/>" +
            "<DataItem Name=\"Count as Double\" Type=\"Double\" Direction=\"Output\" Usage=\"Required\" Default=\"0\" Description=\"\" Wire=\"Count\"/>" +
            "<DataItem Name=\"Text out\" Type=\"String\" Direction=\"Output\" Usage=\"Required\" Default=\"\" Description=\"\" Wire=\"Text\"/>" +
            "<DataItem Name=\"Flag out\" Type=\"Boolean\" Direction=\"Output\" Usage=\"Required\" Default=\"false\" Description=\"\" Wire=\"Flag\"/>" +
            "<DataItem Name=\"Values as Int32\" Type=\"Array&lt;Int32&gt;\" Direction=\"Output\" Usage=\"Required\" Default=\"[]\" Description=\"\" Wire=\"Values\"/>";

        /// <summary>
        /// An array of x-y clusters wired straight to an output of the same type; used to check
        /// that an input of the wrong element type is refused.
        /// </summary>
        private const string Points =
            "<DataItem Name=\"Points\" Type=\"Array&lt;Cluster(x:Double,y:Double)&gt;\" Direction=\"Input\" Usage=\"Required\" Default=\"[{x:1,y:2}]\" Description=\"\"/>" +
            "<DataItem Name=\"Points out\" Type=\"Array&lt;Cluster(x:Double,y:Double)&gt;\" Direction=\"Output\" Usage=\"Required\" Default=\"[]\" Description=\"\" Wire=\"Points\"/>";

        /// <summary>
        /// Open swaps this exact attribute text in the written VI file for the attributes a test
        /// asks for. Passing NonReentrant itself leaves the file as written.
        /// </summary>
        private const string NonReentrant = "Reentrancy=\"NonReentrant\" RunInWindow=\"false\"";
        /// <summary>
        /// Passed as the front panel option of every ExecuteVI call here.
        /// </summary>
        private static readonly LVNXGShowFrontPanelOptions NoPanel = default(LVNXGShowFrontPanelOptions);
        private readonly ComServerFixture _fixture;

        public ExecuteTests(ComServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// The native execution library cast to its runtime type, whose counters of open component
        /// and VI references are compared before and after runs. The cast throws if the instance is
        /// of another type.
        /// </summary>
        private static NativeRuntimeExecutionLibrary Runtime => (NativeRuntimeExecutionLibrary)NativeExecutionLibrary.Instance;

        // A new project holding the VI `name` with the given body and attributes, opened by the client by its absolute qualified name.
        private ILVNXGVI Open(string name, string body, string attributes, out string projectPath)
        {
            // The VI file sits under a Library folder next to the project file. It is read, edited
            // and written back before the project is opened, so the opened VI already has the
            // requested attributes.
            projectPath = ComServerFixture.WriteProject(string.Empty, (name, body));
            string file = Path.Combine(Path.GetDirectoryName(projectPath), "Library", name);
            File.WriteAllText(file, File.ReadAllText(file).Replace(NonReentrant, attributes));
            return _fixture.Application.OpenProject(projectPath).GetVI("Test.lvproject::DevSystem::Library.gcomp::" + name);
        }

        /// <summary>
        /// Finds the live composition host whose document manager has this project as its active
        /// storage path; First throws if no host has it open.
        /// </summary>
        private ICompositionHost ProjectHost(string projectPath) => _fixture.Host.GetSharedExportedValue<ICompositionHostManager>().Hosts
            .First(h => !h.IsDisposed && h.GetSharedExportedValue<IDocumentManager>().ActiveProjectStoragePath == projectPath);

        /// <summary>
        /// Finds the open VI document with this visible name in that host and returns its top-level
        /// executable, whose execution states and windows the tests watch.
        /// </summary>
        private ITopLevelExecutable Executable(string projectPath, string name) => ProjectHost(projectPath).GetSharedExportedValue<IDocumentManager>()
            .OpenDocuments.OfType<VIDocument>().First(d => d.Envoy.Name.ToUserVisibleString() == name).GetExecutableFunction(null);

        /// <summary>
        /// Sets the four Echo controls in the VI's input collection and returns that collection, to
        /// be passed to ExecuteVI.
        /// </summary>
        private static ILVNXGDataItemCollection SetEchoInputs(ILVNXGVI vi, int count, string text, bool flag, double[] values)
        {
            var inputs = vi.GetInputDataItemCollection();
            ((ILVNXGNumberDataItem)inputs.GetNthSubPropertyByName("Count")).SetInt64(count);
            ((ILVNXGStringDataItem)inputs.GetNthSubPropertyByName("Text")).SetStringValue(text);
            ((ILVNXGBooleanDataItem)inputs.GetNthSubPropertyByName("Flag")).SetBooleanValue(flag);
            ((ILVNXGArrayDataItem)inputs.GetNthSubPropertyByName("Values")).SetDoubleArray(values);
            return inputs;
        }

        /// <summary>
        /// Checks the indicators in order. Count is read as a double, and Values come back rounded
        /// to whole numbers: 1.4 and 2.6 give 1 and 3.
        /// </summary>
        private static void AssertEchoOutputs(ILVNXGDataItemCollection outputs, int count, string text, bool flag, long[] rounded)
        {
            Assert.Equal(new[] { "Count as Double", "Text out", "Flag out", "Values as Int32" }, Enumerable.Range(0, outputs.NumItems).Select(outputs.GetNthSubPropertyName));
            Assert.Equal(count, ((ILVNXGNumberDataItem)outputs.GetNthSubPropertyByName("Count as Double")).GetDouble());
            Assert.Equal(text, ((ILVNXGStringDataItem)outputs.GetNthSubPropertyByName("Text out")).GetStringValue());
            Assert.Equal(flag, ((ILVNXGBooleanDataItem)outputs.GetNthSubPropertyByName("Flag out")).GetBooleanValue());
            Assert.Equal(rounded, ((ILVNXGArrayDataItem)outputs.GetNthSubPropertyByName("Values as Int32")).GetInt64Array());
        }

        /// <summary>
        /// Compares the runtime's absolute counters, so callers add their expected change to counts
        /// taken at the start of the test.
        /// </summary>
        private static void AssertOpenReferences(int components, int vis)
        {
            Assert.Equal(components, Runtime.OpenComponentReferenceCount);
            Assert.Equal(vis, Runtime.OpenVIReferenceCount);
        }

        [Fact]
        public void ExecuteVIRunsTheVIWithTheClientsInputsAndGivesItsIndicatorsReadOnly()
        {
            var vi = Open("Echo.gvi", Echo, NonReentrant, out _);
            var outputs = vi.ExecuteVI(SetEchoInputs(vi, 7, "from the client", true, new[] { 1.4, 2.6 }), NoPanel, false);
            AssertEchoOutputs(outputs, 7, "from the client", true, new long[] { 1, 3 });
            // The outputs of a run are read-only: setting one throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => ((ILVNXGStringDataItem)outputs.GetNthSubPropertyByName("Text out")).SetStringValue("no"));
            vi.CleanupRuntimeReferences();
        }

        [Fact]
        public void ANonReentrantRunWaitsWhileTheVIsNamedMutexIsHeldElsewhere()
        {
            var vi = Open("Locked.gvi", Echo, NonReentrant, out _);
            var inputs = SetEchoInputs(vi, 2, "after", false, new double[0]);
            // The test thread creates and owns a mutex named with the VI's qualified name, which a
            // non-reentrant run must acquire.
            using (var mutex = new Mutex(true, "Test.lvproject::DevSystem::Library.gcomp::Locked.gvi"))
            {
                // The run goes on another thread, because a mutex belongs to the thread that owns
                // it and the test thread would acquire it at once.
                var run = Task.Run(() => vi.ExecuteVI(inputs, NoPanel, false));
                // After 300 ms the run is still blocked on the mutex.
                Assert.False(run.Wait(300));
                // The release must come from the owning thread, which is why it happens here and
                // not inside the task.
                mutex.ReleaseMutex();
                // Once the mutex is released, the run takes it and finishes; the 10-second limit
                // only stops the test from hanging.
                Assert.True(run.Wait(10000));
                AssertEchoOutputs(run.Result, 2, "after", false, new long[0]);
            }
            vi.CleanupRuntimeReferences();
        }

        [Fact]
        public void ARefusedRunLetsTheNextRunFromAnotherThreadHaveTheVIsMutex()
        {
            var vi = Open("Refused.gvi", Echo, NonReentrant, out _);
            // A run with null inputs is refused with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => vi.ExecuteVI(null, NoPanel, false));
            // The next run comes from another thread. Had the refused run kept the mutex on the
            // test thread, this run would block and the 10-second wait would fail.
            var run = Task.Run(() => vi.ExecuteVI(SetEchoInputs(vi, 3, "next", true, new double[0]), NoPanel, false));
            Assert.True(run.Wait(10000));
            AssertEchoOutputs(run.Result, 3, "next", true, new long[0]);
            vi.CleanupRuntimeReferences();
        }

        /// <summary>
        /// Builds an optional input and a required output named "&lt;name&gt; out" wired to it, so
        /// each kind can be sent through a run and read back. Type and Default are XML-escaped.
        /// </summary>
        private static string Wired(string name, string type, string value) =>
            $"<DataItem Name=\"{name}\" Type=\"{System.Security.SecurityElement.Escape(type)}\" Direction=\"Input\" Usage=\"Optional\" Default=\"{System.Security.SecurityElement.Escape(value)}\" Description=\"\"/>" +
            $"<DataItem Name=\"{name} out\" Type=\"{System.Security.SecurityElement.Escape(type)}\" Direction=\"Output\" Usage=\"Required\" Description=\"\" Wire=\"{name}\"/>";

        private static T Item<T>(ILVNXGDataItemCollection items, string name) => (T)items.GetNthSubPropertyByName(name);

        [Fact]
        public void ComplexNumbersClustersAndArraysOfClustersShowTheirFieldsAndComeBackAsSet()
        {
            var vi = Open("Fields.gvi", Wired("Z", "ComplexDouble", "1.5-2i") + Wired("Rec", "Cluster(id:UInt32,label:String,on:Boolean)", "{id:7,label:\"seven\",on:true}")
                + Wired("Pts", "Array<Cluster(x:Double,y:Double)>", "[{x:1,y:2},{x:3,y:4}]"), NonReentrant, out _);
            // Connected terminals report a kind for inputs and outputs alike: the complex number
            // is a Number, the cluster output a Cluster and the array an Array.
            var terminals = vi.GetConnectedTerminals();
            Assert.Equal((LVNXGDataItemType.Number, LVNXGDataItemType.Cluster, LVNXGDataItemType.Array),
                (terminals.GetItemByName("Z").DataType, terminals.GetItemByName("Rec out").DataType, terminals.GetItemByName("Pts").DataType));
            // A terminal's DefaultValue holds the parsed Default, here with the label field seven.
            Assert.Equal("seven", ((ILVNXGStringDataItem)((ILVNXGClusterDataItem)terminals.GetItemByName("Rec").DefaultValue).GetNthSubPropertyByName("label")).GetStringValue());

            var inputs = vi.GetInputDataItemCollection();
            double re = 0, im = 0;
            Item<ILVNXGNumberDataItem>(inputs, "Z").GetComplexDouble(ref re, ref im);
            Assert.Equal((1.5, -2.0), (re, im));
            // Input edits of each shape: a new complex value, two cluster fields, and one field of
            // an array element.
            Item<ILVNXGNumberDataItem>(inputs, "Z").SetComplexDouble(3, 4);
            var rec = Item<ILVNXGClusterDataItem>(inputs, "Rec");
            Assert.Equal(new[] { "id", "label", "on" }, Enumerable.Range(0, rec.NumItems).Select(rec.GetNthSubPropertyName));
            Assert.Equal(7UL, ((ILVNXGNumberDataItem)rec.GetNthSubPropertyByName("id")).GetUInt64());
            ((ILVNXGNumberDataItem)rec.GetNthSubPropertyByName("id")).SetUInt64(42);
            ((ILVNXGBooleanDataItem)rec.GetNthSubPropertyByName("on")).SetBooleanValue(false);
            var pts = Item<ILVNXGArrayDataItem>(inputs, "Pts");
            var elements = pts.GetClusterArray();
            Assert.Equal(new[] { "x", "y" }, Enumerable.Range(0, elements[1].NumItems).Select(elements[1].GetNthSubPropertyName));
            ((ILVNXGNumberDataItem)elements[1].GetNthSubPropertyByName("y")).SetDouble(40);
            // The edited element list is written back into the array before the run.
            pts.SetClusterArray(elements);

            var outputs = vi.ExecuteVI(inputs, NoPanel, false);
            Item<ILVNXGNumberDataItem>(outputs, "Z out").GetComplexDouble(ref re, ref im);
            Assert.Equal((3.0, 4.0), (re, im));
            var recOut = Item<ILVNXGClusterDataItem>(outputs, "Rec out");
            Assert.Equal((42UL, "seven", false), (((ILVNXGNumberDataItem)recOut.GetNthSubProperty(0)).GetUInt64(),
                ((ILVNXGStringDataItem)recOut.GetNthSubProperty(1)).GetStringValue(), ((ILVNXGBooleanDataItem)recOut.GetNthSubProperty(2)).GetBooleanValue()));
            // The output array's clusters are flattened to x, y pairs; only the edited y of the
            // second element changed, to 40.
            Assert.Equal(new[] { 1.0, 2.0, 3.0, 40.0 }, Item<ILVNXGArrayDataItem>(outputs, "Pts out").GetClusterArray()
                .SelectMany(p => new[] { p.GetNthSubPropertyByName("x"), p.GetNthSubPropertyByName("y") }).Select(n => ((ILVNXGNumberDataItem)n).GetDouble()));
            vi.CleanupRuntimeReferences();
        }

        [Fact]
        public void AClustersArrayOfClustersShowsItsElementsAndComesBackAsSet()
        {
            // A cluster whose pts field is an array of x-y clusters.
            var vi = Open("Shape.gvi", Wired("Shape", "Cluster(name:String,pts:Array<Cluster(x:Double,y:Double)>)", "{name:\"tri\",pts:[{x:1,y:2},{x:3,y:4}]}"), NonReentrant, out _);
            // Flattens the x and y of each pts element, in element order.
            double[] Points(ILVNXGClusterDataItem shape) => ((ILVNXGArrayDataItem)shape.GetNthSubPropertyByName("pts")).GetClusterArray()
                .SelectMany(p => new[] { p.GetNthSubPropertyByName("x"), p.GetNthSubPropertyByName("y") }).Select(n => ((ILVNXGNumberDataItem)n).GetDouble()).ToArray();
            var inputs = vi.GetInputDataItemCollection();
            var shape = Item<ILVNXGClusterDataItem>(inputs, "Shape");
            Assert.Equal(new[] { 1.0, 2.0, 3.0, 4.0 }, Points(shape));
            // A run with unchanged inputs returns the default points.
            Assert.Equal(new[] { 1.0, 2.0, 3.0, 4.0 }, Points(Item<ILVNXGClusterDataItem>(vi.ExecuteVI(inputs, NoPanel, false), "Shape out")));

            var pts = (ILVNXGArrayDataItem)shape.GetNthSubPropertyByName("pts");
            var elements = pts.GetClusterArray();
            ((ILVNXGNumberDataItem)elements[1].GetNthSubPropertyByName("x")).SetDouble(7);
            // The edited elements written back into the nested array show at once through the
            // enclosing cluster and on the next run, while the name field stays tri.
            pts.SetClusterArray(elements);
            Assert.Equal(new[] { 1.0, 2.0, 7.0, 4.0 }, Points(shape));
            var shapeOut = Item<ILVNXGClusterDataItem>(vi.ExecuteVI(inputs, NoPanel, false), "Shape out");
            Assert.Equal("tri", ((ILVNXGStringDataItem)shapeOut.GetNthSubPropertyByName("name")).GetStringValue());
            Assert.Equal(new[] { 1.0, 2.0, 7.0, 4.0 }, Points(shapeOut));
            vi.CleanupRuntimeReferences();
        }

        [Fact]
        public void AClustersArrayOfPathsComesBackFromARunAndReadsBackTheStringsThatWereSet()
        {
            // Each doubled backslash in the default text stands for one backslash, so the paths
            // read back as C:\a.txt and C:\b.txt.
            var vi = Open("Bundle.gvi", Wired("Bundle", "Cluster(name:String,files:Array<Path>)", "{name:\"logs\",files:[\"C:\\\\a.txt\",\"C:\\\\b.txt\"]}"), NonReentrant, out _);
            // Gets the files array inside the named cluster of either an input or an output
            // collection.
            ILVNXGArrayDataItem Files(ILVNXGDataItemCollection items, string name) => (ILVNXGArrayDataItem)Item<ILVNXGClusterDataItem>(items, name).GetNthSubPropertyByName("files");
            var inputs = vi.GetInputDataItemCollection();
            // Path arrays are read and set as strings, both before and after a run.
            Assert.Equal(new[] { @"C:\a.txt", @"C:\b.txt" }, Files(vi.ExecuteVI(inputs, NoPanel, false), "Bundle out").GetStringArray());
            Files(inputs, "Bundle").SetStringArray(new[] { @"C:\b.txt", @"C:\z.txt" });
            Assert.Equal(new[] { @"C:\b.txt", @"C:\z.txt" }, Files(inputs, "Bundle").GetStringArray());
            Assert.Equal(new[] { @"C:\b.txt", @"C:\z.txt" }, Files(vi.ExecuteVI(inputs, NoPanel, false), "Bundle out").GetStringArray());
            vi.CleanupRuntimeReferences();
        }

        [Fact]
        public void VariantsWaveformsAndArraysOfPathsTimestampsAndRefnumsReachTheVIAndComeBack()
        {
            // A waveform default with t0 in ISO 8601 UTC, dt 0.5 and two samples, shared by the
            // Double and Int16 waveforms.
            const string wave = "{t0:\"2024-05-01T12:00:00.0000000Z\",dt:0.5,Y:[1,2]}";
            // One wired pair per kind. The AnyPath, AnyVariant and AnyWave variants start empty
            // and are given their kind with ChangeType before the run.
            var vi = Open("Kinds.gvi", Wired("Any", "Variant", "Double=1.5") + Wired("Wave", "AnalogWaveform<Double>", wave) + Wired("Kept", "AnalogWaveform<Int16>", wave)
                + Wired("Paths", "Array<Path>", "[\"C:\\\\a.txt\"]") + Wired("Times", "Array<Timestamp>", "[]") + Wired("Refs", "Array<Refnum>", "[1,2]")
                + Wired("Ext", "Array<Extended>", "[1.5,2.5]") + Wired("AnyPath", "Variant", "") + Wired("AnyVariant", "Variant", "") + Wired("AnyWave", "Variant", "") + Wired("AnyList", "Variant", "Array<Int32>=[1,2]"), NonReentrant, out _);
            var inputs = vi.GetInputDataItemCollection();
            ((ILVNXGNumberDataItem)Item<ILVNXGVariantDataItem>(inputs, "Any").ChangeType(LVNXGDataItemType.Number, string.Empty)).SetDouble(12.5);
            ((ILVNXGPathDataItem)Item<ILVNXGVariantDataItem>(inputs, "AnyPath").ChangeType(LVNXGDataItemType.Path, string.Empty)).Path = @"C:\v.txt";
            // AnyVariant is made to hold a variant that in turn holds the number 4.5.
            var inner = (ILVNXGVariantDataItem)Item<ILVNXGVariantDataItem>(inputs, "AnyVariant").ChangeType(LVNXGDataItemType.Variant, string.Empty);
            ((ILVNXGNumberDataItem)inner.ChangeType(LVNXGDataItemType.Number, string.Empty)).SetDouble(4.5);
            // A Waveform change needs the waveform type name.
            var anyWave = (ILVNXGClusterDataItem)Item<ILVNXGVariantDataItem>(inputs, "AnyWave").ChangeType(LVNXGDataItemType.Waveform, "DoubleAnalogWaveform");
            ((ILVNXGTimestampDataItem)anyWave.GetNthSubPropertyByName("t0")).Timestamp = "1/2/2030 3:04:05.006 AM";
            ((ILVNXGArrayDataItem)anyWave.GetNthSubPropertyByName("Y")).SetDoubleArray(new[] { 6.0, 7.0 });
            var waveform = Item<ILVNXGClusterDataItem>(inputs, "Wave");
            Assert.Equal(new[] { 1.0, 2.0 }, ((ILVNXGArrayDataItem)waveform.GetNthSubPropertyByName("Y")).GetDoubleArray());
            ((ILVNXGTimestampDataItem)waveform.GetNthSubPropertyByName("t0")).Timestamp = "1/2/2030 3:04:05.006 AM";
            ((ILVNXGNumberDataItem)waveform.GetNthSubPropertyByName("dt")).SetDouble(0.25);
            ((ILVNXGArrayDataItem)waveform.GetNthSubPropertyByName("Y")).SetDoubleArray(new[] { 9.0, 8.0 });
            Item<ILVNXGArrayDataItem>(inputs, "Paths").SetStringArray(new[] { @"C:\x.txt" });
            // Times starts empty, so it is grown to one element before a timestamp string can be
            // set into it.
            var times = Item<ILVNXGArrayDataItem>(inputs, "Times");
            times.SetArrayDimensionsandBounds(new long[] { 1 }, new long[0], new long[0]);
            times.SetStringArray(new[] { "1/2/2030 3:04:05.006 AM" });
            Assert.Equal(new[] { @"C:\x.txt", "1/2/2030 3:04:05.006 AM" }, new[] { Item<ILVNXGArrayDataItem>(inputs, "Paths").GetStringArray().Single(), times.GetStringArray().Single() });
            var refs = Item<ILVNXGArrayDataItem>(inputs, "Refs");
            // Refnum elements come out as variants; after the second is edited, the list is
            // written back with SetVariantArray.
            var refnums = refs.GetVariantArray();
            ((ILVNXGReferenceDataItem)refnums[1].Value).SetRefnumValue(55);
            refs.SetVariantArray(refnums);

            var outputs = vi.ExecuteVI(inputs, NoPanel, false);
            Assert.Equal(12.5, ((ILVNXGNumberDataItem)Item<ILVNXGVariantDataItem>(outputs, "Any out").Value).GetDouble());
            // An Extended array is read back as doubles.
            Assert.Equal(new[] { 1.5, 2.5 }, Item<ILVNXGArrayDataItem>(outputs, "Ext out").GetDoubleArray());
            Assert.Equal(@"C:\v.txt", ((ILVNXGPathDataItem)Item<ILVNXGVariantDataItem>(outputs, "AnyPath out").Value).Path);
            Assert.Equal(4.5, ((ILVNXGNumberDataItem)((ILVNXGVariantDataItem)Item<ILVNXGVariantDataItem>(outputs, "AnyVariant out").Value).Value).GetDouble());
            Assert.Equal(new[] { 6.0, 7.0 }, ((ILVNXGArrayDataItem)((ILVNXGClusterDataItem)Item<ILVNXGVariantDataItem>(outputs, "AnyWave out").Value).GetNthSubPropertyByName("Y")).GetDoubleArray());
            Assert.Equal(new long[] { 1, 2 }, ((ILVNXGArrayDataItem)Item<ILVNXGVariantDataItem>(outputs, "AnyList out").Value).GetInt64Array());
            var waveOut = Item<ILVNXGClusterDataItem>(outputs, "Wave out");
            Assert.Equal(("1/2/2030 3:04:05.006 AM", 0.25), (((ILVNXGTimestampDataItem)waveOut.GetNthSubProperty(0)).Timestamp, ((ILVNXGNumberDataItem)waveOut.GetNthSubProperty(1)).GetDouble()));
            Assert.Equal(new[] { 9.0, 8.0 }, ((ILVNXGArrayDataItem)waveOut.GetNthSubPropertyByName("Y")).GetDoubleArray());
            // Kept was not edited, so its Int16 samples come back as the default 1 and 2, read as
            // doubles.
            Assert.Equal(new[] { 1.0, 2.0 }, ((ILVNXGArrayDataItem)Item<ILVNXGClusterDataItem>(outputs, "Kept out").GetNthSubPropertyByName("Y")).GetDoubleArray());
            // Across live hosts, takes the last open document stored at this VI's path and its VI
            // model. This lets indicator values be read straight from the runtime rather than
            // through the client.
            var document = _fixture.Host.GetSharedExportedValue<ICompositionHostManager>().Hosts.Where(h => !h.IsDisposed).SelectMany(h => h.GetSharedExportedValue<IDocumentManager>().OpenDocuments)
                .OfType<VIDocument>().Last(d => d.StoragePath == vi.Path).VirtualInstrument;
            object Indicator(string name) => document.MatchingDataItems(name).Single().CurrentValue;
            Assert.Equal(@"C:\x.txt", ((NationalInstruments.DataValues.NIPath[])Indicator("Paths out")).Single().ToString());
            // The Times indicator holds a PrecisionDateTime in 2030, and the second refnum comes
            // back as the 55 set above.
            Assert.Equal(new[] { 2030, 55 }, new[] { ((PrecisionDateTime[])Indicator("Times out")).Single().ToDateTime().Year, (int)((ILVNXGReferenceDataItem)Item<ILVNXGArrayDataItem>(outputs, "Refs out").GetVariantArray()[1].Value).GetRefnumValue() });
            vi.CleanupRuntimeReferences();
        }

        [Fact]
        public void AReentrantVIRunsThroughOneScriptedCallerVIReusedOnTheNextRunWithItsOwnReferences()
        {
            // Counts taken before the VI is opened; the checks below are relative to them.
            int components = Runtime.OpenComponentReferenceCount, vis = Runtime.OpenVIReferenceCount;
            var vi = Open("Clone.gvi", Echo, "Reentrancy=\"PreallocatedClone\" RunInWindow=\"false\"", out string projectPath);
            AssertEchoOutputs(vi.ExecuteVI(SetEchoInputs(vi, 3, "first", true, new[] { 0.6 }), NoPanel, false), 3, "first", true, new long[] { 1 });
            AssertEchoOutputs(vi.ExecuteVI(SetEchoInputs(vi, 4, "second", false, new[] { 5.2, 6.7 }), NoPanel, false), 4, "second", false, new long[] { 5, 7 });
            // After two runs the Library folder holds two VI files: the VI and one scripted
            // caller, which the second run reuses.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(Path.GetDirectoryName(projectPath), "Library"), "*.gvi").Length);
            // Both runs together hold one component reference and one VI reference, and cleanup
            // brings the counts back to the baseline.
            AssertOpenReferences(components + 1, vis + 1);
            vi.CleanupRuntimeReferences();
            AssertOpenReferences(components, vis);
        }

        [Fact]
        public void AnInputValueThatDoesNotFitItsControlGivesTheCodesError()
        {
            var vi = Open("Points.gvi", Points, NonReentrant, out _);
            var inputs = vi.GetInputDataItemCollection();
            var points = (ILVNXGArrayDataItem)inputs.GetNthSubPropertyByName("Points");
            // The array is retyped to Double and filled with numbers that the control's cluster
            // elements cannot take. ExecuteVI reports the run's error message after the prefix
            // "Error thrown in ExecuteVI - ".
            points.Type = LVNXGArrayType.Double;
            points.SetDoubleArray(new[] { 1.0, 2.0 });
            var error = Assert.Throws<InvalidOperationException>(() => vi.ExecuteVI(inputs, NoPanel, false));
            Assert.Equal("Error thrown in ExecuteVI - The elements of the input array must be clusters, similar to the control to be set.", error.Message);
            vi.CleanupRuntimeReferences();

            var stamped = Open("Stamp.gvi", Wired("At", "Timestamp", ""), NonReentrant, out _);
            var stamp = stamped.GetInputDataItemCollection();
            // The timestamp setter accepts any text; the bad value is only refused when the run
            // converts it.
            Item<ILVNXGTimestampDataItem>(stamp, "At").Timestamp = "not a time";
            Assert.Equal("Error thrown in ExecuteVI - Invalid timestamp - not a time", Assert.Throws<InvalidOperationException>(() => stamped.ExecuteVI(stamp, NoPanel, false)).Message);
            stamped.CleanupRuntimeReferences();
        }

        [Fact]
        public void TheRunsNativeReferencesAreClosedByCleanupByDisposeAndWhenTheProjectCloses()
        {
            int components = Runtime.OpenComponentReferenceCount, vis = Runtime.OpenVIReferenceCount;
            var first = Open("Refs.gvi", Echo, NonReentrant, out string projectPath);
            var project = _fixture.Application.OpenProject(projectPath);
            // Runs twice and checks that the second run reuses the first run's references, so each
            // count stays at one above the baseline.
            ILVNXGVI Run(ILVNXGVI vi)
            {
                vi.ExecuteVI(vi.GetInputDataItemCollection(), NoPanel, false);
                vi.ExecuteVI(vi.GetInputDataItemCollection(), NoPanel, false);
                AssertOpenReferences(components + 1, vis + 1);
                return vi;
            }

            // Three ways of closing the references, each checked against the baseline:
            // CleanupRuntimeReferences, disposing a VI obtained from the reopened project, and
            // closing the project in its host.
            Run(first).CleanupRuntimeReferences();
            AssertOpenReferences(components, vis);
            ((IDisposable)Run(project.GetVI("Test.lvproject::DevSystem::Library.gcomp::Refs.gvi"))).Dispose();
            AssertOpenReferences(components, vis);
            Run(project.GetVI("Test.lvproject::DevSystem::Library.gcomp::Refs.gvi"));
            ((DocumentManager)ProjectHost(projectPath).GetSharedExportedValue<IDocumentManager>()).CloseProject();
            AssertOpenReferences(components, vis);
        }

        [Fact]
        public void BreakOnEntryPausesTheRunBeforeItComputesTheIndicators()
        {
            var vi = Open("Break.gvi", Echo, NonReentrant, out string projectPath);
            var states = new List<string>();
            // Records each change of the executable's simple state as text; the handler is
            // attached before the run.
            Executable(projectPath, "Break.gvi").CurrentSimpleExecutionStateChanged += (s, a) => states.Add(a.NewExecutionState.ToString());
            // Break on entry is the last argument. The call still returns the outputs, so the
            // paused run goes on to its end before ExecuteVI returns.
            AssertEchoOutputs(vi.ExecuteVI(SetEchoInputs(vi, 5, "paused", true, new double[0]), NoPanel, true), 5, "paused", true, new long[0]);
            // The run pauses right after it starts, resumes, then passes through Reserved to Idle.
            Assert.Equal(new[] { "RunningTopLevel", "Paused", "RunningTopLevel", "Reserved", "Idle" }, states);
            vi.CleanupRuntimeReferences();
        }

        [Fact]
        public void TheWaitForAFlagThatIsNeverSetEndsWithATimeout()
        {
            // Calls WaitForAsync with a flag that never becomes true and a limit of 100.
            var wait = ThreadSafeFlag.WaitForAsync("Waiting for a flag", 100, () => false);
            // WhenAny with a 10-second delay keeps the test from hanging; the wait must be the
            // task that finished.
            Assert.Same(wait, Task.WhenAny(wait, Task.Delay(10000)).Result);
            // The task faults with a TimeoutException whose message starts with the given text
            // followed by "; ".
            Assert.StartsWith("Waiting for a flag; ", Assert.IsType<TimeoutException>(wait.Exception.InnerException).Message);
        }

        [Fact]
        public void TheWindowOfAVIThatRunsInAWindowIsClosedAfterTheRun()
        {
            var vi = Open("Window.gvi", Echo, "Reentrancy=\"NonReentrant\" RunInWindow=\"true\"", out string projectPath);
            var executable = Executable(projectPath, "Window.gvi");
            // True while a panel execution window of this executable is open in the WPF
            // application.
            bool Shown() => System.Windows.Application.Current.Windows.OfType<PanelExecutionWindow>().Any(w => w.ExecutableFunction == executable);
            bool shownDuringRun = false;
            // Checked at every state change, so a window shown at any point of the run counts.
            executable.CurrentSimpleExecutionStateChanged += (s, a) => shownDuringRun |= Shown();
            vi.ExecuteVI(vi.GetInputDataItemCollection(), NoPanel, false);
            Assert.True(shownDuringRun);
            // Once ExecuteVI returns, the window is gone.
            Assert.False(Shown());
            vi.CleanupRuntimeReferences();

            // A reentrant VI runs through its scripted caller VI: the window of that caller, when it runs in one, is closed too.
            var clone = Open("WindowClone.gvi", Echo, "Reentrancy=\"PreallocatedClone\" RunInWindow=\"true\"", out string clonePath);
            // The first run of the reentrant VI creates its caller VI.
            clone.ExecuteVI(clone.GetInputDataItemCollection(), NoPanel, false);
            // The caller is the one open document in that host not named WindowClone.gvi; Single
            // throws if there are more.
            var caller = ProjectHost(clonePath).GetSharedExportedValue<IDocumentManager>().OpenDocuments.OfType<VIDocument>().Single(d => d.Envoy.Name.ToUserVisibleString() != "WindowClone.gvi");
            // The caller is set to run in a window before the second run.
            caller.VirtualInstrument.RunInWindow = true;
            clone.ExecuteVI(clone.GetInputDataItemCollection(), NoPanel, false);
            // After the second run no panel window of the caller is left open.
            Assert.DoesNotContain(System.Windows.Application.Current.Windows.OfType<PanelExecutionWindow>(), w => w.ExecutableFunction == caller.GetExecutableFunction(null));
            clone.CleanupRuntimeReferences();
        }
    }
}
