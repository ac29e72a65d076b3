/*
 * Reads a shift-schedule workbook in .xlsx form and turns it into users, staff members and dated
 * shift entries. Warnings, errors and log lines are collected in one ExcelParseResult instead of
 * being thrown to the caller. ParseExcel checks the file, keeps the worksheets whose names are
 * month numbers and sorts them by month. It loads staff once, from the first of those sheets that
 * has a staff header, and then reads user rows and per-day staff cells from every month sheet.
 * Staff must be in the result before user rows are read, because each day cell is matched to a
 * staff member by display name. Cell fill colours are read separately through the Open XML SDK,
 * and an optional validation pass may add errors and clear data.
 */
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Diagnostics;
using System.Runtime.InteropServices;
// 各メソッドの説明: 役割、入力引数、戻り値などを記載しています。
namespace V_Shift
{
    public static class ExcelShiftParser
    {
        /// <summary>
        /// Excelファイルを解析してシフトデータを抽出
        /// </summary>
        public static ExcelParseResult ParseExcel(string filePath, ParseOptions options = null)
        {
            // A null options argument falls back to the defaults: keep going after errors,
            // validate the data, and scan up to 10000 rows for the staff header.
            options = options ?? new ParseOptions();
            // The result is created before any check, so every early return still hands back its
            // logs and errors. Its ParseStartTime is taken here, and early returns leave
            // ParseEndTime at its default value.
            var result = new ExcelParseResult();
            
            try
            {
                result.Logs.Add($"Excelファイルの解析を開始: {filePath}");
                
                // ファイルの存在確認
                if (!File.Exists(filePath))
                {
                    result.Errors.Add($"ファイルが見つかりません: {filePath}");
                    return result;
                }
                
                // ファイル形式の確認
                var extension = Path.GetExtension(filePath).ToLower();
                // Only the lower-cased extension is compared, so a name ending in ".XLSX" passes,
                // while .xls or .xlsm files stop here with an error.
                if (extension != ".xlsx")
                {
                    result.Errors.Add($"サポートされていないファイル形式です: {extension}");
                    return result;
                }
                
                // ファイルサイズ制限
                var fileInfo = new FileInfo(filePath);
                // Files over 50 MB (50 × 1024 × 1024 bytes) only add a warning, and parsing goes
                // on.
                if (fileInfo.Length > 50 * 1024 * 1024) // 50MB制限
                {
                    result.Warnings.Add($"ファイルサイズが大きすぎます: {fileInfo.Length / 1024 / 1024}MB");
                }
                
                result.Logs.Add($"ファイルサイズ: {fileInfo.Length / 1024} KB");
                
                // The ClosedXML workbook is disposed when control leaves this try block, including
                // when an exception is thrown.
                using var workbook = new XLWorkbook(filePath);
                var allWorksheets = workbook.Worksheets.ToList();
                
                if (!allWorksheets.Any())
                {
                    result.Errors.Add("ワークシートが見つかりません");
                    return result;
                }
                
                result.Logs.Add($"ワークシート数: {allWorksheets.Count}");
                
                // シート名に月の情報が含まれているもののみ処理
                var sheetsWithMonth = new List<(IXLWorksheet Sheet, int Month)>();
                foreach (var sheet in allWorksheets)
                {
                    // A sheet counts only when its whole name parses as an integer from 1 to 12.
                    // For example "04" is read as month 4, while "Apr", "0" or "13" are ignored
                    // without a message.
                    if (int.TryParse(sheet.Name, out int monthValue) && monthValue >= 1 && monthValue <= 12)
                    {
                        sheetsWithMonth.Add((sheet, monthValue));
                    }
                }
                
                if (!sheetsWithMonth.Any())
                {
                    result.Errors.Add("有効な月のシートが見つかりません");
                    return result;
                }
                
                // 月順にソート
                sheetsWithMonth.Sort((a, b) => a.Month.CompareTo(b.Month));
                
                result.Logs.Add($"有効なシート数: {sheetsWithMonth.Count}");
                
                // Stays false until a sheet with a staff header has been parsed. If the lowest
                // month has no staff block, the next sheet that has one supplies the staff
                // instead.
                bool staffInfoLoaded = false;
                int processedSheets = 0;
                
                // Sheets are visited in ascending month order rather than tab order, so "first
                // sheet" here means the lowest month number.
                foreach (var (worksheet, sheetMonth) in sheetsWithMonth)
                {
                    try
                    {
                        result.Logs.Add($"シート '{worksheet.Name}' ({sheetMonth}月) を処理中...");
                        
                        // 最初の月のシートから職員情報を読み込む
                        if (!staffInfoLoaded)
                        {
                            // FindStaffStartRow returns the row under the header, or -1 when there
                            // is none, so a positive value means a staff block exists.
                            var staffStartRow = FindStaffStartRow(worksheet, options.MaxRowsToProcess);
                            if (staffStartRow > 0)
                            {
                                result.Logs.Add($"職員情報をシート '{worksheet.Name}' から読み込み中...");
                                ParseStaffInfo(worksheet, staffStartRow, result.Staff, filePath, result, options);
                                // This is set even when ParseStaffInfo returned early because
                                // required columns were missing. In that case later sheets are not
                                // searched for staff, and the staff list stays empty.
                                staffInfoLoaded = true;
                                result.Logs.Add($"職員情報の読み込み完了: {result.Staff.Count} 名");
                            }
                        }
                        else
                        {
                            // 2回目以降のシートで職員情報があるかチェック（参考情報として）
                            var staffStartRow = FindStaffStartRow(worksheet, options.MaxRowsToProcess);
                            // Later sheets are scanned only so a warning can say their staff block
                            // is ignored. Staff data from one sheet is used for every month.
                            if (staffStartRow > 0)
                            {
                                result.Warnings.Add($"シート '{worksheet.Name}' ({sheetMonth}月) に職員情報がありますが、最初の月のシートから読み込まれた職員情報が使用されます");
                                result.Logs.Add($"シート '{worksheet.Name}' の職員情報をスキップ");
                            }
                        }
                        
                        // 利用者情報とシフトデータを読み込む（月情報を含める）
                        ParseUserAndShiftData(worksheet, sheetMonth, result, filePath, options);
                        // ParseUserAndShiftData runs for every month sheet, whether or not it has
                        // staff. Day cells on a sheet handled before any staff were loaded only
                        // produce "not found" warnings. A sheet is counted when it finishes
                        // without throwing, including when it only logged an error such as a
                        // missing header row.
                        processedSheets++;
                        
                        result.Logs.Add($"シート '{worksheet.Name}' の処理完了");
                    }
                    catch (Exception exSheet)
                    {
                        // Exceptions rethrown by ParseStaffInfo or ParseUserAndShiftData land
                        // here, so both their own error entry and this sheet-level entry are
                        // recorded.
                        var errorMsg = $"シート '{worksheet.Name}' の処理中にエラーが発生しました: {exSheet.Message}";
                        result.Errors.Add(errorMsg);
                        result.Logs.Add($"エラー: {errorMsg}");
                        Debug.WriteLine(errorMsg);
                        
                        // With ContinueOnError false the remaining sheets are skipped. Whatever
                        // earlier sheets produced stays in the result, and validation still runs.
                        if (!options.ContinueOnError)
                        {
                            break;
                        }
                    }
                }
                
                if (processedSheets == 0)
                {
                    result.Errors.Add("有効なシートが処理されませんでした");
                }
                else
                {
                    result.Logs.Add($"処理されたシート数: {processedSheets}");
                }
                
                // Reached both when no sheet had a staff header and when staff parsing threw
                // before the flag was set.
                if (!staffInfoLoaded)
                {
                    result.Warnings.Add("職員情報が見つかりませんでした。シフトデータの処理に影響する可能性があります。");
                }
                
                // データ検証
                if (options.ValidateData)
                {
                    // Validation can remove data: ValidateDataIntegrity clears shift entries,
                    // users or staff when one side is missing.
                    result.Logs.Add("データ検証を開始...");
                    ValidateParseResult(result);
                    result.Logs.Add("データ検証完了");
                }

                // These counts are taken after validation, so they reflect anything it cleared.
                result.Logs.Add($"解析結果: 利用者 {result.Users.Count} 名, 職員 {result.Staff.Count} 名, シフトデータ {result.ShiftDataFile.DailyEntries.Count} 日分");
                result.ParseEndTime = DateTime.Now;
                result.Logs.Add($"解析完了 (処理時間: {result.ParseDuration.TotalSeconds:F1}秒)");
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-sheet loop, such as a workbook ClosedXML cannot
                // open. Partial results gathered before the failure are kept.
                var errorMsg = $"Excelファイルの解析中にエラーが発生しました: {ex.Message}";
                result.Errors.Add(errorMsg);
                result.Logs.Add($"致命的エラー: {errorMsg}");
                Debug.WriteLine(errorMsg);
                result.ParseEndTime = DateTime.Now;
            }

            return result;
        }

