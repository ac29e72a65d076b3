/*
 * Holds a start and an end TimeSpan; nothing checks that the start precedes the end.
 */
using System;

namespace V_Shift
{
    // 利用者・職員の時間帯（開始～終了）
    [Serializable]
    public class TimeSlot
    {
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
    }
}
