/*
 * Decodes one real-time status packet from a ByteBuffer in a fixed order. The order is three alarm
 * volumes, a units-and-tank byte, an alarm bit byte, a 16-bit log count, the selected tank's
 * level, temperature and bar state, and then a float volume plus a mode-and-units byte for each
 * channel. That is 21 bytes plus 5 per channel, or 31 for 2 channels. The string helpers turn
 * these fields into display text through SBar.
 */
using System;
using System.Text;
using ISerialMP;

namespace G808BT3Sys;

public class RTPacketV1
{

    public int Channels { get; protected set; }

    public float ResetVolume { get; protected set; }
    public float WarningVolume { get; protected set; }
    public float OverflowVolume { get; protected set; }

    public int AlarmTemperatureSelected { get; protected set; }
    public int SelectedTankRemote { get; protected set; }

    public float[] Volume { get; protected set; }

    public int Level_Selected { get; protected set; }

    public int Temperature_Selected { get; protected set; }

    public int[] BarState { get; protected set; }

    public int BarState_Selected { get; protected set; }
    public int LevelMode_Selected { get; protected set; }

    public int[] VolumeUnits { get; protected set; }

    public bool Celsius_nFahrenheit { get; protected set; }

    public bool RiseAlarm_SS { get; protected set; }
    public bool WarningAlarm_Horn { get; protected set; }
    public bool OverflowAlarm_SS { get; protected set; }
    public bool RiseAlarm_SS_Selected { get; protected set; }
    public bool WarningAlarm_Horn_Selected { get; protected set; }
    public bool OverflowAlarm_SS_Selected { get; protected set; }

    public bool TemperatureAlarm_SS{ get; protected set; }
    public bool TemperatureAlarm_SS_Selected { get; protected set; }

    public int AvailableLogs { get; protected set; }

    public RTPacketV1(ByteBuffer b, int channels)
    {
        ResetVolume = b.GetFloat();
        WarningVolume = b.GetFloat();
        OverflowVolume = b.GetFloat();
        byte unitAndTank = b.GetUInt8();
        // The top bit sets Celsius_nFahrenheit, and the low 7 bits give the tank. Example: 0x83
        // gives true and tank 3.
        Celsius_nFahrenheit = Convert.ToBoolean(unitAndTank & 0x80);
        SelectedTankRemote = (unitAndTank & 0x7F);
        int alarmBits = b.GetUInt8();
        AvailableLogs = b.GetUInt16();

        // The low nibble holds the rise, warning, overflow and temperature alarms, and the high
        // nibble holds the same four for the selected tank. Example: 0x12 sets WarningAlarm_Horn
        // and RiseAlarm_SS_Selected.
        RiseAlarm_SS = Convert.ToBoolean(alarmBits & 0x01);
        WarningAlarm_Horn = Convert.ToBoolean(alarmBits & 0x02);
        OverflowAlarm_SS = Convert.ToBoolean(alarmBits & 0x04);
        TemperatureAlarm_SS = Convert.ToBoolean(alarmBits & 0x08);
        RiseAlarm_SS_Selected = Convert.ToBoolean(alarmBits & 0x10);
        WarningAlarm_Horn_Selected = Convert.ToBoolean(alarmBits & 0x20);
        OverflowAlarm_SS_Selected = Convert.ToBoolean(alarmBits & 0x40);
        TemperatureAlarm_SS_Selected = Convert.ToBoolean(alarmBits & 0x80);

        Channels = channels;
        Volume = new float[channels];
        BarState = new int[channels];
        int[] calModes = new int[channels];
        VolumeUnits = new int[channels];

        Level_Selected = b.GetUInt16();
        Temperature_Selected = b.GetInt16();
        BarState_Selected = b.GetUInt8();

        for(int i = 0; i < Channels; i++)
        {
            float volume = b.GetFloat();
            // Volume is always stored. A value of -1 or less is also kept in BarState as an error
            // code, so -5.0 gives BarState -5, which SBar shows as "NoCal". Otherwise BarState
            // stays 0.
            if(volume > -1)
            {
                Volume[i] = volume;
            }else{
                Volume[i] = volume;
                BarState[i] = (int)volume;
            }
            
            byte modeAndUnits = b.GetUInt8();
            // Example: 0x31 gives mode 1 and units 3, which SBar names "liters".
            calModes[i] =  modeAndUnits & 0x0F;
            VolumeUnits[i] = modeAndUnits >> 4;
        }
        // If SelectedTankRemote is Channels or more, this index throws IndexOutOfRangeException
        // from the constructor.
        LevelMode_Selected = calModes[SelectedTankRemote];
    }

