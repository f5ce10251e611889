/*
 * Converts a bound flag to WPF Visibility for one-way bindings, and swallows the cast failures
 * that null or non-bool values cause.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace CalleVia
{
    /// <summary>
    /// Only a boxed true gives Visible; false, null or any other boxed type gives Collapsed.
    /// </summary>
    public class VisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // Unboxing null throws NullReferenceException and a different boxed type throws
                // InvalidCastException; both are caught below.
                return (bool)value ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (InvalidCastException)
            {
                return Visibility.Collapsed;
            }
            catch (NullReferenceException)
            {
                return Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Writing back is unsupported, so bindings using this converter must be one-way.
            throw new NotSupportedException();
        }
    }
}
