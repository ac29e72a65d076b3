/*
 * Picks one of two path geometries by a bool, reading both from the converter parameter as path
 * strings split by '|'; the conversion runs one way only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace V_Shift
{
    public class BoolToPathDataConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool isChecked && parameter is string paths)
            {
                // A parameter such as "M0,0 L1,1|M1,0 L0,1" splits into two entries: the first is
                // used for true, the second for false.
                var geometry = paths.Split('|');
                if (geometry.Length != 2)
                {
                    return DependencyProperty.UnsetValue;
                }

                return Geometry.Parse(isChecked ? geometry[0] : geometry[1]);
            }

            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
