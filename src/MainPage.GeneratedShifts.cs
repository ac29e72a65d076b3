/*
 * Takes a list of generated shift entries and makes them the content of every day they cover, both
 * in the on-screen timeline rows and in the shift data file on disk. It also highlights
 * appointments whose staff name matches a search text and opens the shift copy dialog.
 * ApplyGeneratedShifts drives the main flow: it may switch to month view, reloads the data file,
 * calls ClearExistingShiftsInRange to empty the covered days, calls AddGeneratedShift for each
 * shift with both a user and a staff member, then calls UpdateDataFileWithGeneratedShifts, saves
 * the file through temporary and backup copies, and redraws. These methods share _currentDataFile,
 * _timelineRows, _isMonthMode and _selectedDate. Order matters, because the clear step creates the
 * _currentDataFile that AddGeneratedShift writes into, and the save step overwrites the per-day
 * lists that earlier steps built, keyed by dates formatted as yyyy-MM-dd.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives; // ToggleButton 用
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Collections.Concurrent;
using Microsoft.Win32;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;
using System.Net.Http;
using System.Windows.Media.Media3D;
using Color = System.Windows.Media.Color;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using MessageBox = System.Windows.MessageBox;
using System.Runtime.Caching;

namespace V_Shift
{
    public partial class MainPage : Page
    {
        /// <summary>
        /// Gives a blue outline, 3 units thick, to the drawn rectangle of every appointment whose
        /// staff display name equals searchText, ignoring case. It returns true if at least one
        /// rectangle was styled. Strokes are only set here and never reset, so highlights from an
        /// earlier call stay unless other code clears them. A null staff name matches only a null
        /// search text.
        /// </summary>
        private bool HighlightMatchingAppointments(string searchText)
        {
            bool hasMatch = false;

            foreach (var row in _timelineRows)
            {
                // Rows with no canvas registered under their Id are skipped, so their appointments
                // can never count as a match.
                if (_rowCanvases.TryGetValue(row.Id, out var canvas))
                {
                    foreach (var appointment in row.Appointments)
                    {
                        // 検索対象のプロパティを取得（どちらのモードでも予定は担当職員で照合し、件数の集計と揃える）
                        string compareValue = appointment.Staff?.DisplayName;

                        // 文字列比較（StringComparison.OrdinalIgnoreCase で大文字小文字を無視して比較）
                        if (string.Equals(compareValue, searchText, StringComparison.OrdinalIgnoreCase))
                        {
                            // Both branches run the same lookup and styling, so user mode and
                            // staff mode highlight the same rectangle for a given appointment.
                            if (_isStaffMode)
                            {
                                // Rectangles are tied to appointments through their Tag, which
                                // holds the appointment Id as a Guid. The first rectangle carrying
                                // that Id is the one styled.
                                var staffRect = canvas.Children.OfType<Rectangle>()
                                    .FirstOrDefault(r => r.Tag != null && (Guid)r.Tag == appointment.Id);
                                if (staffRect != null)
                                {
                                    staffRect.Stroke = Brushes.Blue;
                                    staffRect.StrokeThickness = 3;
                                    // hasMatch is set only when a rectangle was found, so a name
                                    // match whose appointment has no drawn rectangle does not
                                    // count.
                                    hasMatch = true;
                                }
                            }
                            else
                            {
                                var userRect = canvas.Children.OfType<Rectangle>()
                                    .FirstOrDefault(r => r.Tag != null && (Guid)r.Tag == appointment.Id);
                                if (userRect != null)
                                {
                                    userRect.Stroke = Brushes.Blue;
                                    userRect.StrokeThickness = 3;
                                    hasMatch = true;
                                }
                            }
                        }
                    }
                }
            }

            return hasMatch;
        }

        /// <summary>
        /// 生成されたシフトをタイムライン行に適用する
        /// </summary>
        private async void ApplyGeneratedShifts(List<ShiftEntry> generatedShifts)
        {
            // Runs the whole apply sequence: an optional switch to month view, a reload of the
            // data file, clearing of the covered days, adding shifts to rows, saving, redrawing
            // and a result message, with the progress bar moving from 85 to 100 along the way.
            // Because the method is async void, the outer catch is the only place its failures
            // reach the user, as an error message box. The progress bar is written directly
            // between awaits, which WPF allows only on the thread that owns the control.
            try
            {
                System.Diagnostics.Debug.WriteLine("=== ApplyGeneratedShifts 開始 ===");
                System.Diagnostics.Debug.WriteLine($"生成されたシフト数: {generatedShifts.Count}");
                System.Diagnostics.Debug.WriteLine($"現在のタイムライン行数: {_timelineRows.Count}");

                // 複数日付にまたがるシフトがある場合、月表示モードに切り替え
                var uniqueDates = generatedShifts.Select(s => s.Day.Date).Distinct().ToList();
                // Month view is forced only when the shifts span more than one distinct calendar
                // day and day view is active. Shifts that all fall on one day leave the current
                // mode as it is.
                if (uniqueDates.Count > 1 && !_isMonthMode)
                {
                    // 月表示モードに切り替え
                    _isMonthMode = true;
                    
                    // 最初の日付の月を表示する
                    var firstDate = uniqueDates.Min();
                    // The selection is anchored on day 1 of the month of the earliest shift, so
                    // for shifts that span two months it lands in the earlier month.
                    _selectedDate = new DateTime(firstDate.Year, firstDate.Month, 1);
                    
                    // UI要素を月表示用に切り替え
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // 既存のタイムライン行をクリア（月表示用に再構築するため、重要！）
                        ClearAllTimelineRows();

                        // 表示要素の切り替え
                        if (DayViewCanvas != null) DayViewCanvas.Visibility = Visibility.Hidden;
                        if (MonthViewScroll != null) MonthViewScroll.Visibility = Visibility.Visible;

                        // トグルボタンの状態を月表示に変更
                        if (DayMonthToggleButton != null) DayMonthToggleButton.IsChecked = true;

                        // 月表示用の時間軸を初期化
                        InitializeMonthTimeGrid();

                        // 月表示を初期化
                        InitializeMonthView();

                        // レイアウトを強制更新
                        CalendarGrid.UpdateLayout();
                        CalendarScrollViewer.UpdateLayout();
                    });

                    // 月表示に切り替わった後、選択日付のデータを読み込む
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // Loading runs in a second dispatcher call, after the first has cleared
                        // the rows, rebuilt the month grid and forced layout, so the data is drawn
                        // into the new layout.
                        LoadDataForSelectedDate();
                    });
                }

                // ファイルから最新データを確実に読み込む
                if (!string.IsNullOrEmpty(_currentFilePath) && File.Exists(_currentFilePath))
                {
                    try
                    {
                        System.Diagnostics.Debug.WriteLine("データファイルを再読み込み中...");
                        // The file on disk replaces the in-memory copy, so the later save starts
                        // from the current file contents. If the path is empty or the file is
                        // missing, the in-memory copy is kept.
                        _currentDataFile = ShiftDataManager.LoadShiftDataFile(_currentFilePath);
                        System.Diagnostics.Debug.WriteLine($"データファイル再読み込み完了: {_currentDataFile?.DailyEntries?.Count ?? 0}日分のデータ");
                    }
                    catch (Exception ex)
                    {
                        // A failed reload is only logged, and the method goes on with whatever
                        // _currentDataFile already held.
                        System.Diagnostics.Debug.WriteLine($"データファイル再読み込みエラー: {ex.Message}");
                    }
                }

                LoadingProgressBar.Value = 85;

                // 既存のシフトをクリア（生成対象の日付範囲のみ）
                System.Diagnostics.Debug.WriteLine("=== 現在のタイムライン行 ===");
                foreach (var row in _timelineRows)
                {
                    if (row.User != null)
                    {
                        System.Diagnostics.Debug.WriteLine($"ユーザー行: {row.User.FullName} (ID={row.User.UserID})");
                    }
                    if (row.StaffInfo != null)
                    {
                        System.Diagnostics.Debug.WriteLine($"職員行: {row.StaffInfo.FullName} (ID={row.StaffInfo.StaffID})");
                    }
                }

                // Empties the covered days, in both the data file and the rows, before anything is
                // added. When the list is not empty it also creates _currentDataFile if it is
                // null, and AddGeneratedShift depends on that.
                ClearExistingShiftsInRange(generatedShifts);
                LoadingProgressBar.Value = 87;

                // 生成されたシフトを追加（利用者・職員の両方があるシフトのみ：SaveData と同じ規則）
                var assignedShifts = generatedShifts.Where(s => s.User != null && s.Staff != null).ToList();
                // Shifts missing a user or a staff member are not placed on the timeline.
                // addedCount counts every call, including shifts for which AddGeneratedShift found
                // no row or hit an error, so it always equals assignedShifts.Count. For example,
                // 10 generated shifts of which 8 have both give a count of 8.
                int addedCount = 0;
                foreach (var shift in assignedShifts)
                {
                    AddGeneratedShift(shift);
                    addedCount++;
                }

                System.Diagnostics.Debug.WriteLine($"実際に追加されたシフト数: {addedCount}");
                // The UpdateDataFileWithGeneratedShifts call that follows clears each covered
                // day's list again and refills it with all generated shifts for that day,
                // unassigned ones included. Because of that clearing, the entries
                // AddGeneratedShift appended are not doubled.
                LoadingProgressBar.Value = 90;

                // データファイルを更新
                UpdateDataFileWithGeneratedShifts(generatedShifts);
                LoadingProgressBar.Value = 92;

                // データを保存
                try
                {
                    // With no selected date the method returns here. The save, the redraw and the
                    // result message are all skipped, and the progress bar stays at 92.
                    if (_selectedDate == default(DateTime))
                        return;

                    // The new content goes to a .tmp file next to the data file. The previous file
                    // is kept as .bak until the replacement succeeds.
                    string tempFilePath = _currentFilePath + ".tmp";
                    string backupFilePath = _currentFilePath + ".bak";

                    // データファイルの準備
                    var dataFile = _currentDataFile ?? new ShiftDataFile();

                    // バックアップを作成（既存ファイルがある場合）
                    if (File.Exists(backupFilePath))
                    {
                        // An old backup is deleted first because File.Copy without the overwrite
                        // flag throws when the destination exists.
                        File.Delete(backupFilePath);
                    }
                    if (File.Exists(_currentFilePath))
                    {
                        File.Copy(_currentFilePath, backupFilePath);
                    }

                    // 生成対象の日付をそれぞれの日付のキーに保存（他の日付は保持）
                    var targetDates = generatedShifts.Select(s => s.Day.Date).Distinct().ToList();
                    // Each covered day's list is replaced by only that day's assigned shifts,
                    // which drops the unassigned entries added by
                    // UpdateDataFileWithGeneratedShifts. A day whose shifts all lack a user or
                    // staff member is saved as an empty list, and days not covered keep their
                    // stored entries. When _currentDataFile exists, dataFile is that same object,
                    // so this also changes the in-memory data.
                    foreach (var date in targetDates)
                    {
                        string dateKey = date.ToString("yyyy-MM-dd");
                        var dayShifts = assignedShifts.Where(s => s.Day.Date == date).ToList();
                        dataFile.DailyEntries[dateKey] = dayShifts;
                    }

                    // 最終出勤日情報を更新
                    ShiftDataManager.UpdateLastActiveDates(dataFile, _timelineRows.ToList(), _selectedDate);

                    // JSONにシリアライズして一時ファイルに保存
                    string json = JsonConvert.SerializeObject(dataFile, Formatting.Indented);
                    // Writing the full JSON to the temporary file first means that a failure while
                    // writing leaves the existing data file untouched.
                    File.WriteAllText(tempFilePath, json);

                    // 一時ファイルから本番ファイルに移動
                    if (File.Exists(_currentFilePath))
                    {
                        // File.Move does not overwrite an existing destination, so the current
                        // file is deleted first. Between this delete and the move, only the .tmp
                        // and .bak copies hold the data.
                        File.Delete(_currentFilePath);
                    }
                    File.Move(tempFilePath, _currentFilePath);

                    // 保存成功後、バックアップを削除
                    if (File.Exists(backupFilePath))
                    {
                        // The backup is removed only after the move has succeeded. If an earlier
                        // step fails, it remains as a copy of the previous file.
                        File.Delete(backupFilePath);
                    }

                    _hasUnsavedChanges = false;
                    System.Diagnostics.Debug.WriteLine("データ保存完了（UI更新なし）");
                }
                catch (Exception saveEx)
                {
                    System.Diagnostics.Debug.WriteLine($"データ保存エラー: {saveEx.Message}");
                    // 保存できなかったシフトは画面に残し、未保存として扱い、完了ではなくエラーを表示する
                    _hasUnsavedChanges = true;
                    throw;
                }
                
                LoadingProgressBar.Value = 95;

                // The view is redrawn from the saved data. Month mode also rebuilds its time grid,
                // while day mode only reloads the selected date. Errors in either redraw are only
                // logged, so the completion message still appears afterwards.
                if (_isMonthMode)
                {
                    System.Diagnostics.Debug.WriteLine("月表示モードでの自動シフト生成完了 - UI更新開始");
                    LoadingProgressBar.Value = 97;

                    // 月表示の場合は表示を更新
                    await Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            // 月表示のタイムライングリッドを確実に再初期化
                            InitializeMonthTimeGrid();
                            
                            // 月表示のカレンダー（TimeGrid + CalendarGrid）をファイルから再構築
                            LoadDataForSelectedDate();
                            
                            // レイアウトを強制更新
                            CalendarGrid.UpdateLayout();
                            NameListPanel.UpdateLayout();
                            TimeGrid.UpdateLayout();
                            
                            // スクロール位置をリセット
                            TimeScrollViewer.ScrollToHorizontalOffset(0);
                            CalendarScrollViewer.ScrollToHorizontalOffset(0);
                            // After the rebuild, the time and calendar areas scroll back to their
                            // left edge and the name list scrolls back to its top.
                            NameScrollViewer.ScrollToVerticalOffset(0);
                            
                            System.Diagnostics.Debug.WriteLine("月表示の更新が完了しました");
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debug.WriteLine($"月表示更新エラー: {ex.Message}");
                        }
                    });
                }
                else
                {
                    // 日表示の場合は表示を更新
                    LoadingProgressBar.Value = 97;

                    await Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            LoadDataForSelectedDate();
                            System.Diagnostics.Debug.WriteLine("日表示の更新が完了しました");
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debug.WriteLine($"日表示更新エラー: {ex.Message}");
                        }
                    });
                }

                // 進捗を100%に
                LoadingProgressBar.Value = 100;

                // 結果メッセージを表示
                MessageBox.Show(
                    $"自動シフト生成が完了しました。\n生成されたシフト数: {addedCount}",
                    "完了",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"ApplyGeneratedShifts エラー: {ex.Message}");
                MessageBox.Show(
                    "生成されたシフトの適用中にエラーが発生しました: " + ex.Message,
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// データファイルに生成されたシフトデータを追加する
        /// </summary>
        private void UpdateDataFileWithGeneratedShifts(List<ShiftEntry> generatedShifts)
        {
            // For each distinct day in the generated shifts, empties the stored list for that day
            // or creates one, then appends every shift of that day, whether or not it has a user
            // and a staff member. Days not covered are left alone. Any failure is logged and
            // rethrown to the caller.
            try
            {
                System.Diagnostics.Debug.WriteLine($"=== データファイル更新開始 ===");
                // When the file object exists but its DailyEntries is null, the whole
                // _currentDataFile is replaced by a new object, not just given a dictionary.
                if (_currentDataFile?.DailyEntries == null)
                {
                    _currentDataFile = new ShiftDataFile();
                    _currentDataFile.DailyEntries = new Dictionary<string, List<ShiftEntry>>();
                }

                // Grouping uses the calendar day only, so shifts at different times on the same
                // day share one key. For example, three shifts on one day and two on another give
                // two groups and update two keys.
                var groupedShifts = generatedShifts.GroupBy(s => s.Day.Date).ToList();
                
                foreach (var group in groupedShifts)
                {
                    var date = group.Key;
                    string dateKey = date.ToString("yyyy-MM-dd");

                    // 既存エントリのクリア
                    if (_currentDataFile.DailyEntries.ContainsKey(dateKey))
                    {
                        // The existing list is cleared in place rather than replaced, so any other
                        // reference to this list sees it emptied too.
                        _currentDataFile.DailyEntries[dateKey].Clear();
                    }
                    else
                    {
                        _currentDataFile.DailyEntries[dateKey] = new List<ShiftEntry>();
                    }

                    // グループ内のシフトを追加
                    foreach (var shift in group)
                    {
                        _currentDataFile.DailyEntries[dateKey].Add(shift);
                        System.Diagnostics.Debug.WriteLine($"データファイルに追加: {dateKey} - {shift.User?.FullName} - {shift.Staff?.FullName} ({shift.StartTime}-{shift.EndTime})");
                    }
                }

                System.Diagnostics.Debug.WriteLine($"データファイル更新完了: {groupedShifts.Count}日分のデータを更新");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"データファイル更新エラー: {ex.Message}");
                throw;
            }
        }
        /// <summary>
        /// 生成対象の日付範囲内の既存シフトをクリア
        /// </summary>
        private void ClearExistingShiftsInRange(List<ShiftEntry> newShifts)
        {
            // An empty list returns at once, so no data file object is created and no redraw is
            // queued.
            if (newShifts.Count == 0) return;

            // 生成されたシフトの日付範囲を取得
            var targetDates = newShifts.Select(s => s.Day.Date).Distinct().ToList();
            System.Diagnostics.Debug.WriteLine($"クリア対象日付: {string.Join(", ", targetDates.Select(d => d.ToString("yyyy-MM-dd")))}");

            // データファイルの対象日付を初期化
            if (_currentDataFile == null)
            {
                // Missing file or dictionary objects are created here, so the caller's following
                // steps have something to write into.
                _currentDataFile = new ShiftDataFile();
                System.Diagnostics.Debug.WriteLine("データファイルがnullのため初期化しました");
            }
            if (_currentDataFile.DailyEntries == null)
            {
                _currentDataFile.DailyEntries = new Dictionary<string, List<ShiftEntry>>();
                System.Diagnostics.Debug.WriteLine("DailyEntriesがnullのため初期化しました");
            }

            foreach (var date in targetDates)
            {
                string dateKey = date.ToString("yyyy-MM-dd");
                // Only days that already have a key are cleared. A day with no key gets none here,
                // and the later add and update steps create it.
                if (_currentDataFile.DailyEntries.ContainsKey(dateKey))
                {
                    int beforeCount = _currentDataFile.DailyEntries[dateKey].Count;
                    _currentDataFile.DailyEntries[dateKey].Clear();
                    System.Diagnostics.Debug.WriteLine($"データファイルから削除: {dateKey} ({beforeCount}件)");
                }
            }

            // タイムライン上の既存予約も削除
            foreach (var row in _timelineRows)
            {
                // Matching is by calendar day only, so every appointment on a covered day is
                // removed from every row, whatever its time or person. The matches are copied to a
                // list first because the loop below removes from row.Appointments.
                var toRemove = row.Appointments.Where(a => targetDates.Contains(a.Day.Date)).ToList();
                foreach (var appointment in toRemove)
                {
                    row.Appointments.Remove(appointment);
                }
                if (toRemove.Count > 0)
                {
                    System.Diagnostics.Debug.WriteLine($"行 {row.Name} から削除: {toRemove.Count}件");
                }
            }

            // 月表示モードでは表示を更新
            if (_isMonthMode)
            {
                System.Diagnostics.Debug.WriteLine("月表示モードでの既存シフトクリア - UI更新開始");
                // The month redraw is queued with BeginInvoke at Loaded priority and does not run
                // within this call. In day mode nothing is redrawn here.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    try
                    {
                        // 月表示のカレンダーを即座に更新
                        InitializeMonthView();
                        UpdateNameListRowHeights();

                        // レイアウトを強制更新
                        CalendarGrid.UpdateLayout();
                        NameListPanel.UpdateLayout();

                        // スクロール位置をリセット
                        TimeScrollViewer.ScrollToHorizontalOffset(0);
                        CalendarScrollViewer.ScrollToHorizontalOffset(0);
                        NameScrollViewer.ScrollToVerticalOffset(0);

                        System.Diagnostics.Debug.WriteLine("月表示のクリア更新が完了しました");
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"月表示クリア更新エラー: {ex.Message}");
                    }
                }));
            }
        }
        /// <summary>
        /// 個別の生成シフトをUIに追加
        /// </summary>
        private void AddGeneratedShift(ShiftEntry shift)
        {
            // Adds one shift to the data file list for its day, then adds it as a new appointment
            // on a matching timeline row and draws it. Any exception, such as a null
            // _currentDataFile or a time string that does not parse, is logged and swallowed, so
            // the caller cannot tell whether the shift was placed. Because the data file is
            // written first, a parse failure later leaves the entry in the data file with no
            // appointment.
            try
            {
                // データファイルに追加
                string dateKey = shift.Day.ToString("yyyy-MM-dd");
                // Only DailyEntries is checked for null. _currentDataFile itself must already
                // exist, which ClearExistingShiftsInRange ensures when ApplyGeneratedShifts calls
                // it with a non-empty list.
                if (_currentDataFile.DailyEntries == null)
                {
                    _currentDataFile.DailyEntries = new Dictionary<string, List<ShiftEntry>>();
                }
                if (!_currentDataFile.DailyEntries.ContainsKey(dateKey))
                {
                    _currentDataFile.DailyEntries[dateKey] = new List<ShiftEntry>();
                }
                // Appending does not check for an equal entry already in the list. The appointment
                // built next gets a new Guid, so it never shares an Id with an earlier one. Its
                // StartTime and EndTime come from DateTime.Parse of the shift's time strings,
                // which for a time-only string yields that time on the current date, while Day
                // carries the shift's own date. A missing color falls back to blue for the user
                // and red for the staff member.
                _currentDataFile.DailyEntries[dateKey].Add(shift);

                // CalendarAppointmentオブジェクトを作成
                var appointment = new CalendarAppointment
                {
                    Id = Guid.NewGuid(),
                    StartTime = DateTime.Parse(shift.StartTime),
                    EndTime = DateTime.Parse(shift.EndTime),
                    Notes = shift.Notes,
                    ActualUserColor = shift.User?.Color ?? Colors.Blue,
                    ActualStaffColor = shift.Staff?.Color ?? Colors.Red,
                    RowId = shift.RowId,
                    StaffRowId = shift.StaffRowId,
                    User = shift.User,
                    Staff = shift.Staff,
                    Day = shift.Day
                };

                // 作成されたAppointmentの内容をデバッグ出力
                System.Diagnostics.Debug.WriteLine($"CalendarAppointment作成: User={appointment.User?.FullName}, Staff={appointment.Staff?.FullName}");
                System.Diagnostics.Debug.WriteLine($"User.DisplayName={appointment.User?.DisplayName}, Staff.DisplayName={appointment.Staff?.DisplayName}");
                System.Diagnostics.Debug.WriteLine($"User.UserID={appointment.User?.UserID}, Staff.StaffID={appointment.Staff?.StaffID}");

                // 利用者・職員のIDに基づいて対応する行を検索
                TimelineRow targetRow = null;

                // デバッグ出力
                System.Diagnostics.Debug.WriteLine($"シフト検索: User={shift.User?.FullName} (ID={shift.User?.UserID}), Staff={shift.Staff?.FullName} (ID={shift.Staff?.StaffID})");
                System.Diagnostics.Debug.WriteLine($"シフト時間: {shift.StartTime}-{shift.EndTime}");

                // The row is looked up by user when the shift has one, and by staff only when it
                // has none. Each lookup tries three keys in turn: the same ID where
                // IsAppointmentInTimeSlot returns true, then the same ID alone, then the same full
                // name. The first row that fits is used.
                if (shift.User != null)
                {
                    // 時間帯も考慮して行を検索
                    var shiftStart = TimeSpan.Parse(shift.StartTime);
                    var shiftEnd = TimeSpan.Parse(shift.EndTime);

                    // 同じユーザーで重複しない行を優先
                    targetRow = _timelineRows.FirstOrDefault(r =>
                        r.User != null &&
                        r.User.UserID == shift.User.UserID &&
                        IsAppointmentInTimeSlot(appointment, r));

                    // 時間チェックで見つからない場合は、ユーザーIDのみで検索
                    if (targetRow == null)
                    {
                        // Falling back to the ID alone means the shift still goes on the person's
                        // first row even when no row passes the time-slot check.
                        targetRow = _timelineRows.FirstOrDefault(r =>
                            r.User != null &&
                            r.User.UserID == shift.User.UserID);
                    }

                    // それでも見つからない場合は、FullNameで検索
                    if (targetRow == null)
                    {
                        // The name lookup catches rows whose ID differs but whose FullName is
                        // equal, and it takes the first such row.
                        targetRow = _timelineRows.FirstOrDefault(r =>
                            r.User != null &&
                            r.User.FullName == shift.User.FullName);
                    }

                    // When no row is found, the available user rows are logged and the shift stays
                    // only in the data file.
                    if (targetRow == null)
                    {
                        System.Diagnostics.Debug.WriteLine($"ユーザー行が見つかりません。利用可能なユーザー行:");
                        foreach (var availableRow in _timelineRows.Where(r => r.User != null))
                        {
                            System.Diagnostics.Debug.WriteLine($"  - {availableRow.User.FullName} (ID={availableRow.User.UserID}) - {availableRow.Name}");
                        }
                    }
                }
                else if (shift.Staff != null)
                {
                    // 時間帯も考慮して行を検索
                    var shiftStart = TimeSpan.Parse(shift.StartTime);
                    var shiftEnd = TimeSpan.Parse(shift.EndTime);

                    // This is the same three-step lookup as for users, run over the rows that
                    // carry StaffInfo.
                    targetRow = _timelineRows.FirstOrDefault(r =>
                        r.StaffInfo != null &&
                        r.StaffInfo.StaffID == shift.Staff.StaffID &&
                        IsAppointmentInTimeSlot(appointment, r));

                    if (targetRow == null)
                    {
                        targetRow = _timelineRows.FirstOrDefault(r =>
                            r.StaffInfo != null &&
                            r.StaffInfo.StaffID == shift.Staff.StaffID);
                    }

                    if (targetRow == null)
                    {
                        targetRow = _timelineRows.FirstOrDefault(r =>
                            r.StaffInfo != null &&
                            r.StaffInfo.FullName == shift.Staff.FullName);
                    }

                    if (targetRow == null)
                    {
                        System.Diagnostics.Debug.WriteLine($"職員行が見つかりません。利用可能な職員行:");
                        foreach (var availableRow in _timelineRows.Where(r => r.StaffInfo != null))
                        {
                            System.Diagnostics.Debug.WriteLine($"  - {availableRow.StaffInfo.FullName} (ID={availableRow.StaffInfo.StaffID}) - {availableRow.Name}");
                        }
                    }
                }

                if (targetRow != null)
                {
                    // The appointment joins the row before it is drawn, so it stays in the row
                    // even if RenderAppointment throws. That error is caught right here and does
                    // not reach the outer catch.
                    targetRow.Appointments.Add(appointment);

                    // UIに描画
                    try
                    {
                        RenderAppointment(targetRow, appointment);
                        System.Diagnostics.Debug.WriteLine($"シフトを追加しました: {shift.Day:yyyy-MM-dd} {shift.StartTime}-{shift.EndTime} to {targetRow.Name}");
                    }
                    catch (Exception renderEx)
                    {
                        System.Diagnostics.Debug.WriteLine($"RenderAppointment エラー: {renderEx.Message}");
                    }
                }
                else
                {
                    // 対応する行が見つからない場合のデバッグ情報
                    System.Diagnostics.Debug.WriteLine($"対象行が見つかりませんでした: User={shift.User?.FullName}, Staff={shift.Staff?.FullName}");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"AddGeneratedShift エラー: {ex.Message}");
            }
        }
        /// <summary>
        /// Opens the shift copy dialog with the main window as its owner. When the user confirms,
        /// it passes the dialog's source range, target start date, copy mode, selected users and
        /// staff, excluded dates and CopyMemo value to CopyShifts.
        /// </summary>
        private void ShiftCopyButton_Click(object sender, RoutedEventArgs e)
        {
            // ユーザー一覧を取得
            List<UserOrStaffItem> usersList, staffList;
            // Both lists are built from the current rows, with their roles swapped in staff mode.
            // Each item pairs a full name with the row's user or staff object.
            if (_isStaffMode)
            {
                // 職員モードの場合
                usersList = _timelineRows
                    .Where(r => r.StaffInfo != null)
                    .Select(r => new UserOrStaffItem { Name = r.StaffInfo.FullName, Data = r.StaffInfo })
                    .Distinct()
                    .ToList();
                staffList = _timelineRows
                    .Where(r => r.User != null)
                    .Select(r => new UserOrStaffItem { Name = r.User.FullName, Data = r.User })
                    .Distinct()
                    .ToList();
            }
            else
            {
                // ユーザーモードの場合
                usersList = _timelineRows
                    .Where(r => r.User != null)
                    .Select(r => new UserOrStaffItem { Name = r.User.FullName, Data = r.User })
                    .Distinct()
                    .ToList();
                staffList = _timelineRows
                    .Where(r => r.StaffInfo != null)
                    .Select(r => new UserOrStaffItem { Name = r.StaffInfo.FullName, Data = r.StaffInfo })
                    .Distinct()
                    .ToList();
            }
            // ダイアログを生成
            var dialog = new ShiftCopyDialog();
            dialog.Owner = Application.Current.MainWindow; // オーナーを MainWindow に指定

            // Any result other than true, such as cancelling, does nothing here.
            if (dialog.ShowDialog() == true)
            {
                // If the DataContext is not a ShiftCopyDialogViewModel, the confirmation is
                // ignored without a message.
                var vm = dialog.DataContext as ShiftCopyDialogViewModel;
                if (vm != null)
                {
                    // The selections are copied into new lists before CopyShifts is called.
                    var selectedUsers = vm.SelectedUsers.ToList();
                    var selectedStaffs = vm.SelectedStaffs.ToList();
                    CopyShifts(
                        vm.SourceStartDate,
                        vm.SourceEndDate,
                        vm.TargetStartDate,
                        vm.CopyMode,
                        selectedUsers,
                        selectedStaffs,
                        vm.ExcludeDates.ToList(),
                        vm.CopyMemo
                    );
                }
            }
        }
    }
}
