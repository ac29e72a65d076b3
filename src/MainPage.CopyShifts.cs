/*
 * Copies saved shift entries from one date range to another for the people chosen in the copy
 * dialog, and opens the schedule and automatic shift dialogs. CopyShifts saves pending edits and
 * reloads the shift file. It works out the source and target dates, removes the chosen people's
 * entries on those target dates, and adds any missing timeline rows. It then sorts each copied
 * entry into an overwrite or an addition, asks once before replacing anything, saves the file and
 * redraws the view. _isStaffMode decides throughout whether staff IDs (StaffRowId) or user IDs
 * (RowId) identify the chosen people, and the other side acts as an optional filter.
 */
using ClosedXML.Excel;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace V_Shift
{
    public partial class MainPage : Page
    {
        /// <summary>
        /// Runs on the UI thread behind a loading overlay with the page disabled. Every early
        /// return restores IsEnabled and collapses the overlay, so any new exit path must do the
        /// same.
        /// </summary>
        private async void CopyShifts(DateTime sourceStart, DateTime sourceEnd, DateTime targetStart, ShiftCopyDialogViewModel.CopyModeType copyMode, List<UserOrStaffItem> selectedUsers, List<UserOrStaffItem> selectedStaffs, List<DateTime> excludeDates, bool copyMemo)
        {
            LoadingOverlay.Visibility = Visibility.Visible;
            this.IsEnabled = false;
            LoadingProgressBar.Value = 0;
            // The short delay and yield hand control back to the dispatcher so the overlay and
            // progress bar can render before the next block of synchronous work.
            await Task.Delay(50);
            await Task.Yield();

            var allUsers = UserManager.LoadUsers().Select(u => new UserOrStaffItem { Name = u.FullName, Data = u }).ToList();
            var allStaffs = EmployeeManager.LoadEmployees().Select(s => new UserOrStaffItem { Name = s.FullName, Data = s }).ToList();
            // An empty or null selection falls back to everyone of the current kind. rowItems is
            // only used to stop the copy when there is nobody at all.
            List<UserOrStaffItem> rowItems = _isStaffMode
                ? (selectedStaffs != null && selectedStaffs.Count > 0 ? selectedStaffs : allStaffs)
                : (selectedUsers != null && selectedUsers.Count > 0 ? selectedUsers : allUsers);
            if (rowItems == null || rowItems.Count == 0)
            {
                this.IsEnabled = true;
                LoadingOverlay.Visibility = Visibility.Collapsed;
                return;
            }

            LoadingOverlay.Visibility = Visibility.Visible;
            this.IsEnabled = false;
            LoadingProgressBar.Value = 0;
            await Task.Delay(50);
            await Task.Yield();

            // 未保存の編集を先に保存し、保存済みのファイルをコピー元・コピー先にする
            SaveData();
            // Both loads come after SaveData, so they see the just-saved edits. Source entries are
            // read from _currentDataFile, while all removals and additions go to shiftData, which
            // is the object saved at the end.
            _currentDataFile = ShiftDataManager.LoadShiftDataFile(_currentFilePath);
            var shiftData = ShiftDataManager.LoadShiftDataFile(_currentFilePath);

            // Lists every day from sourceStart to sourceEnd inclusive, leaving out excluded dates.
            // For example, a Monday-to-Sunday range with one excluded date gives 6 source dates.
            var sourceDates = Enumerable.Range(0, (sourceEnd - sourceStart).Days + 1)
                .Select(offset => sourceStart.AddDays(offset))
                .Where(date => !excludeDates.Contains(date))
                .ToList();
            LoadingProgressBar.Value = 20;
            await Task.Delay(50);
            await Task.Yield();

            var selectedIds = new HashSet<Guid>();
            // Collects the Guid of each chosen person of the current kind. These IDs decide which
            // entries on the target dates are removed below.
            foreach (var u in _isStaffMode ? selectedStaffs : selectedUsers)
            {
                if (u.Data is User user) selectedIds.Add(user.UserID);
                else if (u.Data is Employee staff) selectedIds.Add(staff.StaffID);
            }
            LoadingProgressBar.Value = 30;
            await Task.Delay(50);
            await Task.Yield();

            var targetDates = new List<DateTime>();
            // Builds one target date per source date. These dates are used only for the removal
            // step; each entry's own target date is worked out again later from its Day.
            switch (copyMode)
            {
                case ShiftCopyDialogViewModel.CopyModeType.ByWeekday:
                    for (int i = 0; i < sourceDates.Count; i++)
                    {
                        DateTime sourceDate = sourceDates[i];
                        int weekOfSource = (sourceDate - sourceStart).Days / 7;
                        // Maps each source day to the same weekday within the matching week
                        // counted from targetStart. Example: source starts on Monday and target
                        // starts on Wednesday (3). A source Monday (1) in week 0 gets (1 - 3 + 7)
                        // % 7 = 5, so targetStart + 5 is the following Monday. A source Wednesday
                        // gets 0 and lands on targetStart itself.
                        int baseOffset = ((int)sourceDate.DayOfWeek - (int)targetStart.DayOfWeek + 7) % 7;
                        DateTime targetDate = targetStart.AddDays(weekOfSource * 7 + baseOffset);
                        targetDates.Add(targetDate);
                    }
                    break;
                case ShiftCopyDialogViewModel.CopyModeType.AsIs:
                default:
                    for (int i = 0; i < sourceDates.Count; i++)
                    {
                        // Keeps the same day distance: a source date 4 days after sourceStart
                        // lands 4 days after targetStart.
                        var targetDate = targetStart.AddDays((sourceDates[i] - sourceStart).Days);
                        targetDates.Add(targetDate);
                    }
                    break;
            }

            // 選択した人のコピー先のシフトを外す（ファイルへの保存は上書き確認の後。外した件数も確認に含める）
            int clearedCount = 0;
            // Removal happens only in the in-memory shiftData, and the count feeds the single
            // confirmation prompt. If the user cancels, shiftData is never saved.
            foreach (var targetDate in targetDates)
            {
                if (shiftData.DailyEntries.TryGetValue(targetDate.ToString("yyyy-MM-dd"), out var targetEntries))
                    clearedCount += targetEntries.RemoveAll(en => selectedIds.Contains(_isStaffMode ? en.StaffRowId : en.RowId));
            }

            List<UserOrStaffItem> addItems = _isStaffMode ? selectedStaffs : selectedUsers;
            // Adds a timeline row for each chosen person who has none yet, so the lookup of a
            // target row further down can find one. UpdateRowPositions then re-lays out the rows.
            foreach (var u in addItems)
            {
                bool exists = false;
                if (u.Data is User user)
                    exists = _timelineRows.Any(r => r.User != null && r.User.UserID == user.UserID);
                else if (u.Data is Employee staff)
                    exists = _timelineRows.Any(r => r.StaffInfo != null && r.StaffInfo.StaffID == staff.StaffID);
                if (!exists)
                {
                    TimelineRow newRow = null;
                    if (u.Data is User u2)
                        newRow = new TimelineRow { Id = u2.UserID, Name = u2.FullName, User = u2, IsVisible = true };
                    else if (u.Data is Employee s2)
                        newRow = new TimelineRow { Id = s2.StaffID, Name = s2.FullName, StaffInfo = s2, IsVisible = true };
                    if (newRow != null)
                    {
                        _timelineRows.Add(newRow);
                        AddRowToUI(newRow);
                    }
                }
            }
            UpdateRowPositions();

            // Holds the IDs chosen on the opposite side: users in staff mode, staff in user mode.
            // An item whose Data is not the expected type adds Guid.Empty.
            HashSet<Guid> filterIds = new HashSet<Guid>();
            if (_isStaffMode)
                filterIds = new HashSet<Guid>(selectedUsers.Select(u => (u.Data as User)?.UserID ?? Guid.Empty));
            else
                filterIds = new HashSet<Guid>(selectedStaffs.Select(s => (s.Data as Employee)?.StaffID ?? Guid.Empty));

            var sourceEntries = new List<ShiftEntry>();
            foreach (var date in sourceDates)
            {
                string key = date.ToString("yyyy-MM-dd");
                if (_currentDataFile?.DailyEntries != null && _currentDataFile.DailyEntries.TryGetValue(key, out var entries))
                {
                    foreach (var entry in entries)
                    {
                        if (_isStaffMode)
                        {
                            // An empty staff selection matches every entry. A non-empty one keeps
                            // only entries whose StaffRowId belongs to a chosen employee.
                            bool staffMatch = selectedStaffs.Count == 0 || selectedStaffs.Any(s => (s.Data as Employee)?.StaffID == entry.StaffRowId);
                            if (staffMatch)
                            {
                                // The secondary filter works the same way: an empty filter keeps
                                // every entry, otherwise the entry's user ID must be among the
                                // chosen users.
                                if (filterIds.Count == 0 || filterIds.Contains(entry.RowId))
                                    sourceEntries.Add(entry);
                            }
                        }
                        else
                        {
                            bool userMatch = selectedUsers.Count == 0 || selectedUsers.Any(u => (u.Data as User)?.UserID == entry.RowId);
                            if (userMatch)
                            {
                                if (filterIds.Count == 0 || filterIds.Contains(entry.StaffRowId))
                                    sourceEntries.Add(entry);
                            }
                        }
                    }
                }
            }
            LoadingProgressBar.Value = 40;
            await Task.Delay(50);
            await Task.Yield();
            // Stops before anything is written. The removals made so far exist only in shiftData
            // and are discarded.
            if (sourceEntries.Count == 0)
            {
                MessageBox.Show("コピー元範囲に該当するシフトが見つかりません。日付・対象ユーザー・職員・除外日などの設定を確認してください。", "シフト複製エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                this.IsEnabled = true;
                LoadingOverlay.Visibility = Visibility.Collapsed;
                return;
            }

            var sourceAppointments = new List<CalendarAppointment>();
            foreach (var entry in sourceEntries)
            {
                // Turns each entry into an appointment. Notes are blanked when copyMemo is off,
                // and a missing colour string becomes LightGray, so every later ToString has a
                // colour to format.
                var appt = new CalendarAppointment
                {
                    StartTime = ParseTime(entry.StartTime),
                    EndTime = ParseTime(entry.EndTime),
                    Day = entry.Day,
                    Notes = copyMemo ? entry.Notes : string.Empty,
                    ActualUserColor = !string.IsNullOrEmpty(entry.ActualUserColor)
                        ? (Color)ColorConverter.ConvertFromString(entry.ActualUserColor)
                        : Colors.LightGray,
                    ActualStaffColor = !string.IsNullOrEmpty(entry.ActualStaffColor)
                        ? (Color)ColorConverter.ConvertFromString(entry.ActualStaffColor)
                        : Colors.LightGray,
                    RowId = entry.RowId,
                    StaffRowId = entry.StaffRowId,
                    User = entry.User,
                    Staff = entry.Staff
                };
                sourceAppointments.Add(appt);
            }

            LoadingProgressBar.Value = 50;
            await Task.Delay(50);
            await Task.Yield();

            System.Diagnostics.Debug.WriteLine($"[CopyShifts] sourceAppointments={sourceAppointments.Count}");
            System.Diagnostics.Debug.WriteLine("[CopyShifts] --- コピー処理詳細 ---");

            // コピー先に既存エントリがあるかチェックして上書き/追加を分ける
            int addCount = 0;
            int overwriteCount = 0;
            int skipCount = 0;
            List<(TimelineRow row, ShiftEntry existing, CalendarAppointment toCopy, DateTime targetDate)> overwriteTargets
                = new List<(TimelineRow, ShiftEntry, CalendarAppointment, DateTime)>();
            List<(TimelineRow row, CalendarAppointment toCopy, DateTime targetDate)> newAppointments
                = new List<(TimelineRow, CalendarAppointment, DateTime)>();

            foreach (var appt in sourceAppointments)
            {
                // Recomputes the target date from the entry's own Day using the same formulas as
                // above. For a mode other than ByWeekday or AsIs, the date stays at targetStart.
                DateTime targetDate = targetStart;
                switch (copyMode)
                {
                    case ShiftCopyDialogViewModel.CopyModeType.ByWeekday:
                        int weekOfSource = (appt.Day - sourceStart).Days / 7;
                        int baseOffset = ((int)appt.Day.DayOfWeek - (int)targetStart.DayOfWeek + 7) % 7;
                        targetDate = targetStart.AddDays(weekOfSource * 7 + baseOffset);
                        break;
                    case ShiftCopyDialogViewModel.CopyModeType.AsIs:
                        var offset = (appt.Day - sourceStart).Days;
                        targetDate = targetStart.AddDays(offset);
                        break;
                }
                // In staff mode the row is found by the staff ID. In user mode, a row for the user
                // whose name yields a time slot containing the whole shift is preferred, for
                // example a 09:00–12:00 row for a 10:00–11:30 shift. Otherwise the first row for
                // that user is used.
                var targetRow = _isStaffMode
                    ? _timelineRows.FirstOrDefault(r => r.Id == appt.StaffRowId)
                    : _timelineRows.FirstOrDefault(r =>
                    {
                        if (r.User != null && r.User.UserID == appt.RowId && TryParseTimeSlotFromRowName(r.Name, out var ckStart, out var ckEnd))
                            return appt.StartTime.TimeOfDay >= ckStart && appt.EndTime.TimeOfDay <= ckEnd;
                        return false;
                    })
                      ?? _timelineRows.FirstOrDefault(r => r.User != null && r.User.UserID == appt.RowId);
                // Entries with no matching row are counted as skipped and left out of both the
                // overwrite and the add lists.
                if (targetRow == null)
                {
                    System.Diagnostics.Debug.WriteLine($"[CopyShifts] SKIP: 行が見つからない User={appt.User?.FullName}, Staff={appt.Staff?.FullName}, RowId={appt.RowId}, StaffRowId={appt.StaffRowId}, TargetDate={targetDate:yyyy-MM-dd}");
                    skipCount++;
                    continue;
                }
                string targetKey = targetDate.ToString("yyyy-MM-dd");
                if (!shiftData.DailyEntries.ContainsKey(targetKey)) shiftData.DailyEntries[targetKey] = new List<ShiftEntry>();
                // Creating the day list first guarantees that the add loop below can index this
                // key directly. A match needs the same user, the same staff member and identical
                // start and end times.
                var existing = shiftData.DailyEntries[targetKey].FirstOrDefault(a => a.RowId == appt.RowId && a.StaffRowId == appt.StaffRowId && ParseTime(a.StartTime) == appt.StartTime && ParseTime(a.EndTime) == appt.EndTime);
                if (existing != null)
                {
                    overwriteTargets.Add((targetRow, existing, appt, targetDate));
                    System.Diagnostics.Debug.WriteLine($"[CopyShifts] OVERWRITE: {targetRow.Name} ({targetRow.Id}) {targetDate:yyyy-MM-dd} {appt.StartTime:HH:mm}-{appt.EndTime:HH:mm} User={appt.User?.FullName}, Staff={appt.Staff?.FullName}");
                    overwriteCount++;
                }
                else
                {
                    newAppointments.Add((targetRow, appt, targetDate));
                    System.Diagnostics.Debug.WriteLine($"[CopyShifts] ADD: {targetRow.Name} ({targetRow.Id}) {targetDate:yyyy-MM-dd} {appt.StartTime:HH:mm}-{appt.EndTime:HH:mm} User={appt.User?.FullName}, Staff={appt.Staff?.FullName}");
                    addCount++;
                }

            }

            System.Diagnostics.Debug.WriteLine($"[CopyShifts] 追加: {addCount}件, 上書き: {overwriteCount}件, スキップ: {skipCount}件");

            // 既存のシフトがある場合は、上書きしてよいかユーザーに確認する（一括1回だけ）
            if (overwriteTargets.Count + clearedCount > 0)
            {
                string msg = $"コピー先に既存のシフトが{overwriteTargets.Count + clearedCount}件あります。上書きしてもよろしいですか？";
                // One prompt covers both the removed entries and the exact-time matches. Answering
                // anything other than Yes leaves the file as it was.
                var result = MessageBox.Show(msg, "上書き確認", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result != MessageBoxResult.Yes)
                {
                    System.Diagnostics.Debug.WriteLine("[CopyShifts] ユーザーが上書きをキャンセルしました");
                    this.IsEnabled = true;
                    LoadingOverlay.Visibility = Visibility.Collapsed;
                    return;
                }
            }

            // 上書き対象を更新
            foreach (var (row, existing, toCopy, targetDate) in overwriteTargets)
            {
                // Times are not touched because a match already required equal start and end
                // times. Colours are stored as WPF Color strings in #AARRGGBB form.
                existing.Day = targetDate;
                existing.Notes = copyMemo ? toCopy.Notes : string.Empty;
                existing.ActualUserColor = toCopy.ActualUserColor.ToString();
                existing.ActualStaffColor = toCopy.ActualStaffColor.ToString();
            }

            // 新規追加分を追加
            foreach (var (row, toCopy, targetDate) in newAppointments)
            {
                // Times are written as HH:mm, so any seconds in the parsed times are dropped.
                var newAppt = new ShiftEntry
                {
                    StartTime = toCopy.StartTime.ToString("HH:mm"),
                    EndTime = toCopy.EndTime.ToString("HH:mm"),
                    Day = targetDate,
                    Notes = toCopy.Notes,
                    ActualUserColor = toCopy.ActualUserColor.ToString(),
                    ActualStaffColor = toCopy.ActualStaffColor.ToString(),
                    RowId = toCopy.RowId,
                    StaffRowId = toCopy.StaffRowId,
                    User = toCopy.User,
                    Staff = toCopy.Staff
                };
                shiftData.DailyEntries[targetDate.ToString("yyyy-MM-dd")].Add(newAppt);
            }

            // コピー後の保存：各コピーをコピー先の日付のキーに書き込み、ファイルから表示し直す
            ShiftDataManager.SaveShiftData(shiftData, _currentFilePath);
            // The file is saved first and the display is then rebuilt from it, so the screen shows
            // what was actually stored.
            LoadDataForSelectedDate();

            // In month mode the layout is refreshed and all three scroll viewers go back to their
            // origin.
            if (_isMonthMode)
            {
                CalendarGrid.UpdateLayout();
                NameListPanel.UpdateLayout();
                TimeScrollViewer.ScrollToHorizontalOffset(0);
                CalendarScrollViewer.ScrollToHorizontalOffset(0);
                NameScrollViewer.ScrollToVerticalOffset(0);
            }

            System.Diagnostics.Debug.WriteLine($"[CopyShifts] コピー完了: UIリフレッシュ・保存実行");
            LoadingProgressBar.Value = 90;
            await Task.Delay(50);
            await Task.Yield();
            // This notice appears whenever the two start dates fall on different weekdays,
            // whichever copy mode was used, and only after the copy has been saved.
            bool showWeekdayNotice = sourceStart.DayOfWeek != targetStart.DayOfWeek;
            string sourceStartDayOfWeek = sourceStart.ToString("dddd", CultureInfo.CurrentCulture);
            string targetStartDayOfWeek = targetStart.ToString("dddd", CultureInfo.CurrentCulture);
            if (showWeekdayNotice)
            {
                MessageBox.Show($"コピー元の開始日（{sourceStart:yyyy-MM-dd}：{sourceStartDayOfWeek})とコピー先の開始日（{targetStart:yyyy-MM-dd}：{targetStartDayOfWeek})の曜日が異なります。\n\nコピー先の週で曜日を優先して貼り付けを行います。\n（例：コピー元が月曜始まり、コピー先が水曜始まりの場合、コピー先の週の月曜から貼り付けます）", "曜日合わせの注意", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            LoadingProgressBar.Value = 100;
            await Task.Delay(150);
            await Task.Yield();
            this.IsEnabled = true;
            LoadingOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Opens the employee schedule dialog modally, owned by this page's window.
        /// </summary>
        private void ScheduleButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new EmployeeScheduleDialog();
            dialog.Owner = Window.GetWindow(this);
            dialog.ShowDialog();
        }

        private void AutoCreateShiftButton_Click(object sender, RoutedEventArgs e)
        {
            // Pending edits are saved first so the generator, which reloads the file, works from
            // current data.
            if (_hasUnsavedChanges && !string.IsNullOrEmpty(_currentFilePath)) SaveData();
            var dialog = new AutoShiftCreateDialog(_selectedDate, _isMonthMode, _currentFilePath);
            dialog.Owner = Window.GetWindow(this);
            if (dialog.ShowDialog() != true) return;
            try
            {
                // Generation and application both run inside the try, so an exception from either
                // is logged and shown to the user instead of leaving the handler.
                var generator = new AutoShiftGenerator(dialog.Settings, ShiftDataManager.LoadShiftDataFile(_currentFilePath), _currentFilePath);
                ApplyGeneratedShifts(generator.GenerateShifts());
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"自動シフト作成エラー: {ex.Message}");
                MessageBox.Show(ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UpdateVirtualization()
        {
        }

        private void UpdateRowVisibility(TimelineRow row)
        {
        }

        // ハンドル要素のイベントハンドラ
        private void RowHandle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) { }
        private void RowHandle_PreviewMouseMove(object sender, MouseEventArgs e) { }
        private void RowHandle_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) { }
        private void RowHandle_MouseLeave(object sender, MouseEventArgs e) { }
        
    }
}
