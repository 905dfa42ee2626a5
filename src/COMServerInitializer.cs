/*
 * Starts the COM server when a shell window is initialized. The host manager is fetched from the
 * window's host on first use, and the shared COMServer export is taken from the first host.
 * Initialize then runs after the method continues on a background thread.
 */
using System.ComponentModel.Composition;
using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.Shell;

namespace NationalInstruments.LVNXG.COMServer
{
    [Export(typeof(IShellWindowInitializer))]
    [PartMetadata("RootContainer", "")]
    internal class COMServerInitializer : IShellWindowInitializer
    {
        /// <summary>
        /// This is null while HostManager has not been set.
        /// </summary>
        internal static ICompositionHost LastHost { get { return HostManager?.GetFirstHost(null); } }

        internal static ICompositionHostManager HostManager { get; set; }

        public async void InitializeShellWindow(DocumentEditSite editSite)
        {
            if (HostManager == null)
                HostManager = editSite.Host.GetSharedExportedValue<ICompositionHostManager>();

            var com = LastHost.GetSharedExportedValue<COMServer>();
            await LastHost.ContinueOnBackground(ActivityHelpers.CurrentThreadPriority.Priority, nameof(InitializeShellWindow));
            com.Initialize();
        }

        public void CleanUpInitializer(DocumentEditSite editSite)
        {
            // Intentionally empty.
        }
    }
}
