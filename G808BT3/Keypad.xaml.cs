using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Extensions;
using G808BT3Sys;

namespace G808BT3;

/// <summary>
/// A popup with the hex keys 0 to F for typing a four-digit save key.
/// </summary>
public partial class Keypad : ContentView
{
    private readonly Page owner;
    private readonly KeyWrapper key = new();
    private bool typed;
    private int result = -1;

    public Keypad(Page owner)
    {
        InitializeComponent();
        this.owner = owner;
        display.Text = key.KeyString;
        for (int i = 0; i < 16; i++)
        {
            int digit = i;
            var button = new Button { Text = digit.ToString("X") };
            button.SetDynamicResource(StyleProperty, "MyCustomButtonStyle");
            button.Clicked += (_, _) => type(digit);
            keys.Add(button, digit % 4, digit / 4);
        }
        okButton.Clicked += async (_, _) => await close(typed ? key.Key : -1);
        cancelButton.Clicked += async (_, _) => await close(-1);
    }

    /// <summary>
    /// Shows the keypad; ends with the key typed, or -1 on Cancel or when nothing was typed.
    /// </summary>
    public async Task<int> Open()
    {
        await owner.ShowPopupAsync(this, new PopupOptions { CanBeDismissedByTappingOutsideOfPopup = false });
        return result;
    }

    private void type(int digit)
    {
        // Each digit shifts in from the right, so typing F then F gives 00FF.
        key.Key = (ushort)((key.Key << 4) | digit);
        typed = true;
        display.Text = key.KeyString;
    }

    private async Task close(int answer)
    {
        result = answer;
        await owner.ClosePopupAsync(this);
    }
}
