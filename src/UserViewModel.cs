/*
 * Keeps an observable list of users plus a reorder-mode flag for data binding. Only the flag
 * raises PropertyChanged, and only when its value really changes. MoveUser and UpdateUser change
 * the list in place by removing and then inserting, so bound views get collection-change
 * notifications.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace V_Shift
{
    public class UserViewModel : INotifyPropertyChanged
    {
        private ObservableCollection<User> _users = new ObservableCollection<User>();
        private bool _isReorderMode;

        public bool IsReorderMode
        {
            get => _isReorderMode;
            set
            {
                if (_isReorderMode != value)
                {
                    _isReorderMode = value;
                    OnPropertyChanged(nameof(IsReorderMode));
                }
            }
        }

        public ObservableCollection<User> Users
        {
            get { return _users; }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Out-of-range indices are ignored. newIndex counts positions after the removal: with five
        /// users, moving 1 to 3 takes the user out, leaving four, and inserting at 3 puts them at
        /// final index 3.
        /// </summary>
        public void MoveUser(int oldIndex, int newIndex)
        {
            if (oldIndex < 0 || oldIndex >= Users.Count || newIndex < 0 || newIndex >= Users.Count)
                return;

            var user = Users[oldIndex];
            Users.RemoveAt(oldIndex);
            Users.Insert(newIndex, user);
        }

        /// <summary>
        /// Puts the same object back at the position IndexOf found, so a view gets remove and add
        /// notifications for that slot. If the user is not in the list, nothing happens.
        /// </summary>
        public void UpdateUser(User user)
        {
            var index = Users.IndexOf(user);
            if (index >= 0)
            {
                Users.RemoveAt(index);
                Users.Insert(index, user);
            }
        }

    }
}
