/*
 * Connects the login view to its view model and implements sign-in, account creation and a local
 * lockout after repeated failed passwords. The view copies text box and password box values into
 * the view model by hand, because PasswordBox.Password cannot be bound in XAML. The view model
 * keeps two input sets, sign-in and account creation, switched by IsCreateAccountMode, and its
 * commands enable through IsLoginEnabled and IsCreateAccountEnabled. A successful sign-in goes
 * through FirebaseAuthService, stores the user in AuthStateManager, persists auto-login data in
 * LoginSettings and raises LoginSuccess. Failed attempts and the lockout start time live in
 * LoginSettings, which IsLoginEnabled, PerformLoginAsync and the countdown timer each reload
 * rather than sharing one copy.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace V_Shift
{


    /// <summary>
    /// ログインフォーム
    /// </summary>
    public partial class LoginForm : UserControl
    {
        public LoginForm()
        {
            InitializeComponent();
            
            // DataContextを設定
            DataContext = new LoginFormViewModel();
            
            // PasswordBoxのイベントハンドラーを手動で追加
            EmailTextBox.TextChanged += (s, e) => 
            {
                System.Diagnostics.Debug.WriteLine($"EmailTextBox.TextChanged: '{EmailTextBox.Text}'");
                // The view model is looked up on every change, so if DataContext is replaced with
                // another type the handler only logs; the Email setter's notifications then
                // re-query LoginCommand through the view model's PropertyChanged handler.
                if (DataContext is LoginFormViewModel viewModel)
                {
                    viewModel.Email = EmailTextBox.Text;
                    System.Diagnostics.Debug.WriteLine($"Email set to ViewModel");
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine($"DataContext is: {DataContext?.GetType().Name}");
                }
            };
            
            PasswordBox.PasswordChanged += (s, e) => 
            {
                System.Diagnostics.Debug.WriteLine("PasswordBox.PasswordChanged: '***'");
                if (DataContext is LoginFormViewModel viewModel)
                {
                    // PasswordBox.Password is not a dependency property, so this per-change copy
                    // is the only way the password reaches the view model.
                    viewModel.Password = PasswordBox.Password;
                    System.Diagnostics.Debug.WriteLine($"Password set to ViewModel");
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine($"DataContext is: {DataContext?.GetType().Name}");
                }
            };

            CreatePasswordBox.PasswordChanged += (s, e) =>
            {
                System.Diagnostics.Debug.WriteLine("CreatePasswordBox.PasswordChanged: '***'");
                if (DataContext is LoginFormViewModel viewModel)
                {
                    // Both account creation password boxes must be copied, because
                    // IsCreateAccountEnabled compares CreatePassword with ConfirmPassword.
                    viewModel.CreatePassword = CreatePasswordBox.Password;
                    System.Diagnostics.Debug.WriteLine($"CreatePassword set to ViewModel");
                }
            };

            ConfirmPasswordBox.PasswordChanged += (s, e) =>
            {
                System.Diagnostics.Debug.WriteLine("ConfirmPasswordBox.PasswordChanged: '***'");
                if (DataContext is LoginFormViewModel viewModel)
                {
                    viewModel.ConfirmPassword = ConfirmPasswordBox.Password;
                    System.Diagnostics.Debug.WriteLine($"ConfirmPassword set to ViewModel");
                }
            };
        }
    }

    /// <summary>
    /// ログインフォームのViewModel
    /// </summary>
    public class LoginFormViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private readonly FirebaseAuthService _authService;
        /// <summary>
        /// Created on the first active lockout and reused afterwards, so its Tick handler is
        /// attached only once.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _lockoutTimer;
        private int _lockoutRemainingSeconds = 0;
        /// <summary>
        /// Setting this raises IsLoginEnabled and re-queries LoginCommand, so the button state
        /// refreshes on every countdown tick.
        /// </summary>
        public int LockoutRemainingSeconds
        {
            get => _lockoutRemainingSeconds;
            set
            {
                _lockoutRemainingSeconds = value;
                OnPropertyChanged(nameof(LockoutRemainingSeconds));
                OnPropertyChanged(nameof(IsLoginEnabled));
                (LoginCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }
        /// <summary>
        /// Raised only after the user has been passed to AuthStateManager, from sign-in, from
        /// in-place account creation and from the dialog flow.
        /// </summary>
        public event EventHandler<FirebaseUser>? LoginSuccess;
        public event EventHandler? RegisterRequested;
        private string _email = "";
        private string _password = "";
        private string _errorMessage = "";
        private bool _hasError = false;
        private bool _isLoading = false;
        
        // アカウント作成用プロパティ
        private string _createEmail = "";
        private string _createPassword = "";
        private string _confirmPassword = "";
        private string _displayName = "";
        private string _createErrorMessage = "";
        private bool _createHasError = false;
        private bool _createIsLoading = false;
        private bool _isCreateAccountMode = false;
        /// <summary>
        /// Bound to the auto-login choice; SaveLoginInfo reads it after a successful sign-in to
        /// decide whether email and tokens are persisted or blanked.
        /// </summary>
        private bool _enableAutoLogin = false;

        public LoginFormViewModel()
        {
            _authService = new FirebaseAuthService();
            // CanExecute delegates to IsLoginEnabled, which reloads LoginSettings on every
            // evaluation.
            LoginCommand = new AsyncRelayCommand(async () => await PerformLoginAsync(), () => IsLoginEnabled);
            // The returned task is discarded, so the dialog flow runs without being awaited; its
            // exceptions are caught inside ShowCreateAccountDialogAsync.
            CreateAccountCommand = new RelayCommand(() => _ = ShowCreateAccountDialogAsync());
            SwitchToCreateAccountCommand = new RelayCommand(() => SwitchToCreateAccountMode());
            SwitchToLoginCommand = new RelayCommand(() => SwitchToLoginMode());
            CreateAccountSubmitCommand = new AsyncRelayCommand(async () => await PerformCreateAccountAsync(), () => IsCreateAccountEnabled);
            
            // The saved email is restored first, then a lockout still active from an earlier run
            // resumes; for example, a lockout started 20 seconds before construction gives 40
            // seconds remaining and starts the timer.
            LoadSavedLoginInfo();
            StartLockoutCountdown();
            
            // プロパティ変更時にコマンドのCanExecuteを再評価
            PropertyChanged += (s, e) => 
            {
                // Setters raise both their own name and the derived IsLoginEnabled or
                // IsCreateAccountEnabled; only the source names are matched here to re-query the
                // commands. The handler is attached after LoadSavedLoginInfo, so the Email set
                // there does not pass through it.
                if (e.PropertyName == nameof(Email) || e.PropertyName == nameof(Password) || e.PropertyName == nameof(IsLoading))
                {
                    (LoginCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                }
                
                if (e.PropertyName == nameof(CreateEmail) || e.PropertyName == nameof(CreatePassword) || 
                    e.PropertyName == nameof(ConfirmPassword) || e.PropertyName == nameof(DisplayName) || 
                    e.PropertyName == nameof(CreateIsLoading))
                {
                    (CreateAccountSubmitCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                }
            };
        }

        /// <summary>
        /// アカウント作成ダイアログを表示
        /// </summary>
        private async Task ShowCreateAccountDialogAsync()
        {
            try
            {
                var dialog = new CreateAccountDialog();
                dialog.Owner = System.Windows.Application.Current.MainWindow;
                // ShowDialog blocks until the dialog closes, and the main window is its owner.
                var result = dialog.ShowDialog();
                
                // ShowDialog returns bool?, so only an explicit true continues; a false or null
                // result does nothing.
                if (result == true)
                {
                    // ダイアログからユーザー情報を取得
                    var viewModel = dialog.DataContext as CreateAccountDialogViewModel;
                    if (viewModel != null)
                    {
                        // AuthStateManagerから最新のユーザー情報を取得
                        var currentUser = await AuthStateManager.Instance.GetCurrentUserAsync();
                        if (currentUser != null)
                        {
                            LoginSuccess?.Invoke(this, currentUser!);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"アカウント作成ダイアログ表示エラー: {ex.Message}");
            }
        }

        /// <summary>
        /// アカウント作成モードに切り替え
        /// </summary>
        private void SwitchToCreateAccountMode()
        {
            System.Diagnostics.Debug.WriteLine("SwitchToCreateAccountMode called");
            // Each assignment below goes through its setter, so the view and the submit command
            // update for every cleared field.
            IsCreateAccountMode = true;
            
            // アカウント作成モード用の入力フィールドを初期化
            CreateEmail = "";
            CreatePassword = "";
            ConfirmPassword = "";
            DisplayName = "";
            CreateErrorMessage = "";
            CreateHasError = false;
        }

        /// <summary>
        /// ログインモードに切り替え
        /// </summary>
        private void SwitchToLoginMode()
        {
            System.Diagnostics.Debug.WriteLine("SwitchToLoginMode called");
            IsCreateAccountMode = false;
            
            // ログインモード用の入力フィールドを初期化
            Email = "";
            Password = "";
            ErrorMessage = "";
            HasError = false;
        }

        public string Email
        {
            get => _email;
            set
            {
                _email = value;
                System.Diagnostics.Debug.WriteLine($"Email set to: '{value}'");
                OnPropertyChanged();
                // Notifying IsLoginEnabled here is what lets the login button follow typing.
                OnPropertyChanged(nameof(IsLoginEnabled));
                System.Diagnostics.Debug.WriteLine($"IsLoginEnabled: {IsLoginEnabled}");
            }
        }

        public string Password
        {
            get => _password;
            set
            {
                _password = value;
                System.Diagnostics.Debug.WriteLine("Password set to: '***'");
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsLoginEnabled));
                System.Diagnostics.Debug.WriteLine($"IsLoginEnabled: {IsLoginEnabled}");
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                _errorMessage = value;
                OnPropertyChanged();
            }
        }

        public bool HasError
        {
            get => _hasError;
            set
            {
                _hasError = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// IsLoading is set true while a sign-in request is in flight, which makes IsLoginEnabled
        /// false and blocks a second submission.
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsLoginEnabled));
            }
        }

        public bool IsLoginEnabled
        {
            get
            {
                // The lockout lasts one minute from the stored UTC start; for example, a start at
                // 10:00:00 checked at 10:00:45 returns false whatever the inputs hold.
                var settings = LoginSettings.Load();
                if (settings.LockoutStartTime.HasValue)
                {
                    var lockoutUntil = settings.LockoutStartTime.Value.AddMinutes(1);
                    if (DateTime.UtcNow < lockoutUntil)
                    {
                        // ロックアウト中はボタン無効
                        return false;
                    }
                }
                // Whitespace-only email or password also disables the button.
                var result = !IsLoading && !string.IsNullOrWhiteSpace(Email) && !string.IsNullOrWhiteSpace(Password);
                System.Diagnostics.Debug.WriteLine($"IsLoginEnabled calculated: {result} (IsLoading: {IsLoading}, Email: '{Email}', Password: '***')");
                return result;
            }
        }

        // アカウント作成用プロパティ
        public string CreateEmail
        {
            get => _createEmail;
            set
            {
                _createEmail = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsCreateAccountEnabled));
            }
        }

        public string CreatePassword
        {
            get => _createPassword;
            set
            {
                _createPassword = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsCreateAccountEnabled));
            }
        }

        public string ConfirmPassword
        {
            get => _confirmPassword;
            set
            {
                _confirmPassword = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsCreateAccountEnabled));
            }
        }

        public string DisplayName
        {
            get => _displayName;
            set
            {
                _displayName = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsCreateAccountEnabled));
            }
        }

        public string CreateErrorMessage
        {
            get => _createErrorMessage;
            set
            {
                _createErrorMessage = value;
                OnPropertyChanged();
            }
        }

        public bool CreateHasError
        {
            get => _createHasError;
            set
            {
                _createHasError = value;
                OnPropertyChanged();
            }
        }

        public bool CreateIsLoading
        {
            get => _createIsLoading;
            set
            {
                _createIsLoading = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsCreateAccountEnabled));
            }
        }

        public bool IsCreateAccountEnabled
        {
            // Comparison is an exact string match; the six-character minimum is checked only on
            // submit, so a five-character password enables the button but is rejected by
            // PerformCreateAccountAsync.
            get => !CreateIsLoading && !string.IsNullOrWhiteSpace(CreateEmail) && 
                   !string.IsNullOrWhiteSpace(CreatePassword) && 
                   !string.IsNullOrWhiteSpace(ConfirmPassword) && 
                   !string.IsNullOrWhiteSpace(DisplayName) && 
                   CreatePassword == ConfirmPassword;
        }

        public bool IsCreateAccountMode
        {
            get => _isCreateAccountMode;
            set
            {
                _isCreateAccountMode = value;
                System.Diagnostics.Debug.WriteLine($"IsCreateAccountMode changed to: {value}");
                OnPropertyChanged();
            }
        }

        public bool EnableAutoLogin
        {
            get => _enableAutoLogin;
            set
            {
                _enableAutoLogin = value;
                OnPropertyChanged();
            }
        }

        public System.Windows.Input.ICommand LoginCommand { get; }
        public System.Windows.Input.ICommand CreateAccountCommand { get; }
        public System.Windows.Input.ICommand SwitchToCreateAccountCommand { get; }
        public System.Windows.Input.ICommand SwitchToLoginCommand { get; }
        public System.Windows.Input.ICommand CreateAccountSubmitCommand { get; }

        private async Task PerformLoginAsync()
        {
            // The lockout check runs before input validation and outside the try, so an expired
            // lockout is cleared and saved even when the fields are empty.
            var settings = LoginSettings.Load();
            if (settings.LockoutStartTime.HasValue)
            {
                var lockoutEnd = settings.LockoutStartTime.Value.AddMinutes(1);
                if (DateTime.UtcNow < lockoutEnd)
                {
                    // The cast truncates; for example, a lockout that started 15.4 seconds ago
                    // leaves 44.6 seconds, shown as 44.
                    int remaining = (int)(lockoutEnd - DateTime.UtcNow).TotalSeconds;
                    ShowError($"パスワードを5回間違えたため、あと{remaining}秒間ログインできません。");
                    LockoutRemainingSeconds = remaining;
                    StartLockoutCountdown();
                    return;
                }
                else if (DateTime.UtcNow >= lockoutEnd)
                {
                    // ロックアウト解除
                    settings.FailedLoginCount = 0;
                    settings.LockoutStartTime = null;
                    settings.Save();
                    LockoutRemainingSeconds = 0;
                }
            }
            try
            {
                if (string.IsNullOrWhiteSpace(Email))
                {
                    ShowError("メールアドレスを入力してください。");
                    return;
                }

                if (string.IsNullOrWhiteSpace(Password))
                {
                    ShowError("パスワードを入力してください。");
                    return;
                }

                IsLoading = true;
                HideError();

                // Any failure throws and is classified in the catch below; the user is stored
                // before SaveLoginInfo so CurrentUser already holds the tokens it persists.
                var user = await _authService.LoginAsync(Email, Password);
                
                // ユーザー情報を保存
                await AuthStateManager.Instance.SetCurrentUserAsync(user);
                
                // SaveLoginInfo reloads and saves LoginSettings itself, including zeroing the
                // failure count and lockout.
                SaveLoginInfo();

                // These change the copy loaded at the start of this method, which is not saved
                // again; the persisted reset is the one SaveLoginInfo wrote.
                settings.FailedLoginCount = 0;
                settings.LockoutStartTime = null;
                LockoutRemainingSeconds = 0;
                LoginSuccess?.Invoke(this, user!);
            }
            catch (Exception ex)
            {
                // Detected by substring in the exception message; the failure counter is not
                // incremented for this case.
                if (ex.Message.Contains("TOO_MANY_ATTEMPTS_TRY_LATER"))
                {
                    // サーバー側制限時はロック処理をしない
                    ShowError("サーバー側で短時間にログイン試行が多すぎるため、一時的にログインが制限されています。しばらく時間をおいて再度お試しください。");
                    settings.Save();
                }
                else if (ex is System.Net.Http.HttpRequestException || ex is TaskCanceledException || ex.Message.StartsWith("HTTP "))
                {
                    // 通信やサーバーのエラーはパスワードの誤りとして数えない
                    ShowError($"ログインに失敗しました: {ex.Message}");
                }
                else
                {
                    // Any other failure counts as a wrong credential; for example, a count of 3
                    // becomes 4 and the message reports one attempt left, while the fifth failure
                    // starts a 60-second lockout.
                    settings.FailedLoginCount++;
                    if (settings.FailedLoginCount >= 5)
                    {
                        settings.LockoutStartTime = DateTime.UtcNow;
                        ShowError("パスワードを5回間違えたため、1分間ログインできません。");
                        settings.Save();
                        LockoutRemainingSeconds = 60;
                        StartLockoutCountdown();
                    }
                    else
                    {
                        // For example, after the second failure the message reports 3 remaining
                        // attempts.
                        ShowError($"ログインに失敗しました: {ex.Message}（あと{5 - settings.FailedLoginCount}回でロック）");
                        settings.Save();
                    }
                }
            }
            finally
            {
                // The finally also runs for the early validation returns, so IsLoading is always
                // false afterwards; the lockout return above the try does not reach it.
                IsLoading = false;
                OnPropertyChanged(nameof(IsLoginEnabled));
            }
        }

        private async Task PerformCreateAccountAsync()
        {
            try
            {
                // Checks run in a fixed order, email, password, confirmation, match, display name,
                // then length, and only the first failing message is shown.
                if (string.IsNullOrWhiteSpace(CreateEmail))
                {
                    ShowCreateError("メールアドレスを入力してください。");
                    return;
                }

                if (string.IsNullOrWhiteSpace(CreatePassword))
                {
                    ShowCreateError("パスワードを入力してください。");
                    return;
                }

                if (string.IsNullOrWhiteSpace(ConfirmPassword))
                {
                    ShowCreateError("確認用パスワードを入力してください。");
                    return;
                }

                if (CreatePassword != ConfirmPassword)
                {
                    ShowCreateError("パスワードが一致しません。");
                    return;
                }

                if (string.IsNullOrWhiteSpace(DisplayName))
                {
                    ShowCreateError("表示名を入力してください。");
                    return;
                }

                // Length counts UTF-16 code units, so "abcde" is rejected and "abcdef" passes.
                if (CreatePassword.Length < 6)
                {
                    ShowCreateError("パスワードは6文字以上で入力してください。");
                    return;
                }

                CreateIsLoading = true;
                HideCreateError();

                // This path stores the user and raises LoginSuccess but does not call
                // SaveLoginInfo, so auto-login settings are left as they were.
                var user = await _authService.RegisterAsync(CreateEmail, CreatePassword, DisplayName);
                
                // ユーザー情報を保存
                await AuthStateManager.Instance.SetCurrentUserAsync(user);
                
                LoginSuccess?.Invoke(this, user!);
            }
            catch (Exception ex)
            {
                // Every exception, network or server, produces the same prefix followed by its
                // message.
                ShowCreateError("アカウント作成に失敗しました: " + ex.Message);
            }
            finally
            {
                CreateIsLoading = false;
            }
        }

        private void ShowError(string message)
        {
            ErrorMessage = message;
            HasError = true;
        }

        private void HideError()
        {
            // Also called when the lockout countdown ends, which removes the lockout message.
            HasError = false;
            ErrorMessage = "";
        }

        private void ShowCreateError(string message)
        {
            CreateErrorMessage = message;
            CreateHasError = true;
        }

        private void HideCreateError()
        {
            CreateHasError = false;
            CreateErrorMessage = "";
        }

        private void LoadSavedLoginInfo()
        {
            try
            {
                // LoginSettings から読み込み
                var settings = LoginSettings.Load();
                // Only the email is restored here; saved tokens and the display name are not
                // loaded into this view model.
                if (settings.EnableAutoLogin && !string.IsNullOrEmpty(settings.SavedEmail))
                {
                    Email = settings.SavedEmail;
                    EnableAutoLogin = true;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"保存されたログイン情報の読み込みに失敗: {ex.Message}");
            }
        }

        private void SaveLoginInfo()
        {
            try
            {
                // LoginSettings に保存
                var settings = LoginSettings.Load();
                System.Diagnostics.Debug.WriteLine($"[SaveLoginInfo] EnableAutoLoginプロパティ: {EnableAutoLogin}");
                System.Diagnostics.Debug.WriteLine($"[SaveLoginInfo] AuthStateManager.Instance.CurrentUser: {(AuthStateManager.Instance.CurrentUser == null ? "null" : "not null")}");
                // When auto-login is off, every saved field is blanked, so turning it off erases
                // stored tokens at the next successful sign-in.
                if (EnableAutoLogin)
                {
                    settings.SavedEmail = Email;
                    settings.EnableAutoLogin = true;
                    // AuthStateManagerからユーザー情報を取得
                    var user = AuthStateManager.Instance.CurrentUser;
                    // If no user is held, the email and auto-login flag are still saved but the
                    // previous token fields are kept unchanged.
                    if (user != null)
                    {
                        System.Diagnostics.Debug.WriteLine($"[SaveLoginInfo] user.Email: {user.Email}");
                        System.Diagnostics.Debug.WriteLine($"[SaveLoginInfo] user.DisplayName: {user.DisplayName}");
                        System.Diagnostics.Debug.WriteLine($"[SaveLoginInfo] user.IdToken: {(string.IsNullOrEmpty(user.IdToken) ? "null" : "exists")}");
                        System.Diagnostics.Debug.WriteLine($"[SaveLoginInfo] user.RefreshToken: {(string.IsNullOrEmpty(user.RefreshToken) ? "null" : "exists")}");
                        settings.SavedIdToken = user.IdToken;
                        settings.SavedRefreshToken = user.RefreshToken;
                        settings.SavedDisplayName = user.DisplayName;
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine("[SaveLoginInfo] AuthStateManager.Instance.CurrentUser is null!");
                    }
                }
                else
                {
                    settings.SavedEmail = "";
                    settings.EnableAutoLogin = false;
                    settings.SavedIdToken = "";
                    settings.SavedRefreshToken = "";
                    settings.SavedDisplayName = "";
                }
                // A successful sign-in clears the failure count and any lockout in the same save.
                settings.FailedLoginCount = 0;
                settings.LockoutStartTime = null;
                
                System.Diagnostics.Debug.WriteLine($"[SaveLoginInfo] settings.EnableAutoLogin(保存直前): {settings.EnableAutoLogin}");
                System.Diagnostics.Debug.WriteLine($"[SaveLoginInfo] settings.SavedEmail(保存直前): {settings.SavedEmail}");
                System.Diagnostics.Debug.WriteLine($"[SaveLoginInfo] settings.SavedIdToken(保存直前): {(string.IsNullOrEmpty(settings.SavedIdToken) ? "null" : "exists")}");
                System.Diagnostics.Debug.WriteLine($"[SaveLoginInfo] settings.SavedRefreshToken(保存直前): {(string.IsNullOrEmpty(settings.SavedRefreshToken) ? "null" : "exists")}");
                
                settings.Save();
                
                System.Diagnostics.Debug.WriteLine($"[SaveLoginInfo] settings.EnableAutoLogin(保存直後): {settings.EnableAutoLogin}");
                
                // ファイルの読み込みテスト
                try
                {
                    // The file is read back only to log what was persisted; nothing here changes
                    // state.
                    var testSettings = LoginSettings.Load();
                    System.Diagnostics.Debug.WriteLine($"[SaveLoginInfo] ファイル読み込み確認 - EnableAutoLogin: {testSettings.EnableAutoLogin}");
                    System.Diagnostics.Debug.WriteLine($"[SaveLoginInfo] ファイル読み込み確認 - SavedEmail: {testSettings.SavedEmail}");
                    System.Diagnostics.Debug.WriteLine($"[SaveLoginInfo] ファイル読み込み確認 - SavedIdToken: {(string.IsNullOrEmpty(testSettings.SavedIdToken) ? "null" : "exists")}");
                    System.Diagnostics.Debug.WriteLine($"[SaveLoginInfo] ファイル読み込み確認 - SavedRefreshToken: {(string.IsNullOrEmpty(testSettings.SavedRefreshToken) ? "null" : "exists")}");
                }
                catch (Exception ex2)
                {
                    System.Diagnostics.Debug.WriteLine($"[SaveLoginInfo] ファイル読み込み確認エラー: {ex2.Message}");
                }
                
                // 1秒後にファイルを再度読み込んで確認
                System.Threading.Tasks.Task.Delay(1000).ContinueWith(_ => 
                {
                    try
                    {
                        var delayedSettings = LoginSettings.Load();
                        System.Diagnostics.Debug.WriteLine($"[SaveLoginInfo] 1秒後の確認 - EnableAutoLogin: {delayedSettings.EnableAutoLogin}");
                        System.Diagnostics.Debug.WriteLine($"[SaveLoginInfo] 1秒後の確認 - SavedEmail: {delayedSettings.SavedEmail}");
                        System.Diagnostics.Debug.WriteLine($"[SaveLoginInfo] 1秒後の確認 - SavedIdToken: {(string.IsNullOrEmpty(delayedSettings.SavedIdToken) ? "null" : "exists")}");
                        System.Diagnostics.Debug.WriteLine($"[SaveLoginInfo] 1秒後の確認 - SavedRefreshToken: {(string.IsNullOrEmpty(delayedSettings.SavedRefreshToken) ? "null" : "exists")}");
                    }
                    catch (Exception ex3)
                    {
                        System.Diagnostics.Debug.WriteLine($"[SaveLoginInfo] 1秒後の確認エラー: {ex3.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"ログイン情報の保存に失敗: {ex.Message}");
            }
        }

        private void StartLockoutCountdown()
        {
            // Remaining seconds are truncated from the stored start plus one minute minus the
            // current UTC time.
            var settings = LoginSettings.Load();
            if (settings.LockoutStartTime.HasValue)
            {
                var lockoutEnd = settings.LockoutStartTime.Value.AddMinutes(1);
                var remaining = (int)(lockoutEnd - DateTime.UtcNow).TotalSeconds;
                // A lockout that has already elapsed only zeroes the display; the stored start
                // stays until PerformLoginAsync or a finished countdown clears it.
                if (remaining > 0)
                {
                    LockoutRemainingSeconds = remaining;
                    // Creating the timer once keeps a single Tick handler, so repeated calls from
                    // the constructor and from PerformLoginAsync do not stack handlers that would
                    // each decrement.
                    if (_lockoutTimer == null)
                    {
                        _lockoutTimer = new System.Windows.Threading.DispatcherTimer();
                        _lockoutTimer.Interval = TimeSpan.FromSeconds(1);
                        _lockoutTimer.Tick += (s, e) =>
                        {
                            // The count is decremented per tick from the value computed at start
                            // rather than recomputed from the clock; for example, 60 reaches 0
                            // after 60 ticks.
                            LockoutRemainingSeconds--;
                            if (LockoutRemainingSeconds <= 0)
                            {
                                _lockoutTimer.Stop();
                                LockoutRemainingSeconds = 0;
                                // Fresh settings are loaded so the reset is written over whatever
                                // is stored at that moment.
                                var unlockedSettings = LoginSettings.Load();
                                unlockedSettings.FailedLoginCount = 0;
                                unlockedSettings.LockoutStartTime = null;
                                unlockedSettings.Save();
                                HideError();
                                OnPropertyChanged(nameof(IsLoginEnabled));
                                (LoginCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                            }
                        };
                    }
                    _lockoutTimer.Start();
                }
                else
                {
                    LockoutRemainingSeconds = 0;
                }
            }
            else
            {
                LockoutRemainingSeconds = 0;
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name when no argument is given.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
