/*
 * Tests the VI part of the COM interface through a shared ComServerFixture. Each test writes a
 * project to disk, opens it through the fixture's Application, looks VIs up by qualified name and
 * checks their paths, states, checksums and connector-pane terminals. The Add markup supplies the
 * data items the VI files are built from, so tests can compare VIs that share or alter one pane.
 * The Collection attribute puts the class in xUnit's "COM server" collection, whose classes xUnit
 * runs one after another rather than in parallel.
 */
using System;
using System.IO;
using System.Linq;
using NationalInstruments.Composition;
using NationalInstruments.LVNXG.COMServer.Interfaces;
using NationalInstruments.Shell;
using Xunit;

namespace NationalInstruments.LVNXG.COMServer.Tests
{
    [Collection("COM server")]
    public class VITests
    {
        /// <summary>
        /// Three data items: inputs x (Double, default 1.5) and n (Int32, default 3), and output
        /// sum wired to x. The first test reads n at Index 1 and sum at Index 2.
        /// </summary>
        private const string Add =
            "<DataItem Name=\"x\" Type=\"Double\" Direction=\"Input\" Usage=\"Required\" Default=\"1.5\" Description=\"First.\"/>" +
            "<DataItem Name=\"n\" Type=\"Int32\" Direction=\"Input\" Usage=\"Recommended\" Default=\"3\" Description=\"Count.\"/>" +
            "<DataItem Name=\"sum\" Type=\"Double\" Direction=\"Output\" Usage=\"Optional\" Description=\"Result.\" Wire=\"x\"/>";

        private readonly ComServerFixture _fixture;

