/*
 * Converters between bool and Visibility for bindings. The first shows the element for true, the
 * second for false.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace GarteDex.Windows.Helpers;

public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is bool b)
        {
            return b ? Visibility.Visible : Visibility.Collapsed;
        }
        // Null or non-bool values collapse the element.
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        return value is Visibility v && v == Visibility.Visible;
    }
}

public class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is bool b)
        {
            return b ? Visibility.Collapsed : Visibility.Visible;
        }
        // Null or non-bool values leave the element visible.
        return Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        // Any Visibility other than Visible maps back to true.
        return value is Visibility v && v != Visibility.Visible;
    }
}
