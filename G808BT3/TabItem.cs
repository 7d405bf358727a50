/*
 * Pairs a content view with a Header string, stored as a bindable property so XAML can set or bind
 * the tab's caption.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace G808BT3;

public class TabItem : ContentView
{
    public static readonly BindableProperty HeaderProperty =
        BindableProperty.Create(
            nameof(Header),
            typeof(string),
            typeof(TabItem));

    public string Header
    {
        get => (string)GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }
}
