using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;

namespace V_Shift
{
    /// <summary>
    /// アカウント作成ダイアログ（作成したユーザーは AuthStateManager に保存される）
    /// </summary>
    public partial class CreateAccountDialog : Window
    {
        public CreateAccountDialog()
        {
            InitializeComponent();
            DataContext = new CreateAccountDialogViewModel();
        }

        private async void CreateButton_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while the request is awaited, so a second click cannot
            // start another registration. Setting DialogResult closes the dialog when it was
            // opened with ShowDialog.
            CreateButton.IsEnabled = false;
            var viewModel = (CreateAccountDialogViewModel)DataContext;
            // PasswordBox.Password is not bindable, so both passwords are passed in from the
            // controls rather than held in the view model.
            if (await viewModel.CreateAccountAsync(PasswordBox.Password, ConfirmPasswordBox.Password))
            {
                DialogResult = true;
            }
            CreateButton.IsEnabled = true;
        }
    }

    public class CreateAccountDialogViewModel : INotifyPropertyChanged
    {
        private string _displayName = "";
        private string _email = "";
        private string _errorMessage = "";

        public string DisplayName
        {
            get => _displayName;
            set { _displayName = value; OnPropertyChanged(); }
        }

        public string Email
        {
            get => _email;
            set { _email = value; OnPropertyChanged(); }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set { _errorMessage = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// 入力を確かめてアカウントを作成し、ユーザーを AuthStateManager に保存する
        /// </summary>
        public async Task<bool> CreateAccountAsync(string password, string confirmPassword)
        {
            // Checks run in this order and stop at the first failure. A password of only spaces
            // passes here, because the password uses IsNullOrEmpty rather than IsNullOrWhiteSpace.
            if (string.IsNullOrWhiteSpace(DisplayName) || string.IsNullOrWhiteSpace(Email) || string.IsNullOrEmpty(password))
            {
                ErrorMessage = "すべての項目を入力してください。";
                return false;
            }
            if (password != confirmPassword)
            {
                ErrorMessage = "パスワードが一致しません。";
                return false;
            }
            if (password.Length < 6)
            {
                ErrorMessage = "パスワードは6文字以上で入力してください。";
                return false;
            }

            try
            {
                ErrorMessage = "";
                var user = await new FirebaseAuthService().RegisterAsync(Email, password, DisplayName);
                // Runs only after registration succeeded. If storing the user throws, the remote
                // account already exists, yet false is returned with the error message.
                await AuthStateManager.Instance.SetCurrentUserAsync(user);
                return true;
            }
            catch (Exception ex)
            {
                ErrorMessage = "アカウント作成に失敗しました: " + ex.Message;
                return false;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
