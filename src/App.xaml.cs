/*
 * Starts and ends the WPF app around a saved login. On startup it reads LoginSettings and, when
 * auto-login is on and a refresh token is stored, queues async work that refreshes the token,
 * gives the user to AuthStateManager and copies the saved email and name into the shell's account
 * view model; it then shows the ShellWindow. On exit it logs out and clears login data unless
 * auto-login is on.
 */
using System.Windows;
using System.Diagnostics;

namespace V_Shift
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The auto-login work is only queued on the dispatcher here, so it runs after this method
        /// returns, once the ShellWindow shown at the end already exists.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            
            // WPFバインディングエラーの表示を抑制
            PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Warning;
            
            // 保存された認証情報の復元
            try
            {
                // Errors from loading settings or queuing the work fall to the outer catch, and
                // startup still shows the shell. Only whether a refresh token exists is logged.
                var settings = LoginSettings.Load();
                System.Diagnostics.Debug.WriteLine($"[OnStartup] settings.EnableAutoLogin: {settings.EnableAutoLogin}");
                System.Diagnostics.Debug.WriteLine($"[OnStartup] settings.SavedRefreshToken: {(string.IsNullOrEmpty(settings.SavedRefreshToken) ? "null" : "exists")}");
                
                // 自動ログインが有効な場合は、認証情報を復元
                if (settings.EnableAutoLogin && !string.IsNullOrEmpty(settings.SavedRefreshToken))
                {
                    System.Diagnostics.Debug.WriteLine("[OnStartup] 自動ログインを試行します");
                    
                    // ディスパッチャーを使用してUIスレッドで実行
                    Current.Dispatcher.BeginInvoke(new System.Action(async () =>
                    {
                        // The async lambda is passed as an Action, so it runs as async void and
                        // its failures never reach the outer catch; this inner try logs them
                        // instead, and a failed refresh skips SetCurrentUserAsync.
                        try
                        {
                            var authService = new FirebaseAuthService();
                            var refreshedUser = await authService.RefreshIdTokenAsync(settings.SavedRefreshToken);
                            // The refreshed user takes Email and DisplayName from the saved
                            // settings before AuthStateManager receives it.
                            refreshedUser.Email = settings.SavedEmail;
                            refreshedUser.DisplayName = settings.SavedDisplayName;
                            
                            await AuthStateManager.Instance.SetCurrentUserAsync(refreshedUser);
                            System.Diagnostics.Debug.WriteLine("[OnStartup] 自動ログイン成功");
                            
                            // AccountManagementViewModelのプロパティも確実に更新
                            try
                            {
                                // The account view model is reached through the shell's
                                // DataContext and a private field read by reflection by name. If
                                // the DataContext is not a StartupPageViewModel or the field is
                                // renamed, the lookup gives null and the update is skipped without
                                // error.
                                var shell = Current.MainWindow as ShellWindow;
                                if (shell != null)
                                {
                                    var startupViewModel = shell.DataContext as StartupPageViewModel;
                                    if (startupViewModel != null)
                                    {
                                        var amvmField = typeof(StartupPageViewModel).GetField("_accountManagementViewModel", 
                                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                        var amvm = amvmField?.GetValue(startupViewModel) as AccountManagementViewModel;
                                        if (amvm != null)
                                        {
                                            amvm.Email = settings.SavedEmail;
                                            amvm.DisplayName = settings.SavedDisplayName;
                                            amvm.IsLoggedIn = true;
                                            amvm.CurrentUserEmail = settings.SavedEmail;
                                            System.Diagnostics.Debug.WriteLine($"[OnStartup] AccountManagementViewModelのプロパティを更新しました - Email: {settings.SavedEmail}, DisplayName: {settings.SavedDisplayName}");
                                        }
                                    }
                                }
                            }
                            catch (System.Exception ex)
                            {
                                System.Diagnostics.Debug.WriteLine($"[OnStartup] AccountManagementViewModel更新エラー: {ex.Message}");
                            }
                        }
                        catch (System.Exception ex)
                        {
                            System.Diagnostics.Debug.WriteLine($"[OnStartup] 自動ログイン失敗: {ex.Message}");
                        }
                    }));
                }
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[OnStartup] 自動ログイン処理エラー: {ex.Message}");
            }
            
            // シェル起動
            var shellWindow = new ShellWindow();
            shellWindow.Show();
        }

        /// <summary>
        /// Nothing in this class calls this handler, so it runs only if App.xaml attaches it to the
        /// Startup event.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            var shell = new ShellWindow();
            shell.Show();
        }
        protected override void OnExit(ExitEventArgs e)
        {
            // The choice reads the settings file at exit, so the last saved EnableAutoLogin wins.
            base.OnExit(e);
            try
            {
                var settings = LoginSettings.Load();
                System.Diagnostics.Debug.WriteLine($"[OnExit] settings.EnableAutoLogin: {settings.EnableAutoLogin}");
                System.Diagnostics.Debug.WriteLine($"[OnExit] settings.SavedEmail: {settings.SavedEmail}");
                System.Diagnostics.Debug.WriteLine($"[OnExit] settings.SavedIdToken: {(string.IsNullOrEmpty(settings.SavedIdToken) ? "null" : "exists")}");
                System.Diagnostics.Debug.WriteLine($"[OnExit] settings.SavedRefreshToken: {(string.IsNullOrEmpty(settings.SavedRefreshToken) ? "null" : "exists")}");
                
                if (!settings.EnableAutoLogin)
                {
                    System.Diagnostics.Debug.WriteLine($"[OnExit] EnableAutoLoginがfalseなのでログアウト処理を実行");
                    var logoutTask = AuthStateManager.Instance.LogoutAsync();
                    // Wait blocks until LogoutAsync finishes. A failure comes back as an
                    // AggregateException, which the catch logs, and ClearLoginInfo is then
                    // skipped.
                    logoutTask.Wait();
                    // This view model, built with a null argument, exists only to run
                    // ClearLoginInfo.
                    var viewModel = new AccountManagementViewModel(null);
                    viewModel.ClearLoginInfo();
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine($"[OnExit] EnableAutoLoginがtrueなのでログアウト処理をスキップ");
                }
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"アプリ終了時の自動ログアウトに失敗: {ex.Message}");
            }
        }

        /// <summary>
        /// Maps true to Visible and false to Collapsed, so hidden elements take no layout space.
        /// The value must be a bool, because null or another type throws at the cast. ConvertBack
        /// throws, so the converter only suits one-way bindings.
        /// </summary>
        public class BoolToVisibilityConverter : System.Windows.Data.IValueConverter
        {
            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
                => (bool)value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
                => throw new System.NotSupportedException();
        }
    }

}
