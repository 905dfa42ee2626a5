/*
 * Registers the LVNXGApplication class factory as a local COM server and keeps it running.
 * Initialize uses a flag, tested and set under a lock, so the server starts once. StartCOMServer
 * then registers the factory suspended, resumes it and starts a periodic garbage-collection timer.
 * If starting fails, the error is logged and Cleanup revokes the registration, disposes the timer
 * and clears the flag so that a later call may retry.
 */
using System;
using System.ComponentModel.Composition;
using System.Runtime.InteropServices;
using System.Threading;
using NationalInstruments.LVNXG.COMServer.ExternalCode;
using NationalInstruments.LVNXG.COMServer.Interfaces;

namespace NationalInstruments.LVNXG.COMServer
{
    [Export(typeof(COMServer))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [PartMetadata("RootContainer", "")]
    internal sealed class COMServer : IDisposable
    {
        public static COMServer Instance { get; } = new COMServer();

        private readonly object _syncRoot = new object();
        private bool _bRunning = false;
        private uint _nMainThreadId = 0;
        private Timer _gcTimer;
        private uint _cookieCOMServer = 0;
        private COMServer()
        {
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // A zero cookie means registration never succeeded, so there is nothing to revoke.
                if (_cookieCOMServer != 0)
                {
                    NativeMethods.CoRevokeClassObject(_cookieCOMServer);
                }
                if (_gcTimer != null)
                {
                    _gcTimer.Dispose();
                }
            }
        }

        /// <summary>
        /// Timer callback, run on a thread-pool thread every 5 seconds (see StartCOMServer); the
        /// state argument is not used.
        /// </summary>
        private static void GarbageCollect(object stateInfo)
        {
            GC.Collect();
        }

        /// <summary>
        /// Only one caller proceeds: the flag is tested and set under _syncRoot, so any further
        /// call returns at once while the server is starting or running.
        /// </summary>
        internal void Initialize()
        {
            lock (_syncRoot)
            {
                if (_bRunning)
                    return;
                else
                    _bRunning = true;
            }
            // Errors are written to the console rather than rethrown; Cleanup then clears the flag
            // so that a later Initialize can try again.
            try
            {
                StartCOMServer();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Cleanup();
            }
        }

        private void Cleanup()
        {
            _bRunning = false;
            StopCOMServer();
        }

        #region Private Methods

        private void StopCOMServer()
        {
            if (_cookieCOMServer != 0)
            {
                NativeMethods.CoRevokeClassObject(_cookieCOMServer);
            }
            if (_gcTimer != null)
            {
                _gcTimer.Dispose();
            }
            Thread.Sleep(1000);
        }

        private void StartCOMServer()
        {
            var lvNXGAppGuid = new Guid(LVNXGApplication.ClassId);
            // MULTIPLEUSE lets one factory registration serve every client, while SUSPENDED keeps
            // activation requests from being served until CoResumeClassObjects below.
            int hr = NativeMethods.CoRegisterClassObject(ref lvNXGAppGuid, new LVNXGApplicationClassFactory(), CLSCTX.LOCAL_SERVER,
                REGCLS.MULTIPLEUSE | REGCLS.SUSPENDED, out _cookieCOMServer);
            if (hr != 0)
            {
                throw new ApplicationException("CoRegisterClassObject failed w/err 0x" + hr.ToString("X"));
            }

            // If resuming fails, the registration made above is revoked before throwing.
            hr = NativeMethods.CoResumeClassObjects();
            if (hr != 0)
            {
                if (_cookieCOMServer != 0)
                {
                    NativeMethods.CoRevokeClassObject(_cookieCOMServer);
                }
                throw new ApplicationException("CoResumeClassObjects failed w/err 0x" + hr.ToString("X"));
            }
            _nMainThreadId = NativeMethods.GetCurrentThreadId();

            // The first collection runs after 5000 ms, then every 5000 ms until the timer is
            // disposed.
            _gcTimer = new Timer(GarbageCollect, null, 5000, 5000);
        }
        #endregion
    }
}
