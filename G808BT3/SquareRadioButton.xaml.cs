/*
 * A tappable square that forms one half of a two-button choice. Tapping checks it, which shows the
 * cursor, clears the black background and unchecks the linked Pair. CheckedChanged fires only when
 * the checked state actually flips.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace G808BT3;

public partial class SquareRadioButton : ContentView
{
    public SquareRadioButton()
    {
        InitializeComponent();
    }

    public bool IsChecked
    {
        get => isChecked;
        set
        {
            var old = isChecked;

            isChecked = value;
            cursor.IsVisible = value;

            // Setting Pair to false runs its own setter, which does not reach back here because
            // value is false there.
            if (Pair != null && value)
            {
                Pair.IsChecked = false;
            }

            mainB.Background = value ? Brush.Transparent : Brush.Black;

            if (isChecked != old)
            {
                CheckedChanged?.Invoke(this, new CheckedChangedEventArgs(isChecked));
            }
        }
    }

    void tapped(object sender, TappedEventArgs e)
    {
        IsChecked = true;
    }

    protected bool isChecked;

    public SquareRadioButton Pair { get; set; }

    public event EventHandler<CheckedChangedEventArgs> CheckedChanged;
}
