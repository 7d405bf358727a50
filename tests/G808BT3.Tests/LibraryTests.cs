/*
 * Checks the library's decoding and bookkeeping routines directly, without any page: BLE
 * advertisements, live-status replies, level and fault strings, CRC32, settings copies and
 * device-list records. The inputs are raw byte buffers assembled field by field with the two
 * helpers below, so each expected string can be traced back to the numbers that produced it.
 */
using G808BT3Sys;
using ISerialMP;
using ISerialMP.Simulation;
using BLERecord = ISerialMP.Interop.NativeBLE.DeviceRecord;

namespace G808BT3.Tests;

public class LibraryTests
{
    /// <summary>
    /// Concatenates the fields' bytes in the machine's byte order: one byte for a byte, four for a
    /// float or int, two for a short or ushort. Any other type throws, and an uncast literal such
    /// as 0 is an int that takes four bytes, which is why single bytes are written as (byte)0.
    /// </summary>
    private static byte[] bytes(params object[] fields) => fields.SelectMany(f => f switch
    {
        byte b => new[] { b },
        float v => BitConverter.GetBytes(v),
        int v => BitConverter.GetBytes(v),
        short v => BitConverter.GetBytes(v),
        ushort v => BitConverter.GetBytes(v),
        _ => throw new ArgumentException(),
    }).ToArray();

    // Level word: level in bits 0-9, bar state 11-14, level mode 15-16, temperature 17-31.
    private static int levelWord(int level, int bar, int mode, int temperature) =>
        level | ((bar & 0xF) << 11) | (mode << 15) | ((temperature & 0x7FFF) << 17);

    /// <summary>
    /// The advertisement is 21 bytes: a page byte, two float volumes, two level words and a flags
    /// int. Tank 0 reads 100 counts in mode 2 as 25.00", and its temperature of 2150 shows as
    /// 21.500. Tank 1 reads 60 counts in mode 3 as 20.00".
    /// </summary>
    [Fact]
    public void S1_DecodeBLEAdvertisements()
    {
        // Serial 12345, rise permit (bit 20), Fahrenheit (bit 25), units us_gal and liters.
        var packet = new BLEPacket(bytes((byte)0, 12.5f, 3.25f,
            levelWord(100, 0, 2, 2150), levelWord(60, 1, 3, -100), 12345 | (1 << 20) | (1 << 25) | (1 << 26) | (3 << 29)));

        Assert.True(packet.IsValid);
        Assert.False(packet.IsExtended);
        Assert.Equal("12345", packet.Serial);
        Assert.True(packet.RiseAlarm_Permit && packet.Celsius_nFahrenheit);
        Assert.Equal("12.500 us_gal (25.00\") 21.500 °F", packet.Tank0String);
        Assert.Equal("3.250 liters (20.00\")", packet.Tank1String);
        Assert.Equal("Init", packet.Tank2String);
        Assert.True(packet.IsNotInBootloader);

        // A packet with page byte 1 fills tanks 2 and 3. Level 50 in mode 0 reads 5.00", and bar
        // state -6 is masked by 0xF to 10, which tank 3 reports as Bootloader. The flags lack bit
        // 25, so the Celsius flag clears.
        packet.Update(new BLEPacket(bytes((byte)1, 7f, 0f,
            levelWord(50, 2, 0, 0), levelWord(0, -6, 0, 0), 12345 | (2 << 26))));
        Assert.True(packet.IsExtended);
        Assert.False(packet.Celsius_nFahrenheit);
        Assert.Equal("7.000 m3 (5.00\")", packet.Tank2String);
        Assert.Equal("Bootloader", packet.Tank3String);
        Assert.False(packet.IsNotInBootloader);
        Assert.False(packet.IsExtended);

        // A buffer of 20 zero bytes, one byte shorter than the packets above, is expected to be
        // rejected.
        Assert.False(new BLEPacket(new byte[20]).IsValid);
    }

    [Fact]
    public void S2_DecodeLiveStatusReply()
    {
        // Layout: reset, warning and overflow floats, two flag bytes, 7 logs, level 40,
        // temperature 2350 and a pad byte, then per tank a float volume and a byte with units in
        // the high nibble and mode in the low one. Level 40 in mode 2 gives 10.00", and 2350 gives
        // 23.500 °F.
        var b = new ByteBuffer(bytes(1.5f, 2.5f, 3.5f, (byte)0x81, (byte)0x15, (ushort)7,
            (ushort)40, (short)2350, (byte)0,
            10f, (byte)((1 << 4) | 2),
            -3f, (byte)((3 << 4) | 2)));
        var p = new RTPacketV1(b, 2);

        Assert.Equal([1.5f, 2.5f, 3.5f], new[] { p.ResetVolume, p.WarningVolume, p.OverflowVolume });
        Assert.True(p.Celsius_nFahrenheit);
        Assert.Equal(1, p.SelectedTankRemote);
        Assert.Equal(7, p.AvailableLogs);
        Assert.True(p.RiseAlarm_SS && p.OverflowAlarm_SS && p.RiseAlarm_SS_Selected);
        Assert.False(p.WarningAlarm_Horn || p.TemperatureAlarm_SS || p.OverflowAlarm_SS_Selected);
        Assert.Equal([1, 3], p.VolumeUnits);
        Assert.Equal("10.000 us_gal", p.GetVolumeString(p.Volume[0], 0));
        // A volume of -3 is a fault code, so it shows the same "Sun" text as
        // GetExceptionString(-3).
        Assert.Equal("Sun", p.GetVolumeString(p.Volume[1], 1));
        Assert.Equal("Bad Channel", p.GetVolumeString(0, 2));
        Assert.Equal("[Tank 1] 10.000 us_gal (10.00\") 23.500 °F", p.GetExtendedInformationString(0));
        Assert.Equal("Sun", p.GetExtendedInformationString(1));
        Assert.Equal("BAD CHANNEL", p.GetExtendedInformationString(2));
        // Eight counts in tank 1's mode 2 divide by four to give 2.00".
        Assert.Equal("2.00\"", p.GetLevelStringWithoutBarState(8, 1));
    }

