/*
 * Maps a port type to an image file name for display, choosing the white variant of each icon
 * under the dark platform theme; any value that is not a port type yields the light-style BLE
 * icon.
 */
using ISerialMP;

namespace G808BT3
{
    public class PortToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string icon = "ble_logo.png";

            if (value is IType it)
            {
                // The theme is read on each conversion, and a missing current application counts
                // as light, so a shown icon changes only when the binding is re-evaluated.
                bool isDark = Microsoft.Maui.Controls.Application.Current?.PlatformAppTheme == AppTheme.Dark;

                switch (it)
                {
                    case IType.TYPE_BLE:
                        icon = isDark ? "ble_logo_w.png" : "ble_logo.png";
                        break;

                    case IType.TYPE_SERIAL_USB:
                        icon = isDark ? "usb_logo_w.png" : "usb_logo.png";
                        break;

                    case IType.TYPE_SERIALPORT:
                        icon = isDark ? "serial_port_w.png" : "serial_port.png";
                        break;

                    // Port types without a dedicated icon fall back to a generic port image.
                    default:
                        icon = isDark ? "port_w.png" : "port.png";
                        break;
                }
            }

            return icon;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return new object();
        }
    }
}
