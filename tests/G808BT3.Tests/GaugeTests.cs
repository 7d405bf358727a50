/*
 * Tests that drive G800Gauge sessions and G800Firmware updates against a SimulatedGauge behind a
 * SimulatedPort, or against ScriptedPort replies for malformed or failing answers. Each test sets
 * the gauge's state, runs one session command, then checks both what the session reports and what
 * the gauge kept: Received, Pointers, OverrideCounts, tank tables or Flash. Polls and realtime
 * packets arrive asynchronously, so the tests wait on conditions with Wait.Until instead of fixed
 * delays. The packet list shared with the RTUpdateReceived handler is read and written under a
 * lock.
 */
using G808BT3Sys;
using ISerialMP;
using ISerialMP.Simulation;

namespace G808BT3.Tests;

public class GaugeTests
{
    /// <summary>
    /// The port is opened before G800Gauge gets it, because SimulatedPort.Write answers "Port
    /// closed" on a closed port and every command would then fail.
    /// </summary>
    private static async Task<G800Gauge> session(SimulatedGauge g)
    {
        var port = new SimulatedPort(g, IType.SERIAL);
        await port.Open();
        return new G800Gauge(port, "G808_1.0.0");
    }

    [Fact]
    public async Task S6_OpenAndPollAGaugeSession()
    {
        SimulatedGauge g = Gauges.G808();
        g.SelectedTank = 1;
        g.Fahrenheit = true;
        // configuration() packs each edge flag as bit i for tank i, so setting ResetAbove on tank
        // 1 alone gives the ResetEdge value 2 (binary 10) checked below.
        g.Tanks[1].ResetAbove = true;
        // A negative alarm goes out through AddInt16, so this checks that the session reads the
        // temperature word as signed.
        g.Tanks[0].TemperatureAlarm = -500;
        G800Gauge session = await GaugeTests.session(g);
        var packets = new List<RTPacketV1>();
        // The handler runs on the session's polling path while the test reads the list, hence the
        // lock on both sides.
        session.RTUpdateReceived += (_, p) => { lock (packets) packets.Add(p); };

        Assert.True(await session.Open());
        Assert.Equal("G808 1.0.0", session.Version);
        Assert.Equal(2, session.Channels);
        Assert.True(session.Settings.Celcius_nFahrenheit);
        Assert.Equal(1, session.SelectedTankPointer);
        Assert.Equal(808, session.SerialNumber);
        Assert.Equal([50, 700, 900, -500], new[] { session.Settings.Alarms[0].Reset, session.Settings.Alarms[0].Warning, session.Settings.Alarms[0].Overflow, session.Settings.Alarms[0].Temperature });
        Assert.Equal([2, 3, 3, 3], new[] { session.Settings.ResetEdge, session.Settings.WarningEdge, session.Settings.ShutdownEdge, session.Settings.TemperatureEdge });
        await Wait.Until(() => { lock (packets) return packets.Count > 0; });
        Assert.Equal(40f, packets[0].Volume[1]);

        // These values reach the gauge on the next status request, where status() stores the four
        // pointer words, takes the selected tank if it is below Channels, and adds each override
        // bit into OverrideCounts.
        session.ResetPointer = 11;
        session.WarningPointer = 22;
        session.OverflowPointer = 33;
        session.SelectedTankPointer = 0;
        session.Overrides[1] = true;
        session.ForceUpdate();
        await Wait.Until(() => g.OverrideCounts[1] == 1 && g.SelectedTank == 0);
        // The fourth pointer, for temperature, is never set by the test and arrives as 0.
        Assert.Equal([11, 22, 33, 0], g.Pointers);
        // After waiting for at least two more requests, OverrideCounts[1] is still 1, so the test
        // proves the override was sent with one request only and not with each later poll.
        int polls = g.Received.Count;
        await Wait.Until(() => g.Received.Count > polls + 1);
        Assert.Equal(1, g.OverrideCounts[1]);

        // A status reply too short for the session's two channels does not stop the polling.
        SimulatedTank[] tanks = g.Tanks;
        // With one tank, Channels is 1 and status() writes one per-tank block (a float and a byte)
        // instead of two. SelectedTank was moved to 0 above, so Tanks[SelectedTank] still has an
        // entry.
        g.Tanks = [tanks[0]];
        polls = g.Received.Count;
        await Wait.Until(() => g.Received.Count > polls);
        g.Tanks = tanks;
        int seen = packets.Count;
        // New packets after restoring both tanks show that polling went on past the short replies.
        await Wait.Until(() => { lock (packets) return packets.Count > seen; });

        await session.Close();
        Assert.Equal("AT+DISC", g.Received.Last());
        Assert.False(session.port.IsOpen);
    }

