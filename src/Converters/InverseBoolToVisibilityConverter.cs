/*
 * Inverts the boolean-to-visibility mapping: a boxed true collapses the element, while false, null
 * or any other value shows it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace XmlSigner.Converters;

public class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Hidden also reads back as true.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Visibility v && v != Visibility.Visible;
}
