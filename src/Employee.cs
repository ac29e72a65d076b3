/*
 * Holds one staff member's details for display and JSON storage, with a per-instance map key and a
 * list of time slots. Only IsSortMode, IsHidden and LastActiveDate raise PropertyChanged, so bound
 * UI refreshes only for those. ToStaffInfo copies the descriptive fields into a StaffInfo.
 * CreateInternalOther builds a fixed gray "その他" entry that has its own StaffID.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Newtonsoft.Json;

namespace V_Shift
{
    [Serializable]
    public class Employee : INotifyPropertyChanged, INamedItem
    {
        /// <summary>
        /// Assigned as StaffID by CreateInternalOther, so that entry can be recognized by comparing
        /// StaffID with this value.
        /// </summary>
        public static readonly Guid InternalOtherStaffId = new Guid("00000000-0000-0000-0000-000000000001");

        private bool _isSortMode;
        public bool IsSortMode
        {
            get => _isSortMode;
            set
            {
                // Notifies only on a real change, so assigning the same value does not refresh
                // bindings.
                if (_isSortMode != value)
                {
                    _isSortMode = value;
                    OnPropertyChanged(nameof(IsSortMode));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no argument, CallerMemberName fills in the calling member's name, so a property
        /// setter can call this bare.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private DateTime? _lastActiveDate;

        /// <summary>
        /// Plain auto-properties send no change notification, so editing them does not update bound
        /// controls on its own.
        /// </summary>
        public string FullName { get; set; }
        public string DisplayName { get; set; }
        public string Gender { get; set; }
        public string Position { get; set; }
        public string ID { get; set; }
        public Color Color { get; set; }
        public System.Guid StaffID { get; set; }
        public DateTime? LastActiveDate
        {
            get => _lastActiveDate;
            // Unlike IsSortMode and IsHidden, this raises PropertyChanged on every assignment,
            // even when the value is unchanged.
            set { _lastActiveDate = value; OnPropertyChanged(nameof(LastActiveDate)); }
        }

        private bool _isHidden = false;
        public bool IsHidden
        {
            get => _isHidden;
            set { if (_isHidden != value) { _isHidden = value; OnPropertyChanged(nameof(IsHidden)); } }
        }

        /// <summary>
        /// A fresh Guid is made on every construction; Json.NET sets properties after the
        /// constructor runs, so a stored value replaces it.
        /// </summary>
        public Guid MappingId { get; set; } = Guid.NewGuid();
        public bool IsRemoved { get; set; } = false;
        public ObservableCollection<TimeSlot> TimeSlots { get; set; } = new ObservableCollection<TimeSlot>();

        /// <summary>
        /// Each read returns a new brush built from Color; JsonIgnore keeps it out of the saved
        /// JSON.
        /// </summary>
        [JsonIgnore]
        public SolidColorBrush ColorBrush => new SolidColorBrush(Color);

        public Employee() { }

        public Employee(string fullName, string displayName, string gender, string position, string id, Color color)
        {
            FullName = fullName;
            DisplayName = displayName;
            Gender = gender;
            Position = position;
            ID = id;
            Color = color;
        }

        /// <summary>
        /// StaffID, MappingId, IsHidden and TimeSlots are not copied, and Color becomes its string
        /// form, such as "#FF808080" for opaque gray.
        /// </summary>
        public StaffInfo ToStaffInfo()
        {
            return new StaffInfo
            {
                FullName = this.FullName,
                DisplayName = this.DisplayName,
                Gender = this.Gender,
                Position = this.Position,
                ID = this.ID,
                Color = this.Color.ToString(),
                LastActiveDate = this.LastActiveDate
            };
        }

        public static Employee CreateInternalOther()
        {
            return new Employee
            {
                FullName = "その他",
                DisplayName = "その他",
                Gender = null,
                Position = null,
                ID = null,
                Color = System.Windows.Media.Colors.Gray,
                StaffID = InternalOtherStaffId
            };
        }
    }
}
