/*
 * Picks one of two application resources by a bool, taking the keys from the converter parameter
 * as "onKey|offKey"; the conversion runs one way only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace V_Shift
{
    public class BoolToStyleConverter : IValueConverter
    {
        /// <summary>
        /// bool値とConverterParameterに指定したStyle名からStyleを返却する
        /// </summary>
        /// <param name="value">IsCheckedのbool値が渡される</param>
        /// <param name="targetType"></param>
        /// <param name="parameter">ConverterParameter、CheckOnkeyとCheckOffkeyの2つのStyleキーの'|'区切り</param>
        /// <param name="culture"></param>
        /// <returns>
        /// 成功時は対応するStyle、失敗時はDependencyProperty.UnsetValue
        /// </returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool isChecked && parameter is string styleKeys)
            {
                var keys = styleKeys.Split('|');
                // A parameter with no '|' or with more than one gives one or three or more parts,
                // so the binding gets UnsetValue instead of a style.
                if (keys.Length != 2)
                {
                    return DependencyProperty.UnsetValue;
                }

                // FindResource searches the application resources and throws when the key is
                // missing, so a misspelled key ends in an exception, not UnsetValue.
                return isChecked
                        ? Application.Current.FindResource(keys[0])
                        : Application.Current.FindResource(keys[1]);
            }

            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
