/*
 * Lets radio buttons bind to an enum property. Convert checks the bound value's text against the
 * parameter, ignoring case. ConvertBack parses the parameter into the enum when checked. Otherwise
 * it returns DoNothing, so unchecking one button leaves the source alone.
 */
using System;
using System.Windows.Data;

namespace V_Shift
{
    public class EnumToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || parameter == null) return false;
            string checkValue = value.ToString();
            string targetValue = parameter.ToString();
            return checkValue.Equals(targetValue, StringComparison.InvariantCultureIgnoreCase);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (parameter == null) return null;
            // value is cast straight to bool, so a null or non-bool value throws here.
            if ((bool)value)
                return Enum.Parse(targetType, parameter.ToString());
            return Binding.DoNothing;
        }
    }
}
