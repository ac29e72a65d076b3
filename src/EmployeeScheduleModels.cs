/*
 * Two plain records of planned absences per staff ID: VacationSchedule spans a StartDate to
 * EndDate range, HalfDaySchedule covers one Date with a HalfDayType, and neither checks its
 * values.
 */
using System;

namespace V_Shift
{
    /// <summary>
    /// 自動シフト作成で参照する休暇予定（全休）
    /// </summary>
    public class VacationSchedule
    {
        public string StaffId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>
    /// 自動シフト作成で参照する半休予定
    /// </summary>
    public class HalfDaySchedule
    {
        public string StaffId { get; set; }
        public DateTime Date { get; set; }
        public HalfDayType Type { get; set; }
        public string Reason { get; set; }
    }
}