        /// <summary>
        /// 解析結果の検証
        /// </summary>
        private static void ValidateParseResult(ExcelParseResult result)
        {
            // 重複チェック
            var duplicateUsers = result.Users
                .GroupBy(u => u.FullName)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();
                
            // One warning is added per repeated name, not per extra occurrence, because the names
            // are grouped first. Names are compared exactly, including case and spacing.
            foreach (var duplicateUser in duplicateUsers)
            {
                result.Warnings.Add($"重複する利用者名が見つかりました: {duplicateUser}");
            }

            // 職員名の重複チェック
            var duplicateStaff = result.Staff
                .GroupBy(s => s.FullName)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();
                
            foreach (var duplicateStaffMember in duplicateStaff)
            {
                result.Warnings.Add($"重複する職員名が見つかりました: {duplicateStaffMember}");
            }

            // 必須データの存在チェック
            foreach (var dailyEntry in result.ShiftDataFile.DailyEntries)
            {
                // An entry is incomplete when it lacks a user, a staff member, or either time
                // string. Each such entry adds its own warning naming only the date key, so three
                // bad entries on one day give three identical messages.
                var invalidEntries = dailyEntry.Value.Where(e => 
                    e.User == null || e.Staff == null || 
                    string.IsNullOrEmpty(e.StartTime) || 
                    string.IsNullOrEmpty(e.EndTime)).ToList();
                    
                foreach (var invalidEntry in invalidEntries)
                {
                    result.Warnings.Add($"無効なシフトエントリが見つかりました: {dailyEntry.Key}");
                }
            }

            // データ整合性チェック
            ValidateDataIntegrity(result);
        }

