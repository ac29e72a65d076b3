/*
 * Code-behind for the recent files list; the constructor sets no DataContext, so the view model is
 * assigned from outside. Card clicks open a file through OpenFileCommand, while the two labels set
 * ShowFavoritesOnly directly.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace V_Shift.Views
{
    /// <summary>
    /// RecentFilesView.xaml의 상호 작용 논리
    /// </summary>
    public partial class RecentFilesView : UserControl
    {
        public RecentFilesView()
        {
            InitializeComponent();
        }

        private void Border_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border && border.DataContext is RecentFileItem file)
            {
                if (this.DataContext is RecentFilesViewModel vm && vm.OpenFileCommand.CanExecute(file.FilePath))
                {
                    vm.OpenFileCommand.Execute(file.FilePath);
                }
            }
        }

        private void RecentTextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext is RecentFilesViewModel vm)
            {
                vm.ShowFavoritesOnly = false;
            }
        }

        /// <summary>
        /// The labels set the filter property instead of running a command, so no CanExecute check
        /// applies here.
        /// </summary>
        private void FavoriteTextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext is RecentFilesViewModel vm)
            {
                vm.ShowFavoritesOnly = true;
            }
        }
    }
}