        public VITests(ComServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Writes a project with an empty first WriteProject argument and the given (file name,
        /// contents) pairs, then opens it. It serves the tests that never touch the files
        /// themselves.
        /// </summary>
        private ILVNXGProject Open(params (string, string)[] vis) => _fixture.Application.OpenProject(ComServerFixture.WriteProject(string.Empty, vis));

        [Fact]
        public void AClientOpensCreatesAndAddsVIsAndReadsTheirConnectorPanes()
        {
            string projectPath = ComServerFixture.WriteProject("<Namespace Name=\"Sub\"/>", ("Add.gvi", Add));
            string library = Path.Combine(Path.GetDirectoryName(projectPath), "Library");
            // Writes Add.gvi in the Library folder beside the project, wrapped in a
            // VirtualInstrument element that carries a description, so the Description assertion
            // below sees "Adds.".
            File.WriteAllText(Path.Combine(library, "Add.gvi"), $"<VirtualInstrument Description=\"Adds.\">{Add}</VirtualInstrument>");
            // This VI lies outside Library, under Elsewhere/Library.gcomp/Sub. The qualified name
            // asserted after AddVI contains Library.gcomp::Sub::Old.gvi, matching those folders.
            string existing = Path.Combine(Path.GetDirectoryName(projectPath), "Elsewhere", "Library.gcomp", "Sub", "Old.gvi");
            Directory.CreateDirectory(Path.GetDirectoryName(existing));
            File.WriteAllText(existing, $"<VirtualInstrument>{Add}</VirtualInstrument>");
            var project = _fixture.Application.OpenProject(projectPath);

            var vi = project.GetVI("Library.gcomp::Add.gvi");
            Assert.Equal(Path.Combine(library, "Add.gvi"), vi.Path);
            Assert.Equal("Adds.", vi.Description);
            Assert.Equal(Path.Combine("Library", "Add.gvi"), vi.URL);
            Assert.Equal("Test.lvproject::DevSystem::Library.gcomp::Add.gvi", vi.URLAbsQualifiedName);
            Assert.True(vi.IsValid());
            Assert.Equal(LVNXGVIStates.Idle, vi.State);
            vi.ShowWindow();
            // Searches every composition host's document manager for an open document stored at
            // the VI's path. Single throws if ShowWindow left no such document, or more than one.
            var document = _fixture.Host.GetSharedExportedValue<ICompositionHostManager>().Hosts.Select(h => h.GetSharedExportedValue<IDocumentManager>())
                .SelectMany(m => m.OpenDocuments).Single(d => d.StoragePath == vi.Path);
            Assert.Equal("Panel", document.ActiveEditor.Name);

            var terminals = vi.GetConnectedTerminals();
            Assert.Equal(3, terminals.Count);
            var n = terminals.GetItemByName("n");
            Assert.Equal(("n", "Count.", LVNXGDataItemType.Number, true, LVNXGConnectorPaneTerminalUsage.Recommended), (n.Name, n.Description, n.DataType, n.IsInput, n.Usage));
            Assert.Equal(3, ((ILVNXGNumberDataItem)n.DefaultValue).GetInt64());
            // GetItem(1) returns sum, which reports Index 2, while n reports Index 1. The position
            // GetItem takes and the Index property are therefore counted differently.
            var sum = terminals.GetItem(1);
            Assert.Equal(("sum", false, LVNXGConnectorPaneTerminalUsage.Optional, 2), (sum.Name, sum.IsInput, sum.Usage, sum.Index));
            Assert.Equal(1, n.Index);

            var same = project.GetProjectItems().GetItemByName("Add.gvi").GetVI();
            Assert.Equal(vi.Checksum, same.Checksum);
            var byAbsoluteName = project.GetVI(project.GetProjectItems().GetItemByName("Add.gvi").URLAbsQualifiedName);
            Assert.Equal(("DevSystem", vi.Path), (byAbsoluteName.TargetName, byAbsoluteName.Path));
            Assert.Equal(Path.Combine(library, "Library.gcomp"), byAbsoluteName.GetComponent().Path);

            // Creates New.gvi with an empty pane in Library and records its name in Library.gcomp.
            // Here the target is "this computer" rather than "DevSystem".
            var created = project.CreateVI("this computer", "Library.gcomp::New.gvi");
            Assert.True(File.Exists(Path.Combine(library, "New.gvi")));
            Assert.Equal(0, created.GetConnectedTerminals().Count);
            Assert.Contains("New.gvi", File.ReadAllText(Path.Combine(library, "Library.gcomp")));

            var added = project.AddVI("DevSystem", existing);
            Assert.Equal("Test.lvproject::DevSystem::Library.gcomp::Sub::Old.gvi", added.URLAbsQualifiedName);
            Assert.Equal(3, added.GetConnectedTerminals().Count);
            Assert.Equal(existing, added.Path);
            Assert.True(added.IsValid());
            Assert.Contains("Old.gvi", File.ReadAllText(Path.Combine(library, "Library.gcomp")));
        }

        [Fact]
        public void AnEmptyNameAVIThatIsNotThereAndAMissingPathAreRefused()
        {
            var project = Open(("Add.gvi", Add));
            Assert.Throws<ArgumentException>(() => project.GetVI(string.Empty));
            // A lookup of a VI that is not in the project fails with an InvalidOperationException
            // whose message names the file.
            Assert.Contains("Missing.gvi", Assert.Throws<InvalidOperationException>(() => project.GetVI("Library.gcomp::Missing.gvi")).Message);
            var missing = Assert.Throws<InvalidOperationException>(() => project.AddVI("DevSystem", Path.Combine(Path.GetTempPath(), "nowhere", "Library.gcomp", "None.gvi")));
            Assert.Contains("None.gvi", missing.Message);
        }

        [Fact]
        public void TheChecksumIsTheSameForTheSamePaneAndChangesWithAParameter()
        {
            // Twin has the same pane as Add under another name. Other differs only in n's type,
            // Int16 instead of Int32.
            var project = Open(("Add.gvi", Add), ("Twin.gvi", Add), ("Other.gvi", Add.Replace("Int32", "Int16")));
            int checksum = project.GetVI("Library.gcomp::Add.gvi").Checksum;
            Assert.Equal(checksum, project.GetVI("Library.gcomp::Twin.gvi").Checksum);
            Assert.NotEqual(checksum, project.GetVI("Library.gcomp::Other.gvi").Checksum);
        }

        [Fact]
        public void AVIWhoseDiagramCallsWhatIsNotThereIsBroken()
        {
            // Broken.gvi holds only a call to a VI that does not exist. It reads Broken while Add
            // stays Idle.
            var project = Open(("Add.gvi", Add), ("Broken.gvi", "<Call Target=\"Library.gcomp::Missing.gvi\"/>"));
            Assert.Equal(LVNXGVIStates.Idle, project.GetVI("Library.gcomp::Add.gvi").State);
            Assert.Equal(LVNXGVIStates.Broken, project.GetVI("Library.gcomp::Broken.gvi").State);
        }
    }
}
