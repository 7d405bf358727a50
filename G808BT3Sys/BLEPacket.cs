/*
 * Decodes one BLE advertisement that carries readings for two of eight tank slots, and merges such
 * packets into one eight-slot state. The byte-array constructor fills only the slot pair picked by
 * the first byte. Update copies that pair, the serial and the device flags into another instance,
 * which collects all four pairs over several packets. The TankNString properties format a slot on
 * demand, and reading any of them also refreshes the bootloader and extended flags.
 */
using System;
using System.Linq;
using System.Text;
using ISerialMP;

namespace G808BT3Sys
{
    public class BLEPacket
    {

        // 
        // ADVERTISING PACKET PAYLOAD GUIDE
        //
        // The payload contains the complete state of the device.
        //
        // Volume Tanks are sent as Little Endian Float singles
        // Levels are sent as Int32 with various values sent.
        // Each int has modifier bits.  Little Endian
        // 

        public bool RiseAlarm_Permit { get; protected set; } = false;
        public bool WarningAlarm_Horn { get; protected set; } = false;
        public bool warningAlarm_SS { get; protected set; } = false;
        public bool BLEFlag { get; protected set; } = false;
        public bool TemperatureAlarm { get; protected set; } = false;
        public bool Celsius_nFahrenheit { get; protected set; } = false;
        public bool IsValid { get; protected set; }
        public bool IsExtended { get; protected set; }
        public bool IsNotInBootloader { get; protected set; }

        public float[] Volume { get; protected set; } = new float[8];
        public float[] Temperature { get; protected set; } = new float[8];

        public int[] Level { get; protected set; } = new int[8];
        /// <summary>
        /// -1 marks a slot with no data. getTankStatusLine sends any negative state to
        /// GetExceptionString instead of formatting readings.
        /// </summary>
        public int[] BarState { get; protected set; } = [-1, -1, -1, -1, -1, -1, -1, -1];
        public int[] LevelMode { get; protected set; } = new int[8];
        public string Serial { get; protected set; } = ("-1");
        public byte[] VolUnits { get; protected set; } = new byte[8];

        public string Tank0String => getTankStatusLine(0);
        public string Tank1String => getTankStatusLine(1);
        public string Tank2String => getTankStatusLine(2);
        public string Tank3String => getTankStatusLine(3);
        public string Tank4String => getTankStatusLine(4);
        public string Tank5String => getTankStatusLine(5);
        public string Tank6String => getTankStatusLine(6);
        public string Tank7String => getTankStatusLine(7);

        /// <summary>
        /// Stays -1 unless the byte-array constructor accepts the data, and Update copies no slot
        /// data from a packet whose id is still -1.
        /// </summary>
        protected int packetId = -1;

        /// <summary>
        /// Before formatting, this scans every slot: if any holds the Bootloader state,
        /// IsNotInBootloader becomes false and IsExtended is cleared. A slot with state 0 or above
        /// prints volume, unit and level text. Only state 0 adds temperature, with °F when
        /// Celsius_nFahrenheit is set and °C otherwise.
        /// </summary>
        public string getTankStatusLine(int tank)
        {
            bool isBootloader = false;
            for (int i = 0; i < BarState.Length; i++) isBootloader |= BarState[i] == (int)SBar.State.Bootloader;
            IsNotInBootloader = !isBootloader;
            IsExtended = IsExtended && IsNotInBootloader;

            if (BarState[tank] > -1)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(Volume[tank].ToString("0.000"));
                sb.Append(" ");
                sb.Append((SBar.VolumeUnits)VolUnits[tank]);

                sb.Append(" (");


                sb.Append(SBar.GetLevelString(Level[tank], LevelMode[tank], BarState[tank]));
                sb.Append(")");

                if (BarState[tank] == 0)
                {
                    sb.Append(" ");
                    sb.Append(Temperature[tank].ToString("0.000"));
                    sb.Append(Celsius_nFahrenheit ? " °F" : " °C");
                }

                return sb.ToString();
            }

            else
                return SBar.GetExceptionString(BarState[tank]);
        }

        /// <summary>
        /// Takes the other packet's array references, not copies, so both instances then share
        /// those arrays and a change through either shows in both. Serial, packetId and the alarm
        /// flags keep their old values.
        /// </summary>
        protected void import(BLEPacket packet)
        {
            Volume = packet.Volume;
            Temperature = packet.Temperature;
            Level = packet.Level;
            LevelMode = packet.LevelMode;
            BarState = packet.BarState;
            VolUnits = packet.VolUnits;
            IsValid = packet.IsValid;
        }


