/*
 * Runs the main screens end to end against simulated gauges: scanning and the device list,
 * connecting and its failure paths, the live readout, choosing a tank, setting alarms, saving,
 * reloading, disconnecting and the wide layout. Most tests first connect and wait for the first
 * live status through connectAndLoad, then act on named controls and check both the screen and the
 * commands or values recorded by the simulated gauge.
 */
using G808BT3Sys;
using ISerialMP;
using ISerialMP.Simulation;
using static G808BT3.Tests.AppHarness;
using static G808BT3.Tests.Gauges;

namespace G808BT3.Tests;

public class ScreenTests
{
    /// <summary>
    /// Returns the inner Slider of a named setpoint control, so that setting its Value acts like a
    /// user drag.
    /// </summary>
    private static Slider slider(SettingsView settings, string name) =>
        settings.FindByName<SetpointSlider>(name).FindByName<Slider>("slider");

    private static async Task<(G808Ui ui, SettingsView settings)> connectAndLoad(AppHarness app, SimulatedGauge g)
    {
        var ui = await app.Connect<G808Ui>(g);
        await Load(ui);
        var settings = ui.FindByName<SettingsView>("settingsView");
        // The tank label gains its "[Tank 1]" prefix once live status has reached the settings
        // view, so later asserts do not race the first poll.
        await Wait.Until(() => settings.FindByName<Label>("tankLabel").Text.StartsWith("[Tank 1]"));
        return (ui, settings);
    }

    [Fact]
    public void A2_FindDevices()
    {
        SimulatedGauge g808 = G808();
        var g812 = new SimulatedGauge("G812", 6, IType.RFHub) { Serial = 812 };
        Run([g808, g812], async app =>
        {
            app.Picker.StartScanning(app.Page.Native);
            UIRecord first = await app.Entry(g808);
            UIRecord hub = await app.Entry(g812);
            // Gives repeated advertisements time to arrive; the count must stay at two, so repeats
            // update the existing entries rather than add new ones.
            await Task.Delay(300);
            Assert.Equal(2, app.Devices.Count());
            Assert.Equal("G808 SN: 808", first.Description);
            ViewCell cell = app.Cell(first);
            // Volume 25, level 100 in quarter inches (25.00") and temperature 2150 shown as
            // 21.500.
            Assert.Contains("25.000 us_gal (25.00\") 21.500 °C", All(cell.View).OfType<Label>().Select(l => l.Text));
            await Wait.Until(() => hub.BLEPacket.IsExtended);

            g808.Tanks[0].Volume = 26f;
            await Wait.Until(() => first.BLEPacket.Tank0String.StartsWith("26.000"));
            // After the update the list still holds the same record object, not a replacement.
            Assert.Same(first, app.Devices.First(d => d.Equals(first)));
            Assert.Equal(2, app.Devices.Count());

            // Selection is exclusive: selecting the hub clears the first entry.
            Tap((View)cell.View);
            Tap((View)app.Cell(hub).View);
            Assert.True(hub.IsSelected);
            Assert.False(first.IsSelected);

            // Stopping the picker also stops the scanner and empties the list.
            await app.Picker.Stop();
            Assert.False(app.Page.Native.BLE.ScannerRunning);
            Assert.Empty(app.Devices);
        });
    }

