/*
 * Converts a boolean binding value to WPF visibility and back; only a boxed true shows the
 * element, anything else collapses it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace XmlSigner.Converters;

public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Hidden and non-Visibility values both read back as false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Visibility v && v == Visibility.Visible;
}
