/*
 * WPF binding converter that shows an element only when the bound value is a non-empty string.
 * Nulls, empty strings and non-string values collapse it, and converting back throws.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace CharTracker
{
    public class StringToVisibilityConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (string.IsNullOrEmpty(value as string) ) ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("Not supported");
        }

        #endregion
    }
}
