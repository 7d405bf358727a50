// Stand-in for a G808/G812 tank gauge (a device): it holds its state and answers each command line
// from that state, advertises over BLE and keeps a bootloader with its own flash.
using System.Text;

namespace ISerialMP.Simulation;

public class SimulatedTable
{
    public ushort Units { get; set; }
    public ushort DecPoint { get; set; }
    public ushort BarOffset { get; set; }
    public ushort TableOffset { get; set; }
    public ushort LevelMode { get; set; }
    public float MaxVolume { get; set; }
    public string Label { get; set; } = "";
    public List<float> Points { get; set; } = [];
    public List<string> Displays { get; set; } = [];
}

public class SimulatedTank
{
    public float Volume { get; set; }
    /// <summary>Level in counts, 10 bits.</summary>
    public int Level { get; set; }
    /// <summary>Hundredths of a degree.</summary>
    public int Temperature { get; set; }
    public int BarState { get; set; }
    public int LevelMode { get; set; }
    public int Units { get; set; }
    public int Reset { get; set; }
    public int Warning { get; set; }
    public int Overflow { get; set; }
    public int TemperatureAlarm { get; set; }
    public bool ResetAbove { get; set; }
    public bool WarningAbove { get; set; }
    public bool OverflowAbove { get; set; }
    public bool TemperatureAbove { get; set; }
    public SimulatedTable Table { get; set; } = new();

    /// <summary>
    /// Bit 0 reset, bit 1 warning, bit 2 overflow, bit 3 temperature: each on when the reading is
    /// past its setpoint on the side its edge names.
    /// </summary>
    public int Alarms =>
        (past(Level, Reset, ResetAbove) ? 1 : 0) | (past(Level, Warning, WarningAbove) ? 2 : 0) |
        (past(Level, Overflow, OverflowAbove) ? 4 : 0) | (past(Temperature, TemperatureAlarm, TemperatureAbove) ? 8 : 0);

    private static bool past(int value, int setpoint, bool above) => above ? value >= setpoint : value <= setpoint;

    /// <summary>
    /// The table's volume at a level: point (level - BarOffset), held at the table's ends.
    /// </summary>
    public float VolumeAt(int level) =>
        Table.Points.Count == 0 ? 0 : Table.Points[Math.Clamp(level - Table.BarOffset, 0, Table.Points.Count - 1)];
}

public class SimulatedGauge
{
    public const uint FlashBase = 0x08000000;
    private const int tableBase = 0x0803C000;

    private readonly object gate = new();
    private readonly SortedDictionary<int, byte[]> slices = [];
    private SimulatedTable? pendingTable;
    private int pendingIndex = -1;

    public string Product { get; set; }
    public string Version { get; set; } = "1.0.0";
    public string Name => Product + " BT3";
    public IType Link { get; set; }
    public VidPidPair UsbId { get; set; } = VidPidPair.STM_HID_CubeMX;
    public int Serial { get; set; } = 1;
    public SimulatedTank[] Tanks { get; set; }
    public int Channels => Tanks.Length;
    public bool Fahrenheit { get; set; }
    public int SelectedTank { get; set; }
    /// <summary>Reset, warning, overflow and temperature pointers from the last status request.</summary>
    public int[] Pointers { get; } = new int[4];
    /// <summary>How many status requests carried each override bit.</summary>
    public int[] OverrideCounts { get; } = new int[8];
    public int SaveKey { get; set; }
    public int AvailableLogs { get; set; }
    public bool BLEFlag { get; set; }
    public DateTime Clock { get; private set; }
    public bool Advertising { get; set; } = true;
    /// <summary>A silent gauge answers nothing.</summary>
    public bool Silent { get; set; }
    public bool InBootloader { get; set; }
    public byte[] Flash { get; } = Enumerable.Repeat((byte)0xFF, 0x40000).ToArray();
    private readonly List<string> received = [];
    /// <summary>Every command line received, in order.</summary>
    public IReadOnlyList<string> Received
    {
        get { lock (gate) return received.ToArray(); }
    }

    public SimulatedGauge(string product, int channels, IType link = IType.TYPE_BLE)
    {
        Product = product;
        Link = link;
        Tanks = Enumerable.Range(0, channels).Select(_ => new SimulatedTank()).ToArray();
    }