        /// <summary>
        /// データ整合性チェック
        /// </summary>
        private static void ValidateDataIntegrity(ExcelParseResult result)
        {
            // 利用者データのチェック
            foreach (var user in result.Users)
            {
                // The user and staff checks below only add warnings; none of them removes an
                // entry.
                if (string.IsNullOrWhiteSpace(user.FullName))
                {
                    result.Warnings.Add("利用者名が空のエントリが見つかりました");
                }
                
                if (string.IsNullOrWhiteSpace(user.Gender))
                {
                    result.Warnings.Add($"利用者 '{user.FullName}' の性別が設定されていません");
                }
                
                // A null slot collection and an empty one are treated alike.
                if (user.TimeSlots == null || user.TimeSlots.Count == 0)
                {
                    result.Warnings.Add($"利用者 '{user.FullName}' の時間帯が設定されていません");
                }
            }

            // 職員データのチェック
            foreach (var staff in result.Staff)
            {
                if (string.IsNullOrWhiteSpace(staff.FullName))
                {
                    result.Warnings.Add("職員名が空のエントリが見つかりました");
                }
                
                if (string.IsNullOrWhiteSpace(staff.DisplayName))
                {
                    result.Warnings.Add($"職員 '{staff.FullName}' の表示名が設定されていません");
                }
                
                if (string.IsNullOrWhiteSpace(staff.Gender))
                {
                    result.Warnings.Add($"職員 '{staff.FullName}' の性別が設定されていません");
                }
            }

            // 職員表示名重複チェック
            var duplicateStaffDisplayNames = result.Staff
                .GroupBy(s => s.DisplayName)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();
                
            // Display names are what day cells are matched against, and that lookup takes the
            // first match. A repeated display name therefore sends all of its shifts to whichever
            // staff member was loaded first.
            foreach (var duplicateDisplayName in duplicateStaffDisplayNames)
            {
                result.Warnings.Add($"重複する職員の表示名が見つかりました: {duplicateDisplayName}");
            }

            // ID参照の整合性チェック
            var userIds = result.Users.Select(u => u.UserID).ToHashSet();
            var staffIds = result.Staff.Select(s => s.StaffID).ToHashSet();
            var staffNames = result.Staff.Select(s => s.DisplayName).ToHashSet(); // 職員表示名のセット

            // 利用者または職員のデータがない場合は処理を中断
            if (result.Users.Count == 0 || result.Staff.Count == 0)
            {
                // When users or staff are missing, every shift entry is dropped. Because
                // hasShiftData is computed afterwards, this also triggers the "no shift data"
                // warning further down.
                if (result.ShiftDataFile.DailyEntries.Count > 0)
                {
                    result.Errors.Add("利用者または職員データが不完全なため、シフトデータは無効化されます。");
                    result.ShiftDataFile.DailyEntries.Clear();
                    result.Logs.Add("データの整合性を保つため、シフトデータを削除しました");
                }
            }
            else
            {
                foreach (var dailyEntry in result.ShiftDataFile.DailyEntries)
                {
                    foreach (var entry in dailyEntry.Value)
                    {
                        // RowId must match a UserID, and StaffRowId must match a StaffID. Entries
                        // built during this parse take both IDs from objects in these lists. The
                        // check only reports mismatches and never removes an entry.
                        if (!userIds.Contains(entry.RowId))
                        {
                            result.Warnings.Add($"存在しない利用者IDが参照されています: {entry.RowId}");
                        }
                        
                        if (!staffIds.Contains(entry.StaffRowId))
                        {
                            result.Warnings.Add($"存在しない職員IDが参照されています: {entry.StaffRowId}");
                        }
                        
                        // 時間の整合性チェック
                        if (TimeSpan.TryParse(entry.StartTime, out var startTime) && 
                            TimeSpan.TryParse(entry.EndTime, out var endTime))
                        {
                            // Times are stored as "hh:mm" strings, so they are parsed back here. A
                            // start equal to or later than the end is reported, for example 22:00
                            // to 06:00 for an overnight shift, or 00:00 to 00:00.
                            if (startTime >= endTime)
                            {
                                result.Warnings.Add($"無効な時間設定: {entry.StartTime} - {entry.EndTime} (日付: {dailyEntry.Key})");
                            }
                        }
                        else
                        {
                            // Reached when either string fails TimeSpan.TryParse, including empty
                            // strings.
                            result.Warnings.Add($"時間形式が無効です: {entry.StartTime} - {entry.EndTime} (日付: {dailyEntry.Key})");
                        }
                    }
                }
            }

            // These flags are taken after the shift entries may have been cleared above.
            var hasUsers = result.Users.Count > 0;
            var hasStaff = result.Staff.Count > 0;
            var hasShiftData = result.ShiftDataFile.DailyEntries.Count > 0;

            if (!hasUsers)
            {
                result.Warnings.Add("利用者データが見つかりませんでした");
            }
            
            if (!hasStaff)
            {
                result.Warnings.Add("職員データが見つかりませんでした");
            }
            
            if (!hasShiftData)
            {
                result.Warnings.Add("シフトデータが見つかりませんでした");
            }

            // Users and staff are kept only as a pair. If exactly one side was loaded, it is
            // cleared and an error is added, which makes IsValid false. If neither was loaded,
            // only the error is added.
            if (hasUsers && !hasStaff)
            {
                result.Errors.Add("利用者データは読み込めましたが、職員データが読み込めませんでした。データの整合性を保つため、利用者データも削除されます。");
                result.Users.Clear();
                result.Logs.Add("職員データがないため、利用者データを削除しました");
            }
            else if (!hasUsers && hasStaff)
            {
                result.Errors.Add("職員データは読み込めましたが、利用者データが読み込めませんでした。データの整合性を保つため、職員データも削除されます。");
                result.Staff.Clear();
                result.Logs.Add("利用者データがないため、職員データを削除しました");
            }
            else if (!hasUsers && !hasStaff)
            {
                result.Errors.Add("利用者データと職員データの両方が読み込めませんでした。インポートを中止します。");
            }

            // シフトデータの日付が現在より過去や未来の場合の警告（年度の確認）
            var currentYear = DateTime.Now.Year;
            // A key is reported when it does not parse as a date or its year is not the current
            // year. Keys made by ParseUserAndShiftData use the year at parse time.
            var invalidDates = result.ShiftDataFile.DailyEntries.Keys
                .Where(dateStr => !DateTime.TryParse(dateStr, out var date) || date.Year != currentYear)
                .ToList();
                
            foreach (var invalidDateStr in invalidDates)
            {
                result.Warnings.Add($"無効な日付が見つかりました: {invalidDateStr}");
            }

            // 職員情報の詳細をログに出力
            result.Logs.Add($"職員情報検証: {result.Staff.Count} 名の職員を確認");
            // Logs each remaining staff member after any clearing above, so an emptied staff list
            // logs only the zero count.
            foreach (var staff in result.Staff)
            {
                result.Logs.Add($"  - {staff.FullName} (表示名: {staff.DisplayName})");
            }
        }

        /// <summary>
        /// 職員情報の開始行を検索
        /// </summary>
        private static int FindStaffStartRow(IXLWorksheet worksheet, int maxRow)
        {
            try
            {
                // Only column A is searched, from row 1 to maxRow inclusive, for text exactly
                // equal to the staff-name header. A header with surrounding spaces, or one in
                // another column, is not found.
                for (int row = 1; row <= maxRow; row++)
                {
                    var cell = worksheet.Cell(row, 1);
                    if (cell != null && cell.GetString() == "職員名")
                    {
                        // Returns the first data row, one below the header. ParseStaffInfo
                        // recovers the header row by subtracting 1.
                        return row + 1;
                    }
                }
                return -1;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"職員情報の開始行を検索中にエラー: {ex.Message}");
                // Any exception during the scan is treated as "no staff block" rather than passed
                // on.
                return -1;
            }
        }

