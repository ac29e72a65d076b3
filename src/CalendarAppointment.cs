/*
 * Holds one shift block on the timeline: the day, the start and end times, notes, the user and
 * staff colours, the row ids, and the linked User and Employee. Each setter raises PropertyChanged
 * so that WPF bindings pick up the change. The layout helpers turn the times into a horizontal
 * offset and a width, in the same units as the per-hour width passed in. OverlapsWith compares two
 * blocks' time ranges.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;

namespace V_Shift
{
    public class CalendarAppointment : INotifyPropertyChanged
    {
        // 基础时宽常量
        private const double BaseHourWidth = 55;

        /// <summary>
        /// The setters for these fields assign the value and raise PropertyChanged without
        /// comparing it to the old value, so setting the same value still fires the event.
        /// </summary>
        private DateTime _startTime;
        private DateTime _endTime;
        private string _notes;
        private Color _actualUserColor;
        private Color _actualStaffColor;
        private Guid _rowId;
        private Guid _staffRowId;
        private User _user;
        private Employee _staff;
        private DateTime _day;

        // 唯一ID，用于匹配ShiftEntry
        public Guid Id { get; set; } = Guid.NewGuid();

        public DateTime StartTime
        {
            get => _startTime;
            set
            {
                _startTime = value;
                OnPropertyChanged(nameof(StartTime));
            }
        }

        public DateTime EndTime
        {
            get => _endTime;
            set
            {
                _endTime = value;
                OnPropertyChanged(nameof(EndTime));
            }
        }

        // 日付（Day）と時刻を合わせた開始・終了日時
        public DateTime StartDateTime => Day.Date + StartTime.TimeOfDay;
        /// <summary>
        /// This and StartDateTime take Day's date plus only the time of day of EndTime or
        /// StartTime, so any date part those two carry is dropped. If EndTime's time is earlier
        /// than StartTime's, EndDateTime falls before StartDateTime on the same day. Both are
        /// computed on each read and raise no change event of their own.
        /// </summary>
        public DateTime EndDateTime => Day.Date + EndTime.TimeOfDay;

        public string Notes
        {
            get => _notes;
            set
            {
                _notes = value;
                OnPropertyChanged(nameof(Notes));
            }
        }

        public Color ActualUserColor
        {
            get => _actualUserColor;
            set
            {
                _actualUserColor = value;
                OnPropertyChanged(nameof(ActualUserColor));
            }
        }

        public Color ActualStaffColor
        {
            get => _actualStaffColor;
            set
            {
                _actualStaffColor = value;
                OnPropertyChanged(nameof(ActualStaffColor));
            }
        }

        public Guid RowId
        {
            get => _rowId;
            set
            {
                _rowId = value;
                OnPropertyChanged(nameof(RowId));
            }
        }

        public Guid StaffRowId
        {
            get => _staffRowId;
            set
            {
                _staffRowId = value;
                OnPropertyChanged(nameof(StaffRowId));
            }
        }

        // 关联对象
        public User User
        {
            get => _user;
            set
            {
                _user = value;
                OnPropertyChanged(nameof(User));
            }
        }

        public Employee Staff
        {
            get => _staff;
            set
            {
                _staff = value;
                OnPropertyChanged(nameof(Staff));
            }
        }

        public DateTime Day
        {
            get => _day;
            set
            {
                _day = value;
                OnPropertyChanged(nameof(Day));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the caller's name only when no argument is given; the setters
        /// here pass nameof explicitly.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null) => 
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        // 计算左侧位置
        public double CalculateLeftPosition(double hourWidth)
        {
            try
            {
                // 只考虑小时和分钟，忽略跨天情况
                double totalMinutes = StartTime.Hour * 60 + StartTime.Minute;
                // Uses only the hour and minute of StartTime. For example, 09:30 with hourWidth 55
                // gives 570 / 60 * 55 = 522.5; seconds and the date are ignored.
                return totalMinutes / 60.0 * hourWidth;
            }
            catch (Exception)
            {
                return 0;
            }
        }
        
        // 计算宽度
        public double CalculateWidth(double hourWidth)
        {
            try
            {
                TimeSpan duration = EndTime - StartTime;
                // Subtracts the full DateTime values, so here, unlike the left position, the dates
                // count. For example, 09:30 to 12:00 on the same date with hourWidth 55 gives 2.5
                // * 55 = 137.5, and an EndTime before StartTime gives a negative width.
                return duration.TotalHours * hourWidth;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public bool OverlapsWith(CalendarAppointment other)
        {
            // Strict comparisons on the full StartTime and EndTime, so a block ending at 10:00 and
            // one starting at 10:00 do not overlap; Day is not consulted.
            return StartTime < other.EndTime && other.StartTime < EndTime;
        }

        private int _overlapLevel;
        public int OverlapLevel
        {
            get => _overlapLevel;
            set
            {
                _overlapLevel = value;
                OnPropertyChanged(nameof(OverlapLevel));
            }
        }
    }
}
