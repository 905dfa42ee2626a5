/*
 * Tests how the COM server starts: the application object it exposes, how the class factory
 * answers CreateInstance requests, and how registration writes and removes the class's registry
 * keys.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using NationalInstruments.LVNXG.COMServer.ExternalCode;
using NationalInstruments.LVNXG.COMServer.Interfaces;
using Xunit;

namespace NationalInstruments.LVNXG.COMServer.Tests
{
    [Collection("COM server")]
    public class StartTests
    {
        private readonly ComServerFixture _fixture;

        public StartTests(ComServerFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void TheStartRegistersTheFactoryAndAClientGetsAWorkingApplication()
        {
            var app = _fixture.Application;
            Assert.True(app.IsValid);
            Assert.True(Guid.TryParse(app.UniqueID, out _));
            // UniqueID must parse as a GUID and give the same value on every read.
            Assert.Equal(app.UniqueID, app.UniqueID);
            Assert.Equal(new Version(1, 0, 0, 0).ToString(), app.Version);
            var plugins = app.GetPlugins();
            Assert.NotNull(plugins.GetTestStandNXGCOMPlugin());
            Assert.NotNull(plugins.GetVisionNXGCOMPlugin());
            Assert.Throws<NotSupportedException>(() => app.CloseProject("any.lvproject"));
        }

        [Fact]
        public void TheFactoryGivesTheApplicationInterfaceAndRefusesAggregationAndAnUnknownInterface()
        {
            // A null outer pointer together with the application interface's GUID asks the factory
            // for an ordinary instance.
            var app = (ILVNXGApplication)Marshal.GetObjectForIUnknown(ComServerFixture.CreateInstance(IntPtr.Zero, typeof(ILVNXGApplication).GUID));
            Assert.True(app.IsValid);
            // Any non-null outer pointer, here 1, asks for aggregation, which the factory refuses.
            var aggregation = Assert.Throws<COMException>(() => ComServerFixture.CreateInstance(new IntPtr(1), CommonGuids.IUnknown));
            Assert.Equal(CoreHResults.CLASS_E_NOAGGREGATION, aggregation.HResult);
            // ThrowsAny is used because only the HRESULT is checked, not the exception type.
            var unknown = Assert.ThrowsAny<Exception>(() => ComServerFixture.CreateInstance(IntPtr.Zero, Guid.NewGuid()));
            Assert.Equal(CoreHResults.E_NOINTERFACE, unknown.HResult);
        }

        [Fact]
        public void RegisterWritesTheLocalServerAndUnregisterRemovesIt()
        {
            // The CLSID key uses the braced, upper-case form of the class GUID.
            string key = @"CLSID\" + ComServerFixture.ClassId.ToString("B").ToUpperInvariant();
            LVNXGApplication.Register(typeof(LVNXGApplication));
            using (var server = Registry.ClassesRoot.OpenSubKey(key + @"\LocalServer32"))
            {
                Assert.Equal(typeof(LVNXGApplication).Assembly.Location, server.GetValue(string.Empty));
            }
            LVNXGApplication.Unregister(typeof(LVNXGApplication));
            // Unregister removes the whole CLSID key, not just LocalServer32.
            Assert.Null(Registry.ClassesRoot.OpenSubKey(key));
        }
    }
}