        /// <summary>
        /// 職員情報を解析
        /// </summary>
        private static void ParseStaffInfo(IXLWorksheet worksheet, int startRow, List<Employee> staffList, string filePath, ExcelParseResult result, ParseOptions options)
        {
            try
            {
                // startRow is the row under the header found by FindStaffStartRow, so the header
                // is one row up.
                int headerRow = startRow - 1;
                // Column positions come from header text, so the columns may be in any order.
                // FindColumnIndex returns -1 for a missing header.
                int nameIndex = FindColumnIndex(worksheet, headerRow, "職員名");
                int displayIndex = FindColumnIndex(worksheet, headerRow, "表示名");
                int genderIndex = FindColumnIndex(worksheet, headerRow, "性別");
                int positionIndex = FindColumnIndex(worksheet, headerRow, "役職");
                int staffIdIndex = FindColumnIndex(worksheet, headerRow, "ID");

                // Name, display name and gender are required. Position and ID are optional and
                // become empty strings when their columns are missing.
                if (nameIndex == -1 || displayIndex == -1 || genderIndex == -1)
                {
                    result.Errors.Add("職員情報の必須列（職員名、表示名、性別）が見つかりませんでした");
                    return;
                }

                result.Logs.Add($"職員情報の列インデックス: 職員名={nameIndex}, 表示名={displayIndex}, 性別={genderIndex}, 役職={positionIndex}, ID={staffIdIndex}");

                int processedCount = 0;
                // Reads down to the last used row of the whole sheet. Any non-empty rows below the
                // staff block are also tried as staff, and are skipped only if their name or
                // display cell is blank.
                int lastRow = worksheet.LastRowUsed().RowNumber();
                for (int row = startRow; row <= lastRow; row++)
                {
                    try
                    {
                        var nameCell = worksheet.Cell(row, nameIndex);
                        var displayCell = worksheet.Cell(row, displayIndex);

                        // Rows with a blank name or display name are skipped without a warning.
                        if (nameCell == null || string.IsNullOrWhiteSpace(nameCell.GetString()) || 
                            displayCell == null || string.IsNullOrWhiteSpace(displayCell.GetString())) continue;

                        var genderCell = worksheet.Cell(row, genderIndex);
                        var positionCell = positionIndex != -1 ? worksheet.Cell(row, positionIndex) : null;
                        var staffIdCell = staffIdIndex != -1 ? worksheet.Cell(row, staffIdIndex) : null;

                        if (genderCell == null)
                        {
                            result.Warnings.Add($"行 {row}: 性別情報がありません");
                            continue;
                        }

                        // Each call reopens the file through the Open XML SDK to read the name
                        // cell's fill colour. Light blue is used when no colour can be resolved.
                        var color = GetColorFromCell_OpenXml(filePath, worksheet.Name, nameCell.Address.ToString());

                        // The trim and null fallbacks leave gender as an empty string rather than
                        // null when the cell is blank. ValidateDataIntegrity later reports that as
                        // a missing gender.
                        var gender = genderCell.GetString()?.Trim() ?? "";
                        var displayName = displayCell.GetString()?.Trim() ?? "";
                        
                        // 基本的な入力検証
                        if (string.IsNullOrWhiteSpace(nameCell.GetString().Trim()))
                        {
                            result.Warnings.Add($"行 {row}: 職員名が空です");
                            continue;
                        }

                        if (string.IsNullOrWhiteSpace(displayName))
                        {
                            result.Warnings.Add($"行 {row}: 表示名が空です");
                            continue;
                        }
                        
                        // StaffID is a fresh GUID on every parse, so the same person gets a
                        // different ID on each import. Shift entries link to it through
                        // StaffRowId.
                        var staffMember = new Employee
                        {
                            FullName = nameCell.GetString().Trim(),
                            DisplayName = displayName,
                            Gender = gender,
                            Position = positionCell?.GetString()?.Trim() ?? "",
                            ID = staffIdCell?.GetString()?.Trim() ?? "",
                            Color = color,
                            StaffID = Guid.NewGuid()
                        };

                        // 重複チェック
                        if (!staffList.Any(s => s.FullName == staffMember.FullName))
                        {
                            // Duplicates are judged by exact full name. The first row wins; later
                            // rows with the same name only add a warning, even if their display
                            // name differs.
                            staffList.Add(staffMember);
                            processedCount++;
                            result.Logs.Add($"職員を追加: {staffMember.FullName} (表示名: {staffMember.DisplayName})");
                        }
                        else
                        {
                            result.Warnings.Add($"重複する職員名をスキップしました: {staffMember.FullName}");
                        }
                    }
                    catch (Exception exRow)
                    {
                        result.Warnings.Add($"行 {row} の職員情報処理中にエラー: {exRow.Message}");
                        // With ContinueOnError the bad row is skipped. Otherwise the exception
                        // reaches the outer catch, which adds an error and rethrows to ParseExcel.
                        if (!options.ContinueOnError) throw;
                    }
                }
                
                Debug.WriteLine($"職員情報を {processedCount} 件処理しました");
                result.Logs.Add($"職員情報処理完了: {processedCount} 件");
            }
            catch (Exception ex)
            {
                result.Errors.Add($"職員情報の解析中にエラーが発生しました: {ex.Message}");
                // Rethrown so that ParseExcel's per-sheet catch records the failure and decides
                // whether to go on.
                throw;
            }
        }

