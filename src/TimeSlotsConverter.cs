/*
 * Only an ObservableCollection of TimeSlot produces text. Null, an empty collection or any other
 * type, including a plain List, gives an empty string. ConvertBack throws, so bindings using this
 * converter must be one-way.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Windows.Data;

namespace V_Shift
{
    /// <summary>
    /// TimeSlot のリストを UI 表示用文字列に変換するコンバーター
    ///   3個以下 → 「開始～終了」を改行区切り
    ///   4個以上 → 最初の 3件を改行区切り + "..."
    /// </summary>
    public class TimeSlotsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return string.Empty;

            // ObservableCollection<TimeSlot> かどうかを判定
            if (value is System.Collections.ObjectModel.ObservableCollection<TimeSlot> collection)
            {
                if (collection.Count == 0)
                    return string.Empty;

                if (collection.Count <= 3)
                {
                    // 「HH:mm～HH:mm」形式で改行区切り
                    return string.Join("\n",
                        collection.Select(t => $"{t.StartTime:hh\\:mm}～{t.EndTime:hh\\:mm}"));
                }
                else
                {
                    // 最初の3件のみ表示 + "..."
                    return string.Join("\n",
                        collection.Take(3).Select(t => $"{t.StartTime:hh\\:mm}～{t.EndTime:hh\\:mm}")) + "\n...";
                }
            }

            // 念のためのフォールバック
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
