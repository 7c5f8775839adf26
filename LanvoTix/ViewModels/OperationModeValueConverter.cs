/*
 * Turns the IsSigningMode flag into a label: false gives the first fixed string and true gives the
 * second. The value must be a bool, or the cast throws, and converting back is not supported.
 */
using System;
using System.Windows.Data;

namespace LanvoTix.ViewModels
{
    class OperationModeValueConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!((bool)value))
            {
                return "אימות";
            }
            return "חתימה";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