    [Fact]
    public async Task S6_SilentOrBootloaderGaugeFailsOpenAndAnOutOfRangeTankFallsBackToZero()
    {
        // A silent gauge skips every line in Receive, so nothing is queued and ReadLine times out.
        // A gauge in its bootloader answers VERSTR with "Boot" in the product and "ERR" to any
        // other AT command.
        Assert.False(await (await session(new SimulatedGauge("G808", 2) { Silent = true })).Open());
        Assert.False(await (await session(new SimulatedGauge("G808", 2) { InBootloader = true })).Open());

        // configuration() sends SelectedTank in the high nibble without range checks, so the
        // session receives tank 2 of a two-channel gauge and the test expects pointer 0 instead.
        G800Gauge clamped = await session(new SimulatedGauge("G808", 2) { SelectedTank = 2 });
        Assert.True(await clamped.Open());
        Assert.Equal(0, clamped.SelectedTankPointer);
        await clamped.Close();

        // A link that drops during a command fails it, and the next command still gets the port.
        var dropping = new DroppingPort { Dropped = true };
        G800Gauge dropped = new G800Gauge(dropping, "G808_1");
        Assert.False(await dropped.Open());
        dropping.Dropped = false;
        // WaitAsync bounds the call, so if the failed Open left the port held, the test fails
        // after ten seconds instead of hanging.
        Assert.Equal("No response", await dropped.SaveSettings().WaitAsync(TimeSpan.FromSeconds(10)));
    }

    private class DroppingPort : ScriptedPort
    {
        public bool Dropped { get; set; }
        public override Task<OperationResult> ReadLine(uint timeout) => Dropped ? throw new IOException("Link dropped") : base.ReadLine(timeout);
    }

    [Theory]
    [InlineData("CFG")]
    [InlineData("CFG,!!!!")]
    [InlineData("CFG,AgA=")]
    public async Task S6_MalformedBadBase64OrShortConfigurationFailsOpen(string reply)
    {
        // The replies cover a missing payload, a payload that is not Base64 ('!' is outside its
        // alphabet) and a valid payload that is shorter than a configuration.
        Assert.False(await new G800Gauge(new ScriptedPort(reply), "G808_1").Open());
    }

    [Fact]
    public async Task S7_SaveSettings()
    {
        SimulatedGauge g = Gauges.G808();
        G800Gauge session = await GaugeTests.session(g);
        Assert.True(await session.Open());
        session.Settings.Alarms[1].Warning = 777;
        session.Settings.Alarms[1].Temperature = -1200;
        session.Settings.WarningEdgeAbove[1] = false;
        session.Settings.Celcius_nFahrenheit = true;
        // saveSettings() accepts a frame only when it is exactly 8 + Channels * 8 bytes long and
        // byte 3 equals Channels. For two tanks that is 24 bytes: the key, the unit byte, a pad
        // byte, four words per tank and four edge masks.
        session.SaveKey.Value = 0x00FF;

        Assert.Equal("CFG,OK", await session.SaveSettings());
        Assert.Equal(777, g.Tanks[1].Warning);
        // The gauge reads the temperature alarm with GetInt16, so -1200 survives the round trip
        // only if the session writes it as a signed word.
        Assert.Equal(-1200, g.Tanks[1].TemperatureAlarm);
        Assert.False(g.Tanks[1].WarningAbove);
        Assert.True(g.Fahrenheit);
        Assert.Equal(0x00FF, g.SaveKey);

        g.Silent = true;
        // A silent gauge neither records nor answers the line, so the session gets no reply at
        // all.
        Assert.Equal("No response", await session.SaveSettings());
        await session.Close();
    }

    /// <summary>
    /// Point i holds i * 1.5, so point 100 is 150, and BarOffset 4 shifts which point VolumeAt
    /// picks.
    /// </summary>
    private static SimulatedTable table(int points) => new()
    {
        Units = 3, DecPoint = 2, BarOffset = 4, TableOffset = 16, LevelMode = 1, MaxVolume = 250f, Label = "Diesel",
        Points = Enumerable.Range(0, points).Select(i => i * 1.5f).ToList(),
    };

