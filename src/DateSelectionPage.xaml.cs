/*
 * Builds a month calendar of day buttons in a UniformGrid, with year and month combo boxes
 * covering five years either side of the current one. Picking a day stores it in SelectedDate,
 * whose setter rebuilds the grid and highlights the matching button. OK passes the date to the
 * callback and, when a date is set, navigates the shell to a MainPage for it. Cancel passes null
 * and returns to the StartupPage.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace V_Shift
{
    /// <summary>
    /// DateSelectionPage.xaml の相互作用ロジック
    /// </summary>
    public partial class DateSelectionPage : Page
    {
        private ShellWindow _shell;
        private Action<DateTime?> _onDateSelected;
        private DateTime? _selectedDate;
        /// <summary>
        /// Holds the button currently painted as selected; it is replaced whenever the grid is
        /// rebuilt with the selected day in view.
        /// </summary>
        private Button _lastSelectedButton;

        // 選択された日付
        public DateTime? SelectedDate
        {
            get => _selectedDate;
            // Every assignment, even of the same date, triggers a full rebuild of the visible
            // month.
            private set
            {
                _selectedDate = value;
                UpdateCalendarVisuals();
            }
        }

        public DateSelectionPage(ShellWindow shell, Action<DateTime?> onDateSelected)
        {
            InitializeComponent();
            _shell = shell;
            _onDateSelected = onDateSelected;
            // The combo boxes are filled before their SelectionChanged handlers are attached, so
            // setting their first selections does not trigger extra rebuilds.
            InitializeYearMonthComboBoxes();
            GenerateCalendar(DateTime.Now.Year, DateTime.Now.Month);
        }

        private void InitializeYearMonthComboBoxes()
        {
            // 年（現在の±5年）
            var currentYear = DateTime.Now.Year;
            for (int year = currentYear - 5; year <= currentYear + 5; year++)
            {
                YearComboBox.Items.Add(year);
            }
            YearComboBox.SelectedItem = currentYear;

            // 月（1-12）
            for (int month = 1; month <= 12; month++)
            {
                MonthComboBox.Items.Add(month);
            }
            MonthComboBox.SelectedItem = DateTime.Now.Month;

            // コンボボックスのイベントハンドラを追加
            YearComboBox.SelectionChanged += (s, e) => UpdateCalendar();
            MonthComboBox.SelectionChanged += (s, e) => UpdateCalendar();
        }

        private void UpdateCalendar()
        {
            // Both boxes need a selection; the casts rely on the items being the ints added in
            // InitializeYearMonthComboBoxes.
            if (YearComboBox.SelectedItem != null && MonthComboBox.SelectedItem != null)
            {
                GenerateCalendar((int)YearComboBox.SelectedItem, (int)MonthComboBox.SelectedItem);
            }
        }

        private void GenerateCalendar(int year, int month)
        {
            var calendarGrid = (UniformGrid)this.FindName("CalendarGrid");
            if (calendarGrid == null) return;
            calendarGrid.Children.Clear();

            DateTime firstDayOfMonth = new DateTime(year, month, 1);
            int daysInMonth = DateTime.DaysInMonth(year, month);
            // DayOfWeek counts from Sunday as 0, so a month starting on a Wednesday gets three
            // empty Borders before day 1, giving a Sunday-first layout.
            int startDayOfWeek = (int)firstDayOfMonth.DayOfWeek; // 0 (日) ～ 6 (土)

            // 月の最初の日の前に空白セルを追加
            for (int i = 0; i < startDayOfWeek; i++)
            {
                calendarGrid.Children.Add(new Border());
            }

            // 日付セルを追加
            for (int day = 1; day <= daysInMonth; day++)
            {
                var currentDate = new DateTime(year, month, day);
                var dayButton = new Button
                {
                    Content = day.ToString(),
                    Margin = new Thickness(2),
                    Tag = currentDate,
                    Width = 40,
                    Height = 40,
                    Style = (Style)FindResource("GoogleCalendarButtonStyle")
                };

                // 日曜と土曜を色分け
                switch (currentDate.DayOfWeek)
                {
                    case DayOfWeek.Sunday:
                        dayButton.Foreground = Brushes.Red;
                        break;
                    case DayOfWeek.Saturday:
                        dayButton.Foreground = Brushes.Blue;
                        break;
                    default:
                        dayButton.Foreground = Brushes.Black;
                        break;
                }

                // 今日の日付をハイライト
                if (currentDate.Date == DateTime.Today)
                {
                    // Today gets a pale background and bold text; if today is also the selected
                    // date, the selection colors below override the background.
                    dayButton.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#E8F0FE");
                    dayButton.FontWeight = FontWeights.Bold;
                }

                // 選択日付のハイライト
                if (SelectedDate.HasValue && SelectedDate.Value.Date == currentDate.Date)
                {
                    // Repainting the selection on every rebuild keeps the highlight when the user
                    // switches to another month and back.
                    dayButton.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#4285F4");
                    dayButton.Foreground = Brushes.White;
                    _lastSelectedButton = dayButton;
                }

                dayButton.Click += DayButton_Click;
                calendarGrid.Children.Add(dayButton);
            }
        }

        private void DayButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            SelectedDate = (DateTime)button.Tag;
        }

        private void UpdateCalendarVisuals()
        {
            // 以前選択されたボタンのスタイルをリセット
            if (_lastSelectedButton != null)
            {
                // When UpdateCalendar regenerates the grid, this button is among the children
                // removed.
                _lastSelectedButton.Background = Brushes.Transparent;
            }

            // Regenerating already paints the selected day if it lies in the shown month; the loop
            // below finds that same button again.
            UpdateCalendar(); // ビジュアル更新のために呼び出し

            // 新しく選択されたボタンを探してハイライト
            var calendarGrid = (System.Windows.Controls.Primitives.UniformGrid)this.FindName("CalendarGrid");
            // If the selected date is in another month no button matches, and the loop ends with
            // nothing highlighted.
            foreach (var child in calendarGrid.Children)
            {
                if (child is Button button &&
                    button.Tag is DateTime date &&
                    SelectedDate.HasValue &&
                    date.Date == SelectedDate.Value.Date)
                {
                    button.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#4285F4");
                    button.Foreground = Brushes.White;
                    _lastSelectedButton = button;
                    break;
                }
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The callback runs even with no date chosen, receiving null; navigation happens only
            // when a date exists.
            _onDateSelected?.Invoke(SelectedDate);
            if (SelectedDate.HasValue)
            {
                // MainPage receives the shell, the selected date and true; the other constructor
                // arguments are null.
                _shell.NavigateTo(new MainPage(_shell, null, SelectedDate, null, null, true));
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _onDateSelected?.Invoke(null);
            _shell.NavigateTo(new StartupPage(_shell));
        }
    }
}
