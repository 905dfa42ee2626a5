/*
 * Checks the component object that the COM server returns from an opened project: how it is found,
 * built, reconfigured and listed. Each test writes its own project with
 * ComServerFixture.WriteProject and opens it through the shared application, so no test sees
 * another test's files. Most tests reuse ProjectTests.Pass as a working VI body and Configurations
 * as the build configurations. The order of those configurations fixes the indexes that
 * SetDistrubutionType takes and GetBuildConfigurations returns.
 */
using System;
using System.IO;
using NationalInstruments.LVNXG.COMServer.Interfaces;
using Xunit;

namespace NationalInstruments.LVNXG.COMServer.Tests
{
    [Collection("COM server")]
    public class ComponentTests
    {
        /// <summary>
        /// The qualified name is project file, then target, then component file. DevSystem is the
        /// target that WriteProject writes.
        /// </summary>
        private const string Name = "Test.lvproject::DevSystem::Library.gcomp";
        /// <summary>
        /// Index 0 is Library, a G library built into Builds, and the tests expect it to be the
        /// default configuration. Index 1 is Sources, a source distribution into Src.
        /// </summary>
        private const string Configurations = "<Configuration Name=\"Library\" Subtype=\"G Library\" OutputDirectory=\"Builds\"/>"
            + "<Configuration Name=\"Sources\" Subtype=\"Source\" OutputDirectory=\"Src\"/>";
        /// <summary>
        /// This body has one required Double input wired into a call of Missing.gvi. No test writes
        /// Missing.gvi, so every VI given this body is broken.
        /// </summary>
        private const string Broken = "<DataItem Name=\"x\" Type=\"Double\" Direction=\"Input\" Usage=\"Required\" Default=\"0\" Description=\"\"/>"
            + "<Call Target=\"Library.gcomp::Missing.gvi\"><Wire Terminal=\"x\" Source=\"x\"/></Call>";

        private readonly ComServerFixture _fixture;

        public ComponentTests(ComServerFixture fixture)
        {
            _fixture = fixture;
        }

        private ILVNXGComponent Open(string componentBody, params (string, string)[] vis)
        {
            // The tests look the component up under "This Computer", the name that reaches the
            // DevSystem target.
            return _fixture.Application.OpenProject(ComServerFixture.WriteProject(componentBody, vis)).GetComponent("This Computer", Name);
        }

        [Fact]
        public void GetComponentOpensItFromTheProjectAnItemAndAVI()
        {
            string path = ComServerFixture.WriteProject("<Namespace Name=\"Sub\"/>" + Configurations, ("Add.gvi", ProjectTests.Pass));
            var project = _fixture.Application.OpenProject(path);
            var component = project.GetComponent("This Computer", Name);
            Assert.Equal(Name, component.Name);
            Assert.Equal("Library", component.DefaultNamespace);
            Assert.Equal(Path.Combine(Path.GetDirectoryName(path), "Library", "Library.gcomp"), component.Path);
            Assert.Equal("Library", component.DefaultConfigurationName);
            Assert.Equal(component.Path, project.GetProjectItems().GetItemByName("Library.gcomp").GetComponent().Path);
            Assert.Equal(component.Path, project.GetVI(Name + "::Add.gvi").GetComponent().Path);
            // GetComponent also accepts the component's file path in place of its qualified name.
            Assert.Equal(component.Path, project.GetComponent("This Computer", component.Path).Path);

            // An unknown target name throws. The second call shows that "this computer" still gets
            // past the target lookup despite its case, and the missing component is then reported
            // under DevSystem.
            Assert.Contains("Unable to obtain TargetScope for Component under target - Nowhere", Assert.Throws<InvalidOperationException>(() => project.GetComponent("Nowhere", Name)).Message);
            Assert.Contains("Unable to obtain Component - Test.lvproject::DevSystem::Other.gcomp under target - DevSystem", Assert.Throws<InvalidOperationException>(() => project.GetComponent("this computer", "Test.lvproject::DevSystem::Other.gcomp")).Message);
        }

        [Fact]
        public void BuildWritesTheOutputThenIsUpToDateAndGivesTheDependencies()
        {
            var component = Open(Configurations + "<Dependency Package=\"ni-runtime\" Version=\"1.2.0\"/>", ("Add.gvi", ProjectTests.Pass));
            // The output file is Library.gll in the configuration's OutputDirectory beside the
            // component. GetBuildConfigurations below shows the same file name for the Debug
            // configuration.
            string output = Path.Combine(Path.GetDirectoryName(component.Path), "Builds", "Library.gll");
            // This build names Library explicitly. The dependency names and versions come from the
            // Dependency element added to componentBody.
            Assert.True(component.Build("Library", out string log, out string[] names, out string[] versions));
            Assert.True(File.Exists(output));
            Assert.Equal(string.Empty, log);
            Assert.Equal(new[] { "ni-runtime" }, names);
            Assert.Equal(new[] { "1.2.0" }, versions);

            // A second build with nothing changed logs only the up-to-date line and still reports
            // the dependencies.
            Assert.True(component.BuildDefaultConfiguration(out log, out names, out _));
            Assert.Equal("GLL Build upto date." + Environment.NewLine, log);
            Assert.Equal(new[] { "ni-runtime" }, names);
        }

