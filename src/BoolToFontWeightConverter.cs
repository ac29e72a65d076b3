/*
 * Maps a bool to a font weight for bindings, Normal for true and Bold otherwise, and maps a weight
 * back to a bool.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace V_Shift
{
    /// <summary>
    /// true: FontWeights.Normal
    /// false: FontWeights.Bold
    /// </summary>
    public class BoolToFontWeightConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed true gives Normal; false, null or any non-bool value gives Bold.
            return value is true ? System.Windows.FontWeights.Normal : System.Windows.FontWeights.Bold;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returns true only for Normal; every other weight or type gives false.
            return value is System.Windows.FontWeight fontWeight
                && fontWeight == System.Windows.FontWeights.Normal;
        }
    }
}
