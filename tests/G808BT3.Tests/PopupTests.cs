/*
 * Drives the popups and side panels through the app harness against simulated gauges: the
 * calibration table panel, the save-key keypad that appears only for an RF hub, and the firmware
 * update popup. Each test runs inside Run, which hosts the app, connects or scans, and receives a
 * file-picker stub when a file choice is needed.
 */
using G808BT3Sys;
using ISerialMP;
using ISerialMP.Simulation;
using static G808BT3.Tests.AppHarness;
using static G808BT3.Tests.Gauges;

namespace G808BT3.Tests;

public class PopupTests
{
    /// <summary>
    /// Stands in for the platform picker: a null path acts as a cancelled pick and yields a null
    /// result. Picking several files is not supported.
    /// </summary>
    private class FilePicker(string? path) : IFilePicker
    {
        public Task<FileResult?> PickAsync(PickOptions? options = null) =>
            Task.FromResult(path == null ? null : new FileResult(path));

        public Task<IEnumerable<FileResult?>> PickMultipleAsync(PickOptions? options = null) =>
            throw new NotSupportedException();
    }

    [Fact]
    public void A10_CalibrationPanel()
    {
        SimulatedGauge g = G808();
        g.Tanks[1].Table = new SimulatedTable { Label = "Diesel", DecPoint = 1, Points = Enumerable.Range(0, 90).Select(i => i * 2f).ToList() };
        Run([g], async app =>
        {
            var ui = await app.Connect<G808Ui>(g);
            await Load(ui);
            Press(ui.FindByName<Button>("calButton"));
            Assert.Same(ui.CalUi, ui.FindByName<Border>("multiPanel").Content);
            var tanks = All(ui).OfType<TankUI>().ToList();
            // Tapping the first visual child of the second tank view selects tank 2, and the
            // calibration header follows.
            Tap((View)((IVisualTreeElement)tanks[1]).GetVisualChildren()[0]);
            Label header = ui.CalUi.FindByName<Label>("headerLabel");
            Assert.Equal("Tank 2", header.Text);

            Press(ButtonIn(ui.CalUi, "Read"));
            await Wait.Until(() => !ui.CalUi.IsBusy);
            Assert.Equal("Tank 2: Diesel, 90 points, bbls, max 0", header.Text);
            Assert.Contains("1:   20", ui.CalUi.FindByName<Label>("pointsLabel").Text);
            Assert.True(ui.CalUi.FindByName<ProgressBar>("progress").Progress >= 1);

            // The gauge's table is cleared before Write, so the points found afterwards can only
            // come from the table the panel read.
            g.Tanks[1].Table = new SimulatedTable();
            Press(ButtonIn(ui.CalUi, "Write"));
            await Wait.Until(() => !ui.CalUi.IsBusy);
            Assert.Equal(Enumerable.Range(0, 90).Select(i => i * 2f), g.Tanks[1].Table.Points);

            // A silent gauge keeps the panel busy, and a tap on another tank is ignored until it ends.
            g.Silent = true;
            // With the gauge silent, the read stays busy until it gives up. The tap on tank 1 in
            // the meantime must not change the header, which still starts with Tank 2.
            Press(ButtonIn(ui.CalUi, "Read"));
            Assert.True(ui.CalUi.IsBusy);
            Tap((View)((IVisualTreeElement)tanks[0]).GetVisualChildren()[0]);
            await Wait.Until(() => !ui.CalUi.IsBusy);
            Assert.StartsWith("Tank 2", header.Text);
            Assert.Equal("No response to table request", ui.CalUi.FindByName<Label>("statusLabel").Text);
            g.Silent = false;
        });
    }

    [Fact]
    public void A11_SaveKey()
    {
        // An RF hub with six channels; the key button is hidden until a hub is connected.
        var hub = new SimulatedGauge("G812", 6, IType.RFHub) { Serial = 812 };
        Run([hub], async app =>
        {
            Button keyButton = app.Page.FindByName<Button>("keyButton");
            Assert.False(keyButton.IsVisible);
            var ui = await app.Connect<G808Ui>(hub);
            Assert.True(keyButton.IsVisible);

            // Opens the keypad, types each character, closes it with the named button, and waits
            // until no modal page is left before checking the button text.
            async Task typeKey(string keys, string close)
            {
                Press(keyButton);
                var keypad = app.Popup<Keypad>();
                foreach (char k in keys) Press(ButtonIn(keypad, k.ToString()));
                Press(ButtonIn(keypad, close));
                await Wait.Until(() => app.Page.Navigation.ModalStack.Count == 0);
                await Task.Delay(50);
            }

            // "FF" shows as four hex digits. Cancelling after "1" and confirming an empty entry
            // both leave the key at 00FF.
            await typeKey("FF", "OK");
            Assert.Equal("Key: 00FF", keyButton.Text);
            await typeKey("1", "Cancel");
            await typeKey("", "OK");
            Assert.Equal("Key: 00FF", keyButton.Text);

            Press(ui.FindByName<Button>("saveButton"));
            // The save sends an AT+CFG, line, which carries the key to the hub.
            await Wait.Until(() => hub.Received.Any(l => l.StartsWith("AT+CFG,")));
            Assert.Equal(0x00FF, hub.SaveKey);
        });
    }

    [Fact]
    public void A12_FirmwareUpdate()
    {
        SimulatedGauge g = G808();
        // Seeded random bytes give the same 3000-byte image on every run; the image is written to
        // a temporary file for the picker to return.
        byte[] image = new byte[3000];
        new Random(3).NextBytes(image);
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, image);

        Run([g], async app =>
        {
            app.Picker.StartScanning(app.Page.Native);
            ViewCell cell = app.Cell(await app.Entry(g));
            Press(ButtonIn(cell.View, "Update"));
            await Wait.Until(() => app.Page.Navigation.ModalStack.Count == 1);
            var popup = app.Popup<FirmwareUpdatePopup>();
            Button close = popup.FindByName<Button>("closeButton");
            await Wait.Until(() => close.IsEnabled);

            // The image must appear in the simulated flash starting at offset 0x10000.
            Assert.Equal(image, g.Flash.Skip(0x10000).Take(image.Length));
            Assert.Contains("Firmware update successful", popup.FindByName<Label>("log").Text);
            Assert.Equal(1, popup.FindByName<ProgressBar>("progress").Progress);
            // Scanning is stopped while the popup is open and starts again once it is closed.
            Assert.False(app.Page.Native.BLE.ScannerRunning);
            Press(close);
            await Wait.Until(() => app.Page.Native.BLE.ScannerRunning);
        }, new FilePicker(path));
        File.Delete(path);

        // A fresh gauge with a picker that returns nothing: the popup logs the missing file, and
        // the gauge receives no command at all.
        SimulatedGauge untouched = G808();
        Run([untouched], async app =>
        {
            app.Picker.StartScanning(app.Page.Native);
            Press(ButtonIn(app.Cell(await app.Entry(untouched)).View, "Update"));
            await Wait.Until(() => app.Page.Navigation.ModalStack.Count == 1);
            var popup = app.Popup<FirmwareUpdatePopup>();
            await Wait.Until(() => popup.FindByName<Button>("closeButton").IsEnabled);
            Assert.Contains("No file chosen", popup.FindByName<Label>("log").Text);
            Assert.Empty(untouched.Received);
        }, new FilePicker(null));
    }
}