    [Fact]
    public void A3_Connect()
    {
        SimulatedGauge g = G808();
        Run([g], async app =>
        {
            app.Picker.StartScanning(app.Page.Native);
            ViewCell cell = app.Cell(await app.Entry(g));
            Tap((View)cell.View);
            Press(ButtonIn(cell.View, "Connect"));
            await Wait.Until(() => app.Page.Navigation.ModalStack.Count == 1);
            var popup = app.Popup<ConnectionPopup>();
            await Wait.Until(() => app.ContentHolder.Children.OfType<G808Ui>().Any());
            Assert.Contains("G808 Found", popup.FindByName<Label>("log").Text);
            Assert.Empty(app.Page.Navigation.ModalStack);
            // During connection the app queries the gauge's configuration with AT+CFG?.
            Assert.Contains(g.Received, l => l.StartsWith("AT+CFG?"));
        });

        // Two failures, a wrong product name and a gauge that never answers. In each case no gauge
        // screen is added, scanning resumes and the close button appears.
        foreach (Action<SimulatedGauge> fault in new Action<SimulatedGauge>[] { g => g.Product = "G900", g => g.Silent = true })
        {
            SimulatedGauge other = G808();
            Run([other], async app =>
            {
                app.Picker.StartScanning(app.Page.Native);
                ViewCell cell = app.Cell(await app.Entry(other));
                fault(other);
                Tap((View)cell.View);
                Press(ButtonIn(cell.View, "Connect"));
                await Wait.Until(() => app.Page.Navigation.ModalStack.Count == 1);
                Button dismiss = app.Popup<ConnectionPopup>().FindByName<Button>("closeButton");
                await Wait.Until(() => dismiss.IsVisible && app.Page.Native.BLE.ScannerRunning);
                Assert.Empty(app.ContentHolder.Children.OfType<IGauge>());
                Press(dismiss);
                await Wait.Until(() => app.Page.Navigation.ModalStack.Count == 0);
            });
        }
    }

    [Fact]
    public void A4_LiveReadout()
    {
        SimulatedGauge g = G808();
        Run([g], async app =>
        {
            var (ui, settings) = await connectAndLoad(app, g);
            var tanks = All(ui).OfType<TankUI>().ToList();
            Assert.Equal(["25.000 us_gal", "40.000 liters"], tanks.Select(t => t.Caption));
            Assert.Equal([false, true, false, false], new[] { "permitLed", "hornLed", "ssLed", "battLed" }.Select(n => ui.FindByName<LedIndicator>(n).IsActive));
            Assert.Equal("[Tank 1] 25.000 us_gal (25.00\") 21.500 °C", settings.FindByName<Label>("tankLabel").Text);
            Assert.Equal("us_gal", settings.FindByName<Label>("unitsLabel").Text);
            // The reset setpoint of 50 counts in quarter inches reads 12.50".
            Assert.Equal("12.50\"", settings.FindByName<SetpointSlider>("resetSlider").LevelString);
            Assert.Equal("from 5 events available.", ui.LogUi.FindByName<Label>("availableLabel").Text);

            g.Tanks[0].Volume = 30f;
            // Level 800 passes tank 0's warning of 700, which is set to trigger from above, so the
            // warning LED must light.
            g.Tanks[0].Level = 800;
            await Wait.Until(() => tanks[0].Caption == "30.000 us_gal");
            await Wait.Until(() => settings.FindByName<LedIndicator>("warningLed").IsActive);
        });
    }

    [Fact]
    public void A5_ChooseATank()
    {
        SimulatedGauge g = G808();
        Run([g], async app =>
        {
            var (ui, settings) = await connectAndLoad(app, g);
            Tap((View)((IVisualTreeElement)All(ui).OfType<TankUI>().Last()).GetVisualChildren()[0]);

            // These are tank 2's fixture setpoints; its temperature alarm of 3000 shows on the
            // slider as 30.
            Assert.Equal([60, 250, 800, 30], new[] { "resetSlider", "warningSlider", "shutdownSlider", "temperatureSlider" }.Select(n => settings.FindByName<SetpointSlider>(n).Value));
            Assert.Equal(1, settings.WorkingIndex);
            Assert.Equal("Tank 2", ui.CalUi.FindByName<Label>("headerLabel").Text);
            await Wait.Until(() => g.SelectedTank == 1);
            await Wait.Until(() => settings.FindByName<Label>("tankLabel").Text.StartsWith("[Tank 2]"));
        });
    }