    [Fact]
    public async Task S8_ReadCalibrationTable()
    {
        SimulatedGauge g = Gauges.G808();
        g.Tanks[1].Table = table(200);
        G800Gauge session = await GaugeTests.session(g);
        var reports = new List<(double progress, string text)>();

        Calibration cal = await session.ReadCalibrationTable(1, (p, t) => reports.Add((p, t)));

        // tableHeader sends seven 16-bit words (index, units, decPoint, point count, barOffset,
        // tableOffset, levelMode), the max volume as a float and the label padded with NULs to 32
        // characters. That is 14 + 4 + 32 = 50 bytes. The test expects raw units 3 to read as
        // liters and level mode 1 to read as Sixth.
        Assert.Equal((VolumeUnits.liters, 2, 200, 4, 16, LevelMode.Sixth, 250f, "Diesel"),
            (cal.Header.units, cal.Header.decPoint, cal.Header.length, cal.Header.barOffset, cal.Header.tableOffset, cal.Header.levelMode, cal.Header.maxVolume, cal.Header.label));
        Assert.Equal(g.Tanks[1].Table.Points, cal.Points.Select(p => p.Value));
        // Point 1 is 1.5, and with two decimals the test expects its display text as the four
        // characters " 150".
        Assert.Equal(" 150", cal.Points[1].Display);
        Assert.Equal(4, reports.Count);
        Assert.True(reports.Zip(reports.Skip(1)).All(r => r.First.progress < r.Second.progress && r.First.progress > 0));

        reports.Clear();
        // Tank 2 is past the gauge's two channels, so tableHeader answers "ERR". The session
        // returns null and reports progress -1 once.
        Assert.Null(await session.ReadCalibrationTable(2, (p, t) => reports.Add((p, t))));
        Assert.Equal(-1, reports.Single().progress);

        // A gauge that falls silent after the header gives back the table it sent, with a warning.
        var header = new ByteBuffer(new byte[50]);
        // Byte 6 lies in the fourth 16-bit word, which is the point count in tableHeader's layout.
        // The session reads this header as announcing 100 points, and the script has no reply for
        // the point requests that follow.
        header[6] = 100;
        header.ToBase64();
        reports.Clear();
        Calibration partial = await new G800Gauge(new ScriptedPort("CALHEAD," + header), "G808_1").ReadCalibrationTable(0, (p, t) => reports.Add((p, t))).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Empty(partial.Points);
        Assert.Equal((-1, "Incomplete table, expected 100 entries, received 0"), reports.Last());
    }

    [Theory]
    [InlineData("STA,AAAA")]
    [InlineData("CALHEAD,!!!!")]
    [InlineData("CALHEAD,AQA=")]
    public async Task S8_RaceBadBase64OrOtherTableReportsMinusOne(string reply)
    {
        // The replies cover an answer of the wrong kind, a payload that is not Base64 and a header
        // payload too short to hold a table.
        var reports = new List<double>();
        Assert.Null(await new G800Gauge(new ScriptedPort(reply), "G808_1").ReadCalibrationTable(0, (p, _) => reports.Add(p)));
        Assert.Equal([-1.0], reports);
    }

    [Fact]
    public async Task S9_WriteCalibration()
    {
        SimulatedGauge g = Gauges.G808();
        G800Gauge session = await GaugeTests.session(g);
        session.SaveKey.Value = 0x1234;
        var cal = new Calibration();
        cal.Header.units = VolumeUnits.m3;
        cal.Header.levelMode = LevelMode.Quarter;
        cal.Header.decPoint = 1;
        cal.Header.length = 100;
        cal.Header.maxVolume = 99f;
        cal.Header.label = "Water";
        // Each display is padded to four characters, the width writePoints reads with GetString(4)
        // for every point.
        cal.Points = Enumerable.Range(0, 100).Select(i => new Calibration.Point { Value = i, Display = $"{i,4}" }).ToList();
        var reports = new List<double>();

        // writeHeader needs exactly 50 bytes: the save key, index, units, levelMode, decPoint,
        // point count and tableOffset as words, then the float and the 32-byte label. It answers
        // tableBase, and writePoints turns each frame's address back into a point index with
        // (address - tableBase) / 8, since each point takes a 4-byte float and 4 display bytes.
        await session.WriteCalibration(0, cal, (p, _) => reports.Add(p));

        SimulatedTable written = g.Tanks[0].Table;
        // The test expects m3 to be sent as units 2 and Quarter as level mode 2. BarOffset is not
        // in the frame at all: writeHeader copies it from the tank's current table.
        Assert.Equal((2, 2, 1, 99f, "Water"), (written.Units, written.LevelMode, written.DecPoint, written.MaxVolume, written.Label));
        Assert.Equal(cal.Points.Select(p => p.Value), written.Points);
        Assert.Equal(cal.Points.Select(p => p.Display), written.Displays);
        Assert.Equal(3, g.Received.Count(l => l.StartsWith("AT+CALPT=")));
        Assert.Equal("AT+CALWR=0", g.Received.Last());
        Assert.Equal(0x1234, g.SaveKey);
        Assert.Equal(1.0, reports.Last());

        // A commit the gauge refuses is reported as a failure.
        reports.Clear();
        // The script answers the header, three point frames and then refuses the commit, so only
        // the final step fails.
        await new G800Gauge(new ScriptedPort(["CALHEAD,AAAAAA==", .. Enumerable.Repeat("CALPT,OK", 3), "CALWR,ERR"]), "G808_1").WriteCalibration(0, cal, (p, _) => reports.Add(p));
        Assert.Equal(-1.0, reports.Last());

        g.Silent = true;
        reports.Clear();
        await session.WriteCalibration(1, cal, (p, _) => reports.Add(p));
        Assert.Equal([-1.0], reports);
        // A silent gauge never reaches writeHeader, so no pending table exists, commitTable never
        // runs, and tank 1 keeps its empty table.
        Assert.Empty(g.Tanks[1].Table.Points);
    }

