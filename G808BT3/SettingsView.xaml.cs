/*
 * Edits the alarm setpoints of one entry in Settings through four sliders and three override
 * buttons, and shows live tank data from real-time packets. UpdateSetpoints selects the entry: it
 * stores the index in WorkingIndex and loads the sliders with their handlers detached, then
 * reattaches them, so later slider moves write straight back into Settings.Alarms and the
 * per-index edge arrays. Edits, override presses and each reload raise SetPointsChanged, and the
 * subscriber reads Settings and the public pointer and override properties. RTUpdate only
 * refreshes labels, slider texts and LEDs.
 */
using G808BT3Sys;

namespace G808BT3;

public partial class SettingsView : ContentView
{
    public SettingsStruct Settings { get; set; } = new SettingsStruct();
    private AlarmsStruct setpoints = new AlarmsStruct();
    public Action SetPointsChanged;

    /// <summary>
    /// Index into Settings.Alarms and the four edge arrays for every slider handler;
    /// UpdateSetpoints sets it, and it is not range-checked here.
    /// </summary>
    public int WorkingIndex { get; set; }
    public int ShutdownPointer
    {
        get => shutdownSlider.Value;
    }
    public int WarningPointer
    {
        get => warningSlider.Value;
    }
    public int ResetWarning { get => resetSlider.Value; }
    /// <summary>
    /// These three flags are set true by the matching button handlers; nothing in this class sets
    /// them back to false.
    /// </summary>
    public bool RiseOverride { get; set; }
    public bool WarningOverride { get; set; }
    public bool TemperatureOverride { get; set; }
    

    public SettingsView()
    {
        InitializeComponent();
        resetSlider.ValueChanged += ResetSlider_ValueChanged;
        warningSlider.ValueChanged += WarningSlider_ValueChanged;
        shutdownSlider.ValueChanged += ShutdownSlider_ValueChanged;
        temperatureSlider.ValueChanged += TemperatureSlider_ValueChanged;
        tempUnitPicker.Items = new string[]
        {
            "Celsius °C",
            "Fahrenheit °F"
        };
        riseButton.Clicked += RiseButton_Clicked;
        warningButton.Clicked += WarningButton_Clicked;
        temperatureButton.Clicked += TemperatureButton_Clicked;
    }

    private void TemperatureButton_Clicked(object sender, EventArgs e)
    {
        TemperatureOverride = true;
        SetPointsChanged?.Invoke();
    }

    private void WarningButton_Clicked(object sender, EventArgs e)
    {
        WarningOverride = true;
        SetPointsChanged?.Invoke();
    }

    private void RiseButton_Clicked(object sender, EventArgs e)
    {
        RiseOverride = true;
        SetPointsChanged?.Invoke();
    }

    private void TempUnitPicker_Clicked(object sender, EventArgs e)
    {
        // Picker index 1 sets the flag true and index 0 sets it false; UpdateSetpoints maps the
        // flag back to the picker the same way.
        Settings.Celcius_nFahrenheit = tempUnitPicker.Selected == 1;
    }

    private void TemperatureSlider_ValueChanged(object sender, int e)
    {
        // Int32.MinValue is treated as a signal, not a setpoint: it only copies the slider's
        // AboveEdge into the per-index edge array, without raising SetPointsChanged. The other
        // three slider handlers follow the same scheme.
        if(e > Int32.MinValue)
        {
            // Temperature is kept in hundredths, so a slider value of 25 is stored as 2500 and
            // shown as "25.00 C".
            Settings.Alarms[WorkingIndex].Temperature = e * 100;
            temperatureSlider.VolumeString = e.ToString() + ".00 C";
            SetPointsChanged?.Invoke();
        }
        else
        {
            Settings.TemperatureEdgeAbove[WorkingIndex] = temperatureSlider.AboveEdge;
        }
    }

    private void ShutdownSlider_ValueChanged(object? sender, int e)
    {
        if(e > Int32.MinValue)
        {
            // Unlike temperature, this value is stored unscaled.
            Settings.Alarms[WorkingIndex].Overflow = e;
            SetPointsChanged?.Invoke();
        }
        else
        {
            Settings.ShutdownEdgeAbove[WorkingIndex] = shutdownSlider.AboveEdge;
        }
    }

    private void WarningSlider_ValueChanged(object? sender, int e)
    {
        if (e > Int32.MinValue)
        {
            Settings.Alarms[WorkingIndex].Warning = e;
            SetPointsChanged?.Invoke();
        }
        else
        {
            Settings.WarningEdgeAbove[WorkingIndex] = warningSlider.AboveEdge;
        }
    }