    public int AdvertisingPackets => Math.Clamp((Channels + 1) / 2, 1, 4);

    /// <summary>
    /// The MPEG-2 CRC-32 the bootloader checks with: MSB first, polynomial 0x04C11DB7, seed
    /// 0xFFFFFFFF, no final XOR.
    /// </summary>
    public static uint Crc(IEnumerable<byte> data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            crc ^= (uint)b << 24;
            for (int i = 0; i < 8; i++) crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
        }
        return crc;
    }

    /// <summary>
    /// Advertising packet: id, two volumes, two level words and the serial with its flags.
    /// </summary>
    public byte[] Advertisement(int id)
    {
        lock (gate)
        {
            var b = new ByteBuffer();
            b.Add((byte)id);
            SimulatedTank none = new() { BarState = -1 };
            SimulatedTank left = id * 2 < Channels ? Tanks[id * 2] : none;
            SimulatedTank right = id * 2 + 1 < Channels ? Tanks[id * 2 + 1] : none;
            b.AddFloat(left.Volume);
            b.AddFloat(right.Volume);
            foreach (SimulatedTank t in new[] { left, right })
            {
                int bar = InBootloader ? -6 : t.BarState;
                b.AddInt32((t.Level & 0x3FF) | ((bar & 0xF) << 11) | ((t.LevelMode & 3) << 15) | ((t.Temperature & 0x7FFF) << 17));
            }
            int alarms = Tanks.Aggregate(0, (a, t) => a | t.Alarms);
            int flags = (alarms & 7) | (BLEFlag ? 8 : 0) | ((alarms & 8) << 1) | (Fahrenheit ? 32 : 0);
            b.AddInt32((Serial & 0xFFFFF) | (flags << 20) | ((left.Units & 7) << 26) | ((right.Units & 7) << 29));
            return b.ToArray();
        }
    }

    /// <summary>
    /// Takes what the port sends and returns the reply lines, each ended by '\r'.
    /// </summary>
    public string Receive(string data)
    {
        var reply = new StringBuilder();
        foreach (string line in data.Split('\r', StringSplitOptions.RemoveEmptyEntries))
        {
            lock (gate)
            {
                if (Silent) continue;
                received.Add(line);
                reply.Append(answer(line)).Append('\r');
            }
        }
        return reply.ToString();
    }

    private static ByteBuffer? decode(string text)
    {
        var b = new ByteBuffer(text);
        return b.FromB64() ? b : null;
    }

    private static int number(string text) => int.TryParse(text, out int n) ? n : -1;

    private static string encode(string head, ByteBuffer b)
    {
        b.ToBase64();
        return head + "," + b;
    }

    private string answer(string line)
    {
        if (line == "AT+VERSTR?") return $"VERSTR,{Product}{(InBootloader ? "Boot" : "")}_{Version}";
        if (line == "AT+DISC") return "DISC,OK";
        if (line == "AT+UPDATE")
        {
            InBootloader = true;
            return "UPDATE,OK";
        }
        if (InBootloader)
        {
            string arg = line[(line.IndexOf(',') + 1)..];
            return line.Split(',')[0] switch
            {
                "BOOT+PREPARE" => prepare(),
                "BOOT+SLICE" => slice(decode(arg)),
                "BOOT+FLASH" => flash(decode(arg)),
                "BOOT+VERIFY" => verify(decode(arg)),
                "BOOT+MAINAPP" => mainApp(),
                _ => "ERR",
            };
        }
        if (line.StartsWith("AT+CFG?")) return configuration(decode(line[7..]));
        if (line.StartsWith("AT+CFG,")) return saveSettings(decode(line[7..]));
        if (line.StartsWith("AT+STA")) return status(decode(line[6..]));
        if (line.StartsWith("AT+CALHEAD?,")) return tableHeader(number(line[12..]));
        if (line.StartsWith("AT+CALPT?,")) return tablePoints(decode(line[10..]));
        if (line.StartsWith("AT+CALHEAD=")) return writeHeader(decode(line[11..]));
        if (line.StartsWith("AT+CALPT=")) return writePoints(decode(line[9..]));
        if (line.StartsWith("AT+CALWR=")) return commitTable(number(line[9..]));
        return "ERR";
    }

    private string configuration(ByteBuffer? time)
    {
        if (time == null || time.Count < 14) return "CFG,ERR";
        ushort[] t = Enumerable.Range(0, 6).Select(_ => time.GetUInt16()).ToArray();
        Clock = new DateTime(t[5], t[4], t[3], t[2], t[1], t[0], DateTimeKind.Utc);
        var b = new ByteBuffer();
        b.Add((byte)Channels);
        b.Add((byte)((SelectedTank << 4) | (Fahrenheit ? 1 : 0)));
        b.AddInt32(Serial);
        foreach (SimulatedTank tank in Tanks)
        {
            b.AddUInt16((ushort)tank.Reset);
            b.AddUInt16((ushort)tank.Warning);
            b.AddUInt16((ushort)tank.Overflow);
            b.AddInt16((short)tank.TemperatureAlarm);
        }
        b.Add(edges(t => t.ResetAbove));
        b.Add(edges(t => t.WarningAbove));
        b.Add(edges(t => t.OverflowAbove));
        b.Add(edges(t => t.TemperatureAbove));
        return encode("CFG", b);
    }

    private byte edges(Func<SimulatedTank, bool> above) =>
        (byte)Enumerable.Range(0, Channels).Sum(i => above(Tanks[i]) ? 1 << i : 0);

    private string saveSettings(ByteBuffer? b)
    {
        if (b == null || b.Count != 8 + Channels * 8 || b[3] != Channels) return "CFG,ERR";
        SaveKey = b.GetUInt16();
        Fahrenheit = b.GetUInt8() != 0;
        b.GetUInt8();
        foreach (SimulatedTank tank in Tanks)
        {
            tank.Reset = b.GetUInt16();
            tank.Warning = b.GetUInt16();
            tank.Overflow = b.GetUInt16();
            tank.TemperatureAlarm = b.GetInt16();
        }
        int[] edge = [b.GetUInt8(), b.GetUInt8(), b.GetUInt8(), b.GetUInt8()];
        for (int i = 0; i < Channels; i++)
        {
            Tanks[i].ResetAbove = (edge[0] & (1 << i)) != 0;
            Tanks[i].WarningAbove = (edge[1] & (1 << i)) != 0;
            Tanks[i].OverflowAbove = (edge[2] & (1 << i)) != 0;
            Tanks[i].TemperatureAbove = (edge[3] & (1 << i)) != 0;
        }
        return "CFG,OK";
    }

    private string status(ByteBuffer? request)
    {
        if (request == null || request.Count != 12) return "STA,ERR";
        for (int i = 0; i < 4; i++) Pointers[i] = request.GetUInt16();
        int selected = request.GetUInt16();
        if (selected < Channels) SelectedTank = selected;
        int overrides = request.GetUInt16();
        for (int i = 0; i < 8; i++) OverrideCounts[i] += (overrides >> i) & 1;

        SimulatedTank tank = Tanks[SelectedTank];
        var b = new ByteBuffer();
        b.AddFloat(tank.VolumeAt(Pointers[0]));
        b.AddFloat(tank.VolumeAt(Pointers[1]));
        b.AddFloat(tank.VolumeAt(Pointers[2]));
        b.Add((byte)((Fahrenheit ? 0x80 : 0) | SelectedTank));
        b.Add((byte)(Tanks.Aggregate(0, (a, t) => a | t.Alarms) | (tank.Alarms << 4)));
        b.AddUInt16((ushort)AvailableLogs);
        b.AddUInt16((ushort)tank.Level);
        b.AddInt16((short)tank.Temperature);
        b.Add((byte)tank.BarState);
        foreach (SimulatedTank t in Tanks)
        {
            b.AddFloat(t.BarState < 0 ? t.BarState : t.Volume);
            b.Add((byte)((t.Units << 4) | (t.LevelMode & 0x0F)));
        }
        return encode("STA", b);
    }

    private string tableHeader(int index)
    {
        if (index < 0 || index >= Channels) return "ERR";
        SimulatedTable table = Tanks[index].Table;
        var b = new ByteBuffer();
        foreach (int v in new int[] { index, table.Units, table.DecPoint, table.Points.Count, table.BarOffset, table.TableOffset, table.LevelMode })
            b.AddUInt16((ushort)v);
        b.AddFloat(table.MaxVolume);
        b.AddString(table.Label.PadRight(32, '\0'));
        return encode("CALHEAD", b);
    }

    private string tablePoints(ByteBuffer? request)
    {
        if (request == null || request.Count != 6) return "ERR";
        int index = request.GetUInt16(), first = request.GetUInt16(), count = request.GetUInt16();
        if (index >= Channels || first + count > Tanks[index].Table.Points.Count) return "ERR";
        var b = new ByteBuffer();
        foreach (float p in Tanks[index].Table.Points.GetRange(first, count)) b.AddFloat(p);
        return encode("CALPT", b);
    }

    private string writeHeader(ByteBuffer? b)
    {
        if (b == null || b.Count != 50) return "ERR";
        SaveKey = b.GetUInt16();
        int index = b.GetUInt16();
        if (index >= Channels) return "ERR";
        pendingIndex = index;
        pendingTable = new SimulatedTable
        {
            Units = b.GetUInt16(),
            LevelMode = b.GetUInt16(),
            DecPoint = b.GetUInt16(),
            BarOffset = Tanks[index].Table.BarOffset,
        };
        int length = b.GetUInt16();
        pendingTable.TableOffset = b.GetUInt16();
        pendingTable.MaxVolume = b.GetFloat();
        pendingTable.Label = b.GetString(32).TrimEnd('\0');
        pendingTable.Points = [.. new float[length]];
        pendingTable.Displays = [.. new string[length]];
        var ans = new ByteBuffer();
        ans.AddInt32(tableBase);
        return encode("CALHEAD", ans);
    }

    private string writePoints(ByteBuffer? b)
    {
        if (b == null || b.Count < 6 || pendingTable == null) return "ERR";
        int first = (b.GetInt32() - tableBase) / 8, count = b.GetUInt16();
        if (b.Count != 6 + count * 8 || first < 0 || first + count > pendingTable.Points.Count) return "ERR";
        for (int i = first; i < first + count; i++)
        {
            pendingTable.Points[i] = b.GetFloat();
            pendingTable.Displays[i] = b.GetString(4);
        }
        return "CALPT,OK";
    }

    private string commitTable(int index)
    {
        if (pendingTable == null || index != pendingIndex) return "ERR";
        Tanks[index].Table = pendingTable;
        pendingTable = null;
        return "CALWR,OK";
    }

    private string prepare()
    {
        slices.Clear();
        return "PREPARE,OK";
    }

    private string slice(ByteBuffer? b)
    {
        if (b == null || b.Count < 8) return "SLICE,ERR";
        uint crc = b.GetUInt32();
        int index = b.GetUInt16(), length = b.GetUInt16();
        byte[] data = b.Skip(8).ToArray();
        if (data.Length != length || Crc(data) != crc) return "SLICE,ERR";
        slices[index] = data;
        return "SLICE,OK";
    }

    /// <summary>
    /// The flash region a FLASH or VERIFY frame names (address, CRC, size); null when the frame is
    /// bad or the region lies outside the flash.
    /// </summary>
    private (int offset, uint crc, int size)? region(ByteBuffer? b)
    {
        if (b == null || b.Count != 12) return null;
        long offset = b.GetUInt32() - (long)FlashBase;
        uint crc = b.GetUInt32();
        int size = b.GetInt32();
        return offset >= 0 && offset + size <= Flash.Length ? ((int)offset, crc, size) : null;
    }

    private string flash(ByteBuffer? b)
    {
        byte[] sector = slices.Values.SelectMany(s => s).ToArray();
        slices.Clear();
        if (region(b) is not { } r || sector.Length != r.size || Crc(sector) != r.crc) return "FLASH,ERR";
        sector.CopyTo(Flash, r.offset);
        return "FLASH,OK";
    }

    private string verify(ByteBuffer? b) =>
        region(b) is { } r && Crc(Flash.Skip(r.offset).Take(r.size)) == r.crc ? "VERIFY,OK" : "VERIFY,ERR";

    private string mainApp()
    {
        InBootloader = false;
        return "MAINAPP,OK";
    }
}
