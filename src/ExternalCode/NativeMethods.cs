/*
 * Declares the Win32 entry points for publishing COM class factories from an out-of-process server
 * and for bringing a window to the front. CoRegisterClassObject returns an HRESULT and passes back
 * a cookie in lpdwRegister, and CoRevokeClassObject needs that cookie to withdraw the
 * registration.
 */
using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.LVNXG.COMServer.ExternalCode
{
    internal static class NativeMethods
    {
        /// <summary>
        /// This ShowWindowAsync command restores a minimized window, which is the state IsIconic
        /// reports.
        /// </summary>
        internal const int SW_RESTORE = 9;

        [DllImport("ole32.dll")]
        internal static extern int CoRegisterClassObject(ref Guid rclsid, [MarshalAs(UnmanagedType.IUnknown)] object pUnk, CLSCTX dwClsContext, REGCLS flags, out uint lpdwRegister);

        [DllImport("ole32.dll")]
        internal static extern int CoResumeClassObjects();

        [DllImport("ole32.dll")]
        internal static extern int CoRevokeClassObject(uint dwRegister);

        [DllImport("kernel32.dll")]
        internal static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);
    }

    public enum CLSCTX : uint
    {
        LOCAL_SERVER = 0x4
    }

    [Flags]
    public enum REGCLS : uint
    {
        MULTIPLEUSE = 1,
        /// <summary>
        /// Factories registered with this flag stay inactive until CoResumeClassObjects is called.
        /// </summary>
        SUSPENDED = 4
    }
}
