/*
 * Wraps a discovered device record for a bindable list, pairing it with a packet parsed from the
 * record and a selection flag. The constructor picks the packet source by record type, Description
 * joins the record's description with the packet's serial, and the Update overloads swap in newer
 * data and raise change notifications so a bound view refreshes. Equality follows the device
 * record alone.
 */
using System;
using System.Linq;

using ISerialMP;
using ISerialMP.Interop.NativeBLE;
using ISerialMP.Interop.NativeHID;

using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace G808BT3Sys
{
    public class UIRecord: INotifyPropertyChanged
    {
        private Boolean selected;

        public UniversalDeviceRecord DeviceRecord { get; protected set; }

        public BLEPacket BLEPacket { get; protected set; }
        public IType PortType { get { return DeviceRecord.PortType; } }

        
        public Boolean IsSelected
        {
            get
            {
                return selected;
            }
            set
            {
                selected = value;
                OnPropertyChanged("IsSelected");
            }
            
        }

        public String Description { get { return getDescription(); } }


        

        public UIRecord(UniversalDeviceRecord r)
        {
            DeviceRecord = r;
            // BLE records are checked first and feed the packet their manufacturer data bytes, HID
            // records feed it their description text, and any other record type gets a packet
            // built from an empty byte array.
            if (DeviceRecord is ISerialMP.Interop.NativeBLE.DeviceRecord bleRecord)
            {
                BLEPacket = new BLEPacket(bleRecord.ManufacturerData.ToArray());
                return;
            }
            if (DeviceRecord is ISerialMP.Interop.NativeHID.DeviceRecord hidRecord)
            {
                BLEPacket = new BLEPacket(hidRecord.Description);
                return;
            }

            BLEPacket = new BLEPacket(new byte[0]);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected String getDescription()
        {
            // Keeps only the text before the first space, so "Gauge 808" becomes "Gauge SN: "
            // followed by the serial.
            return DeviceRecord.Description.Split(' ')[0] + " SN: " + BLEPacket.Serial;
        }

        /// <summary>
        /// Only the device record is replaced; the existing packet object stays in place, and
        /// listeners are told to re-read both BLEPacket and Description.
        /// </summary>
        public void Update(ISerialMP.Interop.NativeBLE.DeviceRecord r)
        {
            DeviceRecord = r;
            OnPropertyChanged("BLEPacket");
            OnPropertyChanged("Description");
        }

        /// <summary>
        /// The existing packet object is passed the other record's packet rather than swapped out,
        /// so anything already holding it keeps the same instance.
        /// </summary>
        public void Update(UIRecord r)
        {
            DeviceRecord = r.DeviceRecord;
            BLEPacket.Update(r.BLEPacket);
            OnPropertyChanged("BLEPacket");
            OnPropertyChanged("Description");
        }

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Two wrappers are equal when their device records are equal, and GetHashCode follows the
        /// same record, so a list or set finds a re-discovered device through a new wrapper.
        /// </summary>
        public override bool Equals(object? obj)
        {
            UIRecord r = obj as UIRecord;
            if (r == null) return false;

            return DeviceRecord.Equals(r.DeviceRecord);
        }

        public override int GetHashCode()
        {
            return DeviceRecord.GetHashCode();
        }
    }
}
