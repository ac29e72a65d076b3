using System.Windows;
using System.Windows.Controls;

namespace V_Shift
{
    public partial class AccountManagementView : UserControl
    {
        public AccountManagementView()
        {
            InitializeComponent();
            this.DataContextChanged += AccountManagementView_DataContextChanged;
            this.Loaded += AccountManagementView_Loaded;
        }

        private void AccountManagementView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var viewModel = DataContext as AccountManagementViewModel;
            if (viewModel != null)
            {
                // パスワードボックスの値を手動で渡す
                RegisterPasswordBox.PasswordChanged += (s, args) =>
                {
                    viewModel.Password = RegisterPasswordBox.Password;
                };
                LoginPasswordBox.PasswordChanged += (s, args) =>
                {
                    viewModel.Password = LoginPasswordBox.Password;
                };
            }
        }
        private void AccountManagementView_Loaded(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as V_Shift.AccountManagementViewModel;
            if (viewModel != null)
            {
                // 同期ログの表示を更新するため、SyncLogsの変更通知を発行
                var method = viewModel.GetType().GetMethod("OnPropertyChanged", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                method?.Invoke(viewModel, new object[] { "SyncLogs" });
            }
        }
    }
}
