/*
 * Code-behind for the startup page: it creates a view model tied to the shell window and exposes
 * methods that show or hide the loading, login and announcement overlays by switching their
 * Visibility. Two tab controls are kept mutually exclusive, with the chosen tab's Tag passed to
 * the view model's SelectedMenu. A first-run check, performed at most once per process through a
 * static flag, opens an initial setup dialog when either list file is missing from the
 * application-data folder. Closing an announcement marks its version as read through the view
 * model.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace V_Shift
{
    public partial class StartupPage : Page
    {
        private string _selectedExcelFilePath;
        /// <summary>
        /// Static, so the check happens once per process even if several startup pages are created.
        /// </summary>
        private static bool _isFirstRunChecked = false;
        /// <summary>
        /// The announcement currently on screen, kept so that HideAnnounceOverlay knows which
        /// version to mark as read; null when none is shown.
        /// </summary>
        private AnnounceModel _currentAnnounceOverlay;

        public StartupPage(ShellWindow shell)
        {
            InitializeComponent();
            // ShellWindow reads this DataContext right after construction to keep its view model
            // reference, so it has to be assigned in the constructor.
            this.DataContext = new StartupPageViewModel(shell);
        }

        /// <summary>
        /// 初回設定ダイアログを表示すべきか判定
        /// </summary>
        private bool ShouldShowInitialSetup()
        {
            // The flag is set before the files are tested, so the dialog is never offered twice in
            // one run, even if it was cancelled.
            if (_isFirstRunChecked) return false;
            _isFirstRunChecked = true;

            // 1. ユーザーリストファイルが存在しない
            var userFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "V-Shift", "UserList.json");
            
            // 2. スタッフリストファイルが存在しない
            var staffFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "V-Shift", "StaffList.json");
            
            // True when either file is absent, for example a user list present but no staff list.
            return !File.Exists(userFilePath) || !File.Exists(staffFilePath);
        }

        /// <summary>
        /// 初回設定ダイアログを表示
        /// </summary>
        private void ShowInitialSetupDialog()
        {
            // Uses Application.Current.MainWindow rather than the shell passed to the constructor;
            // if that window is not a ShellWindow, only a message is shown.
            var shell = Application.Current.MainWindow as ShellWindow;
            if (shell != null)
            {
                var dialog = new InitialSetupDialog(shell)
                {
                    Owner = Application.Current.MainWindow
                };
                
                // ShowDialog blocks until the dialog closes, and only a true result keeps the
                // selected Excel file path.
                if (dialog.ShowDialog() == true)
                {
                    // 選択されたExcelファイルのパスを保持
                    _selectedExcelFilePath = dialog.SelectedExcelFilePath;
                }
            }
            else
            {
                MessageBox.Show("メインウィンドウが見つかりませんでした");
            }
        }

        /// <summary>
        /// ローディングオーバーレイを表示
        /// </summary>
        public void ShowLoadingOverlay()
        {
            LoadingOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// ローディングオーバーレイを非表示
        /// </summary>
        public void HideLoadingOverlay()
        {
            LoadingOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// ログイン・アカウント作成オーバーレイを表示
        /// </summary>
        public void ShowLoginOverlay()
        {
            System.Diagnostics.Debug.WriteLine("ShowLoginOverlay called");
            LoginOverlay.Visibility = Visibility.Visible;
            System.Diagnostics.Debug.WriteLine($"LoginOverlay.Visibility set to: {LoginOverlay.Visibility}");
            
            // DataContext の確認
            var vm = this.DataContext as StartupPageViewModel;
            if (vm != null)
            {
                System.Diagnostics.Debug.WriteLine($"LoginForm in DataContext: {vm.LoginForm?.GetType().Name}");
            }
            else
            {
                System.Diagnostics.Debug.WriteLine($"DataContext is: {this.DataContext?.GetType().Name}");
            }
        }

        /// <summary>
        /// ログイン・アカウント作成オーバーレイを非表示
        /// </summary>
        public void HideLoginOverlay()
        {
            LoginOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// 初回起動時に初回設定ダイアログを表示（ページ読み込み完了後）
        /// </summary>
        public void CheckAndShowInitialSetup()
        {
            if (ShouldShowInitialSetup())
            {
                ShowInitialSetupDialog();
            }
        }

        private void MenuTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MenuTabControl.SelectedItem is TabItem selectedTab && this.DataContext is StartupPageViewModel vm)
            {
                var tag = selectedTab.Tag?.ToString();
                if (!string.IsNullOrEmpty(tag))
                {
                    // Clearing the other control raises its SelectionChanged with no selected
                    // item, which its type check ignores, so the two handlers do not trigger each
                    // other in a loop.
                    SettingsTabControl.SelectedIndex = -1; // 設定タブの選択を解除
                    vm.SelectedMenu = tag; // 能動的にViewModelを切り替え
                }
            }
        }

        private void SettingsTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SettingsTabControl.SelectedItem is TabItem selectedTab && this.DataContext is StartupPageViewModel vm)
            {
                var tag = selectedTab.Tag?.ToString();
                if (!string.IsNullOrEmpty(tag))
                {
                    MenuTabControl.SelectedIndex = -1; // メインタブの選択を解除
                    vm.SelectedMenu = tag; // 能動的にViewModelを切り替え
                }
            }
        }

        /// <summary>
        /// AnnounceOverlayを表示
        /// </summary>
        public void ShowAnnounceOverlay(AnnounceModel announce)
        {
            // Each call builds a new overlay control; a previously shown announcement is replaced
            // without being marked as read.
            AnnounceOverlay.Visibility = Visibility.Visible;
            
            // AnnounceOverlayControlをDataContextバインドして表示
            var overlayControl = new AnnounceOverlayControl();
            overlayControl.DataContext = announce;
            AnnounceOverlayContent.Content = overlayControl;
            _currentAnnounceOverlay = announce;
        }

        /// <summary>
        /// AnnounceOverlayを非表示にして既読にする（×ボタン）
        /// </summary>
        public void HideAnnounceOverlay()
        {
            AnnounceOverlay.Visibility = Visibility.Collapsed;
            AnnounceOverlayContent.Content = null;

            // Reading is recorded both in the view model by Version and on the model's IsRead
            // flag; if DataContext is not the expected view model, the reference is kept and
            // nothing is marked.
            if (_currentAnnounceOverlay != null && this.DataContext is StartupPageViewModel vm)
            {
                vm.MarkAnnounceAsRead(_currentAnnounceOverlay.Version);
                _currentAnnounceOverlay.IsRead = true;
                _currentAnnounceOverlay = null;
            }
        }

        private void AnnounceOverlayClose_Click(object sender, RoutedEventArgs e)
        {
            HideAnnounceOverlay();
        }
    }
}
