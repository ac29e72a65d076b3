using System;
using System.IO;
using Newtonsoft.Json;

namespace V_Shift
{
    /// <summary>
    /// 自動ログインとロックアウトの設定（%AppData%\V-Shift\login_settings.json）
    /// </summary>
    public class LoginSettings
    {
        /// <summary>
        /// The settings live in the per-user roaming AppData folder. Save creates the V-Shift
        /// subfolder if it is missing.
        /// </summary>
        private static readonly string SettingsFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "V-Shift", "login_settings.json");

        // ロック開始時刻は UTC のまま保存・読み込みする
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            DateTimeZoneHandling = DateTimeZoneHandling.Utc
        };

        public bool EnableAutoLogin { get; set; }
        public string SavedEmail { get; set; } = "";
        public string SavedDisplayName { get; set; } = "";
        public string SavedIdToken { get; set; } = "";
        public string SavedRefreshToken { get; set; } = "";
        public int FailedLoginCount { get; set; }
        /// <summary>
        /// Null means no lockout is running. The value is written and read back as UTC, so compare
        /// it with UTC time.
        /// </summary>
        public DateTime? LockoutStartTime { get; set; }

        /// <summary>
        /// 保存された設定を読み込む（無い・読めない場合は既定値）
        /// </summary>
        public static LoginSettings Load()
        {
            try
            {
                if (File.Exists(SettingsFilePath))
                {
                    var json = File.ReadAllText(SettingsFilePath);
                    // A file holding only "null" deserializes to null, so it falls back to
                    // defaults as well.
                    return JsonConvert.DeserializeObject<LoginSettings>(json, JsonSettings) ?? new LoginSettings();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"ログイン設定の読み込みに失敗: {ex.Message}");
            }
            // A missing, unreadable or malformed file gives defaults, so Load never returns null.
            return new LoginSettings();
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath));
                // Every public property is written, including both tokens and the lockout
                // counters. A failure here is only logged, and the caller is not told.
                File.WriteAllText(SettingsFilePath, JsonConvert.SerializeObject(this, Formatting.Indented, JsonSettings));
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"ログイン設定の保存に失敗: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// アカウント管理画面が使う保存済みログイン情報
    /// </summary>
    public class LoginInfo
    {
        public string Email { get; set; }
        public string DisplayName { get; set; }
        public string IdToken { get; set; }
        public string RefreshToken { get; set; }
        public bool EnableAutoLogin { get; set; }
        public DateTime SavedAt { get; set; }
    }
}
