/*
 * Holds one user for WPF binding and Newtonsoft.Json storage: IsSortMode, IsHidden and
 * LastActiveDate raise PropertyChanged, while the other setters notify no one. The JsonIgnore
 * properties are recomputed on every read from Color, TimeSlots, Memo and IsExpanded, and they are
 * left out of the JSON. ToUserInfo copies the names, gender, memo, the color as text and the last
 * active date. It leaves out UserID, TimeSlots, IsHidden and IsRemoved.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Newtonsoft.Json;

namespace V_Shift
{
    // 利用者（Employee の対）
    [Serializable]
    public class User : INotifyPropertyChanged, INamedItem
    {
        public static readonly Guid InternalOtherUserId = new Guid("00000000-0000-0000-0000-000000000002");

        private bool _isSortMode;
        public bool IsSortMode
        {
            get => _isSortMode;
            set
            {
                if (_isSortMode != value)
                {
                    _isSortMode = value;
                    OnPropertyChanged(nameof(IsSortMode));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private DateTime? _lastActiveDate;

        public string FullName { get; set; }
        public string DisplayName { get; set; }
        public string Gender { get; set; }
        public string Memo { get; set; }
        public Color Color { get; set; }
        /// <summary>
        /// Each new instance draws a fresh Guid; when Newtonsoft.Json deserializes a record that
        /// carries a UserID, the stored value overwrites it.
        /// </summary>
        public Guid UserID { get; set; } = Guid.NewGuid();
        public DateTime? LastActiveDate
        {
            get => _lastActiveDate;
            // Unlike IsHidden and IsSortMode, this setter notifies even when the value is
            // unchanged.
            set { _lastActiveDate = value; OnPropertyChanged(nameof(LastActiveDate)); }
        }

        private bool _isHidden = false;
        public bool IsHidden
        {
            get => _isHidden;
            set { if (_isHidden != value) { _isHidden = value; OnPropertyChanged(nameof(IsHidden)); } }
        }

        public bool IsRemoved { get; set; } = false;
        public ObservableCollection<TimeSlot> TimeSlots { get; set; } = new ObservableCollection<TimeSlot>();

        // 一覧で行を開いているか（閉じている間は時間帯とメモを短く表示）
        public bool IsExpanded { get; set; }

        /// <summary>
        /// Builds a new brush on every read.
        /// </summary>
        [JsonIgnore]
        public SolidColorBrush ColorBrush => new SolidColorBrush(Color);

        [JsonIgnore]
        public string TimeSlotsDisplay => Shorten(TimeSlots?.Select(t => $"{t.StartTime:hh\\:mm}～{t.EndTime:hh\\:mm}").ToArray());

        /// <summary>
        /// Splits on '\n' only, so a memo with "\r\n" line ends keeps a trailing '\r' on each line.
        /// </summary>
        [JsonIgnore]
        public string MemoDisplay => Shorten(Memo?.Split('\n'));

        // 閉じている間は TimeSlotsConverter と同じく 3 行まで + "..."
        private string Shorten(string[] lines)
        {
            if (lines == null || lines.Length == 0)
                return string.Empty;
            // IsExpanded raises no PropertyChanged, so these display properties refresh only when
            // something else makes the binding read them again. Example: five lines while
            // collapsed give the first three followed by a line of ..., while three lines are
            // shown unchanged.
            if (IsExpanded || lines.Length <= 3)
                return string.Join("\n", lines);
            return string.Join("\n", lines.Take(3)) + "\n...";
        }

        public User() { }

        public User(string fullName, string displayName, string gender, string memo, Color color)
        {
            FullName = fullName;
            DisplayName = displayName;
            Gender = gender;
            Memo = memo;
            Color = color;
        }

        public UserInfo ToUserInfo()
        {
            return new UserInfo
            {
                FullName = this.FullName,
                DisplayName = this.DisplayName,
                Gender = this.Gender,
                Memo = this.Memo,
                Color = this.Color.ToString(),
                LastActiveDate = this.LastActiveDate
            };
        }
    }
}
