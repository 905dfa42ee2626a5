/*
 * Starts LabVIEW NXG in-process by composing the shell and running every shell window initializer.
 * It then acts as its own COM client: it gets the application's class object from a local server
 * and creates the application through IClassFactory. From there it uses only the COM interfaces to
 * print the application's identity and plug-ins, list the sample project's items, run a VI with
 * set inputs and print each output through Show. Any failed HRESULT is thrown as an exception, so
 * Main returns 0 only when every step succeeds.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using NationalInstruments.Composition;
using NationalInstruments.LVNXG.COMServer.ExternalCode;
using NationalInstruments.LVNXG.COMServer.Interfaces;
using NationalInstruments.Shell;

// Plays LabVIEW NXG (opens the shell window, which starts the COM server) and then an automation client.
internal static class Program
{
    /// <summary>
    /// CLSCTX_LOCAL_SERVER: only a class object registered for local-server activation is accepted,
    /// and in-process (InprocServer32) servers are not tried.
    /// </summary>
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
        // Reading Value creates each initializer, and all of them share the one edit site.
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
        // The RCW holds its own reference to the factory, so the reference handed out by
        // CoGetClassObject is released here; skipping this would leave the factory's count one too
        // high.
        Marshal.Release(pFactory);
        iid = IID_IUnknown;
        // A null outer object asks for no aggregation. Only IUnknown is requested, and the cast
        // below then queries for ILVNXGApplication, throwing InvalidCastException if the object
        // lacks it.
        Marshal.ThrowExceptionForHR(factory.CreateInstance(IntPtr.Zero, ref iid, out IntPtr pApp));
        var app = (ILVNXGApplication)Marshal.GetObjectForIUnknown(pApp);
        Marshal.Release(pApp);

        Console.WriteLine("UniqueID:  " + app.UniqueID);
        Console.WriteLine("Version:   " + app.Version);
        var plugins = app.GetPlugins();
        Console.WriteLine("TestStand: " + plugins.GetTestStandNXGCOMPlugin());
        Console.WriteLine("Vision:    " + plugins.GetVisionNXGCOMPlugin());

        // The sample project (copied beside the example by its build): its items, then a VI run with the client's inputs.
        var project = app.OpenProject(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleProject", "Sample.lvproject"));
        Console.WriteLine("Project:   " + project.Name);
        var items = project.GetProjectItems();
        for (int i = 0; i < items.Count; i++)
        {
            var item = items.GetItem(i);
            Console.WriteLine($"  {item.Type,-9} {item.URLAbsQualifiedName} on {item.TargetName}");
        }

        var vi = project.GetVI("Sample.lvproject::DevSystem::Library.gcomp::Echo.gvi");
        // Each input is found by name and cast to the item kind it must be, and a wrong kind
        // throws InvalidCastException. In the Point cluster only y is set, so x keeps whatever
        // value the collection already held.
        var inputs = vi.GetInputDataItemCollection();
        ((ILVNXGNumberDataItem)inputs.GetNthSubPropertyByName("Number")).SetDouble(42.5);
        ((ILVNXGNumberDataItem)inputs.GetNthSubPropertyByName("Count")).SetInt64(7);
        ((ILVNXGStringDataItem)inputs.GetNthSubPropertyByName("Text")).SetStringValue("from the client");
        ((ILVNXGArrayDataItem)inputs.GetNthSubPropertyByName("Values")).SetDoubleArray(new[] { 1.25, 2.5, 3.75 });
        ((ILVNXGNumberDataItem)((ILVNXGClusterDataItem)inputs.GetNthSubPropertyByName("Point")).GetNthSubPropertyByName("y")).SetDouble(-8);
        // LVNXGShowFrontPanelOptions declares no members, so its default is 0; false means no
        // break on entry.
        var outputs = vi.ExecuteVI(inputs, default(LVNXGShowFrontPanelOptions), false);
        Console.WriteLine("Executed " + vi.Name + ":");
        for (int i = 0; i < outputs.NumItems; i++)
        {
            Console.WriteLine($"  {outputs.GetNthSubPropertyName(i)} = {Show(outputs.GetNthSubProperty(i))}");
        }
        // Runs after every output has been formatted, so no output is read after the VI's runtime
        // references are cleaned up.
        vi.CleanupRuntimeReferences();
        return 0;
    }

    /// <summary>
    /// Formats one data item by the first interface it answers to, recursing into clusters; the
    /// case order decides items that support several interfaces.
    /// </summary>
    private static string Show(ILVNXGDataItem item)
    {
        switch (item)
        {
            case ILVNXGNumberDataItem number:
                // Every number is read as a double with the invariant culture, so 42.5 prints as
                // 42.5 even where the decimal separator is a comma.
                return number.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);
            case ILVNXGBooleanDataItem boolean:
                return boolean.GetBooleanValue().ToString();
            case ILVNXGStringDataItem text:
                return text.GetStringValue();
            case ILVNXGEnumDataItem enumeration:
                enumeration.GetEnumValues(out string[] names);
                // The enum's value indexes its name list: value 2 with names {A, B, C} gives C,
                // and a value past the end throws IndexOutOfRangeException.
                return names[enumeration.GetEnumValue()];
            case ILVNXGClusterDataItem cluster:
                return "{" + string.Join(", ", Enumerable.Range(0, cluster.NumItems).Select(i => cluster.GetNthSubPropertyName(i) + ": " + Show(cluster.GetNthSubProperty(i)))) + "}";
            case ILVNXGArrayDataItem array:
                // Only double arrays are handled, and string.Join formats their elements with the
                // current culture, unlike the numbers above.
                return "[" + string.Join(", ", array.GetDoubleArray()) + "]";
            default:
                return item.DataItemType.ToString();
        }
    }
}
