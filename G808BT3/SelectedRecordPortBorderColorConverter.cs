/*
 * Turns a selection flag into a border brush: true gives white under the dark theme or black
 * otherwise, while false or a non-boolean value gives gray.
 */
namespace G808BT3
{
    public class SelectedRecordPortBorderColorConverter : IValueConverter
    {
        public object Convert(object value, Type? targetType, object? parameter, System.Globalization.CultureInfo? culture)
        {
            SolidColorBrush ret = Brush.Gray;

            if (value is bool b)
            {
                // Application.Current must be set here, since the null-forgiving access throws
                // when it is null.
                if (Application.Current!.PlatformAppTheme == AppTheme.Dark)
                {
                    ret = b ? Brush.White : Brush.Gray;
                }
                else
                {
                    ret = b ? Brush.Black : Brush.Gray;
                }
            }

            return ret;
        }

        public object ConvertBack(object value, Type? targetType, object? parameter, System.Globalization.CultureInfo? culture)
        {
            return new object();
        }
    }
}
