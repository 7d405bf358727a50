using ISerialMP;

namespace G808BT3.Tests;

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