    /// <summary>
    /// The handler is added before Flash and removed after it, so a G800Firmware reused for a
    /// second flash does not keep adding to an earlier call's list.
    /// </summary>
    private static async Task<List<G800Firmware.UpdateMessage>> flash(G800Firmware firmware, ISerial port)
    {
        var events = new List<G800Firmware.UpdateMessage>();
        EventHandler<G800Firmware.UpdateMessage> add = (_, m) => events.Add(m);
        firmware.UpdateEvent += add;
        await firmware.Flash(port);
        firmware.UpdateEvent -= add;
        return events;
    }

    /// <summary>
    /// Builds the firmware from the image and returns the fresh gauge as well, so callers can
    /// inspect what it received.
    /// </summary>
    private static async Task<(List<G800Firmware.UpdateMessage> events, SimulatedGauge g)> flash(byte[] image, IType portType)
    {
        var g = Gauges.G808();
        return (await flash(await G800Firmware.Make(new MemoryStream(image)), new SimulatedPort(g, portType)), g);
    }

    [Fact]
    public async Task S10_FirmwareUpdate()
    {
        // A fixed seed gives the same 5000 bytes on every run, so a failure can be reproduced.
        byte[] image = new byte[5000];
        new Random(7).NextBytes(image);
        G800Firmware firmware = await G800Firmware.Make(new MemoryStream(image));
        SimulatedGauge g = Gauges.G808();

        var events = await flash(firmware, new SimulatedPort(g, IType.SERIAL));

        // The image is expected at flash offset 0x10000, that is at address 0x08010000, because
        // region() subtracts FlashBase from each frame's address.
        Assert.Equal(image, g.Flash.Skip(0x10000).Take(image.Length));
        Assert.Equal(3, g.Received.Count(l => l.StartsWith("BOOT+FLASH")));
        Assert.Contains(events, e => e.Message.StartsWith("Firmware update successful"));
        Assert.Equal(1f, events.Last().Progress);
        Assert.True(events.Zip(events.Skip(1)).All(p => p.First.Progress <= p.Second.Progress));
        // MAINAPP clears InBootloader, so this shows the update ended with the start command.
        Assert.False(g.InBootloader);

        // Flashed again, as a retry would, the same image is written and verified the same way.
        g = Gauges.G808();
        // A fresh gauge starts with all-0xFF flash again, so the comparison shows this flash wrote
        // the image itself.
        events = await flash(firmware, new SimulatedPort(g, IType.SERIAL));
        Assert.Equal(image, g.Flash.Skip(0x10000).Take(image.Length));
        Assert.Contains(events, e => e.Message.StartsWith("Firmware update successful"));
    }

    [Fact]
    public async Task S10_RejectedStepOrUnsupportedPortFailsTheUpdate()
    {
        // Larger than the gauge's flash above the application address.
        var (events, g) = await flash(new byte[200000], IType.SERIAL);
        Assert.Contains(events, e => e.Message.StartsWith("Firmware update failed"));
        Assert.Equal("AT+DISC", g.Received.Last());

        (events, g) = await flash(new byte[100], IType.TYPE_BLE);
        Assert.Contains(events, e => e.Message.StartsWith("Firmware update is not supported on port type: TYPE_BLE"));
        // The update is refused before any write, so the gauge receives no line at all.
        Assert.Empty(g.Received);

        // A bootloader that refuses to prepare gets no start command and the update fails.
        events = await flash(await G800Firmware.Make(new MemoryStream(new byte[100])), new ScriptedPort("VERSTR,G808Boot_1.0", "PREPARE,ERR"));
        Assert.Contains(events, e => e.Message.StartsWith("Firmware update failed"));
        Assert.DoesNotContain(events, e => e.Message.StartsWith("Firmware update successful"));
    }
}
