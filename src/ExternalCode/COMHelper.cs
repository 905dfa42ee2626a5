/*
 * Declares the COM class-factory interface and the HRESULTs and interface IDs a factory works
 * with. It also registers or unregisters a .NET class as a local COM server by writing
 * HKEY_CLASSES_ROOT directly: CLSID\{guid} with LocalServer32 and ProgId subkeys, plus a
 * ProgId\CLSID key pointing back.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace NationalInstruments.LVNXG.COMServer.ExternalCode
{
    [ComImport, Guid("00000001-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IClassFactory
    {
        /// <summary>
        /// PreserveSig hands the HRESULT back to the caller instead of turning failures into
        /// exceptions.
        /// </summary>
        [PreserveSig]
        int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject);

        [PreserveSig]
        int LockServer(bool fLock);
    }

    public static class CoreHResults
    {
        public const int S_OK = 0;
        public const int E_NOINTERFACE = unchecked((int)0x80004002);
        public const int CLASS_E_NOAGGREGATION = unchecked((int)0x80040110);
    }

    public static class CommonGuids
    {
        public static readonly Guid IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
        public static readonly Guid IDispatch = new Guid("00020400-0000-0000-C000-000000000046");
    }

    /// <summary>
    /// Registers a class as regasm does, but for a local (out-of-process) server: LocalServer32 instead of InprocServer32.
    /// </summary>
    internal static class COMHelper
    {
        internal static void RegasmRegisterLocalServer(Type t)
        {
            // Registry form of the GUID, with braces and upper case, e.g. {ABCDEF01-...}.
            var clsid = t.GUID.ToString("B").ToUpperInvariant();
            var progId = Marshal.GenerateProgIdForType(t);
            using (var key = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + clsid))
            {
                key.SetValue(string.Empty, t.FullName);
                // Drops any in-process entry so COM can only start the executable; false tolerates
                // a missing key.
                key.DeleteSubKeyTree("InprocServer32", false);
                using (var server = key.CreateSubKey("LocalServer32"))
                {
                    // The assembly's own file path is what COM runs to start the server.
                    server.SetValue(string.Empty, t.Assembly.Location);
                }
                using (var progIdKey = key.CreateSubKey("ProgId"))
                {
                    progIdKey.SetValue(string.Empty, progId);
                }
            }
            using (var key = Registry.ClassesRoot.CreateSubKey(progId + @"\CLSID"))
            {
                key.SetValue(string.Empty, clsid);
            }
        }

        internal static void RegasmUnregisterLocalServer(Type t)
        {
            // Missing keys are ignored, so unregistering twice, or before registering, does not
            // throw.
            Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + t.GUID.ToString("B").ToUpperInvariant(), false);
            Registry.ClassesRoot.DeleteSubKeyTree(Marshal.GenerateProgIdForType(t), false);
        }
    }
}