        /// <summary>
        /// 利用者とシフトデータを解析
        /// </summary>
        private static void ParseUserAndShiftData(IXLWorksheet worksheet, int sheetMonth, ExcelParseResult result, string filePath, ParseOptions options)
        {
            try
            {
                // The user header must be in column A within rows 1–20. FindHeaderRow returns 0
                // when it is not found.
                int headerRow = FindHeaderRow(worksheet);
                if (headerRow == 0)
                {
                    result.Errors.Add("利用者情報のヘッダー行が見つかりませんでした");
                    return;
                }

                // Maps a column number to the date that column stands for on this sheet. Only
                // columns whose header cell is a plain day number are included.
                var dates = new Dictionary<int, DateTime>();

                // シートの月を使って正しい年月を設定
                for (int col = 1; col <= worksheet.LastColumnUsed().ColumnNumber(); col++)
                {
                    try
                    {
                        // Every used column of the header row is tried. Non-numeric headers, such
                        // as the name or time columns, fail int.TryParse and are passed over
                        // without a message.
                        var cellValue = worksheet.Cell(headerRow, col)?.GetString() ?? "";
                        if (int.TryParse(cellValue, out int day))
                        {
                            // Numbers outside 1–31 cannot be a day of any month.
                            if (day < 1 || day > 31)
                            {
                                result.Warnings.Add($"無効な日付をスキップしました: {day}日");
                                continue;
                            }
                            
                            // シートの月を使って正しい日付を作成
                            DateTime date;
                            // The year is always the current year and the month comes from the
                            // sheet name. For example, on sheet "2" a header of 30 throws here and
                            // is skipped with a warning, while 15 becomes the 15th of February
                            // this year.
                            try
                            {
                                // シートの月情報を使用（引数で渡された月）
                                date = new DateTime(DateTime.Now.Year, sheetMonth, day);
                            }
                            catch (ArgumentOutOfRangeException)
                            {
                                result.Warnings.Add($"無効な日付をスキップしました: {sheetMonth}月{day}日");
                                continue;
                            }
                                
                            dates[col] = date;
                            Debug.WriteLine($"日付列 {col}: {date:yyyy/MM/dd}");
                        }
                    }
                    catch (Exception exCol)
                    {
                        result.Warnings.Add($"列 {col} の日付解析中にエラー: {exCol.Message}");
                    }
                }

                int nameIndex = FindColumnIndex(worksheet, headerRow, "利用者名");
                int genderIndex = FindColumnIndex(worksheet, headerRow, "性別");
                int memoIndex = FindColumnIndex(worksheet, headerRow, "メモ");
                int startTimeIndex = FindColumnIndex(worksheet, headerRow, "開始時刻");
                int endTimeIndex = FindColumnIndex(worksheet, headerRow, "終了時刻");

                // The gender and memo columns are optional. Without the name column or either time
                // column, no user on this sheet is read.
                if (nameIndex == -1 || startTimeIndex == -1 || endTimeIndex == -1)
                {
                    result.Errors.Add("必須の列が見つかりません");
                    return;
                }

                // These carry over between rows. Consecutive rows for the same user look the user
                // up only once, and rows with a blank name can inherit the user above.
                User? currentUser = null;
                string? currentUserName = null;
                int processedCount = 0;

                int lastRow = worksheet.LastRowUsed().RowNumber();
                for (int row = headerRow + 1; row <= lastRow; row++)
                {
                    try
                    {
                        var nameCell = worksheet.Cell(row, nameIndex);
                        if (nameCell == null) continue;

                        // 結合セル対応: 結合範囲の先頭セルの値を使う
                        if (nameCell.IsMerged())
                        {
                            // For a merged name cell, each row of the merge reads the text of the
                            // merge's first cell. A name merged over three rows therefore gives
                            // the same user three times, and each row adds its own time slot and
                            // shifts.
                            var firstCell = nameCell.MergedRange()?.FirstCell();
                            if (firstCell == null) continue;
                            nameCell = firstCell;
                        }

                        string userName = nameCell.GetString()?.Trim() ?? "";
                        if (string.IsNullOrEmpty(userName))
                        {
                            // 時間情報だけがある行は直上の利用者名を使う（直上に利用者がなければ読み飛ばす）
                            string sTime = worksheet.Cell(row, startTimeIndex)?.GetString() ?? "";
                            string eTime = worksheet.Cell(row, endTimeIndex)?.GetString() ?? "";
                            // A blank-name row is kept only when it has some start or end text and
                            // a user was already seen on this sheet. Otherwise it is skipped, so
                            // blank separator rows do not end the user block.
                            if ((!string.IsNullOrEmpty(sTime) || !string.IsNullOrEmpty(eTime)) && currentUserName != null)
                            {
                                userName = currentUserName;
                            }
                            else
                            {
                                continue;
                            }
                        }

                        // 職員名の行に到達したら利用者情報の処理を終了する
                        if (userName == "職員名")
                        {
                            // Stops at the staff header when it appears in the user-name column,
                            // so the staff block below the users is not read as users.
                            break;
                        }

                        if (currentUser == null || !string.Equals(userName, currentUserName, StringComparison.Ordinal))
                        {
                            currentUserName = userName;
                            // Users are matched by exact full name across all sheets read so far.
                            // The same person on two month sheets therefore shares one User
                            // object, UserID, memo and time-slot list.
                            currentUser = result.Users.FirstOrDefault(u => u.FullName.Equals(userName, StringComparison.Ordinal));

                            if (currentUser == null)
                            {
                                // GenerateDisplayName sees only the users added before this one.
                                // The first user with a given surname keeps the bare surname, and
                                // only later ones get an initial added. The colour comes from the
                                // name cell of the row where the user first appears.
                                currentUser = new User
                                {
                                    FullName = userName,
                                    DisplayName = GenerateDisplayName(userName, result.Users),
                                    UserID = Guid.NewGuid(),
                                    Color = GetColorFromCell_OpenXml(filePath, worksheet.Name, nameCell.Address.ToString()),
                                    TimeSlots = new ObservableCollection<TimeSlot>(),
                                    Memo = ""
                                };

                                if (genderIndex > 0)
                                {
                                    var genderCell = worksheet.Cell(row, genderIndex);
                                    // The fallback value applies only when the cell or its text is
                                    // null. An empty cell gives an empty gender, which validation
                                    // later reports.
                                    currentUser.Gender = genderCell?.GetString()?.Trim() ?? "男";
                                }
                                else
                                {
                                    // Without a gender column, every new user gets the same
                                    // default value.
                                    currentUser.Gender = "男";
                                }

                                result.Users.Add(currentUser);
                            }
                        }

                        // memoIndex > 0 also excludes the -1 "not found" value. Memos gather
                        // across rows and sheets for existing users as well as new ones.
                        if (memoIndex > 0)
                        {
                            var memoCell = worksheet.Cell(row, memoIndex);
                            string memo = memoCell?.GetString()?.Trim() ?? "";
                            // 既にメモにある行は重ねて追加しない
                            if (!string.IsNullOrEmpty(memo) && !$"\n{currentUser.Memo}\n".Contains($"\n{memo}\n"))
                            {
                                // Both sides are wrapped in newlines so that only whole lines
                                // match. For example, with the memo "a\nbc", a new line "b" is
                                // still appended, but "bc" is not.
                                currentUser.Memo = string.IsNullOrEmpty(currentUser.Memo)
                                    ? memo
                                    : $"{currentUser.Memo}\n{memo}";
                            }
                        }

                        var startTimeCell = worksheet.Cell(row, startTimeIndex);
                        var endTimeCell = worksheet.Cell(row, endTimeIndex);

                        TimeSpan startTime = TimeSpan.Zero;
                        TimeSpan endTime = TimeSpan.Zero;
                        bool validStart = false, validEnd = false;

                        // A time cell stored by Excel as a date or time contributes only its time
                        // of day. Otherwise its text goes through TimeSpan.TryParse, so "9:30"
                        // gives 09:30 while "abc" leaves the time marked invalid.
                        if (startTimeCell != null && !startTimeCell.IsEmpty())
                        {
                            try
                            {
                                if (startTimeCell.DataType == XLDataType.DateTime)
                                {
                                    startTime = startTimeCell.GetDateTime().TimeOfDay;
                                    validStart = true;
                                }
                                else if (TimeSpan.TryParse(startTimeCell.GetString(), out var parsedStart))
                                {
                                    startTime = parsedStart;
                                    validStart = true;
                                }
                            }
                            catch (Exception exStart)
                            {
                                result.Warnings.Add($"行 {row} の開始時刻解析中にエラー: {exStart.Message}");
                            }
                        }

                        if (endTimeCell != null && !endTimeCell.IsEmpty())
                        {
                            try
                            {
                                if (endTimeCell.DataType == XLDataType.DateTime)
                                {
                                    endTime = endTimeCell.GetDateTime().TimeOfDay;
                                    validEnd = true;
                                }
                                else if (TimeSpan.TryParse(endTimeCell.GetString(), out var parsedEnd))
                                {
                                    endTime = parsedEnd;
                                    validEnd = true;
                                }
                            }
                            catch (Exception exEnd)
                            {
                                result.Warnings.Add($"行 {row} の終了時刻解析中にエラー: {exEnd.Message}");
                            }
                        }

                        // If either time is missing or unreadable, both are replaced. A row with
                        // only a start time of 09:00 therefore gets the whole-day slot
                        // 00:00–23:59.
                        if (!validStart || !validEnd)
                        {
                            startTime = TimeSpan.Zero;
                            endTime = new TimeSpan(23, 59, 0);
                        }

                        var newTimeSlot = new TimeSlot
                        {
                            StartTime = startTime,
                            EndTime = endTime
                        };

                        // 重複チェック
                        bool isDuplicateTimeSlot = currentUser.TimeSlots.Any(ts => 
                            ts.StartTime == newTimeSlot.StartTime && 
                            ts.EndTime == newTimeSlot.EndTime);
                            
                        // A slot is added only when the user has no slot with the same start and
                        // end. Repeated rows and repeated sheets do not pile up identical slots.
                        if (!isDuplicateTimeSlot)
                        {
                            currentUser.TimeSlots.Add(newTimeSlot);
                        }

                        Debug.WriteLine($"Date columns count: {dates.Count}");
                        // Every date column is checked for this row, even when no staff cell is
                        // filled. Each non-empty cell yields at most one shift entry.
                        foreach (var dateEntry in dates)
                        {
                            try
                            {
                                var staffCell = worksheet.Cell(row, dateEntry.Key);
                                if (staffCell == null) continue;

                                string staffDisplayName = staffCell.GetString()?.Trim() ?? "";
                                Debug.WriteLine($"Checking row {row}, column {dateEntry.Key} (Date: {dateEntry.Value.ToShortDateString()}), StaffName: '{staffDisplayName}'");
                                if (!string.IsNullOrEmpty(staffDisplayName))
                                {
                                    // 職員表示名 / 時間帯 / メモ書式 の解析
                                    string namePart = staffDisplayName;
                                    string? timeSlotPart = null;
                                    string? memoPart = null;
                                    // Cell text is split on '/' into a display name, an optional
                                    // time range and an optional note. For "A/09:00~12:00/bath",
                                    // the staff member is looked up as "A", the shift runs
                                    // 09:00–12:00 and the note is "bath". Any parts after the
                                    // third are ignored.
                                    var parts = staffDisplayName.Split(new[] { '/' });
                                    if (parts.Length > 0) namePart = parts[0].Trim();
                                    if (parts.Length > 1) timeSlotPart = parts[1].Trim();
                                    if (parts.Length > 2) memoPart = parts[2].Trim();

                                    // Lookup is by exact display name among all staff loaded so
                                    // far, and the first match is used.
                                    var staffMember = result.Staff.FirstOrDefault(s => s.DisplayName.Equals(namePart, StringComparison.Ordinal));
                                    Debug.WriteLine($"Staff found: {staffMember != null}");
                                    if (staffMember != null)
                                    {
                                        // Without a time part, the shift takes the row's slot
                                        // times, including the 00:00–23:59 fallback.
                                        var actualStart = startTime;
                                        var actualEnd = endTime;
                                        var finalMemo = currentUser.Memo;
                                        if (!string.IsNullOrEmpty(timeSlotPart))
                                        {
                                            var timeParts = timeSlotPart.Split(new[] { '~' });
                                            // The range must contain exactly one '~', and both
                                            // sides must parse. Otherwise a warning is added and
                                            // the row times are kept, so "09:00-12:00" written
                                            // with a hyphen falls back to them.
                                            if (timeParts.Length == 2 && TimeSpan.TryParse(timeParts[0].Trim(), out var slotStart) && TimeSpan.TryParse(timeParts[1].Trim(), out var slotEnd))
                                            {
                                                actualStart = slotStart;
                                                actualEnd = slotEnd;
                                            }
                                            else
                                            {
                                                result.Warnings.Add($"行 {row} の時間帯指定が無効です: {timeSlotPart}");
                                            }
                                        }
                                        // Notes come only from the third part of the cell. The
                                        // user's memo, assigned to finalMemo above, is always
                                        // replaced, either by the note or by an empty string.
                                        if (!string.IsNullOrEmpty(memoPart))
                                        {
                                            finalMemo = memoPart;
                                        }
                                        else
                                        {
                                            finalMemo = "";
                                        }

                                // The "hh\:mm" format writes the hours and minutes components with
                                // two digits each, so 9 hours 5 minutes becomes "09:05".
                                var shiftEntry = new ShiftEntry
                                {
                                    RowId = currentUser.UserID,
                                    StaffRowId = staffMember.StaffID,
                                    User = currentUser,
                                    Staff = staffMember,
                                    Day = dateEntry.Value,
                                    StartTime = actualStart.ToString("hh\\:mm"),
                                    EndTime = actualEnd.ToString("hh\\:mm"),
                                    ActualUserColor = currentUser.Color.ToString(),
                                    ActualStaffColor = staffMember.Color.ToString(),
                                    Notes = finalMemo
                                };

                                Debug.WriteLine($"Date: {dateEntry.Value.ToShortDateString()}, Start: {shiftEntry.StartTime}, End: {shiftEntry.EndTime}");

                                        // Entries are grouped under a "yyyy-MM-dd" key. The list
                                        // for a day is created on first use and then shared by
                                        // every user and sheet that lands on that date.
                                        string dateKey = dateEntry.Value.ToString("yyyy-MM-dd");
                                        if (!result.ShiftDataFile.DailyEntries.ContainsKey(dateKey))
                                        {
                                            result.ShiftDataFile.DailyEntries[dateKey] = new List<ShiftEntry>();
                                        }
                                        result.ShiftDataFile.DailyEntries[dateKey].Add(shiftEntry);
                                    }
                                    else
                                    {
                                        // Each unmatched cell gets its own warning, and the log
                                        // lists the valid display names. No entry is created for
                                        // that cell.
                                        result.Warnings.Add($"職員 '{namePart}' が見つかりませんでした (行 {row}, 日付: {dateEntry.Value:yyyy/MM/dd})");
                                        result.Logs.Add($"未マッチ職員: '{namePart}' (利用可能な職員: {string.Join(", ", result.Staff.Select(s => s.DisplayName))})");
                                    }
                                }
                            }
                            catch (Exception exDate)
                            {
                                // A failure in one date cell only adds a warning and moves on to
                                // the next date column, whatever ContinueOnError says.
                                result.Warnings.Add($"日付 {dateEntry.Value:yyyy/MM/dd} のシフトデータ処理中にエラー: {exDate.Message}");
                            }
                        }
                        // Counts every row that reached this point, including rows that produced
                        // no shifts.
                        processedCount++;
                    }
                    catch (Exception exRow)
                    {
                        result.Warnings.Add($"行 {row} の処理中にエラー: {exRow.Message}");
                        // Same pattern as staff parsing: with ContinueOnError the row is skipped,
                        // otherwise the exception is rethrown to the outer catch.
                        if (!options.ContinueOnError) throw;
                    }
                }

                Debug.WriteLine($"利用者情報を {processedCount} 行処理しました");
            }
            catch (Exception ex)
            {
                result.Errors.Add($"利用者情報の読み込み中にエラーが発生しました: {ex.Message}");
                // Rethrown so that ParseExcel records the sheet failure and applies
                // ContinueOnError at the sheet level.
                throw;
            }
        }

