/*
 * Serializable shapes for storing shift schedules. ShiftDataFile keeps the row layout, registered
 * users and per-date entry lists, and ShiftData bundles one date's entries with the file they
 * belong to. ShiftEntry carries most of CalendarAppointment's fields, but with times and colours
 * as strings instead of DateTime and Color.
 */
using System;
using System.Collections.Generic;
using System.IO;  // 添加System.IO命名空间
using System.Windows;

namespace V_Shift
{
    [Serializable]
    public class ShiftData
    {
        public DateTime Date { get; set; }
        public List<ShiftEntry> Entries { get; set; } = new List<ShiftEntry>();
        public string FilePath { get; set; }  // JSON文件路径
        public string FileName { get; set; }  // 文件名
    }

    [Serializable]
    public class ShiftDataFile
    {
        public List<TimelineRowInfo> Rows { get; set; } = new List<TimelineRowInfo>(); // 行信息
        /// <summary>
        /// The keys are strings, not DateTime, so a lookup must use exactly the same text form as
        /// when the list was stored; assigning through the indexer replaces an existing list for
        /// that key.
        /// </summary>
        public Dictionary<string, List<ShiftEntry>> DailyEntries { get; set; } = new Dictionary<string, List<ShiftEntry>>(); // 按日期存储的班次
        public List<UserInfo> Users { get; set; } = new List<UserInfo>(); // 登记的用户列表
    }

    // 用户信息结构
    [Serializable]
    public class UserInfo
    {
        public string FullName { get; set; }
        public string DisplayName { get; set; }
        public string Gender { get; set; }
        public string Memo { get; set; }
        public string Color { get; set; }
        /// <summary>
        /// Null means no activity date has been recorded.
        /// </summary>
        public DateTime? LastActiveDate { get; set; }
    }

    // 员工信息结构
    [Serializable]
    public class StaffInfo
    {
        public string FullName { get; set; }
        public string DisplayName { get; set; }
        public string Gender { get; set; }
        public string Position { get; set; }
        public string ID { get; set; }
        public string Color { get; set; }
        public DateTime? LastActiveDate { get; set; }
    }

    // 时间行信息结构
    [Serializable]
    public class TimelineRowInfo
    {
        public Guid RowId { get; set; }
        public Guid StaffRowId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// A row may carry a UserInfo, a StaffInfo or both, matching the two ids RowId and
        /// StaffRowId.
        /// </summary>
        public UserInfo User { get; set; }
        public StaffInfo Staff { get; set; }
    }

    [Serializable]
    public class ShiftEntry
    {
        public Guid RowId { get; set; }              // 关联的行ID
        public Guid StaffRowId { get; set; }// 关联的Staff行ID（如果行包含两种数据）
        /// <summary>
        /// Unlike TimelineRowInfo, an entry holds the full User and Employee objects rather than
        /// the Info records.
        /// </summary>
        public User User { get; set; }  // 用户信息
        public Employee Staff { get; set; }// 员工信息
        public DateTime Day { get; set; }                // 班次日期
        public string StartTime { get; set; }            // 开始时间 "HH:mm"
        public string EndTime { get; set; }              // 结束时间 "HH:mm"
        public string ActualUserColor { get; set; }      // 实际用户颜色
        public string ActualStaffColor { get; set; }      // 实际员工颜色
        public string Notes { get; set; }                // 备注
    }
}