    [Fact]
    public void S3_LevelAndFaultStrings()
    {
        // Each display mode turns its counts into one inch.
        Assert.Equal("1.00\"", SBar.GetLevelString(4, (int)SBar.Mode.Quarter, (int)SBar.State.TX));
        Assert.Equal("1.00\"", SBar.GetLevelString(3, (int)SBar.Mode.Third, (int)SBar.State.X));
        Assert.Equal("1.00\"", SBar.GetLevelString(6, (int)SBar.Mode.Sixth, (int)SBar.State.HX_XD));
        Assert.Equal("1.00\"", SBar.GetLevelString(10, (int)SBar.Mode.Tenth, (int)SBar.State.HX_XD));
        // With bar state X, the quarter mode shows the raw count between stars instead of inches.
        Assert.Equal("* 5 *", SBar.GetLevelString(5, (int)SBar.Mode.Quarter, (int)SBar.State.X));
        Assert.Equal("BarOoR", SBar.GetLevelString(5, 0, 3));
        Assert.Equal("CalOoR", SBar.GetLevelString(5, 4, 0));
        Assert.Equal(SBar.DisplayMode.XD, SBar.GetDisplayMode(2, 1));

        Assert.Equal("1.00\"", SBar.getLevelString2(6, (int)SBar.Mode.Sixth, 0));
        Assert.Equal("7 c", SBar.getLevelString2(7, (int)SBar.Mode.Invalid, 0));

        Assert.Equal("Sun", SBar.GetExceptionString(-3));
        Assert.Equal("NaE", SBar.GetExceptionString(-7));
        Assert.Equal("OoR", SBar.GetExceptionString(0));
    }

    [Fact]
    public void S4_Checksums()
    {
        Assert.Equal(0x0376E6E7u, Util.CRC32_Ethernet("123456789"u8.ToArray()));
        // Empty input leaves the register at its third argument, so that value comes back
        // unchanged.
        Assert.Equal(0x1234u, Util.CRC32([], 0x04C11DB7, 0x1234));
    }

    [Fact]
    public void S5_SettingsBookkeeping()
    {
        // 0xFD is 11111101. Only the low three bits, one per tank, are kept, so reading back gives
        // [true, false, true] and 0b101 = 5.
        var s = new SettingsStruct(3) { ResetEdge = 0xFD };
        Assert.Equal([true, false, true], s.ResetEdgeAbove);
        Assert.Equal(5, s.ResetEdge);
        s.Alarms[1].Warning = 300;

        SettingsStruct clone = s.Clone();
        var imported = new SettingsStruct();
        imported.Import(s);
        // The original is changed after copying, so the asserts below pass only if Clone and
        // Import copy the alarm and edge arrays rather than share them.
        s.Alarms[1].Warning = 1;
        s.ResetEdgeAbove[0] = false;

        foreach (SettingsStruct copy in new[] { clone, imported })
        {
            Assert.Equal(300, copy.Alarms[1].Warning);
            Assert.Equal(5, copy.ResetEdge);
        }
        Assert.Equal(0, new SettingsStruct().WarningEdge);
    }

    [Fact]
    public void S11_DeviceListEntry()
    {
        var gauge = new SimulatedGauge("G808", 2) { Serial = 77 };
        var entry = new UIRecord(new BLERecord(gauge, DevicePresence.BLE_DeviceFound, gauge.Advertisement(0)));
        BLEPacket packet = entry.BLEPacket;
        Assert.Equal("G808 SN: 77", entry.Description);

        gauge.Tanks[0].Volume = 9f;
        var again = new UIRecord(new BLERecord(gauge, DevicePresence.BLE_DeviceFound, gauge.Advertisement(0)));
        // Records from the same gauge compare equal even though the volume changed, and Update
        // refreshes the existing packet object in place, so it now reads 9.
        Assert.Equal(entry, again);
        entry.Update(again);
        Assert.Same(packet, entry.BLEPacket);
        Assert.Equal(9f, packet.Volume[0]);

        var other = new SimulatedGauge("G808", 2);
        Assert.NotEqual(entry, new UIRecord(new BLERecord(other, DevicePresence.BLE_DeviceFound, other.Advertisement(0))));
    }
}
