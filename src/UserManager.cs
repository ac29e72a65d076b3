using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using System.Runtime.Caching;
using System.Windows;

namespace V_Shift
{
    public static class UserManager
    {
        // 利用者データの保存先
        private static readonly string UserDataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "V-Shift");
        private static readonly string UserDataFilePath = Path.Combine(
            UserDataDirectory, "UserList.json");

        // キャッシュキー
        private const string CacheKey = "CachedUsers";

        // メモリキャッシュ
        private static readonly MemoryCache _cache = MemoryCache.Default;
        /// <summary>
        /// Each read renews the entry. After 30 minutes without reads, the file is read again.
        /// </summary>
        private static readonly CacheItemPolicy _cachePolicy = new CacheItemPolicy
        {
            SlidingExpiration = TimeSpan.FromMinutes(30)
        };

        // 読み込めなかったファイルを、次の保存で上書きする前に別名で残すためのフラグ
        private static bool _loadFailed = false;

        /// <summary>
        /// Reading and writing must use the same settings so $type entries round-trip.
        /// </summary>
        private static readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            Formatting = Formatting.Indented,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        static UserManager()
        {
            // 監視対象のフォルダが無いと監視を開始できないため先に作成
            Directory.CreateDirectory(UserDataDirectory);

            // ファイル監視を追加してファイルが変更されたらキャッシュを更新
            var watcher = new FileSystemWatcher
            {
                Path = UserDataDirectory,
                Filter = Path.GetFileName(UserDataFilePath),
                NotifyFilter = NotifyFilters.LastWrite
            };

            // This also fires on SaveUsers' own writes, so the entry set there can be dropped and
            // the next load reads the file again.
            watcher.Changed += (s, e) => _cache.Remove(CacheKey);
            watcher.EnableRaisingEvents = true;
        }

        // 保存順のまま、非表示・削除済みの利用者も含めて返す（絞り込みは各画面で行う）
        public static List<User> LoadUsers()
        {
            if (!Directory.Exists(UserDataDirectory))
                Directory.CreateDirectory(UserDataDirectory);

            // キャッシュがあれば返す（確認と取得の間に監視スレッドが消しても null を返さないよう一度で取得）
            if (_cache.Get(CacheKey) is List<User> cached)
                return cached;

            try
            {
                var users = File.Exists(UserDataFilePath)
                    ? JsonConvert.DeserializeObject<List<User>>(File.ReadAllText(UserDataFilePath), _jsonSettings) ?? new List<User>()
                    : new List<User>();

                _cache.Add(CacheKey, users, _cachePolicy);
                return users;
            }
            catch (Exception ex)
            {
                // The empty result is not cached, so every call retries the read. The flag makes
                // the next save keep a backup.
                Console.WriteLine($"利用者情報の読み込みに失敗しました: {ex}");
                _loadFailed = true;
                return new List<User>();
            }
        }

        public static void SaveUsers(List<User> users)
        {
            try
            {
                if (!Directory.Exists(UserDataDirectory))
                    Directory.CreateDirectory(UserDataDirectory);

                string json = JsonConvert.SerializeObject(users, _jsonSettings);
                // The unreadable file is copied aside before it is overwritten; an existing .bak
                // is replaced.
                if (_loadFailed && File.Exists(UserDataFilePath))
                    File.Copy(UserDataFilePath, UserDataFilePath + ".bak", true);
                File.WriteAllText(UserDataFilePath, json);
                _loadFailed = false;

                // 保存時にキャッシュを更新
                _cache.Set(CacheKey, users, _cachePolicy);
            }
            catch (Exception ex)
            {
                // Failures are shown, not thrown. The flag and cache stay as they were.
                MessageBox.Show("利用者情報の保存に失敗しました: " + ex.Message);
            }
        }
    }
}
