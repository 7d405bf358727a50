using ISerialMP;
using ISerialMP.Simulation;

namespace G808BT3.Tests;

public static class Gauges
{
    /// <summary>
    /// A G808 with two tanks: 25 us_gal at 100 counts in quarter inches, and 40 liters at 300
    /// counts in thirds, the second past its rising warning setpoint.
    /// </summary>
    public static SimulatedGauge G808()
    {
        var g = new SimulatedGauge("G808", 2) { Serial = 808, AvailableLogs = 5 };
        g.Tanks[0] = new SimulatedTank { Volume = 25f, Level = 100, LevelMode = 2, Units = 1, Temperature = 2150, Reset = 50, Warning = 700, Overflow = 900, TemperatureAlarm = 6000, WarningAbove = true, OverflowAbove = true, TemperatureAbove = true };
        g.Tanks[1] = new SimulatedTank { Volume = 40f, Level = 300, LevelMode = 3, BarState = 1, Units = 3, Reset = 60, Warning = 250, Overflow = 800, TemperatureAlarm = 3000, WarningAbove = true, OverflowAbove = true, TemperatureAbove = true };
        return g;
    }
}

public static class Wait
{
    /// <summary>
    /// Polls until the condition holds; fails the test after the time limit.
    /// </summary>
    public static async Task Until(Func<bool> condition, int milliseconds = 10000)
    {
        var limit = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < limit, "condition not met in time");
            await Task.Delay(20);
        }
    }
}

/// <summary>
/// A port that answers every command with the next of the given lines, to reach replies that a
/// working gauge never sends.
/// </summary>
public class ScriptedPort(params string[] replies) : ISerial
{
    private readonly Queue<string> replies = new(replies);
    private string? pending;

    public override IType Type => IType.SERIAL;
    public override bool IsOpen => true;
    public override Task<OperationResult> Open() => Task.FromResult(new OperationResult(true, "open"));
    public override void Close() { }

    public override Task<OperationResult> Write(string data)
    {
        pending = replies.Count > 0 ? replies.Dequeue() : null;
        return Task.FromResult(new OperationResult(true, "sent"));
    }

    public override Task<OperationResult> ReadLine(uint timeout)
    {
        var ans = new OperationResult(pending != null, pending ?? "Timeout");
        pending = null;
        return Task.FromResult(ans);
    }
}
