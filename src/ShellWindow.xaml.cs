/*
 * Hosts the app's pages in a single frame, opens on the startup page and coordinates the
 * application's shutdown. The constructor keeps a reference to the startup page's view model so
 * that, when the window closes, it can log out sessions that are signed in without auto-login.
 * Closing first asks an open MainPage to confirm; a refusal cancels the close, otherwise the
 * window logs out as needed and ends the whole application.
 */
using System.Windows;
using System.Windows.Controls;
using V_Shift.Views;

namespace V_Shift
{
    public partial class ShellWindow : Window
    {
        public StartupPageViewModel StartupPageViewModelRef { get; set; }
        public ShellWindow()
        {
            InitializeComponent();
            // GetRecentFiles also loads the recent-files list into ShiftDataManager's static cache
            // as a side effect; whichever branch runs, a StartupPage is created and shown.
            var recentFiles = ShiftDataManager.GetRecentFiles();
            if (recentFiles.Count > 0)
            {
                var startupPage = new StartupPage(this);
                // Kept so that OnClosing can still reach the view model after the frame has
                // navigated away from the startup page.
                if (startupPage.DataContext is StartupPageViewModel vm)
                    StartupPageViewModelRef = vm;
                MainFrame.Navigate(startupPage);
            }
            else
            {
                var startupPage = new StartupPage(this);
                if (startupPage.DataContext is StartupPageViewModel vm)
                    StartupPageViewModelRef = vm;
                MainFrame.Navigate(startupPage);
            }
        }
        public void NavigateTo(Page page)
        {
            MainFrame.Navigate(page);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // ページ遷移時の警告は ConfirmBeforeExit に任せる
            if (MainFrame.Content is MainPage mainPage)
            {
                // 終了時に保存確認のみを実行する（画面遷移ではない）
                if (!mainPage.ConfirmBeforeExit())
                {
                    e.Cancel = true;
                }
                System.Diagnostics.Debug.WriteLine("MainPage.content");
                // Passing the cancelled args to the base class still raises Closing for other
                // handlers before the early return.
                if (e.Cancel)
                {
                    base.OnClosing(e);
                    return;
                }
            }

            // ログアウト処理をマネージャーに委譲
            if (StartupPageViewModelRef != null)
            {
                // Reads a private field by name through reflection; if no such field exists,
                // GetField returns null and this logout step is skipped without error.
                var accountManagementField = typeof(StartupPageViewModel).GetField("_accountManagementViewModel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var accountVM = accountManagementField?.GetValue(StartupPageViewModelRef) as AccountManagementViewModel;
                if (accountVM != null && accountVM.IsLoggedIn && !accountVM.EnableAutoLogin)
                {
                    accountVM.LogoutCommand.Execute(null);
                }
                // LoginFormからログイン状態を取得
                var loginFormProp = typeof(StartupPageViewModel).GetProperty("LoginForm");
                var loginFormControl = loginFormProp?.GetValue(StartupPageViewModelRef) as FrameworkElement;
                if (loginFormControl is FrameworkElement el && el.DataContext is LoginFormViewModel loginForm)
                {
                    // 自動ログインが無効で、ログインしている時のみログアウト
                    if (loginForm.IsLoginEnabled && !loginForm.EnableAutoLogin)
                    {
                        // Wait blocks the UI thread until the logout task finishes, and any
                        // failure inside it surfaces here as an AggregateException.
                        AuthStateManager.Instance.LogoutAsync().Wait();
                    }
                }
            }
            System.Diagnostics.Debug.WriteLine("終了");
            base.OnClosing(e);
            // Shutdown ends the application as a whole, not just this window.
            System.Windows.Application.Current.Shutdown();
        }
        public void NavigateToHome()
        {
            MainFrame.Navigate(new V_Shift.Views.HomeView(this));
        }

    }
}
