/*
 * Turns a bound character name into display text, falling back to a placeholder when the name is
 * null, empty or not a string. It converts one way only.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace CharTracker
{
    public class NameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string name = value as string;
            if (!string.IsNullOrEmpty(name))
            {
                // we got a name, use that
                return name;
            }
            else
            {
                // Only a boxed bool true selects the blank-sheet text. A string "True" passed as
                // the parameter casts to null and gives "Unnamed Character".
                if ((parameter as bool?) == true)
                {
                    return "Blank Character Sheet";
                }
                else
                {
                    return "Unnamed Character";
                }
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("Not supported");
        }
    }
}
