/*
 * Presents a gauge with a disconnect button: pressing it closes the gauge's port, and a connection
 * change that the port reports as unsuccessful raises ConnectionClosed from this view.
 */
namespace G808BT3;
using G808BT3Sys;
using ISerialMP;

public partial class G812Ui : ContentView, IGauge
{
    public event EventHandler? ConnectionClosed;
    protected void onConnectionClosed() => ConnectionClosed?.Invoke(this, EventArgs.Empty);
    public G800Gauge Gauge { get; protected set; }
    public ISerial? Port => Gauge.port;
    public Pointer<int> SaveKey { get; set; }

    public G812Ui(G800Gauge gauge)
    {
        InitializeComponent();
        Gauge = gauge;
        Port.ConnectionChanged += Port_ConnectionChanged;
        disconnectButton.Clicked += DisconnectButton_Clicked;
    }

    private void DisconnectButton_Clicked(object? sender, EventArgs e) => Port.Close();
    private void Port_ConnectionChanged(object? sender, OperationResult r)
    {
        // Only a false result is forwarded; successful connection changes are ignored.
        if (!r.Result) onConnectionClosed();
    }
}
