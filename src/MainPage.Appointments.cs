/*
 * Edits, deletes, redraws and saves the shift appointments shown on the page's timeline rows. An
 * edit through the dialog copies its fields onto a CalendarAppointment. The edit can start from
 * the right-click menu or from a rectangle that dims while the dialog is open. In user mode it
 * warns about a staff double booking and rolls the fields back if the user declines, then redraws
 * every row canvas. Changing the time unit snaps appointment times down to the new unit and
 * recomputes row heights and overlap offsets. Most changes end in OnDataChanged, which marks
 * unsaved state and, in auto-save mode with a file path, calls SaveData to rewrite the JSON file
 * through a temporary file and keep the previous version as a backup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Newtonsoft.Json;
using System.Diagnostics;
using System.IO;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using Threading = System.Threading;
using Media = System.Windows.Media;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using System.Windows.Media.Effects;
using System.Windows.Documents;
using System.Xml.Linq;

namespace V_Shift
{
    public partial class MainPage : Page
    {
        // 編集用のメソッド（ビジュアルフィードバック付き）
        private void EditAppointmentWithVisualFeedback(CalendarAppointment appointment, Rectangle targetRect)
        {
            // 編集ダイアログの表示をDispatcherで実行
            Dispatcher.Invoke(() =>
            {
                // 対象の長方形に視覚的なフィードバック効果を追加
                targetRect.Opacity = 0.7; // 編集中であることを示す

                // 対象の行を探す
                var targetRow = _timelineRows.FirstOrDefault(r => r.Appointments.Contains(appointment));

                // 現在のアポイントメントから編集ダイアログを表示
                var editDialog = new EditAppointmentDialog(
                    appointment.StartTime.ToString("HH:mm"),
                    appointment.EndTime.ToString("HH:mm"),
                    _isStaffMode ? appointment.Staff?.DisplayName : appointment.User?.DisplayName,
                    appointment.Notes,
                    appointment.ActualUserColor.ToString(),
                    appointment.ActualStaffColor.ToString(),
                    true,
                    _timeUnit,
                    _isStaffMode ? appointment.User : targetRow?.User,
                    _isStaffMode ? targetRow?.StaffInfo : appointment.Staff,
                    _isStaffMode,
                    -1,
                    _isMonthMode ? appointment.Day : _selectedDate);

                // ダイアログが閉じられたときに視覚的フィードバックを元に戻す
                editDialog.Closed += (s, args) =>
                {
                    // The Closed handler restores full opacity on every close of the dialog,
                    // whether it was confirmed, used to delete, or cancelled.
                    targetRect.Opacity = 1.0; // 視覚効果を元に戻す
                };

                // ShowDialog is modal, so everything below runs only after the user closes the
                // dialog, still inside the synchronous Dispatcher.Invoke call on the UI thread.
                if (editDialog.ShowDialog() == true)
                {
                    // A delete request skips all the field copies below; DeleteAppointment removes
                    // the appointment from its row and redraws.
                    if (editDialog.IsDeleted)
                    {
                        DeleteAppointment(appointment);
                    }
                    else
                    {
                        // ダブルブッキングチェックのための元の状態を保存
                        var originalStaff = appointment.Staff;
                        // These snapshots let the user-mode overlap warning restore the
                        // appointment exactly if the user declines, so they must be taken before
                        // any field is overwritten.
                        var originalStartTime = appointment.StartTime;
                        var originalEndTime = appointment.EndTime;
                        var originalNotes = appointment.Notes;
                        var originalUserColor = appointment.ActualUserColor;
                        var originalStaffColor = appointment.ActualStaffColor;
                        var originalDay = appointment.Day;

                        // In staff mode the dialog picks the user and its colour becomes the user
                        // colour. In user mode it is the other way round. The side that is not
                        // edited takes its colour from the linked person, or LightBlue when that
                        // person is null.
                        if (_isStaffMode)
                        {
                            appointment.User = editDialog.SelectedUser;
                            // RowId follows the chosen user and falls back to Guid.Empty when the
                            // dialog returned no user.
                            appointment.RowId = appointment.User?.UserID ?? Guid.Empty;
                            // ConvertFromString throws a FormatException on a colour string it
                            // cannot parse, which would leave the appointment partly updated.
                            appointment.ActualUserColor = (Color)ColorConverter.ConvertFromString(editDialog.SelectedColor);
                            appointment.ActualStaffColor = appointment.Staff?.Color ?? Colors.LightBlue;
                        }
                        else
                        {
                            appointment.Staff = editDialog.SelectedStaff;
                            appointment.StaffRowId = appointment.Staff?.StaffID ?? Guid.Empty;
                            appointment.ActualStaffColor = (Color)ColorConverter.ConvertFromString(editDialog.SelectedColor);
                            appointment.ActualUserColor = appointment.User?.Color ?? Colors.LightBlue;
                        }

                        // ドラッグ&ドロップと同様の処理を適用
                        appointment.StartTime = ParseTime(editDialog.StartTime);
                        // Both times are parsed from the dialog's HH:mm strings through ParseTime;
                        // nothing here checks that the end falls after the start.
                        appointment.EndTime = ParseTime(editDialog.EndTime);

                        // 後方互換性のために古いプロパティも設定（利用者モードでは利用者の色を保つ）
                        if (_isStaffMode) appointment.ActualUserColor = (Color)ColorConverter.ConvertFromString(editDialog.SelectedColor);
                        appointment.Notes = editDialog.Notes;
                        // Day view pins the appointment to the date on screen, while month view
                        // keeps whichever day it already had.
                        if (!_isMonthMode) appointment.Day = _selectedDate; // 月表示では予定の日付を保つ

                        // 職員変更の場合、重複チェック
                        if (!_isStaffMode)
                        {
                            // Only user mode can change the staff member, so only it checks for
                            // double booking; staff-mode edits are applied without a warning.
                            string doubleBookingInfo;
                            // CheckForDoubleBooking fills doubleBookingInfo with the clashing
                            // shifts, which are quoted in the warning text.
                            if (CheckForDoubleBooking(appointment, targetRow, out doubleBookingInfo))
                            {
                                // 警告ダイアログを表示
                                var result = MessageBox.Show(
                                    $"選択した職員は既に次の時間帯にシフトが入っています:\n\n{doubleBookingInfo}\n\nこのまま更新しますか？",
                                    "シフトの重複警告",
                                    MessageBoxButton.YesNo,
                                    MessageBoxImage.Warning);

                                // Any answer other than Yes rolls back every field this branch
                                // changed. User and RowId need no rollback because user mode never
                                // touches them.
                                if (result != MessageBoxResult.Yes)
                                {
                                    // キャンセルを選択した場合は元の状態に戻す
                                    appointment.Staff = originalStaff;
                                    appointment.StaffRowId = originalStaff?.StaffID ?? Guid.Empty;
                                    appointment.StartTime = originalStartTime;
                                    appointment.EndTime = originalEndTime;
                                    appointment.Notes = originalNotes;
                                    appointment.ActualUserColor = originalUserColor;
                                    appointment.ActualStaffColor = originalStaffColor;
                                    appointment.Day = originalDay;
                                    // This return leaves only the dispatched lambda, so
                                    // OnDataChanged below still runs even though nothing changed
                                    // and no redraw took place.
                                    return;
                                }
                            }
                        }

                        // The appointment stays in the same row's collection; the full redraw
                        // repaints every row canvas so the new times, colours and notes show.
                        UpdateAllAppointments();
                    }
                }
                else
                {
                    // ダイアログがキャンセルされた場合、視覚効果を即座に戻す
                    targetRect.Opacity = 1.0;
                }
            }, DispatcherPriority.Input);
            // Runs after the synchronous Invoke returns, for every outcome including cancel, so
            // the page is marked changed and may auto-save each time the dialog closes.
            OnDataChanged();
        }

        // 直接呼び出し用の標準メソッド
        private void EditAppointment(CalendarAppointment appointment)
        {
            // 編集ダイアログの表示
            var targetRow = _timelineRows.FirstOrDefault(r => r.Appointments.Contains(appointment));
            // An appointment held by no row has no row to supply the dialog's default user or
            // staff, so no dialog opens and nothing is marked as changed.
            if (targetRow == null) return;

            // The arguments match those in EditAppointmentWithVisualFeedback. They are the times
            // as HH:mm, the counterpart's name for the current mode, both colours and the time
            // unit. The user and staff come from the appointment or from the row, depending on the
            // mode.
            var editDialog = new EditAppointmentDialog(
                appointment.StartTime.ToString("HH:mm"),
                appointment.EndTime.ToString("HH:mm"),
                _isStaffMode ? appointment.Staff?.DisplayName : appointment.User?.DisplayName,
                appointment.Notes,
                appointment.ActualUserColor.ToString(),
                appointment.ActualStaffColor.ToString(),
                true,
                _timeUnit,
                _isStaffMode ? appointment.User : targetRow.User,
                _isStaffMode ? targetRow.StaffInfo : appointment.Staff,
                _isStaffMode,
                -1,
                _isMonthMode ? appointment.Day : _selectedDate);

            // リサイズ後の値を保持
            editDialog.ActualStartTime = appointment.StartTime.ToString("HH:mm");
            // The dialog's actual times and selected people are set after construction, so it
            // opens with the appointment's current values, for example after a resize.
            editDialog.ActualEndTime = appointment.EndTime.ToString("HH:mm");
            editDialog.SelectedUser = appointment.User;
            editDialog.SelectedStaff = appointment.Staff;

            // A cancel here changes nothing on screen but still reaches OnDataChanged at the end.
            if (editDialog.ShowDialog() == true)
            {
                if (editDialog.IsDeleted)
                {
                    DeleteAppointment(appointment);
                }
                else
                {
                    // ダブルブッキングチェックのための元の状態を保存
                    var originalStaff = appointment.Staff;
                    // Snapshots are taken before any field is overwritten so a declined overlap
                    // warning can restore the appointment.
                    var originalStartTime = appointment.StartTime;
                    var originalEndTime = appointment.EndTime;
                    var originalNotes = appointment.Notes;
                    var originalUserColor = appointment.ActualUserColor;
                    var originalStaffColor = appointment.ActualStaffColor;
                    var originalDay = appointment.Day;

                    // Staff mode edits the user side; user mode edits the staff side and takes the
                    // user colour from the user, or LightBlue when there is none.
                    if (_isStaffMode)
                    {
                        appointment.User = editDialog.SelectedUser;
                        appointment.RowId = appointment.User?.UserID ?? Guid.Empty;
                        appointment.ActualUserColor = (Color)ColorConverter.ConvertFromString(editDialog.SelectedColor);
                        appointment.ActualStaffColor = appointment.Staff?.Color ?? Colors.LightBlue;
                    }
                    else
                    {
                        appointment.Staff = editDialog.SelectedStaff;
                        appointment.StaffRowId = appointment.Staff?.StaffID ?? Guid.Empty;
                        appointment.ActualStaffColor = (Color)ColorConverter.ConvertFromString(editDialog.SelectedColor);
                        appointment.ActualUserColor = appointment.User?.Color ?? Colors.LightBlue;
                    }

                    // ドラッグ&ドロップと同様の処理を適用
                    appointment.StartTime = ParseTime(editDialog.StartTime);
                    // Times come back as HH:mm strings and are parsed with ParseTime; the date
                    // part of the result depends on ParseTime.
                    appointment.EndTime = ParseTime(editDialog.EndTime);

                    // 後方互換性のために古いプロパティも設定（利用者モードでは利用者の色を保つ）
                    if (_isStaffMode) appointment.ActualUserColor = (Color)ColorConverter.ConvertFromString(editDialog.SelectedColor);
                    appointment.Notes = editDialog.Notes;
                    // Month view keeps the appointment's own day; day view moves it to the
                    // selected date.
                    if (!_isMonthMode) appointment.Day = _selectedDate; // 月表示では予定の日付を保つ

                    // 職員変更の場合、重複チェック
                    if (!_isStaffMode)
                    {
                        string doubleBookingInfo;
                        // A staff clash is checked only in user mode, so staff-mode edits skip
                        // this check.
                        if (CheckForDoubleBooking(appointment, targetRow, out doubleBookingInfo))
                        {
                            // 警告ダイアログを表示
                            var result = MessageBox.Show(
                                $"選択した職員は既に次の時間帯にシフトが入っています:\n\n{doubleBookingInfo}\n\nこのまま更新しますか？",
                                "シフトの重複警告",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Warning);

                            // Declining restores every field that the user-mode branch changed.
                            if (result != MessageBoxResult.Yes)
                            {
                                // キャンセルを選択した場合は元の状態に戻す
                                appointment.Staff = originalStaff;
                                appointment.StaffRowId = originalStaff?.StaffID ?? Guid.Empty;
                                appointment.StartTime = originalStartTime;
                                appointment.EndTime = originalEndTime;
                                appointment.Notes = originalNotes;
                                appointment.ActualUserColor = originalUserColor;
                                appointment.ActualStaffColor = originalStaffColor;
                                appointment.Day = originalDay;
                                // Returning here skips both the redraw and OnDataChanged, so a
                                // declined edit leaves the unsaved state as it was before.
                                return;
                            }
                        }
                    }

                    // Full redraw of all row canvases so the changed times, colours and notes
                    // appear.
                    UpdateAllAppointments();
                }
            }
            // Reached after a confirmed edit, a delete or a cancelled dialog.
            OnDataChanged();
        }

        // すべての予約を更新する専用メソッド
        private void UpdateAllAppointments()
        {
            // 行とすべての予約を強制的に再描画
            foreach (var row in _timelineRows)
            {
                // Rows without a registered canvas are skipped and keep their height and drawn
                // state.
                if (_rowCanvases.TryGetValue(row.Id, out var canvas))
                {
                    // カレンダーエリアのラインを削除しない
                    var elementsToRemove = canvas.Children.OfType<FrameworkElement>()
                        .Where(x => !(x is Line) || !_calendarAreaLines.ContainsValue(x as Line))
                        .ToList();

                    // The filter kept every element except Line instances listed in
                    // _calendarAreaLines, so grid lines survive while old rectangles and labels
                    // go. The list was copied with ToList first because the Children collection
                    // cannot change while it is being enumerated.
                    foreach (var element in elementsToRemove)
                    {
                        canvas.Children.Remove(element);
                    }
                    // The height goes back to the single-lane 60 before drawing; this method does
                    // not recompute overlap levels or offsets.
                    row.RowHeight = 60;

                    // 開始時間の昇順でソートされた新しいコレクションを作成
                    var sortedAppointments = row.Appointments.OrderBy(a => a.StartTime).ToList();

                    // ソートされた予約を描画
                    foreach (var appointment in sortedAppointments)
                    {
                        // Drawing in ascending StartTime order adds later-starting appointments to
                        // the canvas after earlier ones.
                        RenderAppointment(row, appointment);
                    }
                }
            }
        }

        // 予約のツールチップを作成する補助メソッド
        private object CreateAppointmentToolTip(CalendarAppointment appointment)
        {
            // Builds a vertical stack of text lines. It holds the counterpart person in bold, then
            // the time range, then the notes if there are any, then an italic hint about the
            // right-click menu.
            var panel = new StackPanel();

            // Each name falls back from DisplayName to FullName to the literal unknown marker when
            // the person is null or both names are null.
            if (_isStaffMode)
            {
                // スタッフモード - 職員情報を表示
                panel.Children.Add(new TextBlock
                {
                    Text = $"職員: {appointment.Staff?.DisplayName ?? appointment.Staff?.FullName ?? "不明"}",
                    FontWeight = FontWeights.Bold
                });
            }
            else
            {
                // 利用者モード - 利用者情報と担当職員を表示
                panel.Children.Add(new TextBlock
                {
                    Text = $"利用者: {appointment.User?.DisplayName ?? appointment.User?.FullName ?? "不明"}",
                    FontWeight = FontWeights.Bold
                });

                // In user mode the assigned-staff line appears only when a staff member is set.
                if (appointment.Staff != null)
                {
                    panel.Children.Add(new TextBlock
                    {
                        Text = $"担当職員: {appointment.Staff.DisplayName ?? appointment.Staff.FullName ?? "不明"}",
                        FontWeight = FontWeights.Bold
                    });
                }
            }

            // 時間情報は共通表示
            panel.Children.Add(new TextBlock
            {
                Text = $"時間: {appointment.StartTime:HH:mm} ~ {appointment.EndTime:HH:mm}"
            });

            // Empty or null notes add no line.
            if (!string.IsNullOrEmpty(appointment.Notes))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = $"メモ: {appointment.Notes}"
                });
            }

            panel.Children.Add(new TextBlock
            {
                Text = "右クリックで編集または削除",
                FontStyle = FontStyles.Italic,
                Margin = new Thickness(0, 5, 0, 0)
            });

            // Returned as object, so a caller can assign it straight to a ToolTip property.
            return panel;
        }

        // 予約用コンテキストメニューを作成するメソッド
        private ContextMenu CreateAppointmentContextMenu(CalendarAppointment appointment)
        {
            // FindResource throws when a key is not found, so the three style keys used here must
            // exist in the page or application resources.
            var contextMenu = new ContextMenu();
            contextMenu.Style = FindResource("ContextMenuStyle") as Style;

            var editItem = new MenuItem { Header = "編集" };
            editItem.Style = FindResource("ModernMenuItemStyle") as Style;
            // The edit item opens the plain EditAppointment dialog, without the opacity feedback.
            editItem.Click += (s, e) => EditAppointment(appointment);

            var deleteItem = new MenuItem { Header = "削除" };
            deleteItem.Style = FindResource("ModernMenuItemStyle") as Style;
            // Delete acts at once, with no confirmation prompt.
            deleteItem.Click += (s, e) => DeleteAppointment(appointment);

            // Items are ordered edit, separator, delete.
            contextMenu.Items.Add(editItem);
            var separator = new Separator();
            separator.Style = FindResource("ModernSeparatorStyle") as Style;
            contextMenu.Items.Add(separator);
            contextMenu.Items.Add(deleteItem);

            return contextMenu;
        }

        // 予約を削除するメソッド
        private void DeleteAppointment(CalendarAppointment appointment)
        {
            // 該当する予約を探す
            foreach (var row in _timelineRows)
            {
                // Containment is checked on the row collections; the loop stops at the first row
                // that holds this appointment.
                if (row.Appointments.Contains(appointment))
                {
                    row.Appointments.Remove(appointment);

                    // UI更新
                    UpdateAllAppointments();
                    // OnDataChanged runs here for the row found and again after the loop. When no
                    // row holds the appointment, only the call after the loop runs.
                    OnDataChanged();
                    // Stops after the first match so the loop does not go on after a collection
                    // has been changed.
                    break;
                }
            }
            OnDataChanged();
        }

        // 右クリックイベントハンドラ
        private void CalendarGrid_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // カレンダーグリッドからの位置を取得
            var point = e.GetPosition(CalendarGrid);

            // ヒットテスト
            var result = VisualTreeHelper.HitTest(CalendarGrid, point);
            // HitTest returns the topmost visual at the point. It may not be a FrameworkElement or
            // may have no Tag, and in either case nothing happens.
            var element = result?.VisualHit as FrameworkElement;

            if (element != null && element.Tag != null)
            {
                // Appointment visuals carry the appointment Id in Tag; a Tag that is not a Guid
                // becomes null through the as cast.
                var appointment = FindAppointment(element.Tag as Guid?);
                if (appointment != null)
                {
                    // 個別に右クリックされた要素にコンテキストメニューを設定
                    element.ContextMenu = CreateAppointmentContextMenu(appointment);
                    // A fresh menu is built and attached on every right-click and opened at once.
                    element.ContextMenu.IsOpen = true;
                    // Marking the event handled stops it from bubbling further up the tree.
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Setting the unit through this property redraws everything and snaps every appointment
        /// down to the new unit, unlike the combo-box handler, which writes _timeUnit directly.
        /// </summary>
        public int TimeUnit
        {
            get => _timeUnit;
            set
            {
                _timeUnit = value;
                // 時間単位が変わったときに既存の予約を再調整
                RefreshAllAppointments();
            }
        }

        // 時間単位変更時に既存の予約を新しい時間単位で調整するメソッド
        private void AdjustAppointmentsToNewTimeUnit()
        {
            // Used only when the unit grows coarser; it snaps every appointment in every row,
            // visible or not.
            foreach (var row in _timelineRows)
            {
                foreach (var appointment in row.Appointments)
                {
                    // 予約開始時間と終了時間を新しい時間単位に丸める
                    DateTime newStartTime = RoundTimeToUnit(appointment.StartTime, _timeUnit);
                    // RoundTimeToUnit decides the rounding direction; both ends use the same unit.
                    DateTime newEndTime = RoundTimeToUnit(appointment.EndTime, _timeUnit);

                    // 終了時間が開始時間より後になるようにチェック
                    if (newEndTime <= newStartTime)
                    {
                        // Keeps a positive length of one unit when rounding collapses or inverts
                        // the range.
                        newEndTime = newStartTime.AddMinutes(_timeUnit);
                    }

                    // プロパティのアップデート
                    appointment.StartTime = newStartTime;
                    appointment.EndTime = newEndTime;
                }
            }
        }

        // 時間単位変更イベントハンドラ
        private void TimeUnitComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while the page is still being built, so it is ignored
            // until the page has loaded.
            if (!IsLoaded) return;

            if (TimeUnitComboBox.SelectedItem is ComboBoxItem item)
            {
                string content = item.Content.ToString();
                // The item text is expected as a number followed by 分, for example "30分" gives 30;
                // any other text makes int.Parse throw.
                int newTimeUnit = int.Parse(content.Replace("分", ""));

                // 以前の時間単位を保持して更新
                int oldTimeUnit = _timeUnit;
                // The field is written directly, bypassing the TimeUnit setter and its
                // RefreshAllAppointments call.
                _timeUnit = newTimeUnit;

                // 時間単位を粗くしたときの調整
                if (_timeUnit > oldTimeUnit)
                {
                    // Only a coarser unit, for example going from 15 to 30, moves existing times;
                    // a finer unit leaves them unchanged.
                    AdjustAppointmentsToNewTimeUnit();
                }

                // 予約を更新
                UpdateAllAppointments();
            }
            // Marks the data as changed even when the selected item was not a ComboBoxItem.
            OnDataChanged();
        }

        // 予約の再レイアウトを行うメソッド
        private void RefreshAllAppointments()
        {
            // Heights are computed over every day of the selected month, even in day view.
            int daysInMonth = DateTime.DaysInMonth(_selectedDate.Year, _selectedDate.Month);
            // 新しい時間単位に基づいて行の高さを再計算する
            foreach (var row in _timelineRows.Where(r => r.IsVisible))
            {
                // 各日ごとに予約の重なりを計算し、最大重なりを求める
                int maxOverlapInMonth = 1;
                // For each visible row, the lane count is the largest number of appointments on
                // any one day of the month that pass IsAppointmentInTimeSlot, with a floor of 1.
                for (int day = 1; day <= daysInMonth; day++)
                {
                    var date = new DateTime(_selectedDate.Year, _selectedDate.Month, day);
                    var appointmentsAtThisDay = row.Appointments.Where(a => a.Day.Date == date.Date && IsAppointmentInTimeSlot(a, row)).Count();
                    if (appointmentsAtThisDay > maxOverlapInMonth)
                    {
                        maxOverlapInMonth = appointmentsAtThisDay;
                    }
                }
                // For example, a row with three appointments on its busiest day gets 60 * 3 = 180;
                // a row with none keeps 60.
                row.RowHeight = 60 * maxOverlapInMonth;
            }
            // The name list reads the heights computed above; the redraw loop below then resets
            // RowHeight to 60 for every row that has a canvas.
            UpdateNameListRowHeights();
            // This loop covers all rows, hidden ones included, as long as they have a canvas.
            foreach (var row in _timelineRows)
            {
                if (_rowCanvases.TryGetValue(row.Id, out var canvas))
                {
                    // カレンダーエリアのラインを削除しない
                    var elementsToRemove = canvas.Children.OfType<FrameworkElement>()
                        .Where(x => !(x is Line) || !_calendarAreaLines.ContainsValue(x as Line))
                        .ToList();

                    // Same removal as UpdateAllAppointments: everything goes except the registered
                    // calendar-area lines.
                    foreach (var element in elementsToRemove)
                    {
                        canvas.Children.Remove(element);
                    }
                    row.RowHeight = 60;

                    // Rendering follows collection order, not start time. Each appointment is
                    // first snapped down to the current unit, which changes its stored times.
                    foreach (var appointment in row.Appointments)
                    {
                        // 予約時間を現在の時間単位に調整して描画
                        RoundAppointmentTime(appointment);
                        RenderAppointment(row, appointment);
                    }
                    // Overlap levels are assigned after all rectangles exist so that
                    // UpdateRowAppointmentsDisplay can move them.
                    UpdateAppointmentOverlaps(row);
                }
            }
        }

        // 予約時間を現在の時間単位に丸めるメソッド
        private void RoundAppointmentTime(CalendarAppointment appointment)
        {
            // 予約開始時間を現在の時間単位に丸める
            int roundedStartMinutes = RoundToTimeUnit(appointment.StartTime.Minute);
            // Only the minute is truncated; the hour and date stay and seconds are dropped. With a
            // unit of 15, 10:47 becomes 10:45 and 10:14 becomes 10:00.
            int roundedEndMinutes = RoundToTimeUnit(appointment.EndTime.Minute);

            // 新しい時間を設定
            appointment.StartTime = new DateTime(
                appointment.StartTime.Year, appointment.StartTime.Month, appointment.StartTime.Day,
                appointment.StartTime.Hour, roundedStartMinutes, 0);

            // The date is kept on both ends so start and end can be compared directly below.
            appointment.EndTime = new DateTime(
                appointment.EndTime.Year, appointment.EndTime.Month, appointment.EndTime.Day,
                appointment.EndTime.Hour, roundedEndMinutes, 0);

            // 終了時間が開始時間より前または同じになっていないことを確認
            if (appointment.StartTime >= appointment.EndTime)
            {
                // For example, with a unit of 15, 10:50–10:55 rounds to 10:45–10:45, so the end
                // becomes 11:00.
                appointment.EndTime = appointment.StartTime.AddMinutes(TimeUnit);
            }
        }

        private int RoundToTimeUnit(int minutes)
        {
            // Integer division floors non-negative minutes to the unit below: 47 / 15 = 3, and 3 *
            // 15 = 45. A TimeUnit of 0 throws DivideByZeroException.
            return (minutes / TimeUnit) * TimeUnit;
        }

        // 重なりに基づいて予約をオフセットするメソッド
        private void UpdateAppointmentOverlaps(TimelineRow row)
        {
            // コレクションを初期化
            foreach (var appointment in row.Appointments)
            {
                // Levels are reset first so repeated calls do not keep stacking.
                appointment.OverlapLevel = 0;
            }

            // 開始時間順にソートされた予約リストを作成
            var sortedAppointments = row.Appointments.OrderBy(a => a.StartTime).ToList();

            // 各予約間の重なりを計算
            for (int i = 0; i < sortedAppointments.Count; i++)
            {
                // In one pass over start-time order, each appointment pushes every later-starting
                // one it overlaps to at least one level above its own.
                var current = sortedAppointments[i];

                // 現在の予約と重なる他の予約を探す
                for (int j = i + 1; j < sortedAppointments.Count; j++)
                {
                    var other = sortedAppointments[j];

                    // For example, if OverlapsWith holds for A–B, A–C and B–C and A starts first,
                    // B and C both reach level 1 from A, then C reaches 2 from B.
                    if (current.OverlapsWith(other))
                    {
                        // 重なりが見つかったら、重なりレベルを更新（より高いレベルに）
                        if (other.OverlapLevel <= current.OverlapLevel)
                        {
                            // A level already above the current one is left alone, so an
                            // appointment keeps the highest level that any earlier overlapping one
                            // pushed it to.
                            other.OverlapLevel = current.OverlapLevel + 1;
                        }
                    }
                }
            }

            // すべての予約の表示位置を更新
            UpdateRowAppointmentsDisplay(row);
        }

        // 行内の全予約の表示位置を更新するメソッド
        private void UpdateRowAppointmentsDisplay(TimelineRow row)
        {
            // Rows without a canvas are skipped entirely.
            if (_rowCanvases.TryGetValue(row.Id, out var canvas))
            {
                // 各予約の要素を更新して重なりを視覚的に表示
                foreach (var appointment in row.Appointments)
                {
                    // 予約の矩形を見つける
                    var rects = canvas.Children.OfType<Rectangle>()
                        .Where(r => r.Tag != null && (Guid)r.Tag == appointment.Id)
                        .ToList();

                    // 予約のテキストを見つける
                    var texts = canvas.Children.OfType<TextBlock>()
                        .Where(t => t.Tag != null && (Guid)t.Tag == appointment.Id)
                        .ToList();

                    // Each appointment is matched to its rectangle and label by the Id stored in
                    // Tag; if either is missing, it is drawn again instead of moved.
                    if (rects.Any() && texts.Any())
                    {
                        var rect = rects.First();
                        var text = texts.First();

                        // Only the hour width from the current zoom settings is needed for
                        // horizontal placement.
                        var (_, hourWidth) = GetZoomSettings(_currentZoomLevel);
                        // 時刻と重なりレベルから位置を計算
                        double rectLeft = appointment.CalculateLeftPosition(hourWidth);
                        double rectWidth = appointment.CalculateWidth(hourWidth);
                        // Each level moves the rectangle down 20 units; for example, level 2 sits
                        // at top 40 with its label at 45.
                        double rectTop = appointment.OverlapLevel * 20; // 重なりレベルに応じて垂直方向にオフセット

                        // 矩形の位置を更新
                        Canvas.SetLeft(rect, rectLeft);
                        rect.Width = rectWidth;
                        Canvas.SetTop(rect, rectTop);

                        // テキストの位置を更新
                        Canvas.SetLeft(text, rectLeft + 5);
                        // The label sits 5 units to the right of and below the rectangle's corner.
                        Canvas.SetTop(text, rectTop + 5);
                    }
                    else
                    {
                        // 要素が見つからない場合は新規に描画
                        RenderAppointment(row, appointment);
                    }
                }
            }
        }

        // データをファイルに保存するメソッド
        private void SaveData()
        {
            // 日付が未選択の場合は保存しない
            if (_selectedDate == default(DateTime)) return;

            // Any exception from loading, serializing or the file steps is caught below, shown to
            // the user, and leaves the unsaved flag set.
            try
            {
                // バックアップファイル名を定義
                string tempPath = _currentFilePath + ".tmp";
                // New content goes to .tmp and the current file is copied to .bak. After the swap,
                // .bak is renamed to .bak.old, so a successful save leaves the previous version in
                // .bak.old and no .bak file.
                string backupPath0 = _currentFilePath + ".bak";

                // 既存のファイルデータを読み込む
                var shiftData = ShiftDataManager.LoadShiftDataFile(_currentFilePath) ?? new ShiftDataFile();


                // モードに応じてデータを更新
                if (_isStaffMode)
                {
                    // The loaded file, or a new ShiftDataFile when loading yields null, is merged
                    // rather than replaced, so dates outside the month or day on screen keep their
                    // entries. Month view first drops every key of the selected month, then
                    // rebuilds them.
                    if (_isMonthMode)
                    {
                        // 既存の月全体のデータを削除
                        int year = _selectedDate.Year;
                        int month = _selectedDate.Month;
                        // Keys are yyyy-MM-dd strings, so a prefix of the year, a dash and the
                        // two-digit month matches every day of that month; for example, month 3
                        // gives the year followed by "-03".
                        var keysToRemove = shiftData.DailyEntries.Keys
                            .Where(k => k.StartsWith($"{year}-{month:D2}"))
                            .ToList();

                        foreach (var key in keysToRemove)
                        {
                            shiftData.DailyEntries.Remove(key);
                        }

                        // 新しいデータを日付ごとに追加
                        foreach (var row in _timelineRows)
                        {
                            // Null rows, null collections and appointments missing a user or a
                            // staff member are skipped, so they drop out of the month's saved
                            // data.
                            if (row?.Appointments == null) continue;

                            foreach (var appointment in row.Appointments)
                            {
                                if (appointment?.User == null || appointment?.Staff == null) continue;

                                // Entries are grouped by the appointment's own Day, not by the
                                // selected date.
                                DateTime date = appointment.Day.Date;
                                string dateKey = date.ToString("yyyy-MM-dd");

                                // 同じ月のデータのみ保存
                                if (date.Year == year && date.Month == month)
                                {
                                    // A date's list is created on first use, so days without
                                    // appointments get no key.
                                    if (!shiftData.DailyEntries.ContainsKey(dateKey))
                                    {
                                        shiftData.DailyEntries[dateKey] = new List<ShiftEntry>();
                                    }

                                    // Times are saved as HH:mm and colours in their string form;
                                    // the date is kept only in Day.
                                    shiftData.DailyEntries[dateKey].Add(new ShiftEntry
                                    {
                                        RowId = appointment.User.UserID,
                                        StaffRowId = appointment.Staff.StaffID,
                                        User = appointment.User,
                                        Staff = appointment.Staff,
                                        Day = appointment.Day,
                                        StartTime = appointment.StartTime.ToString("HH:mm"),
                                        EndTime = appointment.EndTime.ToString("HH:mm"),
                                        ActualUserColor = appointment.ActualUserColor.ToString(),
                                        ActualStaffColor = appointment.ActualStaffColor.ToString(),
                                        Notes = appointment.Notes
                                    });
                                }
                            }
                        }
                    }
                    else
                    {
                        // 通常の日データとして保存
                        string currentDate = _selectedDate.ToString("yyyy-MM-dd");
                        // Day view replaces only the selected date's key, filing the appointments
                        // of all rows under that date whatever their Day value.
                        shiftData.DailyEntries[currentDate] = _timelineRows
                            .Where(row => row?.Appointments != null)
                            .SelectMany(row => row.Appointments
                                .Where(app => app?.User != null && app?.Staff != null)
                                .Select(app => new ShiftEntry
                                {
                                    RowId = app.User.UserID,
                                    StaffRowId = app.Staff.StaffID,
                                    User = app.User,
                                    Staff = app.Staff,
                                    Day = app.Day,
                                    StartTime = app.StartTime.ToString("HH:mm"),
                                    EndTime = app.EndTime.ToString("HH:mm"),
                                    ActualUserColor = app.ActualUserColor.ToString(),
                                    ActualStaffColor = app.ActualStaffColor.ToString(),
                                    Notes = app.Notes
                                }))
                            .ToList();
                    }
                }
                else // 利用者モード
                {
                    // 利用者モードの場合、行情報も保存
                    if (!_isMonthMode)
                    {
                        // User mode also rewrites the saved row list in day view. Each row is
                        // stored with its user and staff IDs (Guid.Empty when absent), its name,
                        // and its converted user and staff info.
                        shiftData.Rows = _timelineRows.Select(row => new TimelineRowInfo
                        {
                            RowId = row.User?.UserID ?? Guid.Empty,
                            StaffRowId = row.StaffInfo?.StaffID ?? Guid.Empty,
                            Name = row.Name,
                            User = row.User?.ToUserInfo(),
                            Staff = row.StaffInfo?.ToStaffInfo()
                        }).ToList();
                    }

                    // From here the month and day logic matches the staff-mode branch.
                    if (_isMonthMode)
                    {
                        // 既存の月全体のデータを削除
                        int year = _selectedDate.Year;
                        int month = _selectedDate.Month;
                        // Same month-prefix removal as in staff mode.
                        var keysToRemove = shiftData.DailyEntries.Keys
                            .Where(k => k.StartsWith($"{year}-{month:D2}"))
                            .ToList();

                        foreach (var key in keysToRemove)
                        {
                            shiftData.DailyEntries.Remove(key);
                        }

                        // 新しいデータを日付ごとに追加
                        foreach (var row in _timelineRows)
                        {
                            if (row?.Appointments == null) continue;

                            foreach (var appointment in row.Appointments)
                            {
                                // Appointments without both a user and a staff member are not
                                // saved.
                                if (appointment?.User == null || appointment?.Staff == null) continue;

                                DateTime date = appointment.Day.Date;
                                string dateKey = date.ToString("yyyy-MM-dd");

                                // 同じ月のデータのみ保存
                                if (date.Year == year && date.Month == month)
                                {
                                    // Lists are created per date on first use.
                                    if (!shiftData.DailyEntries.ContainsKey(dateKey))
                                    {
                                        shiftData.DailyEntries[dateKey] = new List<ShiftEntry>();
                                    }

                                    shiftData.DailyEntries[dateKey].Add(new ShiftEntry
                                    {
                                        RowId = appointment.User.UserID,
                                        StaffRowId = appointment.Staff.StaffID,
                                        User = appointment.User,
                                        Staff = appointment.Staff,
                                        Day = appointment.Day,
                                        StartTime = appointment.StartTime.ToString("HH:mm"),
                                        EndTime = appointment.EndTime.ToString("HH:mm"),
                                        ActualUserColor = appointment.ActualUserColor.ToString(),
                                        ActualStaffColor = appointment.ActualStaffColor.ToString(),
                                        Notes = appointment.Notes
                                    });
                                }
                            }
                        }
                    }
                    else
                    {
                        // 通常の日データとして保存
                        string currentDate = _selectedDate.ToString("yyyy-MM-dd");
                        // Every appointment goes under the selected date's key.
                        shiftData.DailyEntries[currentDate] = _timelineRows
                            .Where(row => row?.Appointments != null)
                            .SelectMany(row => row.Appointments
                                .Where(app => app?.User != null && app?.Staff != null)
                                .Select(app => new ShiftEntry
                                {
                                    RowId = app.User.UserID,
                                    StaffRowId = app.Staff.StaffID,
                                    User = app.User,
                                    Staff = app.Staff,
                                    Day = app.Day,
                                    StartTime = app.StartTime.ToString("HH:mm"),
                                    EndTime = app.EndTime.ToString("HH:mm"),
                                    ActualUserColor = app.ActualUserColor.ToString(),
                                    ActualStaffColor = app.ActualStaffColor.ToString(),
                                    Notes = app.Notes
                                }))
                            .ToList();
                    }
                }

                // 現在選択中の日の最終アクティブ日を更新する処理
                ShiftDataManager.UpdateLastActiveDates(shiftData, _timelineRows.ToList(), _selectedDate);

                // 一時ファイルに保存
                string json = JsonConvert.SerializeObject(shiftData, Newtonsoft.Json.Formatting.Indented);
                // Serialized with indentation; writing the temporary file first means a failure
                // here leaves the real file untouched.
                File.WriteAllText(tempPath, json);

                // バックアップとして現在のファイルをコピー
                if (File.Exists(_currentFilePath))
                {
                    // Overwrites any earlier .bak file.
                    File.Copy(_currentFilePath, backupPath0, true);
                }

                // 一時ファイルを正式なファイルに置き換え
                if (File.Exists(_currentFilePath))
                {
                    // File.Move throws when the destination already exists, so the current file is
                    // deleted before the temporary file takes its name.
                    File.Delete(_currentFilePath);
                }
                File.Move(tempPath, _currentFilePath);

                // 古いバックアップファイルの処理（世代管理）
                if (File.Exists(backupPath0))
                {
                    string backupPath1 = backupPath0 + ".old";
                    if (File.Exists(backupPath1))
                    {
                        File.Delete(backupPath1);
                    }
                    // Rotation keeps one older generation: the previous .bak.old is deleted and
                    // the fresh .bak takes its place.
                    File.Move(backupPath0, backupPath1);
                }
                // Reached only when every step above succeeded.
                _hasUnsavedChanges = false;  // 保存成功時に状態をリセット
            }
            catch (Exception ex)
            {
                // エラー情報をメッセージボックスで表示
                MessageBox.Show($"保存に失敗しました: {ex.Message}\n\n" +
                              $"スタックトレース:\n{ex.StackTrace}");
                // The message includes the stack trace, and the page stays marked as unsaved.
                _hasUnsavedChanges = true;  // 保存失敗時は状態を維持
            }
        }

        // 変更を検出するメソッド
        private void MarkDataAsChanged()
        {
            // SaveData resets this flag when a save succeeds.
            _hasUnsavedChanges = true;
            
            // 自動保存モードでない場合はタイトルに変更マーク
            if (!_isAutoSaveMode)
            {
                // Only in manual mode does the title gain the selected date and a trailing
                // asterisk; in auto-save mode OnDataChanged saves at once when a file path is set.
                this.Title = $"シフト管理 - {_selectedDate:yyyy年MM月dd日} *";
            }
        }

        // データ変更時に呼び出す共通メソッド
        private void OnDataChanged()
        {
            // The data is always marked first, so a failed auto-save leaves the flag set through
            // SaveData's catch block.
            MarkDataAsChanged();
            
            // 自動保存モードの場合は即座に保存
            if (_isAutoSaveMode && !string.IsNullOrEmpty(_currentFilePath))
            {
                // With auto-save on and a path set, every edit, delete and time-unit change
                // rewrites the whole file.
                SaveData();
            }
        }
    }
}
