/*
 * Holds per-channel alarm settings plus a temperature-unit flag, with one alarm entry and four
 * edge flags per channel. Each edge flag array can also be read or written as a single byte, bit i
 * standing for channel i, so the flags can be exchanged in packed form. Clone and Import copy
 * everything field by field, so the copy shares no arrays with the source.
 */
using System;

namespace G808BT3Sys
{
    public class SettingsStruct
    {
        public bool Celcius_nFahrenheit { get; set; }
        public AlarmsStruct[] Alarms { get; set; }
        public bool[] ResetEdgeAbove { get; set; }
        public bool[] WarningEdgeAbove { get; set; }
        public bool[] ShutdownEdgeAbove { get; set; }
        public bool[] TemperatureEdgeAbove { get; set; }

        /// <summary>
        /// The getter ORs in bit i for each true entry, so {true, false, true} gives 0b101 = 5;
        /// entries at index 8 or above fall outside the byte and add nothing. The setter only fills
        /// the existing array: with length 3, writing 6 gives {false, true, true}, and any higher
        /// bits are ignored.
        /// </summary>
        public byte ResetEdge
        {
            get
            {
                byte result = 0;

                for (int i = 0; i < ResetEdgeAbove.Length; i++)
                {
                    result |= (byte)(ResetEdgeAbove[i] ? 1 << i : 0);
                }
                return result;
            }
            set
            {
                for (int i = 0; i < ResetEdgeAbove.Length; i++)
                {
                    // Convert.ToBoolean turns any nonzero masked value into true, so each bit sets
                    // exactly one flag.
                    ResetEdgeAbove[i] = Convert.ToBoolean(value & (1 << i));
                }
            }
        }
        public byte WarningEdge
        {
            get
            {
                byte result = 0;

                for (int i = 0; i < WarningEdgeAbove.Length; i++)
                {
                    result |= (byte)(WarningEdgeAbove[i] ? 1 << i : 0);
                }
                return result;
            }
            set
            {
                for (int i = 0; i < WarningEdgeAbove.Length; i++)
                {
                    WarningEdgeAbove[i] = Convert.ToBoolean(value & (1 << i));
                }
            }
        }
        public byte ShutdownEdge
        {
            get
            {
                byte result = 0;

                for (int i = 0; i < ShutdownEdgeAbove.Length; i++)
                {
                    result |= (byte)(ShutdownEdgeAbove[i] ? 1 << i : 0);
                }
                return result;
            }
            set
            {
                for (int i = 0; i < ShutdownEdgeAbove.Length; i++)
                {
                    ShutdownEdgeAbove[i] = Convert.ToBoolean(value & (1 << i));
                }
            }
        }
        public byte TemperatureEdge
        {
            get
            {
                byte result = 0;

                for (int i = 0; i < TemperatureEdgeAbove.Length; i++)
                {
                    result |= (byte)(TemperatureEdgeAbove[i] ? 1 << i : 0);
                }
                return result;
            }
            set
            {
                for (int i = 0; i < TemperatureEdgeAbove.Length; i++)
                {
                    TemperatureEdgeAbove[i] = Convert.ToBoolean(value & (1 << i));
                }
            }
        }

        /// <summary>
        /// With zero-length arrays every packed edge byte reads 0, and writing one changes nothing.
        /// </summary>
        public SettingsStruct()
        {
            Celcius_nFahrenheit = false;
            Alarms = new AlarmsStruct[0];
            ResetEdgeAbove = new bool[0];
            WarningEdgeAbove = new bool[0];
            ShutdownEdgeAbove = new bool[0];
            TemperatureEdgeAbove = new bool[0];
        }

        /// <summary>
        /// Every array gets the same length and each alarm slot gets its own object, so later code
        /// can index all of them by channel without null checks.
        /// </summary>
        public SettingsStruct(int channels)
        {
            Celcius_nFahrenheit = false;
            Alarms = new AlarmsStruct[channels];
            for (int i = 0; i < channels; i++)
            {
                Alarms[i] = new AlarmsStruct();
            }
            ResetEdgeAbove = new bool[channels];
            WarningEdgeAbove = new bool[channels];
            ShutdownEdgeAbove = new bool[channels];
            TemperatureEdgeAbove = new bool[channels];
        }

        /// <summary>
        /// The result is sized from Alarms.Length, and the edge arrays are read at the same
        /// indices, so each must be at least that long. Alarm values are copied into fresh slots
        /// rather than copying references, so later edits to the clone do not show up in this
        /// instance.
        /// </summary>
        public SettingsStruct Clone()
        {
            SettingsStruct result = new SettingsStruct(Alarms.Length);

            result.Celcius_nFahrenheit = Celcius_nFahrenheit;
            for (int i = 0; i < Alarms.Length; i++)
            {
                result.Alarms[i].Reset = Alarms[i].Reset;
                result.Alarms[i].Warning = Alarms[i].Warning;
                result.Alarms[i].Overflow = Alarms[i].Overflow;
                result.Alarms[i].Temperature = Alarms[i].Temperature;
                result.ResetEdgeAbove[i] = ResetEdgeAbove[i];
                result.WarningEdgeAbove[i] = WarningEdgeAbove[i];
                result.ShutdownEdgeAbove[i] = ShutdownEdgeAbove[i];
                result.TemperatureEdgeAbove[i] = TemperatureEdgeAbove[i];


            }


            return result;

        }

        /// <summary>
        /// Rebuilds every array from scratch at the source's alarm count, so the channel count may
        /// change. Arrays fetched from this instance before the call keep their old contents and
        /// are no longer used by it. The source's edge arrays must be at least as long as its
        /// Alarms array.
        /// </summary>
        public void Import(SettingsStruct s)
        {
            Celcius_nFahrenheit = s.Celcius_nFahrenheit;
            Alarms = new AlarmsStruct[s.Alarms.Length];
            ResetEdgeAbove = new bool[s.Alarms.Length];
            WarningEdgeAbove = new bool[s.Alarms.Length];
            ShutdownEdgeAbove = new bool[s.Alarms.Length];
            TemperatureEdgeAbove = new bool[s.Alarms.Length];
            for (int i = 0; i < Alarms.Length; i++)
            {
                Alarms[i] = new AlarmsStruct();
                Alarms[i].Reset = s.Alarms[i].Reset;
                Alarms[i].Warning = s.Alarms[i].Warning;
                Alarms[i].Overflow = s.Alarms[i].Overflow;
                Alarms[i].Temperature = s.Alarms[i].Temperature;
                ResetEdgeAbove[i] = s.ResetEdgeAbove[i];
                WarningEdgeAbove[i] = s.WarningEdgeAbove[i];
                ShutdownEdgeAbove[i] = s.ShutdownEdgeAbove[i];
                TemperatureEdgeAbove[i] = s.TemperatureEdgeAbove[i];
            }
        }
    }
}
