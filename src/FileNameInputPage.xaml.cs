/*
 * Page that asks for a new shift file name, backed by a FileNameInputViewModel built from the
 * shell and callback.
 */
using System.Windows.Controls;

namespace V_Shift
{
    public partial class FileNameInputPage : Page
    {
        public FileNameInputPage(ShellWindow shell, System.Action<string, string, bool> onFileNameSelected)
        {
            InitializeComponent();
            this.DataContext = new FileNameInputViewModel(shell, onFileNameSelected);
        }
    }
}
