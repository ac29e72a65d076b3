/*
 * One row of the recent-file list: path, display name, date and size text, a favorite flag, and
 * commands that the owning view model sets after construction.
 */
using System.Windows.Input;

namespace V_Shift
{
    public class RecentFileItem : System.ComponentModel.INotifyPropertyChanged
    {
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public string FileMeta { get; set; }
        public ICommand FileOpenCommand { get; set; }

        private bool _isFavorite;
        public bool IsFavorite
        {
            get => _isFavorite;
            // Raises events even when the value is unchanged, and also raises StarIcon, which is
            // derived from this flag.
            set
            {
                _isFavorite = value;
                OnPropertyChanged(nameof(IsFavorite));
                OnPropertyChanged(nameof(StarIcon));
            }
        }

        public string StarIcon => IsFavorite ? "/icon/star-yellow.png" : "/icon/star-blackline.png";

        public ICommand DeleteCommand { get; set; }
        public ICommand ToggleFavoriteCommand { get; set; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }
}
