/*
 * Drives the startup page, where a string menu key chooses which view or view model is shown. The
 * constructor selects the first menu key, builds the login form and wires its events, and
 * initializes the auto-sync singleton. It then queues, on the dispatcher, an authentication check
 * followed by the announcement fetch. Authentication either refreshes the stored token and
 * configures auto-sync, or asks the StartupPage for its login overlay; a later login success
 * configures auto-sync too. Most UI calls reach the StartupPage through the main ShellWindow's
 * frame and do nothing when another page is showing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Input;
using V_Shift.Views;
using System.IO;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Net.Http;

namespace V_Shift
{
    public class StartupPageViewModel : INotifyPropertyChanged
    {
        private string _selectedMenu;
        private object _currentViewModel;
        private object _loginForm;
        private AccountManagementViewModel _accountManagementViewModel;
        private ObservableCollection<AnnounceModel> _announcements = new ObservableCollection<AnnounceModel>();
        private ShellWindow _shell;
        private AnnounceModel _selectedAnnouncement;
        /// <summary>
        /// Created together with the view model, so the read-state file is loaded before any
        /// announcement is fetched.
        /// </summary>
        private AnnounceReadManager _announceReadManager = new AnnounceReadManager();

        public ICommand SelectMenuCommand { get; }

        public string SelectedMenu
        {
            get => _selectedMenu;
            set
            {
                // Only a real change rebuilds the view and syncs the tabs, so setting the same key
                // again keeps the current view instance.
                if (_selectedMenu != value)
                {
                    _selectedMenu = value;
                    OnPropertyChanged(nameof(SelectedMenu));
                    UpdateCurrentView();
                    UpdateTabSelection();
                }
            }
        }

        public object CurrentViewModel
        {
            get => _currentViewModel;
            set
            {
                _currentViewModel = value;
                OnPropertyChanged(nameof(CurrentViewModel));
            }
        }

        public object LoginForm
        {
            get => _loginForm;
            set
            {
                _loginForm = value;
                System.Diagnostics.Debug.WriteLine($"LoginForm property set to: {value?.GetType().Name}");
                OnPropertyChanged(nameof(LoginForm));
            }
        }

        public ObservableCollection<AnnounceModel> Announcements { get => _announcements; set { _announcements = value; OnPropertyChanged(nameof(Announcements)); } }
        public AnnounceModel SelectedAnnouncement { get => _selectedAnnouncement; set { _selectedAnnouncement = value; OnPropertyChanged(nameof(SelectedAnnouncement)); } }

        /// <summary>
        /// These strings act as keys: UpdateCurrentView switches on them and UpdateTabSelection
        /// compares them with tab Tag values, so renaming one needs matching changes in both
        /// places. UpdateCurrentView also handles keys that are not in this list; those can only
        /// arrive by setting SelectedMenu, for example through SelectMenuCommand's string
        /// parameter.
        /// </summary>
        public ObservableCollection<string> MenuItems { get; } = new ObservableCollection<string>
        {
            "ホーム",
            "新規シフト",
            "開く",
            "職員登録",
            "利用者登録",
            "アカウント管理"
        };

        public StartupPageViewModel(ShellWindow shell)
        {
            _shell = shell;
            // The command only forwards its string parameter to SelectedMenu, whose setter does
            // the view switching.
            SelectMenuCommand = new RelayCommand<string>(menu => SelectedMenu = menu);
            // Selecting the first item here builds the home view at once through the SelectedMenu
            // setter.
            SelectedMenu = MenuItems[0];
            InitializeLoginForm();
            InitializeAutoSyncManager();
            // Queued on the dispatcher, so both awaits run after the constructor returns, and the
            // announcement fetch starts only after the authentication check has finished.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
            {
                await CheckAuthenticationStateAsync();
                await FetchAnnouncementsAsync();
            }));
        }

        /// <summary>
        /// Builds the announcement list in three passes: remote probing by version number, then
        /// cached local files not seen remotely, then sorting, read marking and publishing to the
        /// UI.
        /// </summary>
        private async Task FetchAnnouncementsAsync()
        {
            //お知らせ処理
            //URLリストを作成
            string baseUrl = "https://announcements.example/Vshift-Product/Announcements/"; //API先
            string imageBaseUrl = "https://announcements.example/Vshift-Product/Announcements/Images/";
            string localDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "V-Shift");
            string localImageDir = Path.Combine(localDir, "AnnounceImages");
            Directory.CreateDirectory(localDir);
            Directory.CreateDirectory(localImageDir);
            int version = 0;
            bool found = true;
            var newAnnouncements = new List<AnnounceModel>();
            var remoteVersions = new HashSet<int>();
            using (var http = new HttpClient())
            {
                // Versions are probed from 0 upward and the loop stops at the first failed
                // request. If Announce0 and Announce2 exist but Announce1 returns 404,
                // GetStringAsync throws for Announce1 and Announce2 is never fetched remotely.
                while (found)
                {
                    string fileName = $"Announce{version}.json";
                    string url = baseUrl + fileName;
                    try
                    {
                        string json = await http.GetStringAsync(url);
                        var announce = JsonConvert.DeserializeObject<AnnounceModel>(json);
                        // JSON that deserializes to null is skipped, but the version still
                        // advances; that entry is neither listed nor cached.
                        if (announce != null)
                        {
                            announce.Version = version;
                            //URLリストから画像を取得する
                            //相対パスの場合は絶対パスに補完
                            if (!string.IsNullOrEmpty(announce.ImageUrl))
                            {
                                string remoteImageUrl = announce.ImageUrl;
                                // Values without an http prefix are treated as names inside the
                                // image folder; https values also pass this check, because they
                                // start with http.
                                if (!remoteImageUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                                {
                                    remoteImageUrl = imageBaseUrl + remoteImageUrl;
                                }
                                try
                                {
                                    // Images are cached by file name alone, so two URLs ending in
                                    // the same name share one local file and only the first is
                                    // downloaded.
                                    string imageFileName = Path.GetFileName(remoteImageUrl);
                                    string localImagePath = Path.Combine(localImageDir, imageFileName);
                                    //ローカルに無ければ保存
                                    if (!File.Exists(localImagePath))
                                    {
                                        byte[] imageBytes = await http.GetByteArrayAsync(remoteImageUrl);
                                        File.WriteAllBytes(localImagePath, imageBytes);
                                    }
                                    //アナウンスの画像URLをローカルパスに
                                    announce.ImageUrl = localImagePath;
                                }
                                catch (Exception ex)
                                {
                                    // After an image failure, ImageUrl keeps the value read from
                                    // the JSON, which may still be relative.
                                    System.Diagnostics.Debug.WriteLine($"Image download error: {ex.Message}");
                                }
                            }
                            //ファイルメタデータから日付取得
                            if (http.DefaultRequestHeaders != null)
                            {
                                try
                                {
                                    // A separate HEAD request reads the JSON file's Last-Modified
                                    // header, converted from UTC to local time; a missing header
                                    // or failed request falls back to the current time.
                                    using var request = new HttpRequestMessage(HttpMethod.Head, url);
                                    using var response = await http.SendAsync(request);
                                    if (response.Content.Headers.LastModified.HasValue)
                                    {
                                        //UTCから現在地のローカル時刻に
                                        announce.Date = response.Content.Headers.LastModified.Value.LocalDateTime;
                                    }
                                    else
                                    {
                                        announce.Date = DateTime.Now;
                                    }
                                }
                                catch
                                {
                                    announce.Date = DateTime.Now;
                                }
                            }
                            else
                            {
                                announce.Date = DateTime.Now;
                            }
                            newAnnouncements.Add(announce);
                            // The raw JSON is then saved under the same Announce{version}.json
                            // name, so the local pass can still list it later.
                            remoteVersions.Add(version);
                            //毎回新規取得してもお知らせの分しか容量を食わないので 思い切って消さずに保存する
                            File.WriteAllText(Path.Combine(localDir, fileName), json);
                        }
                        version++;
                    }
                    catch (HttpRequestException)
                    {
                        // HttpRequestException, such as a not-found status, marks the end of the
                        // series. Any other error, like malformed JSON, also stops probing but is
                        // logged.
                        found = false;
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"Announce fetch error: {ex.Message}");
                        found = false;
                    }
                }
            }
            //ローカル保存分を見て、リモートになくても追加
            foreach (var file in Directory.GetFiles(localDir, "Announce*.json"))
            {
                // Every cached Announce*.json file is read, including those just written by the
                // remote pass; those are filtered out by version below. A failure on one file
                // skips only that file.
                try
                {
                    var json = File.ReadAllText(file);
                    var announce = JsonConvert.DeserializeObject<AnnounceModel>(json);
                    //バージョンはリモート取得時と同じくファイル名（Announce{version}.json）から
                    if (announce != null && int.TryParse(Path.GetFileNameWithoutExtension(file).Substring("Announce".Length), out int fileVersion))
                    {
                        // The version is taken from the text after "Announce" in the file name, so
                        // Announce12.json gives 12. If that text is not an integer, Version stays
                        // as deserialized.
                        announce.Version = fileVersion;
                    }
                    // Versions already added by the remote pass are skipped, so cached copies only
                    // fill in entries the probe did not reach, such as those after a gap.
                    if (announce != null && !newAnnouncements.Exists(a => a.Version == announce.Version))
                    {
                        //画像URLもローカル化
                        if (!string.IsNullOrEmpty(announce.ImageUrl))
                        {
                            string remoteImageUrl = announce.ImageUrl;
                            if (!remoteImageUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                            {
                                remoteImageUrl = imageBaseUrl + remoteImageUrl;
                            }
                            try
                            {
                                string imageFileName = Path.GetFileName(remoteImageUrl);
                                string localImagePath = Path.Combine(localImageDir, imageFileName);
                                if (!File.Exists(localImagePath))
                                {
                                    // A new HttpClient is needed because the remote pass's client
                                    // was disposed when its using block ended.
                                    using var imageHttp = new HttpClient();
                                    byte[] imageBytes = await imageHttp.GetByteArrayAsync(remoteImageUrl);
                                    File.WriteAllBytes(localImagePath, imageBytes);
                                }
                                announce.ImageUrl = localImagePath;
                            }
                            catch (Exception ex)
                            {
                                System.Diagnostics.Debug.WriteLine($"Image download error: {ex.Message}");
                            }
                        }
                        //ファイルの最終更新日時を所得
                        try
                        {
                            var fileInfo = new FileInfo(file);
                            // Cached entries take the local file's write time, which is when the
                            // remote pass last saved the file, not the server's Last-Modified.
                            announce.Date = fileInfo.LastWriteTime;
                        }
                        catch
                        {
                            announce.Date = DateTime.Now;
                        }
                        newAnnouncements.Add(announce);
                    }
                }
                catch { }
            }
            //バージョン順でソート（降順）
            newAnnouncements.Sort((a, b) => b.Version.CompareTo(a.Version));
            //既読情報を反映
            foreach (var a in newAnnouncements)
            {
                // Read state comes from the persisted set and replaces whatever IsRead value the
                // JSON carried.
                a.IsRead = _announceReadManager.IsRead(a.Version);
            }
            // The collection is replaced as a whole, so bindings get one PropertyChanged for
            // Announcements rather than per-item changes.
            Announcements = new ObservableCollection<AnnounceModel>(newAnnouncements);
            // The first entry is preselected only when the announcement view is already open;
            // UpdateCurrentView does the same when that view is opened later.
            if (SelectedMenu == "お知らせ" && Announcements.Count > 0)
            {
                SelectedAnnouncement = Announcements[0];
            }
            //バナー表示：StartupPageを取得
            var shell = System.Windows.Application.Current.MainWindow as ShellWindow;
            // No banner appears unless StartupPage is the frame content. Because the list is
            // sorted in descending order, the first unread entry is the highest unread version.
            if (shell?.MainFrame.Content is V_Shift.StartupPage startupPage)
            {
                var latestUnread = newAnnouncements.FirstOrDefault(a => !a.IsRead);
                if (latestUnread != null)
                {
                    startupPage.ShowAnnounceOverlay(latestUnread);
                }
            }
        }
        
            private void InitializeLoginForm()
            {
                System.Diagnostics.Debug.WriteLine("InitializeLoginForm called");
                var loginForm = new LoginForm();
                LoginForm = loginForm;
                System.Diagnostics.Debug.WriteLine($"LoginForm created and set: {LoginForm != null}");

                // Events are wired only when the form's DataContext is a LoginFormViewModel.
                // Otherwise the actual type is logged, and login success never reaches this view
                // model.
                if (loginForm.DataContext is LoginFormViewModel loginFormViewModel)
                {
                    loginFormViewModel.LoginSuccess += OnLoginSuccess;
                    loginFormViewModel.RegisterRequested += OnRegisterRequested;
                    System.Diagnostics.Debug.WriteLine("LoginFormViewModel events subscribed");
                    return;
                }
            
            System.Diagnostics.Debug.WriteLine($"LoginForm DataContext is: {loginForm.DataContext?.GetType().Name}");
        }

        /// <summary>
        /// Any failure, including in the call to get the stored user, ends in the login overlay.
        /// </summary>
        private async Task CheckAuthenticationStateAsync()
        {
            System.Diagnostics.Debug.WriteLine("CheckAuthenticationStateAsync called");
            try
            {
                var currentUser = await AuthStateManager.Instance.GetCurrentUserAsync();
                System.Diagnostics.Debug.WriteLine($"Current user: {currentUser?.Email ?? "null"}");

                if (currentUser == null)
                {
                    // ログインしていない場合はログインフォームを表示
                    System.Diagnostics.Debug.WriteLine("User is null, showing login form");
                    ShowLoginForm();
                }
                else
                {
                    // ログイン済みの場合、自動的にIdTokenをリフレッシュ
                    System.Diagnostics.Debug.WriteLine("User is logged in, refreshing IdToken");
                    var authService = new FirebaseAuthService();
                    try
                    {
                        // The refreshed user comes from the refresh token; Email and DisplayName
                        // are copied onto it from the stored user before it is saved back.
                        var refreshedUser = await authService.RefreshIdTokenAsync(currentUser.RefreshToken);
                        refreshedUser.Email = currentUser.Email;
                        refreshedUser.DisplayName = currentUser.DisplayName;
                        await AuthStateManager.Instance.SetCurrentUserAsync(refreshedUser);
                        // AutoSyncManagerにも認証情報を設定
                        SetupAutoSyncManager(refreshedUser);
                    }
                    catch (Exception ex)
                    {
                        // A failed refresh shows the login overlay and returns before the initial
                        // setup check.
                        System.Diagnostics.Debug.WriteLine($"IdTokenリフレッシュ失敗: {ex.Message}");
                        ShowLoginForm();
                        return;
                    }
                    CheckInitialSetup();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"認証状態のチェックに失敗: {ex.Message}");
                // エラーの場合もログインフォームを表示
                ShowLoginForm();
            }
        }

        private void ShowLoginForm()
        {
            System.Diagnostics.Debug.WriteLine("ShowLoginForm called");
            
            // UIスレッドで実行
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // This runs later on the UI thread. If the main window is not a ShellWindow, or
                // its frame holds another page, only a debug line is written.
                var shell = System.Windows.Application.Current.MainWindow as ShellWindow;
                if (shell != null)
                {
                    System.Diagnostics.Debug.WriteLine("ShellWindow found in ShowLoginForm");
                if (shell.MainFrame.Content is V_Shift.StartupPage startupPage)
                    {
                        System.Diagnostics.Debug.WriteLine("StartupPage found in ShowLoginForm, calling ShowLoginOverlay");
                        startupPage.ShowLoginOverlay();
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine($"MainFrame.Content is: {shell.MainFrame.Content?.GetType().Name}");
                    }
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("MainWindow is not ShellWindow in ShowLoginForm");
                }
            }));
        }

        private void HideLoginForm()
        {
            // Unlike ShowLoginForm, this acts at once on the calling thread.
            var shell = System.Windows.Application.Current.MainWindow as ShellWindow;
            if (shell != null)
            {
            if (shell.MainFrame.Content is V_Shift.StartupPage startupPage)
                {
                    startupPage.HideLoginOverlay();
                }
            }
        }

        private void OnLoginSuccess(object sender, FirebaseUser user)
        {
            HideLoginForm();
            
            // 初期設定のチェック
            CheckInitialSetup();
            
            // AutoSyncManagerの認証情報を設定
            SetupAutoSyncManager(user);

            // アカウント管理はサインインしたアカウントで作り直す（リアルタイム同期も開き直す）
            _accountManagementViewModel = null;
            // Clearing the cached account view model forces a new one for the signed-in account.
            // It is rebuilt now only if that tab is showing; otherwise it is rebuilt on the next
            // selection.
            if (SelectedMenu == "アカウント管理") UpdateCurrentView();
        }

        private void OnRegisterRequested(object sender, EventArgs e)
        {
            System.Windows.MessageBox.Show("アカウント作成機能は現在開発中です。");
        }

        private void CheckInitialSetup()
        {
            var shell = System.Windows.Application.Current.MainWindow as ShellWindow;
            if (shell != null)
            {
                if (shell.MainFrame.Content is V_Shift.StartupPage startupPage)
                {
                    startupPage.CheckAndShowInitialSetup();
                }
            }
        }

        /// <summary>
        /// Most cases create a new view or control on every switch, so its state is lost when the
        /// menu changes; only the account management view model is reused. A key with no case
        /// leaves CurrentViewModel unchanged.
        /// </summary>
        private void UpdateCurrentView()
        {
            switch (SelectedMenu)
            {
                case "ホーム":
                    CurrentViewModel = new V_Shift.Views.HomeView(_shell);
                    break;
                case "新規シフト":
                    // New shift navigates the whole shell away instead of setting
                    // CurrentViewModel. The callback opens MainPage with an empty entry list only
                    // when the file name page reports success.
                    _shell.NavigateTo(new FileNameInputPage(_shell, (filePath, fileName, isSuccess) =>
                    {
                        if (isSuccess)
                        {
                        var shiftData = new ShiftData
                        {
                            FileName = fileName,
                            FilePath = filePath,
                            Entries = new System.Collections.Generic.List<ShiftEntry>()
                        };
                            _shell.NavigateTo(new MainPage(_shell, shiftData, DateTime.Today, filePath, fileName, isAutoSaveMode: true));
                        }
                    }));
                    break;
                case "開く":
                    // The callback loads the chosen path and opens MainPage; if ShiftDataManager
                    // returns null, nothing happens.
                    CurrentViewModel = new RecentFilesViewModel(path =>
                    {
                        var data = ShiftDataManager.LoadShiftData(path);
                        if (data != null)
                        {
                            string fileName = System.IO.Path.GetFileName(path);
                            _shell.NavigateTo(new MainPage(_shell, data, DateTime.Today, path, fileName, isAutoSaveMode: true));
                        }
                    });
                    break;
                case "職員登録":
                    CurrentViewModel = new EmployeeRegistrationPage(_shell);
                    break;
                case "利用者登録":
                    CurrentViewModel = new UserRegistrationPage(_shell);
                    break;
                case "お知らせ":
                    var announceControl = new V_Shift.AnnounceControl();
                    // The control binds to this view model itself, so it shares Announcements,
                    // SelectedAnnouncement and the read marking.
                    announceControl.DataContext = this;
                    CurrentViewModel = announceControl;
                    if (this.Announcements.Count > 0)
                    {
                        SelectedAnnouncement = this.Announcements[0];
                    }
                    break;
                case "フィードバック":
                    CurrentViewModel = new FeedbackControl(_shell);
                    break;
                case "エクセルファイルインポート":
                    CurrentViewModel = new ExcelImportControl(_shell);
                    break;
                case "アカウント管理":
                    if (_accountManagementViewModel == null)
                    {
                        _accountManagementViewModel = new AccountManagementViewModel(_shell);
                    }
                    var accountManagementView = new V_Shift.AccountManagementView();
                    accountManagementView.DataContext = _accountManagementViewModel;
                    CurrentViewModel = accountManagementView;
                    break;
            }
        }

        //それぞれのページ選択を反映
        private void UpdateTabSelection()
        {
            // Tabs are matched by Tag text equal to the selected key. A match in the menu tab
            // control clears the settings tab control's selection, and the reverse, so at most one
            // appears selected; a key found in neither leaves both unchanged.
            var shell = System.Windows.Application.Current.MainWindow as ShellWindow;
            if (shell != null)
            {
                //ShellWindow->StartupPage
                if (shell.MainFrame.Content is V_Shift.StartupPage startupPage)
                {
                    if (startupPage.MenuTabControl != null && startupPage.SettingsTabControl != null)
                    {
                        //メニュータブを検索
                        bool found = false;
                        foreach (System.Windows.Controls.TabItem tab in startupPage.MenuTabControl.Items)
                        {
                            if (tab.Tag?.ToString() == _selectedMenu)
                            {
                                startupPage.MenuTabControl.SelectedItem = tab;
                                startupPage.SettingsTabControl.SelectedIndex = -1; //選択解除
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            //アカウント管理タブを検索
                            foreach (System.Windows.Controls.TabItem tab in startupPage.SettingsTabControl.Items)
                            {
                                if (tab.Tag?.ToString() == _selectedMenu)
                                {
                                    startupPage.SettingsTabControl.SelectedItem = tab;
                                    startupPage.MenuTabControl.SelectedIndex = -1; //選択解除
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        private void InitializeAutoSyncManager()
        {
            try
            {
                AutoSyncManager.Instance.Initialize();
                // The log handler is attached on each call, and this method runs once for each
                // view model constructed.
                AutoSyncManager.Instance.OnSyncLog += (message) =>
                {
                    System.Diagnostics.Debug.WriteLine($"AutoSync: {message}");
                };
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"自動同期マネージャーの初期化に失敗: {ex.Message}");
            }
        }

        private void SetupAutoSyncManager(FirebaseUser user)
        {
            try
            {
                // The user id and token are set before sync starts, and sync starts only when it
                // is enabled. Errors, including a null user, are caught and logged.
                AutoSyncManager.Instance.SetCurrentUser(user.Uid);
                AutoSyncManager.Instance.SetAuthToken(user.IdToken);

                // 自動同期を開始
                if (AutoSyncManager.Instance.IsAutoSyncEnabled)
                {
                    AutoSyncManager.Instance.StartAutoSync();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"自動同期マネージャーの設定に失敗: {ex.Message}");
            }
        }

        public void MarkAnnounceAsRead(int version)
        {
            // The version is saved to disk first, then the matching item in the current list is
            // flagged. A version not in the list is still recorded.
            _announceReadManager.MarkAsRead(version);
            var target = Announcements.FirstOrDefault(x => x.Version == version);
            if (target != null) target.IsRead = true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
} 
