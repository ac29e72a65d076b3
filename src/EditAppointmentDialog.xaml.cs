/*
 * A modal WPF window for creating or editing one schedule entry: the user picks a person from a
 * list of employees or of users (depending on the mode flag), or an "other" entry with a free
 * title, then a time range, notes and a color. The constructor loads the list, seeds the time
 * pickers and the person selection, and then builds the time-slot list, whose fixed entries come
 * from the chosen user's TimeSlots plus one editable custom entry. Selection handlers keep the
 * color button, the custom-title field and the slot list in step with each other. The OK button
 * snaps times to TimeUnitMinutes, validates order and days off, and then writes the public result
 * properties. The Delete button sets only IsDeleted. The time text-box handlers restrict typed and
 * pasted input and format it as HH:mm.
 */
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace V_Shift
{
    public partial class EditAppointmentDialog : Window
    {
        /// <summary>
        /// When true, the person list is filled with User records and the label switches to the
        /// user-name text; when false, it holds Employee records, filtered by days off.
        /// </summary>
        private bool _isStaffMode;
        /// <summary>
        /// The day the entry is for; when null, no employee is hidden by days off and the days-off
        /// conflict check in OkButton_Click is skipped.
        /// </summary>
        private DateTime? _selectedDate;
        /// <summary>
        /// The user passed to the constructor; InitializeTimeSlots reads its time slots only when
        /// not in staff mode, because in staff mode the combo box's current User is used instead.
        /// </summary>
        private User _selectedUser;
        public string AppointmentTitle { get; private set; }
        public string StartTime { get; private set; }
        public string EndTime { get; private set; }
        public string Notes { get; private set; }
        public string SelectedColor { get; private set; }
        /// <summary>
        /// These hold the original start and end strings from the constructor; CheckTimeSlotMatch
        /// compares them against the fixed slots in edit mode.
        /// </summary>
        public string ActualStartTime { get; set; }
        public string ActualEndTime { get; set; }
        public User SelectedUser { get; set; }
        public Employee SelectedStaff { get; set; }
        /// <summary>
        /// When true, the caller should treat the dialog as a delete request: DeleteButton_Click
        /// sets only this flag, so title, time and notes properties stay unset.
        /// </summary>
        public bool IsDeleted { get; private set; } = false;
        public bool IsEditMode { get; private set; } = false;

        // 選択されている色
        private SolidColorBrush _selectedColorBrush = new SolidColorBrush(Colors.LightBlue);

        // 初期選択時間スロットのインデックス
        private int _defaultTimeSlotIndex = 0;

        /// <summary>
        /// These act as the ItemsSource for EmployeeComboBox, and only one of them is filled,
        /// according to the mode; each ends with its "other" sentinel.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Employee> Employees { get; set; } = new System.Collections.ObjectModel.ObservableCollection<Employee>();
        public System.Collections.ObjectModel.ObservableCollection<User> Users { get; set; } = new System.Collections.ObjectModel.ObservableCollection<User>();

        // 「その他」オプション用の固定値
        private readonly Employee _employeeOtherOption = new Employee { FullName = "その他", DisplayName = "その他 (任意のタイトルを入力)", Color = Color.FromRgb(100, 100, 100) };
        /// <summary>
        /// Both "other" entries are sentinels recognised only by reference equality in the handlers
        /// and in OkButton_Click, so a loaded record with the same names is never mistaken for
        /// them.
        /// </summary>
        private readonly User _userOtherOption = new User { FullName = "その他", DisplayName = "その他 (任意のタイトルを入力)", Color = Color.FromRgb(100, 100, 100) };

        /// <summary>
        /// Minute granularity for the times, for example 15 to allow only :00, :15, :30 and :45. It
        /// must be positive, since it is used as a divisor and a modulus.
        /// </summary>
        private int _timeUnitMinutes = 1;
        public int TimeUnitMinutes
        {
            get { return _timeUnitMinutes; }
            set
            {
                // Refresh and re-snapping run only on a real change, so assigning the default of 1
                // in the constructor does nothing; that is why the constructor calls
                // UpdateTimeUnitInfoText explicitly afterwards.
                if (_timeUnitMinutes != value)
                {
                    _timeUnitMinutes = value;
                    UpdateTimeUnitInfoText();
                    AdjustExistingTimesToUnit();
                }
            }
        }

        // 既存の時刻を時間単位に合わせて調整
        private void AdjustExistingTimesToUnit()
        {
            // The start minute is rounded down and the end minute is rounded up to the unit, so
            // the range only ever widens; the date part is kept and seconds are zeroed. An empty
            // picker is left alone.
            if (StartTimePicker.SelectedTime is DateTime start)
            {
                int startMinute = start.Minute;
                if (startMinute % TimeUnitMinutes != 0)
                {
                    // Integer division floors the minute: with a unit of 15, a start of 09:07
                    // gives 7/15=0, so the start becomes 09:00.
                    int adjustedMinute = (startMinute / TimeUnitMinutes) * TimeUnitMinutes;
                    StartTimePicker.SelectedTime = new DateTime(start.Year, start.Month, start.Day, start.Hour, adjustedMinute, 0);
                }
            }

            if (EndTimePicker.SelectedTime is DateTime end)
            {
                int endMinute = end.Minute;
                if (endMinute % TimeUnitMinutes != 0)
                {
                    // This is ceiling division: with a unit of 15 and an end of 10:50,
                    // (50+14)/15=4 and 4*15=60, which rolls over to 11:00 below.
                    int adjustedMinute = ((endMinute + TimeUnitMinutes - 1) / TimeUnitMinutes) * TimeUnitMinutes;
                    int endHour = end.Hour;
                    // A minute of 60 cannot be stored, so it rolls into the next hour. At hour 23
                    // there is no next hour, so the end is floored instead: 23:50 with a unit of
                    // 15 becomes 23:45.
                    if (adjustedMinute >= 60)
                    {
                        if (endHour < 23)
                        {
                            endHour++;
                            adjustedMinute = 0;
                        }
                        else
                        {
                            adjustedMinute = (endMinute / TimeUnitMinutes) * TimeUnitMinutes;
                        }
                    }
                    EndTimePicker.SelectedTime = new DateTime(end.Year, end.Month, end.Day, endHour, adjustedMinute, 0);
                }
            }
        }

        /// <summary>
        /// This is one entry of the time-slot combo box. A fixed entry carries preset start and end
        /// strings, and the single IsCustom entry carries the times the pickers should show when
        /// the user chooses to type their own times.
        /// </summary>
        public class TimeSlotItem
        {
            public string DisplayText { get; set; }
            public string StartTimeString { get; set; }
            public string EndTimeString { get; set; }
            public bool IsCustom { get; set; }
            public override string ToString() => IsCustom ? DisplayText : StartTimeString + "～" + EndTimeString;
            public TimeSlotItem(string displayText, string start, string end, bool isCustom)
            { DisplayText = displayText; StartTimeString = start; EndTimeString = end; IsCustom = isCustom; }
        }
        /// <summary>
        /// The same instance stays bound as TimeSlotComboBox.ItemsSource; InitializeTimeSlots
        /// clears and refills it rather than replacing it.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<TimeSlotItem> _timeSlotItems = new System.Collections.ObjectModel.ObservableCollection<TimeSlotItem>();
        /// <summary>
        /// The times arrive as strings that TimeSpan.TryParse can read, such as "09:30"; an
        /// unparsable string leaves the matching picker empty. Order matters here: the list is
        /// loaded before the selection is applied, and the pickers are seeded before the combo box
        /// selection changes, because the selection handler in staff mode reads the picker times to
        /// rebuild the slots.
        /// </summary>
        public EditAppointmentDialog(string startTime, string endTime, string title = "", string notes = "", string actualUserColor = "LightGreen", string actualStaffColor = "LightGreen", bool isEditMode = false, int timeUnitMinutes = 1, User selectedUser = null, Employee selectedStaff = null, bool isStaffMode = false, int defaultTimeSlot = 0, DateTime? selectedDate = null)
        {
            InitializeComponent();

            _isStaffMode = isStaffMode;
            _selectedDate = selectedDate;

            // モードによってラベルとコンボボックスの内容を切り替え
            if (_isStaffMode)
            {
                StaffOrEmployeeLabel.Text = "利用者名:";
            }
            else
            {
                StaffOrEmployeeLabel.Text = "職員名:";
            }

            _selectedUser = selectedUser;
            ActualStartTime = startTime;
            ActualEndTime = endTime;
            _defaultTimeSlotIndex = defaultTimeSlot;
            System.Diagnostics.Debug.WriteLine($"Default Time Slot Index: {_defaultTimeSlotIndex}");
            // データ読み込み
            if (isStaffMode)
            {
                // This fills Users or Employees and binds the combo box; it must run before the
                // lookups below that search these collections.
                LoadUsersInsteadOfEmployees();
            }
            else
            {
                LoadEmployees();
            }

            // モードに応じて選択
            if (isStaffMode)
            {
                SelectedUser = selectedUser;
            }
            else
            {
                SelectedStaff = selectedStaff;
            }

            // 時間単位情報テキストの設定
            TimeUnitMinutes = timeUnitMinutes;
            // This call is needed because the property setter skips the refresh when the value
            // equals the current one.
            UpdateTimeUnitInfoText();

            // Timepickerに初期値を設定
            StartTimePicker.SelectedTime = TimeSpan.TryParse(startTime, out TimeSpan parsedStartTime) ? DateTime.Today.Add(parsedStartTime) : (DateTime?)null;
            // Picker values are placed on today's date; only their time of day is used later.
            EndTimePicker.SelectedTime = TimeSpan.TryParse(endTime, out TimeSpan parsedEndTime) ? DateTime.Today.Add(parsedEndTime) : (DateTime?)null;

            // 編集モードの設定
            IsEditMode = isEditMode;
            // The Delete button exists only when editing an existing entry.
            DeleteButton.Visibility = isEditMode ? Visibility.Visible : Visibility.Collapsed;

            // その他の初期値設定
            NotesTextBox.Text = notes;

            // 渡された色を選択
            Color userColor = (Color)ColorConverter.ConvertFromString(actualUserColor);
            // This is a provisional color taken from the constructor argument; it is replaced
            // below when the person is found in the list, and the selection handler may replace it
            // again.
            _selectedColorBrush = new SolidColorBrush(userColor);
            ColorPickerButton.Background = _selectedColorBrush;

            if (_isStaffMode)
            {
                if (selectedUser != null)
                {
                    User user = Users.FirstOrDefault(u => u.UserID == selectedUser.UserID);
                    // Setting SelectedItem raises EmployeeComboBox_SelectionChanged. If the user
                    // is not in the loaded list, the "other" entry is selected instead, which
                    // reveals the custom-title field.
                    EmployeeComboBox.SelectedItem = user ?? _userOtherOption ?? null;

                    if (user != null)
                    {
                        _selectedColorBrush = new SolidColorBrush(user.Color);
                        ColorPickerButton.Background = _selectedColorBrush;
                    }
                }
                else
                {
                    // With no preselected user, the first list entry is chosen. If the database
                    // returned nobody, that entry is the "other" sentinel, which still counts as a
                    // User and so passes the color check.
                    EmployeeComboBox.SelectedIndex = 0;
                    if (Users.Count > 0 && EmployeeComboBox.SelectedItem is User selectedUserItem)
                    {
                        _selectedColorBrush = new SolidColorBrush(selectedUserItem.Color);
                        ColorPickerButton.Background = _selectedColorBrush;
                    }
                }
            }
            else
            {
                if (selectedStaff != null)
                {
                    Employee employee = Employees.FirstOrDefault(e => e.StaffID == selectedStaff.StaffID);
                    EmployeeComboBox.SelectedItem = employee ?? _employeeOtherOption ?? null;

                    if (employee != null)
                    {
                        _selectedColorBrush = new SolidColorBrush(employee.Color);
                        ColorPickerButton.Background = _selectedColorBrush;
                    }
                }
                else
                {
                    EmployeeComboBox.SelectedIndex = 0;
                    if (Employees.Count > 0 && EmployeeComboBox.SelectedItem is Employee selectedEmployee)
                    {
                        _selectedColorBrush = new SolidColorBrush(selectedEmployee.Color);
                        ColorPickerButton.Background = _selectedColorBrush;
                    }
                }
            }
            // The pickers are snapped to the unit before the slot list is built.
            // InitializeTimeSlots is given the raw constructor strings, so the custom entry keeps
            // the unsnapped times, and selecting it later restores those times.
            AdjustExistingTimesToUnit();
            InitializeTimeSlots(startTime, endTime);
            // --- アクティブな行と時間が一致するかチェックして選択 ---
            CheckTimeSlotMatch();
        }
        // 職員リスト読み込み
        private void LoadEmployees()
        {
            // Employees are read from EmployeeManager. For a selected date, anyone whose first
            // schedule on that date is a full day off is skipped, while half-day and custom
            // time-off staff stay in the list.
            try
            {
                Employees.Clear();

                // EmployeeManagerからデータを読み込む
                List<Employee> dbEmployees = EmployeeManager.LoadEmployees();

                // 選択された日付がある場合は、休みの職員を除外
                if (_selectedDate.HasValue)
                {
                    foreach (var staff in dbEmployees)
                    {
                        // One schedule lookup runs per employee. Only the first schedule whose
                        // date matches is considered, so a second entry on the same day is
                        // ignored.
                        var schedules = EmployeeScheduleManager.GetSchedulesForStaff(staff.StaffID.ToString());
                        var selectedDateSchedule = schedules.FirstOrDefault(s =>
                            s.Date.Date == _selectedDate.Value.Date);

                        // 全休の場合は除外
                        if (selectedDateSchedule != null &&
                            selectedDateSchedule.ScheduleType == EmployeeSchedulePage.ScheduleType.FullDayOff)
                        {
                            continue; // この職員は除外
                        }

                        // 半休や勤務可能職員は表示
                        Employees.Add(staff);
                    }
                }
                else
                {
                    // 日付が選択されていない場合は全員表示
                    foreach (Employee staff in dbEmployees)
                    {
                        Employees.Add(staff);
                    }
                }

                // 「その他」（任意のタイトル入力）を末尾に追加
                Employees.Add(_employeeOtherOption);

                // Bindings use DisplayName, which for the sentinel reads as an "other, enter any
                // title" choice.
                EmployeeComboBox.ItemsSource = Employees;
                EmployeeComboBox.DisplayMemberPath = "DisplayName";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"職員リストの読み込み中にエラーが発生しました: {ex.Message}");
                // On any failure a message box is shown and a red placeholder record is appended,
                // so the collection is not left without an entry.
                Employees.Add(new Employee("システムエラー", "エラー", "エラー", "エラー", "エラー", Colors.Red));
            }
        }
        /// <summary>
        /// This is the staff-mode counterpart of LoadEmployees: every user is listed with no
        /// days-off filtering, and the list ends with the "other" sentinel.
        /// </summary>
        private void LoadUsersInsteadOfEmployees()
        {
            try
            {
                Users.Clear();

                // UserManagerからデータを読み込む
                List<User> dbUsers = UserManager.LoadUsers();

                foreach (User user in dbUsers)
                {
                    Users.Add(user);
                }

                // 「その他」（任意のタイトル入力）を末尾に追加
                Users.Add(_userOtherOption);

                EmployeeComboBox.ItemsSource = Users;
                EmployeeComboBox.DisplayMemberPath = "DisplayName";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"利用者リストの読み込み中にエラーが発生しました: {ex.Message}");
                Users.Add(new User("システムエラー", "エラー", "エラー", "エラー", Colors.Red));
            }
        }
        /// <summary>
        /// This handler keeps the color button and the custom-title field in line with the chosen
        /// entry. The "other" sentinel shows the title field and leaves SelectedStaff or
        /// SelectedUser untouched; a real entry hides the field and records the choice.
        /// </summary>
        private void EmployeeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 職員モードの場合
            if (EmployeeComboBox.SelectedItem is Employee employee)
            {
                // 「その他」が選択された場合
                if (object.ReferenceEquals(employee, _employeeOtherOption))
                {
                    // タイトル入力欄を表示
                    CustomTitleLabel.Visibility = Visibility.Visible;
                    // The title field is shown only for the sentinel; OkButton_Click reads it only
                    // in that case.
                    CustomTitleBorder.Visibility = Visibility.Visible;

                    // タイトルが未入力なら空にする
                    if (string.IsNullOrEmpty(CustomTitleTextBox.Text))
                    {
                        CustomTitleTextBox.Text = "";
                    }

                    // 色は職員の色を選択する
                    _selectedColorBrush = new SolidColorBrush(employee.Color);
                    ColorPickerButton.Background = this._selectedColorBrush;
                    // A white foreground keeps the button text readable on the sentinel's dark
                    // gray.
                    ColorPickerButton.Foreground = Brushes.White;
                }
                else
                {
                    // タイトル入力欄を非表示
                    CustomTitleLabel.Visibility = Visibility.Collapsed;
                    CustomTitleBorder.Visibility = Visibility.Collapsed;

                    // 色は職員の色を選択する
                    _selectedColorBrush = new SolidColorBrush(employee.Color);
                    ColorPickerButton.Background = this._selectedColorBrush;

                    // 選択された職員を保存
                    this.SelectedStaff = employee;
                }
            }
            // ユーザーモードの場合
            else if (EmployeeComboBox.SelectedItem is User user)
            {
                // 「その他」が選択された場合
                if (object.ReferenceEquals(user, _userOtherOption))
                {
                    // タイトル入力欄を表示
                    CustomTitleLabel.Visibility = Visibility.Visible;
                    CustomTitleBorder.Visibility = Visibility.Visible;

                    // タイトルが未入力なら空にする
                    if (string.IsNullOrEmpty(CustomTitleTextBox.Text))
                    {
                        CustomTitleTextBox.Text = "";
                    }

                    // 色は選択された利用者の色を使用
                    _selectedColorBrush = new SolidColorBrush(user.Color);
                    ColorPickerButton.Background = this._selectedColorBrush;
                    ColorPickerButton.Foreground = Brushes.White;
                }
                else
                {
                    // タイトル入力欄を非表示
                    CustomTitleLabel.Visibility = Visibility.Collapsed;
                    CustomTitleBorder.Visibility = Visibility.Collapsed;

                    // 色は選択された利用者の色を使用
                    _selectedColorBrush = new SolidColorBrush(user.Color);
                    ColorPickerButton.Background = this._selectedColorBrush;

                    // 選択されたユーザーを保存
                    this.SelectedUser = user;
                }
                // 時間スロットも再初期化
                string start = StartTimePicker.SelectedTime?.ToString("HH\\:mm");
                // Only User entries own time slots, so only this branch rebuilds the slot list.
                // The current picker times, formatted as HH:mm, become the custom entry's times,
                // and an empty picker gives null.
                string end = EndTimePicker.SelectedTime?.ToString("HH\\:mm");
                InitializeTimeSlots(start, end);
            }
            // This re-applies the edit-mode slot choice after any rebuild; it has no effect
            // outside edit mode.
            CheckTimeSlotMatch();
        }

        /// <summary>
        /// Backspace or Delete with the whole text selected simply clears the box. When the caret
        /// touches the colon, the colon is removed together with one digit on each side, so the
        /// text never keeps a dangling separator.
        /// </summary>
        private void TimeTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            int cursorPos = textBox.CaretIndex;
            string text = textBox.Text;

            if (e.Key == Key.Back || e.Key == Key.Delete)
            {
                // This check is made first so a full selection is cleared in one keystroke, before
                // the colon logic can run.
                if (textBox.SelectionLength == textBox.Text.Length)
                {
                    textBox.Text = "";
                    e.Handled = true;
                    return;
                }
            }

            // Backspace/Deleteキーの処理
            if (e.Key == Key.Back || e.Key == Key.Delete)
            {
                if (string.IsNullOrEmpty(text))
                {
                    return;
                }

                // カーソル位置が「:」の直前/直後の場合
                if ((e.Key == Key.Back && cursorPos > 0 && text[cursorPos - 1] == ':') ||
                    (e.Key == Key.Delete && cursorPos < text.Length && text[cursorPos] == ':'))
                {
                    // 削除開始位置を特定
                    int deleteStart = (e.Key == Key.Back) ? cursorPos - 1 : cursorPos;

                    // For example, "12:34" with the caret after the colon and Backspace pressed:
                    // deleteStart starts at 2, moves back to 1 for the '2', and the length grows
                    // to 3 to include the '3', so Remove(1,3) leaves "14".
                    int deleteLength = 1; // デフォルトは「:」を削除

                    // 「:」と前後の数字を削除する
                    if (deleteStart > 0 && char.IsDigit(text[deleteStart - 1]))
                    {
                        deleteStart--;
                        deleteLength++;
                    }
                    if (deleteStart + deleteLength < text.Length && char.IsDigit(text[deleteStart + deleteLength]))
                    {
                        deleteLength++;
                    }

                    // 指定範囲が有効かチェック
                    if (deleteStart >= 0 && deleteStart + deleteLength <= text.Length)
                    {
                        string newText = text.Remove(deleteStart, deleteLength);
                        textBox.Text = newText;

                        // The caret goes back to where the removed span began, clamped to the new
                        // length.
                        int safePos = deleteStart;
                        if (safePos < 0) safePos = 0;
                        if (safePos > newText.Length) safePos = newText.Length;

                        textBox.CaretIndex = safePos;
                        e.Handled = true;

                        TextChangedEventArgs changeArgs = new TextChangedEventArgs(
                            TextBoxBase.TextChangedEvent, UndoAction.None);
                        // Because the key was handled, a TextChanged event is raised by hand so
                        // that any handler listening for it runs again on the shortened text.
                        textBox.RaiseEvent(changeArgs);
                    }
                }
            }
        }

        /// <summary>
        /// A colon is inserted automatically after the first two digits of digit-only input. Text
        /// that already has a colon, or is empty, is left as it is.
        /// </summary>
        private void TimeTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            string text = textBox.Text;
            int cursorPos = textBox.CaretIndex;

            // 空、または「:」が含まれている場合は何もしない
            if (string.IsNullOrEmpty(text)) return;

            if (text.Contains(":"))
            {
                return;
            }

            // 数字のみで入力されたかチェック
            if (System.Text.RegularExpressions.Regex.IsMatch(text, "^\\d+$"))
            {
                // 4桁入力かチェック
                if (text.Length == 4)
                {
                    // For example, "0930" becomes "09:30" with the caret at the end.
                    textBox.Text = text.Substring(0, 2) + ":" + text.Substring(2, 2);
                    textBox.CaretIndex = textBox.Text.Length;
                }
                // 2桁以上入力された場合
                else if (text.Length >= 2)
                {
                    // 自動でコロンを挿入
                    string newText = text.Substring(0, 2) + ":" + text.Substring(2);
                    textBox.Text = newText;
                    // For example, "093" becomes "09:3". A caret at or past index 2 moves right by
                    // one to step over the inserted colon, and is clamped to the text length.
                    textBox.CaretIndex = Math.Min(cursorPos + (cursorPos >= 2 ? 1 : 0), newText.Length);
                }
            }
        }
        /// <summary>
        /// Typed input is limited to single digits and at most one colon; setting Handled to true
        /// rejects the character.
        /// </summary>
        private void TimeTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            TextBox textBox = (TextBox)sender;

            // 数字のチェック
            bool isDigit = System.Text.RegularExpressions.Regex.IsMatch(e.Text, "^\\d$");

            // コロンのチェック
            bool isColon = e.Text == ":";

            // コロンは1回だけ入力可能
            if (isColon)
            {
                // A second colon is rejected even when the existing one is part of the selection
                // being replaced.
                e.Handled = textBox.Text.Contains(":");
            }
            else
            {
                e.Handled = !isDigit;
            }
        }
        /// <summary>
        /// Pasted text is accepted only if it is a string of up to two digits, an optional colon
        /// and up to two more digits; "9:30" and "930" pass, while "12345" and non-text data are
        /// refused.
        /// </summary>
        private void TimeTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string text = (string)e.DataObject.GetData(typeof(string));

                // 数字とコロンのみを許可
                if (!System.Text.RegularExpressions.Regex.IsMatch(text, "^(\\d{0,2}:?\\d{0,2})$"))
                {
                    // Cancelling the command stops the paste entirely; the text is not filtered.
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

        // 時間単位情報テキストを更新
        private void UpdateTimeUnitInfoText()
        {
            // The note is shown on every update, and it reports the current unit in minutes.
            TimeUnitInfoText.Text = $"※時間は{TimeUnitMinutes}分単位で設定されます";
            TimeUnitInfoText.Visibility = Visibility.Visible;
        }

        // 予定を削除ボタンのクリックイベント
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // 削除フラグを設定
            IsDeleted = true;

            // ダイアログを閉じる
            DialogResult = true;
            // Setting DialogResult ends a modal dialog with a true result, so the caller must
            // check IsDeleted to tell a delete from a save.
            Close();
        }

        /// <summary>
        /// This builds and validates the result. A fixed slot overrides the pickers, then the title
        /// is resolved, times are snapped to the unit, the order is checked, and days off are
        /// checked for employees. Every failure or refusal returns early and leaves the dialog
        /// open; only full success sets DialogResult.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            TimeSlotItem selectedSlot = TimeSlotComboBox.SelectedItem as TimeSlotItem;

            // 定休時間選択時は強制的に開始/終了時間をセット
            if (selectedSlot != null && !selectedSlot.IsCustom)
            {
                // StartTimePicker/EndTimePickerをスロット時間にセット
                StartTimePicker.SelectedTime = TimeSpan.TryParse(selectedSlot.StartTimeString, out TimeSpan st) ? DateTime.Today.Add(st) : (DateTime?)null;
                EndTimePicker.SelectedTime = TimeSpan.TryParse(selectedSlot.EndTimeString, out TimeSpan et) ? DateTime.Today.Add(et) : (DateTime?)null;
            }

            // The title comes from the chosen entry's DisplayName, or, for an "other" sentinel,
            // from the custom text. A blank title, or no selection at all, gets the "no title"
            // placeholder.
            Employee employee = EmployeeComboBox.SelectedItem as Employee;
            if (employee != null)
            {
                if (object.ReferenceEquals(employee, _employeeOtherOption))
                {
                    AppointmentTitle = string.IsNullOrWhiteSpace(CustomTitleTextBox.Text) ? "（タイトルなし）" : CustomTitleTextBox.Text;
                }
                else
                {
                    AppointmentTitle = employee.DisplayName;
                }
            }
            else
            {
                // Userが選択された場合
                User user = EmployeeComboBox.SelectedItem as User;
                if (user != null)
                {
                    if (object.ReferenceEquals(user, _userOtherOption))
                    {
                        AppointmentTitle = string.IsNullOrWhiteSpace(CustomTitleTextBox.Text) ? "（タイトルなし）" : CustomTitleTextBox.Text;
                    }
                    else
                    {
                        AppointmentTitle = user.DisplayName;
                    }
                }
                else
                {
                    AppointmentTitle = "（タイトルなし）";
                }
            }

            // An empty picker stops the save with a warning; nothing else has been committed
            // except AppointmentTitle.
            DateTime? startTimeValue = StartTimePicker.SelectedTime;
            DateTime? endTimeValue = EndTimePicker.SelectedTime;

            // 値が有効化チェック
            if (startTimeValue == null)
            {
                MessageBox.Show("開始時刻が無効です。時刻を選択してください。", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (endTimeValue == null)
            {
                MessageBox.Show("終了時刻が無効です。時刻を選択してください。", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 時刻を解析
            TimeSpan startTimeSpan = startTimeValue.Value.TimeOfDay;
            TimeSpan endTimeSpan = endTimeValue.Value.TimeOfDay;
            int startHour = startTimeSpan.Hours;
            int startMinute = startTimeSpan.Minutes;
            int endHour = endTimeSpan.Hours;
            int endMinute = endTimeSpan.Minutes;

            // 時間単位のチェックと調整
            bool needsAdjustment = false;

            // 開始時間の調整
            if (startMinute % TimeUnitMinutes != 0)
            {
                // The start is floored and the user is told the new value: with a unit of 15,
                // 09:07 becomes 09:00.
                int adjustedMinute = (startMinute / TimeUnitMinutes) * TimeUnitMinutes;
                MessageBox.Show($"開始時刻は{TimeUnitMinutes}分単位で設定してください。{startHour:D2}:{adjustedMinute:D2}に調整されます。",
                    "時間単位エラー", MessageBoxButton.OK, MessageBoxImage.Information);
                startMinute = adjustedMinute;
                needsAdjustment = true;
            }

            // 終了時間の調整
            if (endMinute % TimeUnitMinutes != 0)
            {
                // The end is rounded up when possible: with a unit of 15, 10:50 floors to 45,
                // which is below 50 and before hour 23, so the ceiling is used and 60 rolls to
                // 11:00. At hour 23 the floored value is kept, so 23:50 becomes 23:45.
                int adjustedMinute = (endMinute / TimeUnitMinutes) * TimeUnitMinutes;
                if (adjustedMinute < endMinute && endHour < 23)
                {
                    adjustedMinute = ((endMinute + TimeUnitMinutes - 1) / TimeUnitMinutes) * TimeUnitMinutes;
                    if (adjustedMinute >= 60)
                    {
                        endHour++;
                        adjustedMinute = 0;
                    }
                }
                MessageBox.Show($"終了時刻は{TimeUnitMinutes}分単位で設定してください。{endHour:D2}:{adjustedMinute:D2}に調整されます。",
                    "時間単位エラー", MessageBoxButton.OK, MessageBoxImage.Information);
                endMinute = adjustedMinute;
                needsAdjustment = true;
            }

            // 時間が調整された場合は値を更新
            if (needsAdjustment)
            {
                // The adjusted values are formatted and then re-parsed, which enforces the 0–23
                // hour and 0–59 minute range before a DateTime is built.
                if (!IsValidTime($"{startHour:D2}:{startMinute:D2}", out startHour, out startMinute) ||
                    !IsValidTime($"{endHour:D2}:{endMinute:D2}", out endHour, out endMinute))
                {
                    MessageBox.Show("時刻の調整後に無効な値が発生しました。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // A fixed dummy date means only the time of day is compared, so a range that crosses
            // midnight always fails the order check below.
            DateTime startDate = new DateTime(2000, 1, 1, startHour, startMinute, 0);
            DateTime endDate = new DateTime(2000, 1, 1, endHour, endMinute, 0);

            if (endDate <= startDate)
            {
                MessageBox.Show("終了時刻は開始時刻より後に設定してください。", "時間エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // 休み時間帯での重複チェック
            Employee selectedStaff = null;
            // The days-off check applies only to a real employee; the sentinel and User entries
            // skip it.
            if (EmployeeComboBox.SelectedItem is Employee employ && !ReferenceEquals(employ, _employeeOtherOption))
                selectedStaff = employ;

            if (selectedStaff != null && _selectedDate.HasValue)
            {
                var schedules = EmployeeScheduleManager.GetSchedulesForStaff(selectedStaff.StaffID.ToString());
                // The first schedule on the selected date decides the check, which matches the
                // filtering done in LoadEmployees.
                var scheduleForDay = schedules.FirstOrDefault(s => s.Date.Date == _selectedDate.Value.Date);

                if (scheduleForDay != null)
                {
                    bool hasConflict = false;
                    string conflictMessage = "";

                    if (scheduleForDay.ScheduleType == EmployeeSchedulePage.ScheduleType.MorningHalfOff)
                    {
                        // With a morning half-day off, any start before 12:00 counts as a
                        // conflict, even when the shift ends after noon.
                        DateTime afternoonStart = new DateTime(2000, 1, 1, 12, 0, 0);
                        if (startDate < afternoonStart)
                        {
                            hasConflict = true;
                            conflictMessage = "この職員は午前半休です。午前の時間帯にシフトを入れようとしています。";
                        }
                    }
                    else if (scheduleForDay.ScheduleType == EmployeeSchedulePage.ScheduleType.AfternoonHalfOff)
                    {
                        // The threshold is 12:01, so a shift ending exactly at 12:00 is allowed
                        // with an afternoon half-day off, while one ending at 12:01 or later
                        // conflicts.
                        DateTime afternoonStart = new DateTime(2000, 1, 1, 12, 1, 0);
                        if (endDate >= afternoonStart)
                        {
                            hasConflict = true;
                            conflictMessage = "この職員は午後半休です。午後の時間帯にシフトを入れようとしています。";
                        }
                    }
                    else if (scheduleForDay.ScheduleType == EmployeeSchedulePage.ScheduleType.CustomTimeOff)
                    {
                        if (scheduleForDay.StartTime.HasValue && scheduleForDay.EndTime.HasValue)
                        {
                            DateTime offStart = new DateTime(2000, 1, 1).Add(scheduleForDay.StartTime.Value);
                            DateTime offEnd = new DateTime(2000, 1, 1).Add(scheduleForDay.EndTime.Value);
                            System.Diagnostics.Debug.WriteLine($"[DEBUG] シフト: {startDate:HH:mm}-{endDate:HH:mm} 休み: {offStart:HH:mm}-{offEnd:HH:mm}");
                            // This is a half-open overlap test. A shift of 09:00–12:00 against
                            // time off of 12:00–13:00 gives 12:00 > 12:00 as false, so touching
                            // edges do not conflict, while a shift of 09:00–12:30 does.
                            if (startDate < offEnd && endDate > offStart)
                            {
                                hasConflict = true;
                                conflictMessage = $"この職員は{offStart:HH:mm}～{offEnd:HH:mm}で休みです。重複する時間帯にシフトを入れようとしています。";
                            }
                        }
                        else
                        {
                            System.Diagnostics.Debug.WriteLine($"[DEBUG] カスタム休みのStartTime/EndTimeがnull: Start={scheduleForDay.StartTime}, End={scheduleForDay.EndTime}");
                        }
                    }

                    if (hasConflict)
                    {
                        MessageBoxResult conflictResult = MessageBox.Show(
                            conflictMessage + "\n本当にこのまま登録しますか？",
                            "休み時間帯の警告",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning);

                        // A conflict is only a warning: answering Yes saves anyway, and any other
                        // answer keeps the dialog open.
                        if (conflictResult != MessageBoxResult.Yes)
                        {
                            return;
                        }
                    }
                }
            }

            // 調整された時間文字列を作成
            StartTime = $"{startHour:D2}:{startMinute:D2}";
            // The outputs are zero-padded 24-hour strings such as "09:00", built from the snapped
            // values and not from the pickers.
            EndTime = $"{endHour:D2}:{endMinute:D2}";
            Notes = NotesTextBox.Text;

            // 色情報の取得済みを確認
            if (_selectedColorBrush != null)
            {
                // Color.ToString gives the "#AARRGGBB" form; the named fallback is used only if
                // the brush is null.
                SelectedColor = _selectedColorBrush.Color.ToString();
            }
            else
            {
                SelectedColor = "LightBlue";
            }

            // A true DialogResult closes the modal window; the caller then reads the public
            // properties.
            DialogResult = true;
        }
        /// <summary>
        /// The accepted forms are a 1–2 digit hour, an optional ':' or '時' separator and an
        /// optional two-digit minute, so "7" gives 7:00 and "9時30" gives 9:30. The result is false
        /// on a shape mismatch or when a value is out of range, as with "25:00"; in that case hour
        /// keeps the parsed value rather than zero.
        /// </summary>
        private bool IsValidTime(string timeText, out int hour, out int minute)
        {
            hour = minute = 0;
            if (string.IsNullOrWhiteSpace(timeText)) return false;
            var match = Regex.Match(timeText, @"^(\d{1,2})[:時]?(\d{2})?$");
            if (!match.Success) return false;
            if (!int.TryParse(match.Groups[1].Value, out hour)) return false;
            minute = match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : 0;
            return hour >= 0 && hour <= 23 && minute >= 0 && minute <= 59;
        }
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // A false DialogResult closes the dialog; the output properties are not filled, apart
            // from SelectedColor if a color was picked.
            DialogResult = false;
        }

        // カラーピッカーボタンのクリック
        private void ColorPickerButton_Click(object sender, RoutedEventArgs e)
        {
            // The popup is closed again by ColorPicker_ColorSelected after a choice is made.
            ColorPickerPopup.IsOpen = true;
        }

        private void ColorPicker_ColorSelected(object sender, ColorPicker.ColorSelectedEventArgs e)
        {
            // 選択された色を反映
            Color selectedColor = e.SelectedColor;
            _selectedColorBrush = new SolidColorBrush(selectedColor);
            ColorPickerButton.Background = this._selectedColorBrush;
            // SelectedColor is set here right away, but OkButton_Click recomputes it from the
            // brush, so both paths give the same "#AARRGGBB" string.
            SelectedColor = selectedColor.ToString();

            ColorPickerPopup.IsOpen = false;
        }
        // 時間設定の初期化
        private void InitializeTimeSlots(string initialStartTime, string initialEndTime)
        {
            // The slot list is rebuilt: one fixed entry per TimeSlot of the relevant user,
            // followed by the custom entry carrying the given times. The selected index then
            // decides whether the time pickers are shown.
            _timeSlotItems.Clear();

            User selectedUser = null;
            // ユーザーモードでコンボボックスからUser選択時
            if (_isStaffMode && EmployeeComboBox.SelectedItem is User user && user != null)
            {
                selectedUser = user;
            }
            // 非ユーザーモードや初期値のみの場合
            else if (!_isStaffMode && _selectedUser != null)
            {
                selectedUser = _selectedUser;
            }

            bool hasTimeSlots = false;

            // Fixed slots exist only for a user with a non-empty TimeSlots list; employees never
            // provide slots here. The hh\:mm format reads the TimeSpan values as zero-padded hours
            // and minutes.
            if (selectedUser?.TimeSlots != null && selectedUser.TimeSlots.Count > 0)
            {
                hasTimeSlots = true;
                foreach (var slot in selectedUser.TimeSlots)
                {
                    _timeSlotItems.Add(new TimeSlotItem(
                        $"{slot.StartTime:hh\\:mm}～{slot.EndTime:hh\\:mm}",
                        slot.StartTime.ToString(@"hh\:mm"),
                        slot.EndTime.ToString(@"hh\:mm"),
                        false));
                }
            }
            // The custom entry is always present and always last, so the list is never empty.
            _timeSlotItems.Add(new TimeSlotItem("カスタム時間を設定", initialStartTime, initialEndTime, true));

            TimeSlotComboBox.ItemsSource = _timeSlotItems;
            TimeSlotComboBox.DisplayMemberPath = "DisplayText";

            // _defaultTimeSlotIndex による初期選択
            if (hasTimeSlots && _defaultTimeSlotIndex >= 0 && _defaultTimeSlotIndex < _timeSlotItems.Count)
            {
                // The requested default slot is selected, which also pushes its times into the
                // pickers via TimeSlotComboBox_SelectionChanged; the manual time inputs are then
                // hidden.
                TimeSlotComboBox.SelectedIndex = _defaultTimeSlotIndex;
                System.Diagnostics.Debug.WriteLine($"Selected Time Slot Index: {_defaultTimeSlotIndex}");

                StartTimeLabel.Visibility = Visibility.Collapsed;
                StartTimeBorder.Visibility = Visibility.Collapsed;
                EndTimeLabel.Visibility = Visibility.Collapsed;
                EndTimeBorder.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Without fixed slots, or with an out-of-range default, the custom entry is
                // selected and the manual time inputs are shown.
                TimeSlotComboBox.SelectedIndex = _timeSlotItems.Count - 1;
                StartTimeLabel.Visibility = Visibility.Visible;
                StartTimeBorder.Visibility = Visibility.Visible;
                EndTimeLabel.Visibility = Visibility.Visible;
                EndTimeBorder.Visibility = Visibility.Visible;
            }
        }

        // 時間スロット変更時のイベントハンドラ
        private void TimeSlotComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Choosing any entry copies its times into the pickers. The custom entry also shows
            // the manual inputs, while a fixed slot hides them and snaps the times to the unit.
            TimeSlotItem selectedSlot = TimeSlotComboBox.SelectedItem as TimeSlotItem;
            if (selectedSlot != null)
            {
                if (selectedSlot.IsCustom)
                {
                    StartTimeLabel.Visibility = Visibility.Visible;
                    StartTimeBorder.Visibility = Visibility.Visible;
                    EndTimeLabel.Visibility = Visibility.Visible;
                    EndTimeBorder.Visibility = Visibility.Visible;
                    StartTimePicker.SelectedTime = TimeSpan.TryParse(selectedSlot.StartTimeString, out var st) ? DateTime.Today.Add(st) : (DateTime?)null;
                    EndTimePicker.SelectedTime = TimeSpan.TryParse(selectedSlot.EndTimeString, out var et) ? DateTime.Today.Add(et) : (DateTime?)null;
                }
                else
                {
                    StartTimeLabel.Visibility = Visibility.Collapsed;
                    StartTimeBorder.Visibility = Visibility.Collapsed;
                    EndTimeLabel.Visibility = Visibility.Collapsed;
                    EndTimeBorder.Visibility = Visibility.Collapsed;
                    StartTimePicker.SelectedTime = TimeSpan.TryParse(selectedSlot.StartTimeString, out var st) ? DateTime.Today.Add(st) : (DateTime?)null;
                    EndTimePicker.SelectedTime = TimeSpan.TryParse(selectedSlot.EndTimeString, out var et) ? DateTime.Today.Add(et) : (DateTime?)null;

                    // Fixed slots may not sit on the unit grid: with a unit of 30, a slot of
                    // 09:10–10:40 becomes 09:00–11:00 in the pickers.
                    AdjustExistingTimesToUnit();
                }
            }
        }
        // アクティブな行に現在の編集時間が含まれている場合はそれを選択
        private void CheckTimeSlotMatch()
        {
            // This applies only in edit mode. Because the custom entry guarantees at least one
            // item, a default index of 0 is always in range, so exact-time matching runs only for
            // a negative or too-large index.
            if (!IsEditMode) return;

            // An in-range default index wins outright, even when it points at the custom entry.
            if (_defaultTimeSlotIndex >= 0 && _defaultTimeSlotIndex < _timeSlotItems.Count)
            {
                TimeSlotComboBox.SelectedIndex = _defaultTimeSlotIndex;
            }
            else if (string.IsNullOrEmpty(ActualStartTime) || string.IsNullOrEmpty(ActualEndTime))
            {
                TimeSlotComboBox.SelectedItem = _timeSlotItems.FirstOrDefault(s => s.IsCustom);
            }
            else
            {
                if (!TimeSpan.TryParse(ActualStartTime, out TimeSpan actualStart) ||
                    !TimeSpan.TryParse(ActualEndTime, out TimeSpan actualEnd))
                {
                    TimeSlotComboBox.SelectedItem = _timeSlotItems.FirstOrDefault(s => s.IsCustom);
                }
                else
                {
                    bool foundMatch = false;

                    foreach (var slot in _timeSlotItems)
                    {
                        if (!slot.IsCustom &&
                            TimeSpan.TryParse(slot.StartTimeString, out TimeSpan slotStart) &&
                            TimeSpan.TryParse(slot.EndTimeString, out TimeSpan slotEnd))
                        {
                            // Matching requires equality of both start and end; a slot that merely
                            // contains the original times does not match.
                            if (actualStart == slotStart && actualEnd == slotEnd)
                            {
                                TimeSlotComboBox.SelectedItem = slot;
                                foundMatch = true;
                                break;
                            }
                        }
                    }

                    if (!foundMatch)
                    {
                        TimeSlotComboBox.SelectedItem = _timeSlotItems.FirstOrDefault(s => s.IsCustom);
                        // With no matching slot, the original times are put back into the pickers,
                        // overriding whatever the custom entry's selection set.
                        StartTimePicker.SelectedTime = TimeSpan.TryParse(ActualStartTime, out TimeSpan customStart) ? DateTime.Today.Add(customStart) : (DateTime?)null;
                        EndTimePicker.SelectedTime = TimeSpan.TryParse(ActualEndTime, out TimeSpan customEnd) ? DateTime.Today.Add(customEnd) : (DateTime?)null;
                    }
                }
            }
        }
    }
}
