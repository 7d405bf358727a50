// Stand-in for ISerialMP's port abstraction, its result type and its enums.
namespace ISerialMP;

public enum IType { SERIAL, HID, RFHub, TYPE_BLE, TYPE_SERIAL_USB, TYPE_SERIALPORT }

public enum RxMode { Character }

public enum DevicePresence { BLE_DeviceFound, BLE_DeviceLost, HID_DeviceFound, HID_DeviceLost }

public class OperationResult
{
    public bool Result { get; }
    public string String { get; }

    public OperationResult(bool result, string text)
    {
        Result = result;
        String = text;
    }
}

/// <summary>
/// A line-oriented link to one device. Commands go out with Write and replies are taken one line
/// at a time, each ended by LineTerminator.
/// </summary>
public abstract class ISerial
{
    /// <summary>
    /// The app's UI context; scanner events are posted to it.
    /// </summary>
    public static SynchronizationContext? UIContext { get; set; }

    public event EventHandler<string>? LogEvent;
    public event EventHandler<OperationResult>? ConnectionChanged;

    public uint Timeout { get; set; } = 1000;
    public char LineTerminator { get; set; } = '\r';
    public RxMode Mode { get; set; } = RxMode.Character;

    public abstract IType Type { get; }
    public abstract bool IsOpen { get; }

    public abstract Task<OperationResult> Open();
    public abstract void Close();
    public abstract Task<OperationResult> Write(string data);
    /// <summary>
    /// Waits up to timeout milliseconds for the next reply line.
    /// </summary>
    public abstract Task<OperationResult> ReadLine(uint timeout);

    public async Task<OperationResult> ReadLine(string cmd, uint timeout)
    {
        OperationResult sent = await Write(cmd);
        return sent.Result ? await ReadLine(timeout) : sent;
    }

    /// <summary>
    /// The reply line as bytes; empty when none came.
    /// </summary>
    public async Task<ByteBuffer> ReadPacket(string cmd, uint timeout)
    {
        OperationResult ans = await ReadLine(cmd, timeout);
        return ans.Result ? new ByteBuffer(ans.String) : new ByteBuffer();
    }

    protected void onLogEvent(string text) => LogEvent?.Invoke(this, text);
    protected void onConnectionChanged(OperationResult result) => ConnectionChanged?.Invoke(this, result);

    internal static void PostToUI(Action action)
    {
        SynchronizationContext? context = UIContext;
        if (context == null) action();
        else context.Post(_ => action(), null);
    }
}
