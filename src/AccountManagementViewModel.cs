/*
 * Drives the account screen: login, registration, logout, manual sync and the auto-sync toggle,
 * with all state exposed through change-notifying properties. Successful sign-ins follow the same
 * steps: store the user in AuthStateManager, set IsLoggedIn, give the database service the uid and
 * ID token, start realtime sync, then persist or clear saved credentials in LoginSettings. At
 * construction it restores a session from AuthStateManager or, failing that, from a saved refresh
 * token. Realtime changes come back through OnDataChanged, which logs them and writes server data
 * to JSON files under the roaming AppData folder, and every log line goes to the shared
 * SyncLogManager collection.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using System.Net.Http;
using System.IO;

namespace V_Shift
{
    public class AccountManagementViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Used only to find the StartupPage whose login overlay is shown after logout.
        /// </summary>
        private ShellWindow _shell;
        private FirebaseAuthService _authService;
        /// <summary>
        /// Needs SetCurrentUser and SetAuthToken before sync; every sign-in path in this class sets
        /// both before calling StartRealtimeSync.
        /// </summary>
        private FirebaseDatabaseService _databaseService;

        private string _email;
        /// <summary>
        /// Filled from the view's password boxes and shared by the login and register forms.
        /// </summary>
        private string _password;
        private string _displayName;
        private bool _isLoggedIn;
        private string _currentUserEmail;
        private bool _enableAutoLogin;
        private bool _isSyncing;
        private string _syncStatus;

        public ICommand LoginCommand { get; }
        public ICommand LogoutCommand { get; }
        public ICommand RegisterCommand { get; }
        public ICommand SyncDataCommand { get; }
        public ICommand ShowRegisterModeCommand { get; }
        public ICommand ShowLoginModeCommand { get; }
        public ICommand ToggleAutoSyncCommand { get; }

        private bool _isAutoSyncEnabled;

        public string Email
        {
            get => _email;
            set
            {
                _email = value;
                OnPropertyChanged(nameof(Email));
            }
        }

        public string Password
        {
            get => _password;
            set
            {
                _password = value;
                OnPropertyChanged(nameof(Password));
            }
        }

        public string DisplayName
        {
            get => _displayName;
            set
            {
                _displayName = value;
                OnPropertyChanged(nameof(DisplayName));
            }
        }

        public bool IsLoggedIn
        {
            get => _isLoggedIn;
            set
            {
                _isLoggedIn = value;
                OnPropertyChanged(nameof(IsLoggedIn));
                // IsNotLoggedIn is computed from this property and has no setter, so its
                // notification must be raised here.
                OnPropertyChanged(nameof(IsNotLoggedIn));
            }
        }

        public bool IsNotLoggedIn => !IsLoggedIn;

        private bool _isLoginMode = true;
        public bool IsLoginMode
        {
            get => _isLoginMode;
            set
            {
                _isLoginMode = value;
                OnPropertyChanged(nameof(IsLoginMode));
            }
        }

        public string CurrentUserEmail
        {
            get => _currentUserEmail;
            set
            {
                _currentUserEmail = value;
                OnPropertyChanged(nameof(CurrentUserEmail));
            }
        }

        public bool EnableAutoLogin
        {
            get => _enableAutoLogin;
            set
            {
                _enableAutoLogin = value;
                OnPropertyChanged(nameof(EnableAutoLogin));
            }
        }

        public bool IsSyncing
        {
            get => _isSyncing;
            set
            {
                _isSyncing = value;
                OnPropertyChanged(nameof(IsSyncing));
            }
        }

        public string SyncStatus
        {
            get => _syncStatus;
            set
            {
                _syncStatus = value;
                OnPropertyChanged(nameof(SyncStatus));
            }
        }

        public bool IsAutoSyncEnabled
        {
            get => _isAutoSyncEnabled;
            set
            {
                // The equality check keeps the mirroring with AutoSyncManager from raising a
                // notification when the value is unchanged.
                if (_isAutoSyncEnabled != value)
                {
                    _isAutoSyncEnabled = value;
                    OnPropertyChanged(nameof(IsAutoSyncEnabled));
                }
            }
        }

        /// <summary>
        /// Returns the single static collection, so every instance of this view model shows the
        /// same entries.
        /// </summary>
        public ObservableCollection<SyncLogItem> SyncLogs => SyncLogManager.Logs;

        public AccountManagementViewModel(ShellWindow shell)
        {
            _shell = shell;
            _authService = new FirebaseAuthService();
            _databaseService = new FirebaseDatabaseService();

            LoginCommand = new RelayCommand(async () => await LoginAsync());
            LogoutCommand = new RelayCommand(async () => await LogoutAsync());
            RegisterCommand = new RelayCommand(async () => await RegisterAsync());
            SyncDataCommand = new RelayCommand(async () => await SyncDataAsync());
            ShowRegisterModeCommand = new RelayCommand(() => IsLoginMode = false);
            ShowLoginModeCommand = new RelayCommand(() => IsLoginMode = true);
            ToggleAutoSyncCommand = new RelayCommand(() => ToggleAutoSync());

            IsLoginMode = true;
            EnableAutoLogin = LoginSettings.Load().EnableAutoLogin; // 保存された自動ログインの選択

            // 初期化処理
            InitializeAsync();

            // 自動同期状態を反映
            IsAutoSyncEnabled = AutoSyncManager.Instance.IsAutoSyncEnabled;

            // 自動同期マネージャーからのイベント
            AutoSyncManager.Instance.PropertyChanged += (s, e) =>
            {
                // Only the auto-sync flag is mirrored; ToggleAutoSync relies on this handler to
                // update IsAutoSyncEnabled after it flips the manager's value.
                if (e.PropertyName == "IsAutoSyncEnabled")
                {
                    IsAutoSyncEnabled = AutoSyncManager.Instance.IsAutoSyncEnabled;
                }
            };
        }

        /// <summary>
        /// Started from the constructor as async void, so the constructor returns before the
        /// session is restored; failures are caught here and shown or logged instead of escaping.
        /// It first uses the session already held by AuthStateManager, then a saved refresh token;
        /// if neither applies or the refresh fails, the view stays logged out.
        /// </summary>
        private async void InitializeAsync()
        {
            try
            {
                // AuthStateManagerから現在のユーザー情報を取得
                var currentUser = await AuthStateManager.Instance.GetCurrentUserAsync();
                if (currentUser != null)
                {
                    // UIスレッドでプロパティを更新
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        Email = currentUser.Email;
                        DisplayName = currentUser.DisplayName;
                        IsLoggedIn = true;
                        CurrentUserEmail = currentUser.Email;
                    });

                    // Databaseサービスに認証トークンを設定
                    _databaseService.SetAuthToken(currentUser.IdToken);
                    _databaseService.SetCurrentUser(currentUser.Uid);

                    // リアルタイム同期を開始
                    await StartRealtimeSync();

                    AddSyncLog("AuthStateManagerからログイン状態を復元", DateTime.Now, "成功");
                }
                else
                {
                    // AuthStateManagerにユーザー情報がない場合は、保存されたログイン情報をチェック
                    var savedLoginInfo = LoadLoginInfo();
                    // Four conditions must hold; LoadLoginInfo already returns null when
                    // auto-login is off or the email is empty, so the refresh token test is the
                    // one that adds a new requirement here.
                    if (savedLoginInfo != null && savedLoginInfo.EnableAutoLogin &&
                        !string.IsNullOrEmpty(savedLoginInfo.Email) && !string.IsNullOrEmpty(savedLoginInfo.RefreshToken))
                    {
                        try
                        {
                            // リフレッシュトークンを使用して自動ログイン
                            var authService = new FirebaseAuthService();
                            // The token endpoint reply is mapped only to uid and tokens, so email
                            // and display name are filled from the saved record before the user is
                            // stored in AuthStateManager.
                            var refreshedUser = await authService.RefreshIdTokenAsync(savedLoginInfo.RefreshToken);

                            // メールアドレスと表示名は保存された情報から復元
                            refreshedUser.Email = savedLoginInfo.Email;
                            refreshedUser.DisplayName = savedLoginInfo.DisplayName;

                            // AuthStateManagerに保存
                            await AuthStateManager.Instance.SetCurrentUserAsync(refreshedUser);

                            // UIを更新
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                Email = refreshedUser.Email;
                                DisplayName = refreshedUser.DisplayName;
                                IsLoggedIn = true;
                                CurrentUserEmail = refreshedUser.Email;
                            });

                            // Databaseサービスに認証トークンを設定
                            _databaseService.SetAuthToken(refreshedUser.IdToken);
                            _databaseService.SetCurrentUser(refreshedUser.Uid);

                            // リアルタイム同期を開始
                            await StartRealtimeSync();

                            AddSyncLog("保存済み情報で自動ログイン", DateTime.Now, "成功");
                            System.Diagnostics.Debug.WriteLine($"[InitializeAsync] 自動ログイン成功 - Email: {Email}, DisplayName: {DisplayName}");
                            System.Diagnostics.Debug.WriteLine($"[InitializeAsync] CurrentUserEmail: {CurrentUserEmail}");
                            System.Diagnostics.Debug.WriteLine($"[InitializeAsync] IsLoggedIn: {IsLoggedIn}");
                        }
                        catch (Exception ex)
                        {
                            // The saved credentials are left in place, so the next start attempts
                            // the refresh again.
                            AddSyncLog($"自動ログイン失敗: {ex.Message}", DateTime.Now, "エラー");
                            // 保存情報は保ったまま、ログインは未ログイン扱い
                            IsLoggedIn = false;
                            CurrentUserEmail = "";
                        }
                    }
                    else
                    {
                        IsLoggedIn = false;
                        CurrentUserEmail = "";
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches anything not handled above, including a failure while reading
                // AuthStateManager or updating the UI.
                MessageBox.Show($"初期化エラー: {ex.Message}", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns null when auto-login is off, no email is saved, or loading throws (the message
        /// goes to the console). SavedAt is set to the time of loading, not to when the data was
        /// written.
        /// </summary>
        private LoginInfo LoadLoginInfo()
        {
            try
            {
                // LoginSettingsクラスを使用してログイン情報を読み込み
                var loginSettings = LoginSettings.Load();

                // デバッグ用ログ
                System.Diagnostics.Debug.WriteLine($"[LoadLoginInfo] EnableAutoLogin: {loginSettings.EnableAutoLogin}");
                System.Diagnostics.Debug.WriteLine($"[LoadLoginInfo] SavedEmail: {loginSettings.SavedEmail}");
                System.Diagnostics.Debug.WriteLine($"[LoadLoginInfo] SavedDisplayName: {loginSettings.SavedDisplayName}");

                if (loginSettings.EnableAutoLogin && !string.IsNullOrEmpty(loginSettings.SavedEmail))
                {
                    var loginInfo = new LoginInfo
                    {
                        Email = loginSettings.SavedEmail,
                        DisplayName = loginSettings.SavedDisplayName,
                        IdToken = loginSettings.SavedIdToken,
                        RefreshToken = loginSettings.SavedRefreshToken,
                        EnableAutoLogin = loginSettings.EnableAutoLogin,
                        SavedAt = DateTime.Now
                    };

                    System.Diagnostics.Debug.WriteLine($"[LoadLoginInfo] ログイン情報読み込み成功 - Email: {loginInfo.Email}, DisplayName: {loginInfo.DisplayName}");
                    return loginInfo;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ログイン情報読み込みエラー: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// With auto-login on, writes the given email, display name and both tokens and turns the
        /// flag on; otherwise blanks all four and turns the flag off. The branch follows the
        /// EnableAutoLogin property. Errors go to the console and are not rethrown.
        /// </summary>
        private void SaveLoginInfo(string email, string displayName, string idToken, string refreshToken, bool enableAutoLogin)
        {
            try
            {
                var loginSettings = LoginSettings.Load();
                if (EnableAutoLogin)
                {
                    loginSettings.SavedEmail = email;
                    loginSettings.SavedDisplayName = displayName;
                    loginSettings.SavedIdToken = idToken;
                    loginSettings.SavedRefreshToken = refreshToken;
                    loginSettings.EnableAutoLogin = true;
                }
                else
                {
                    // 自動ログインが無効な場合は、情報をクリア
                    loginSettings.SavedEmail = "";
                    loginSettings.SavedDisplayName = "";
                    loginSettings.SavedIdToken = "";
                    loginSettings.SavedRefreshToken = "";
                    loginSettings.EnableAutoLogin = false;
                }
                loginSettings.Save();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ログイン情報保存エラー: {ex.Message}");
            }
        }

        private void ToggleAutoSync()
        {
            AutoSyncManager.Instance.IsAutoSyncEnabled = !AutoSyncManager.Instance.IsAutoSyncEnabled;
            // UIの表示は自動同期マネージャーからのイベントで自動的に更新される
        }

        /// <summary>
        /// Limits password attempts with a counter stored in LoginSettings: five counted failures
        /// start a one-minute lockout measured in UTC. Network errors, timeouts and bare
        /// HTTP-status errors are not counted; an exception carrying a Firebase error code is. On
        /// success it follows the shared sign-in steps and then saves or clears the stored
        /// credentials.
        /// </summary>
        private async Task LoginAsync()
        {
            var settings = LoginSettings.Load();
            // ロックアウト中ならメッセージを表示して中止
            if (settings.LockoutStartTime != null)
            {
                // Example: a lockout started at t; an attempt at t+40s gives lockoutEnd t+60s and
                // remaining (int)20.x = 20 seconds.
                DateTime lockoutEnd = settings.LockoutStartTime.Value.AddMinutes(1);
                if (DateTime.UtcNow < lockoutEnd)
                {
                    int remaining = (int)(lockoutEnd - DateTime.UtcNow).TotalSeconds;
                    MessageBox.Show($"パスワードを5回間違えたため、あと{remaining}秒間ログインできません。", "ロック中", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                else
                {
                    // ロック解除後はリセット
                    settings.FailedLoginCount = 0;
                    settings.LockoutStartTime = null;
                    settings.Save();
                }
            }

            // Checked after the lockout test, so empty input during a lockout still shows the
            // lockout message, and empty input never changes the counter.
            if (string.IsNullOrEmpty(Email) || string.IsNullOrEmpty(Password))
            {
                MessageBox.Show("メールアドレスとパスワードを入力してください。", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                IsSyncing = true;
                SyncStatus = "ログイン中...";

                // Throws on any non-success reply; the message is Firebase's error code or "HTTP
                // <status>", as built by FirebaseAuthService.SendAsync.
                var user = await _authService.LoginAsync(Email, Password);

                if (user != null)
                {
                    // AuthStateManagerにユーザー情報を保存
                    await AuthStateManager.Instance.SetCurrentUserAsync(user);

                    // 成功したらカウンターリセット
                    settings.FailedLoginCount = 0;
                    settings.LockoutStartTime = null;
                    // Saved before SaveLoginInfo and ClearLoginInfo load their own copies of the
                    // settings, so this instance is not written again after them.
                    settings.Save();

                    IsLoggedIn = true;
                    CurrentUserEmail = user.Email;

                    // Databaseサービスにユーザー情報を設定
                    _databaseService.SetCurrentUser(user.Uid);
                    _databaseService.SetAuthToken(user.IdToken);

                    // リアルタイム同期を開始
                    await StartRealtimeSync();

                    // ログイン情報を保存
                    if (EnableAutoLogin)
                    {
                        // Stores the refresh token that InitializeAsync uses for automatic sign-in
                        // on the next start.
                        SaveLoginInfo(user.Email, user.DisplayName, user.IdToken, user.RefreshToken, true);
                        AddSyncLog("ログイン情報を保存しました", DateTime.Now, "情報");
                    }
                    else
                    {
                        SaveLoginInfo(user.Email, user.DisplayName, user.IdToken, user.RefreshToken, false);
                        ClearLoginInfo();
                    }

                    MessageBox.Show("ログインに成功しました。", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // The "HTTP " prefix matches the fallback message SendAsync throws when an error
                // body has no readable code.
                if (ex is HttpRequestException || ex is TaskCanceledException || ex.Message.StartsWith("HTTP "))
                {
                    // 通信やサーバーのエラーはパスワードの誤りとして数えない
                    MessageBox.Show($"ログインエラー: {ex.Message}", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // 失敗回数をインクリメント
                settings.FailedLoginCount++;
                // Example: after the third counted failure the message says 2 tries remain; the
                // fifth sets LockoutStartTime instead.
                if (settings.FailedLoginCount >= 5)
                {
                    settings.LockoutStartTime = DateTime.UtcNow;
                    MessageBox.Show($"パスワードを5回間違えたため、1分間ログインできません。", "ロック中", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    MessageBox.Show($"ログインエラー: {ex.Message}（あと{5 - settings.FailedLoginCount}回でロック）", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                // Saved in both branches so the next LoginAsync, which loads the settings again,
                // sees the new count or lockout.
                settings.Save();
            }
            finally
            {
                // Runs on every exit from the try block, including the early return for network
                // errors, so the busy state always clears.
                IsSyncing = false;
                SyncStatus = "";
            }
        }

        /// <summary>
        /// Order of steps: clear the logged-in state, stop realtime sync, clear AuthStateManager,
        /// log, show the login overlay, then blank the saved email and tokens. Any exception stops
        /// the remaining steps and is shown in a message box.
        /// </summary>
        private async Task LogoutAsync()
        {
            try
            {
                // Completes at once; the service has no server session to end.
                await _authService.LogoutAsync();
                IsLoggedIn = false;
                CurrentUserEmail = "";

                // リアルタイム同期を停止
                await StopRealtimeSync();

                // AuthStateManagerからもログアウト
                await AuthStateManager.Instance.LogoutAsync();

                AddSyncLog("ログイン情報をクリアしました", DateTime.Now, "情報");

                // ログインフォームを表示させる
                ShowLoginFormAfterLogout();

                // ログイン情報をクリア
                ClearLoginInfo();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"ログアウトエラー: {ex.Message}", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Does nothing unless the shell's frame is currently showing a StartupPage.
        /// </summary>
        private void ShowLoginFormAfterLogout()
        {
            if (_shell?.MainFrame.Content is StartupPage startupPage)
                startupPage.ShowLoginOverlay();
        }

        /// <summary>
        /// Requires all three fields. Unlike LoginAsync, failures here never change the lockout
        /// counter. On success it follows the same sign-in steps as a login.
        /// </summary>
        private async Task RegisterAsync()
        {
            if (string.IsNullOrEmpty(Email) || string.IsNullOrEmpty(Password) || string.IsNullOrEmpty(DisplayName))
            {
                MessageBox.Show("すべての項目を入力してください。", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                IsSyncing = true;
                SyncStatus = "アカウント作成中...";

                var user = await _authService.RegisterAsync(Email, Password, DisplayName);
                
                if (user != null)
                {
                    // AuthStateManagerにユーザー情報を保存
                    await AuthStateManager.Instance.SetCurrentUserAsync(user);
                    
                    IsLoggedIn = true;
                    CurrentUserEmail = user.Email;
                    
                    // Databaseサービスにユーザー情報を設定
                    _databaseService.SetCurrentUser(user.Uid);
                    _databaseService.SetAuthToken(user.IdToken);
                    
                    // リアルタイム同期を開始
                    await StartRealtimeSync();
                    
                    // ログイン情報を保存
                    if (EnableAutoLogin)
                    {
                        SaveLoginInfo(user.Email, user.DisplayName, user.IdToken, user.RefreshToken, true);
                        AddSyncLog("ログイン情報を保存しました", DateTime.Now, "情報");
                    }
                    else
                    {
                        SaveLoginInfo(user.Email, user.DisplayName, user.IdToken, user.RefreshToken, false);
                        ClearLoginInfo();
                    }

                    MessageBox.Show("アカウント作成に成功しました。", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"アカウント作成エラー: {ex.Message}", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsSyncing = false;
                SyncStatus = "";
            }
        }

        private async Task SyncDataAsync()
        {
            // Without a login the database service has no user or token set, so the sync is
            // refused here.
            if (!IsLoggedIn)
            {
                MessageBox.Show("ログインしてください。", "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                IsSyncing = true;
                SyncStatus = "データ同期中...";

                // Errors are both logged and shown, unlike realtime sync errors, which are only
                // logged.
                await _databaseService.SyncAllDataAsync();

                AddSyncLog("データ同期完了", DateTime.Now, "成功");
            }
            catch (Exception ex)
            {
                AddSyncLog($"同期エラー: {ex.Message}", DateTime.Now, "エラー");
                MessageBox.Show($"同期エラー: {ex.Message}", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsSyncing = false;
                SyncStatus = "";
            }
        }

        // リアルタイム同期関連のメソッド
        private async Task StartRealtimeSync()
        {
            // Errors are logged and not rethrown, so a failing realtime connection never aborts
            // the login or restore that started it.
            try
            {
                await _databaseService.StartRealtimeSyncAsync(OnDataChanged);
                AddSyncLog("リアルタイム同期開始", DateTime.Now, "情報");
            }
            catch (Exception ex)
            {
                AddSyncLog($"リアルタイム同期エラー: {ex.Message}", DateTime.Now, "エラー");
            }
        }

        private async Task StopRealtimeSync()
        {
            try
            {
                // Called after IsLoggedIn is already false, so the UI shows logged out even if
                // stopping fails.
                await _databaseService.StopRealtimeSyncAsync();
                AddSyncLog("リアルタイム同期停止", DateTime.Now, "情報");
            }
            catch (Exception ex)
            {
                AddSyncLog($"リアルタイム同期停止エラー: {ex.Message}", DateTime.Now, "エラー");
            }
        }

        /// <summary>
        /// Callback passed to StartRealtimeSyncAsync; Dispatcher.Invoke runs the body synchronously
        /// on the UI thread, whatever thread the service calls from. A fileType ending in
        /// "_uploaded" is an upload confirmation: "x_uploaded" logs "x" and writes nothing. Any
        /// other fileType is a server change whose data is written to the local file.
        /// </summary>
        private void OnDataChanged(string fileType, string data)
        {
            // UIスレッドでログを追加
            Application.Current.Dispatcher.Invoke(() =>
            {
                // アップロード完了通知の場合は特別な処理
                if (fileType.EndsWith("_uploaded"))
                {
                    // Replace removes every occurrence of "_uploaded" in the name, not only the
                    // trailing one.
                    string originalFileType = fileType.Replace("_uploaded", "");
                    AddSyncLog($"{originalFileType} サーバーにアップロード完了", DateTime.Now, "成功");
                }
                else
                {
                    AddSyncLog($"{fileType} サーバーからデータ更新", DateTime.Now, "情報");

                    // ローカルファイルも更新
                    UpdateLocalData(fileType, data);
                }
            });
        }

        /// <summary>
        /// Writes the received data unchanged to &lt;AppData&gt;\V-Shift\&lt;fileType&gt;.json,
        /// creating the folder first if needed. Any error, including a rejected name, is logged and
        /// not thrown.
        /// </summary>
        private void UpdateLocalData(string fileType, string data)
        {
            try
            {
                // ローカルファイルを更新
                string localPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "V-Shift");
                if (!Directory.Exists(localPath))
                    Directory.CreateDirectory(localPath);

                string basePath = Path.GetFullPath(localPath);
                // The trailing separator keeps a sibling folder such as V-Shift2 from passing the
                // prefix test below.
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    basePath += Path.DirectorySeparatorChar;

                // GetFullPath resolves ".." segments, so a fileType of "..\x" becomes
                // <AppData>\x.json and is rejected; a rooted fileType replaces the folder in
                // Path.Combine and fails the same test.
                string filePath = Path.GetFullPath(Path.Combine(localPath, $"{fileType}.json"));
                if (!filePath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                {
                    AddSyncLog($"ローカルデータ更新エラー: 不正なファイル種別 {fileType}", DateTime.Now, "エラー");
                    return;
                }

                // Replaces any existing file with the whole payload.
                File.WriteAllText(filePath, data);
            }
            catch (Exception ex)
            {
                AddSyncLog($"ローカルデータ更新エラー: {ex.Message}", DateTime.Now, "エラー");
            }
        }

        /// <summary>
        /// Callers may be on any thread; SyncLogManager moves the insert to the UI thread.
        /// </summary>
        private void AddSyncLog(string message, DateTime timestamp, string status)
        {
            // ShellWindow経由ではなく、SyncLogManager経由で追加
            SyncLogManager.AddLog(message, timestamp, status);
        }

        // ログイン情報をクリアするメソッド
        public void ClearLoginInfo()
        {
            // Blanks the saved email, display name and both tokens but, unlike the off branch of
            // SaveLoginInfo, leaves EnableAutoLogin unchanged; the debug lines print that flag
            // before and after.
            try
            {
                System.Diagnostics.Debug.WriteLine("[ClearLoginInfo] ログイン情報をクリアします");
                var loginSettings = LoginSettings.Load();
                System.Diagnostics.Debug.WriteLine($"[ClearLoginInfo] クリア前 - EnableAutoLogin: {loginSettings.EnableAutoLogin}");
                
                loginSettings.SavedEmail = "";
                loginSettings.SavedDisplayName = "";
                loginSettings.SavedIdToken = "";
                loginSettings.SavedRefreshToken = "";
                loginSettings.Save();
                
                System.Diagnostics.Debug.WriteLine($"[ClearLoginInfo] クリア後 - EnableAutoLogin: {loginSettings.EnableAutoLogin}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"ログイン情報のクリアに失敗: {ex.Message}");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills name when no argument is given; the view's Loaded handler also
        /// calls this method by reflection, so renaming it stops that refresh.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