        public BLEPacket(byte[] data_)
        {
            // The 21 bytes are one id byte plus two floats and three Int32 words. The id must be
            // 0-3, so idx is 0, 2, 4 or 6. Any other input leaves IsValid false and packetId -1.
            if ((data_.Length >= 21) && (data_[0] < Volume.Length / 2))
            {
                ByteBuffer buffer = new ByteBuffer(data_);
                packetId = buffer[0];
                int idx = packetId * 2;
                IsExtended = !(packetId == 0);
                // With the id byte removed, offset 0 below is the byte that followed it.
                buffer.RemoveAt(0);
                Volume[idx] = buffer.GetFloat(0);
                Volume[idx + 1] = buffer.GetFloat(4);
                // Each word holds, from bit 0: a 10-bit level, a bit not read here, a 4-bit signed
                // bar state at bits 11-14, a 2-bit level mode at bits 15-16 and a 15-bit signed
                // temperature at bits 17-31.
                int levnbarL = buffer.GetInt32(8);
                int levnbarR = buffer.GetInt32(12);
                Level[idx] = levnbarL & 0x03FF;
                Level[idx + 1] = levnbarR & 0x03FF;
                levnbarL >>= 11; levnbarR >>= 11;
                uint barState = (uint)(levnbarL & 0x000F);
                // Sign-extends the 4-bit state: 0xE has bit 3 set, becomes 0xFFFFFFFE and is
                // stored as -2, while 0x0-0x7 stay positive.
                barState |= ((barState & 0x8u) != 0) ? 0xFFFFFFF0u : 0u;
                BarState[idx] = (int)barState;
                barState = (uint)(levnbarR & 0x000F);
                barState |= ((barState & 0x8u) != 0) ? 0xFFFFFFF0u : 0u;
                BarState[idx + 1] = (int)barState;
                levnbarL >>= 4; levnbarR >>= 4;
                LevelMode[idx] = levnbarL & 0x0003;
                LevelMode[idx + 1] = levnbarR & 0x0003;
                levnbarL >>= 2; levnbarR >>= 2;
                // The 0x7fff mask drops the sign copies that the arithmetic shifts pulled in,
                // leaving exactly the 15 temperature bits.
                int[] temps = [levnbarL & 0x7fff, levnbarR & 0x7fff];
                uint temp = (uint)temps[0];
                // Sign-extends from bit 14: raw 0x7C18 becomes 0xFFFFFC18, or -1000, and is stored
                // as -10.00 because the value is in hundredths. Raw 2150 gives 21.50.
                temp |= ((temp & 0x4000u) != 0) ? 0xFFFF8000u : 0u;
                temps[0] = (int)temp;
                temp = (uint)temps[1];
                temp |= ((temp & 0x4000u) != 0) ? 0xFFFF8000u : 0u;
                temps[1] = (int)temp;
                Temperature[idx] = (temps[0] / 100.0f);
                Temperature[idx + 1] = (temps[1] / 100.0f);
                // The serial is in bits 0-19, six flags in bits 20-25, the even slot's unit code
                // in bits 26-28 and the odd slot's in bits 29-31.
                int serNflags = buffer.GetInt32(16);
                Serial = ((serNflags & 0x000FFFFF).ToString());
                RiseAlarm_Permit = Convert.ToBoolean(serNflags & 0x00100000);
                WarningAlarm_Horn = Convert.ToBoolean(serNflags & 0x00200000);
                warningAlarm_SS = Convert.ToBoolean(serNflags & 0x00400000);
                BLEFlag = Convert.ToBoolean(serNflags & 0x00800000);
                TemperatureAlarm = Convert.ToBoolean(serNflags & 0x01000000);
                Celsius_nFahrenheit = Convert.ToBoolean(serNflags & 0x02000000);
                // The long mask keeps 0xE0000000 from being read as a negative int, so the shifted
                // unit code stays within 0-7.
                VolUnits[idx] = (byte)((serNflags & 0x1C000000) >> 26);
                VolUnits[idx + 1] = (byte)((serNflags & 0xE0000000L) >> 29);
                IsValid = true;
            }
        }

        public BLEPacket(string serial)
        {
            IsValid = false;
            Serial = serial;
        }

        /// <summary>
        /// IsValid is always copied. Everything else is copied only from a parsed packet, and only
        /// for its own slot pair.
        /// </summary>
        public void Update(BLEPacket p)
        {
            IsValid = p.IsValid;

            if (p.packetId > -1)
            {
                int idx = p.packetId * 2;
                Volume[idx] = p.Volume[idx];
                Volume[idx + 1] = p.Volume[idx + 1];
                Level[idx] = p.Level[idx];
                Level[idx + 1] = p.Level[idx + 1];
                BarState[idx] = p.BarState[idx];
                BarState[idx + 1] = p.BarState[idx + 1];
                LevelMode[idx] = p.LevelMode[idx];
                LevelMode[idx + 1] = p.LevelMode[idx + 1];
                Temperature[idx] = p.Temperature[idx];
                Temperature[idx + 1] = p.Temperature[idx + 1];
                VolUnits[idx] = p.VolUnits[idx];
                VolUnits[idx + 1] = p.VolUnits[idx + 1];
                Serial = p.Serial;
                RiseAlarm_Permit = p.RiseAlarm_Permit;
                WarningAlarm_Horn = p.WarningAlarm_Horn;
                warningAlarm_SS = p.warningAlarm_SS;
                BLEFlag = p.BLEFlag;
                TemperatureAlarm = p.TemperatureAlarm;
                Celsius_nFahrenheit = p.Celsius_nFahrenheit;
                // Once true, IsExtended stays true here; only getTankStatusLine clears it.
                IsExtended = (!IsExtended)? p.IsExtended: IsExtended;
            }
        }
    }
}
