/*
 * Tests that the COM server opens, creates and closes LabVIEW NXG projects through the shared
 * fixture's application object. Project files come from ComServerFixture.WriteProject, with the
 * component's files in a Library folder beside the project file, and some tests then edit those
 * files on disk before opening. CloseProject stands in for the user closing the window: it reaches
 * the composition host that owns the project and closes it directly, so the tests can check how
 * the COM objects react afterwards.
 */
using System;
using System.IO;
using System.Linq;
using NationalInstruments.Composition;
using NationalInstruments.LVNXG.COMServer.Interfaces;
using NationalInstruments.NativeTarget;
using NationalInstruments.NativeTarget.Runtime;
using NationalInstruments.Shell;
using Xunit;

namespace NationalInstruments.LVNXG.COMServer.Tests
{
    /// <summary>
    /// Sharing this xUnit collection gives the tests one ComServerFixture and keeps them from
    /// running in parallel with each other.
    /// </summary>
    [Collection("COM server")]
    public class ProjectTests
    {
        /// <summary>
        /// Item markup for a VI with one Double input x, which defaults to 1, and one Double output
        /// y wired to x.
        /// </summary>
        internal const string Pass = "<DataItem Name=\"x\" Type=\"Double\" Direction=\"Input\" Usage=\"Required\" Default=\"1\" Description=\"\"/>"
            + "<DataItem Name=\"y\" Type=\"Double\" Direction=\"Output\" Usage=\"Required\" Default=\"0\" Description=\"\" Wire=\"x\"/>";

        private readonly ComServerFixture _fixture;

        public ProjectTests(ComServerFixture fixture)
        {
            _fixture = fixture;
        }

        // The user closes the project's window in LabVIEW NXG.
        internal static void CloseProject(ComServerFixture fixture, string path)
        {
            // Single throws unless exactly one host has this path as its active project, so two
            // open copies of the same project would fail here.
            var host = fixture.Host.GetSharedExportedValue<ICompositionHostManager>().Hosts
                .Single(h => h.GetSharedExportedValue<IDocumentManager>().ActiveProjectStoragePath == path);
            ((DocumentManager)host.GetSharedExportedValue<IDocumentManager>()).CloseProject();
        }

        [Fact]
        public void OpenProjectListsItsItemsWithTheirProperties()
        {
            string path = ComServerFixture.WriteProject("<File Path=\"Sub/Mul.gvi\" Namespace=\"Sub\"/><File Path=\"Shape.gtype\"/>", ("Add.gvi", Pass));
            string library = Path.Combine(Path.GetDirectoryName(path), "Library");
            // Puts a description into Add.gvi before it is copied, so Mul.gvi inherits "Adds." and
            // the assertion on its Description checks text read from the file.
            File.WriteAllText(Path.Combine(library, "Add.gvi"), File.ReadAllText(Path.Combine(library, "Add.gvi")).Replace("Description=\"\">", "Description=\"Adds.\">"));
            Directory.CreateDirectory(Path.Combine(library, "Sub"));
            File.Copy(Path.Combine(library, "Add.gvi"), Path.Combine(library, "Sub", "Mul.gvi"));
            File.WriteAllText(Path.Combine(library, "Shape.gtype"), "<TypeDefinition/>");

            var project = _fixture.Application.OpenProject(path);
            Assert.Equal("Test.lvproject", project.Name);
            Assert.True(project.IsValid);
            project.ShowWindow();
            var items = project.GetProjectItems();
            // The component comes first with an empty suffix, then Add.gvi, Sub::Mul.gvi and
            // Shape.gtype, in that order.
            Assert.Equal(new[] { "", "::Add.gvi", "::Sub::Mul.gvi", "::Shape.gtype" }.Select(n => "Test.lvproject::DevSystem::Library.gcomp" + n), Enumerable.Range(0, items.Count).Select(i => items.GetItem(i).URLAbsQualifiedName));

            var component = items.GetItem(0);
            Assert.Equal(LVNXGDocumentType.Component, component.Type);
            Assert.Equal(Path.Combine(library, "Library.gcomp"), component.Path);
            Assert.Equal(string.Empty, component.Description);
            var vi = items.GetItemByName("Mul.gvi");
            Assert.Equal("This Computer", vi.TargetName);
            Assert.Equal(LVNXGDocumentType.VI, vi.Type);
            Assert.Equal(Path.Combine(library, "Sub", "Mul.gvi"), vi.Path);
            Assert.Equal("Sub::Mul.gvi", vi.DisplayName);
            Assert.Equal("Sub::Mul.gvi", vi.URL);
            Assert.Equal("Library.gcomp", vi.ComponentName);
            Assert.Equal("Adds.", vi.Description);
            Assert.Equal(vi.Path, vi.GetVI().Path);
            // GetState is unsupported whatever argument it gets, so null is enough.
            Assert.Throws<NotSupportedException>(() => vi.GetState(null));
            // Index Count is one past the last item, and a missing name also throws instead of
            // returning null.
            Assert.Throws<ArgumentOutOfRangeException>(() => items.GetItem(items.Count));
            Assert.Throws<ArgumentOutOfRangeException>(() => items.GetItemByName("Missing.gvi"));
        }

