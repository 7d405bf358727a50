/*
 * Builds a lamp-and-caption row in code: LedText reads and writes the caption's own text, and
 * setting IsActive both stores the flag and repaints the lamp, so the lamp's colour always matches
 * IsActive.
 */
using Microsoft.Maui.Controls.Shapes;

namespace G808BT3;

/// <summary>
/// A round lamp with a caption: lit while IsActive, grey otherwise.
/// </summary>
public class LedIndicator : ContentView
{
    private readonly Ellipse lamp = new() { WidthRequest = 12, HeightRequest = 12, Fill = Brush.Gray, VerticalOptions = LayoutOptions.Center };
    private readonly Label caption = new() { VerticalOptions = LayoutOptions.Center };
    private bool isActive;

    public LedIndicator()
    {
        Content = new HorizontalStackLayout { Spacing = 4, Children = { lamp, caption } };
    }

    public string LedText
    {
        get => caption.Text;
        set => caption.Text = value;
    }

    public bool IsActive
    {
        get => isActive;
        set
        {
            isActive = value;
            // The lamp starts grey, which matches isActive's default of false before the setter is
            // ever called.
            lamp.Fill = value ? Brush.Red : Brush.Gray;
        }
    }
}
