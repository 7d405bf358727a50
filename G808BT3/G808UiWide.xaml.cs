/*
 * Shows one gauge across three panels: the constructor builds calibration and log views for it,
 * hands both to the main view, and places each view in its own panel. SaveKey reads and writes
 * straight through to the main view.
 */
namespace G808BT3;
using CommunityToolkit.Maui.Extensions;
using G808BT3Sys;
using ISerialMP;

public partial class G808UiWide : ContentView, IGauge
{

    private G808Ui mainUI;
    private G800CalUi calUi;
    private G800LogUi logUi;
    public G800Gauge Gauge { get; protected set; }
    public ISerial? Port => Gauge.port;
    public Pointer<int> SaveKey { get => mainUI.SaveKey; set => mainUI.SaveKey = value; }
    public event EventHandler? ConnectionClosed;

    public G808UiWide(G800Gauge gauge_)
    {
        InitializeComponent();
        Gauge = gauge_;

        calUi = new G800CalUi(Gauge);
        logUi = new G800LogUi();
        mainUI = new G808Ui(Gauge, calUi, logUi);
        mainUI.ConnectionClosed += MainUI_ConnectionClosed;

        mainPanel.Content = mainUI;
        secondPanel.Content = calUi;
        thirdPanel.Content = logUi;
    }

    private void MainUI_ConnectionClosed(object? sender, EventArgs e)
    {
        // The main view's notice is re-raised on the main thread with this view as sender, so
        // subscribers can update the UI directly.
        MainThread.InvokeOnMainThreadAsync(() => ConnectionClosed?.Invoke(this, EventArgs.Empty));
    }
}
