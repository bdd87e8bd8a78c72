/*
 * Maps a bool to one of two configurable Visibility values for WPF bindings, Visible and Collapsed
 * by default, and maps those values back.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SMLoggerFree.ViewModels
{
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public sealed class BoolToVisibilityConverter : IValueConverter
    {
        public Visibility TrueValue { get; set; }
        public Visibility FalseValue { get; set; }

        public BoolToVisibilityConverter()
        {
            // set defaults
            TrueValue = Visibility.Visible;
            FalseValue = Visibility.Collapsed;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value that is not a bool, including null, yields null instead of a Visibility.
            return !(value is bool) ? null : (bool)value ? TrueValue : FalseValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // If TrueValue and FalseValue are equal, true wins; a value that matches neither gives
            // null.
            if (object.Equals(value, TrueValue))
                return true;
            else if (object.Equals(value, FalseValue))
                return false;
            return null;
        }
    }
}
