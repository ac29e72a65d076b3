using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace V_Shift
{
    /// <summary>
    /// 職員・利用者などのリスト（%AppData%\V-Shift の JSON）を Firebase Realtime Database（REST API）と同期する。
    /// 各ファイルの中身は users/{uid}/{ファイル名（.json なし）} に文字列として置く。
    /// </summary>
    public class FirebaseDatabaseService
    {
        // Realtime Database の URL（本物のプロジェクトはここに書かない）
        private const string DatabaseUrl = "https://YOUR_PROJECT_ID-default-rtdb.firebaseio.com";

        // 同期するリスト。サインインのファイル（user_auth.json、login_settings.json）は含めない
        public static readonly string[] SyncFileTypes = { "StaffList", "UserList", "TimeList", "EmployeeColors", "EmployeeSchedules" };

        private static readonly string DataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "V-Shift");

        private static readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// The event stream stays open indefinitely, so this client has no timeout; the default of
        /// 100 seconds would cut the stream.
        /// </summary>
        private static readonly HttpClient _streamClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private string _authToken;
        private string _currentUserId;
        /// <summary>
        /// Set by StartRealtimeSyncAsync; uploads done before that call notify nobody.
        /// </summary>
        private Action<string, string> _onDataChanged;
        private CancellationTokenSource _realtimeCts;

        // ファイルごとに最後に送った・受け取った内容（自分のアップロードが戻ってきても通知しない）
        private readonly ConcurrentDictionary<string, string> _knownData = new ConcurrentDictionary<string, string>();

        public void SetAuthToken(string idToken)
        {
            _authToken = idToken;
        }

        public void SetCurrentUser(string uid)
        {
            _currentUserId = uid;
        }

        /// <summary>
        /// ローカルにあるリストをすべてサーバーにアップロード
        /// </summary>
        public async Task SyncAllDataAsync()
        {
            foreach (var fileType in SyncFileTypes)
            {
                if (File.Exists(LocalPath(fileType)))
                {
                    await UploadFileAsync(fileType);
                }
            }
        }

        /// <summary>
        /// 1つのリストをアップロード（完了すると onDataChanged に "{fileType}_uploaded" が届く）
        /// </summary>
        public async Task UploadFileAsync(string fileType)
        {
            string url = Url("/" + fileType);
            string json = File.ReadAllText(LocalPath(fileType));
            // Recorded before the PUT so that when the stream echoes this upload back,
            // ApplyServerData sees the same text and raises nothing.
            _knownData[fileType] = json;

            // The file text is serialized again as a JSON string, so the database holds a string
            // value; for example, {"a":1} is stored as "{\"a\":1}". ApplyServerData only accepts
            // string values.
            var content = new StringContent(JsonConvert.SerializeObject(json), Encoding.UTF8, "application/json");
            using var response = await _httpClient.PutAsync(url, content);
            await EnsureSuccessAsync(response);

            System.Diagnostics.Debug.WriteLine($"[FirebaseDatabase] {fileType} をアップロードしました");
            // The "_uploaded" suffix lets the callback tell an upload apart from a server change,
            // which arrives under the bare file type.
            _onDataChanged?.Invoke(fileType + "_uploaded", json);
        }

        /// <summary>
        /// サーバー側の変更をストリーミング（text/event-stream）で受け取り、onDataChanged(fileType, json) に渡す
        /// </summary>
        public async Task StartRealtimeSyncAsync(Action<string, string> onDataChanged)
        {
            // Any earlier stream is cancelled first, so one instance keeps at most one stream.
            await StopRealtimeSyncAsync();
            _onDataChanged = onDataChanged;

            var cts = new CancellationTokenSource();
            var request = new HttpRequestMessage(HttpMethod.Get, Url(""));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
            // ResponseHeadersRead returns as soon as the headers arrive, so the body can be read
            // while it is still streaming.
            var response = await _streamClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            await EnsureSuccessAsync(response);

            // Stored only after the request has succeeded, so if EnsureSuccessAsync throws, no
            // token is kept.
            _realtimeCts = cts;
            var stream = await response.Content.ReadAsStreamAsync();
            // From here on, ReadEventsAsync owns and disposes the response. It runs on a pool
            // thread, so the callback is invoked off the UI thread.
            _ = Task.Run(() => ReadEventsAsync(response, stream, cts.Token));
        }

        public Task StopRealtimeSyncAsync()
        {
            _realtimeCts?.Cancel();
            _realtimeCts = null;
            return Task.CompletedTask;
        }

        private async Task ReadEventsAsync(HttpResponseMessage response, Stream stream, CancellationToken token)
        {
            using (response)
            using (var reader = new StreamReader(stream))
            using (token.Register(() => response.Dispose()))
            {
                try
                {
                    string eventName = null;
                    string data = null;
                    string line;
                    // An event is an "event:" line, a "data:" line and a blank line. If an event
                    // has several data lines, only the last one is kept.
                    while ((line = await reader.ReadLineAsync(token)) != null)
                    {
                        if (line.StartsWith("event:"))
                        {
                            eventName = line.Substring(6).Trim();
                        }
                        else if (line.StartsWith("data:"))
                        {
                            data = line.Substring(5).Trim();
                        }
                        else if (line.Length == 0 && eventName != null)
                        {
                            if (eventName == "put" || eventName == "patch")
                            {
                                HandleEvent(data);
                            }
                            else if (eventName == "cancel" || eventName == "auth_revoked")
                            {
                                // "cancel" and "auth_revoked" end the stream, and nothing here
                                // reconnects.
                                System.Diagnostics.Debug.WriteLine($"[FirebaseDatabase] リアルタイム同期が終了しました: {eventName}");
                                return;
                            }
                            eventName = null;
                            data = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!token.IsCancellationRequested)
                        System.Diagnostics.Debug.WriteLine($"[FirebaseDatabase] リアルタイム同期エラー: {ex.Message}");
                }
            }
        }

        // data は {"path":"/" または "/{fileType}", "data":...}
        private void HandleEvent(string data)
        {
            var message = JObject.Parse(data);
            string path = (string)message["path"];
            var value = message["data"];

            // Path "/" carries the whole user node, with each property being one file type. Any
            // other path names a single file, such as "/StaffList".
            if (path == "/")
            {
                if (value is JObject files)
                {
                    foreach (var file in files.Properties())
                    {
                        ApplyServerData(file.Name, file.Value);
                    }
                }
            }
            else
            {
                ApplyServerData(path.Trim('/'), value);
            }
        }

        private void ApplyServerData(string fileType, JToken value)
        {
            // Unknown names, null data (a deletion) and non-string values are ignored.
            if (!SyncFileTypes.Contains(fileType) || value == null || value.Type != JTokenType.String)
                return;

            string json = (string)value;
            // Compares against what was last sent or received, including this instance's own
            // uploads.
            if (_knownData.TryGetValue(fileType, out var known) && known == json)
                return;
            _knownData[fileType] = json;

            // ローカルと同じ内容なら何もしない
            string localPath = LocalPath(fileType);
            if (File.Exists(localPath) && File.ReadAllText(localPath) == json)
                return;

            _onDataChanged?.Invoke(fileType, json);
        }

        private static string LocalPath(string fileType)
        {
            return Path.Combine(DataDirectory, fileType + ".json");
        }

        private string Url(string path)
        {
            // SetCurrentUser and SetAuthToken both have to be called first, because no request URL
            // is built without them.
            if (string.IsNullOrEmpty(_currentUserId) || string.IsNullOrEmpty(_authToken))
                throw new InvalidOperationException("ログインしていません。");

            // FIREBASE_DATABASE_EMULATOR_HOST（host:port）があればエミュレーターへ（ns はデータベース名）
            string emulatorHost = Environment.GetEnvironmentVariable("FIREBASE_DATABASE_EMULATOR_HOST");
            string url = string.IsNullOrEmpty(emulatorHost) ? DatabaseUrl : $"http://{emulatorHost}";
            // For example, path "/StaffList" gives .../users/{uid}/StaffList.json?auth=<token>,
            // while the empty path addresses the whole user node.
            url += $"/users/{_currentUserId}{path}.json?auth={Uri.EscapeDataString(_authToken)}";
            // The emulator picks the database from ns, which is the first label of the host in
            // DatabaseUrl; for example, "abc-default-rtdb.firebaseio.com" gives
            // "abc-default-rtdb".
            if (!string.IsNullOrEmpty(emulatorHost))
                url += "&ns=" + new Uri(DatabaseUrl).Host.Split('.')[0];
            return url;
        }

        private static async Task EnsureSuccessAsync(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                string body = await response.Content.ReadAsStringAsync();
                string error = null;
                try { error = JObject.Parse(body)["error"]?.ToString(); } catch (JsonException) { }
                // Disposed here because the caller never receives the response once this throws.
                response.Dispose();
                throw new Exception(error ?? $"HTTP {(int)response.StatusCode}");
            }
        }
    }
}
