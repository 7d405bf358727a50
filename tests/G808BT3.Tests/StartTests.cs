/*
 * Starts the real app through the test host and checks the start-up wiring: window size limits,
 * the native interop service shared with the page, BLE and HID scan filters, the advertisement
 * timeout and a version text. It then reports a tablet device through reflection, opens a second
 * window and checks the wider size and the wide-layout flag. The finally block restores the device
 * and flag so that later tests see the narrow layout.
 */
using System.Reflection;
using G808BT3.Host;
using ISerialMP;

namespace G808BT3.Tests;

public class StartTests
{
    [Fact]
    public void A1_Start()
    {
        HostPlatform.Run(() =>
        {
            var (window, page) = HostPlatform.OpenWindow(HostPlatform.Start(MauiProgram.CreateMauiApp()));

            // On a non-tablet device the window is fixed at 440 by 800, with minimum and maximum
            // equal.
            Assert.Equal((440d, 800d, 440d, 800d), (window.MinimumWidth, window.MinimumHeight, window.MaximumWidth, window.MaximumHeight));
            Assert.False(CurrentDevice.WideUI);
            Assert.Same(IPlatformApplication.Current!.Services.GetService<ISerialMP.Interop.INative>(), page.Native);
            Assert.Equal(["G808", "G812"], page.Native.BLE.ScanFilters);
            Assert.Contains(VidPidPair.STM_HID_CubeMX, page.Native.HID.ScanFilters);
            Assert.Equal(10000, page.Native.BLE.AdvertisementTimeout);
            Assert.Contains("0.0.E", HostPlatform.VisibleTexts(page));
            Assert.Same(page, MainPage.Page);
            ((IWindow)window).Destroying();

            setDevice(new Tablet());
            try
            {
                var (wide, _) = HostPlatform.OpenWindow((Application)IPlatformApplication.Current.Application);
                Assert.Equal((1200d, 800d), (wide.MaximumWidth, wide.MaximumHeight));
                Assert.True(CurrentDevice.WideUI);
            }
            finally
            {
                setDevice(null);
                CurrentDevice.WideUI = false;
            }
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Calls DeviceInfo's non-public static SetCurrent through reflection to replace the device the
    /// app sees.
    /// </summary>
    private static void setDevice(IDeviceInfo? device) =>
        typeof(DeviceInfo).GetMethod("SetCurrent", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [device]);

    private class Tablet : IDeviceInfo
    {
        public string Model => "";
        public string Manufacturer => "";
        public string Name => "";
        public string VersionString => "";
        public Version Version => new();
        public DevicePlatform Platform => DevicePlatform.Unknown;
        public DeviceIdiom Idiom => DeviceIdiom.Tablet;
        public DeviceType DeviceType => DeviceType.Virtual;
    }
}
