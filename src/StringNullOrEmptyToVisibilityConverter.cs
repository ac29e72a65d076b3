/*
 * Value converter that shows an element only when a bound string has content; it works one way
 * only, because ConvertBack throws.
 */
using System;
using System.Windows;

namespace V_Shift
{
    /// <summary>
    /// 文字列が null または空なら Collapsed を返す
    /// </summary>
    public class StringNullOrEmptyToVisibilityConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A value that is not a string becomes null through as, so null, empty and non-string
            // values all give Collapsed, while " " gives Visible.
            var str = value as string;
            return string.IsNullOrEmpty(str) ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