        [Fact]
        public void BuildFailsWithAMessagePerBrokenVIAndOnAReadOnlyOutput()
        {
            var broken = Open(Configurations, ("Add.gvi", ProjectTests.Pass), ("B1.gvi", Broken), ("B2.gvi", Broken));
            // Two broken VIs sit beside one good VI, so the build returns false rather than
            // throwing.
            Assert.False(broken.BuildDefaultConfiguration(out string log, out _, out _));
            // RemoveEmptyEntries drops the empty piece after the final newline. That leaves the
            // "Error: " header plus one line per broken VI, in file order, each line ending with
            // its source file.
            var lines = log.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(3, lines.Length);
            Assert.Equal("Error: ", lines[0]);
            Assert.EndsWith("Source: B1.gvi", lines[1]);
            Assert.EndsWith("Source: B2.gvi", lines[2]);
            Assert.Contains("Missing.gvi", lines[1]);

            var good = Open(Configurations, ("Add.gvi", ProjectTests.Pass));
            Assert.True(good.BuildDefaultConfiguration(out _, out _, out _));
            // With the built file read-only, the next build can't overwrite it. That failure
            // throws instead of returning false.
            File.SetAttributes(Path.Combine(Path.GetDirectoryName(good.Path), "Builds", "Library.gll"), FileAttributes.ReadOnly);
            var error = Assert.Throws<InvalidOperationException>(() => good.BuildDefaultConfiguration(out _, out _, out _));
            Assert.Contains("the output path couldn't be written to", error.Message);
        }

        [Fact]
        public void SetDistrubutionTypeChangesTheIndexedConfigurationAndIsSavedWithTheComponent()
        {
            string path = ComServerFixture.WriteProject(Configurations, ("Add.gvi", ProjectTests.Pass));
            var component = _fixture.Application.OpenProject(path).GetComponent("This Computer", Name);
            // Indexes 0 and 1 are Library and Sources from Configurations, and here their types
            // are swapped. Index 2 lies past both configurations.
            component.SetDistrubutionType(0, LVNXGBuildOutputType.Source);
            component.SetDistrubutionType(1, LVNXGBuildOutputType.GLibrary);
            Assert.Throws<ArgumentOutOfRangeException>(() => component.SetDistrubutionType(2, LVNXGBuildOutputType.Executable));
            ProjectTests.CloseProject(_fixture, path);

            // Reopening after the close reads the types back, so the expected order is the one set
            // above, not the one written in Configurations.
            _fixture.Application.OpenProject(path).GetComponent("This Computer", Name).GetBuildConfigurations(out _, out LVNXGBuildOutputType[] types, out _, out _);
            Assert.Equal(new[] { LVNXGBuildOutputType.Source, LVNXGBuildOutputType.GLibrary }, types);
        }

        [Fact]
        public void GetBuildConfigurationsListsThemWithTheirOutputs()
        {
            // Debug is appended after the two shared configurations, so it comes third in every
            // returned array.
            var component = Open(Configurations + "<Configuration Name=\"Debug\" Subtype=\"G Library\" OutputDirectory=\"Debug\"/>", ("Add.gvi", ProjectTests.Pass));
            component.GetBuildConfigurations(out string[] names, out LVNXGBuildOutputType[] types, out string[] outputPaths, out string[] gllPaths);
            string builds = Path.Combine(Path.GetDirectoryName(component.Path), "Builds"), debug = Path.Combine(Path.GetDirectoryName(component.Path), "Debug");
            Assert.Equal(new[] { "Library", "Sources", "Debug" }, names);
            Assert.Equal(new[] { LVNXGBuildOutputType.GLibrary, LVNXGBuildOutputType.Source, LVNXGBuildOutputType.GLibrary }, types);
            // The Source configuration gives null for both paths. Each G library gives its output
            // folder and the Library.gll inside that folder.
            Assert.Equal(new[] { builds, null, debug }, outputPaths);
            Assert.Equal(new[] { Path.Combine(builds, "Library.gll"), null, Path.Combine(debug, "Library.gll") }, gllPaths);
        }
    }
}
