/*
 * Sets up one COM server instance for the whole "COM server" test collection and gives the tests a
 * way to write their own projects. The constructor builds a composition host from two assemblies
 * and runs every exported shell window initializer against it. Only after that does it ask COM for
 * an ILVNXGApplication, the way an outside automation client would. CreateInstance goes through
 * CoGetClassObject and IClassFactory, so it fails with the HRESULT COM returns if no class object
 * for ClassId is available. WriteProject shares no state with the rest: each call writes a fresh
 * project tree for one test to open.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using NationalInstruments.Composition;
using NationalInstruments.LVNXG.COMServer.ExternalCode;
using NationalInstruments.LVNXG.COMServer.Interfaces;
using NationalInstruments.Shell;
using Xunit;

namespace NationalInstruments.LVNXG.COMServer.Tests
{
    // LabVIEW NXG's part, once for all tests: the shell's host and its window initializers, which start the COM server.
    public sealed class ComServerFixture
    {
        /// <summary>
        /// This is the class id CreateInstance asks COM for, both here and for any test that calls
        /// CreateInstance directly.
        /// </summary>
        public static readonly Guid ClassId = new Guid("DC26CFDE-9DF1-4432-9584-F4B6726EB16C");
        private static readonly Guid IID_IClassFactory = new Guid("00000001-0000-0000-C000-000000000046");

        public ComServerFixture()
        {
            Host = CompositionHost.InitializeNew(typeof(LVNXGApplication).Assembly, typeof(CompositionHost).Assembly);
            foreach (var initializer in Host.GetExports<IShellWindowInitializer>())
            {
                // Each initializer gets its own DocumentEditSite over the same host. This step has
                // to run before Application is requested, because the class object CreateInstance
                // looks up comes from these initializers.
                initializer.Value.InitializeShellWindow(new DocumentEditSite(Host));
            }
            // This passes no outer object (IntPtr.Zero, so no aggregation) and asks for IUnknown.
            // The runtime then wraps the pointer and casts it to ILVNXGApplication.
            Application = (ILVNXGApplication)Marshal.GetObjectForIUnknown(CreateInstance(IntPtr.Zero, CommonGuids.IUnknown));
        }

        public CompositionHost Host { get; }

        public ILVNXGApplication Application { get; }

        [DllImport("ole32.dll")]
        private static extern int CoGetClassObject(ref Guid rclsid, uint dwClsContext, IntPtr pServerInfo, ref Guid riid, out IntPtr ppv);

        // The automation client's side: the class object from COM, then IClassFactory.CreateInstance.
        public static IntPtr CreateInstance(IntPtr outer, Guid iid)
        {
            // These are local copies because CoGetClassObject takes both GUIDs by ref, and a
            // static readonly field can't be passed by ref.
            var clsid = ClassId;
            var factoryIid = IID_IClassFactory;
            // A failing HRESULT becomes an exception here, so pFactory is only used after a
            // successful call.
            Marshal.ThrowExceptionForHR(CoGetClassObject(ref clsid, 4, IntPtr.Zero, ref factoryIid, out IntPtr pFactory));
            var factory = (IClassFactory)Marshal.GetObjectForIUnknown(pFactory);
            // The wrapper from GetObjectForIUnknown holds its own reference, so the one
            // CoGetClassObject handed out is released at once.
            Marshal.Release(pFactory);
            // The caller owns the returned interface pointer; a failure throws before anything is
            // returned.
            Marshal.ThrowExceptionForHR(factory.CreateInstance(outer, ref iid, out IntPtr instance));
            return instance;
        }

        // A new project folder: <folder>/Test.lvproject with target DevSystem and component Library/Library.gcomp holding the VIs.
        public static string WriteProject(string componentBody, params (string Name, string Body)[] vis)
        {
            // The new GUID in the folder name gives each call its own folder, so projects written
            // by different tests never collide.
            string folder = Path.Combine(Path.GetTempPath(), "lvnxg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "Library"));
            File.WriteAllText(Path.Combine(folder, "Test.lvproject"), "<Project><Target Name=\"DevSystem\" Kind=\"DevSystem\" Keywords=\"NativeTarget;DevSystem\"><Component Path=\"Library/Library.gcomp\"/></Target></Project>");
            string files = string.Empty;
            foreach (var vi in vis)
            {
                // files collects one File entry per VI; with no VIs the component holds only
                // componentBody.
                files += $"<File Path=\"{vi.Name}\"/>";
                File.WriteAllText(Path.Combine(folder, "Library", vi.Name), $"<VirtualInstrument Reentrancy=\"NonReentrant\" RunInWindow=\"false\" Description=\"\">{vi.Body}</VirtualInstrument>");
            }
            // componentBody goes after the File entries, so tests use it for namespaces,
            // configurations and dependencies.
            File.WriteAllText(Path.Combine(folder, "Library", "Library.gcomp"), $"<Component DefaultNamespace=\"Library\">{files}{componentBody}</Component>");
            // This returns the project file path, which is what OpenProject takes, rather than the
            // folder.
            return Path.Combine(folder, "Test.lvproject");
        }
    }

    /// <summary>
    /// Test classes marked [Collection("COM server")] receive this one ComServerFixture in their
    /// constructors. xUnit runs the tests of one collection one at a time, not in parallel.
    /// </summary>
    [CollectionDefinition("COM server")]
    public sealed class ComServerCollection : ICollectionFixture<ComServerFixture>
    {
    }
}
