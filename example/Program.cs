using System;
using System.Runtime.InteropServices;
using NationalInstruments.Composition;
using NationalInstruments.LVNXG.COMServer.ExternalCode;
using NationalInstruments.LVNXG.COMServer.Interfaces;
using NationalInstruments.Shell;

// Plays LabVIEW NXG (opens the shell window, which starts the COM server) and then an automation client.
internal static class Program
{
    private const uint ClsctxLocalServer = 4;
    private static readonly Guid LVNXGApplicationClassId = new Guid("DC26CFDE-9DF1-4432-9584-F4B6726EB16C");
    private static readonly Guid IID_IClassFactory = new Guid("00000001-0000-0000-C000-000000000046");
    private static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");

    [DllImport("ole32.dll")]
    private static extern int CoGetClassObject(ref Guid rclsid, uint dwClsContext, IntPtr pServerInfo, ref Guid riid, out IntPtr ppv);

    private static int Main()
    {
        // LabVIEW NXG: the shell's composition host, then every shell window initializer (ours starts the COM server).
        var host = CompositionHost.InitializeNew(typeof(LVNXGApplication).Assembly, typeof(CompositionHost).Assembly);
        var editSite = new DocumentEditSite(host);
        foreach (var initializer in host.GetExports<IShellWindowInitializer>())
        {
            initializer.Value.InitializeShellWindow(editSite);
        }

        // The automation client: class object from COM, then the application through IClassFactory.
        var clsid = LVNXGApplicationClassId;
        var iid = IID_IClassFactory;
        int hr = CoGetClassObject(ref clsid, ClsctxLocalServer, IntPtr.Zero, ref iid, out IntPtr pFactory);
        Marshal.ThrowExceptionForHR(hr);
        var factory = (IClassFactory)Marshal.GetObjectForIUnknown(pFactory);
        Marshal.Release(pFactory);
        iid = IID_IUnknown;
        Marshal.ThrowExceptionForHR(factory.CreateInstance(IntPtr.Zero, ref iid, out IntPtr pApp));
        var app = (ILVNXGApplication)Marshal.GetObjectForIUnknown(pApp);
        Marshal.Release(pApp);

        Console.WriteLine("UniqueID:  " + app.UniqueID);
        Console.WriteLine("Version:   " + app.Version);
        var plugins = app.GetPlugins();
        Console.WriteLine("TestStand: " + plugins.GetTestStandNXGCOMPlugin());
        Console.WriteLine("Vision:    " + plugins.GetVisionNXGCOMPlugin());
        return 0;
    }
}
