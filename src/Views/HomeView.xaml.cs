/*
 * Code-behind for the home screen: it creates a HomeViewModel from the shell window and turns
 * left-button clicks on recent-file cards and on the recent and favorite labels into view model
 * command calls, each gated by CanExecute.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace V_Shift.Views
{
    /// <summary>
    /// HomeView.xaml의 상호 작용 논리
    /// </summary>
    public partial class HomeView : UserControl
    {
        public HomeView(ShellWindow shell)
        {
            InitializeComponent();
            // xaml의 DataContext는 자동 바인딩되지 않으므로 직접 설정합니다.
            this.DataContext = new HomeViewModel(shell);
        }

        /// <summary>
        /// Each card's DataContext must be a RecentFileItem; clicks on anything else are ignored,
        /// and the same file path goes to both CanExecute and Execute.
        /// </summary>
        private void Border_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border && border.DataContext is RecentFileItem file)
            {
                if (this.DataContext is HomeViewModel vm && vm.OpenFileCommand.CanExecute(file.FilePath))
                {
                    vm.OpenFileCommand.Execute(file.FilePath);
                }
            }
        }

        private void RecentTextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext is HomeViewModel vm && vm.SelectRecentCommand.CanExecute(null))
            {
                vm.SelectRecentCommand.Execute(null);
            }
        }

        private void FavoriteTextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext is HomeViewModel vm && vm.SelectFavoriteCommand.CanExecute(null))
            {
                vm.SelectFavoriteCommand.Execute(null);
            }
        }
    }
}
