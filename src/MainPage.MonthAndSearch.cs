/*
 * Handles the month view and the shared row and search UI of the shift calendar page: editing and
 * deleting month-cell appointments, switching between day and month layouts, month navigation,
 * zoom, rebuilding the name column, and name search. Every data edit changes a TimelineRow's
 * Appointments list, then rebuilds the month view with InitializeMonthView and calls
 * OnDataChanged. The day/month toggle handlers share the _isProcessing flag with the year and
 * month combo handlers, so one switch or reload runs at a time. They also swap which
 * SelectionChanged handlers the combo boxes use. Search first clears old highlights, then
 * highlights and counts matches, scrolls to the topmost one and reports the counts in a message
 * box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Application = System.Windows.Application;
using Attribute = System.Attribute;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragEventArgs = System.Windows.DragEventArgs;
using File = System.IO.File;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Line = System.Windows.Shapes.Line;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Style = System.Windows.Style;
using Thickness = System.Windows.Thickness;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace V_Shift
{
    public partial class MainPage : Page
    {
        // Month view cell: add, edit or delete an appointment through the edit dialog
        private void ShowEditAppointmentDialog(MonthViewCell cellData, CalendarAppointment existingAppointment)
        {
            // 行名のタブ以降から「開始~終了」の時間帯文字列を取り出す
            string rowTimeSlot = null;
            // The row name is expected to hold a label, a tab, then a slot like "9:00~17:00". Only
            // the text between the first and second tab is used. Names without a tab or "~" leave
            // rowTimeSlot null, so no slot is preselected.
            if (!string.IsNullOrEmpty(cellData.Row.Name) && cellData.Row.Name.Contains('\t'))
            {
                var parts = cellData.Row.Name.Split('\t');
                if (parts.Length >= 2 && parts[1].Contains("~"))
                {
                    rowTimeSlot = parts[1].Trim();
                }
            }

            // -1 means no matching slot. A match is passed to the dialog as its default only when
            // creating a new appointment (see defaultTimeSlot below).
            int selectedTimeSlotIndex = -1;
            if (cellData.Row.User?.TimeSlots != null && rowTimeSlot != null)
            {
                for (int i = 0; i < cellData.Row.User.TimeSlots.Count; i++)
                {
                    var ts = cellData.Row.User.TimeSlots[i];
                    // The key has unpadded hours and two-digit minutes, e.g. 9:00 to 17:30 gives
                    // "9:00~17:30". It must match the row-name text exactly, because the
                    // comparison is ordinal and case-sensitive.
                    var slotKey = $"{ts.StartTime.Hours}:{ts.StartTime.Minutes:00}~{ts.EndTime.Hours}:{ts.EndTime.Minutes:00}";
                    if (slotKey.Equals(rowTimeSlot))
                    {
                        selectedTimeSlotIndex = i;
                        break;
                    }
                }
            }

            // New appointments open at 09:00–17:00 with the default blue. The name field shows the
            // staff name in staff mode and the user name otherwise, preferring the existing
            // appointment over the row. The existing-appointment flag tells the dialog it is
            // editing, which is presumably what makes IsDeleted possible.
            var dialog = new EditAppointmentDialog(
                existingAppointment?.StartTime.ToString("HH:mm") ?? "09:00",
                existingAppointment?.EndTime.ToString("HH:mm") ?? "17:00",
                _isStaffMode ? (existingAppointment?.Staff?.DisplayName ?? cellData.Row.StaffInfo?.DisplayName ?? "") : (existingAppointment?.User?.DisplayName ?? cellData.Row.User?.DisplayName ?? ""),
                existingAppointment?.Notes ?? "",
                existingAppointment?.ActualUserColor.ToString() ?? "#FF4285F4",
                existingAppointment?.ActualStaffColor.ToString() ?? "#FF4285F4",
                existingAppointment != null,
                _timeUnit,
                _isStaffMode ? existingAppointment?.User : cellData.Row.User,
                existingAppointment?.Staff ?? cellData.Row.StaffInfo,
                isStaffMode: this._isStaffMode,
                defaultTimeSlot: existingAppointment != null ? -1 : selectedTimeSlotIndex,
                selectedDate: cellData.Date);

            // ShowDialog returns a nullable bool, and only true counts. Cancelling or closing the
            // window leaves every row list untouched and skips the rebuild.
            if (dialog.ShowDialog() == true)
            {
                // Editing is done by building a fresh appointment and replacing the old one, not
                // by changing the existing object. The old one is removed from the clicked row and
                // the new one is added to the target row chosen below.
                if (!dialog.IsDeleted)
                {
                    // Create new appointment
                    var newAppointment = new CalendarAppointment
                    {
                        StartTime = cellData.Date.Date.Add(ParseTime(dialog.StartTime).TimeOfDay),
                        EndTime = cellData.Date.Date.Add(ParseTime(dialog.EndTime).TimeOfDay),
                        Notes = dialog.Notes,
                        User = _isStaffMode ? dialog.SelectedUser : cellData.Row.User,
                        Staff = _isStaffMode ? cellData.Row.StaffInfo : dialog.SelectedStaff,
                        RowId = cellData.Row.User?.UserID ?? Guid.Empty,
                        StaffRowId = dialog.SelectedStaff?.StaffID ?? Guid.Empty,
                        Day = cellData.Date
                    };

                    // The dialog's colour applies to whichever side the user picked in the dialog:
                    // the user in staff mode, the staff in user mode. The side fixed by the row
                    // takes the entity's own colour, or LightBlue when that entity is null.
                    if (_isStaffMode)
                    {
                        // ConvertFromString expects a colour string such as the "#FF4285F4"
                        // default sent to the dialog.
                        newAppointment.ActualUserColor = (Color)ColorConverter.ConvertFromString(dialog.SelectedColor);
                        newAppointment.ActualStaffColor = newAppointment.Staff?.Color ?? Colors.LightBlue;
                    }
                    else
                    {
                        newAppointment.ActualUserColor = newAppointment.User?.Color ?? Colors.LightBlue;
                        newAppointment.ActualStaffColor = (Color)ColorConverter.ConvertFromString(dialog.SelectedColor);
                    }

                    // The new appointment may land in a different row than the one clicked, e.g.
                    // another time-slot row of the same user that fits the new start and end. The
                    // clicked row is used when FindMatchingTimeSlotRow returns null.
                    TimelineRow targetRowForOverlapCheck = FindMatchingTimeSlotRow(cellData.Row.User, newAppointment.StartTime, newAppointment.EndTime) ?? cellData.Row;

                    // 利用者モードの場合、選択した職員に他のシフトが入っていないかチェック
                    if (!_isStaffMode && newAppointment.Staff != null)
                    {
                        // The double-booking check runs only in user mode with a staff member
                        // chosen. In staff mode, or with no staff selected, the edit is applied
                        // without warning.
                        bool hasConflict = false;
                        string conflictInfo = "";

                        // 編集中のシフトは判定から一時的に外す
                        if (existingAppointment != null)
                        {
                            cellData.Row.Appointments.Remove(existingAppointment);
                        }

                        // The check runs against the target row, while the temporary removal above
                        // is from the clicked row. conflictInfo receives the text that the warning
                        // box lists.
                        if (CheckForDoubleBooking(newAppointment, targetRowForOverlapCheck, out conflictInfo))
                        {
                            hasConflict = true;
                        }

                        // The old appointment is put back before asking the user, so a "No" answer
                        // returns with the data as it was. Add appends it, so its position in the
                        // list may change.
                        if (existingAppointment != null)
                        {
                            cellData.Row.Appointments.Add(existingAppointment);
                        }

                        if (hasConflict)
                        {
                            var result = MessageBox.Show(
                                "選択した職員は既に次の時間帯にシフトが入っています:\n\n" + conflictInfo +
                                "\n\nこのまま更新しますか？",
                                "シフトの重複警告",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Warning);

                            // Returning here also skips InitializeMonthView and OnDataChanged,
                            // which is correct because nothing was changed.
                            if (result != MessageBoxResult.Yes)
                                return;
                        }

                        // This removal is final: the user accepted the conflict or there was none.
                        // The new appointment is added right after.
                        if (existingAppointment != null)
                        {
                            cellData.Row.Appointments.Remove(existingAppointment);
                        }
                    }
                    else
                    {
                        // Same replacement as above, without a conflict check.
                        if (existingAppointment != null)
                        {
                            cellData.Row.Appointments.Remove(existingAppointment);
                        }
                    }
                    // The new appointment is added in every non-delete branch that reaches this
                    // point, whether it is new or replaces an edited one.
                    targetRowForOverlapCheck.Appointments.Add(newAppointment);
                }
                else
                {
                    // Delete operation: 重複確認メッセージは出さずに即削除
                    if (existingAppointment != null)
                    {
                        // Deleting from the dialog asks no further question and removes only from
                        // the clicked row.
                        cellData.Row.Appointments.Remove(existingAppointment);
                    }
                }

                // The month grid is rebuilt from the row lists rather than patched. Add, edit and
                // delete all end here, but a cancelled dialog never does.
                InitializeMonthView();
                OnDataChanged();
            }
        }
        /// <summary>
        /// Removes the appointment from the clicked cell's row after a Yes answer. Any other answer
        /// leaves data and view unchanged.
        /// </summary>
        private void DeleteMonthCellAppointment(MonthViewCell cellData, CalendarAppointment appointment)
        {
            // Show simple confirmation dialog
            var result = MessageBox.Show("このシフトを削除しますか？", "確認", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                cellData.Row.Appointments.Remove(appointment);
                InitializeMonthView();
                OnDataChanged();
            }
        }
        private void MonthViewCell_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only Border cells are handled. Marking the event handled stops it bubbling to
            // ancestors that would process the click again. Both buttons go through
            // HandleMonthViewCellClick, and the flag is true for the right button.
            if (sender is Border cell)
            {
                e.Handled = true;
                HandleMonthViewCellClick(cell, false);
            }
        }
        private void MonthViewCell_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border cell)
            {
                e.Handled = true;
                HandleMonthViewCellClick(cell, true);
            }
        }
        /// <summary>
        /// Builds the month header: column 0 is a 10px spacer and day d sits in column d at 80px.
        /// For a 30-day month this gives 31 columns, TimeGrid width 2410 and CalendarGrid width
        /// 2400. The extra 10px matches the spacer.
        /// </summary>
        private void InitializeMonthTimeGrid()
        {
            TimeGrid.ColumnDefinitions.Clear();
            TimeGrid.Children.Clear();

            int daysInMonth = DateTime.DaysInMonth(_selectedDate.Year, _selectedDate.Month);

            TimeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });

            for (int day = 1; day <= daysInMonth; day++)
            {
                TimeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });

                // "ddd" gives the current culture's abbreviated weekday, shown on a second line
                // under the day number.
                var currentDate = new DateTime(_selectedDate.Year, _selectedDate.Month, day);
                var dateLabel = new TextBlock
                {
                    Text = string.Format("{0}\n{1}", day, currentDate.ToString("ddd")),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = System.Windows.FontWeights.Bold,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 5, 0, 5)
                };

                // The holiday test comes first, so a Saturday holiday is red, not blue. Ordinary
                // weekdays keep the default foreground.
                if (currentDate.DayOfWeek == DayOfWeek.Sunday || IsJapaneseHoliday(currentDate))
                {
                    dateLabel.Foreground = Brushes.Red;
                }
                else if (currentDate.DayOfWeek == DayOfWeek.Saturday)
                {
                    dateLabel.Foreground = Brushes.Blue;
                }

                Grid.SetColumn(dateLabel, day);
                TimeGrid.Children.Add(dateLabel);
            }

            double totalWidth = daysInMonth * 80;
            TimeGrid.Width = totalWidth + 10;
            CalendarGrid.Width = totalWidth;
            
            // Forcing layout now makes both scroll viewers pick up the new widths before data is
            // loaded into them.
            TimeScrollViewer.UpdateLayout();
            CalendarScrollViewer.UpdateLayout();
        }
        // Timeline column toggle button event handlers
        private async void DayMonthToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            // The shared flag ignores this toggle while another switch or month reload is running.
            // It also silences the combo handlers fired during this switch.
            if (_isProcessing) return;
            _isProcessing = true;

            try
            {
                LoadingOverlay.Visibility = Visibility.Visible;
                LoadingProgressBar.Value = 0;

                // Disabling the page and showing the wait cursor stops input for the whole switch.
                // The finally block below restores both even if a step throws.
                this.IsEnabled = false;
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                // InvokeAsync with an async lambda yields an operation whose result is the
                // lambda's Task. The first await gets that Task and the second waits for it, so
                // the finally block runs only after the whole switch has finished.
                await await this.Dispatcher.InvokeAsync(async () =>
                {
                    Week.Visibility = Visibility.Collapsed;
                    
                    if (_hasUnsavedChanges)
                    {
                        LoadingProgressBar.Value = 10;
                        // Pending changes are saved, and awaited, before the mode flag and
                        // selected date change, so they are written under the view that produced
                        // them.
                        await Task.Run(() => SaveData());
                    }
                    _isMonthMode = true;
                    // Month mode always starts on the first day of the month picked in the combos.
                    // The casts assume the combo items are boxed ints.
                    _selectedDate = new DateTime((int)YearComboBox.SelectedItem, (int)MonthComboBox.SelectedItem, 1);

                    LoadingProgressBar.Value = 20;
                    ClearAllTimelineRows();
                    
                    LoadingProgressBar.Value = 40;
                    InitializeMonthTimeGrid();
                    
                    LoadingProgressBar.Value = 60;
                    if (MiniCalendarGrid != null)
                    {
                        MiniCalendarGrid.Visibility = Visibility.Collapsed;
                    }
                    
                    LoadingProgressBar.Value = 80;
                    // In month mode the combos drive the dedicated year and month reload handlers
                    // instead of CalendarComboBox_SelectionChanged. The Unchecked handler reverses
                    // this swap.
                    YearComboBox.SelectionChanged -= CalendarComboBox_SelectionChanged;
                    MonthComboBox.SelectionChanged -= CalendarComboBox_SelectionChanged;
                    YearComboBox.SelectionChanged += YearComboBox_SelectionChanged;
                    MonthComboBox.SelectionChanged += MonthComboBox_SelectionChanged;
                    // Data is loaded only after rows are cleared and the month header is built, so
                    // it fills the new columns.
                    LoadDataForSelectedDate();
                    LoadingProgressBar.Value = 100;

                    if(DayViewCanvas != null) DayViewCanvas.Visibility = Visibility.Collapsed;
                    if(MonthViewScroll != null) MonthViewScroll.Visibility = Visibility.Visible;

                    CalendarGrid.UpdateLayout();
                    CalendarScrollViewer.UpdateLayout();
                });
            }
            finally
            {
                // Cleanup runs on success or failure, so the overlay and the processing flag can
                // never stay set.
                this.IsEnabled = true;
                System.Windows.Input.Mouse.OverrideCursor = null;
                LoadingOverlay.Visibility = Visibility.Collapsed;
                _isProcessing = false;
            }
        }
        private async void DayMonthToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            // Same guard and overlay sequence as the Checked handler, reversing it back to the day
            // layout.
            if (_isProcessing) return;
            _isProcessing = true;

            try
            {
                LoadingOverlay.Visibility = Visibility.Visible;
                LoadingProgressBar.Value = 0;

                this.IsEnabled = false;
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                await await this.Dispatcher.InvokeAsync(async () =>
                {
                    Week.Visibility = Visibility.Visible;
                    
                    if (_hasUnsavedChanges)
                    {
                        LoadingProgressBar.Value = 10;
                        await Task.Run(() => SaveData());
                    }
                    _isMonthMode = false;

                    LoadingProgressBar.Value = 20;
                    if (MiniCalendarGrid != null)
                    {
                        MiniCalendarGrid.Visibility = Visibility.Visible;
                    }

                    LoadingProgressBar.Value = 30;
                    ClearAllTimelineRows();

                    LoadingProgressBar.Value = 50;
                    // The time grid and lines must exist before the day data is loaded, since
                    // appointments are placed against them.
                    InitializeTimeGrid();
                    InitializeTimeLines();
                    
                    LoadingProgressBar.Value = 70;
                    // The day view reloads straight from the current file. With no file path, the
                    // rows stay empty after ClearAllTimelineRows.
                    var dataFile = !string.IsNullOrEmpty(_currentFilePath)
                        ? ShiftDataManager.LoadShiftDataFile(_currentFilePath)
                        : null;

                    if (dataFile != null)
                    {
                        if (_isStaffMode)
                        {
                            LoadStaffModeData(dataFile);
                        }
                        else
                        {
                            LoadUserModeData(dataFile);
                        }
                        // Mode-specific row data is loaded first, then the day's appointments for
                        // those rows.
                        LoadDayData(dataFile);
                    }

                    LoadingProgressBar.Value = 90;
                    // Both scroll viewers return to the left edge together, so the time header and
                    // the calendar stay aligned.
                    TimeScrollViewer.ScrollToHorizontalOffset(0);
                    CalendarScrollViewer.ScrollToHorizontalOffset(0);
                    
                    YearComboBox.SelectionChanged -= YearComboBox_SelectionChanged;
                    MonthComboBox.SelectionChanged -= MonthComboBox_SelectionChanged;
                    YearComboBox.SelectionChanged += CalendarComboBox_SelectionChanged;
                    MonthComboBox.SelectionChanged += CalendarComboBox_SelectionChanged;

                    if (DayViewCanvas != null) DayViewCanvas.Visibility = Visibility.Visible;
                    if (MonthViewScroll != null) MonthViewScroll.Visibility = Visibility.Collapsed;

                    CalendarGrid.UpdateLayout();
                    CalendarScrollViewer.UpdateLayout();
                    // Time lines are redrawn after the forced layout, so they use the final sizes.
                    RedrawTimeLines();
                    LoadingProgressBar.Value = 100;
                });
            }
            finally
            {
                this.IsEnabled = true;
                System.Windows.Input.Mouse.OverrideCursor = null;
                LoadingOverlay.Visibility = Visibility.Collapsed;
                _isProcessing = false;
            }
        }
        private async void YearComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored outside month mode, during another switch or reload, or while either combo
            // has no selection. Programmatic combo changes made during a switch are dropped here
            // too.
            if (!_isMonthMode || _isProcessing || YearComboBox.SelectedItem == null || MonthComboBox.SelectedItem == null)
                return;

            try
            {
                _isProcessing = true;
                LoadingOverlay.Visibility = Visibility.Visible;
                this.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;

                LoadingProgressBar.Value = 0;
                // The short delays give the dispatcher a chance to render the overlay and progress
                // value between steps.
                await Task.Delay(100);

                int year = (int)YearComboBox.SelectedItem;
                int month = (int)MonthComboBox.SelectedItem;
                // Unlike the toggle handlers, this saves only when a file path is set, and it
                // saves synchronously on the UI thread.
                if (_hasUnsavedChanges && !string.IsNullOrEmpty(_currentFilePath)) SaveData();
                _selectedDate = new DateTime(year, month, 1);

                LoadingProgressBar.Value = 20;
                await Task.Delay(50);

                // Each step is queued separately on the dispatcher, so the progress bar can
                // repaint between the header rebuild, the data load and the layout pass.
                await this.Dispatcher.InvokeAsync(() =>
                {
                    InitializeMonthTimeGrid();
                    LoadingProgressBar.Value = 60;
                });

                await Task.Delay(50);

                await this.Dispatcher.InvokeAsync(() =>
                {
                    LoadDataForSelectedDate();
                    LoadingProgressBar.Value = 100;
                });

                await Task.Delay(50);

                await this.Dispatcher.InvokeAsync(() =>
                {
                    CalendarGrid.UpdateLayout();
                    CalendarScrollViewer.UpdateLayout();
                });
            }
            finally
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
                this.IsEnabled = true;
                Mouse.OverrideCursor = null;
                _isProcessing = false;
            }
        }
        private async void MonthComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Same guards and reload sequence as the year handler. Either combo change reloads the
            // month given by both current selections.
            if (!_isMonthMode || _isProcessing || YearComboBox.SelectedItem == null || MonthComboBox.SelectedItem == null)
                return;

            try
            {
                _isProcessing = true;
                LoadingOverlay.Visibility = Visibility.Visible;
                this.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;

                LoadingProgressBar.Value = 0;
                await Task.Delay(100);

                int year = (int)YearComboBox.SelectedItem;
                int month = (int)MonthComboBox.SelectedItem;
                if (_hasUnsavedChanges && !string.IsNullOrEmpty(_currentFilePath)) SaveData();
                _selectedDate = new DateTime(year, month, 1);

                LoadingProgressBar.Value = 20;
                await Task.Delay(50);

                await this.Dispatcher.InvokeAsync(() =>
                {
                    InitializeMonthTimeGrid();
                    LoadingProgressBar.Value = 60;
                });

                await Task.Delay(50);

                await this.Dispatcher.InvokeAsync(() =>
                {
                    LoadDataForSelectedDate();
                    LoadingProgressBar.Value = 100;
                });

                await Task.Delay(50);

                await this.Dispatcher.InvokeAsync(() =>
                {
                    CalendarGrid.UpdateLayout();
                    CalendarScrollViewer.UpdateLayout();
                });
            }
            finally
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
                this.IsEnabled = true;
                Mouse.OverrideCursor = null;
                _isProcessing = false;
            }
        }
        // --- Zoom Slider ---
        private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Returns while _isZoomSliderSyncing is set, so value changes made under that flag do
            // not rebuild the grid. Zoom applies only to the day layout.
            if (_isZoomSliderSyncing) return;
            if (_isMonthMode) return;

            // Math.Round uses banker's rounding: 1.4 maps to 1 (HalfHour), 1.5 and 2.5 both map to
            // 2 (QuarterHour), and 0.5 maps to 0. Values outside 0–2 fall back to Default.
            int sliderValue = (int)Math.Round(e.NewValue);
            ZoomLevel newLevel;

            switch (sliderValue)
            {
                case 0:
                    newLevel = ZoomLevel.Default;
                    break;
                case 1:
                    newLevel = ZoomLevel.HalfHour;
                    break;
                case 2:
                    newLevel = ZoomLevel.QuarterHour;
                    break;
                default:
                    newLevel = ZoomLevel.Default;
                    break;
            }

            // The grid is rebuilt only when the level actually changes. Item1 of the zoom settings
            // becomes _timeUnit before the grid, lines and appointments are redrawn with it.
            if (newLevel != _currentZoomLevel)
            {
                _currentZoomLevel = newLevel;
                var settings = GetZoomSettings(_currentZoomLevel);
                _timeUnit = settings.Item1;
                InitializeTimeGrid();
                RedrawTimeLines();
                UpdateAllAppointments();
            }
        }
        // Method to rearrange row positions
        private void UpdateRowPositions()
        {
            // Clear existing name area and contents area
            NameListPanel.Children.Clear();
            // The name column and grid rows are rebuilt in _timelineRows order, so name container
            // i always matches row i. HighlightMatchingRows relies on this order.
            CalendarGrid.RowDefinitions.Clear();

            // Create a new row definition and name area based on timeline rows
            foreach (var row in _timelineRows)
            {
                // Add row height (minus 1px for the line)
                CalendarGrid.RowDefinitions.Add(new RowDefinition
                {
                    Height = new GridLength(row.RowHeight - 1)
                });

                // Create a new name area with both name and reorder handles
                var nameRowContainer = CreateNameRowContainer(row);

                // Add to the name list panel
                NameListPanel.Children.Add(nameRowContainer);
            }

            // Update the row index of each row's canvas in the contents area
            for (int i = 0; i < _timelineRows.Count; i++)
            {
                // Canvases are keyed by row Id and only moved, not recreated. Rows that have no
                // canvas are skipped.
                var row = _timelineRows[i];
                if (_rowCanvases.TryGetValue(row.Id, out var canvas))
                {
                    Grid.SetRow(canvas, i);
                }
            }
        }
        /// <summary>
        /// Builds one fixed 300px-wide name cell: the name in a star column, a handle button in an
        /// auto column, a context menu and a bottom divider. The cell height equals the row's
        /// RowHeight, while the matching grid row is RowHeight minus 1.
        /// </summary>
        private Grid CreateNameRowContainer(TimelineRow row)
        {
            // Create a fixed-width grid to fit the name area.
            var container = new Grid
            {
                Height = row.RowHeight,
                Width = 300, // Width of the name area
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0)
            };

            // Definition of a two-column grid
            container.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            container.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Create text blocks (for names)
            var nameText = new TextBlock
            {
                Text = row.Name,
                Margin = new Thickness(10, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(nameText, 0);
            container.Children.Add(nameText);

            // Create a rearrangement handle (square button)
            var handle = new Button
            {
                Style = FindResource("MenuButtonStyle") as Style,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 20, 0) // Adding right margin
            };
            // Store row information
            handle.Tag = row.Id;

            // Removal of existing event handlers (Prevents duplicate registration)
            handle.PreviewMouseLeftButtonDown -= RowHandle_PreviewMouseLeftButtonDown;
            // On a newly created button these removals have no handlers to remove.
            handle.PreviewMouseMove -= RowHandle_PreviewMouseMove;
            handle.PreviewMouseLeftButtonUp -= RowHandle_PreviewMouseLeftButtonUp;
            handle.MouseLeave -= RowHandle_MouseLeave;
            handle.Click -= MenuButton_Click; // メニューボタンのイベントも削除

            // The handle's behaviour is fixed when the cell is built. After _isReorderMode
            // changes, the name column must be rebuilt, e.g. by UpdateRowPositions, for the
            // handles to switch.
            if (_isReorderMode)
            {
                // Three horizontal lines icon
                var reorderPath = new System.Windows.Shapes.Path
                {
                    Style = FindResource("MenuLinesStyle") as Style,
                    Data = System.Windows.Media.Geometry.Parse("M3,5 H21 M3,12 H21 M3,19 H21"),
                    StrokeThickness = 2,
                    Stroke = Brushes.LightGray,
                    Cursor = Cursors.SizeAll
                };
                // The icon is three horizontal strokes from x 3 to 21 at y 5, 12 and 19. The
                // size-all cursor shows that the handle can be dragged.
                handle.Content = reorderPath;

                // Registering only rearrangement mode events
                handle.PreviewMouseLeftButtonDown += RowHandle_PreviewMouseLeftButtonDown;
                // Press, move and release together drive the drag. The Tag holds the row Id so the
                // handlers know which row is moving.
                handle.PreviewMouseMove += RowHandle_PreviewMouseMove;
                handle.PreviewMouseLeftButtonUp += RowHandle_PreviewMouseLeftButtonUp;
            }
            else
            {
                // Three-dot menu icon
                var menuPath = new System.Windows.Shapes.Path
                {
                    Style = FindResource("MenuDotsStyle") as Style,
                    Data = System.Windows.Media.Geometry.Parse(
                        "M3,12 A2,2 0 1 1 7,12 A2,2 0 1 1 3,12 " +
                        "M11,12 A2,2 0 1 1 15,12 A2,2 0 1 1 11,12 " +
                        "M19,12 A2,2 0 1 1 23,12 A2,2 0 1 1 19,12")
                };
                // The icon is three circles of radius 2 centred at x 5, 13 and 21 on y 12.
                handle.Content = menuPath;

                // 通常モードでメニューボタンのクリックイベントを登録
                handle.Click += MenuButton_Click;
            }

            // The handle takes the auto-width column, so the name text gets whatever width is
            // left.
            Grid.SetColumn(handle, 1);
            container.Children.Add(handle);

            // Create a context menu for right-clicking
            container.ContextMenu = CreateNameRowContextMenu(row);

            // Create a bottom underline (spans the full width and aligns with the horizontal line in the contents area)
            var bottomLine = new Line
            {
                Stroke = new SolidColorBrush(Color.FromArgb(60, 50, 50, 50)), // 半透明の灰色
                StrokeThickness = row.LineThickness,
                SnapsToDevicePixels = true,
                X1 = 0,
                X2 = 300,
                Y1 = row.RowHeight - (row.LineThickness / 2),
                Y2 = row.RowHeight - (row.LineThickness / 2),
                VerticalAlignment = VerticalAlignment.Bottom
            };

            // Y sits half the stroke thickness above the bottom, so the whole stroke stays inside
            // the cell. For example, RowHeight 40 and thickness 1 give Y 39.5.
            container.Children.Add(bottomLine);

            // Store a reference to the name area underline for this row
            _nameAreaLines[row.Id] = bottomLine;

            // The line stored in _nameAreaLines replaces any earlier one for the same row Id, so
            // rebuilding keeps a single entry per row.
            return container;
        }
        // Search button click event handler
        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            // Blank or whitespace input returns without a message and leaves existing highlights
            // in place.
            string searchText = NameTextBox.Text.Trim();
            
            if (string.IsNullOrWhiteSpace(searchText))
            {
                return;
            }
            
            // 以前の検索ハイライトをリセット
            ResetAllHighlights();
            
            // 名前欄とアポイントメント欄で検索して一致する項目をハイライト
            bool foundInNameArea = HighlightMatchingRows(searchText);
            // Highlighting happens before counting, so matches are visible by the time the message
            // box opens.
            bool foundInAppointments = HighlightMatchingAppointments(searchText);

            // 一致する項目を検索（大文字小文字は区別しない）
            var matchingRows = new List<TimelineRow>();
            var matchingAppointments = new List<CalendarAppointment>();

            // Count rows and appointments whose name matches the search text
            int appointmentMatchCount=0;
            int rowMatchCount=0;
            string message;

            // Rows match only when the whole name equals the search text, ignoring case. A row
            // name that also carries a tab and a time slot will not match a bare name.
            foreach (var row in _timelineRows)
            {
                if (
                    string.Equals(row.Name, searchText, StringComparison.OrdinalIgnoreCase)
                    )
                {
                    rowMatchCount++;
                    matchingRows.Add(row);
                }
            }
            foreach (var row in _timelineRows)
            {
                // In both modes an appointment matches on its staff display name. Appointments
                // without staff never match.
                foreach (var appointment in row.Appointments)
                {
                    if(_isStaffMode)
                    {
                        if(string.Equals(appointment.Staff?.DisplayName, searchText, StringComparison.OrdinalIgnoreCase))
                        {
                            appointmentMatchCount++;
                            matchingAppointments.Add(appointment);
                        }
                    }else{
                        // 利用者モードの行は利用者なので、予定は担当職員で照合する
                        if(string.Equals(appointment.Staff?.DisplayName, searchText, StringComparison.OrdinalIgnoreCase))
                        {
                            appointmentMatchCount++;
                            matchingAppointments.Add(appointment);
                        }
                    }
                    
                }
            }
            // The appointment count appears under the staff label and the row count under the user
            // label. When both are zero, the not-found text replaces them.
            message = $"職員\t {appointmentMatchCount}件\n" + 
            $"利用者\t {rowMatchCount}件"; 
            if(appointmentMatchCount + rowMatchCount == 0){
                message = "該当する項目が見つかりませんでした";
            }

            // Scrolling happens before the modal message box, so the match is already in view
            // behind it.
            if (matchingRows.Count > 0 || matchingAppointments.Count > 0)
            {
                // Scroll to the first match
                ScrollToFirstMatch(matchingRows, matchingAppointments);
            }

            MessageBox.Show(message, "検索結果", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        /// <summary>
        /// Finds the top of the first matching row and of the first matching appointment's
        /// rectangle, then scrolls to whichever is higher.
        /// </summary>
        private void ScrollToFirstMatch(List<TimelineRow> matchingRows, List<CalendarAppointment> matchingAppointments)
        {
            // Vertical position of the first matching row
            double? rowOffset = null;
            // Vertical position of the first matching appointment
            double? appointmentOffset = null;
            
            if (matchingRows.Count > 0)
            {
                var firstMatchingRow = matchingRows[0];
                int rowIndex = _timelineRows.IndexOf(firstMatchingRow);
                
                if (rowIndex >= 0)
                {
                    // Calculate the vertical position of the row
                    rowOffset = CalculateRowTopPosition(rowIndex);
                }
            }

            if (matchingAppointments.Count > 0)
            {
                var firstMatchingAppointment = matchingAppointments[0];
                // 予定を含む行を探す
                var parentRow = _timelineRows.FirstOrDefault(r => r.Appointments.Contains(firstMatchingAppointment));
                
                // The appointment's rectangle is found on its row's canvas by a Tag equal to the
                // appointment Id. If no such rectangle exists, only the row match is used.
                if (parentRow != null && _rowCanvases.TryGetValue(parentRow.Id, out var canvas))
                {
                    // Row position in the timeline
                    int rowIndex = _timelineRows.IndexOf(parentRow);
                    double rowTopOffset = CalculateRowTopPosition(rowIndex);
                    
                    // Position of the appointment within the row
                    var appointmentRect = canvas.Children.OfType<Rectangle>()
                        .FirstOrDefault(r => r.Tag != null && (Guid)r.Tag == firstMatchingAppointment.Id);
                    
                    if (appointmentRect != null)
                    {
                        double appointmentTop = Canvas.GetTop(appointmentRect);
                        // The rectangle's canvas top is relative to its row, so the row's top
                        // offset is added to place it in the whole timeline.
                        appointmentOffset = rowTopOffset + appointmentTop;
                    }
                }
            }
            
            // Scroll to the uppermost of the found positions
            if (rowOffset.HasValue || appointmentOffset.HasValue)
            {
                // An offset that was not found defaults to MaxValue, so Min picks whichever one
                // exists. For example, row 200 and appointment 120 give 120, which becomes 70
                // after the 50px margin. The result is clamped at 0.
                double verticalOffset = Math.Min(rowOffset.GetValueOrDefault(double.MaxValue), appointmentOffset.GetValueOrDefault(double.MaxValue));
                // Adjust to show a margin above the row
                double adjustedOffset = Math.Max(0, verticalOffset - 50);
                CalendarScrollViewer.ScrollToVerticalOffset(adjustedOffset);
                // Both viewers get the same offset, keeping the name column aligned with the
                // calendar rows.
                NameScrollViewer.ScrollToVerticalOffset(adjustedOffset);
            }
        }
        /// <summary>
        /// Sums RowHeight of every row before the index. Index 0 gives 0, and heights 40, 40, 60
        /// with index 2 give 80. An index past the end sums all rows.
        /// </summary>
        private double CalculateRowTopPosition(int rowIndex)
        {
            double position = 0;
            
            // Accumulate heights for each row up to the 'rowIndex' row
            for (int i = 0; i < rowIndex; i++)
            {
                if (i < _timelineRows.Count)
                {
                    position += _timelineRows[i].RowHeight;
                }
            }
            
            return position;
        }
        private void ResetAllHighlights()
        {
            // Reset highlights in name areas
            foreach (var container in NameListPanel.Children.OfType<Grid>())
            {
                // Only Grid children of the name panel are reset, which are the name containers
                // built by CreateNameRowContainer.
                container.Background = Brushes.Transparent;
            }
            
            // Reset highlights in the appointment area
            foreach (var canvas in _rowCanvases.Values)
            {
                // Every rectangle loses its stroke, not only those highlighted by the last search.
                foreach (var rect in canvas.Children.OfType<Rectangle>())
                {
                    rect.StrokeThickness = 0;
                    rect.Stroke = null;
                }
            }
        }
        private bool HighlightMatchingRows(string searchText)
        {
            bool foundMatch = false;
            
            // 名前欄の行をハイライト
            foreach (var row in _timelineRows)
            {
                if (string.Equals(row.Name, searchText, StringComparison.OrdinalIgnoreCase))
                {
                    // The name panel index is assumed to match the row index, as
                    // UpdateRowPositions builds it. The bounds and type checks skip rows whose
                    // container is missing.
                    int rowIndex = _timelineRows.IndexOf(row);
                    if (rowIndex >= 0 && rowIndex < NameListPanel.Children.Count && NameListPanel.Children[rowIndex] is Grid container)
                    {
                        // Highlight the background of the matching rows
                        container.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x32, 0x64, 0xB5, 0xF6)); // Translucent blue
                        foundMatch = true;
                    }
                }
            }
            
            // Returns true only if at least one matching row was actually highlighted.
            return foundMatch;
        }
    }
}
