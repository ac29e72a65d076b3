/*
 * Bridges the password boxes and the view model without binding PasswordBox.Password: on each
 * DataContext change the view detaches its previous handlers and attaches new ones that copy
 * either box's text into the view model's Password. On Loaded it raises a SyncLogs change
 * notification on the view model through reflection, so the log list is read again.
 */
using System.Windows;
using System.Windows.Controls;

namespace V_Shift
{
    public partial class AccountManagementView : UserControl
    {
        /// <summary>
        /// Holds the exact delegate instances so they can be unsubscribed later; both fields are
        /// assigned together, so one null check covers both.
        /// </summary>
        private RoutedEventHandler _registerPasswordChanged;
        private RoutedEventHandler _loginPasswordChanged;

        public AccountManagementView()
        {
            InitializeComponent();
            this.DataContextChanged += AccountManagementView_DataContextChanged;
            this.Loaded += AccountManagementView_Loaded;
        }

        private void AccountManagementView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var viewModel = DataContext as AccountManagementViewModel;
            // 前の DataContext に渡していたハンドラーは外す
            if (_registerPasswordChanged != null)
            {
                // Without this, a replaced view model would keep receiving password text typed
                // after the DataContext changed.
                RegisterPasswordBox.PasswordChanged -= _registerPasswordChanged;
                LoginPasswordBox.PasswordChanged -= _loginPasswordChanged;
            }
            if (viewModel != null)
            {
                // パスワードボックスの値を手動で渡す
                RegisterPasswordBox.PasswordChanged += _registerPasswordChanged = (s, args) =>
                {
                    // Both boxes write to the same Password property, so whichever box changed
                    // last supplies the value.
                    viewModel.Password = RegisterPasswordBox.Password;
                };
                LoginPasswordBox.PasswordChanged += _loginPasswordChanged = (s, args) =>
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
