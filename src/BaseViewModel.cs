/*
 * Base class that gives view models property-change notification through one protected raise
 * method.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace V_Shift
{
    /// <summary>
    /// 共通のベースViewModel。プロパティ変更通知を実装。
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// プロパティ変更通知を発行
        /// </summary>
        /// <param name="name">プロパティ名</param>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            // CallerMemberName fills name with the calling property's name, and with no
            // subscribers the null-conditional call does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