    [Fact]
    public void A6_SetAlarms()
    {
        SimulatedGauge g = G808();
        Run([g], async app =>
        {
            var (ui, settings) = await connectAndLoad(app, g);
            // A value of 123.4 is kept as the whole count 123.
            slider(settings, "resetSlider").Value = 123.4;
            slider(settings, "warningSlider").Value = 456;
            Tap(settings.FindByName<SetpointSlider>("warningSlider").FindByName<SquareRadioButton>("below").FindByName<Border>("mainB"));
            Press(settings.FindByName<Button>("riseButton"));
            Press(settings.FindByName<Button>("warningButton"));
            Press(settings.FindByName<Button>("temperatureButton"));
            Press(settings.FindByName<PickerButton2>("tempUnitPicker"));

            Assert.Equal((123, 456, false, true), (ui.Gauge.Settings.Alarms[0].Reset, ui.Gauge.Settings.Alarms[0].Warning, ui.Gauge.Settings.WarningEdgeAbove[0], ui.Gauge.Settings.Celcius_nFahrenheit));
            await Wait.Until(() => g.Pointers[0] == 123 && g.Pointers[1] == 456 && g.OverrideCounts[3] == 1);
            // Waits for at least two more received lines; the counts must stay unchanged, so later
            // polls do not resend the button commands.
            int polls = g.Received.Count;
            await Wait.Until(() => g.Received.Count > polls + 1);
            Assert.Equal([1, 1, 0, 1], g.OverrideCounts.Take(4));
        });
    }

    [Fact]
    public void A7_Save()
    {
        SimulatedGauge g = G808();
        Run([g], async app =>
        {
            var (ui, settings) = await connectAndLoad(app, g);
            slider(settings, "shutdownSlider").Value = 850;
            Tap(settings.FindByName<SetpointSlider>("resetSlider").FindByName<SquareRadioButton>("above").FindByName<Border>("mainB"));
            Press(ui.FindByName<Button>("saveButton"));
            await Wait.Until(() => g.Tanks[0].Overflow == 850);
            Assert.True(g.Tanks[0].ResetAbove);
            // Save writes the edited setpoint and edge to tank 0 only, so tank 1 keeps its reset
            // of 60.
            Assert.Equal(60, g.Tanks[1].Reset);
        });
    }

    [Fact]
    public void A8_Reload()
    {
        SimulatedGauge g = G808();
        Run([g], async app =>
        {
            var (ui, settings) = await connectAndLoad(app, g);
            slider(settings, "resetSlider").Value = 400;
            Assert.Equal(400, ui.Gauge.Settings.Alarms[0].Reset);
            g.Tanks[0].Warning = 710;
            // Reload must replace the unsaved local edit of 400 with the gauge's 50 and also pick
            // up the warning changed on the gauge.
            Press(ui.FindByName<Button>("reloadButton"));
            await Wait.Until(() => settings.FindByName<SetpointSlider>("warningSlider").Value == 710);
            Assert.Equal(50, settings.FindByName<SetpointSlider>("resetSlider").Value);
            Assert.Equal(50, settings.Settings.Alarms[0].Reset);
        });
    }

    [Fact]
    public void A9_DisconnectAndClose()
    {
        SimulatedGauge g = G808();
        Run([g], async app =>
        {
            var ui = await app.Connect<G808Ui>(g);
            await app.Picker.Stop();
            Press(ui.FindByName<Button>("disconnectButton"));
            await Wait.Until(() => !app.ContentHolder.Children.OfType<G808Ui>().Any() && app.Page.Native.BLE.ScannerRunning);
            // The disconnect button sends AT+DISC exactly once, and scanning resumes.
            Assert.Equal(1, g.Received.Count(l => l == "AT+DISC"));

            ui = await app.Connect<G808Ui>(g);
            ((IWindow)app.Window).Destroying();
            await Wait.Until(() => !ui.Port.IsOpen);
            Assert.Equal(2, g.Received.Count(l => l == "AT+DISC"));
        });
    }

    [Fact]
    public void A13_WideLayout()
    {
        SimulatedGauge g = G808();
        Run([g], async app =>
        {
            // The wide flag makes the app build the three-panel layout, and the main panel then
            // hides its calibration button.
            CurrentDevice.WideUI = true;
            var wide = await app.Connect<G808UiWide>(g);
            Assert.Equal([typeof(G808Ui), typeof(G800CalUi), typeof(G800LogUi)],
                new[] { "mainPanel", "secondPanel", "thirdPanel" }.Select(n => wide.FindByName<Border>(n).Content!.GetType()));
            var main = (G808Ui)wide.FindByName<Border>("mainPanel").Content!;
            Assert.False(main.FindByName<Button>("calButton").IsVisible);

            Press(main.FindByName<Button>("disconnectButton"));
            await Wait.Until(() => !app.ContentHolder.Children.OfType<G808UiWide>().Any());
        });
    }
}
