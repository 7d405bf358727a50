// Stand-in for an ISerialMP port (serial over BLE, or USB HID): carries command lines to a
// simulated gauge and queues the lines it answers.
using System.Collections.Concurrent;

namespace ISerialMP.Simulation;

public class SimulatedPort : ISerial
{
    private readonly SimulatedGauge gauge;
    private readonly IType type;
    private readonly BlockingCollection<string> received = new();
    private volatile bool open;

    public SimulatedPort(SimulatedGauge gauge, IType type)
    {
        this.gauge = gauge;
        this.type = type;
    }

    public override IType Type => type;
    public override bool IsOpen => open;

    public override Task<OperationResult> Open()
    {
        onLogEvent($"Opening {this}\r");
        if (!open)
        {
            open = true;
            onConnectionChanged(new OperationResult(true, "Connected"));
        }
        return Task.FromResult(new OperationResult(true, $"Connected to {gauge.Name}"));
    }

    public override void Close()
    {
        if (open)
        {
            open = false;
            onConnectionChanged(new OperationResult(false, "Disconnected"));
        }
    }

    public override Task<OperationResult> Write(string data)
    {
        if (!open) return Task.FromResult(new OperationResult(false, "Port closed"));
        foreach (string line in gauge.Receive(data).Split(LineTerminator, StringSplitOptions.RemoveEmptyEntries))
        {
            received.Add(line);
        }
        return Task.FromResult(new OperationResult(true, "Sent"));
    }

    public override async Task<OperationResult> ReadLine(uint timeout)
    {
        string? line = null;
        bool got = await Task.Run(() => received.TryTake(out line, (int)timeout));
        return got ? new OperationResult(true, line!) : new OperationResult(false, "Timeout");
    }

    public override string ToString() => $"{gauge.Name} ({type})";
}
