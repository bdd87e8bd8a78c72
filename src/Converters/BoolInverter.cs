/*
 * WPF converter that flips a bound bool to its opposite, for example to enable one control exactly
 * when another setting is off; converting back is not supported.
 */
using System;

using System.Windows;
using System.Windows.Data;

namespace SMLoggerFree.Converters
{
    public class BoolInverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unboxing throws unless value is a boxed bool.
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            throw new NotSupportedException();
        }
    }//Конвертер, который инвертирует bool-значения
}
