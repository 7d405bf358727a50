namespace G808BT3;

/// <summary>
/// One alarm setpoint: a slider of whole values with its level and volume texts, and the edge the
/// alarm trips on, Above or Below.
/// </summary>
public partial class SetpointSlider : ContentView
{
    private int value;

    /// <summary>
    /// Raised with the new whole value when the slider moves to one, and with Int32.MinValue when
    /// the edge changes.
    /// </summary>
    public event EventHandler<int>? ValueChanged;

    public SetpointSlider()
    {
        InitializeComponent();
        above.Pair = below;
        below.Pair = above;
        slider.ValueChanged += Slider_ValueChanged;
        above.CheckedChanged += Edge_CheckedChanged;
        below.CheckedChanged += Edge_CheckedChanged;
    }

    public string Identifier
    {
        get => caption.Text;
        set => caption.Text = value;
    }

    public int Min
    {
        get => (int)slider.Minimum;
        set => slider.Minimum = value;
    }

    public int Max
    {
        get => (int)slider.Maximum;
        set => slider.Maximum = value;
    }

    public int Value
    {
        get => value;
        set => slider.Value = value;
    }

    public string LevelString
    {
        get => levelLabel.Text;
        set => levelLabel.Text = value;
    }

    public string VolumeString
    {
        get => volumeLabel.Text;
        set => volumeLabel.Text = value;
    }

    public bool AboveEdge => above.IsChecked;

    public void SetAboveEdge(bool isAbove)
    {
        // Checking one of the pair unchecks the other.
        if (isAbove)
            above.IsChecked = true;
        else
            below.IsChecked = true;
    }

    private void Slider_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        int whole = (int)Math.Round(e.NewValue);
        if (whole != value)
        {
            value = whole;
            ValueChanged?.Invoke(this, whole);
        }
    }

    private void Edge_CheckedChanged(object? sender, CheckedChangedEventArgs e)
    {
        if (e.Value)
        {
            ValueChanged?.Invoke(this, Int32.MinValue);
        }
    }
}