        [Fact]
        public void CreateProjectWritesAProjectThatOpenProjectReadsBack()
        {
            // A fresh GUID folder keeps runs apart, and this test never creates that folder
            // itself.
            string path = Path.Combine(Path.GetTempPath(), "lvnxg-" + Guid.NewGuid().ToString("N"), "New.lvproject");
            var created = _fixture.Application.CreateProject(path);
            Assert.Equal("New.lvproject", created.Name);
            Assert.True(created.IsValid);
            Assert.Throws<NotSupportedException>(() => created.ShowProject());
            // Closing first makes the second open read the file that CreateProject wrote, which
            // must hold no items.
            CloseProject(_fixture, path);

            var opened = _fixture.Application.OpenProject(path);
            Assert.Equal("New.lvproject", opened.Name);
            Assert.True(opened.IsValid);
            Assert.Equal(0, opened.GetProjectItems().Count);
        }

        [Fact]
        public void OpenProjectRefusesAnEmptyARelativeAndAMissingPath()
        {
            var app = _fixture.Application;
            Assert.Equal("Project: Project path is empty.", Assert.Throws<ArgumentException>(() => app.OpenProject(string.Empty)).Message);
            // A bare file name is rejected as invalid even though it is not empty.
            Assert.Equal("Project: Project path is invalid.", Assert.Throws<ArgumentException>(() => app.OpenProject("Test.lvproject")).Message);
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Missing.lvproject");
            Assert.Contains("Project File not found", Assert.Throws<InvalidOperationException>(() => app.OpenProject(missing)).Message);
        }

        [Fact]
        public void ClosingTheProjectReleasesItsNativeVIReferencesAndInvalidatesIt()
        {
            string path = ComServerFixture.WriteProject(string.Empty, ("Add.gvi", Pass));
            var project = _fixture.Application.OpenProject(path);
            var vi = project.GetVI("Test.lvproject::DevSystem::Library.gcomp::Add.gvi");
            var runtime = (NativeRuntimeExecutionLibrary)NativeExecutionLibrary.Instance;
            int before = runtime.OpenVIReferenceCount;
            // Running the VI opens one native VI reference, so the count rises from before to
            // before + 1.
            vi.ExecuteVI(vi.GetInputDataItemCollection(), default(LVNXGShowFrontPanelOptions), false);
            Assert.Equal(before + 1, runtime.OpenVIReferenceCount);

            CloseProject(_fixture, path);
            Assert.False(project.IsValid);
            // Closing the project must release that reference and bring the count back to its
            // earlier value.
            Assert.Equal(before, runtime.OpenVIReferenceCount);
        }
    }
}
