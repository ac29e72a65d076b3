/*
 * Holds a week's range; DisplayText writes both dates as yyyy/MM/dd, joined by "～".
 */
using System;

namespace V_Shift
{
    // 週選択肢用のクラス
    public class WeekSelectionItem
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string DisplayText => $"{StartDate:yyyy/MM/dd}～{EndDate:yyyy/MM/dd}";
    }
}