        /// <summary>
        /// OpenXMLを使用して色情報を取得
        /// </summary>
        private static System.Windows.Media.Color GetColorFromCell_OpenXml(string filePath, string sheetName, string cellAddress)
        {
            try
            {
                // The package is opened read-only on each call and disposed when the method
                // returns.
                using var doc = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(filePath, false);
                var wbPart = doc.WorkbookPart;
                if (wbPart == null) return System.Windows.Media.Colors.LightBlue;

                // シートを取得
                var sheet = wbPart.Workbook.Sheets!.Elements<DocumentFormat.OpenXml.Spreadsheet.Sheet>().FirstOrDefault(s => s.Name == sheetName);
                // Sheets are found by name. The cell is found by comparing its CellReference to
                // the ClosedXML address text passed in.
                if (sheet == null) return System.Windows.Media.Colors.LightBlue;

                var wsPart = (DocumentFormat.OpenXml.Packaging.WorksheetPart)wbPart.GetPartById(sheet.Id!);
                if (wsPart == null) return System.Windows.Media.Colors.LightBlue;

                // セルを取得
                var cell = wsPart.Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Cell>()
                    .FirstOrDefault(c => c.CellReference == cellAddress);
                if (cell == null) return System.Windows.Media.Colors.LightBlue;

                // スタイルインデックスを取得
                var styleIndex = cell.StyleIndex?.Value ?? 0;

                // A cell without a StyleIndex uses style 0, the first cell format in the
                // stylesheet.
                var stylesheet = wbPart.WorkbookStylesPart?.Stylesheet;
                if (stylesheet == null) return System.Windows.Media.Colors.LightBlue;

                // StyleIndex and FillId are positions in the stylesheet's lists. An index past the
                // end throws inside ElementAt, which ends in the catch and returns light blue.
                var cellFormat = stylesheet.CellFormats?.ElementAt((int)styleIndex) as DocumentFormat.OpenXml.Spreadsheet.CellFormat;
                if (cellFormat?.FillId == null) return System.Windows.Media.Colors.LightBlue;

                var fill = stylesheet.Fills?.ElementAt((int)cellFormat.FillId.Value) as DocumentFormat.OpenXml.Spreadsheet.Fill;
                var patternFill = fill?.PatternFill;
                if (patternFill == null) return System.Windows.Media.Colors.LightBlue;

                DocumentFormat.OpenXml.Spreadsheet.Color color = null;

                // The pattern fill's foreground colour wins; the background colour is used only
                // when no foreground is set. Only the RGB, theme and tint attributes are copied.
                if (patternFill.ForegroundColor != null)
                {
                    color = new DocumentFormat.OpenXml.Spreadsheet.Color 
                    { 
                        Rgb = patternFill.ForegroundColor.Rgb, 
                        Theme = patternFill.ForegroundColor.Theme, 
                        Tint = patternFill.ForegroundColor.Tint 
                    };
                }
                else if (patternFill.BackgroundColor != null)
                {
                    color = new DocumentFormat.OpenXml.Spreadsheet.Color 
                    { 
                        Rgb = patternFill.BackgroundColor.Rgb, 
                        Theme = patternFill.BackgroundColor.Theme, 
                        Tint = patternFill.BackgroundColor.Tint 
                    };
                }

                // A fill with neither colour set gets light blue.
                if (color == null) return System.Windows.Media.Colors.LightBlue;

                // RGB takes precedence over a theme colour. The value is prefixed with '#' for
                // WPF's converter; for example, an eight-digit value is read as alpha, then red,
                // green and blue.
                if (color.Rgb != null)
                {
                    var hexValue = color.Rgb.Value;
                    return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#" + hexValue)!;
                }
                else if (color.Theme != null)
                {
                    // テーマ色に Tint を適用する
                    int themeIndex = (int)color.Theme.Value;
                    // Theme colours are resolved from the workbook's theme part and then adjusted
                    // by the tint. A missing tint counts as 0, which ApplyTint leaves unchanged.
                    double tint = color.Tint?.Value ?? 0.0;

                    var baseColor = GetThemeColor(wbPart!, themeIndex);
                    return ApplyTint(baseColor, tint);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"OpenXML 色取得失敗: {ex.Message}");
            }

            // Reached when the colour had neither RGB nor theme set, or after any exception.
            return System.Windows.Media.Colors.LightBlue;
        }

