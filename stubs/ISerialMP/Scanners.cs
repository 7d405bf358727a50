// Stand-in for ISerialMP's BLE and HID scanners: they find the simulated gauges in range and
// report them on ISerial.UIContext.
using ISerialMP.Interop;
using ISerialMP.Simulation;
using BLERecord = ISerialMP.Interop.NativeBLE.DeviceRecord;
using HIDRecord = ISerialMP.Interop.NativeHID.DeviceRecord;

namespace ISerialMP;

/// <summary>
/// Hears every gauge whose name starts with one of ScanFilters (all when empty), one advertising
/// packet per gauge every 100 ms; a gauge not heard for AdvertisementTimeout ms is reported lost.
/// </summary>
public class NativeBLE
{
    private readonly SimulatedGauge[] gauges;
    private CancellationTokenSource? scan;
    private Task? scanTask;

    public List<string> ScanFilters { get; } = [];
    public int AdvertisementTimeout { get; set; } = 10000;
    public bool ScannerRunning => scan != null;

    public event EventHandler<UniversalDeviceRecord>? NewDeviceDiscovered;
    public event EventHandler? BLEScanEnded;

    public NativeBLE(IEnumerable<SimulatedGauge> gauges)
    {
        this.gauges = gauges.ToArray();
    }

    public bool StartScanner()
    {
        if (scan != null) return false;
        scan = new CancellationTokenSource();
        CancellationToken token = scan.Token;
        scanTask = Task.Run(() => scanLoop(token));
        return true;
    }

    public void StopScanner()
    {
        if (scan == null) return;
        scan.Cancel();
        scanTask?.Wait();
        scan = null;
        ISerial.PostToUI(() => BLEScanEnded?.Invoke(this, EventArgs.Empty));
    }

    private async Task scanLoop(CancellationToken token)
    {
        var lastHeard = new Dictionary<SimulatedGauge, DateTime>();
        int packet = 0;
        while (!token.IsCancellationRequested)
        {
            foreach (SimulatedGauge g in gauges.Where(g => ScanFilters.Count == 0 || ScanFilters.Any(g.Name.StartsWith)))
            {
                if (g.Advertising)
                {
                    lastHeard[g] = DateTime.UtcNow;
                    var found = new BLERecord(g, DevicePresence.BLE_DeviceFound, g.Advertisement(packet % g.AdvertisingPackets));
                    ISerial.PostToUI(() => NewDeviceDiscovered?.Invoke(this, found));
                }
                else if (lastHeard.TryGetValue(g, out DateTime heard) && (DateTime.UtcNow - heard).TotalMilliseconds > AdvertisementTimeout)
                {
                    lastHeard.Remove(g);
                    var lost = new BLERecord(g, DevicePresence.BLE_DeviceLost, []);
                    ISerial.PostToUI(() => NewDeviceDiscovered?.Invoke(this, lost));
                }
            }
            packet++;
            try { await Task.Delay(100, token); } catch (OperationCanceledException) { }
        }
    }
}

/// <summary>
/// Enumerates the gauges plugged in over USB HID whose VID/PID is in ScanFilters.
/// </summary>
public class NativeHID
{
    private readonly SimulatedGauge[] gauges;

    public List<VidPidPair> ScanFilters { get; } = [];
    public event EventHandler<UniversalDeviceRecord>? NewDeviceDiscovered;

    public NativeHID(IEnumerable<SimulatedGauge> gauges)
    {
        this.gauges = gauges.ToArray();
    }

    public void StartScanner()
    {
        foreach (SimulatedGauge g in gauges.Where(g => ScanFilters.Contains(g.UsbId)))
        {
            var found = new HIDRecord(g, DevicePresence.HID_DeviceFound);
            ISerial.PostToUI(() => NewDeviceDiscovered?.Invoke(this, found));
        }
    }

    public void StopScanner() { }
}

/// <summary>
/// The platform's radios: gauges linked over USB HID are found by HID, the rest by BLE.
/// </summary>
public class SimulatedPlatform : INative
{
    public NativeBLE BLE { get; }
    public NativeHID HID { get; }

    public SimulatedPlatform(params SimulatedGauge[] gauges)
    {
        BLE = new NativeBLE(gauges.Where(g => g.Link != IType.HID));
        HID = new NativeHID(gauges.Where(g => g.Link == IType.HID));
    }
}
