/*
 * Pairs one date and one timeline row with the appointments shown in that cell.
 */
using System;
using System.Collections.Generic;

namespace V_Shift
{
    // 单元格事件数据类
    public class MonthViewCell
    {
        public DateTime Date { get; set; }
        public TimelineRow Row { get; set; }
        public List<CalendarAppointment> Appointments { get; set; } = new List<CalendarAppointment>();
    }
}