        // テーマ色に Tint を適用する関数
        private static System.Windows.Media.Color ApplyTint(System.Windows.Media.Color color, double tint)
        {
            // Each channel is tinted separately, and alpha is always set to 255.
            byte r = CalcColorComponent(color.R);
            byte g = CalcColorComponent(color.G);
            byte b = CalcColorComponent(color.B);

            return System.Windows.Media.Color.FromArgb(255, r, g, b);

            byte CalcColorComponent(byte c)
            {
                double component = c / 255.0;
                // A negative tint scales toward 0: tint −0.5 turns 200 into 200/255 × (1 − 0.4) ×
                // 255 = 120. A positive tint moves toward 255: tint 0.4 turns 100 into ((1 −
                // 0.392) × 0.32 + 0.392) × 255 ≈ 150. The 0.8 factor weakens the tint in both
                // directions, so tint −1 keeps a fifth of each channel.
                if (tint < 0)
                    component = component * (1.0 + tint * 0.8);
                else
                    component = (1.0 - component) * tint * 0.8 + component;

                return ClampToByte(component * 255);
            }
        }

        // 0～255 のバイト値に変換する補助関数
        private static byte ClampToByte(double value)
        {
            // Values outside 0–255 are clamped. Math.Round uses round-half-to-even by default, so
            // 120.5 becomes 120 and 121.5 becomes 122.
            if (value < 0) return 0;
            if (value > 255) return 255;
            return (byte)Math.Round(value);
        }