    public string GetVolumeString(float volume, int channel)
    {
        // Only the upper bound is checked. A non-negative bar state formats the volume with three
        // decimals and the unit name, and a negative one gives the error text.
        if(channel < Channels){
            if(BarState[channel] > -1){
                StringBuilder sb = new StringBuilder();
                sb.Append(volume.ToString("0.000"));
                sb.Append(" ");
                sb.Append((SBar.VolumeUnits)VolumeUnits[channel]);
                return sb.ToString();
            }else{
                return SBar.GetExceptionString(BarState[channel]);
            } 
        }
        return "Bad Channel";
    }

    public string GetVolumeStringWithoutBarState(float volume, int channel)
    {
        // The test uses Level_Selected rather than the channel's BarState.
        SBar.Mode levelMode = (SBar.Mode)Level_Selected;
        if(channel < Channels){
            if((int)levelMode > -1){
                StringBuilder string_builder = new StringBuilder();
                   string_builder.Append(volume.ToString("0.000"));
                   string_builder.Append(" ");
                   string_builder.Append((SBar.VolumeUnits)VolumeUnits[channel]);
                return string_builder.ToString();
            }else{
                return SBar.GetExceptionString(BarState[channel]);
            } 
        }
        return "Bad Channel";
    }

    /// <summary>
    /// Looks up the bar state expected for LevelMode_Selected and formats counts as if the bar
    /// matched it. Example: mode 2 (Quarter) with 10 counts gives "2.50\"". A mode missing from
    /// SBar.Modes gives an empty string.
    /// </summary>
    public string GetLevelStringWithoutBarState(int counts, int channel)
    {
        string ans = "";
         SBar.Mode levelMode = (SBar.Mode)LevelMode_Selected;
        if (SBar.Modes.TryGetValue(levelMode, out SBar.State state))
        {
            ans = SBar.GetLevelString(counts, (int)levelMode, (int)state);
        }
        return ans;
    }

    /// <summary>
    /// Produces "[Tank n] volume unit (level)", with tanks numbered from 1. The temperature is
    /// appended only when the channel's BarState is 0. It is read in hundredths, so 2345 prints as
    /// "23.450", followed by "°F" when Celsius_nFahrenheit is true.
    /// </summary>
    public string GetExtendedInformationString(int channel)
    {
        if(channel < Channels){
            if(BarState[channel] > -1){
                StringBuilder info = new StringBuilder();
                info.Append($"[Tank {channel+1}] ");
                info.Append(Volume[channel].ToString("0.000"));
                info.Append(" ");
                info.Append((SBar.VolumeUnits)VolumeUnits[channel]);
                info.Append(" (");
                info.Append(SBar.GetLevelString(Level_Selected, LevelMode_Selected, BarState_Selected));
                info.Append(")");
                if(BarState[channel] == 0){ // State is OK
                    info.Append(" ");
                    info.Append((Temperature_Selected/100f).ToString("0.000"));
                    info.Append(Celsius_nFahrenheit? " °F": " °C");

                }
                return info.ToString();
        }else{
            return SBar.GetExceptionString(BarState[channel]);
        } 
        }
        return "BAD CHANNEL";
    }
        
}
