/*
 * Loads and saves the staff list as JSON in StaffList.json and keeps the loaded list in the
 * process-wide MemoryCache under one key. The static constructor creates the folder and starts a
 * FileSystemWatcher that drops the cached entry whenever the file is written, so the next
 * LoadEmployees rereads it. LoadEmployees returns a list with the internal "other" entries at the
 * end, adding one if none exists. SaveEmployees writes the list and puts it back in the cache.
 * UpdateEmployeeLastActiveDate goes through both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using System.Runtime.Caching;
using System.Windows;

namespace V_Shift
{
    public static class EmployeeManager
    {
        // 職員データの保存先
        private static readonly string EmployeeDataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "V-Shift");
        private static readonly string EmployeeDataFilePath = Path.Combine(
            EmployeeDataDirectory, "StaffList.json");

        // キャッシュキー
        private const string CacheKey = "CachedEmployees";

        // メモリキャッシュ
        private static readonly MemoryCache _cache = MemoryCache.Default;
        /// <summary>
        /// The expiry is sliding, so each read within 30 minutes extends the entry's life. After 30
        /// idle minutes the next load rereads the file.
        /// </summary>
        private static readonly CacheItemPolicy _cachePolicy = new CacheItemPolicy
        {
            SlidingExpiration = TimeSpan.FromMinutes(30)
        };

        // 読み込めなかったファイルを、次の保存で上書きする前に別名で残すためのフラグ
        private static bool _loadFailed = false;

        static EmployeeManager()
        {
            // 監視対象のフォルダが無いと監視を開始できないため先に作成
            Directory.CreateDirectory(EmployeeDataDirectory);

            // ファイル監視を追加してファイルが変更されたらキャッシュを更新
            var watcher = new FileSystemWatcher
            {
                Path = Path.GetDirectoryName(EmployeeDataFilePath) ?? "",
                Filter = Path.GetFileName(EmployeeDataFilePath) ?? "",
                NotifyFilter = NotifyFilters.LastWrite
            };

            // The watcher raises this on a thread-pool thread. The handler only removes the key,
            // so the next LoadEmployees call reads the file again.
            watcher.Changed += (s, e) => _cache.Remove(CacheKey);
            watcher.EnableRaisingEvents = true;
        }

        public static List<Employee> LoadEmployees()
        {
            // フォルダが存在しない場合
            if (!Directory.Exists(EmployeeDataDirectory))
                Directory.CreateDirectory(EmployeeDataDirectory);

            // キャッシュがあれば返す（確認と取得の間に監視スレッドが消しても null を返さないよう一度で取得）
            if (_cache.Get(CacheKey) is List<Employee> cached)
                return cached;

            try
            {
                // ファイルがなければ「その他」だけのリスト
                if (!File.Exists(EmployeeDataFilePath))
                {
                    // The default list is cached, so later loads return it until the file is
                    // written or the entry expires.
                    var defaultList = new List<Employee> { Employee.CreateInternalOther() };
                    _cache.Add(CacheKey, defaultList, _cachePolicy);
                    return defaultList;
                }

                // ファイルから読み込み
                string json = File.ReadAllText(EmployeeDataFilePath);
                // A JSON body of null deserialises to null and is treated as an empty list, which
                // then gets the internal entry added below.
                var employees = JsonConvert.DeserializeObject<List<Employee>>(json)
                               ?? new List<Employee>();

                // 「その他」が無ければ追加して末尾に
                if (!employees.Any(e => e.StaffID == Employee.InternalOtherStaffId))
                {
                    employees.Add(Employee.CreateInternalOther());
                }
                else
                {
                    // 「その他」が複数あれば後ろに回すソート
                    var others = employees.Where(e => e.StaffID == Employee.InternalOtherStaffId).ToList();
                    // Rebuilds the list without the internal entries and appends them in their
                    // original relative order, e.g. [Other, A, B] becomes [A, B, Other].
                    employees = employees.Where(e => e.StaffID != Employee.InternalOtherStaffId).ToList();
                    employees.AddRange(others);
                }

                // The cached object is the same list handed to the caller, so a caller's changes
                // to it are seen by later loads until the entry is removed.
                _cache.Add(CacheKey, employees, _cachePolicy);
                return employees;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"職員情報の読み込みに失敗しました: {ex}");
                // The failure result is not cached, so every later load retries the file. The flag
                // makes the next save back up the unreadable file first.
                _loadFailed = true;
                return new List<Employee> { Employee.CreateInternalOther() };
            }
        }

        public static void SaveEmployees(List<Employee> employees)
        {
            try
            {
                if (!Directory.Exists(EmployeeDataDirectory))
                    Directory.CreateDirectory(EmployeeDataDirectory);

                var settings = new JsonSerializerSettings
                {
                    TypeNameHandling = TypeNameHandling.Auto,
                    Formatting = Formatting.Indented,
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                };
                string json = JsonConvert.SerializeObject(employees, settings);
                // Only after a failed load is the existing file copied to StaffList.json.bak
                // before being replaced, and any older backup is overwritten.
                if (_loadFailed && File.Exists(EmployeeDataFilePath))
                    File.Copy(EmployeeDataFilePath, EmployeeDataFilePath + ".bak", true);
                File.WriteAllText(EmployeeDataFilePath, json);
                // The flag is cleared only after a successful write, so a failed save keeps the
                // backup step for the next attempt.
                _loadFailed = false;

                // 保存時にキャッシュを更新
                _cache.Set(CacheKey, employees, _cachePolicy);
            }
            catch (Exception ex)
            {
                MessageBox.Show("職員情報の保存に失敗しました: " + ex.Message);
            }
        }

        // 氏名から職員の最終勤務日を更新/参照するメソッド
        public static void UpdateEmployeeLastActiveDate(string fullName, DateTime date)
        {
            // Edits an object inside the list that LoadEmployees returned, which may be the cached
            // one, then saves the whole list. Names are compared exactly, only the first match is
            // updated, and nothing is saved when no name matches.
            var employees = LoadEmployees();
            var employee = employees.FirstOrDefault(e => e.FullName == fullName);
            if (employee != null)
            {
                employee.LastActiveDate = date;
                SaveEmployees(employees);
            }
        }
    }
}
