/*
 * A WPF value converter that turns a sort-mode flag into tooltip text: true gives the
 * drag-to-reorder label, false the operation label, other values pass through unchanged, and
 * converting back throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace V_Shift
{
    public class SortModeTooltipConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool isSortMode)
                return isSortMode ? "ドラッグで並べ替え" : "操作";
            return value;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
