/*
 * Holds the signed-in user in one lazily created shared instance and mirrors it to a JSON file in
 * the user's roaming application data folder. Reads check memory first, then the file, and accept
 * a stored user only when its IdToken is non-empty. Writes update memory, then write or delete the
 * file, then raise the logged-in or logged-out event. Logout asks the Firebase service to sign out
 * only when a user is held, then clears state through the same setter so listeners are notified.
 * Read, write and delete errors on the file are written to debug output and swallowed.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace V_Shift
{
    /// <summary>
    /// 認証状態を管理するシングルトンクラス
    /// </summary>
    public class AuthStateManager
    {
        /// <summary>
        /// Lazy&lt;T&gt; builds the instance on first access to Instance, and its default mode is
        /// thread-safe, so concurrent first callers still share one object.
        /// </summary>
        private static readonly Lazy<AuthStateManager> _instance = new Lazy<AuthStateManager>(() => new AuthStateManager());
        public static AuthStateManager Instance => _instance.Value;

        private readonly string _userDataPath;
        /// <summary>
        /// Null means logged out; once set it takes precedence over the file until it is changed
        /// through SetCurrentUserAsync.
        /// </summary>
        private FirebaseUser? _currentUser;

        public event EventHandler<FirebaseUser>? UserLoggedIn;
        public event EventHandler? UserLoggedOut;

        private AuthStateManager()
        {
            // The folder is created at construction so later writes to the JSON file do not fail
            // on a missing directory; this step is outside any try, so a failure here surfaces
            // from the first Instance access.
            var appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "V-Shift");
            if (!Directory.Exists(appDataPath))
                Directory.CreateDirectory(appDataPath);
            _userDataPath = Path.Combine(appDataPath, "user_auth.json");
        }

        /// <summary>
        /// 現在ログイン中のユーザー
        /// </summary>
        public FirebaseUser? CurrentUser => _currentUser;

        /// <summary>
        /// ログイン状態かどうか
        /// </summary>
        public bool IsLoggedIn => _currentUser != null;

        /// <summary>
        /// 保存されたユーザー情報を取得
        /// </summary>
        public async Task<FirebaseUser?> GetCurrentUserAsync()
        {
            // A held user is returned without rereading the file, so later edits to the file are
            // not seen during this run.
            if (_currentUser != null)
            {
                return _currentUser;
            }

            try
            {
                if (File.Exists(_userDataPath))
                {
                    var json = File.ReadAllText(_userDataPath);
                    // JSON holding null, or a user with an empty IdToken, falls through to return
                    // null and leaves _currentUser unset, so the next call reads the file again.
                    var savedUser = JsonConvert.DeserializeObject<FirebaseUser>(json);
                    
                    // 保存されたユーザー情報のIdTokenが有効かチェック（有効なときだけログイン中として覚える）
                    if (savedUser != null && !string.IsNullOrEmpty(savedUser.IdToken))
                    {
                        _currentUser = savedUser;
                        return _currentUser;
                    }
                }
            }
            catch (Exception ex)
            {
                // Malformed JSON or an unreadable file is treated the same as having no saved
                // user.
                System.Diagnostics.Debug.WriteLine($"ユーザー情報の読み込みに失敗: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// ユーザー情報を保存
        /// </summary>
        public async Task SetCurrentUserAsync(FirebaseUser? user)
        {
            // Memory is updated before the file, so CurrentUser reflects the new value even if the
            // write below fails.
            _currentUser = user;

            try
            {
                if (user != null)
                {
                    var json = JsonConvert.SerializeObject(user);
                    File.WriteAllText(_userDataPath, json);
                }
                else
                {
                    if (File.Exists(_userDataPath))
                    {
                        File.Delete(_userDataPath);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"ユーザー情報の保存に失敗: {ex.Message}");
            }

            // イベントを発火
            if (user != null)
            {
                // Events fire after the file step and outside the try, so an exception thrown by a
                // handler reaches the caller.
                UserLoggedIn?.Invoke(this, user);
            }
            else
            {
                UserLoggedOut?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// ログアウト処理
        /// </summary>
        public async Task LogoutAsync()
        {
            if (_currentUser != null)
            {
                try
                {
                    // Firebaseからもログアウト
                    var authService = new FirebaseAuthService();
                    // A failure from the remote sign-out is only logged, and local state is still
                    // cleared below.
                    await authService.LogoutAsync();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"ログアウト処理に失敗: {ex.Message}");
                }
            }

            await SetCurrentUserAsync(null);
        }

        /// <summary>
        /// ローカルストレージからユーザー情報を削除
        /// </summary>
        public void ClearLocalData()
        {
            try
            {
                // Only the file is removed; _currentUser and the events are untouched, so
                // IsLoggedIn stays true until SetCurrentUserAsync(null) is called.
                if (File.Exists(_userDataPath))
                {
                    File.Delete(_userDataPath);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"ローカルデータの削除に失敗: {ex.Message}");
            }
        }
    }
}
