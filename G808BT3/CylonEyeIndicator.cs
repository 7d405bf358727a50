namespace G808BT3;

/// <summary>
/// A light that sweeps side to side while IsRunning and is hidden otherwise. The sweep is an
/// animation, so it starts only once the view has a handler.
/// </summary>
public class CylonEyeIndicator : ContentView
{
    private readonly BoxView eye = new() { WidthRequest = 40, Color = Colors.Red, HorizontalOptions = LayoutOptions.Start };
    private bool isRunning;

    public CylonEyeIndicator()
    {
        Content = eye;
        HandlerChanged += (_, _) => sweep();
    }

    public bool IsRunning
    {
        get => isRunning;
        set
        {
            isRunning = value;
            IsVisible = value;
            sweep();
        }
    }

    private void sweep()
    {
        if (Handler == null) return;
        this.AbortAnimation(nameof(sweep));
        if (isRunning)
        {
            // Out to the right edge and back in one pass, repeated while running.
            new Animation(v => eye.TranslationX = (1 - Math.Abs(1 - 2 * v)) * Math.Max(0, Width - eye.Width))
                .Commit(this, nameof(sweep), 16, 1600, Easing.Linear, repeat: () => isRunning);
        }
    }
}
