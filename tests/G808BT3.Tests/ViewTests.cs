/*
 * Checks the reusable controls and converters on their own inside the harness: tab switching, both
 * picker buttons, paired radio buttons, the value converters, and the disconnect button of a hub
 * screen built on a simulated serial port.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using G808BT3.Host;
using G808BT3Sys;
using ISerialMP;
using ISerialMP.Simulation;
using static G808BT3.Tests.AppHarness;

namespace G808BT3.Tests;

public class ViewTests
{
    [Fact]
    public void A14_ReusableViews()
    {
        Run([], async app =>
        {
            var tabs = new TabView();
            var first = new TabItem { Header = "One", Content = new Label() };
            var second = new TabItem { Header = "Two", Content = new Label() };
            tabs.TabItems = new ObservableCollection<TabItem> { first };
            tabs.TabItems.Add(second);
            ContentView body = tabs.FindByName<ContentView>("TabContent");
            Assert.Same(first.Content, body.Content);
            Press(ButtonIn(tabs, "Two"));
            Assert.Same(second.Content, body.Content);

            var picked = new List<int>();
            // With three items, going back from index 0 wraps to 2 and going forward from 2 wraps
            // to 0. Setting 5 directly raises no event and shows "Invalid".
            var picker = new PickerButton { Items = ["a", "b", "c"], IsClickable = true };
            picker.SelectedChanged += (_, i) => picked.Add(i);
            Press(picker.FindByName<Button>("back"));
            Press(picker.FindByName<Button>("forward"));
            picker.Selected = 5;
            Assert.Equal([2, 0], picked);
            Assert.Equal("Invalid", picker.Text);

            var picker2 = new PickerButton2 { Items = ["x", "y"] };
            picker2.SelectedChanged += (_, i) => picked.Add(i);
            // This press comes before IsClickable is set, so it is ignored; the next two presses
            // select 1 and then 0.
            Press(picker2);
            picker2.IsClickable = true;
            Press(picker2);
            Press(picker2);
            Assert.Equal([2, 0, 1, 0], picked);
            Assert.Equal("x", picker2.Text);

            // Each button names the other as its pair. Tapping above checks it, tapping below
            // checks below and unchecks above, and a second tap on below changes nothing, so above
            // changes twice.
            var above = new SquareRadioButton();
            var below = new SquareRadioButton { Pair = above };
            above.Pair = below;
            int changes = 0;
            above.CheckedChanged += (_, _) => changes++;
            Tap(above.FindByName<Border>("mainB"));
            Tap(below.FindByName<Border>("mainB"));
            Tap(below.FindByName<Border>("mainB"));
            Assert.Equal((false, true, 2), (above.IsChecked, below.IsChecked, changes));

            CultureInfo culture = CultureInfo.InvariantCulture;
            var ports = new PortToImageConverter();
            Assert.Equal(["ble_logo.png", "usb_logo.png", "serial_port.png", "port.png", "ble_logo.png"],
                new object?[] { IType.TYPE_BLE, IType.TYPE_SERIAL_USB, IType.TYPE_SERIALPORT, IType.RFHub, null }.Select(v => ports.Convert(v!, typeof(string), null!, culture)));
            var border = new SelectedRecordPortBorderColorConverter();
            // Values that are not booleans get the gray border but are treated as visible.
            Assert.Equal([Brush.Black, Brush.Gray, Brush.Gray], new object[] { true, false, "x" }.Select(v => border.Convert(v, null, null, culture)));
            Assert.Equal([true, false, true], new object[] { true, false, "x" }.Select(v => new BooleanToVisibilityConverter().Convert(v, typeof(bool), null!, culture)));
            Assert.Equal([Colors.LightSkyBlue, Colors.Transparent], new object[] { true, false }.Select(v => new BackGroundConverter().Convert(v, typeof(Color), null, culture)));

            var g = new SimulatedGauge("G812", 6);
            var port = new SimulatedPort(g, IType.SERIAL);
            await port.Open();
            // The hub screen sits on a port opened directly, with no scan; pressing disconnect
            // must raise ConnectionClosed and close the port.
            var g812 = new G812Ui(new G800Gauge(port, "G812_1.0.0"));
            bool closed = false;
            g812.ConnectionClosed += (_, _) => closed = true;
            Press(g812.FindByName<Button>("disconnectButton"));
            Assert.True(closed);
            Assert.False(port.IsOpen);
        });
    }
}
