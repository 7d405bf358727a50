using G808BT3Sys;

namespace G808BT3;

/// <summary>
/// Reads the selected tank's calibration table from the gauge, shows it, and writes it back.
/// </summary>
public partial class G800CalUi : ContentView
{
    private readonly G800Gauge gauge;
    private int tank;
    private Calibration? table;

    /// <summary>
    /// True while a read or write runs.
    /// </summary>
    public bool IsBusy { get; protected set; }

    public G800CalUi(G800Gauge gauge)
    {
        InitializeComponent();
        this.gauge = gauge;
        readButton.Clicked += ReadButton_Clicked;
        writeButton.Clicked += WriteButton_Clicked;
        SetTank(0);
    }

    /// <summary>
    /// Follows the selected tank; the table shown for the previous one is dropped.
    /// </summary>
    public void SetTank(int index)
    {
        tank = index;
        table = null;
        headerLabel.Text = $"Tank {index + 1}";
        statusLabel.Text = "";
        pointsLabel.Text = "";
        progress.Progress = 0;
    }

    private async void ReadButton_Clicked(object? sender, EventArgs e)
    {
        if (IsBusy) return;
        IsBusy = true;
        statusLabel.Text = "";
        table = await gauge.ReadCalibrationTable(tank, report);
        if (table != null)
        {
            Calibration.CHeader h = table.Header;
            headerLabel.Text = $"Tank {tank + 1}: {h.label}, {h.length} points, {h.units}, max {h.maxVolume}";
            pointsLabel.Text = string.Join(Environment.NewLine, table.Points.Select((p, i) => $"{i}: {p.Display}"));
        }
        IsBusy = false;
    }

    private async void WriteButton_Clicked(object? sender, EventArgs e)
    {
        if (IsBusy || table == null) return;
        IsBusy = true;
        statusLabel.Text = "";
        await gauge.WriteCalibration(tank, table, report);
        IsBusy = false;
    }

    /// <summary>
    /// A fraction is progress; -1 comes with the reason the step failed.
    /// </summary>
    private void report(double fraction, string message)
    {
        if (fraction < 0)
            statusLabel.Text = message;
        else
            progress.Progress = fraction;
    }
}
