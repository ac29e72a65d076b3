/*
 * Builds the mini month calendar and rebuilds the shift timeline when the selected date, the
 * staff/user mode or the month/day mode changes; it also zooms the timeline. Date clicks and mode
 * toggles save pending edits, update _selectedDate or _isStaffMode, and then call
 * LoadDataForSelectedDate. That method rereads the file at _currentFilePath, empties every row
 * through ClearAllTimelineRows, builds rows from the user or employee lists, and attaches each
 * day's ShiftEntry records as CalendarAppointment objects. _timelineRows, the row and line
 * dictionaries, _isProcessing and _hasUnsavedChanges are shared, so clearing, row creation and
 * appointment loading must run in that order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Threading.Tasks;
using MaterialDesignThemes.Wpf;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using Style = System.Windows.Style;
using Point = System.Windows.Point;
using RichTextBox = System.Windows.Controls.RichTextBox;
using Binding = System.Windows.Data.Binding;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;


namespace V_Shift
{
    public partial class MainPage : Page
    {
        // カレンダー初期化
        private void InitializeCalendar()
        {
            // 年のコンボボックスに現在の年の前後の年を追加
            int currentYear = DateTime.Now.Year;
            // Only the previous, current and next year are offered. If _selectedDate.Year lies
            // outside this range, no item matches the assignment below, and the year box stays
            // without a selection.
            for (int year = currentYear - 1; year <= currentYear + 1; year++)
            {
                // Items are stored as boxed ints, which is why GenerateCalendar unboxes
                // SelectedItem with an (int) cast.
                YearComboBox.Items.Add(year);
            }
            YearComboBox.SelectedItem = _selectedDate.Year;

            // 月のコンボボックスに1月から12月まで追加
            for (int month = 1; month <= 12; month++)
            {
                MonthComboBox.Items.Add(month);
            }
            MonthComboBox.SelectedItem = _selectedDate.Month;

            // コンボボックスの変更イベント
            YearComboBox.SelectionChanged += CalendarComboBox_SelectionChanged;
            // Both boxes share one named handler. They are hooked only after the initial
            // selections are set, so filling the boxes here causes no extra redraws; the first
            // draw is the explicit call below.
            MonthComboBox.SelectionChanged += CalendarComboBox_SelectionChanged;

            // カレンダーの初期生成
            GenerateCalendar();
        }

        // 日表示のコンボボックス変更イベント（月表示への切り替えで同じハンドラを外せるよう名前付き）
        private void CalendarComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => GenerateCalendar();

        // 指定した年月のカレンダーを生成
        private void GenerateCalendar()
        {
            // 既存のカレンダーをクリア
            MiniCalendarGrid.Children.Clear();

            // A box can be without a selection, for example when the year is outside the offered
            // range. The grid is then left empty instead of casting a null.
            if (YearComboBox.SelectedItem == null || MonthComboBox.SelectedItem == null)
                return;

            // SelectedItem holds the boxed int added in InitializeCalendar, so a direct unboxing
            // cast is enough.
            int year = (int)YearComboBox.SelectedItem;
            int month = (int)MonthComboBox.SelectedItem;
            DateTime firstDayOfMonth = new DateTime(year, month, 1);

            // 月の初日の曜日を取得（0:日曜日, 1:月曜日, ...）
            int firstDayOfWeek = (int)firstDayOfMonth.DayOfWeek;

            // 月の最終日を取得
            int daysInMonth = DateTime.DaysInMonth(year, month);

            // 月の初日の曜日まで空のスペースを追加
            for (int i = 0; i < firstDayOfWeek; i++)
            {
                // DayOfWeek counts Sunday as 0, so one blank Border goes in for each weekday
                // before the 1st. If the 1st is a Wednesday (3), three blanks fill Sunday to
                // Tuesday, and day 1 becomes the fourth child.
                MiniCalendarGrid.Children.Add(new Border()); // 空のスペース
            }

            // 日付ボタンを追加
            for (int day = 1; day <= daysInMonth; day++)
            {
                // The loop variable is declared inside the loop, so every button's Tag and every
                // closure below keep their own day.
                DateTime date = new DateTime(year, month, day);

                // 日付ボタンを作成
                Button button = new Button
                {
                    Content = day.ToString(),
                    Margin = new Thickness(2),
                    Tag = date,
                    Width = 30,
                    Height = 30,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Style = (Style)FindResource("GoogleCalendarButtonStyle")
                };
                // The named handler reads the date back from Tag. The lambda attached further down
                // also subscribes to Click on this same button.
                button.Click += CalendarDateButton_Click;

                // 日曜日は赤、土曜日は青に設定
                switch (date.DayOfWeek)
                {
                    // Sundays are red without a holiday check. Saturdays and weekdays turn red
                    // only when IsJapaneseHoliday returns true; otherwise they are blue or black.
                    case DayOfWeek.Sunday:
                        button.Foreground = Brushes.Red;
                        break;
                    case DayOfWeek.Saturday:
                        // 祝日かどうかを判定（簡易実装）
                        if (IsJapaneseHoliday(date))
                        {
                            button.Foreground = Brushes.Red;
                        }
                        else
                        {
                            button.Foreground = Brushes.Blue;
                        }
                        break;
                    default:
                        // 祝日かどうかを判定
                        if (IsJapaneseHoliday(date))
                        {
                            button.Foreground = Brushes.Red;
                        }
                        else
                        {
                            button.Foreground = Brushes.Black;
                        }
                        break;
                }

                // 今日の日付は強調表示
                if (date.Date == DateTime.Today)
                {
                    // Today's highlight is applied after the weekday colour and replaces it: black
                    // bold text on a fixed light background.
                    button.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#C8E0EE");
                    button.Foreground = Brushes.Black;
                    button.FontWeight = FontWeights.Bold;
                }

                // 選択中の日付は強調表示
                if (_selectedDate.Date == date.Date)
                {
                    // This runs after the today block, so when the selected day is also today it
                    // ends with the selected colours and keeps the bold weight set above.
                    button.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#4285F4");
                    button.Foreground = Brushes.White;
                }

                // ボタンのクリックイベント
                button.Click += (s, e) =>
                {
                    // 現在の日付データを保存
                    if (_hasUnsavedChanges && !string.IsNullOrEmpty(_currentFilePath))
                    {
                        // Pending edits are written only when a file is open, and the save happens
                        // before _selectedDate changes. GenerateCalendar then rebuilds every
                        // button, including this one, before the new day's data is loaded.
                        SaveData();
                    }

                    // 日付を更新
                    _selectedDate = date;

                    // カレンダーを再生成して選択状態を更新
                    GenerateCalendar();

                    // 新しい日付のデータを読み込み
                    LoadDataForSelectedDate();
                };

                // カレンダーに追加
                MiniCalendarGrid.Children.Add(button);
            }
        }

        /// <summary>
        /// 日本の祝日判定（簡易アルゴリズム）
        /// 2024年以降の主要な祝日を判定
        /// </summary>
        /// <param name="date">判定する日付</param>
        /// <returns>祝日の場合true、そうでない場合false</returns>
        private bool IsJapaneseHoliday(DateTime date)
        {
            // 固定の祝日（主要なもののみ）
            // 元日
            if (date.Month == 1 && date.Day == 1)
                return true;

            // 成人の日（1月第2月曜日）
            if (date.Month == 1 && date.DayOfWeek == DayOfWeek.Monday)
            {
                // 1月第2月曜日を計算
                DateTime firstDayOfJan = new DateTime(date.Year, 1, 1);
                // This counts the days from the 1st to the first Monday; the +7 keeps the
                // difference non-negative before the modulo. If the 1st is a Wednesday (3), (1 - 3
                // + 7) % 7 = 5, so the first Monday is the 6th and the second, one week later, is
                // the 13th. A Monday 1st gives an offset of 0.
                int firstMondayOffset = ((int)DayOfWeek.Monday - (int)firstDayOfJan.DayOfWeek + 7) % 7;
                DateTime firstMondayOfJan = firstDayOfJan.AddDays(firstMondayOffset);
                DateTime secondMondayOfJan = firstMondayOfJan.AddDays(7);

                // This is only reached for January Mondays, so a single comparison with the
                // computed second Monday decides. Other Mondays fall through to the later checks
                // and end up false.
                if (date.Date == secondMondayOfJan.Date)
                    return true;
            }

            // 建国記念の日（2月11日）
            if (date.Month == 2 && date.Day == 11)
                return true;

            // 天皇誕生日（2月23日）
            if (date.Month == 2 && date.Day == 23)
                return true;

            // 春分の日（3月20日頃、2024年以降はだいたい3月20日か21日）
            if (date.Month == 3 && date.Day == 20)
                return true;

            // 昭和の日（4月29日）
            if (date.Month == 4 && date.Day == 29)
                return true;

            // 憲法記念日（5月3日）
            if (date.Month == 5 && date.Day == 3)
                return true;

            // みどりの日（5月4日）
            if (date.Month == 5 && date.Day == 4)
                return true;

            // こどもの日（5月5日）
            if (date.Month == 5 && date.Day == 5)
                return true;

            // 海の日（7月第3月曜日）
            if (date.Month == 7 && date.DayOfWeek == DayOfWeek.Monday)
            {
                // 7月第3月曜日を計算
                DateTime firstDayOfJul = new DateTime(date.Year, 7, 1);
                // This uses the same offset formula as January, and the third Monday is two weeks
                // after the first. If the 1st is a Sunday (0), the offset is (1 - 0 + 7) % 7 = 1,
                // so the first Monday is the 2nd and the third Monday is the 16th.
                int firstMondayOffset = ((int)DayOfWeek.Monday - (int)firstDayOfJul.DayOfWeek + 7) % 7;
                DateTime firstMondayOfJul = firstDayOfJul.AddDays(firstMondayOffset);
                DateTime thirdMondayOfJul = firstMondayOfJul.AddDays(14);

                if (date.Date == thirdMondayOfJul.Date)
                    return true;
            }

            // 山の日（8月11日）
            if (date.Month == 8 && date.Day == 11)
                return true;

            // 敬老の日（9月第3月曜日）
            if (date.Month == 9 && date.DayOfWeek == DayOfWeek.Monday)
            {
                // 9月第3月曜日を計算
                DateTime firstDayOfSep = new DateTime(date.Year, 9, 1);
                // This is the same third-Monday computation. If the 1st is a Tuesday (2), the
                // offset is (1 - 2 + 7) % 7 = 6, so the first Monday is the 7th and the third is
                // the 21st.
                int firstMondayOffset = ((int)DayOfWeek.Monday - (int)firstDayOfSep.DayOfWeek + 7) % 7;
                DateTime firstMondayOfSep = firstDayOfSep.AddDays(firstMondayOffset);
                DateTime thirdMondayOfSep = firstMondayOfSep.AddDays(14);

                if (date.Date == thirdMondayOfSep.Date)
                    return true;
            }

            // 秋分の日（9月23日頃、2024年以降はだいたい9月23日か24日）
            if (date.Month == 9 && date.Day == 23)
                return true;

            // スポーツの日（旧体育の日、10月第2月曜日）
            if (date.Month == 10 && date.DayOfWeek == DayOfWeek.Monday)
            {
                // 10月第2月曜日を計算
                DateTime firstDayOfOct = new DateTime(date.Year, 10, 1);
                // The second Monday is the first Monday plus 7 days. If the 1st is a Saturday (6),
                // the offset is (1 - 6 + 7) % 7 = 2, so the first Monday is the 3rd and the second
                // is the 10th.
                int firstMondayOffset = ((int)DayOfWeek.Monday - (int)firstDayOfOct.DayOfWeek + 7) % 7;
                DateTime firstMondayOfOct = firstDayOfOct.AddDays(firstMondayOffset);
                DateTime secondMondayOfOct = firstMondayOfOct.AddDays(7);

                if (date.Date == secondMondayOfOct.Date)
                    return true;
            }

            // 文化の日（11月3日）
            if (date.Month == 11 && date.Day == 3)
                return true;

            // 勤労感謝の日（11月23日）
            if (date.Month == 11 && date.Day == 23)
                return true;

            // Only the fixed month-and-day pairs and the computed Mondays above count as holidays;
            // every other date returns false.
            return false;
        }

        // カレンダーの日付ボタンのクリックハンドラ
        private void CalendarDateButton_Click(object sender, RoutedEventArgs e)
        {
            // This acts only when the sender is a Button whose Tag holds a DateTime, as each date
            // button built in GenerateCalendar does. Unlike the lambda handler, it calls SaveData
            // without checking _hasUnsavedChanges or the file path.
            if (sender is Button button && button.Tag is DateTime selectedDate)
            {
                // 現在のデータを保存
                SaveData();

                // 日付を更新
                _selectedDate = selectedDate;

                // 新しい日付のデータを読み込む
                LoadDataForSelectedDate();
            }
            // This call sits outside the if, so it runs even when the sender or its Tag does not
            // match.
            OnDataChanged();
        }

        // 選択された日付のデータを読み込む
        private void LoadDataForSelectedDate()
        {
            // Without an open file there is nothing to read, so the existing rows stay as they
            // are.
            if (string.IsNullOrEmpty(_currentFilePath))
                return;

            // The whole file is reread on every date change or mode switch, so what is shown next
            // comes only from what was saved.
            ShiftDataFile dataFile = ShiftDataManager.LoadShiftDataFile(_currentFilePath);

            // データファイルが正常に読み込まれた場合
            if (dataFile != null)
            {
                // タイムラインをクリアして再読み込み
                ClearAllTimelineRows();

                // スタッフモードかユーザーモードかに応じてデータを読み込む
                if (_isStaffMode)
                {
                    // Staff rows come from the employee list. In month mode the same call also
                    // attaches the month's appointments to those rows.
                    LoadStaffModeData(dataFile);
                }
                else
                {
                    // User rows come from the user list. In month mode, a user with time slots
                    // gets one row per slot plus an extra row for other hours.
                    LoadUserModeData(dataFile);
                }

                // 月表示か一日表示かに応じてデータを読み込む
                if (_isMonthMode)
                {
                    // 月表示の場合
                    if (!_isStaffMode)
                    {
                        // ユーザーモード
                        LoadMonthDataWithTimeSlots(dataFile);
                    }
                    // In staff month mode, LoadStaffModeData has already attached the
                    // appointments, so only user mode needs the slot-matching pass before the
                    // month view is built.
                    InitializeMonthView();  // 月表示を初期化
                }
                else
                {
                    // Day mode matches entries to rows and draws each one immediately.
                    LoadDayData(dataFile);  // 一日表示用の処理
                }

                // This is reached only after a successful load. A null file leaves the rows, the
                // change notification and the title untouched.
                OnDataChanged();
                // ウィンドウタイトルを更新
                this.Title = $"シフト管理 - {_selectedDate:yyyy年MM月dd日}";
            }
        }

        // 月表示でタイムスロットに対応したデータを読み込む
        private void LoadMonthDataWithTimeSlots(ShiftDataFile dataFile)
        {
            // This walks every day of _selectedDate's month and builds keys in the yyyy-MM-dd form
            // used by DailyEntries.
            int year = _selectedDate.Year;
            int month = _selectedDate.Month;
            int daysInMonth = DateTime.DaysInMonth(year, month);

            for (int day = 1; day <= daysInMonth; day++)
            {
                DateTime currentDate = new DateTime(year, month, day);
                string dateKey = currentDate.ToString("yyyy-MM-dd");

                // この日のシフトデータを取得
                if (dataFile.DailyEntries.TryGetValue(dateKey, out List<ShiftEntry> entries))
                {
                    foreach (var entry in entries)
                    {
                        // ユーザーに該当する時間スロット行を探す
                        var user = this._timelineRows.FirstOrDefault(r => r.User?.UserID == entry.RowId)?.User;
                        // Entries whose user has no row on the timeline are skipped. The User
                        // passed on is taken from that row, so matching depends on the user list
                        // loaded for this view.
                        if (user == null)
                            continue;

                        // タイムスロットの情報から適切な行IDを特定
                        var shiftStart = ShiftDataManager.ParseTime(entry.StartTime);
                        var shiftEnd = ShiftDataManager.ParseTime(entry.EndTime);

                        // シフトの時間帯に一致するタイムスロット行を検索
                        TimelineRow matchedRow = FindMatchingTimeSlotRow(user, shiftStart, shiftEnd);

                        // A shift that neither fits a slot nor finds a catch-all row is left out
                        // of the month view.
                        if (matchedRow == null)
                            continue;

                        // シフトエントリを作成して追加
                        var entryObj = new CalendarAppointment
                        {
                            Id = Guid.NewGuid(),
                            StartTime = shiftStart,
                            EndTime = shiftEnd,
                            ActualUserColor = (Color)ColorConverter.ConvertFromString(entry.ActualUserColor),
                            ActualStaffColor = (Color)ColorConverter.ConvertFromString(entry.ActualStaffColor),
                            Notes = entry.Notes,
                            User = entry.User,       // ユーザー情報
                            Staff = entry.Staff,     // スタッフ情報
                            RowId = entry.User.UserID,
                            StaffRowId = entry.Staff.StaffID,
                            Day = currentDate
                        };

                        // Appointments are only collected here; InitializeMonthView, which
                        // LoadDataForSelectedDate calls next, shows them. RowId and StaffRowId are
                        // read through entry.User and entry.Staff, so both must be non-null.
                        matchedRow.Appointments.Add(entryObj);
                    }
                }
            }
        }

        // ユーザーの時間スロットから、シフトの時間帯に合致する行を検索
        private TimelineRow FindMatchingTimeSlotRow(User user, DateTime shiftStart, DateTime shiftEnd)
        {
            // A null user has no rows, so there is nothing to match.
            if (user == null)
                return null;

            // ユーザーのタイムスロット行を取得
            var userTimeSlotRows = _timelineRows
                .Where(r => r.User?.UserID == user.UserID)
                .ToList();

            // シフトの時間
            TimeSpan shiftStartTime = shiftStart.TimeOfDay;
            // Only the time of day is compared, so the date part returned by ParseTime plays no
            // role here.
            TimeSpan shiftEndTime = shiftEnd.TimeOfDay;

            // 行名から時間帯を抽出して比較
            foreach (var row in userTimeSlotRows)
            {
                // 行名からタイムスロットの時間を抽出（例: "名前\t9:00~12:00" から "9:00~12:00" を取得）
                if (TryParseTimeSlotFromRowName(row.Name, out TimeSpan rowStartTime, out TimeSpan rowEndTime))
                {
                    // シフトが行の時間範囲内に収まっているか確認
                    if (shiftStartTime >= rowStartTime && shiftEndTime <= rowEndTime)
                    {
                        // Rows are tried in _timelineRows order, and LoadUserModeData adds a
                        // user's slot rows before the other-hours row, so the first slot that
                        // fully contains the shift wins. With a 9:00~12:00 slot, a 10:00-11:30
                        // shift matches it. An 11:00-13:00 shift does not match and falls through
                        // to the other-hours row.
                        return row;
                    }
                }
                else if (row.Name.Contains("その他の時間帯") || !user.TimeSlots.Any())
                {
                    // 「その他の時間帯」の場合も候補に（時間帯のない利用者は氏名だけの 1 行がすべて受け持つ）
                    return row;
                }
            }

            // This is reached when no slot contains the shift and the user has neither an
            // other-hours row nor a single slot-free row.
            return null;
        }

        // 行名から時間帯を抽出
        private bool TryParseTimeSlotFromRowName(string rowName, out TimeSpan startTime, out TimeSpan endTime)
        {
            // The out values are zeroed first, so any early false return leaves them at zero.
            startTime = TimeSpan.Zero;
            endTime = TimeSpan.Zero;

            // Row names built by LoadUserModeData put the name before a tab and the slot after it,
            // as in "Name\t9:00~12:00" or "\t13:00~17:00". A name without a tab is a plain user or
            // staff row.
            if (string.IsNullOrEmpty(rowName) || !rowName.Contains('\t'))
                return false;

            // For "\t13:00~17:00" the split gives an empty first part. That does no harm, because
            // only parts[1] is read.
            string[] parts = rowName.Split('\t');
            if (parts.Length < 2)
                return false;

            string timePart = parts[1].Trim();
            // The other-hours row "\tその他の時間帯" passes the tab test but fails here.
            // FindMatchingTimeSlotRow then treats it as the catch-all.
            if (!timePart.Contains("~"))
                return false;

            string[] timeParts = timePart.Split('~');
            if (timeParts.Length != 2)
                return false;

            try
            {
                // TimeSpan.Parse reads "9:00" as nine hours. Text it cannot read throws, and the
                // catch turns that into a false return.
                startTime = TimeSpan.Parse(timeParts[0].Trim());
                endTime = TimeSpan.Parse(timeParts[1].Trim());
                return true;
            }
            catch
            {
                return false;
            }
        }

        // 一日表示用のデータ読み込み
        private void LoadDayData(ShiftDataFile dataFile)
        {
            // Only the selected day's key is read; other days in the file are ignored in day mode.
            string dateKey = _selectedDate.ToString("yyyy-MM-dd");
            if (dataFile.DailyEntries.TryGetValue(dateKey, out List<ShiftEntry> entries))
            {
                foreach (var entry in entries)
                {
                    // エントリが現在の日付に該当するか確認
                    var targetRow = _timelineRows.FirstOrDefault(r =>
                        _isStaffMode ? r.Id == entry.StaffRowId : r.Id == entry.RowId);

                    // Rows are matched on Id. Staff rows carry the StaffID and user rows the
                    // UserID, so the current mode decides whether entry.StaffRowId or entry.RowId
                    // is compared. Entries with no matching row are skipped.
                    if (targetRow != null)
                    {
                        // 現在の日付のデータなのでそのまま表示
                        var entryObj = new CalendarAppointment
                        {
                            Id = Guid.NewGuid(),
                            StartTime = ShiftDataManager.ParseTime(entry.StartTime),
                            EndTime = ShiftDataManager.ParseTime(entry.EndTime),
                            ActualUserColor = (Color)ColorConverter.ConvertFromString(entry.ActualUserColor),
                            ActualStaffColor = (Color)ColorConverter.ConvertFromString(entry.ActualStaffColor),
                            Notes = entry.Notes,
                            User = entry.User,       // ユーザー情報
                            Staff = entry.Staff,     // スタッフ情報
                            RowId = entry.User.UserID,
                            StaffRowId = entry.Staff.StaffID,
                            Day = entry.Day
                        };

                        // Unlike the month loaders, day mode draws each appointment as soon as it
                        // is attached, and Day keeps the entry's stored value instead of a
                        // computed date.
                        targetRow.Appointments.Add(entryObj);

                        // エントリの描画
                        RenderAppointment(targetRow, entryObj);
                    }
                }
            }
        }

        // スタッフモード用のデータ読み込み
        private void LoadStaffModeData(ShiftDataFile dataFile)
        {
            // 従業員データを読み込む
            var employees = EmployeeManager.LoadEmployees();

            // 読み込んだ行を追加
            foreach (var employee in employees)
            {
                // Hidden employees get no row at all. Removed ones still get a row in
                // _timelineRows that is kept off the screen.
                if (employee.IsHidden)
                    continue;
                // A row is hidden only when IsRemoved is set and the shown month starts on or
                // after one month past LastActiveDate. If the employee was last active on the 15th
                // of month M, the cutoff is the 15th of M+1: M+1 starts before that and still
                // shows, and M+2 onward is hidden. Last active on the 1st of M hides the row from
                // M+1.
                bool isVisible = true;

                // 最終アクティブ日が設定されている場合
                if (employee.LastActiveDate.HasValue)
                {
                    // 最終アクティブ日の翌月の日付を計算
                    DateTime nextMonthAfterLastActive = employee.LastActiveDate.Value.AddMonths(1);

                    // 現在表示している年月の1日
                    DateTime firstDayOfCurrentMonth = new DateTime(_selectedDate.Year, _selectedDate.Month, 1);

                    // 現在表示している月が最終アクティブ日の翌月以降かつ削除フラグがtrue
                    if (firstDayOfCurrentMonth >= nextMonthAfterLastActive && employee.IsRemoved)
                    {
                        isVisible = false;
                    }
                }

                // Staff rows use the StaffID as Id, which LoadDayData and the month loop below
                // compare with entry.StaffRowId. Each staff row is marked as a last row.
                var row = new TimelineRow
                {
                    Id = employee.StaffID,
                    Name = employee.DisplayName,
                    StaffInfo = employee,
                    IsLastRow = true,
                    IsVisible = isVisible  // 表示状態を設定
                };
                _timelineRows.Add(row);

                if (isVisible)  // 表示フラグがtrueの場合のみUIに追加
                {
                    // Rows that are not visible stay in _timelineRows, so appointments can still
                    // attach to them, but AddRowToUI is skipped for them.
                    AddRowToUI(row);
                }
            }

            // In day mode this method only builds rows; LoadDayData attaches the entries
            // afterwards.
            if (_isMonthMode)   //月表示
            {
                int year = _selectedDate.Year;
                int month = _selectedDate.Month;
                int daysInMonth = DateTime.DaysInMonth(year, month);

                for (int day = 1; day <= daysInMonth; day++)
                {
                    DateTime currentDate = new DateTime(year, month, day);
                    string dateKey = currentDate.ToString("yyyy-MM-dd");

                    // この日のシフトデータを取得
                    if (dataFile.DailyEntries.TryGetValue(dateKey, out List<ShiftEntry> entries))
                    {
                        foreach (var entry in entries)
                        {
                            // スタッフを検索
                            var row = _timelineRows.FirstOrDefault(r =>
                                    r.StaffInfo != null &&
                                    r.StaffInfo.StaffID == entry.StaffRowId);

                            // Entries whose StaffRowId matches no employee row are dropped. Hidden
                            // employees have no row, so their shifts are not collected.
                            if (row != null)
                            {
                                var entryObj = new CalendarAppointment
                                {
                                    Id = Guid.NewGuid(),
                                    StartTime = ShiftDataManager.ParseTime(entry.StartTime),
                                    EndTime = ShiftDataManager.ParseTime(entry.EndTime),
                                    ActualUserColor = (Color)ColorConverter.ConvertFromString(entry.ActualUserColor),
                                    ActualStaffColor = (Color)ColorConverter.ConvertFromString(entry.ActualStaffColor),
                                    Notes = entry.Notes,
                                    User = entry.User,       // ユーザー情報
                                    Staff = entry.Staff,     // スタッフ情報
                                    RowId = entry.User.UserID,
                                    StaffRowId = entry.Staff.StaffID,
                                    Day = currentDate
                                };
                                // Appointments are only collected here. LoadDataForSelectedDate
                                // calls InitializeMonthView afterwards to show them.
                                row.Appointments.Add(entryObj);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// User rows take one of two shapes. Day mode gives one row per user. Month mode splits a
        /// user with time slots into one row per slot plus an other-hours row.
        /// </summary>
        private void LoadUserModeData(ShiftDataFile dataFile)
        {
            var users = UserManager.LoadUsers();
            var employees = EmployeeManager.LoadEmployees();
            // ユーザー側から読み込み
            foreach (var user in users)
            {
                // Hidden users and the removal cutoff work the same as for employees in
                // LoadStaffModeData; only the row layout differs between the branches.
                if (_isMonthMode)
                {
                    // 月表示モード
                    if (user.IsHidden)
                        continue;
                    
                    // 表示フラグを設定 (デフォルトは表示)
                    bool isVisible = true;

                    // 最終アクティブ日が設定されている場合
                    if (user.LastActiveDate.HasValue)
                    {
                        // 最終アクティブ日の翌月の日付を計算
                        DateTime nextMonthAfterLastActive = user.LastActiveDate.Value.AddMonths(1);

                        // 現在表示している年月の1日
                        DateTime firstDayOfCurrentMonth = new DateTime(_selectedDate.Year, _selectedDate.Month, 1);

                        // 現在表示している月が最終アクティブ日の翌月以降かつ削除フラグがtrue
                        if (firstDayOfCurrentMonth >= nextMonthAfterLastActive && user.IsRemoved)
                        {
                            isVisible = false;
                        }
                    }

                    // 時間スロットを取得
                    var timeSlots = user.TimeSlots;
                    // All rows of one user share the UserID as Id, which is why
                    // FindMatchingTimeSlotRow tells them apart by Name rather than by Id.
                    if (timeSlots.Any())
                    {
                        // 各時間スロットを別々の行として追加
                        bool isFirstRow = true;
                        foreach (var slot in timeSlots)
                        {
                            // Only the first slot row carries the full name before the tab, so the
                            // name shows once per user. Minutes are padded to two digits and hours
                            // are not, so a slot from 9:05 to 12:00 becomes "9:05~12:00", the form
                            // TryParseTimeSlotFromRowName reads back.
                            var timeSlotRow = new TimelineRow
                            {
                                Id = user.UserID, // 同じユーザーIDを使用
                                Name = isFirstRow ?
                                    $"{user.FullName}\t{slot.StartTime.Hours}:{slot.StartTime.Minutes:00}~{slot.EndTime.Hours}:{slot.EndTime.Minutes:00}" :
                                    $"\t{slot.StartTime.Hours}:{slot.StartTime.Minutes:00}~{slot.EndTime.Hours}:{slot.EndTime.Minutes:00}",
                                User = user,
                                IsLastRow = false,
                                IsVisible = isVisible  // 表示状態を設定
                            };
                            isFirstRow = false;

                            _timelineRows.Add(timeSlotRow);

                            // 行を追加
                            if (isVisible)  // 表示フラグがtrueの場合のみUIに追加
                            {
                                AddRowToUI(timeSlotRow);
                            }
                        }

                        // その他の時間帯用の行
                        var otherTimeRow = new TimelineRow
                        {
                            Id = user.UserID,
                            Name = "\tその他の時間帯",
                            User = user,
                            IsLastRow = true,
                            IsVisible = isVisible  // 表示状態を設定
                        };
                        // The other-hours row closes the group with IsLastRow true. Its name has a
                        // tab but no tilde, so slot parsing rejects it and FindMatchingTimeSlotRow
                        // uses it as the catch-all.
                        _timelineRows.Add(otherTimeRow);

                        if (isVisible)  // 表示フラグがtrueの場合のみUIに追加
                        {
                            AddRowToUI(otherTimeRow);
                        }
                    }
                    else
                    {
                        // 時間スロットがない場合は通常の行を追加
                        var otherTimeRow = new TimelineRow
                        {
                            Id = user.UserID,
                            Name = user.FullName,
                            User = user,
                            IsLastRow = true,
                            IsVisible = isVisible  // 表示状態を設定
                        };
                        // A user without slots keeps a single row named by FullName.
                        // FindMatchingTimeSlotRow returns that row for any shift, because the user
                        // has no slots.
                        _timelineRows.Add(otherTimeRow);

                        if (isVisible)  // 表示フラグがtrueの場合のみUIに追加
                        {
                            AddRowToUI(otherTimeRow);
                        }
                    }
                }
                else
                {
                    // 通常モード
                    if (user.IsHidden)
                        continue;
                    // Day mode ignores time slots and builds one row per user, after the same
                    // hidden and removal checks as the month branch.
                    bool isVisible = true;

                    // 最終アクティブ日が設定されている場合
                    if (user.LastActiveDate.HasValue)
                    {
                        // 最終アクティブ日の翌月の日付を計算
                        DateTime nextMonthAfterLastActive = user.LastActiveDate.Value.AddMonths(1);

                        // 現在表示している年月の1日
                        DateTime firstDayOfCurrentMonth = new DateTime(_selectedDate.Year, _selectedDate.Month, 1);

                        // 現在表示している月が最終アクティブ日の翌月以降かつ削除フラグがtrue
                        if (firstDayOfCurrentMonth >= nextMonthAfterLastActive && user.IsRemoved)
                        {
                            isVisible = false;
                        }
                    }

                    // The UserID becomes the Id, which LoadDayData compares with entry.RowId.
                    var row = new TimelineRow
                    {
                        Id = user.UserID,
                        Name = user.FullName,
                        User = user,
                        IsLastRow = true,
                        IsVisible = isVisible  // 表示状態を設定
                    };
                    _timelineRows.Add(row);

                    if (isVisible)  // 表示フラグがtrueの場合のみUIに追加
                    {
                        AddRowToUI(row);
                    }
                }
            }
        }

        // 全てのタイムライン行をクリアする補助メソッド
        private void ClearAllTimelineRows()
        {
            try
            {
                // _isProcessing is raised while clearing. The finally lowers it again even if a
                // step below throws, and such an error only goes to the debug output.
                _isProcessing = true;

                // コレクションをクリア
                _timelineRows.Clear();

                // 辞書をクリア
                _rowCanvases.Clear();
                // The line dictionaries are emptied together with _rowCanvases, so no entry
                // outlives the row it belonged to.
                _nameAreaLines.Clear();
                _calendarAreaLines.Clear();

                // UIをクリア
                if (NameListPanel != null)
                {
                    // Each panel is null-checked, so a panel that is not there is skipped instead
                    // of throwing.
                    NameListPanel.Children.Clear();
                }

                if (CalendarGrid != null)
                {
                    // Both the row definitions and the children are removed, which leaves an empty
                    // grid for AddRowToUI to fill.
                    CalendarGrid.RowDefinitions.Clear();
                    CalendarGrid.Children.Clear();
                }

                // This runs only after every collection and panel above has been emptied.
                InitializeTimeLines();


            }
            catch (Exception ex)
            {
                Debug.WriteLine($"ClearAllTimelineRows error: {ex.Message}");
            }
            finally
            {
                _isProcessing = false;
            }
        }

        // データファイルからタイムラインの行を読み込む補助メソッド
        private void LoadRowsFromDataFile(ShiftDataFile dataFile)
        {

            // 現在の行をクリア
            _timelineRows.Clear();
            // Rows are rebuilt straight from the saved Rows list. These rows get only Id and Name,
            // with no User or StaffInfo attached.
            NameListPanel.Children.Clear();
            CalendarGrid.RowDefinitions.Clear();
            _rowCanvases.Clear();
            _nameAreaLines.Clear();
            _calendarAreaLines.Clear();

            // データファイルから行情報を読み込む
            foreach (var rowInfo in dataFile.Rows)
            {
                var row = new TimelineRow
                {
                    Id = rowInfo.RowId,
                    Name = rowInfo.Name,
                };
                _timelineRows.Add(row);

                // Each saved row goes on screen; no visibility check applies on this path.
                AddRowToUI(row);
            }
        }

        //タイムラインの時間を切り替える
        private void timeToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            // _timetoggle is set before the refresh, so the redraw sees the new value. Month mode
            // refreshes its cells, and day mode redraws every appointment.
            _timetoggle = true;
            if (_isMonthMode)
            {
                RefreshAllMonthViewCells();
            }
            else
            {
                UpdateAllAppointments();
            }
        }
        private void timeToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            // This mirrors the Checked handler with the flag cleared.
            _timetoggle = false;
            if (_isMonthMode)
            {
                RefreshAllMonthViewCells();
            }
            else
            {
                UpdateAllAppointments();
            }
        }

        // 利用者を行に追加する
        private void LoadUsersToRows()
        {
            try
            {
                // A row is added for each user whose FullName matches no existing row Name. The
                // name list is taken once before the loop, so two users with the same FullName
                // both get rows.
                List<User> users = UserManager.LoadUsers();

                // 既存の行の名前リスト
                var existingUserNames = _timelineRows.Select(r => r.Name).ToList();

                // 既存の行にない利用者を追加
                foreach (var user in users)
                {
                    if (!existingUserNames.Contains(user.FullName))
                    {
                        // Id is not set on these rows, and no StaffInfo is attached.
                        var newRow = new TimelineRow
                        {
                            Name = user.FullName,
                            User = user
                        };
                        _timelineRows.Add(newRow);
                        AddRowToUI(newRow);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, whether from loading users or from adding a row, is reported in a
                // message box. Rows added before the failure stay.
                MessageBox.Show($"利用者リストの読み込みに失敗しました: {ex.Message}");
            }
        }

        // データファイルの初期化を確認するメソッド
        private void EnsureDataFileInitialization()
        {
            // _currentDataFile and both of its collections are made non-null. Rows is then filled
            // from the on-screen rows only when it is empty; a non-empty Rows list is neither
            // compared nor updated.
            try
            {
                // データファイルが未初期化の場合は初期化する
                if (_currentDataFile == null)
                {
                    _currentDataFile = new ShiftDataFile();
                    Debug.WriteLine("データファイルがnullのため初期化しました");
                }

                // DailyEntriesがnullの場合は初期化
                if (_currentDataFile.DailyEntries == null)
                {
                    _currentDataFile.DailyEntries = new Dictionary<string, List<ShiftEntry>>();
                    Debug.WriteLine("DailyEntriesがnullのため初期化しました");
                }

                // Rowsがnullの場合は初期化
                if (_currentDataFile.Rows == null)
                {
                    _currentDataFile.Rows = new List<TimelineRowInfo>();
                    Debug.WriteLine("Rowsがnullのため初期化しました");
                }

                // 行情報の更新 - UI上の行とデータの行を同期
                if (_timelineRows.Count > 0 && _currentDataFile.Rows.Count == 0)
                {
                    // UI上に行があるがデータ上に行情報がない場合は行情報を作成
                    foreach (var row in _timelineRows)
                    {
                        // Each row is copied as a snapshot. UserInfo or StaffInfo is filled only
                        // when the row has a User or StaffInfo, colours are stored through
                        // ToString, and the staff ID is stored as text.
                        var rowInfo = new TimelineRowInfo
                        {
                            RowId = row.Id,
                            Name = row.Name,
                            User = row.User == null ? null : new UserInfo
                            {
                                FullName = row.User.FullName,
                                DisplayName = row.User.DisplayName,
                                Gender = row.User.Gender,
                                Memo = row.User.Memo,
                                Color = row.User.Color.ToString(),
                                LastActiveDate = row.User.LastActiveDate
                            },
                            Staff = row.StaffInfo == null ? null : new StaffInfo
                            {
                                FullName = row.StaffInfo.FullName,
                                DisplayName = row.StaffInfo.DisplayName,
                                Gender = row.StaffInfo.Gender,
                                Position = row.StaffInfo.Position,
                                ID = row.StaffInfo.StaffID.ToString(),
                                Color = row.StaffInfo.Color.ToString(),
                                LastActiveDate = row.StaffInfo.LastActiveDate
                            }
                        };

                        _currentDataFile.Rows.Add(rowInfo);
                    }
                    Debug.WriteLine($"タイムライン行からRows情報を更新: {_currentDataFile.Rows.Count}行");
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so the method returns with whatever part of the setup
                // had completed.
                Debug.WriteLine($"データファイル初期化エラー: {ex.Message}");
            }
        }

        /// <summary>
        /// Each call moves one zoom level, Default ↔ HalfHour ↔ QuarterHour, and stops at both
        /// ends. The hour under the mouse is kept at the same place in the viewport.
        /// </summary>
        private void ChangeZoomLevel(bool zoomIn)
        {
            // 現在のズームレベル
            ZoomLevel newZoomLevel = _currentZoomLevel;

            // マウスカーソル位置のコピーを保存
            Point cursorPos = Mouse.GetPosition(TimeGrid);
            // The position is taken relative to TimeGrid before anything is redrawn, so it refers
            // to the old scale.
            double mouseX = cursorPos.X;

            // 現在の縮尺でのマウス位置の時間を計算
            var (oldTimeUnit, oldPixelPerHour) = GetZoomSettings(_currentZoomLevel);
            // The x position is converted to hours at the old scale and wrapped into 0 to 24. With
            // 60 px per hour and the mouse at x = 330, oldHours is 5.5.
            double oldHours = (mouseX / oldPixelPerHour) % 24;

            // 次のズームレベルを決定
            if (zoomIn)
            {
                // Zooming in at QuarterHour stays at QuarterHour.
                switch (_currentZoomLevel)
                {
                    case ZoomLevel.Default:
                        newZoomLevel = ZoomLevel.HalfHour;
                        break;
                    case ZoomLevel.HalfHour:
                        newZoomLevel = ZoomLevel.QuarterHour;
                        break;
                    case ZoomLevel.QuarterHour:
                    default:
                        newZoomLevel = ZoomLevel.QuarterHour;
                        break;
                }
            }
            else
            {
                // Zooming out at Default stays at Default.
                switch (_currentZoomLevel)
                {
                    case ZoomLevel.QuarterHour:
                        newZoomLevel = ZoomLevel.HalfHour;
                        break;
                    case ZoomLevel.HalfHour:
                        newZoomLevel = ZoomLevel.Default;
                        break;
                    case ZoomLevel.Default:
                    default:
                        newZoomLevel = ZoomLevel.Default;
                        break;
                }
            }

            // 変更があった場合のみ処理
            if (newZoomLevel != _currentZoomLevel)
            {
                // The level and _timeUnit are updated first, and the grid, line and appointment
                // redraws follow in that order.
                _currentZoomLevel = newZoomLevel;

                // 縮尺を設定から取得
                var (timeUnit, pixelPerHour) = GetZoomSettings(_currentZoomLevel);
                _timeUnit = timeUnit;

                // スライダーの値を同期（スライダーに変更通知を無視させる）
                _isZoomSliderSyncing = true;
                // Slider positions 0, 1 and 2 stand for Default, HalfHour and QuarterHour. The
                // sync flag is raised only around these assignments.
                if (ZoomSlider != null)
                {
                    switch (_currentZoomLevel)
                    {
                        case ZoomLevel.Default:
                            ZoomSlider.Value = 0;
                            break;
                        case ZoomLevel.HalfHour:
                            ZoomSlider.Value = 1;
                            break;
                        case ZoomLevel.QuarterHour:
                            ZoomSlider.Value = 2;
                            break;
                    }
                }
                _isZoomSliderSyncing = false;

                // 新しい縮尺でタイムグリッドを再初期化
                InitializeTimeGrid();

                // 時間線を再描画
                RedrawTimeLines();

                // シフトブロックを再描画
                UpdateAllAppointments();

                // 移動後のスクロール位置のためのマウス相対位置の計算
                double newCursorX = oldHours * pixelPerHour;

                // カーソル位置の時間が画面上の同じ位置に来るようにスクロール位置を調整
                double viewportWidth = TimeScrollViewer.ViewportWidth;
                // The cursor's on-screen x stays fixed, because cursorPos.X minus the old offset
                // is its distance from the viewport's left edge. Continuing the example with an
                // old offset of 130, 5.5 h at 120 px per hour gives newCursorX = 660. The cursor
                // sits 330 - 130 = 200 px into the viewport, so the target is 460, which is then
                // clamped to 0..ScrollableWidth.
                double targetOffset = newCursorX - (cursorPos.X - TimeScrollViewer.HorizontalOffset);

                // 有効なスクロール範囲に収める
                targetOffset = Math.Max(0, Math.Min(targetOffset, TimeScrollViewer.ScrollableWidth));

                // スクロール位置を設定
                TimeScrollViewer.ScrollToHorizontalOffset(targetOffset);
                // Both viewers get the same offset, so the time header and the rows stay aligned.
                CalendarScrollViewer.ScrollToHorizontalOffset(targetOffset);

                // タイムグリッドの幅に合わせて行の線の長さも調整
                foreach (var row in _timelineRows)
                {
                    // Each row's calendar-area line is stretched to the new total width. Rows with
                    // no entry in _calendarAreaLines are skipped.
                    if (_calendarAreaLines.TryGetValue(row.Id, out var calendarLine))
                    {
                        calendarLine.X2 = CalculateTotalTimeLineWidth();
                    }
                }
            }
        }

        // カレンダー表示限定のホイールイベント
        private void CalendarGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // 月表示では処理しない
            if (_isMonthMode) return;
            // CTRLキーが押されているかチェック
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                // ズームイン（正の値）かズームアウト（負の値）か
                bool zoomIn = e.Delta > 0;

                // ズームレベルを変更
                ChangeZoomLevel(zoomIn);

                // イベントを処理済みにして、親コントロールへの伝播を防止
                e.Handled = true;
            }
        }

        /// <summary>
        /// This saves under the current mode before flipping _isStaffMode, then reloads.
        /// _isStaffMode must be set before SwitchDisplayMode, because LoadDataForSelectedDate reads
        /// it to choose the row builder. Nothing happens while _isProcessing is raised.
        /// </summary>
        private async void SwitchToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            if (_isProcessing) return; // 処理中は実行しない

            if (_hasUnsavedChanges && !string.IsNullOrEmpty(_currentFilePath)) SaveData(); // 切り替え前の表示で保存
            _isStaffMode = true;  // スタッフモードをオン
            await SwitchDisplayMode(true);
        }

        /// <summary>
        /// This mirrors the Checked handler and switches back to user rows.
        /// </summary>
        private async void SwitchToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isProcessing) return; // 処理中は実行しない

            if (_hasUnsavedChanges && !string.IsNullOrEmpty(_currentFilePath)) SaveData(); // 切り替え前の表示で保存
            _isStaffMode = false;  // スタッフモードをオフ
            await SwitchDisplayMode(false);
        }

        /// <summary>
        /// The overlay is shown, the page disabled and a wait cursor set. The selected date is then
        /// reloaded for the new mode, and _hasUnsavedChanges is cleared. The finally restores the
        /// overlay, the page and the cursor and lowers _isProcessing, even if the reload throws.
        /// </summary>
        private async Task SwitchDisplayMode(bool isStaffMode)
        {
            try
            {
                // While this flag is raised, the toggle handlers ignore further clicks.
                _isProcessing = true;

                // ローディングインジケータを表示
                LoadingOverlay.Visibility = Visibility.Visible;

                // 背景をブロック（カーソル変更）
                this.IsEnabled = false;
                // OverrideCursor applies to the whole application until it is set back to null in
                // the finally.
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                // 進捗バーをリセット
                LoadingProgressBar.Value = 0;

                // UIスレッドをブロックしないよう非同期処理を実行
                await this.Dispatcher.InvokeAsync(() =>
                {
                    // 保存済みのデータから、選んだ表示の行だけを作り直す（日付を選んだときと同じ）
                    LoadDataForSelectedDate();
                });

                // 保存フラグをリセット
                _hasUnsavedChanges = false;
            }
            finally
            {
                // ローディングインジケータを非表示
                LoadingOverlay.Visibility = Visibility.Collapsed;

                // カーソルを元に戻す
                _isProcessing = false;
                this.IsEnabled = true;
                Mouse.OverrideCursor = null;
            }
        }
        // ローディングインジケータの表示/非表示
        private void ShowLoadingIndicator(bool show)
        {
            // The overlay and the page's enabled state always move together: when the overlay is
            // shown, the page is disabled.
            LoadingOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            this.IsEnabled = !show;
        }

        // ユーザーシフトデータを従業員シフトデータに変換する
        private List<TimelineRow> ConvertToStaffRows(ShiftDataFile dataFile)
        {
            // One row is built per employee for the selected day, hidden or not, and filled with
            // that day's entries whose Staff.DisplayName equals the employee's. An empty list is
            // returned when dataFile is null or has no entries for that day.
            var employees = EmployeeManager.LoadEmployees();
            var staffRows = new List<TimelineRow>();

            // 現在の表示日付に対応するデータだけを処理
            if (dataFile != null && dataFile.DailyEntries.TryGetValue(
                _selectedDate.ToString("yyyy-MM-dd"), out List<ShiftEntry> entries))
            {
                // スタッフごとにエントリをグループ化
                var groupedEntries = entries.GroupBy(e => e.Staff.DisplayName)
                                            .ToDictionary(g => g.Key, g => g.ToList());

                // 全スタッフに対して行を作成（シフトがなくても）
                foreach (var staff in employees)
                {
                    // 行情報を取得（保存されているもの）
                    var rowInfo = dataFile.Rows.FirstOrDefault(r => r.Staff != null && r.Staff.DisplayName == staff.DisplayName);

                    // The Id is reused from a saved row whose staff DisplayName matches; otherwise
                    // a new Guid is created, so staff without a saved row get a different Id on
                    // each call.
                    var row = new TimelineRow
                    {
                        Id = rowInfo?.StaffRowId ?? Guid.NewGuid(),
                        Name = staff.DisplayName,
                        StaffInfo = staff
                    };

                    // シフトデータがあれば追加
                    if (groupedEntries.TryGetValue(staff.DisplayName, out List<ShiftEntry> staffEntries))
                    {
                        // Entries are grouped by DisplayName, so two employees with the same
                        // DisplayName receive the same entries.
                        foreach (var entry in staffEntries)
                        {
                            // 対応する行からユーザー情報を取得
                            var correspondingUserRow = dataFile.Rows.FirstOrDefault(r => r.RowId == entry.RowId);
                            var userName = correspondingUserRow?.Name ?? "不明";

                            // Day is not set here, unlike in the other loaders.
                            var entryObj = new CalendarAppointment
                            {
                                Id = Guid.NewGuid(),
                                StartTime = ShiftDataManager.ParseTime(entry.StartTime),
                                EndTime = ShiftDataManager.ParseTime(entry.EndTime),
                                ActualUserColor = (Color)ColorConverter.ConvertFromString(entry.ActualUserColor),
                                ActualStaffColor = (Color)ColorConverter.ConvertFromString(entry.ActualStaffColor),
                                Notes = entry.Notes,
                                User = entry.User,       // ユーザー情報
                                Staff = entry.Staff,     // スタッフ情報
                                RowId = entry.User.UserID,
                                StaffRowId = entry.Staff.StaffID
                            };

                            row.Appointments.Add(entryObj);
                        }
                    }

                    // Every employee's row is added, even when that employee had no entries for
                    // the day.
                    staffRows.Add(row);
                }
            }

            return staffRows;
        }
    }
}
