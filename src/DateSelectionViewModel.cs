/*
 * Holds the state for a calendar picker as bindable collections and commands. Years spans five
 * years either side of the current one, Months runs 1 to 12, and CalendarDays is rebuilt whenever
 * the year or month changes. Selecting a day sets SelectedDate, and ConfirmCommand, enabled only
 * while a date is set, passes that date to the callback given at construction.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace V_Shift
{
    public class DateSelectionViewModel : INotifyPropertyChanged
    {
        private int _selectedYear;
        private int _selectedMonth;
        private DateTime? _selectedDate;
        private readonly Action<DateTime?> _onDateConfirmed;

        public ObservableCollection<int> Years { get; } = new ObservableCollection<int>();
        public ObservableCollection<int> Months { get; } = new ObservableCollection<int>();
        public ObservableCollection<CalendarDayItem> CalendarDays { get; } = new ObservableCollection<CalendarDayItem>();

        public int SelectedYear
        {
            get => _selectedYear;
            set
            {
                _selectedYear = value;
                OnPropertyChanged(nameof(SelectedYear));
                GenerateCalendar();
            }
        }

        public int SelectedMonth
        {
            get => _selectedMonth;
            set
            {
                _selectedMonth = value;
                OnPropertyChanged(nameof(SelectedMonth));
                GenerateCalendar();
            }
        }

        public DateTime? SelectedDate
        {
            get => _selectedDate;
            set
            {
                _selectedDate = value;
                OnPropertyChanged(nameof(SelectedDate));
            }
        }

        public ICommand SelectDateCommand { get; }
        public ICommand ConfirmCommand { get; }

        public DateSelectionViewModel(Action<DateTime?> onDateConfirmed)
        {
            _onDateConfirmed = onDateConfirmed;

            SelectDateCommand = new RelayCommand<DateTime>(date => SelectedDate = date, null);
            // CanExecute depends on SelectedDate, so OnPropertyChanged calls
            // RaiseCanExecuteChanged after every property change.
            ConfirmCommand = new RelayCommand(() => _onDateConfirmed?.Invoke(SelectedDate), () => SelectedDate.HasValue);

            var currentYear = DateTime.Now.Year;
            for (int year = currentYear - 5; year <= currentYear + 5; year++)
                Years.Add(year);

            for (int month = 1; month <= 12; month++)
                Months.Add(month);

            // Setting the year first builds with the month still 0, which GenerateCalendar
            // rejects; setting the month then builds the real calendar.
            SelectedYear = currentYear;
            SelectedMonth = DateTime.Now.Month;
        }

        private void GenerateCalendar()
        {
            CalendarDays.Clear();

            // Clearing first means an out-of-range year or month leaves an empty calendar instead
            // of the previous month.
            if (SelectedYear <= 0 || SelectedMonth <= 0 || SelectedMonth > 12)
                return;

            try
            {
                // A year above 9999 passes the guard but makes this constructor throw; the catch
                // below then leaves the calendar empty.
                var firstDayOfMonth = new DateTime(SelectedYear, SelectedMonth, 1);
                var daysInMonth = DateTime.DaysInMonth(SelectedYear, SelectedMonth);

                // One blank item per weekday before the 1st, counted from Sunday, shifts day 1
                // into its column; blank items have IsSelectable false and the default Date.
                int startDayOfWeek = (int)firstDayOfMonth.DayOfWeek;
                for (int i = 0; i < startDayOfWeek; i++)
                    CalendarDays.Add(new CalendarDayItem { IsSelectable = false }); // 空白セル

                for (int day = 1; day <= daysInMonth; day++)
                {
                    var currentDate = new DateTime(SelectedYear, SelectedMonth, day);
                    CalendarDays.Add(new CalendarDayItem
                    {
                        Date = currentDate,
                        Label = day.ToString(),
                        IsSelectable = true
                    });
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                // 無効な年/月は無視
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            (ConfirmCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// One calendar cell; blank cells keep Date at its default and Label null.
    /// </summary>
    public class CalendarDayItem
    {
        public DateTime Date { get; set; }       // 実際の日付
        public string Label { get; set; }   // 表示用テキスト（例: "8"）
        public bool IsSelectable { get; set; } // クリック可能かどうか
    }
}
