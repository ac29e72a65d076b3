/*
 * Dialog for choosing shift-copy settings, bound to a ShiftCopyDialogViewModel that it creates and
 * exposes as ViewModel. The constructor wires OK and Cancel to DialogResult and fills the user and
 * staff lists from storage. Each list selection is copied into the view model as a new collection.
 * Excluded dates live in ViewModel.ExcludeDates and can be edited in two places, a Calendar
 * control and a custom month grid. Each of these redraws its own display from that collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using System.Windows.Media;

namespace V_Shift
{
    /// <summary>
    /// シフトコピー設定ダイアログ
    /// </summary>
    public partial class ShiftCopyDialog : Window
    {
        /// <summary>
        /// Private setter: only the constructor assigns it.
        /// </summary>
        public ShiftCopyDialogViewModel ViewModel { get; private set; }

        public ShiftCopyDialog()
        {
            InitializeComponent();
            ViewModel = new ShiftCopyDialogViewModel();
            this.DataContext = ViewModel;
            // Setting DialogResult on a window shown with ShowDialog closes it, and OK is enabled
            // only while ViewModel.CanOk is true.
            ViewModel.OkCommand = new RelayCommand(() => { this.DialogResult = true; }, () => ViewModel.CanOk);
            ViewModel.CancelCommand = new RelayCommand(() => { this.DialogResult = false; });

            // ユーザー・職員リスト初期化
            var users = UserManager.LoadUsers();
            // Each loaded user or staff member is wrapped with its FullName as the display Name
            // and the original object in Data.
            ViewModel.UserList.Clear();
            foreach (var u in users)
                ViewModel.UserList.Add(new UserOrStaffItem { Name = u.FullName, Data = u });
            var staffs = EmployeeManager.LoadEmployees();
            ViewModel.StaffList.Clear();
            foreach (var s in staffs)
                ViewModel.StaffList.Add(new UserOrStaffItem { Name = s.FullName, Data = s });
        }

        // カレンダーでの日付選択時にExcludeDatesを更新
        private void ExcludeDatesCalendar_SelectedDatesChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Events raised before the constructor assigns ViewModel are ignored.
            if (ViewModel != null)
            {
                var calendar = sender as System.Windows.Controls.Calendar;
                if (calendar == null) return;
                // SelectedDatesの増減を同期
                foreach (var date in e.AddedItems)
                {
                    // The Contains checks keep ExcludeDates free of duplicates and make removing
                    // an absent date harmless.
                    if (!ViewModel.ExcludeDates.Contains((DateTime)date))
                        ViewModel.ExcludeDates.Add((DateTime)date);
                }
                foreach (var date in e.RemovedItems)
                {
                    if (ViewModel.ExcludeDates.Contains((DateTime)date))
                        ViewModel.ExcludeDates.Remove((DateTime)date);
                }
                // DataContextから再バインド（再バインド中の変更通知で除外日が消えないようハンドラを外す）
                calendar.SelectedDatesChanged -= ExcludeDatesCalendar_SelectedDatesChanged;
                // Rebuilding from the collection makes the calendar show exactly ExcludeDates,
                // including dates added through the month grid.
                calendar.SelectedDates.Clear();
                foreach (var d in ViewModel.ExcludeDates)
                    calendar.SelectedDates.Add(d);
                calendar.SelectedDatesChanged += ExcludeDatesCalendar_SelectedDatesChanged;
            }
        }

        /// <summary>
        /// Each change replaces SelectedUsers with a new snapshot of the ListBox selection instead
        /// of editing the old collection, so the property setter runs every time.
        /// </summary>
        private void UserListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var vm = this.DataContext as ShiftCopyDialogViewModel;
            if (vm != null)
                vm.SelectedUsers = new ObservableCollection<UserOrStaffItem>(UserListBox.SelectedItems.Cast<UserOrStaffItem>());
        }

        private void StaffListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var vm = this.DataContext as ShiftCopyDialogViewModel;
            if (vm != null)
                vm.SelectedStaffs = new ObservableCollection<UserOrStaffItem>(StaffListBox.SelectedItems.Cast<UserOrStaffItem>());
        }

        /// <summary>
        /// Draws the grid once the window has loaded. It then redraws the grid whenever the view
        /// model reports a change to the year, the month or the ExcludeDates property.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            GenerateExcludeCalendar();
            // ViewModelの年月・除外日にイベント監視でGenerateExcludeCalendarを呼ぶ
            if (ViewModel != null)
            {
                ViewModel.PropertyChanged += (s, ev) =>
                {
                    if (ev.PropertyName == nameof(ViewModel.SelectedYear) ||
                        ev.PropertyName == nameof(ViewModel.SelectedMonth) ||
                        ev.PropertyName == nameof(ViewModel.ExcludeDates))
                    {
                        GenerateExcludeCalendar();
                    }
                };
            }
        }

        /// <summary>
        /// Rebuilds the month grid from scratch on each call. It clears the grid, adds firstDow
        /// empty Border cells, then adds one 36x36 button per day. For example, a month whose 1st
        /// falls on a Wednesday (DayOfWeek 3) gets three blank cells before the button for day 1.
        /// </summary>
        private void GenerateExcludeCalendar()
        {
            if (ViewModel == null) return;
            var grid = ExcludeCalendarGrid;
            grid.Children.Clear();
            int year = ViewModel.SelectedYear;
            int month = ViewModel.SelectedMonth;
            // A year or month of 0 leaves the grid empty; this check has to come before new
            // DateTime, which throws on 0.
            if (year == 0 || month == 0) return;
            var first = new DateTime(year, month, 1);
            int days = DateTime.DaysInMonth(year, month);
            int firstDow = (int)first.DayOfWeek; // 0=日曜
            for (int i = 0; i < firstDow; i++)
                grid.Children.Add(new Border()); // 空白セル
            for (int d = 1; d <= days; d++)
            {
                var date = new DateTime(year, month, d);
                // Excluded dates get a light red background and the rest are transparent;
                // FindResource throws if the named style is missing.
                var btn = new Button
                {
                    Content = d.ToString(),
                    Tag = date,
                    Margin = new Thickness(2),
                    Width = 36,
                    Height = 36,
                    Background = ViewModel.ExcludeDates.Contains(date) ? new SolidColorBrush(Color.FromRgb(255, 200, 200)) : System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Style = (Style)this.FindResource("GoogleCalendarButtonStyle")
                };
                // Each button captures its own date; a click toggles that date in ExcludeDates and
                // redraws the grid so the colour updates.
                btn.Click += (s, e) =>
                {
                    if (ViewModel.ExcludeDates.Contains(date))
                        ViewModel.ExcludeDates.Remove(date);
                    else
                        ViewModel.ExcludeDates.Add(date);
                    GenerateExcludeCalendar();
                };
                grid.Children.Add(btn);
            }
        }
    }
}
