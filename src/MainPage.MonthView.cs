/*
 * Builds and refreshes the month grid of MainPage: each visible TimelineRow becomes a grid row,
 * each day of _selectedDate's month an 80-pixel column, and each appointment a 60-pixel Border
 * stacked inside its day cell. InitializeMonthView sizes rows from their busiest day, draws
 * divider lines, then places cells from CreateMonthViewCell or CreateEmptyMonthViewCell;
 * RefreshAllMonthViewCells later swaps only those Borders. Every cell carries a MonthViewCell in
 * its Tag, which click handling reads to open either a context menu or the edit dialog for a new
 * appointment. IsAppointmentInTimeSlot filters appointments when a row name carries a
 * tab-separated time slot. The same partial class also turns a saved day's entries into rows,
 * checks a staff member's overlapping shifts, and saves on unload or exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;       // DispatcherTimer用
using System.Windows.Media.Animation; // Storyboard, DoubleAnimation用
using Newtonsoft.Json;                 // ShiftDataFileのシリアライズ用
using System.Runtime.Caching;          // MemoryCache用
using System.Net.Http;                 // HttpClient, HttpResponseMessage用

using System.IO;                        // File操作用
using System.Collections.ObjectModel;   // ObservableCollection用
using System.Windows.Data;              // Binding用


using static System.Net.Mime.MediaTypeNames;

using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using Color = System.Windows.Media.Color;
using File = System.IO.File;
using MaterialDesignThemes.Wpf;


namespace V_Shift
{
    public partial class MainPage : Page
    {
        #region Convert

        /// <summary>
        /// Returns one TimelineRow per user from UserManager.LoadUsers(), carrying that user's
        /// entries for _selectedDate under the "yyyy-MM-dd" key; when dataFile is null or holds
        /// nothing under that key the list comes back empty, not as rows without appointments.
        /// </summary>
        private List<TimelineRow> ConvertToUserRows(ShiftDataFile dataFile)
        {
            var userRows = new List<TimelineRow>();

            List<User> allUsers = UserManager.LoadUsers();

            if (dataFile != null && dataFile.DailyEntries.TryGetValue(_selectedDate.ToString("yyyy-MM-dd"), out var entries))
            {
                // Groups the day's entries by the Name of the dataFile row whose RowId matches;
                // entries whose RowId matches no row get a null key and are dropped, so
                // ToDictionary sees only distinct non-null names.
                var entriesByRowName = entries
                    .GroupBy(e => dataFile.Rows.FirstOrDefault(r => r.RowId == e.RowId)?.Name)
                    .Where(g => g.Key != null)
                    .ToDictionary(g => g.Key, g => g.ToList());

                foreach (var user in allUsers)
                {
                    // The saved row is matched by the user's FullName, so a user already in the
                    // file keeps its RowId; a user with no saved row gets a fresh Guid on every
                    // call.
                    var rowInfo = dataFile.Rows.FirstOrDefault(r => r.User != null && r.User.FullName == user.FullName);

                    var userRow = new TimelineRow
                    {
                        Id = rowInfo?.RowId ?? Guid.NewGuid(),
                        Name = user.FullName,
                        User = user
                    };

                    // Entries are attached only when the saved row's Name equals the user's
                    // FullName exactly.
                    if (entriesByRowName.TryGetValue(user.FullName, out var userEntries))
                    {
                        foreach (var entry in userEntries)
                        {
                            Employee staff = EmployeeManager.LoadEmployees().FirstOrDefault(e => e.DisplayName == entry.Staff.DisplayName);

                            // RowId here is the entry user's UserID and StaffRowId the staff's
                            // StaffID, not the TimelineRow Id; CheckForDoubleBooking compares
                            // exactly these fields against the internal "other" IDs. Colors are
                            // parsed from the stored strings with ColorConverter.
                            userRow.Appointments.Add(new CalendarAppointment
                            {
                                Id = Guid.NewGuid(),
                                StartTime = ShiftDataManager.ParseTime(entry.StartTime),
                                EndTime = ShiftDataManager.ParseTime(entry.EndTime),
                                ActualUserColor = (Color)ColorConverter.ConvertFromString(entry.ActualUserColor),
                                ActualStaffColor = (Color)ColorConverter.ConvertFromString(entry.ActualStaffColor),
                                Notes = entry.Notes,
                                User = entry.User,
                                Staff = entry.Staff,
                                RowId = entry.User.UserID,
                                StaffRowId = entry.Staff.StaffID
                            });
                        }
                    }

                    userRows.Add(userRow);
                }
            }

            return userRows;
        }
        #endregion

        #region Unloaded
        /// <summary>
        /// Saves on every unload of the page, whether or not anything changed.
        /// </summary>
        private void MainPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // アプリケーション終了時にデータを保存
            SaveData();
        }

        #endregion

        /// <summary>
        /// Returns true when the caller may close. Yes saves and then allows exit only if SaveData
        /// left _hasUnsavedChanges false; No exits without saving; Cancel or closing the box
        /// returns false. With nothing pending it still saves once and allows exit.
        /// </summary>
        public bool ConfirmBeforeExit()
        {
            // 未保存の変更がある場合、確認
            if (_hasUnsavedChanges)
            {
                var result = MessageBox.Show(
                    "変更が保存されていません。保存しますか？",
                    "確認",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question
                );

                switch (result)
                {
                    case MessageBoxResult.Yes:
                        SaveData();
                        return !_hasUnsavedChanges;
                    case MessageBoxResult.No:
                        return true;
                    default:
                        return false;
                }
            }
            else
            {
                SaveData();
                return true;
            }
        }

        #region DoubleBooking
        /// <summary>
        /// ダブルブッキングをチェック
        /// </summary>
        private bool CheckForDoubleBooking(CalendarAppointment newAppointment, TimelineRow targetRow, out string conflictDetails)
        {
            // Returns true with a three-line description (staff, time, user) of the first clash
            // found; in staff mode it returns false at once and conflictDetails stays empty.
            conflictDetails = "";

            // 職員モードは無視
            if (_isStaffMode) return false;

            // 指定した職員の全シフトを取得
            var allStaffAppointments = _timelineRows
                .SelectMany(row => row.Appointments
                    .Where(app =>
                        app.Staff != null && newAppointment.Staff != null &&
                        app.Staff.StaffID == newAppointment.Staff.StaffID &&
                        app.Id != newAppointment.Id))
                .ToList();

            // Candidates share newAppointment's StaffID across every row and exclude any
            // appointment with the same Id, so re-saving an edited appointment does not clash with
            // itself; with no staff on newAppointment the list is empty and the result is false.
            foreach (var existingApp in allStaffAppointments)
            {
                // Appointments booked to the internal "other" user or the internal "other" staff
                // never count as clashes.
                if (existingApp.RowId == User.InternalOtherUserId)
                {
                    continue;
                }
                else if (existingApp.StaffRowId == Employee.InternalOtherStaffId)
                {
                    continue;
                }
                else
                {
                    // Half-open overlap on the same date, comparing time of day only: new
                    // 9:30–10:30 against existing 9:00–10:00 gives 9:30 < 10:00 and 9:00 < 10:30,
                    // a clash; new 10:00–11:00 fails 10:00 < 10:00, so back-to-back shifts pass.
                    if (existingApp.Day.Date == newAppointment.Day.Date &&
                        newAppointment.StartTime.TimeOfDay < existingApp.EndTime.TimeOfDay &&
                        existingApp.StartTime.TimeOfDay < newAppointment.EndTime.TimeOfDay)
                    {
                        // The user shown is the Name of the first row holding that same
                        // appointment object, or "不明" if no row holds it.
                        string existingUserName =
                            _timelineRows.FirstOrDefault(r => r.Appointments.Contains(existingApp))?.Name ?? "不明";


                        conflictDetails =
                            $"職員: {existingApp.Staff.DisplayName}\n" +
                            $"時間: {existingApp.StartTime:HH:mm}～{existingApp.EndTime:HH:mm}\n" +
                            $"利用者: {existingUserName}";
                        // Stops at the first clash; further overlaps are not reported.
                        return true;
                    }
                }
            }

            return false;
        }
        #endregion

        #region Month

        /// <summary>
        /// Rebuilds the whole month grid from scratch; children, columns and rows are all cleared
        /// first so moving between months of different length leaves no stale columns or cells.
        /// </summary>
        private void InitializeMonthView()
        {
            // グリッドをクリア
            CalendarGrid.Children.Clear();
            CalendarGrid.ColumnDefinitions.Clear();
            CalendarGrid.RowDefinitions.Clear();

            // 月の日数を取得
            int daysInMonth = DateTime.DaysInMonth(_selectedDate.Year, _selectedDate.Month);

            // 利用者ごとに最大シフト数を計算
            foreach (var row in _timelineRows.Where(r => r.IsVisible))
            {
                // A row's height is 60 per appointment on its busiest day, with one slot minimum:
                // three shifts on one day give RowHeight 180, and every day of that row is then
                // 180 tall.
                int maxShifts = 1; // 最低1行は必要
                for (int day = 1; day <= daysInMonth; day++)
                {
                    var date = new DateTime(_selectedDate.Year, _selectedDate.Month, day);

                    // この日、この時間帯、この行のシフト数をカウント
                    var shiftsOnThisDay = row.Appointments.Count(a =>
                        a.Day.Date == date.Date && IsAppointmentInTimeSlot(a, row));

                    maxShifts = Math.Max(maxShifts, shiftsOnThisDay);
                }
                row.RowHeight = Math.Max(60, maxShifts * 60);
                // The grid row is one pixel shorter than RowHeight, so the horizontal line drawn
                // later at Y = RowHeight − 1 falls on the row's lower edge.
                CalendarGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(row.RowHeight - 1) });
            }


            // 日付の列を作成
            for (int day = 1; day <= daysInMonth; day++)
            {
                // One fixed 80-pixel column per day; day d uses column index d − 1 everywhere
                // below.
                CalendarGrid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(80)
                });
            }

            /* GridSplitterの配置（縦線）*/
            double totalHeight = _timelineRows.Where(r => r.IsVisible).Sum(r => r.RowHeight);

            // One vertical line per day at the left edge of its column (X = 0), spanning all
            // visible rows and as tall as their summed RowHeight.
            for (int i = 1; i <= daysInMonth; i++)
            {
                var verticalSplitter = new Line
                {
                    // 線の開始Y座標をグリッドの上端、終了Y座標をグリッドの下端に設定
                    X1 = 0,
                    X2 = 0,
                    Y1 = 0,
                    Y2 = totalHeight,

                    Stroke = new SolidColorBrush(Color.FromArgb(60, 50, 50, 50)),
                    StrokeThickness = 1,
                    SnapsToDevicePixels = true
                };

                Grid.SetColumn(verticalSplitter, i - 1);
                Grid.SetColumnSpan(verticalSplitter, 1);
                // The span is set only when some row is visible, so it is never given a span of
                // zero.
                if (_timelineRows.Any(r => r.IsVisible)) Grid.SetRowSpan(verticalSplitter, _timelineRows.Count(r => r.IsVisible));
                CalendarGrid.Children.Add(verticalSplitter);
            }

            // Lines follow the same visible-row order used for the row definitions, so rowIndex is
            // the grid row of each TimelineRow.
            int rowIndex = 0;
            foreach (var row in _timelineRows.Where(r => r.IsVisible))
            {
                // Starts 20 pixels left of the grid and runs to CalculateTotalTimeLineWidth(); a
                // row flagged IsLastRow gets alpha 200 instead of 60, a darker divider.
                var horizontalSplitter = new Line
                {
                    X1 = -20,
                    X2 = CalculateTotalTimeLineWidth(),
                    Y1 = row.RowHeight - 1,
                    Y2 = row.RowHeight - 1,

                    Stroke = row.IsLastRow
                ? new SolidColorBrush(Color.FromArgb(200, 50, 50, 50)) // 濃い線
                : new SolidColorBrush(Color.FromArgb(60, 50, 50, 50)), // 通常

                    StrokeThickness = 1,
                    SnapsToDevicePixels = true
                };

                Grid.SetRow(horizontalSplitter, rowIndex);
                Grid.SetRowSpan(horizontalSplitter, 1);
                // Spans all day columns so one line covers the whole row.
                Grid.SetColumnSpan(horizontalSplitter, daysInMonth);
                CalendarGrid.Children.Add(horizontalSplitter);
                rowIndex++;
            }






            // 利用者ごとに、その月の各日にシフトを表示する行を作成
            for (int day = 1; day <= daysInMonth; day++)
            {
                // Cells are placed day by day; rowIndex2 restarts for each day and walks the same
                // visible-row order as the row definitions.
                var date = new DateTime(_selectedDate.Year, _selectedDate.Month, day);

                // 各日のシフトを行ではなく列で表示
                int rowIndex2 = 0;
                foreach (var row in _timelineRows.Where(r => r.IsVisible))
                {
                    // Only appointments fitting the row's time slot are shown, ordered by
                    // StartTime so the earliest sits at the top of the cell.
                    var shiftsOnThisDay = row.Appointments
                        .Where(a => a.Day.Date == date.Date && IsAppointmentInTimeSlot(a, row))
                        .OrderBy(a => a.StartTime)
                        .ToList();

                    if (shiftsOnThisDay.Count > 0)
                    {
                        // 複数のシフトが同じ日に存在する場合
                        for (int i = 0; i < shiftsOnThisDay.Count; i++)
                        {
                            // Several shifts share one grid cell; CreateMonthViewCell pushes the
                            // i-th down by i × 60 through its top margin, which the row height
                            // computed above leaves room for.
                            var monthCell = CreateMonthViewCell(date, row, shiftsOnThisDay[i], i);
                            Grid.SetRow(monthCell, rowIndex2);
                            Grid.SetColumn(monthCell, day - 1);
                            CalendarGrid.Children.Add(monthCell);
                        }
                    }
                    else
                    {
                        // シフトがない場合でも空のセルを作成
                        var emptyCell = CreateEmptyMonthViewCell(date, row);
                        // An empty day still gets a clickable cell so a new appointment can be
                        // created there.
                        Grid.SetRow(emptyCell, rowIndex2);
                        Grid.SetColumn(emptyCell, day - 1);
                        CalendarGrid.Children.Add(emptyCell);
                    }
                    rowIndex2++;
                }
            }

            // Must run after the heights above are computed, since it copies RowHeight into the
            // name list.
            UpdateNameListRowHeights();

            // Virtualization is switched on only while month mode is active.
            if (_isMonthMode)
            {
                _isVirtualizationEnabled = true;
                UpdateVirtualization();
            }
        }


        /// <summary>
        /// 空の月表示セルを作成（クリックで新規作成用）
        /// </summary>
        private Border CreateEmptyMonthViewCell(DateTime date, TimelineRow row)
        {
            // The Tag's empty Appointments list is what makes HandleMonthViewCellClick open the
            // new-appointment dialog instead of a menu; this cell has no text or tooltip.
            var border = new Border
            {
                BorderBrush = System.Windows.Media.Brushes.LightGray,
                BorderThickness = new Thickness(0.5),
                Background = System.Windows.Media.Brushes.Transparent, // 空のセルは透明
                Tag = new MonthViewCell
                {
                    Date = date,
                    Row = row,
                    Appointments = new List<CalendarAppointment>() // 空のリスト
                },
                Padding = new Thickness(2),
                Cursor = System.Windows.Input.Cursors.Hand,
                Height = 60,
                VerticalAlignment = VerticalAlignment.Top
            };

            // マウスイベントを設定
            border.MouseLeftButtonDown += MonthViewCell_MouseLeftButtonDown;
            // Both buttons use the same handlers as filled cells, which tell the cases apart by
            // the Tag.
            border.MouseRightButtonDown += MonthViewCell_MouseRightButtonDown;


            return border;
        }

        /// <summary>
        /// 時間表記を利用するための関数
        /// </summary>
        private bool IsAppointmentInTimeSlot(CalendarAppointment appointment, TimelineRow row)
        {
            // 行名から時間帯を抽出（例: "太郎\t7:50-9:10" → {7:50, 9:10}）
            if (!row.Name.Contains('\t')) return true; // 時刻指定なし → 全通過

            var parts = row.Name.Split('\t');
            if (parts.Length < 2) return true; // 形式不正 → 全通過

            // The slot text after the tab is trimmed, so the catch-all row must read exactly
            // "その他の時間帯" once spaces are removed.
            var timePart = parts[1].Trim();

            // 「その他の時間帯」は他の時間帯に一致しないものすべて
            if (timePart == "その他の時間帯")
            {
                // 他の時間帯行に一致しなければTrue
                return !_timelineRows.Any(r =>
                {
                    // 同じユーザーかつ自分以外を調査
                    if (r.User?.UserID == row.User?.UserID &&
                        r != row &&
                        TryParseTimeSlotFromRowName(r.Name, out var start, out var end))
                    {
                        // The catch-all row takes an appointment only if no other row of the same
                        // user has a parsable slot wholly containing it: beside a 7:50–9:10 row,
                        // 8:00–9:00 is left out here while 8:00–9:30 is shown here.
                        return appointment.StartTime.TimeOfDay >= start && appointment.EndTime.TimeOfDay <= end;
                    }
                    return false;
                });
            }
            else
            {
                // 通常の時間帯
                if (TryParseTimeSlotFromRowName(row.Name, out var start, out var end))
                {
                    // Containment is inclusive at both ends and uses time of day only: a 7:50–9:10
                    // slot accepts 7:50–9:10 but not 7:45–9:00.
                    return appointment.StartTime.TimeOfDay >= start &&
                           appointment.EndTime.TimeOfDay <= end;
                }
                // A slot TryParseTimeSlotFromRowName cannot read accepts every appointment.
                return true;
            }
        }




        /// <summary>
        /// 月表記のセルを作成
        /// </summary>
        private Border CreateMonthViewCell(DateTime date, TimelineRow row, CalendarAppointment appointment, int index)
        {
            // The cell is colored by the counterpart: user color in staff mode, staff color
            // otherwise. A null appointment gives a transparent cell, an empty Appointments list
            // and a "シフト未設定" tooltip; the top margin index × 60 stacks this cell below earlier
            // ones in the same grid cell.
            var border = new Border
            {
                BorderBrush = System.Windows.Media.Brushes.LightGray,
                BorderThickness = new Thickness(0.5),
                Background = appointment != null ?
                             (_isStaffMode ? new SolidColorBrush(appointment.ActualUserColor)
                                       : new SolidColorBrush(appointment.ActualStaffColor))
                         : System.Windows.Media.Brushes.Transparent,
                Tag = new MonthViewCell
                {
                    Date = date,
                    Row = row,
                    Appointments = appointment != null ? new List<CalendarAppointment> { appointment } : new List<CalendarAppointment>()
                },
                ToolTip = CreateMonthCellToolTip(date, row, appointment != null ? new List<CalendarAppointment> { appointment } : new List<CalendarAppointment>()),
                Padding = new Thickness(2),
                Cursor = System.Windows.Input.Cursors.Hand,
                Height = 60,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, index * 60, 0, 0)
            };

            // With _timetoggle a "HH:mm～HH:mm" line comes first. The name shown is the user's in
            // staff mode and the staff's otherwise; when that side is the internal "other" entry,
            // Notes are shown instead, or "（タイトルなし）" if they are empty.
            var textBlock = new System.Windows.Controls.TextBlock
            {
                Text = appointment != null
                    ? (
                         _timetoggle
                         ? (_isStaffMode
                            ? (appointment.User.UserID == User.InternalOtherUserId
                                ? (string.IsNullOrEmpty(appointment.Notes)
                                    ? $"{appointment.StartTime:HH:mm}～{appointment.EndTime:HH:mm}\n（タイトルなし）"
                                    : $"{appointment.StartTime:HH:mm}～{appointment.EndTime:HH:mm}\n{appointment.Notes}")
                                : $"{appointment.StartTime:HH:mm}～{appointment.EndTime:HH:mm}\n{appointment.User?.DisplayName ?? "不明"}")
                            : (appointment.Staff.StaffID == Employee.InternalOtherStaffId
                                ? (string.IsNullOrEmpty(appointment.Notes)
                                    ? $"{appointment.StartTime:HH:mm}～{appointment.EndTime:HH:mm}\n（タイトルなし）"
                                    : $"{appointment.StartTime:HH:mm}～{appointment.EndTime:HH:mm}\n{appointment.Notes}")
                                : $"{appointment.StartTime:HH:mm}～{appointment.EndTime:HH:mm}\n{appointment.Staff?.DisplayName ?? "不明"}"))
                         : (_isStaffMode
                            ? (appointment.User.UserID == User.InternalOtherUserId
                                ? (string.IsNullOrEmpty(appointment.Notes)
                                    ? "（タイトルなし）"
                                    : appointment.Notes)
                                : appointment.User?.DisplayName)
                            : (appointment.Staff.StaffID == Employee.InternalOtherStaffId
                                ? (string.IsNullOrEmpty(appointment.Notes)
                                    ? "（タイトルなし）"
                                    : appointment.Notes)
                                : appointment.Staff?.DisplayName))
                     )
                    : "",

                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                LineHeight = 14,
                Foreground = appointment != null
                    ? (IsColorDark(_isStaffMode ? appointment.ActualUserColor : appointment.ActualStaffColor)
                        ? System.Windows.Media.Brushes.White
                        : System.Windows.Media.Brushes.Black)
                    : System.Windows.Media.Brushes.Black
            };

            // The text color comes from IsColorDark on the same color as the background: white on
            // dark fills, black on light ones.
            border.Child = textBlock;
            border.MouseLeftButtonDown += MonthViewCell_MouseLeftButtonDown;
            border.MouseRightButtonDown += MonthViewCell_MouseRightButtonDown;

            return border;
        }





        /// <summary>
        /// Pairs NameListPanel children with _timelineRows by position over all rows, visible or
        /// not; rows past the panel's child count are skipped, and children that are not
        /// FrameworkElements keep their height.
        /// </summary>
        private void UpdateNameListRowHeights()
        {
            // NameListPanelの子要素を直接操作するのではなく、
            // TimelineRowのRowHeightが既に更新されていることを前提とする
            for (int i = 0; i < _timelineRows.Count; i++)
            {
                var row = _timelineRows[i];
                if (i < NameListPanel.Children.Count)
                {
                    if (NameListPanel.Children[i] is FrameworkElement element)
                    {
                        element.Height = row.RowHeight;
                    }
                }
            }
        }


        /// <summary>
        /// 月表示の全セルを更新
        /// </summary>
        private void RefreshAllMonthViewCells()
        {
            // Does nothing outside month mode.
            if (!_isMonthMode) return;

            // Row heights, row definitions and divider lines stay as InitializeMonthView set them;
            // only the day cells are replaced.
            int daysInMonth = DateTime.DaysInMonth(_selectedDate.Year, _selectedDate.Month);
            var visibleRows = _timelineRows.Where(r => r.IsVisible).ToList();

            for (int day = 1; day <= daysInMonth; day++)
            {
                var date = new DateTime(_selectedDate.Year, _selectedDate.Month, day);

                for (int rowIndex = 0; rowIndex < visibleRows.Count; rowIndex++)
                {
                    var row = visibleRows[rowIndex];

                    var shiftsOnThisDay = row.Appointments
                        .Where(a => a.Day.Date == date.Date && IsAppointmentInTimeSlot(a, row))
                        .OrderBy(a => a.StartTime)
                        .ToList();

                    // 既存のセルをクリア
                    var existingCells = CalendarGrid.Children.OfType<Border>()
                        .Where(b => Grid.GetRow(b) == rowIndex && Grid.GetColumn(b) == day - 1)
                        .ToList();

                    // Only Borders at this row and column are removed; the divider Lines are not
                    // Borders and survive.
                    foreach (var cell in existingCells)
                    {
                        CalendarGrid.Children.Remove(cell);
                    }

                    // 新しいセルを作成
                    for (int i = 0; i < shiftsOnThisDay.Count; i++)
                    {
                        var monthCell = CreateMonthViewCell(date, row, shiftsOnThisDay[i], i);
                        Grid.SetRow(monthCell, rowIndex);
                        Grid.SetColumn(monthCell, day - 1);
                        CalendarGrid.Children.Add(monthCell);
                    }

                    if (shiftsOnThisDay.Count == 0)
                    {
                        // Empty days are rebuilt through CreateMonthViewCell with a null
                        // appointment, which, unlike CreateEmptyMonthViewCell, adds a tooltip and
                        // an empty TextBlock.
                        var emptyCell = CreateMonthViewCell(date, row, null, 0);
                        Grid.SetRow(emptyCell, rowIndex);
                        Grid.SetColumn(emptyCell, day - 1);
                        CalendarGrid.Children.Add(emptyCell);
                    }
                }
            }
        }



        /// <summary>
        /// 月表示のツールチップを作成
        /// </summary>
        private object CreateMonthCellToolTip(DateTime date, TimelineRow row, List<CalendarAppointment> appointments)
        {
            // Shows the date with its short weekday name in the current culture, then the row's
            // full Name, which for a slot row includes the tab and time range.
            var stackPanel = new StackPanel();

            // 日付
            stackPanel.Children.Add(new TextBlock
            {
                Text = $"{date:yyyy年MM月dd日} ({date.ToString("ddd")})",
                FontWeight = FontWeights.Bold
            });

            // 利用者
            stackPanel.Children.Add(new TextBlock
            {
                Text = $"利用者: {row.Name}"
            });

            // シフト情報
            if (appointments.Any())
            {
                foreach (var app in appointments)
                {
                    // Each appointment block opens with a separator; a memo line is added only
                    // when Notes is not empty.
                    stackPanel.Children.Add(new Separator { Margin = new Thickness(0, 5, 0, 5) });
                    stackPanel.Children.Add(new TextBlock
                    {
                        Text = $"職員: {app.Staff?.DisplayName ?? "未設定"}"
                    });
                    stackPanel.Children.Add(new TextBlock
                    {
                        Text = $"時間: {app.StartTime:HH:mm}～{app.EndTime:HH:mm}"
                    });
                    if (!string.IsNullOrEmpty(app.Notes))
                    {
                        stackPanel.Children.Add(new TextBlock
                        {
                            Text = $"メモ: {app.Notes}"
                        });
                    }
                }
            }
            else
            {
                // An empty list yields one italic "シフト未設定" line instead of appointment blocks.
                stackPanel.Children.Add(new TextBlock
                {
                    Text = "シフト未設定",
                    FontStyle = FontStyles.Italic
                });
            }

            return stackPanel;
        }

        /// <summary>
        /// 月表示のセルクリック処理
        /// </summary>
        private void HandleMonthViewCellClick(Border cell, bool isRightClick = false)
        {
            // Only cells whose Tag is a MonthViewCell react; each filled cell holds exactly one
            // appointment, so FirstOrDefault picks it and an empty list yields null.
            var cellData = cell.Tag as MonthViewCell;
            if (cellData != null)
            {
                var existingAppointment = cellData.Appointments.FirstOrDefault();

                if (existingAppointment != null)
                {
                    // A filled cell opens the menu anchored on that cell; an empty one goes
                    // straight to the dialog with a null appointment, meaning a new one.
                    var contextMenu = CreateMonthCellContextMenu(cellData, existingAppointment);
                    contextMenu.PlacementTarget = cell;
                    contextMenu.IsOpen = true;
                }
                else
                {
                    ShowEditAppointmentDialog(cellData, null);
                }
            }
        }




        /// <summary>
        /// 月表示のコンテキストメニューを作成
        /// </summary>
        private System.Windows.Controls.ContextMenu CreateMonthCellContextMenu(MonthViewCell cellData, CalendarAppointment existingAppointment)
        {
            var contextMenu = new System.Windows.Controls.ContextMenu();
            // FindResource throws when a key cannot be found, so these three style keys must
            // resolve from the page.
            contextMenu.Style = FindResource("ContextMenuStyle") as Style;

            // With a null appointment the styled menu is returned with no items.
            if (existingAppointment != null)
            {
                // 新規追加
                var addMenuItem = new System.Windows.Controls.MenuItem { Header = "新規追加" };
                addMenuItem.Style = FindResource("ModernMenuItemStyle") as Style;
                // The handlers capture cellData and existingAppointment as they were when the menu
                // was built: add passes null, edit passes the appointment, delete hands both to
                // DeleteMonthCellAppointment.
                addMenuItem.Click += (s, e) => ShowEditAppointmentDialog(cellData, null);
                contextMenu.Items.Add(addMenuItem);

                var separator1 = new System.Windows.Controls.Separator();
                separator1.Style = FindResource("ModernSeparatorStyle") as Style;
                contextMenu.Items.Add(separator1);

                // 編集
                var editMenuItem = new System.Windows.Controls.MenuItem { Header = "編集" };
                editMenuItem.Style = FindResource("ModernMenuItemStyle") as Style;
                editMenuItem.Click += (s, e) => ShowEditAppointmentDialog(cellData, existingAppointment);
                contextMenu.Items.Add(editMenuItem);

                var separator2 = new System.Windows.Controls.Separator();
                separator2.Style = FindResource("ModernSeparatorStyle") as Style;
                contextMenu.Items.Add(separator2);

                // 削除
                var deleteMenuItem = new System.Windows.Controls.MenuItem { Header = "削除" };
                deleteMenuItem.Style = FindResource("ModernMenuItemStyle") as Style;
                deleteMenuItem.Click += (s, e) => DeleteMonthCellAppointment(cellData, existingAppointment);
                contextMenu.Items.Add(deleteMenuItem);
            }
            return contextMenu;
        }

        #endregion
    }
}
