/*
 * Persists shift data as JSON files and keeps a short most-recently-used list of file paths. It
 * handles two formats: a single ShiftData object, and a ShiftDataFile holding row definitions, a
 * user list and per-date entry lists keyed by "yyyy-MM-dd". Saving a ShiftDataFile together with
 * timeline rows first rebuilds that date's entries, the rows and the users from those rows, while
 * LoadData rebuilds timeline rows for one date from a loaded file. LoadShiftDataFile checks every
 * "$type" name before deserializing, then fills in missing IDs and user or staff objects from the
 * row data. Failures are shown in a message box rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

/// <summary>
/// シフトデータの永続化管理を行うユーティリティクラス
/// </summary>
namespace V_Shift
{
    /// <summary>
    /// All state is static: recentFiles is shared by every caller and is replaced by a new list
    /// whenever it is reloaded from disk.
    /// </summary>
    public static class ShiftDataManager
    {
        // データファイル保存先パス
        private const string RecentFilesPath = "recent_files.dat";
        // 最近使用した履歴の最大件数
        private const int MaxRecentFiles = 5;
        // 最近使用した履歴リスト
        private static List<string> recentFiles = new List<string>();
        // シフトデータファイル内の型名解決用
        private static readonly DefaultSerializationBinder TypeBinder = new DefaultSerializationBinder();

        /// <summary>
        /// シフトデータを指定ファイルに保存する
        /// </summary>
        /// <param name="data">保存対象のデータ（UIデータ用）</param>
        /// <param name="filePath">保存先ファイルパス</param>
        public static void SaveShiftData(ShiftData data, string filePath)
        {
            try
            {
                // 日付情報の補完処理
                if (data.Date == DateTime.MinValue)
                {
                    // DateTime.MinValue is the default of an unset DateTime, so data without a
                    // date is stamped with today's date; the caller's object is changed before it
                    // is serialized.
                    data.Date = DateTime.Today; // メタ情報がない場合の補完
                }

                // 保存先ディレクトリの作成
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));

                // JSONシリアライズ
                string json = JsonConvert.SerializeObject(data, Formatting.Indented);
                // WriteAllText replaces any existing file at this path; the recent list is updated
                // only after the write succeeds, because a throw skips straight to the catch.
                File.WriteAllText(filePath, json);

                // 最近使用した履歴に追加
                AddToRecentFiles(filePath);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("保存に失敗しました: " + ex.Message);
            }
        }

        /// <summary>
        /// シフトデータをファイルから読み込む
        /// </summary>
        /// <param name="path">読み込み対象のファイルパス</param>
        /// <returns>読み込んだシフトデータ、失敗時はnull</returns>
        public static ShiftData LoadShiftData(string path)
        {
            // A missing file returns null silently here, whereas LoadShiftDataFile shows a message
            // and returns an empty ShiftDataFile instead.
            if (!File.Exists(path)) return null;

            try
            {
                string json = File.ReadAllText(path);
                // Uses default serializer settings, so any "$type" properties are not honoured; if
                // the file holds a bare JSON null, the next line throws and the catch reports it
                // and returns null.
                ShiftData loadedData = JsonConvert.DeserializeObject<ShiftData>(json);

                // FilePath and FileName are taken from the path actually read, overriding whatever
                // values were stored in the JSON.
                loadedData.FilePath = path;
                loadedData.FileName = Path.GetFileName(path);
                return loadedData;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("ファイルの読み込みに失敗しました: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// ShiftDataFileオブジェクトをファイルに保存
        /// </summary>
        /// <param name="data">保存対象のシフトデータファイル</param>
        /// <param name="date">対象日付</param>
        /// <param name="timelineRows">タイムライン行データ</param>
        /// <param name="filePath">保存先ファイルパス</param>
        public static void SaveShiftData(ShiftDataFile data, DateTime date, List<TimelineRow> timelineRows, string filePath)
        {
            try
            {
                // The key is zero-padded year-month-day text and must match the format LoadData
                // uses, or saved entries would not be found again when that date is loaded.
                string dateKey = date.ToString("yyyy-MM-dd");

                // 日付別エントリの更新
                UpdateDailyEntries(data, dateKey, timelineRows);

                // 行情報とユーザー情報の更新
                UpdateRowInfos(data, timelineRows);
                // DailyEntries for other dates are left untouched, while Rows and Users are
                // replaced wholesale from the current timeline, so the file keeps one shared row
                // and user layout for all dates.
                UpdateUserInfos(data, timelineRows, date);

                // 保存先ディレクトリの作成とJSON保存
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                string json = JsonConvert.SerializeObject(data, Formatting.Indented);
                File.WriteAllText(filePath, json);

                // 最近使用した履歴に追加
                AddToRecentFiles(filePath);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("保存に失敗しました: " + ex.Message);
            }
        }

        /// <summary>
        /// 日付別エントリを更新
        /// </summary>
        /// <param name="data">シフトデータファイル</param>
        /// <param name="dateKey">日付キー</param>
        /// <param name="timelineRows">タイムライン行データ</param>
        private static void UpdateDailyEntries(ShiftDataFile data, string dateKey, List<TimelineRow> timelineRows)
        {
            // Reusing or creating the list and then clearing it means saving the same date twice
            // replaces its entries instead of duplicating them.
            if (!data.DailyEntries.ContainsKey(dateKey))
            {
                data.DailyEntries[dateKey] = new List<ShiftEntry>();
            }

            data.DailyEntries[dateKey].Clear();

            // 各行のアポイントメントをエントリに変換
            foreach (var row in timelineRows)
            {
                foreach (var appt in row.Appointments)
                {
                    // Times are stored as HH:mm text, dropping seconds and the date part, and
                    // colors as Color.ToString() text that ColorConverter can parse back; an
                    // appointment with no staff gets Guid.Empty as StaffRowId.
                    data.DailyEntries[dateKey].Add(new ShiftEntry
                    {
                        RowId = row.Id,
                        StaffRowId = appt.Staff?.StaffID ?? Guid.Empty,
                        User = appt.User,
                        Staff = appt.Staff,
                        StartTime = appt.StartTime.ToString("HH:mm"),
                        EndTime = appt.EndTime.ToString("HH:mm"),
                        ActualUserColor = appt.ActualUserColor.ToString(),
                        ActualStaffColor = appt.ActualStaffColor.ToString(),
                        Notes = appt.Notes
                    });
                }
            }
        }

        /// <summary>
        /// 行情報を更新
        /// </summary>
        /// <param name="data">シフトデータファイル</param>
        /// <param name="timelineRows">タイムライン行データ</param>
        private static void UpdateRowInfos(ShiftDataFile data, List<TimelineRow> timelineRows)
        {
            // Rows keeps the order of timelineRows, and LoadData adds rows back in this same
            // order, so the saved order is the order in which rows reappear.
            data.Rows = timelineRows.Select(row => new TimelineRowInfo
            {
                RowId = row.Id,
                StaffRowId = row.StaffInfo?.StaffID ?? Guid.Empty,
                Name = row.Name,
                User = row.User?.ToUserInfo(),
                Staff = row.StaffInfo?.ToStaffInfo()
            }).ToList();
        }

        /// <summary>
        /// ユーザー情報を更新
        /// </summary>
        /// <param name="data">シフトデータファイル</param>
        /// <param name="timelineRows">タイムライン行データ</param>
        /// <param name="currentDate">現在の日付</param>
        private static void UpdateUserInfos(ShiftDataFile data, List<TimelineRow> timelineRows, DateTime currentDate)
        {
            // Only rows that have a user produce a UserInfo. A row with any appointment on the
            // saved date gets currentDate as LastActiveDate even if the stored value is later;
            // otherwise the user's own value is copied.
            data.Users = timelineRows
                .Where(r => r.User != null)
                .Select(r => new UserInfo
                {
                    FullName = r.User.FullName,
                    DisplayName = r.User.DisplayName,
                    Gender = r.User.Gender,
                    Memo = r.User.Memo,
                    Color = r.User.Color.ToString(),
                    LastActiveDate = r.Appointments.Any() ? currentDate : r.User.LastActiveDate
                }).ToList();
        }

        /// <summary>
        /// 最終アクティブ日付を更新
        /// </summary>
        /// <param name="data">シフトデータファイル</param>
        /// <param name="timelineRows">タイムライン行データ</param>
        /// <param name="currentDate">現在の日付</param>
        public static void UpdateLastActiveDates(ShiftDataFile data, List<TimelineRow> timelineRows, DateTime currentDate)
        {
            // Works on the row's User and StaffInfo objects directly and only moves a date
            // forward: with currentDate earlier than a stored LastActiveDate, the stored value is
            // kept.
            foreach (var row in timelineRows)
            {
                if (row.Appointments.Any())
                {
                    // ユーザー担当者の場合：LastActiveDateを更新
                    if (row.User != null && (!row.User.LastActiveDate.HasValue || row.User.LastActiveDate.Value < currentDate))
                    {
                        row.User.LastActiveDate = currentDate;
                    }

                    // スタッフの場合：LastActiveDateを更新
                    if (row.StaffInfo != null && (!row.StaffInfo.LastActiveDate.HasValue || row.StaffInfo.LastActiveDate.Value < currentDate))
                    {
                        row.StaffInfo.LastActiveDate = currentDate;
                    }
                }
            }
        }

        /// <summary>
        /// シフトデータファイルからデータを読み込んでタイムライン行に設定
        /// </summary>
        /// <param name="data">シフトデータファイル</param>
        /// <param name="date">対象日付</param>
        /// <param name="timelineRows">設定先のタイムライン行</param>
        public static void LoadData(ShiftDataFile data, DateTime date, ObservableCollection<TimelineRow> timelineRows)
        {
            // Same key format as the save path, so entries written for a date are looked up under
            // the same key here.
            string dateKey = date.ToString("yyyy-MM-dd");
            // Existing rows are discarded, not merged; on an ObservableCollection, Clear and each
            // Add raise change notifications to anything bound to it.
            timelineRows.Clear();

            // 行データの初期化
            foreach (var rowInfo in data.Rows)
            {
                var row = new TimelineRow
                {
                    Id = rowInfo.RowId,
                    Name = rowInfo.Name
                };

                // ユーザー情報の設定
                if (rowInfo.User != null)
                {
                    // The user's UserID is set to the row's RowId, tying its identity to the row;
                    // ColorConverter.ConvertFromString throws on an unparsable color string, and
                    // nothing in this method catches it.
                    row.User = new User(rowInfo.User.FullName, rowInfo.User.DisplayName, rowInfo.User.Gender, rowInfo.User.Memo, (Color)ColorConverter.ConvertFromString(rowInfo.User.Color))
                    {
                        UserID = rowInfo.RowId,
                        LastActiveDate = rowInfo.User.LastActiveDate
                    };
                }

                // スタッフ情報の設定
                if (rowInfo.Staff != null)
                {
                    row.StaffInfo = new Employee
                    {
                        FullName = rowInfo.Staff.FullName,
                        DisplayName = rowInfo.Staff.DisplayName,
                        Gender = rowInfo.Staff.Gender,
                        Position = rowInfo.Staff.Position,
                        ID = rowInfo.Staff.ID,
                        Color = (Color)ColorConverter.ConvertFromString(rowInfo.Staff.Color),
                        StaffID = rowInfo.StaffRowId,
                        LastActiveDate = rowInfo.Staff.LastActiveDate
                    };
                }

                timelineRows.Add(row);
            }

            // 指定日付のアポイントメントを追加
            if (data.DailyEntries.TryGetValue(dateKey, out var entries))
            {
                foreach (var entry in entries)
                {
                    // An entry whose RowId matches no loaded row is skipped; FirstOrDefault scans
                    // the rows linearly for every entry.
                    var row = timelineRows.FirstOrDefault(r => r.Id == entry.RowId);
                    if (row != null)
                    {
                        // RowId prefers the entry user's UserID and StaffRowId the staff's
                        // StaffID, falling back to the IDs stored on the entry only when the user
                        // or staff is null.
                        var appt = new CalendarAppointment
                        {
                            StartTime = ParseTime(entry.StartTime),
                            EndTime = ParseTime(entry.EndTime),
                            ActualUserColor = (Color)ColorConverter.ConvertFromString(entry.ActualUserColor),
                            ActualStaffColor = (Color)ColorConverter.ConvertFromString(entry.ActualStaffColor),
                            Notes = entry.Notes,
                            User = entry.User,
                            Staff = entry.Staff,
                            RowId = entry.User?.UserID ?? entry.RowId,
                            StaffRowId = entry.Staff?.StaffID ?? entry.StaffRowId
                        };

                        row.Appointments.Add(appt);

                        // シフトデータ読み込み時にLastActiveDateを更新
                        if (row.User != null && (!row.User.LastActiveDate.HasValue || row.User.LastActiveDate.Value < date))
                        {
                            row.User.LastActiveDate = date;
                        }

                        if (row.StaffInfo != null && (!row.StaffInfo.LastActiveDate.HasValue || row.StaffInfo.LastActiveDate.Value < date))
                        {
                            row.StaffInfo.LastActiveDate = date;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 時刻文字列をDateTimeオブジェクトに変換
        /// </summary>
        /// <param name="time">時刻文字列（HH:mm形式）</param>
        /// <returns>変換されたDateTime</returns>
        public static DateTime ParseTime(string time)
        {
            // Builds the time on today's date, not the shift's date: "09:30" gives today at 09:30,
            // and "24:00" rolls over to tomorrow at 00:00. A string without a colon throws
            // IndexOutOfRangeException and non-numeric parts throw FormatException.
            var parts = time.Split(':');
            DateTime dt = DateTime.Today;
            dt = dt.AddHours(int.Parse(parts[0]));
            return dt.AddMinutes(int.Parse(parts[1]));
        }

        /// <summary>
        /// シフトデータファイルを読み込み
        /// </summary>
        /// <param name="filePath">読み込み対象のファイルパス</param>
        /// <returns>読み込んだシフトデータファイル、失敗時はnull</returns>
        public static ShiftDataFile LoadShiftDataFile(string filePath)
        {
            if (!File.Exists(filePath))
            {
                System.Windows.MessageBox.Show($"ファイルが見つかりません: {filePath}");
                // A missing file yields an empty object while a failed read yields null, so
                // callers must handle both results.
                return new ShiftDataFile();
            }

            try
            {
                string json = File.ReadAllText(filePath);
                // Runs before deserialization, so no object is created from a "$type" that fails
                // the check; a rejected name throws JsonSerializationException, which the catch
                // below reports.
                ValidateTypeNames(json);
                // TypeNameHandling.Auto makes the serializer honour "$type" where the runtime type
                // differs from the declared one; ignoring nulls and unknown members lets files
                // with extra or missing members still load.
                var settings = new JsonSerializerSettings
                {
                    TypeNameHandling = TypeNameHandling.Auto,
                    NullValueHandling = NullValueHandling.Ignore,
                    MissingMemberHandling = MissingMemberHandling.Ignore,
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                };

                var loadedData = JsonConvert.DeserializeObject<ShiftDataFile>(json, settings);

                // 未設定IDの補完処理
                if (loadedData.DailyEntries != null)
                {
                    // Empty user and staff IDs are filled from the entry's own row IDs, so the IDs
                    // LoadData prefers agree with the stored row references.
                    foreach (var entries in loadedData.DailyEntries.Values)
                    {
                        foreach (var entry in entries)
                        {
                            // ユーザーのUserIDを補完
                            if (entry.User != null && entry.User.UserID == Guid.Empty)
                            {
                                entry.User.UserID = entry.RowId;
                            }
                            // スタッフのStaffIDを補完
                            if (entry.Staff != null && entry.Staff.StaffID == Guid.Empty)
                            {
                                entry.Staff.StaffID = entry.StaffRowId;
                            }
                        }
                    }
                }

                // エントリに未設定のユーザー・スタッフ情報をRowsデータから補完
                if (loadedData.Rows != null && loadedData.DailyEntries != null)
                {
                    // For each row, every date's entries pointing at that row are visited, costing
                    // rows times total entries; only a missing User or Staff is built from the row
                    // data, and existing objects are left as they are.
                    foreach (var row in loadedData.Rows)
                    {
                        foreach (var entriesList in loadedData.DailyEntries.Values)
                        {
                            foreach (var entry in entriesList.Where(e => e.RowId == row.RowId))
                            {
                                // ユーザー情報の補完
                                if (row.User != null && entry.User == null)
                                {
                                    entry.User = new User(row.User.FullName, row.User.DisplayName, row.User.Gender, row.User.Memo, (Color)ColorConverter.ConvertFromString(row.User.Color))
                                    {
                                        UserID = row.RowId,
                                        LastActiveDate = row.User.LastActiveDate
                                    };
                                }
                                // スタッフ情報の補完
                                if (row.Staff != null && entry.Staff == null)
                                {
                                    entry.Staff = new Employee
                                    {
                                        FullName = row.Staff.FullName,
                                        DisplayName = row.Staff.DisplayName,
                                        Gender = row.Staff.Gender,
                                        Position = row.Staff.Position,
                                        ID = row.Staff.ID,
                                        Color = (Color)ColorConverter.ConvertFromString(row.Staff.Color),
                                        StaffID = row.StaffRowId
                                    };
                                }
                            }
                        }
                    }
                }

                return loadedData;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("読み込みに失敗しました: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// JSON内の型名がシフトデータで使用する型のみであることを確認
        /// </summary>
        /// <param name="json">JSON文字列</param>
        private static void ValidateTypeNames(string json)
        {
            // A root that is not an object or array, such as a bare string or number, has no
            // properties to check; invalid JSON makes JToken.Parse throw, which the caller
            // catches.
            if (!(JToken.Parse(json) is JContainer root)) return;

            // Descendants walks every nesting level, so a "$type" anywhere in the document is
            // checked, not only at the top.
            foreach (var property in root.Descendants().OfType<JProperty>())
            {
                if (property.Name != "$type") continue;

                string name = (string)property.Value ?? string.Empty;
                // Splits "Type, Assembly" at the first comma outside brackets: for
                // "List`1[[App.User, App]], mscorlib" the commas inside the brackets are skipped
                // and the split falls before " mscorlib".
                int separator = FindAssemblySeparator(name);
                Type type = separator < 0
                    ? TypeBinder.BindToType(null, name.Trim())
                    : TypeBinder.BindToType(name.Substring(separator + 1).Trim(), name.Substring(0, separator).Trim());

                // A name the binder cannot resolve yields null, which also fails the check.
                if (!IsShiftDataType(type))
                {
                    throw new JsonSerializationException($"読み込めない型が含まれています: {name}");
                }
            }
        }

        /// <summary>
        /// 型名とアセンブリ名の区切り位置を取得
        /// </summary>
        private static int FindAssemblySeparator(string name)
        {
            // depth counts open square brackets; -1 means there is no top-level comma, so the name
            // carries no assembly part and is bound with a null assembly name.
            int depth = 0;
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (c == '[') depth++;
                else if (c == ']') depth--;
                else if (c == ',' && depth == 0) return i;
            }
            return -1;
        }

        /// <summary>
        /// シフトデータで使用する型かどうかを判定
        /// </summary>
        private static bool IsShiftDataType(Type type)
        {
            if (type == null) return false;
            // Arrays are judged by their element type, so ShiftEntry[] passes and string[][]
            // passes through two levels of recursion.
            if (type.IsArray) return IsShiftDataType(type.GetElementType());
            if (type.IsGenericType)
            {
                Type definition = type.GetGenericTypeDefinition();
                bool knownDefinition = definition.Assembly == typeof(ShiftDataFile).Assembly
                    || definition.Namespace == "System.Collections.Generic"
                    || definition.Namespace == "System.Collections.ObjectModel"
                    || definition == typeof(Nullable<>);
                // A generic passes only if its definition is allowed and every argument passes
                // recursively: Dictionary<string, List<ShiftEntry>> passes because each layer is
                // in System.Collections.Generic or this assembly.
                return knownDefinition && type.GetGenericArguments().All(IsShiftDataType);
            }
            // Non-generic types pass if they live in this app's assembly, are primitives or enums
            // from any assembly, or are one of the listed framework types.
            return type.Assembly == typeof(ShiftDataFile).Assembly
                || type.IsPrimitive
                || type.IsEnum
                || type == typeof(object)
                || type == typeof(string)
                || type == typeof(decimal)
                || type == typeof(DateTime)
                || type == typeof(TimeSpan)
                || type == typeof(Guid)
                || type == typeof(Color);
        }

        /// <summary>
        /// 最近使用したファイル履歴を取得
        /// </summary>
        /// <returns>最近使用したファイルパスのリスト</returns>
        public static List<string> GetRecentFiles()
        {
            // Returns the static list instance itself; a later reload assigns a new list to the
            // field, so a reference returned earlier stops tracking further changes.
            LoadRecentFilesList();
            return recentFiles;
        }

        /// <summary>
        /// 最近使用した履歴リストをファイルから読み込む
        /// </summary>
        private static void LoadRecentFilesList()
        {
            // If the file is missing, the in-memory list is kept as it is; an unreadable file or a
            // JSON null resets it to an empty list.
            if (File.Exists(RecentFilesPath))
            {
                try
                {
                    string json = File.ReadAllText(RecentFilesPath);
                    recentFiles = JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
                }
                catch
                {
                    recentFiles = new List<string>();
                }
            }
        }

        /// <summary>
        /// 最近使用した履歴リストをファイルに保存
        /// </summary>
        private static void SaveRecentFilesList()
        {
            try
            {
                string json = JsonConvert.SerializeObject(recentFiles);
                // RecentFilesPath is relative, so the list is read and written in the process's
                // current working directory; write failures are swallowed, leaving only the
                // in-memory list updated.
                File.WriteAllText(RecentFilesPath, json);
            }
            catch
            {
                // 保存失敗は無視
            }
        }

        /// <summary>
        /// パスを最近使用した履歴リストに追加（public版）
        /// </summary>
        /// <param name="path">追加するファイルパス</param>
        public static void AddRecentFile(string path)
        {
            // Public entry point for adding a path without saving a file; it runs the same reload,
            // dedupe, insert, trim and save steps.
            AddToRecentFiles(path);
        }

        /// <summary>
        /// パスを最近使用した履歴リストに追加
        /// </summary>
        /// <param name="filePath">追加するファイルパス</param>
        private static void AddToRecentFiles(string filePath)
        {
            // 既存の履歴を読み込み
            LoadRecentFilesList();

            // 重複削除
            if (recentFiles.Contains(filePath))
            {
                // Contains and Remove compare strings ordinally, so paths that differ only in
                // letter case or separator style are kept as separate entries.
                recentFiles.Remove(filePath);
            }

            // 先頭に追加
            recentFiles.Insert(0, filePath);

            // 最大件数を超えた場合は古いものを削除
            if (recentFiles.Count > MaxRecentFiles)
            {
                // Removes exactly one item, at index 5: with five stored paths, inserting a new
                // one gives six and the oldest is dropped; a loaded list already longer than five
                // shrinks by only one per add.
                recentFiles.RemoveAt(MaxRecentFiles);
            }

            // 保存
            SaveRecentFilesList();
        }

        /// <summary>
        /// ShiftDataFileオブジェクトをファイルに保存
        /// </summary>
        /// <param name="data">保存対象のシフトデータファイル</param>
        /// <param name="filePath">保存先ファイルパス</param>
        public static void SaveShiftData(ShiftDataFile data, string filePath)
        {
            // Unlike the timeline overload, this writes data exactly as given without rebuilding
            // entries, rows or users.
            try
            {
                // 保存先ディレクトリの作成
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));

                // JSONシリアライズ（設定付き）
                var serializerSettings = new JsonSerializerSettings
                {
                    Formatting = Formatting.Indented,
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                    TypeNameHandling = TypeNameHandling.Auto
                };

                // With TypeNameHandling.Auto, "$type" is written wherever a runtime type differs
                // from its declared type, and LoadShiftDataFile validates those names when reading
                // the file back.
                string json = JsonConvert.SerializeObject(data, serializerSettings);
                File.WriteAllText(filePath, json);

                // 最近使用した履歴に追加
                AddToRecentFiles(filePath);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("保存に失敗しました: " + ex.Message);
            }
        }
    }
}
