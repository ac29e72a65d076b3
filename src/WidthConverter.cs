/*
 * Scales a bound double by the converter parameter, which defaults to 1.0. For example, 400 with
 * parameter 0.25 gives 100. The value must be a boxed double, and ConvertBack always throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace V_Shift
{
    public class WidthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double baseWidth = (double)value;
            double percentage = System.Convert.ToDouble(parameter ?? 1.0);
            return baseWidth * percentage;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
