/*
 * One horizontal lane of the timeline. It holds an id, a label, an optional User and Employee, the
 * appointments placed on it, and drawing settings for its height and separator line. Id, IsLastRow
 * and IsVisible raise PropertyChanged only when the value actually changes; Name, User, RowHeight
 * and StaffInfo raise it on every set. GetDisplayColor and GetDisplayId check the User first, then
 * the Employee, then fall back to a default.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;

namespace V_Shift
{
    public class TimelineRow : INotifyPropertyChanged
    {
        private Guid _id;
        private string _name;
        private User _user;
        private Employee _staffInfo;  // 员工信息
        private bool _isLastRow;

        public Guid Id
        {
            get => _id;
            set
            {
                if (_id != value)
                {
                    _id = value;
                    OnPropertyChanged(nameof(Id));
                }
            }
        }

        // 员工名
        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        // 用户信息
        public User User
        {
            get => _user;
            set
            {
                _user = value;
                OnPropertyChanged(nameof(User));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Starts at 60; the setter raises the event even when the height is unchanged.
        /// </summary>
        private double _rowHeight = 60;
        public double RowHeight
        {
            get => _rowHeight;
            set
            {
                _rowHeight = value;
                OnPropertyChanged(nameof(RowHeight));
            }
        }

        /// <summary>
        /// Mirrors RowHeight and raises no change event of its own.
        /// </summary>
        public double TotalRowHeight => RowHeight;

        // 逻辑属性：当前展示信息
        public Employee StaffInfo
        {
            get => _staffInfo;
            set
            {
                _staffInfo = value;
                OnPropertyChanged(nameof(StaffInfo));
            }
        }

        /// <summary>
        /// Created once and never replaced, so anything observing this collection keeps seeing the
        /// same instance; adds and removes raise CollectionChanged.
        /// </summary>
        public ObservableCollection<CalendarAppointment> Appointments { get; } = new ObservableCollection<CalendarAppointment>();

        /// <summary>
        /// These are plain auto-properties, so changing them after binding raises no change event.
        /// </summary>
        public Brush LineBrush { get; set; } = Brushes.LightGray;
        public double LineThickness { get; set; } = 1;

        public bool IsLastRow
        {
            get => _isLastRow;
            set
            {
                if (_isLastRow != value)
                {
                    _isLastRow = value;
                    OnPropertyChanged(nameof(IsLastRow));
                }
            }
        }

        private bool _isVisible = true;
        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (_isVisible != value)
                {
                    _isVisible = value;
                    OnPropertyChanged(nameof(IsVisible));
                }
            }
        }

        // 获取显示颜色的方法
        public Color GetDisplayColor()
        {
            // A row with both a User and an Employee takes the User's colour.
            if (User != null) return User.Color;
            if (StaffInfo != null) return StaffInfo.Color;
            return Colors.LightGray;
        }

        // 获取关联ID的方法（兼容UserId和StaffId）
        public Guid GetDisplayId()
        {
            if (User != null) return User.UserID;
            if (StaffInfo != null) return StaffInfo.StaffID;
            // With neither a User nor an Employee, the row's own Id is returned.
            return Id; 
        }
    }
}
