// Stand-in for ISerialMP's device records and its platform interface (INative); a record found by
// the stand-in scanners points at the simulated gauge behind it.
using ISerialMP.Simulation;

namespace ISerialMP
{
    /// <summary>
    /// One scanner event about one device. Two records are equal when they name the same device.
    /// </summary>
    public abstract class UniversalDeviceRecord
    {
        public SimulatedGauge Device { get; }
        public IType PortType { get; }
        public DevicePresence DeviceEvent { get; }
        public string Description => Device.Name;
        public abstract ISerial MakePort { get; }

        protected UniversalDeviceRecord(SimulatedGauge device, IType portType, DevicePresence deviceEvent)
        {
            Device = device;
            PortType = portType;
            DeviceEvent = deviceEvent;
        }

        public override bool Equals(object? obj) =>
            obj is UniversalDeviceRecord r && r.GetType() == GetType() && r.Device == Device;

        public override int GetHashCode() => Device.GetHashCode();
    }

    public record VidPidPair(ushort Vid, ushort Pid)
    {
        public static readonly VidPidPair STM_HID_CubeMX = new(0x0483, 0x5750);
    }
}

namespace ISerialMP.Interop
{
    public interface INative
    {
        global::ISerialMP.NativeBLE BLE { get; }
        global::ISerialMP.NativeHID HID { get; }
    }
}

namespace ISerialMP.Interop.NativeBLE
{
    /// <summary>
    /// A BLE device heard advertising; its port is serial over BLE.
    /// </summary>
    public class DeviceRecord : UniversalDeviceRecord
    {
        public List<byte> ManufacturerData { get; }

        public DeviceRecord(SimulatedGauge device, DevicePresence deviceEvent, byte[] manufacturerData)
            : base(device, device.Link, deviceEvent)
        {
            ManufacturerData = [.. manufacturerData];
        }

        public override ISerial MakePort => new SimulatedPort(Device, IType.SERIAL);
    }
}

namespace ISerialMP.Interop.NativeHID
{
    public class DeviceRecord : UniversalDeviceRecord
    {
        public DeviceRecord(SimulatedGauge device, DevicePresence deviceEvent)
            : base(device, IType.HID, deviceEvent) { }

        public override ISerial MakePort => new SimulatedPort(Device, IType.HID);
    }
}
