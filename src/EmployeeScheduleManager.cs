/*
 * Keeps per-staff schedule entries in one indented JSON file under roaming AppData, as a
 * dictionary from staff id to that person's list. Every query and edit reloads the whole file;
 * edits change the loaded dictionary and write it back in full through SaveSchedules. The
 * _loadFailed flag links load and save, so that after a load throws, the next save first copies
 * the unreadable file to a .bak. The AutoShift methods turn day-off and half-day entries in a date
 * range into records for shift creation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.IO;

namespace V_Shift
{
    /// <summary>
    /// 職員予定管理クラス
    /// </summary>
    public static class EmployeeScheduleManager
    {
        private static readonly string ScheduleDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "V-Shift");
        private static readonly string ScheduleDataFilePath = Path.Combine(ScheduleDataDirectory, "EmployeeSchedules.json");

        // 読み込めなかったファイルを、次の保存で上書きする前に別名で残すためのフラグ
        private static bool _loadFailed = false;

        /// <summary>
        /// 職員予定を保存
        /// </summary>
        public static void SaveSchedules(Dictionary<string, List<EmployeeSchedulePage.EmployeeSchedule>> schedules)
        {
            try
            {
                if (!Directory.Exists(ScheduleDataDirectory))
                {
                    Directory.CreateDirectory(ScheduleDataDirectory);
                }

                string json = JsonConvert.SerializeObject(schedules, Formatting.Indented);
                // The copy happens only after a load threw, and it replaces any earlier .bak.
                if (_loadFailed && File.Exists(ScheduleDataFilePath))
                    File.Copy(ScheduleDataFilePath, ScheduleDataFilePath + ".bak", true);
                File.WriteAllText(ScheduleDataFilePath, json);
                // The flag is cleared only after a successful write, so a failed write leaves it
                // set and the next save backs up again.
                _loadFailed = false;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"職員予定保存エラー: {ex.Message}");
                // A failed save is shown to the user and not thrown to the caller.
                System.Windows.MessageBox.Show("職員予定の保存に失敗しました: " + ex.Message);
            }
        }

        /// <summary>
        /// 職員予定を読み込み
        /// </summary>
        public static Dictionary<string, List<EmployeeSchedulePage.EmployeeSchedule>> LoadSchedules()
        {
            try
            {
                // A missing file, as on first run, or JSON that deserializes to null gives an
                // empty dictionary without setting the failure flag.
                if (!File.Exists(ScheduleDataFilePath))
                {
                    return new Dictionary<string, List<EmployeeSchedulePage.EmployeeSchedule>>();
                }

                string json = File.ReadAllText(ScheduleDataFilePath);
                var schedules = JsonConvert.DeserializeObject<Dictionary<string, List<EmployeeSchedulePage.EmployeeSchedule>>>(json);
                
                return schedules ?? new Dictionary<string, List<EmployeeSchedulePage.EmployeeSchedule>>();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"職員予定読み込みエラー: {ex.Message}");
                // A read or parse error returns an empty dictionary, so a following edit would
                // save only its own change; the flag makes the old file survive as a backup.
                _loadFailed = true;
                return new Dictionary<string, List<EmployeeSchedulePage.EmployeeSchedule>>();
            }
        }

        /// <summary>
        /// 指定した職員の予定を取得
        /// </summary>
        public static List<EmployeeSchedulePage.EmployeeSchedule> GetSchedulesForStaff(string staffId)
        {
            var schedules = LoadSchedules();
            // The list comes from a freshly loaded dictionary, so changes to it are not saved. A
            // null staffId throws from ContainsKey.
            return schedules.ContainsKey(staffId) ? schedules[staffId] : new List<EmployeeSchedulePage.EmployeeSchedule>();
        }

        /// <summary>
        /// 指定した日付範囲の予定を取得
        /// </summary>
        public static List<EmployeeSchedulePage.EmployeeSchedule> GetSchedulesForDateRange(DateTime startDate, DateTime endDate)
        {
            var schedules = LoadSchedules();
            var result = new List<EmployeeSchedulePage.EmployeeSchedule>();

            foreach (var staffSchedules in schedules.Values)
            {
                // Both bounds are inclusive and compare full DateTime values, time included. With
                // endDate at midnight of the last day, an entry at 09:00 that day is left out;
                // GetSchedulesForDate compares only dates.
                var dateRangeSchedules = staffSchedules.Where(s => s.Date >= startDate && s.Date <= endDate);
                result.AddRange(dateRangeSchedules);
            }

            return result;
        }

        /// <summary>
        /// 指定した日付の予定を取得
        /// </summary>
        public static List<EmployeeSchedulePage.EmployeeSchedule> GetSchedulesForDate(DateTime date)
        {
            var schedules = LoadSchedules();
            var result = new List<EmployeeSchedulePage.EmployeeSchedule>();

            foreach (var staffSchedules in schedules.Values)
            {
                var dateSchedules = staffSchedules.Where(s => s.Date.Date == date.Date);
                result.AddRange(dateSchedules);
            }

            return result;
        }

        /// <summary>
        /// 職員の予定を追加または更新
        /// </summary>
        public static void SaveSchedule(EmployeeSchedulePage.EmployeeSchedule schedule)
        {
            var schedules = LoadSchedules();
            
            // A null StaffId throws from ContainsKey here, outside any try, straight to the
            // caller.
            if (!schedules.ContainsKey(schedule.StaffId))
            {
                schedules[schedule.StaffId] = new List<EmployeeSchedulePage.EmployeeSchedule>();
            }

            // 同じ日付の予定を削除してから追加
            schedules[schedule.StaffId].RemoveAll(s => s.Date.Date == schedule.Date.Date);
            // With the RemoveAll above, the new entry replaces every same-day entry for that staff
            // member, whatever the time of day.
            schedules[schedule.StaffId].Add(schedule);

            SaveSchedules(schedules);
        }

        /// <summary>
        /// 指定した職員・日付の予定を削除
        /// </summary>
        public static void DeleteSchedule(string staffId, DateTime date)
        {
            var schedules = LoadSchedules();
            
            // An unknown staff id writes nothing. A known id is saved even when no entry matched,
            // and an emptied list stays in the file under that id.
            if (schedules.ContainsKey(staffId))
            {
                schedules[staffId].RemoveAll(s => s.Date.Date == date.Date);
                SaveSchedules(schedules);
            }
        }

        /// <summary>
        /// シフト作成時に参照する休みデータを取得
        /// </summary>
        public static List<VacationSchedule> GetVacationSchedulesForAutoShift(DateTime startDate, DateTime endDate)
        {
            // Each FullDayOff entry becomes a one-day VacationSchedule with StartDate equal to
            // EndDate, so three consecutive days off give three records.
            var schedules = GetSchedulesForDateRange(startDate, endDate);
            var vacationSchedules = new List<VacationSchedule>();

            foreach (var schedule in schedules)
            {
                if (schedule.ScheduleType == EmployeeSchedulePage.ScheduleType.FullDayOff)
                {
                    vacationSchedules.Add(new VacationSchedule
                    {
                        StaffId = schedule.StaffId,
                        StartDate = schedule.Date,
                        EndDate = schedule.Date,
                        Reason = schedule.Reason
                    });
                }
            }

            return vacationSchedules;
        }

        /// <summary>
        /// シフト作成時に参照する半休データを取得
        /// </summary>
        public static List<HalfDaySchedule> GetHalfDaySchedulesForAutoShift(DateTime startDate, DateTime endDate)
        {
            var schedules = GetSchedulesForDateRange(startDate, endDate);
            var halfDaySchedules = new List<HalfDaySchedule>();

            foreach (var schedule in schedules)
            {
                if (schedule.ScheduleType == EmployeeSchedulePage.ScheduleType.MorningHalfOff || 
                    schedule.ScheduleType == EmployeeSchedulePage.ScheduleType.AfternoonHalfOff)
                {
                    // MorningHalfOff maps to Morning and AfternoonHalfOff to Afternoon.
                    halfDaySchedules.Add(new HalfDaySchedule
                    {
                        StaffId = schedule.StaffId,
                        Date = schedule.Date,
                        Type = schedule.ScheduleType == EmployeeSchedulePage.ScheduleType.MorningHalfOff ? 
                               HalfDayType.Morning : HalfDayType.Afternoon,
                        Reason = schedule.Reason
                    });
                }
            }

            return halfDaySchedules;
        }
    }
}
