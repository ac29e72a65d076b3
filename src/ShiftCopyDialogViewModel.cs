/*
 * Holds the state of a dialog for copying shifts: a source date range, a target start date, a copy
 * mode, which users and staff take part, and a month calendar for picking excluded dates. The date
 * setters and the user-selection changes rerun Validate, which sets CanOk and refreshes whether
 * OkCommand is enabled. Changing the year or month rebuilds CalendarDays, marking cells from
 * ExcludeDates.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;

namespace V_Shift
{
    public class ShiftCopyDialogViewModel : BaseViewModel, INotifyPropertyChanged
    {
        public enum CopyModeType { ByWeekday, AsIs }

        public ShiftCopyDialogViewModel()
        {
            // Offers the previous, current and next year, so if the current year is Y the list is
            // Y-1, Y, Y+1.
            int year = DateTime.Now.Year;
            for (int y = year - 1; y <= year + 1; y++) Years.Add(y);
            for (int m = 1; m <= 12; m++) Months.Add(m);
            // SelectedYear is set before SelectedMonth, so its rebuild sees month 0 and returns
            // early; only the SelectedMonth assignment fills CalendarDays.
            SelectedYear = year;
            SelectedMonth = DateTime.Now.Month;
            // Whether the OK button is enabled comes only from CanOk, which Validate refreshes.
            OkCommand = new RelayCommand(() =>
            {
                // ここに処理を書くか、呼び出し側で実行
            },
            () => CanOk); // CanOkで制御
            // Adding or removing a selected user rechecks CanOk, once per change.
            SelectedUsers.CollectionChanged += (s, e) => Validate();
            // The first check passes with no users selected because IsAllUsers starts true.
            Validate();
        }
        public ObservableCollection<UserOrStaffItem> UserList { get; set; } = new ObservableCollection<UserOrStaffItem>();
        public ObservableCollection<UserOrStaffItem> StaffList { get; set; } = new ObservableCollection<UserOrStaffItem>();
        public ObservableCollection<UserOrStaffItem> SelectedUsers { get; set; } = new ObservableCollection<UserOrStaffItem>();
        public ObservableCollection<UserOrStaffItem> SelectedStaffs { get; set; } = new ObservableCollection<UserOrStaffItem>();
        public ObservableCollection<int> Years { get; set; } = new ObservableCollection<int>();
        public ObservableCollection<int> Months { get; set; } = new ObservableCollection<int>();
        /// <summary>
        /// Read only when the calendar is rebuilt, to set each cell's IsSelected.
        /// </summary>
        public ObservableCollection<DateTime> ExcludeDates { get; set; } = new ObservableCollection<DateTime>();
        /// <summary>
        /// Grid cells for one month, with blank leading cells first so each date falls under its
        /// weekday column.
        /// </summary>
        public ObservableCollection<CalendarDayViewModel> CalendarDays { get; set; } = new ObservableCollection<CalendarDayViewModel>();

        public DateTime SourceStartDate
        {
            get => _sourceStartDate;
            set { _sourceStartDate = value; OnPropertyChanged(nameof(SourceStartDate)); Validate(); }
        }
        public DateTime SourceEndDate
        {
            get => _sourceEndDate;
            set { _sourceEndDate = value; OnPropertyChanged(nameof(SourceEndDate)); Validate(); }
        }
        public DateTime TargetStartDate
        {
            get => _targetStartDate;
            set { _targetStartDate = value; OnPropertyChanged(nameof(TargetStartDate)); Validate(); }
        }
        /// <summary>
        /// Unlike the date setters, this doesn't rerun Validate, since CanOk doesn't depend on the
        /// mode.
        /// </summary>
        public CopyModeType CopyMode
        {
            get => _copyMode;
            set { _copyMode = value; OnPropertyChanged(nameof(CopyMode)); }
        }
        public int SelectedYear
        {
            get => _selectedYear;
            set
            {
                _selectedYear = value;
                OnPropertyChanged(nameof(SelectedYear));
                UpdateCalendarDays();
            }
        }
        public int SelectedMonth
        {
            get => _selectedMonth;
            set
            {
                _selectedMonth = value;
                OnPropertyChanged(nameof(SelectedMonth));
                UpdateCalendarDays();
            }
        }

        private DateTime _sourceStartDate = DateTime.Today;
        private DateTime _sourceEndDate = DateTime.Today;
        private DateTime _targetStartDate = DateTime.Today;
        private CopyModeType _copyMode = CopyModeType.ByWeekday;
        private int _selectedYear;
        private int _selectedMonth;

        /// <summary>
        /// Clears and refills the grid; a year or month of 0 leaves it empty, as happens in the
        /// constructor before the month is set.
        /// </summary>
        private void UpdateCalendarDays()
        {
            CalendarDays.Clear();
            if (SelectedYear == 0 || SelectedMonth == 0)
                return;
            var first = new DateTime(SelectedYear, SelectedMonth, 1);
            int days = DateTime.DaysInMonth(SelectedYear, SelectedMonth);
            // If the 1st is a Wednesday, firstDow is 3, so three blank cells precede day 1.
            int firstDow = (int)first.DayOfWeek; // 0=Sun, 6=Sat
            // 空白セル
            for (int i = 0; i < firstDow; i++)
                CalendarDays.Add(new CalendarDayViewModel { IsSelectable = false });
            for (int d = 1; d <= days; d++)
            {
                var date = new DateTime(SelectedYear, SelectedMonth, d);
                // DateTime equality compares the full value, so an excluded date with a time part
                // won't mark its cell.
                CalendarDays.Add(new CalendarDayViewModel
                {
                    Date = date,
                    Label = d.ToString(),
                    IsSelectable = true,
                    IsSelected = ExcludeDates.Contains(date)
                });
            }
        }

        private bool _copyMemo = true;
        private bool _isAllUsers = true;
        private bool _canOk = false;

        public ICommand CancelCommand { get; set; }

        public bool CopyMemo { get => _copyMemo; set { _copyMemo = value; OnPropertyChanged(nameof(CopyMemo)); } }
        public bool IsAllUsers
        {
            get => _isAllUsers;
            set
            {
                // Setting the same value does nothing, so SelectedUsers is not reset.
                if (_isAllUsers != value)
                {
                    _isAllUsers = value;
                    OnPropertyChanged(nameof(IsAllUsers));
                    OnPropertyChanged(nameof(IsSpecificUsers));
                    if (value)
                    {
                        // All-users mode copies every UserList entry into SelectedUsers; each Add
                        // fires CollectionChanged and so Validate.
                        SelectedUsers.Clear();
                        foreach (var u in UserList)
                            SelectedUsers.Add(u);
                    }
                    else
                    {
                        // Switching to specific users starts with an empty selection, which keeps
                        // CanOk false until someone is picked.
                        SelectedUsers.Clear();
                    }
                    Validate();
                }
            }
        }
        /// <summary>
        /// Writes go through IsAllUsers so the selection reset and validation happen in one place.
        /// </summary>
        public bool IsSpecificUsers { get => !_isAllUsers; set { IsAllUsers = !value; OnPropertyChanged(nameof(IsSpecificUsers)); } }

        public ICommand OkCommand { get; set; }

        //ダイアローグのOKボタンを押せるかどうかのフラグ
        public bool CanOk
        {
            get => _canOk;
            set { _canOk = value; OnPropertyChanged(nameof(CanOk)); }
        }

        private void Validate()
        {
            // A source start on the 10th with an end on the 9th gives false, and a TargetStartDate
            // equal to default(DateTime) also blocks OK; the command is then told to re-query
            // CanExecute.
            CanOk = (SourceStartDate <= SourceEndDate) &&
                     (TargetStartDate != default) &&
                     (IsAllUsers || (SelectedUsers != null && SelectedUsers.Count > 0));
            (OkCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the given name and does nothing when there are no
        /// subscribers.
        /// </summary>
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
    /// <summary>
    /// Pairs a display name with the object it stands for.
    /// </summary>
    public class UserOrStaffItem
    {
        public string Name { get; set; }   // 表示名
        public object Data { get; set; }   // User/Employee など
    }
    /// <summary>
    /// Leading blank cells keep Date at its default and Label null, with IsSelectable false.
    /// </summary>
    public class CalendarDayViewModel
    {
        public DateTime Date { get; set; }
        public string Label { get; set; }
        public bool IsSelectable { get; set; }
        public bool IsSelected { get; set; }
    }
}