    private void ResetSlider_ValueChanged(object? sender, int e)
    {
        if (e > Int32.MinValue)
        {
            Settings.Alarms[WorkingIndex].Reset = e;
            SetPointsChanged?.Invoke();
        }
        else
        {
            Settings.ResetEdgeAbove[WorkingIndex] = resetSlider.AboveEdge;
        }
    }

    public void RTUpdate(RTPacketV1 p)
    {
        // The tank index comes from the packet, not from WorkingIndex, so the tank shown can
        // differ from the entry being edited.
        int i = p.SelectedTankRemote;
        tankLabel.Text = p.GetExtendedInformationString(i);
        string levelString = "";
        unitsLabel.Text = ((VolumeUnits)p.VolumeUnits[i]).ToString();

        // Level text is computed from each slider's current value for that tank, while the volume
        // texts come from the packet's own reset, warning and overflow volumes rather than from
        // the sliders.
        levelString = p.GetLevelStringWithoutBarState(resetSlider.Value, i);
        resetSlider.LevelString = levelString;
        resetSlider.VolumeString = p.ResetVolume.ToString("0.00");

        levelString = p.GetLevelStringWithoutBarState(warningSlider.Value, i);
        warningSlider.LevelString = levelString;
        warningSlider.VolumeString = p.WarningVolume.ToString("0.00");

        levelString = p.GetLevelStringWithoutBarState(shutdownSlider.Value, i);
        shutdownSlider.LevelString = levelString;
        shutdownSlider.VolumeString = p.OverflowVolume.ToString("0.00");

        // The warning LED follows the horn flag, while the other three LEDs follow the SS flags.
        riseLed.IsActive = p.RiseAlarm_SS_Selected;
        warningLed.IsActive = p.WarningAlarm_Horn_Selected;
        overflowLed.IsActive = p.OverflowAlarm_SS_Selected;
        temperatureLed.IsActive = p.TemperatureAlarm_SS_Selected;
    }

    protected void sliderFilter()
    {
        
    }

    public void UpdateSetpoints(int index)
    {
        AlarmsStruct alarmPointers = Settings.Alarms[index];
        WorkingIndex = index;
        // Detached so that any ValueChanged raised by the assignments below does not write values
        // back into Settings or raise SetPointsChanged once per slider.
        resetSlider.ValueChanged -= ResetSlider_ValueChanged;
        warningSlider.ValueChanged -= WarningSlider_ValueChanged;
        shutdownSlider.ValueChanged -= ShutdownSlider_ValueChanged;
        temperatureSlider.ValueChanged -= TemperatureSlider_ValueChanged;

        resetSlider.Value = alarmPointers.Reset;
        warningSlider.Value = alarmPointers.Warning;
        shutdownSlider.Value = alarmPointers.Overflow;
        // Integer division drops the hundredths: a stored 2599 loads as 25, and a later move of
        // the slider stores whole degrees times 100.
        temperatureSlider.Value = alarmPointers.Temperature / 100;

        resetSlider.SetAboveEdge(Settings.ResetEdgeAbove[WorkingIndex]);
        warningSlider.SetAboveEdge(Settings.WarningEdgeAbove[WorkingIndex]);
        shutdownSlider.SetAboveEdge(Settings.ShutdownEdgeAbove[WorkingIndex]);
        temperatureSlider.SetAboveEdge(Settings.TemperatureEdgeAbove[WorkingIndex]);
        

        // Set here because the temperature handler, which normally writes this text, is detached.
        temperatureSlider.VolumeString = temperatureSlider.Value.ToString() + ".00 C";

        // One notification for the whole reload replaces the per-slider ones suppressed above.
        SetPointsChanged?.Invoke();

        resetSlider.ValueChanged += ResetSlider_ValueChanged;
        warningSlider.ValueChanged += WarningSlider_ValueChanged;
        shutdownSlider.ValueChanged += ShutdownSlider_ValueChanged;
        temperatureSlider.ValueChanged += TemperatureSlider_ValueChanged;

        tempUnitPicker.Selected = Settings.Celcius_nFahrenheit == true ? 1 : 0;
        // Removed first, so the handler is attached once however often this is called.
        tempUnitPicker.Clicked -= TempUnitPicker_Clicked;
        tempUnitPicker.Clicked += TempUnitPicker_Clicked;



    }
}