        /// <summary>
        /// テーマ色の取得
        /// </summary>
        private static System.Windows.Media.Color GetThemeColor(DocumentFormat.OpenXml.Packaging.WorkbookPart workbookPart, int themeIndex)
        {
            try
            {
                var themePart = workbookPart.ThemePart;
                // Without a theme part, theme colours cannot be resolved, and light blue is
                // returned.
                if (themePart == null) return System.Windows.Media.Colors.LightBlue;

                var colorScheme = themePart.Theme.ThemeElements.ColorScheme;
                string? hexValue = null;

                // Indices 0–9 map, in order, to light 1, dark 1, light 2, dark 2 and then accents
                // 1–6. Any other index, and any slot not given as an RGB hex value, falls back to
                // light blue.
                switch (themeIndex)
                {
                    case 0:
                        hexValue = colorScheme.Light1Color?.RgbColorModelHex?.Val;
                        break;
                    case 1:
                        hexValue = colorScheme.Dark1Color?.RgbColorModelHex?.Val;
                        break;
                    case 2:
                        hexValue = colorScheme.Light2Color?.RgbColorModelHex?.Val;
                        break;
                    case 3:
                        hexValue = colorScheme.Dark2Color?.RgbColorModelHex?.Val;
                        break;
                    case 4:
                        hexValue = colorScheme.Accent1Color?.RgbColorModelHex?.Val;
                        break;
                    case 5:
                        hexValue = colorScheme.Accent2Color?.RgbColorModelHex?.Val;
                        break;
                    case 6:
                        hexValue = colorScheme.Accent3Color?.RgbColorModelHex?.Val;
                        break;
                    case 7:
                        hexValue = colorScheme.Accent4Color?.RgbColorModelHex?.Val;
                        break;
                    case 8:
                        hexValue = colorScheme.Accent5Color?.RgbColorModelHex?.Val;
                        break;
                    case 9:
                        hexValue = colorScheme.Accent6Color?.RgbColorModelHex?.Val;
                        break;
                    default:
                        return System.Windows.Media.Colors.LightBlue;
                }

                if (!string.IsNullOrWhiteSpace(hexValue))
                {
                    return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#" + hexValue)!;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"テーマ色取得失敗: {ex.Message}");
            }

            return System.Windows.Media.Colors.LightBlue;
        }

        /// <summary>
        /// ヘッダー行を検索
        /// </summary>
        private static int FindHeaderRow(IXLWorksheet worksheet)
        {
            try
            {
                // Only rows 1–20 of column A are searched, and the text must equal the user-name
                // header exactly. The method returns 0 rather than -1 for "not found", which is
                // what ParseUserAndShiftData checks for.
                for (int row = 1; row <= 20; row++)
                {
                    var cell = worksheet.Cell(row, 1);
                    if (cell != null && cell.GetString() == "利用者名")
                    {
                        return row;
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"ヘッダー行検索中にエラー: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// 列インデックスを検索
        /// </summary>
        private static int FindColumnIndex(IXLWorksheet worksheet, int headerRow, string columnName)
        {
            try
            {
                // Searches the given row from column 1 to the sheet's last used column and returns
                // the first exact match. With two identical headers, the left one wins.
                for (int col = 1; col <= worksheet.LastColumnUsed().ColumnNumber(); col++)
                {
                    var cell = worksheet.Cell(headerRow, col);
                    if (cell != null && cell.GetString() == columnName)
                    {
                        return col;
                    }
                }
                return -1;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"列インデックス検索中にエラー: {ex.Message}");
                // An exception is reported as -1, the same as a missing header, so callers cannot
                // tell the two apart.
                return -1;
            }
        }

        /// <summary>
        /// 表示名を生成
        /// </summary>
        private static string GenerateDisplayName(string fullName, IEnumerable<INamedItem> existingItems)
        {
            try
            {
                // A blank name gets a fixed placeholder instead of being split.
                if (string.IsNullOrWhiteSpace(fullName))
                {
                    return "不明";
                }

                var nameParts = fullName.Split(new[] { ' ', '　' }, StringSplitOptions.RemoveEmptyEntries);
                if (nameParts.Length >= 2)
                {
                    string lastName = nameParts[0];
                    string firstName = nameParts[1];

                    // Compares the first word of every existing full name with this surname. For
                    // "A B" with an existing "A C", the result is "A（B）": the first character of
                    // the given name in full-width parentheses. Without such an entry the result
                    // is just "A". Existing entries are never renamed.
                    bool hasDuplicate = existingItems.Any(item =>
                    {
                        var parts = item.FullName.Split(new[] { ' ', '　' }, StringSplitOptions.RemoveEmptyEntries);
                        return parts.Length >= 1 && parts[0] == lastName;
                    });

                    return hasDuplicate ? $"{lastName}（{firstName[0]}）" : lastName;
                }

                // Single-word names are returned unchanged as their own display name.
                return fullName;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"表示名生成中にエラー: {ex.Message}");
                return fullName;
            }
        }

        /// <summary>
        /// Excel解析結果を表すクラス。
        /// 利用者・職員リスト、シフトデータファイル、警告・エラー・ログのリストを持ちます。
        /// </summary>
        public class ExcelParseResult
        {
            public List<User> Users { get; set; } = new();
            public List<Employee> Staff { get; set; } = new();
            /// <summary>
            /// Shift entries are keyed by date strings in "yyyy-MM-dd" form.
            /// </summary>
            public ShiftDataFile ShiftDataFile { get; set; } = new();
            public List<string> Warnings { get; set; } = new();
            public List<string> Errors { get; set; } = new();
            /// <summary>
            /// 解析の詳細ログ
            /// </summary>
            public List<string> Logs { get; set; } = new();
            /// <summary>
            /// Taken when the result object is created, which ParseExcel does before any check.
            /// </summary>
            public DateTime ParseStartTime { get; set; } = DateTime.Now;
            public DateTime ParseEndTime { get; set; }
            /// <summary>
            /// Warnings do not affect validity. Any error, even one from a single failed sheet or
            /// from validation, makes the result invalid.
            /// </summary>
            public bool IsValid => !Errors.Any();
            /// <summary>
            /// Only meaningful once ParseEndTime has been set. ParseExcel sets it after a full run
            /// and in its outer catch.
            /// </summary>
            public TimeSpan ParseDuration => ParseEndTime - ParseStartTime;
        }

        /// <summary>
        /// Excel解析時のオプションを指定するクラス。
        /// エラー時の挙動やデータ検証、処理件数上限などを設定できます。
        /// </summary>
        public class ParseOptions
        {
            public bool SkipInvalidSheets { get; set; } = true;
            /// <summary>
            /// When true, failing rows and sheets are logged and skipped. When false, the first row
            /// failure aborts its sheet and the first sheet failure stops the sheet loop.
            /// </summary>
            public bool ContinueOnError { get; set; } = true;
            /// <summary>
            /// When false, ParseExcel skips ValidateParseResult, so no data is cleared and no
            /// integrity warnings are added.
            /// </summary>
            public bool ValidateData { get; set; } = true;
            /// <summary>
            /// Limits only the search for the staff header row. User and staff rows are still read
            /// down to the sheet's last used row.
            /// </summary>
            public int MaxRowsToProcess { get; set; } = 10000;
            public int MaxColumnsToProcess { get; set; } = 100;
        }
    }
}
