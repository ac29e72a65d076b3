using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace V_Shift
{
    /// <summary>
    /// 自動同期: 有効な間、%AppData%\V-Shift のリストが変わるたびにサーバーへアップロードする（シングルトン）
    /// </summary>
    public class AutoSyncManager : INotifyPropertyChanged
    {
        private static readonly Lazy<AutoSyncManager> _instance = new Lazy<AutoSyncManager>(() => new AutoSyncManager());
        public static AutoSyncManager Instance => _instance.Value;

        private static readonly string DataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "V-Shift");
        private static readonly string SettingsFilePath = Path.Combine(DataDirectory, "auto_sync.json");

        // 書き込みで変更通知が続けて来るので、最後の通知から少し待ってからアップロードする
        private static readonly TimeSpan UploadDelay = TimeSpan.FromMilliseconds(500);

        private readonly FirebaseDatabaseService _databaseService = new FirebaseDatabaseService();
        /// <summary>
        /// Per-file-type change counter used for debouncing. Only the handler that saw the latest
        /// count uploads.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _changeCounts = new ConcurrentDictionary<string, int>();
        private readonly object _lock = new object();
        private FileSystemWatcher _watcher;
        private bool _isAutoSyncEnabled;
        private bool _isRunning;
        private string _currentUserId;
        private string _authToken;

        public event Action<string> OnSyncLog;
        public event PropertyChangedEventHandler PropertyChanged;

        private AutoSyncManager()
        {
            try
            {
                if (File.Exists(SettingsFilePath))
                    _isAutoSyncEnabled = JsonConvert.DeserializeAnonymousType(File.ReadAllText(SettingsFilePath), new { IsAutoSyncEnabled = false }).IsAutoSyncEnabled;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"自動同期設定の読み込みに失敗: {ex.Message}");
            }

            // ログアウトしたら、そのアカウントへのアップロードをやめる（次のログインで StartAutoSync される）
            AuthStateManager.Instance.UserLoggedOut += (s, e) =>
            {
                // Uid and token are cleared first, so a later StartAutoSync refuses until new
                // credentials are set.
                SetCurrentUser(null);
                SetAuthToken(null);
                if (_isRunning)
                    StopAutoSync();
            };
        }

        /// <summary>
        /// 自動同期の有効・無効（保存され、切り替えると同期を開始・停止する）
        /// </summary>
        public bool IsAutoSyncEnabled
        {
            get => _isAutoSyncEnabled;
            set
            {
                // Assigning the same value returns early: nothing is saved, started or notified.
                if (_isAutoSyncEnabled == value)
                    return;
                _isAutoSyncEnabled = value;
                try
                {
                    Directory.CreateDirectory(DataDirectory);
                    File.WriteAllText(SettingsFilePath, JsonConvert.SerializeObject(new { IsAutoSyncEnabled = value }));
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"自動同期設定の保存に失敗: {ex.Message}");
                }

                // Enabling while logged out only logs a message. The flag stays true, and watching
                // waits for a later StartAutoSync.
                if (value)
                    StartAutoSync();
                else
                    StopAutoSync();
                // Raised after the start or stop, and the view model mirrors the flag from this
                // event.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAutoSyncEnabled)));
            }
        }

        /// <summary>
        /// ファイル監視を準備する（何度呼ばれてもよい）
        /// </summary>
        public void Initialize()
        {
            lock (_lock)
            {
                if (_watcher != null)
                    return;
                Directory.CreateDirectory(DataDirectory);
                // Created with events off; StartAutoSync turns them on. The LastWrite and FileName
                // filters cover both saves and rename-based replacements.
                _watcher = new FileSystemWatcher(DataDirectory, "*.json")
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName
                };
                _watcher.Changed += OnFileChanged;
                _watcher.Created += OnFileChanged;
                _watcher.Renamed += OnFileChanged;
            }
        }

        public void SetCurrentUser(string uid)
        {
            _currentUserId = uid;
            _databaseService.SetCurrentUser(uid);
        }

        public void SetAuthToken(string idToken)
        {
            _authToken = idToken;
            _databaseService.SetAuthToken(idToken);
        }

        public void StartAutoSync()
        {
            // Both values must be set through SetCurrentUser and SetAuthToken before this call.
            if (string.IsNullOrEmpty(_currentUserId) || string.IsNullOrEmpty(_authToken))
            {
                Log("ログインしていないため自動同期を開始できません");
                return;
            }
            Initialize();
            _isRunning = true;
            _watcher.EnableRaisingEvents = true;
            Log("自動同期を開始しました");
        }

        private void StopAutoSync()
        {
            _isRunning = false;
            if (_watcher != null)
                _watcher.EnableRaisingEvents = false;
            Log("自動同期を停止しました");
        }

        /// <summary>
        /// An async void event handler. Nothing awaits it, so upload failures must be caught below.
        /// </summary>
        private async void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            string fileType = Path.GetFileNameWithoutExtension(e.Name);
            if (!FirebaseDatabaseService.SyncFileTypes.Contains(fileType))
                return;

            // Example: three writes within 500 ms give counts 1, 2 and 3. After the delay, only
            // the handler holding 3 still matches, so the file uploads once.
            int count = _changeCounts.AddOrUpdate(fileType, 1, (_, c) => c + 1);
            await Task.Delay(UploadDelay);
            // Stopping during the delay drops the pending upload.
            if (!_isRunning || _changeCounts[fileType] != count)
                return;

            try
            {
                Log($"{fileType} の変更を検出しました。アップロードします");
                await _databaseService.UploadFileAsync(fileType);
                Log($"{fileType} をアップロードしました");
            }
            catch (Exception ex)
            {
                Log($"{fileType} のアップロードに失敗: {ex.Message}");
            }
        }

        private void Log(string message)
        {
            System.Diagnostics.Debug.WriteLine($"[AutoSync] {message}");
            OnSyncLog?.Invoke(message);
        }
    }
}
