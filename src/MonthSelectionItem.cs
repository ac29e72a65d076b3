/*
 * Pairs a month's display text with its DateTime value for selection lists.
 */
using System;

namespace V_Shift
{
    // 月選択肢用のクラス
    public class MonthSelectionItem
    {
        public string DisplayText { get; set; }
        public DateTime MonthValue { get; set; }
    }
}
