using System.Globalization;

namespace G808BT3;

/// <summary>
/// A list entry's BLE flag to a highlight colour; anything else is transparent.
/// </summary>
public class BackGroundConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is true ? Colors.LightSkyBlue : Colors.Transparent;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return new object();
    }
}
