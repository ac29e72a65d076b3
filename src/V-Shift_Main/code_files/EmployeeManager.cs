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
        private static readonly CacheItemPolicy _cachePolicy = new CacheItemPolicy
        {
            SlidingExpiration = TimeSpan.FromMinutes(30)
        };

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

            watcher.Changed += (s, e) => _cache.Remove(CacheKey);
            watcher.EnableRaisingEvents = true;
        }

        public static List<Employee> LoadEmployees()
        {
            // フォルダが存在しない場合
            if (!Directory.Exists(EmployeeDataDirectory))
                Directory.CreateDirectory(EmployeeDataDirectory);

            // キャッシュがあれば返す
            if (_cache.Contains(CacheKey))
                return _cache.Get(CacheKey) as List<Employee>;

            try
            {
                // ファイルがなければ「その他」だけのリスト
                if (!File.Exists(EmployeeDataFilePath))
                {
                    var defaultList = new List<Employee> { Employee.CreateInternalOther() };
                    _cache.Add(CacheKey, defaultList, _cachePolicy);
                    return defaultList;
                }

                // ファイルから読み込み
                string json = File.ReadAllText(EmployeeDataFilePath);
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
                    employees = employees.Where(e => e.StaffID != Employee.InternalOtherStaffId).ToList();
                    employees.AddRange(others);
                }

                _cache.Add(CacheKey, employees, _cachePolicy);
                return employees;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"職員情報の読み込みに失敗しました: {ex}");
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
                File.WriteAllText(EmployeeDataFilePath, json);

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
