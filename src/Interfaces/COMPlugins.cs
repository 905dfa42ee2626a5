/*
 * Hands out the TestStand and Vision utility objects to COM callers as IUnknown pointers. Each
 * object is resolved lazily from the host's MEF exports and cached in the matching import
 * property. A property may already be filled by MEF composition. When it is null, the getter asks
 * COMServerInitializer.LastHost, so that host must be set before either getter runs.
 */
using System.ComponentModel.Composition;
using System.Linq;
using System.Runtime.InteropServices;
using NationalInstruments.TestStandCOMPlugin.Interfaces;
using NationalInstruments.VisionCOMPlugin.Interfaces;

namespace NationalInstruments.LVNXG.COMServer.Interfaces
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid(COMPlugins.ClassId)]
    [ComVisible(true)]
    internal sealed class COMPlugins : ILVNXGCOMPlugins
    {
        internal const string ClassId = "7E553F53-7C11-4AB6-9C5F-9724A6101E4B";
        internal const string InterfaceId = "60F59BBC-42E6-409C-A94C-AC0EAC2EA9F7";

        #region Imports
        /// <summary>
        /// Imports the <see cref="IVisionNXGUtilities"/> instance. Only one instance should exist in the current
        /// MEF container.
        /// </summary>
        [Import(typeof(IVisionNXGUtilities))]
        internal IVisionNXGUtilities VisionNxgUtilities { get; set; }

        /// <summary>
        /// Imports the <see cref="ITestStandNXGUtilities"/> instance. Only one instance should exist in the current
        /// MEF container.
        /// </summary>
        [Import(typeof(ITestStandNXGUtilities))]
        internal ITestStandNXGUtilities TestStandNxgUtilities { get; set; }

        #endregion

        #region ILVNXGCOMPlugins Members

        [return: MarshalAs(UnmanagedType.IUnknown)]
        public object GetTestStandNXGCOMPlugin()
        {
            // Takes the first export, and First throws when the host has no export of this type.
            // The result is stored so later calls skip the lookup.
            return TestStandNxgUtilities ?? (TestStandNxgUtilities = COMServerInitializer.LastHost.GetExports<ITestStandNXGUtilities>().First().Value);
        }

        [return: MarshalAs(UnmanagedType.IUnknown)]
        public object GetVisionNXGCOMPlugin()
        {
            return VisionNxgUtilities ??
                   (VisionNxgUtilities =
                    COMServerInitializer.LastHost.GetExports<IVisionNXGUtilities>().First().Value);
        }

        #endregion


    }
}
