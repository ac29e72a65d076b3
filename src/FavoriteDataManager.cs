/*
 * Writes each recent file's favorite flag to a JSON file under the user's roaming application data
 * and reads it back as a lookup keyed by path. A failure while saving or loading is shown in a
 * message box rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace V_Shift
{
    /// <summary>
    /// お気に入りデータの管理クラス
    /// </summary>
    public static class FavoriteDataManager
    {
        private static readonly string FavoriteDataFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "V-Shift", "favorites.json");

        /// <summary>
        /// お気に入りデータを保存
        /// </summary>
        public static void SaveFavorites(List<RecentFileItem> recentFiles)
        {
            try
            {
                // Every item is written, not only favorites, so non-favorites are stored with a
                // false flag.
                var favoriteData = new FavoriteData
                {
                    Favorites = recentFiles.Select(f => new FavoriteItem { FilePath = f.FilePath, IsFavorite = f.IsFavorite }).ToList()
                };

                string json = JsonConvert.SerializeObject(favoriteData, Formatting.Indented);
                File.WriteAllText(FavoriteDataFilePath, json);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"お気に入り保存エラー: {ex.Message}");
            }
        }

        /// <summary>
        /// お気に入りデータを読み込み
        /// </summary>
        /// <returns>ファイル名とお気に入り状態の辞書</returns>
        public static Dictionary<string, bool> LoadFavorites()
        {
            try
            {
                if (!File.Exists(FavoriteDataFilePath))
                {
                    return new Dictionary<string, bool>();
                }

                string json = File.ReadAllText(FavoriteDataFilePath);
                var favoriteData = JsonConvert.DeserializeObject<FavoriteData>(json);
                // A repeated path makes ToDictionary throw, and a file holding only null leaves
                // favoriteData null. Both end in the catch below, which reports the error and
                // returns an empty lookup.
                return favoriteData.Favorites.ToDictionary(f => f.FilePath, f => f.IsFavorite);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"お気に入り読み込みエラー: {ex.Message}");
                return new Dictionary<string, bool>();
            }
        }
    }
}
