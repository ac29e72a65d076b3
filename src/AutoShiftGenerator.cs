/*
 * Generates shift entries for a range of target dates by mining shift data files for recurring
 * patterns, then deciding for each user and time slot whether to create an entry and which staff
 * member to assign. GenerateShifts first empties or creates the DailyEntries list for each target
 * date in the current file. It then builds one HistoricalDataAnalysis from GetReferenceData,
 * running only the analyses enabled in the settings. Each date flows through
 * GenerateShiftsForSingleDay to GenerateShiftsForUser, which compares percentages and counts
 * against thresholds, picks staff with SelectStaffBasedOnHistoricalData and builds entries with
 * CreateShiftEntry. ApplyWorkTimeLimits then trims staff shifts that exceed daily, weekly and
 * monthly hour limits, and the list is returned rather than written into DailyEntries. Analyses
 * and lookups share underscore-joined keys shaped pattern_timeslot_person, so both sides must
 * build them the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace V_Shift
{
    /// <summary>
    /// 自動シフト生成クラス
    /// 過去のデータを分析してシフトを自動生成します
    /// </summary>
    public class AutoShiftGenerator
    {
        /// <summary>
        /// Supplies the generation range and dates, thresholds, reference file paths, enabled
        /// pattern options, vacation and half-day schedules and the work-hour limits. It is only
        /// read in this class.
        /// </summary>
        private readonly AutoShiftCreateSettings _settings;
        /// <summary>
        /// Serves two roles: GenerateShifts clears its target-date lists, and GetReferenceData adds
        /// this same instance to the reference data. Because the clearing runs before the analysis,
        /// entries already present on the target dates do not take part in it.
        /// </summary>
        private readonly ShiftDataFile _currentDataFile;
        private readonly string _currentFilePath;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="settings">自動作成設定</param>
        /// <param name="currentDataFile">現在のデータファイル</param>
        /// <param name="currentFilePath">現在のファイルパス</param>
        public AutoShiftGenerator(AutoShiftCreateSettings settings, ShiftDataFile currentDataFile, string currentFilePath)
        {
            // The references are stored as given, with no validation, so a null argument only
            // surfaces when a method first dereferences it.
            _settings = settings;
            _currentDataFile = currentDataFile;
            _currentFilePath = currentFilePath;
        }

        /// <summary>
        /// シフトを自動生成
        /// </summary>
        /// <returns>生成されたシフトエントリのリスト</returns>
        public List<ShiftEntry> GenerateShifts()
        {
            // 生成対象の日付を取得
            var targetDates = GetTargetDates();

            // 既存のシフトデータをクリア（対象日付範囲内のみ）
            foreach (var date in targetDates)
            {
                // Keys use the yyyy-MM-dd form, which matches what CalculateDataPeriod and
                // GetReferenceData parse back with DateTime.Parse. This loop runs before the try
                // block, so any exception here reaches the caller without the wrapping applied
                // below.
                var dateKey = date.ToString("yyyy-MM-dd");
                // An existing list is cleared in place rather than replaced, so anything else
                // holding that list, including the reference data built from this file, sees it
                // empty. A missing date gets a fresh empty list, and its key then also counts
                // toward CalculateDataPeriod's span.
                if (_currentDataFile.DailyEntries.ContainsKey(dateKey))
                {
                    // 対象日付のシフトデータをクリア
                    _currentDataFile.DailyEntries[dateKey].Clear();
                }
                else
                {
                    // 対象日付のエントリがない場合は作成
                    _currentDataFile.DailyEntries[dateKey] = new List<ShiftEntry>();
                }
            }

            // Collects every day's entries in generation order. ApplyWorkTimeLimits later removes
            // entries from this same list, and the trimmed list is what the method returns.
            var allGeneratedShifts = new List<ShiftEntry>();

            // Exceptions that escape the inner handlers are logged and rethrown as a new Exception
            // that keeps the original as InnerException. Per-day failures and work-limit failures
            // are handled inside and do not reach this catch.
            try
            {
                // Debug.WriteLine calls are compiled only when DEBUG is defined, so this logging
                // has no effect on the generated result.
                System.Diagnostics.Debug.WriteLine("=== 自動シフト生成開始 ===");
                
                // 設定値をデバッグ出力
                System.Diagnostics.Debug.WriteLine("設定値確認:");
                System.Diagnostics.Debug.WriteLine($"  生成範囲: {_settings.GenerationRange}");
                System.Diagnostics.Debug.WriteLine($"  開始日: {_settings.StartDate:yyyy-MM-dd}");
                System.Diagnostics.Debug.WriteLine($"  終了日: {_settings.EndDate:yyyy-MM-dd}");
                System.Diagnostics.Debug.WriteLine($"  ヒートマップ閾値: {_settings.HeatmapThreshold}%");
                System.Diagnostics.Debug.WriteLine($"  ルール抽出最小回数: {_settings.MinRuleOccurrence}");
                System.Diagnostics.Debug.WriteLine($"  参照ファイル数: {_settings.ReferenceFiles?.Count ?? 0}");
                
                // 現在のデータファイルの情報をログ出力
                if (_currentDataFile?.Rows != null)
                {
                    foreach (var row in _currentDataFile.Rows)
                    {
                        if (row.Staff != null)
                        {
                            System.Diagnostics.Debug.WriteLine($"職員行: {row.Staff.FullName} (ID: {row.Staff.ID})");
                        }
                        if (row.User != null)
                        {
                            System.Diagnostics.Debug.WriteLine($"ユーザー行: {row.User.FullName}");
                        }
                    }
                }
                
                // The analysis is built once, before the date loop, and every date reads the same
                // object. A failure while building it ends the whole run through the outer catch.
                var analysis = AnalyzeHistoricalData();
                
                System.Diagnostics.Debug.WriteLine($"対象日付数: {targetDates.Count}");
                // First and Last throw on an empty list, and GetTargetDates returns no dates for
                // an unhandled GenerationRange or an inverted custom range.
                if (targetDates.Count > 0)
                {
                    System.Diagnostics.Debug.WriteLine($"最初の日付: {targetDates.First():yyyy-MM-dd}");
                    System.Diagnostics.Debug.WriteLine($"最後の日付: {targetDates.Last():yyyy-MM-dd}");
                }
                
                                        // 日付ループの詳細ログ
                        var dailyGenerationResults = new Dictionary<DateTime, int>();
                        
                        System.Diagnostics.Debug.WriteLine($"=== 日付ループ開始: 対象日付数={targetDates.Count} ===");
                        
                        foreach (var date in targetDates)
                {
                    // Isolates each date: when one day throws, it is logged, recorded as 0 in
                    // dailyGenerationResults, and the loop moves on, so the result can silently
                    // lack that day's shifts.
                    try
                    {
                        System.Diagnostics.Debug.WriteLine($"=== 日付 {date:yyyy-MM-dd} のシフト生成開始 ===");
                        System.Diagnostics.Debug.WriteLine($"  現在の日付: {date:yyyy-MM-dd} (曜日: {date.DayOfWeek})");
                        
                        // Returns the day's entries from every user, before any work-hour limit is
                        // applied.
                        var shifts = GenerateShiftsForSingleDay(date, analysis);
                        allGeneratedShifts.AddRange(shifts);
                        dailyGenerationResults[date] = shifts.Count;
                        System.Diagnostics.Debug.WriteLine($"日付 {date:yyyy-MM-dd} のシフト生成完了: {shifts.Count}件");
                        
                        System.Diagnostics.Debug.WriteLine($"日付 {date:yyyy-MM-dd} の総シフト数: {shifts.Count}");
                        System.Diagnostics.Debug.WriteLine($"=== 日付 {date:yyyy-MM-dd} のシフト生成終了 ===");
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"日付 {date:yyyy-MM-dd} のシフト生成エラー: {ex.Message}");
                        System.Diagnostics.Debug.WriteLine($"エラーの詳細: {ex.StackTrace}");
                        dailyGenerationResults[date] = 0;
                    }
                }
                
                System.Diagnostics.Debug.WriteLine($"=== 日付ループ終了: 処理完了日数={dailyGenerationResults.Count} ===");
                
                // 月全体の生成状況をログ出力
                if (targetDates.Count > 0)
                {
                    // Summary figures for the log only. totalDays is at least 1 inside this guard,
                    // so the rate never divides by zero.
                    var firstDate = targetDates.First();
                    var lastDate = targetDates.Last();
                    var totalDays = targetDates.Count;
                    // A date counts as generated when it produced at least one entry. Dates that
                    // failed and dates that legitimately produced nothing both count against the
                    // rate. For example, 24 of 30 dates with entries logs 80.0%.
                    var generatedDays = dailyGenerationResults.Values.Count(count => count > 0);
                    
                    System.Diagnostics.Debug.WriteLine($"=== 月全体の生成状況 ===");
                    System.Diagnostics.Debug.WriteLine($"期間: {firstDate:yyyy-MM-dd} ～ {lastDate:yyyy-MM-dd}");
                    System.Diagnostics.Debug.WriteLine($"総日数: {totalDays}");
                    System.Diagnostics.Debug.WriteLine($"シフト生成日数: {generatedDays}");
                    System.Diagnostics.Debug.WriteLine($"生成率: {(double)generatedDays / totalDays * 100:F1}%");

                }

                // 労働時間制限を適用
                try
                {
                    // Mutates allGeneratedShifts in place. If it throws partway through, removals
                    // already made stay, and the rest of the list is returned without the
                    // remaining limits applied.
                    ApplyWorkTimeLimits(allGeneratedShifts);
                }
                catch (Exception wtEx)
                {
                    System.Diagnostics.Debug.WriteLine($"労働時間制限適用エラー: {wtEx.Message}");
                    // 労働時間制限のエラーは無視して続行
                }

                System.Diagnostics.Debug.WriteLine($"=== 生成完了: 総シフト数={allGeneratedShifts.Count} ===");
                return allGeneratedShifts;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"GenerateShifts エラー: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"スタックトレース: {ex.StackTrace}");
                // The message is prefixed and the original exception is kept as the inner
                // exception for the caller.
                throw new Exception("自動シフト生成中にエラーが発生しました: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 単日のシフト生成
        /// </summary>
        /// <param name="date">生成対象日付</param>
        /// <param name="analysis">分析結果</param>
        /// <returns>生成されたシフトエントリのリスト</returns>
        private List<ShiftEntry> GenerateShiftsForSingleDay(DateTime date, HistoricalDataAnalysis analysis)
        {
            var shifts = new List<ShiftEntry>();
            // Passed down to GenerateShiftsForUser as an English enum name such as Monday,
            // although that method derives its own keys from date.
            var dayOfWeek = date.DayOfWeek.ToString();
            
            System.Diagnostics.Debug.WriteLine($"日付 {date:yyyy-MM-dd} のシフト生成開始 (曜日: {dayOfWeek})");
            
            // UserManagerから全ユーザーと全職員を取得
            var allEmployees = EmployeeManager.LoadEmployees();
            // Both lists are loaded again for every target date. allEmployees is used here only
            // for the logged count; allUsers supplies the full user records.
            var allUsers = UserManager.LoadUsers();
            
            System.Diagnostics.Debug.WriteLine($"読み込まれた職員数: {allEmployees.Count}");
            System.Diagnostics.Debug.WriteLine($"読み込まれた利用者数: {allUsers.Count}");

            // With no managed users, nothing is generated even when the current file has user
            // rows, because those rows are matched against allUsers by name.
            if (allUsers.Count == 0)
            {
                System.Diagnostics.Debug.WriteLine("ユーザーが見つかりません");
                return shifts;
            }

            // 現在のファイルのユーザー行から取得を試行
            var userRows = _currentDataFile != null && _currentDataFile.Rows != null 
                ? _currentDataFile.Rows.Where(r => r.User != null).ToList() 
                : new List<TimelineRowInfo>();
            
            // Only rows that carry a User are considered; staff rows play no part in choosing who
            // gets shifts.
            System.Diagnostics.Debug.WriteLine($"現在のファイルのユーザー行数: {userRows.Count}");
            
            // ユーザー行がない場合はUserManagerから直接取得
            if (userRows.Count == 0)
            {
                // Fallback when the current file has no user rows: every user from UserManager is
                // processed, in the order the manager returns them.
                System.Diagnostics.Debug.WriteLine("現在のファイルにユーザー行がありません。UserManagerから直接ユーザーを取得します。");
                
                // UserManagerから直接ユーザーを取得してシフト生成
                foreach (var user in allUsers)
                {
                    // A failure for one user is logged and skipped so that the other users still
                    // get their shifts for this date.
                    try
                    {
                        System.Diagnostics.Debug.WriteLine($"ユーザー {user.FullName} のシフト生成開始（UserManagerから直接取得）");
                        
                        var userShifts = GenerateShiftsForUser(user, date, dayOfWeek, analysis);
                        shifts.AddRange(userShifts);
                        
                        System.Diagnostics.Debug.WriteLine($"ユーザー {user.FullName} のシフト生成完了: {userShifts.Count}件");
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"ユーザー {user.FullName} のシフト生成エラー: {ex.Message}");
                    }
                }
            }
            else
            {
                // 現在のファイルのユーザー行から取得
                foreach (var row in userRows)
                {
                    // The list is already filtered on User != null, so this check only guards
                    // against a row changing between filtering and use.
                    if (row.User == null)
                    {
                        continue;
                    }

                    try
                    {
                        // UserManagerから該当するユーザーの詳細情報を取得
                        var user = allUsers.FirstOrDefault(u => u.FullName == row.User.FullName);
                        // Rows are matched to managed users by FullName, taking the first match,
                        // so users sharing a name resolve to one record. Two rows with the same
                        // name each produce a full set of shifts.
                        if (user == null)
                        {
                            System.Diagnostics.Debug.WriteLine($"ユーザー '{row.User.FullName}' がUserManagerに見つかりません");
                            continue;
                        }
                        
                        System.Diagnostics.Debug.WriteLine($"ユーザー {user.FullName} のシフト生成開始");
                        
                        // The managed user record, not the row's copy, is what the entries will
                        // carry, including its TimeSlots, UserID and Color.
                        var userShifts = GenerateShiftsForUser(user, date, dayOfWeek, analysis);
                        shifts.AddRange(userShifts);

                        System.Diagnostics.Debug.WriteLine($"ユーザー {user.FullName} のシフト生成完了: {userShifts.Count}件");
                        System.Diagnostics.Debug.WriteLine($"ユーザー {user.FullName} のシフト数: {userShifts.Count}");
                    }
                    catch (Exception ex)
                    {
                        // Uses the row's name, since the managed user may be the thing that failed
                        // to resolve.
                        System.Diagnostics.Debug.WriteLine($"ユーザー {row.User.FullName} のシフト生成エラー: {ex.Message}");
                    }
                }
            }

            System.Diagnostics.Debug.WriteLine($"日付 {date:yyyy-MM-dd} の総シフト数: {shifts.Count}");
            // The list holds every user's entries for this date, concatenated in row order.
            return shifts;
        }

        /// <summary>
        /// 過去データの分析（選択された項目に基づいて）
        /// </summary>
        /// <returns>分析結果</returns>
        private HistoricalDataAnalysis AnalyzeHistoricalData()
        {
            // Every property of the result is filled below, either with a real analysis or an
            // empty instance. Consumers therefore call ContainsKey on these members without null
            // checks.
            var analysis = new HistoricalDataAnalysis();

            // 参照ファイルの処理
            var referenceData = GetReferenceData();
            // Loaded once here; note that later per-slot key building calls GetReferenceData again
            // on its own.
            System.Diagnostics.Debug.WriteLine($"参照データファイル数: {referenceData.Count}");

            // 選択されたパターン分析項目のみを実行
            if (IsPatternEnabled(PatternAnalysisType.TimeSeries))
            {
                // Time-series keys are what GenerateShiftsForUser checks first and what
                // SelectStaffBasedOnHistoricalData weights staff by, so disabling this option
                // leaves staff selection to the uniform random fallback.
                analysis.TimeSeriesAnalysis = PerformTimeSeriesAnalysis(referenceData);
            }
            else
            {
                analysis.TimeSeriesAnalysis = new TimeSeriesAnalysis(); // 空の分析結果を設定
            }

            // Weekly keys always use the plain weekday name, regardless of how long the reference
            // data spans.
            if (IsPatternEnabled(PatternAnalysisType.Weekly))
            {
                analysis.WeeklyPatterns = PerformWeeklyPatternAnalysis(referenceData);
            }
            else
            {
                analysis.WeeklyPatterns = new WeeklyPatternAnalysis(); // 空の分析結果を設定
            }

            // Monthly keys use the two-digit day of month.
            if (IsPatternEnabled(PatternAnalysisType.Monthly))
            {
                analysis.MonthlyPatterns = PerformMonthlyPatternAnalysis(referenceData);
            }
            else
            {
                analysis.MonthlyPatterns = new MonthlyPatternAnalysis(); // 空の分析結果を設定
            }

            // The heatmap is keyed by exact calendar date, so it only contributes when reference
            // data contains the very date being generated.
            if (IsPatternEnabled(PatternAnalysisType.Heatmap))
            {
                analysis.HeatmapData = CreateHeatmapData(referenceData);
            }
            else
            {
                analysis.HeatmapData = new HeatmapData(); // 空の分析結果を設定
            }

            // Rules are kept only when a pattern occurs at least MinRuleOccurrence times.
            if (IsPatternEnabled(PatternAnalysisType.RuleExtraction))
            {
                analysis.ExtractedRules = ExtractRules(referenceData);
            }
            else
            {
                analysis.ExtractedRules = new List<ExtractedRule>(); // 空の分析結果を設定
            }

            // 追加パターン分析
            if (IsPatternEnabled(PatternAnalysisType.ConsecutiveWork) || 
                IsPatternEnabled(PatternAnalysisType.PostVacation) || 
                IsPatternEnabled(PatternAnalysisType.MonthlyWeek) || 
                IsPatternEnabled(PatternAnalysisType.Seasonal))
            {
                // Runs when any of the four extra options is on. Each flag is passed through so
                // only the enabled sub-analyses fill their dictionaries; the others stay empty and
                // add nothing to the score.
                analysis.AdditionalPatterns = PerformAdditionalPatternAnalysis(referenceData,
                    IsPatternEnabled(PatternAnalysisType.ConsecutiveWork),
                    IsPatternEnabled(PatternAnalysisType.PostVacation),
                    IsPatternEnabled(PatternAnalysisType.MonthlyWeek),
                    IsPatternEnabled(PatternAnalysisType.Seasonal));
            }
            else
            {
                // An empty instance keeps CalculateAdditionalPatternScore's ContainsKey lookups
                // valid, and it yields a score of 0.
                analysis.AdditionalPatterns = new AdditionalPatternAnalysis();
            }

            return analysis;
        }

        /// <summary>
        /// 参照データの取得
        /// </summary>
        /// <returns>参照データのリスト</returns>
        private List<ShiftDataFile> GetReferenceData()
        {
            // Every call reads and deserializes each reference file again. GenerateShiftsForUser,
            // GenerateShiftsForStaff and SelectStaffBasedOnHistoricalData reach this method once
            // per time slot through GetDynamicPatternKey, so the cost grows with dates × users ×
            // slots × files.
            var referenceData = new List<ShiftDataFile>();

            // 現在のファイル
            if (_currentDataFile != null)
            {
                // The current file goes in first and as the same instance, so its target-date
                // lists, already cleared by GenerateShifts, contribute nothing but their keys.
                referenceData.Add(_currentDataFile);
                System.Diagnostics.Debug.WriteLine($"現在のファイルを参照データに追加: {_currentDataFile.DailyEntries?.Count ?? 0} 日分");
            }

            // 参照ファイル
            foreach (var filePath in _settings.ReferenceFiles)
            {
                // Paths that don't exist are skipped without a log line. Read or parse failures
                // are logged, and the file is left out.
                if (System.IO.File.Exists(filePath))
                {
                    try
                    {
                        var json = System.IO.File.ReadAllText(filePath);
                        // Newtonsoft with default settings; JSON text that is literally null
                        // deserializes to null, which the next check drops.
                        var dataFile = Newtonsoft.Json.JsonConvert.DeserializeObject<ShiftDataFile>(json);
                        if (dataFile != null)
                        {
                            referenceData.Add(dataFile);
                            System.Diagnostics.Debug.WriteLine($"参照ファイル追加: {filePath} ({dataFile.DailyEntries?.Count ?? 0} 日分)");
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"参照ファイル読み込みエラー: {filePath}, {ex.Message}");
                    }
                }
            }

            // カスタム範囲の場合は参照開始日～参照終了日のエントリのみを分析（現在のファイル自体は変更しない）
            if (_settings.ReferenceRange == ReferenceRange.Custom)
                referenceData = referenceData.Select(d => new ShiftDataFile { Rows = d.Rows, Users = d.Users, DailyEntries = d.DailyEntries
                    .Where(e => DateTime.Parse(e.Key) >= _settings.ReferenceStartDate.Date && DateTime.Parse(e.Key) <= _settings.ReferenceEndDate.Date).ToDictionary(e => e.Key, e => e.Value) }).ToList();

            // With a Custom reference range, the list holds new ShiftDataFile objects carrying
            // only Rows, Users and the DailyEntries whose key date lies between ReferenceStartDate
            // and ReferenceEndDate inclusive, compared by date only. The entry lists themselves
            // are shared, not copied, and the current file is left untouched. A key that
            // DateTime.Parse can't read throws from here.
            return referenceData;
        }

        /// <summary>
        /// 時系列分析の実行
        /// </summary>
        /// <param name="referenceData">参照データ</param>
        /// <returns>時系列分析結果</returns>
        private TimeSeriesAnalysis PerformTimeSeriesAnalysis(List<ShiftDataFile> referenceData)
        {
            // Builds StaffPatterns and UserPatterns counts, then converts each count to a
            // percentage of the distinct dates seen for the same pattern and time slot.
            var analysis = new TimeSeriesAnalysis();

            // 動的パターン分析：過去データ期間を判定
            var dataPeriodDays = CalculateDataPeriod(referenceData);
            // The key style must match GetDynamicPatternKey, which applies the same 30-day rule to
            // the same reference data. For example, entries spanning 31 days produce keys such as
            // 第三Monday, while a 20-day span produces plain Monday.
            var usePatternWithOrdinal = dataPeriodDays >= 30; // 1ヶ月未満ならパターンを使わないため、30日以上ならパターンを使用

            System.Diagnostics.Debug.WriteLine($"=== 動的パターン分析開始 ===");
            System.Diagnostics.Debug.WriteLine($"過去データ期間: {dataPeriodDays}日");
            System.Diagnostics.Debug.WriteLine($"使用パターン: {(usePatternWithOrdinal ? "序数＋曜日" : "序数なし曜日")}");

            // パターン・時間帯別の総日数
            var totalDaysByPattern = new Dictionary<string, int>();
            // Counts every shift, not distinct days, under each pattern key, and is used only in
            // the log line below.
            var totalDaysByDayOfWeek = new Dictionary<string, int>(); // ログ出力用
            // Holds strings of the form pattern_timeslot_yyyy-MM-dd, so each date adds to a
            // pattern's denominator once. The set is shared by the staff and user branches, so a
            // date counted through a staff shift is not counted again through a user shift.
            var countedDays = new HashSet<string>(); // パターンごとに同じ日は1日として数える
            
            foreach (var dataFile in referenceData)
            {
                System.Diagnostics.Debug.WriteLine($"参照ファイル分析: {dataFile.DailyEntries?.Count ?? 0} 日分のデータ");
                
                // All entries of all reference files are flattened, so a date present in two files
                // contributes its shifts twice to the counts. The countedDays set still counts
                // that date only once in the denominator.
                foreach (var shift in dataFile.DailyEntries.Values.SelectMany(entries => entries))
                {
                    // 動的パターンでキーを生成
                    var patternKey = usePatternWithOrdinal ? GetOrdinalDayOfWeek(shift.Day) : shift.Day.DayOfWeek.ToString();
                    // Times that fail to parse fall into the Unknown slot, and such entries form
                    // their own patterns.
                    var timeSlot = GetTimeSlot(shift.StartTime, shift.EndTime);
                    
                    // パターン別件数
                    if (!totalDaysByDayOfWeek.ContainsKey(patternKey))
                    {
                        totalDaysByDayOfWeek[patternKey] = 0;
                    }
                    totalDaysByDayOfWeek[patternKey]++;
                    
                    // 曜日に関わらず、取得したすべてのシフト（利用者/スタッフ）をカウント対象とする
                    
                    if (shift.Staff != null)
                    {
                        // Staff keys end in StaffID, for example 第二Tuesday_Morning_ followed by
                        // the ID. The prefix before the ID is the denominator key that
                        // CalculatePercentages rebuilds by splitting on underscores.
                        var staffPatternKey = $"{patternKey}_{timeSlot}_{shift.Staff.StaffID}";
                        var percentagePatternKey = $"{patternKey}_{timeSlot}"; // 全体の割合計算用
                        
                        if (!analysis.StaffPatterns.ContainsKey(staffPatternKey))
                        {
                            analysis.StaffPatterns[staffPatternKey] = new PatternData();
                        }
                        analysis.StaffPatterns[staffPatternKey].Count++;
                        
                        // 総日数に追加（同じ日は1回だけ）
                        if (!totalDaysByPattern.ContainsKey(percentagePatternKey))
                        {
                            totalDaysByPattern[percentagePatternKey] = 0;
                        }
                        // HashSet.Add returns false for a repeat. Three staff Morning shifts on
                        // one date therefore give each staff key a count of 1 but add only 1 to
                        // the shared denominator.
                        if (countedDays.Add($"{percentagePatternKey}_{shift.Day:yyyy-MM-dd}")) totalDaysByPattern[percentagePatternKey]++;
                    }
                    
                    if (shift.User != null)
                    {
                        // User keys end in FullName rather than an ID, and GenerateShiftsForUser
                        // looks them up with the same name.
                        var userPatternKey = $"{patternKey}_{timeSlot}_{shift.User.FullName}";
                        var percentagePatternKey = $"{patternKey}_{timeSlot}"; // 全体の割合計算用
                        
                        if (!analysis.UserPatterns.ContainsKey(userPatternKey))
                        {
                            analysis.UserPatterns[userPatternKey] = new PatternData();
                        }
                        analysis.UserPatterns[userPatternKey].Count++;
                        
                        // 総日数に追加（同じ日は1回だけ）
                        if (!totalDaysByPattern.ContainsKey(percentagePatternKey))
                        {
                            totalDaysByPattern[percentagePatternKey] = 0;
                        }
                        // Because the denominator counts dates while the numerator counts shifts,
                        // a person with two entries in the same slot on each of their dates can
                        // exceed 100%. For example, 2 shifts over 1 counted date gives 200%.
                        if (countedDays.Add($"{percentagePatternKey}_{shift.Day:yyyy-MM-dd}")) totalDaysByPattern[percentagePatternKey]++;
                        
                        System.Diagnostics.Debug.WriteLine($"    ユーザーパターン追加: {userPatternKey} (ユーザー: {shift.User.FullName}, パターン: {patternKey}, 時間帯: {timeSlot})");
                    }
                }
            }
            
            System.Diagnostics.Debug.WriteLine($"職員パターン数: {analysis.StaffPatterns.Count}");
            System.Diagnostics.Debug.WriteLine($"ユーザーパターン数: {analysis.UserPatterns.Count}");
            System.Diagnostics.Debug.WriteLine($"パターン別総日数: {string.Join(", ", totalDaysByDayOfWeek.Select(kvp => $"{kvp.Key}:{kvp.Value}"))}");

            // パーセンテージを計算
            CalculatePercentages(analysis, totalDaysByPattern);

            // Percentages are already filled in by CalculatePercentages at this point.
            return analysis;
        }

        /// <summary>
        /// 過去データの期間を計算
        /// </summary>
        /// <param name="referenceData">参照データのリスト</param>
        /// <returns>データ期間（日数）</returns>
        private int CalculateDataPeriod(List<ShiftDataFile> referenceData)
        {
            // Returns 0 for no data, which makes callers use plain weekday keys.
            if (referenceData == null || referenceData.Count == 0) return 0;
            
            var allDates = new List<DateTime>();
            
            // すべてのファイルから日付を収集
            foreach (var dataFile in referenceData)
            {
                if (dataFile.DailyEntries != null)
                {
                    foreach (var dateKey in dataFile.DailyEntries.Keys)
                    {
                        // DateTime.Parse follows the current culture. The yyyy-MM-dd keys parse
                        // reliably, but any other key that fails to parse throws and aborts the
                        // analysis.
                        allDates.Add(DateTime.Parse(dateKey));
                    }
                }
            }
            
            if (allDates.Count == 0) return 0;
            
            // 最古と最新の日付から期間を計算
            var oldestDate = allDates.Min();
            var latestDate = allDates.Max();
            // Inclusive span from the oldest to the newest key. Keys count even when their list is
            // empty, so the first and the 30th of a month give 29 + 1 = 30 days, which switches
            // callers to ordinal keys.
            var periodDays = (latestDate - oldestDate).Days + 1;
            
            System.Diagnostics.Debug.WriteLine($"過去データ期間: {oldestDate:yyyy-MM-dd} ～ {latestDate:yyyy-MM-dd} ({periodDays}日)");
            
            return periodDays;
        }
        
        /// <summary>
        /// 動的パターンキーを取得（期間に応じて序数＋曜日 or 序数なし曜日）
        /// </summary>
        /// <param name="date">対象日付</param>
        /// <param name="referenceData">参照データのリスト</param>
        /// <returns>パターンキー</returns>
        private string GetDynamicPatternKey(DateTime date, List<ShiftDataFile> referenceData)
        {
            // Recomputed on each call from whatever data is passed. Callers pass a freshly loaded
            // GetReferenceData result, so the decision matches the analysis as long as the files
            // have not changed in between.
            var periodDays = CalculateDataPeriod(referenceData);
            var usePatternWithOrdinal = periodDays >= 30;
            
            if (usePatternWithOrdinal)
            {
                // 序数＋曜日パターン: "第一Monday" 形式
                return GetOrdinalDayOfWeek(date);
            }
            else
            {
                // 序数なし曜日パターン: "Monday" 形式
                return date.DayOfWeek.ToString();
            }
        }
        
        /// <summary>
        /// 序数＋曜日パターンを取得（例：第一Monday、第二Tuesday）
        /// </summary>
        /// <param name="date">対象日付</param>
        /// <returns>序数＋曜日パターン</returns>
        private string GetOrdinalDayOfWeek(DateTime date)
        {
            var dayOfWeek = date.DayOfWeek.ToString();
            // Week of month comes from the day number alone. Days 1–7 give 1, 8–14 give 2, and day
            // 15 gives (15 − 1) / 7 + 1 = 3, so the key is 第三 plus the weekday. Because Day is at
            // most 31, the value ranges from 1 to 5, and the weekday part is the English enum
            // name.
            var day = date.Day;
            
            // 序数を計算（第一週目、第二週目、第三週目、第四週目、第五週目）
            var weekOfMonth = (day - 1) / 7 + 1;
            
            // 序数名を決定
            var ordinalName = weekOfMonth switch
            {
                1 => "第一",
                2 => "第二", 
                3 => "第三",
                4 => "第四",
                5 => "第五",
                _ => "第" + weekOfMonth
            };
            
            return ordinalName + dayOfWeek;
        }

        /// <summary>
        /// 週パターン分析の実行
        /// </summary>
        /// <param name="referenceData">参照データ</param>
        /// <returns>週パターン分析結果</returns>
        private WeeklyPatternAnalysis PerformWeeklyPatternAnalysis(List<ShiftDataFile> referenceData)
        {
            // Counts per plain weekday, slot and person, then divides each count by the number of
            // distinct dates falling on that weekday.
            var analysis = new WeeklyPatternAnalysis();

            System.Diagnostics.Debug.WriteLine($"=== 週パターン分析開始 ===");

            // 週パターンを計算
            var weeklyPatterns = analysis.Patterns;
            // Counts distinct dates per weekday name, which serves as the denominator for every
            // key starting with that weekday.
            var weeklyTotalDays = new Dictionary<string, int>(); // 曜日別日数
            // A single set across all files and weekdays, so a date that appears in both the
            // current file and a reference file is counted once.
            var countedDays = new HashSet<DateTime>(); // 同じ日は1日として数える
            
            foreach (var dataFile in referenceData)
            {
                System.Diagnostics.Debug.WriteLine($"参照ファイル分析: {dataFile.DailyEntries?.Count ?? 0} 日分のデータ");
                
                // シフトごとに曜日別の件数をカウント（毎週繰り返す曜日をキーにして、生成する週と一致させる）
                foreach (var shift in dataFile.DailyEntries.Values.SelectMany(entries => entries))
                {
                    // English weekday names, identical to the weekKey GenerateShiftsForUser builds
                    // from the target date.
                    var weekKey = shift.Day.DayOfWeek.ToString();
                    var timeSlot = GetTimeSlot(shift.StartTime, shift.EndTime);
                    
                    // 職員パターン
                    if (shift.Staff != null)
                    {
                        // Staff and user keys share one dictionary and are told apart only by
                        // their last segment, a StaffID or a FullName.
                        var staffPatternKey = $"{weekKey}_{timeSlot}_{shift.Staff.StaffID}";
                        if (!weeklyPatterns.ContainsKey(staffPatternKey))
                        {
                            weeklyPatterns[staffPatternKey] = new PatternData();
                        }
                        weeklyPatterns[staffPatternKey].Count++;
                    }
                    
                    // ユーザーパターン
                    if (shift.User != null)
                    {
                        var userPatternKey = $"{weekKey}_{timeSlot}_{shift.User.FullName}";
                        if (!weeklyPatterns.ContainsKey(userPatternKey))
                        {
                            weeklyPatterns[userPatternKey] = new PatternData();
                        }
                        weeklyPatterns[userPatternKey].Count++;
                    }
                    
                    // 曜日ごとの日数を加算
                    if (!weeklyTotalDays.ContainsKey(weekKey))
                    {
                        weeklyTotalDays[weekKey] = 0;
                    }
                    // Runs for every shift, including ones with neither staff nor user. For
                    // example, 4 distinct Monday dates with a user in the Morning slot on 3 of
                    // them gives that key 3 / 4 = 75%.
                    if (countedDays.Add(shift.Day.Date)) weeklyTotalDays[weekKey]++;
                }
            }
            
            System.Diagnostics.Debug.WriteLine($"週パターン数: {weeklyPatterns.Count}");
            System.Diagnostics.Debug.WriteLine($"週別総日数: {string.Join(", ", weeklyTotalDays.Select(kvp => $"{kvp.Key}:{kvp.Value}"))}");

            // パーセンテージを計算
            CalculatePercentages(analysis, weeklyPatterns, weeklyTotalDays);

            // The percentages were written into analysis.Patterns, because weeklyPatterns refers
            // to that same dictionary.
            return analysis;
        }

        /// <summary>
        /// 月パターン分析の実行
        /// </summary>
        /// <param name="referenceData">参照データ</param>
        /// <returns>月パターン分析結果</returns>
        private MonthlyPatternAnalysis PerformMonthlyPatternAnalysis(List<ShiftDataFile> referenceData)
        {
            // Same scheme as the weekly analysis, but keyed by two-digit day of month, so the 5th
            // of every referenced month shares one key.
            var analysis = new MonthlyPatternAnalysis();

            System.Diagnostics.Debug.WriteLine($"=== 月パターン分析開始 ===");

            // 月パターンを計算
            var monthlyPatterns = analysis.Patterns;
            var monthlyTotalDays = new Dictionary<string, int>(); // 日付（日）別日数
            var countedDays = new HashSet<DateTime>(); // 同じ日は1日として数える
            
            foreach (var dataFile in referenceData)
            {
                System.Diagnostics.Debug.WriteLine($"参照ファイル分析: {dataFile.DailyEntries?.Count ?? 0} 日分のデータ");
                
                // シフトごとに日（毎月の同じ日付）別の件数をカウント（生成する月と一致させる）
                foreach (var shift in dataFile.DailyEntries.Values.SelectMany(entries => entries))
                {
                    // Day numbers such as 31 appear only in long months, so their denominators are
                    // smaller. For example, a user present on the 05 in 2 of 3 months that had
                    // data on that day gets 66.7%.
                    var monthKey = shift.Day.ToString("dd");
                    var timeSlot = GetTimeSlot(shift.StartTime, shift.EndTime);
                    
                    // 職員パターン
                    if (shift.Staff != null)
                    {
                        var staffPatternKey = $"{monthKey}_{timeSlot}_{shift.Staff.StaffID}";
                        if (!monthlyPatterns.ContainsKey(staffPatternKey))
                        {
                            monthlyPatterns[staffPatternKey] = new PatternData();
                        }
                        monthlyPatterns[staffPatternKey].Count++;
                    }
                    
                    // ユーザーパターン
                    if (shift.User != null)
                    {
                        var userPatternKey = $"{monthKey}_{timeSlot}_{shift.User.FullName}";
                        if (!monthlyPatterns.ContainsKey(userPatternKey))
                        {
                            monthlyPatterns[userPatternKey] = new PatternData();
                        }
                        monthlyPatterns[userPatternKey].Count++;
                    }
                    
                    // 日付（日）ごとの日数を加算
                    if (!monthlyTotalDays.ContainsKey(monthKey))
                    {
                        monthlyTotalDays[monthKey] = 0;
                    }
                    // The date is added once across all files, and its day number receives the
                    // count.
                    if (countedDays.Add(shift.Day.Date)) monthlyTotalDays[monthKey]++;
                }
            }
            
            System.Diagnostics.Debug.WriteLine($"月パターン数: {monthlyPatterns.Count}");
            System.Diagnostics.Debug.WriteLine($"月別総日数: {string.Join(", ", monthlyTotalDays.Select(kvp => $"{kvp.Key}:{kvp.Value}"))}");

            // パーセンテージを計算
            CalculatePercentages(analysis, monthlyPatterns, monthlyTotalDays);

            // Results live in analysis.Patterns through the monthlyPatterns reference.
            return analysis;
        }

        /// <summary>
        /// 時間帯名を取得（文字列形式の時間対応）
        /// </summary>
        /// <param name="startTime">開始時間（文字列）</param>
        /// <param name="endTime">終了時間（文字列）</param>
        /// <returns>時間帯名</returns>
        private string GetTimeSlot(string startTime, string endTime)
        {
            try
            {
                // TimeSpan.Parse accepts the hh:mm strings that CreateShiftEntry writes. A null,
                // empty or malformed value throws and is mapped to Unknown below.
                var startTimeSpan = TimeSpan.Parse(startTime);
                var endTimeSpan = TimeSpan.Parse(endTime);
                // Classification by GetTimeSlotName: start at or after 06:00 with end by 12:00 is
                // Morning; start at or after 12:00 with end by 18:00 is Afternoon; start at or
                // after 18:00, or end by 06:00, is Night; anything else is Other. So 08:00–12:00
                // is Morning, 13:00–17:00 Afternoon, 18:00–22:00 Night, and 09:00–14:00 Other.
                return GetTimeSlotName(startTimeSpan, endTimeSpan);
            }
            catch (Exception)
            {
                // 時間のパースに失敗した場合はデフォルトの時間帯名を返す
                return "Unknown";
            }
        }

        /// <summary>
        /// 時間帯名を取得（TimeSpan形式）
        /// </summary>
        /// <param name="startTime">開始時間</param>
        /// <param name="endTime">終了時間</param>
        /// <returns>時間帯名</returns>
        private string GetTimeSlotName(TimeSpan startTime, TimeSpan endTime)
        {
            // より柔軟な時間帯定義
            if (startTime >= TimeSpan.FromHours(6) && endTime <= TimeSpan.FromHours(12))
                return "Morning";
            else if (startTime >= TimeSpan.FromHours(12) && endTime <= TimeSpan.FromHours(18))
                return "Afternoon";
            else if (startTime >= TimeSpan.FromHours(18) || endTime <= TimeSpan.FromHours(6))
                return "Night";
            else
                return "Other";
        }

        /// <summary>
        /// パーセンテージを計算（時系列分析専用）
        /// </summary>
        /// <param name="analysis">時系列分析結果</param>
        /// <param name="totalDaysByPattern">パターン別総件数</param>
        private void CalculatePercentages(TimeSeriesAnalysis analysis, Dictionary<string, int> totalDaysByPattern)
        {
            // Divides each person key's count by the distinct-date total of its pattern and slot
            // prefix, writing the result into the PatternData objects in place.
            System.Diagnostics.Debug.WriteLine($"=== パーセンテージ計算開始 ===");
            
            // 職員パターンのパーセンテージを計算
            foreach (var pattern in analysis.StaffPatterns)
            {
                var keyParts = pattern.Key.Split('_');
                // Only the first two segments are used, so underscores inside a person's name do
                // not change the denominator key. Ordinal and weekday keys themselves contain no
                // underscore.
                var patternKey = keyParts[0] + "_" + keyParts[1]; // "序数＋曜日_時間帯" or "曜日_時間帯"
                
                if (totalDaysByPattern.ContainsKey(patternKey) && totalDaysByPattern[patternKey] > 0)
                {
                    // For example, a staff key with Count 3 whose prefix has 4 counted dates gets
                    // 3 / 4 × 100 = 75%.
                    pattern.Value.Percentage = (double)pattern.Value.Count / totalDaysByPattern[patternKey] * 100;
                }
                else
                {
                    pattern.Value.Percentage = 0; // 対応するパターンがない場合は0%
                }
                
                System.Diagnostics.Debug.WriteLine($"職員パターン {pattern.Key}: 出現回数={pattern.Value.Count}, パーセンテージ={pattern.Value.Percentage:F1}%");
            }
            
            // ユーザーパターンのパーセンテージを計算
            foreach (var pattern in analysis.UserPatterns)
            {
                // Same calculation for user keys, using the same denominator dictionary, since
                // staff and user shifts share the per-date counting.
                var keyParts = pattern.Key.Split('_');
                var patternKey = keyParts[0] + "_" + keyParts[1]; // "序数＋曜日_時間帯" or "曜日_時間帯"
                
                if (totalDaysByPattern.ContainsKey(patternKey) && totalDaysByPattern[patternKey] > 0)
                {
                    pattern.Value.Percentage = (double)pattern.Value.Count / totalDaysByPattern[patternKey] * 100;
                }
                else
                {
                    pattern.Value.Percentage = 0; // 対応するパターンがない場合は0%
                }
                
                System.Diagnostics.Debug.WriteLine($"ユーザーパターン {pattern.Key}: 出現回数={pattern.Value.Count}, パーセンテージ={pattern.Value.Percentage:F1}%");
            }
            
            // デバッグ用：特定のパターンの詳細をログ出力
            System.Diagnostics.Debug.WriteLine($"=== 主要ユーザーパターンの詳細 ===");
            // Log only; ordering by count picks the ten most frequent user patterns and changes no
            // data.
            var topUserPatterns = analysis.UserPatterns.OrderByDescending(p => p.Value.Count).Take(10);
            foreach (var pattern in topUserPatterns)
            {
                System.Diagnostics.Debug.WriteLine($"  上位パターン: {pattern.Key} - 出現回数: {pattern.Value.Count}, パーセンテージ: {pattern.Value.Percentage:F1}%");
            }
        }

        /// <summary>
        /// パーセンテージを計算（週パターン用）
        /// </summary>
        private void CalculatePercentages(WeeklyPatternAnalysis analysis, Dictionary<string, PatternData> patterns, Dictionary<string, int> totalDaysByWeek)
        {
            // The analysis argument is not read. The percentages are written into the PatternData
            // objects of patterns, which the caller passes as analysis.Patterns, so the results
            // land in that analysis.
            System.Diagnostics.Debug.WriteLine($"=== 週パーセンテージ計算開始 ===");
            
            foreach (var pattern in patterns)
            {
                var keyParts = pattern.Key.Split('_');
                // The denominator depends only on the weekday. Every slot and person on Mondays is
                // therefore divided by the same count of distinct Monday dates.
                var weekKey = keyParts[0];
                
                if (totalDaysByWeek.ContainsKey(weekKey) && totalDaysByWeek[weekKey] > 0)
                {
                    // For example, Count 2 over 8 Monday dates gives 25%. A weekday with no
                    // counted dates falls to the 0% branch instead of dividing by zero.
                    pattern.Value.Percentage = (double)pattern.Value.Count / totalDaysByWeek[weekKey] * 100;
                }
                else
                {
                    pattern.Value.Percentage = 0;
                }
                
                System.Diagnostics.Debug.WriteLine($"週パターン {pattern.Key}: 出現回数={pattern.Value.Count}, パーセンテージ={pattern.Value.Percentage:F1}%");
            }
            
            System.Diagnostics.Debug.WriteLine($"=== 週パーセンテージ計算完了 ===");
        }

        /// <summary>
        /// パーセンテージを計算（月パターン用）
        /// </summary>
        private void CalculatePercentages(MonthlyPatternAnalysis analysis, Dictionary<string, PatternData> patterns, Dictionary<string, int> totalDaysByMonth)
        {
            // As with the weekly version, the analysis argument is not read, and the results go
            // into the shared PatternData objects.
            System.Diagnostics.Debug.WriteLine($"=== 月パーセンテージ計算開始 ===");
            
            foreach (var pattern in patterns)
            {
                var keyParts = pattern.Key.Split('_');
                // The first segment is the two-digit day, for example 05, which indexes
                // monthlyTotalDays.
                var monthKey = keyParts[0];
                
                if (totalDaysByMonth.ContainsKey(monthKey) && totalDaysByMonth[monthKey] > 0)
                {
                    // For example, Count 3 over 3 months with data on that day gives 100%.
                    pattern.Value.Percentage = (double)pattern.Value.Count / totalDaysByMonth[monthKey] * 100;
                }
                else
                {
                    pattern.Value.Percentage = 0;
                }
                
                System.Diagnostics.Debug.WriteLine($"月パターン {pattern.Key}: 出現回数={pattern.Value.Count}, パーセンテージ={pattern.Value.Percentage:F1}%");
            }
            
            System.Diagnostics.Debug.WriteLine($"=== 月パーセンテージ計算完了 ===");
        }

        /// <summary>
        /// ヒートマップ作成（参照データから直接ヒートマップデータを作成）
        /// </summary>
        /// <param name="referenceData">参照データ</param>
        /// <returns>ヒートマップデータ</returns>
        private HeatmapData CreateHeatmapData(List<ShiftDataFile> referenceData)
        {
            // Counts shifts per exact date, slot and person. A count above 1 arises only from
            // several entries in one slot that day or from the same date appearing in more than
            // one reference file.
            var heatmapData = new HeatmapData();

            System.Diagnostics.Debug.WriteLine($"=== ヒートマップ作成開始 ===");

            foreach (var dataFile in referenceData)
            {
                foreach (var shift in dataFile.DailyEntries.Values.SelectMany(entries => entries))
                {
                    // The yyyy-MM-dd date is part of the key, so lookups in GenerateShiftsForUser
                    // only hit when reference data covers the target date itself. The current
                    // file's own entries on that date were cleared before analysis.
                    var dateStr = shift.Day.ToString("yyyy-MM-dd");
                    var timeSlot = GetTimeSlot(shift.StartTime, shift.EndTime);
                    
                    if (shift.Staff != null)
                    {
                        // Staff keys end in StaffID and user keys in FullName, held in separate
                        // dictionaries.
                        var key = $"{dateStr}_{timeSlot}_{shift.Staff.StaffID}";
                        if (!heatmapData.StaffHeatmap.ContainsKey(key))
                        {
                            heatmapData.StaffHeatmap[key] = 0;
                        }
                        heatmapData.StaffHeatmap[key]++;
                    }
                    
                    if (shift.User != null)
                    {
                        var key = $"{dateStr}_{timeSlot}_{shift.User.FullName}";
                        if (!heatmapData.UserHeatmap.ContainsKey(key))
                        {
                            heatmapData.UserHeatmap[key] = 0;
                        }
                        heatmapData.UserHeatmap[key]++;
                    }
                }
            }

            System.Diagnostics.Debug.WriteLine($"職員ヒートマップエントリ数: {heatmapData.StaffHeatmap.Count}");
            System.Diagnostics.Debug.WriteLine($"ユーザーヒートマップエントリ数: {heatmapData.UserHeatmap.Count}");
            
            // 特定のパターンのヒートマップ確認（最初の5件のみ表示）
            foreach (var kvp in heatmapData.StaffHeatmap.Take(5))
            {
                System.Diagnostics.Debug.WriteLine($"  職員ヒートマップ: {kvp.Key} = {kvp.Value}");
            }
            foreach (var kvp in heatmapData.UserHeatmap.Take(5))
            {
                System.Diagnostics.Debug.WriteLine($"  ユーザーヒートマップ: {kvp.Key} = {kvp.Value}");
            }

            // The raw counts are returned, with no percentages, and are compared against count
            // thresholds later.
            return heatmapData;
        }

        /// <summary>
        /// ルール抽出
        /// </summary>
        /// <param name="referenceData">参照データ</param>
        /// <returns>抽出されたルールのリスト</returns>
        private List<ExtractedRule> ExtractRules(List<ShiftDataFile> referenceData)
        {
            // Unlike the time-series analysis, rule keys always use the ordinal weekday form.
            var rules = new List<ExtractedRule>();

            System.Diagnostics.Debug.WriteLine($"=== ルール抽出開始 ===");

            // シフトパターンからルールを抽出
            var patternCounts = new Dictionary<string, int>();
            
            foreach (var dataFile in referenceData)
            {
                foreach (var shift in dataFile.DailyEntries.Values.SelectMany(entries => entries))
                {
                    // Because rules are always ordinal, hasExtractedRule in the generators can
                    // only be true when the dynamic key is also ordinal, that is, when the
                    // reference span is 30 days or more.
                    var patternKey = GetOrdinalDayOfWeek(shift.Day); // 序数＋曜日で抽出
                    var timeSlot = GetTimeSlot(shift.StartTime, shift.EndTime);
                    
                    if (shift.Staff != null)
                    {
                        var key = $"{patternKey}_{timeSlot}_{shift.Staff.StaffID}";
                        if (!patternCounts.ContainsKey(key))
                        {
                            patternCounts[key] = 0;
                        }
                        patternCounts[key]++;
                    }
                    
                    if (shift.User != null)
                    {
                        var key = $"{patternKey}_{timeSlot}_{shift.User.FullName}";
                        if (!patternCounts.ContainsKey(key))
                        {
                            patternCounts[key] = 0;
                        }
                        patternCounts[key]++;
                    }
                }
            }
            
            foreach (var pattern in patternCounts)
            {
                // Inclusive: with MinRuleOccurrence 3, a pattern seen exactly 3 times becomes a
                // rule. A threshold of 0 or 1 turns every observed pattern into a rule.
                if (pattern.Value >= _settings.MinRuleOccurrence)
                {
                    // Parts are ordinal weekday, slot and person. StaffId is filled when the third
                    // part parses as a Guid and UserId otherwise, so staff keys land in StaffId
                    // and name-based user keys in UserId.
                    var parts = pattern.Key.Split('_');
                    var rule = new ExtractedRule
                    {
                        Pattern = pattern.Key,
                        OccurrenceCount = pattern.Value,
                        DayOfWeek = parts[0],
                        TimeSlot = parts[1],
                        StaffId = parts.Length > 2 && Guid.TryParse(parts[2], out _) ? parts[2] : null, // 職員キーは StaffID、利用者キーは氏名
                        UserId = parts.Length > 2 && !Guid.TryParse(parts[2], out _) ? parts[2] : null
                    };
                    rules.Add(rule);
                    
                    System.Diagnostics.Debug.WriteLine($"ルール抽出: {pattern.Key} (出現回数: {pattern.Value})");
                }
            }

            System.Diagnostics.Debug.WriteLine($"抽出されたルール数: {rules.Count}");
            // The generators compare only Pattern against their full key; the other rule fields
            // are descriptive.
            return rules;
        }

        /// <summary>
        /// 生成対象日付の取得
        /// </summary>
        /// <returns>生成対象日付のリスト</returns>
        private List<DateTime> GetTargetDates()
        {
            // Dates keep whatever time of day StartDate carries, except in the Month case. Callers
            // use only the date part when building keys.
            var dates = new List<DateTime>();

            System.Diagnostics.Debug.WriteLine($"=== GetTargetDates開始 ===");
            System.Diagnostics.Debug.WriteLine($"生成範囲: {_settings.GenerationRange}");
            System.Diagnostics.Debug.WriteLine($"開始日: {_settings.StartDate:yyyy-MM-dd}");
            System.Diagnostics.Debug.WriteLine($"終了日: {_settings.EndDate:yyyy-MM-dd}");

            // A GenerationRange value not listed here returns an empty list, and GenerateShifts
            // then produces nothing.
            switch (_settings.GenerationRange)
            {
                case GenerationRange.SingleDay:
                    // EndDate is ignored for a single day.
                    dates.Add(_settings.StartDate);
                    System.Diagnostics.Debug.WriteLine($"単日生成: {_settings.StartDate:yyyy-MM-dd}");
                    break;
                    
                case GenerationRange.Week:
                    // 週の開始日はダイアログの開始日（終了日 = 開始日 + 6日）
                    var weekStart = _settings.StartDate;
                    
                    // Always seven consecutive days starting at StartDate, whatever its weekday,
                    // and EndDate is ignored. For example, a Wednesday start gives Wednesday
                    // through the following Tuesday.
                    for (int i = 0; i < 7; i++)
                    {
                        var weekDay = weekStart.AddDays(i);
                        dates.Add(weekDay);
                        System.Diagnostics.Debug.WriteLine($"週生成: {weekDay:yyyy-MM-dd} (曜日: {weekDay.DayOfWeek})");
                    }
                    break;
                    
                case GenerationRange.Month:
                    // 月の開始日と終了日を明確に計算
                    var monthStart = new DateTime(_settings.StartDate.Year, _settings.StartDate.Month, 1);
                    // The first of the next month minus one day is the last day of StartDate's
                    // month, so a 30-day month yields 30 dates. EndDate is ignored here too.
                    var monthEnd = monthStart.AddMonths(1).AddDays(-1);
                    
                    System.Diagnostics.Debug.WriteLine($"月生成: {monthStart:yyyy-MM-dd} ～ {monthEnd:yyyy-MM-dd}");
                    
                    // monthStart has a midnight time, so the inclusive loop stops exactly at the
                    // last day.
                    for (var date = monthStart; date <= monthEnd; date = date.AddDays(1))
                    {
                        dates.Add(date);
                        System.Diagnostics.Debug.WriteLine($"月生成日付追加: {date:yyyy-MM-dd} (曜日: {date.DayOfWeek})");
                    }
                    break;
                    
                case GenerationRange.Custom:
                    // Inclusive, and compared as full DateTime values. An EndDate earlier than
                    // StartDate yields no dates, and an EndDate on the same day but with an
                    // earlier time of day excludes that day.
                    for (var date = _settings.StartDate; date <= _settings.EndDate; date = date.AddDays(1))
                    {
                        dates.Add(date);
                        System.Diagnostics.Debug.WriteLine($"カスタム生成日付追加: {date:yyyy-MM-dd} (曜日: {date.DayOfWeek})");
                    }
                    break;
            }

            System.Diagnostics.Debug.WriteLine($"=== GetTargetDates完了: 生成日付数={dates.Count} ===");
            // Dates are in ascending order, which GenerateShifts relies on for its first and last
            // log lines.
            return dates;
        }

        /// <summary>
        /// 特定職員のシフトを生成
        /// </summary>
        private List<ShiftEntry> GenerateShiftsForStaff(Employee employee, DateTime date, string dayOfWeek, HistoricalDataAnalysis analysis)
        {
            // Staff-centred variant of the user generator: three fixed windows, each judged on
            // time-series percentage, the heatmap count and rules, with the fixed numbers 3 and 10
            // instead of the settings-based thresholds.
            var shifts = new List<ShiftEntry>();

            System.Diagnostics.Debug.WriteLine($"職員 {employee.FullName} のシフト生成開始 (日付: {date:yyyy-MM-dd}, 序数＋曜日: {GetOrdinalDayOfWeek(date)})");

            // 時間帯を取得（動的に各時間帯での勤務可否を判定）
            var timeSlots = new List<(TimeSpan StartTime, TimeSpan EndTime)>
            {
                (TimeSpan.FromHours(8), TimeSpan.FromHours(12)),   // 早番時間帯
                (TimeSpan.FromHours(13), TimeSpan.FromHours(17)),  // 日中時間帯
                (TimeSpan.FromHours(18), TimeSpan.FromHours(22))   // 遅番時間帯
            };

            // The windows classify as Morning, Afternoon and Night through GetTimeSlotName.
            foreach (var (startTime, endTime) in timeSlots)
            {
                // 時間帯の名前を生成
                var timeSlotName = GetTimeSlotName(startTime, endTime);
                // Reloads the reference data for each window to decide between ordinal and plain
                // weekday keys.
                var patternKey = GetDynamicPatternKey(date, GetReferenceData());
                // Must match the staff key format built in PerformTimeSeriesAnalysis: pattern,
                // slot and StaffID joined by underscores.
                var fullPatternKey = $"{patternKey}_{timeSlotName}_{employee.StaffID}";

                System.Diagnostics.Debug.WriteLine($"  時間帯 {timeSlotName} の分析開始");

                // 時系列分析での利用率をチェック
                double timeSeriesPercentage = 0;
                // A missing key leaves the percentage at 0, which can still be outweighed by the
                // heatmap branch.
                if (analysis.TimeSeriesAnalysis.StaffPatterns.ContainsKey(fullPatternKey))
                {
                    timeSeriesPercentage = analysis.TimeSeriesAnalysis.StaffPatterns[fullPatternKey].Percentage;
                    System.Diagnostics.Debug.WriteLine($"    時系列分析: パーセンテージ = {timeSeriesPercentage:F1}%");
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine($"    時系列分析: パターン {fullPatternKey} が見つかりません");
                }

                // ヒートマップの割合をチェック
                var heatmapKey = $"{date:yyyy-MM-dd}_{timeSlotName}_{employee.StaffID}";
                // Exact-date heatmap count for this staff member and slot.
                int heatmapCount = 0;
                if (analysis.HeatmapData.StaffHeatmap.ContainsKey(heatmapKey))
                {
                    heatmapCount = analysis.HeatmapData.StaffHeatmap[heatmapKey];
                    System.Diagnostics.Debug.WriteLine($"    ヒートマップ: 出現回数 = {heatmapCount}");
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine($"    ヒートマップ: パターン {heatmapKey} が見つかりません");
                }

                                    // 抽出ルールをチェック
                    var hasExtractedRule = analysis.ExtractedRules.Any(r => r.Pattern == fullPatternKey);
                    // True only when a rule's Pattern equals the full key, which requires ordinal
                    // keys.
                    System.Diagnostics.Debug.WriteLine($"    抽出ルール: {(hasExtractedRule ? "該当あり" : "該当なし")}");

                    // 割り当て判定条件（より柔軟に）
                    var shouldAssign = false;

                // The conditions are tried in order, and the first one met assigns the slot.
                // HeatmapThreshold is compared against a percentage here even though its name
                // mentions the heatmap.
                if (timeSeriesPercentage >= _settings.HeatmapThreshold)
                {
                    shouldAssign = true;
                    System.Diagnostics.Debug.WriteLine($"    判定結果: パーセンテージ({timeSeriesPercentage:F1}%) >= 閾値({_settings.HeatmapThreshold}%) → 割り当て");
                }
                else if (heatmapCount >= 3) // ヒートマップ出現回数が3回以上で割り当て
                {
                    // Three or more past entries on this exact date and slot assign the slot
                    // regardless of percentages.
                    shouldAssign = true;
                    System.Diagnostics.Debug.WriteLine($"    判定結果: 過去出現回数({heatmapCount}) >= 3 → 割り当て");
                }
                else if (hasExtractedRule && timeSeriesPercentage >= 10) // 抽出ルールがある場合は10%以上で割り当て
                {
                    // A matching rule lowers the bar to 10%, which only matters when
                    // HeatmapThreshold is above 10.
                    shouldAssign = true;
                    System.Diagnostics.Debug.WriteLine($"    判定結果: 抽出ルールに該当 かつ パーセンテージ({timeSeriesPercentage:F1}%) >= 10% → 割り当て");
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine($"    判定結果: 条件不適合 → 割り当てなし");
                }

                if (shouldAssign)
                {
                    // Passing a null user yields an entry with staff fields only.
                    var shift = CreateShiftEntry(employee, null, date, startTime, endTime);
                    if (shift != null)
                    {
                        shifts.Add(shift);
                        System.Diagnostics.Debug.WriteLine($"    シフト作成完了: {startTime:hh\\:mm}-{endTime:hh\\:mm}");
                    }
                }
            }

            System.Diagnostics.Debug.WriteLine($"職員 {employee.FullName} のシフト生成完了: {shifts.Count}件");
            // Each window can yield at most one entry, so the list holds 0 to 3 entries.
            return shifts;
        }

        /// <summary>
        /// 特定ユーザーのシフトを生成
        /// </summary>
        private List<ShiftEntry> GenerateShiftsForUser(User user, DateTime date, string dayOfWeek, HistoricalDataAnalysis analysis)
        {
            var shifts = new List<ShiftEntry>();

            // The availableStaff list built next is reloaded for each user and date. It drops the
            // internal placeholder staff ID and anyone whose vacation range contains the date,
            // comparing dates only, inclusive at both ends, and matching StaffId to
            // StaffID.ToString().
            System.Diagnostics.Debug.WriteLine($"ユーザー {user.FullName} のシフト生成開始 (日付: {date:yyyy-MM-dd}, 序数＋曜日: {GetOrdinalDayOfWeek(date)})");

            // 利用可能な職員を取得
            var availableStaff = EmployeeManager.LoadEmployees()
                .Where(e => e.StaffID != Employee.InternalOtherStaffId)
                .Where(e => !_settings.VacationSchedules.Any(v => v.StaffId == e.StaffID.ToString() && v.StartDate.Date <= date.Date && date.Date <= v.EndDate.Date)) // 全休の職員を除く
                .ToList();

            // 時間帯を取得（nullの場合のデフォルト処理）
            var timeSlots = user.TimeSlots?.ToList() ?? new List<TimeSlot>();
            // A null or empty TimeSlots list falls back to the same three windows as the staff
            // generator. Otherwise the user's own slots are used in their stored order.
            if (timeSlots.Count == 0)
            {
                // 時間帯が設定されていない場合はデフォルトの時間帯を作成
                timeSlots = new List<TimeSlot>
                {
                    new TimeSlot { StartTime = TimeSpan.FromHours(8), EndTime = TimeSpan.FromHours(12) },   // 早番時間帯
                    new TimeSlot { StartTime = TimeSpan.FromHours(13), EndTime = TimeSpan.FromHours(17) },  // 日中時間帯
                    new TimeSlot { StartTime = TimeSpan.FromHours(18), EndTime = TimeSpan.FromHours(22) }   // 遅番時間帯
                };
            }
            
            System.Diagnostics.Debug.WriteLine($"ユーザー {user.FullName} の時間帯数: {timeSlots.Count}");

            // 現在のパターンで過去データを確認
            System.Diagnostics.Debug.WriteLine($"=== ユーザー {user.FullName} の過去パターン確認 ===");
            // Log only. Contains matches substrings, so keys of users whose names contain this
            // user's name are listed too.
            var relatedPatterns = analysis.TimeSeriesAnalysis.UserPatterns
                .Where(p => p.Key.Contains(user.FullName))
                .OrderByDescending(p => p.Value.Count);
            foreach (var pattern in relatedPatterns.Take(5))
            {
                System.Diagnostics.Debug.WriteLine($"  過去パターン: {pattern.Key} - 出現回数: {pattern.Value.Count}, パーセンテージ: {pattern.Value.Percentage:F1}%");
            }

            // Each slot is judged independently and yields at most one entry, so two slots of the
            // same class, such as two Morning slots, read the same percentages.
            foreach (var timeSlot in timeSlots)
            {
                // 時間帯の名前を生成
                var timeSlotName = GetTimeSlotName(timeSlot.StartTime, timeSlot.EndTime);
                // Reloads the reference data for every slot just to choose between ordinal and
                // plain weekday keys.
                var patternKey = GetDynamicPatternKey(date, GetReferenceData());
                // Must equal a UserPatterns key from PerformTimeSeriesAnalysis, so the pattern
                // part, the slot class and the exact FullName all have to match.
                var fullPatternKey = $"{patternKey}_{timeSlotName}_{user.FullName}";

                System.Diagnostics.Debug.WriteLine($"  時間帯 {timeSlotName} の分析開始");
                System.Diagnostics.Debug.WriteLine($"    パターンキー: {fullPatternKey}");

                // **優先度1: 時系列分析での利用率をチェック**
                double timeSeriesPercentage = 0;
                // A missing key leaves 0, which lets the weekly and monthly values take over
                // below.
                if (analysis.TimeSeriesAnalysis.UserPatterns.ContainsKey(fullPatternKey))
                {
                    timeSeriesPercentage = analysis.TimeSeriesAnalysis.UserPatterns[fullPatternKey].Percentage;
                    System.Diagnostics.Debug.WriteLine($"    時系列分析: パーセンテージ = {timeSeriesPercentage:F1}%");
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine($"    時系列分析: パターン {fullPatternKey} が見つかりません");
                }

                // **優先度2: 週パターン分析での利用率をチェック**
                var weekKey = date.DayOfWeek.ToString();
                // Always the plain weekday, independent of the 30-day rule that governs the
                // time-series key.
                var weekPatternKey = $"{weekKey}_{timeSlotName}_{user.FullName}";
                double weeklyPercentage = 0;
                if (analysis.WeeklyPatterns.Patterns.ContainsKey(weekPatternKey))
                {
                    weeklyPercentage = analysis.WeeklyPatterns.Patterns[weekPatternKey].Percentage;
                    System.Diagnostics.Debug.WriteLine($"    週パターン分析: パーセンテージ = {weeklyPercentage:F1}%");
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine($"    週パターン分析: パターン {weekPatternKey} が見つかりません");
                }

                // **優先度3: 月パターン分析での利用率をチェック**
                var monthKey = date.ToString("dd");
                // Two-digit day of month, matching the monthly analysis keys.
                var monthPatternKey = $"{monthKey}_{timeSlotName}_{user.FullName}";
                double monthlyPercentage = 0;
                if (analysis.MonthlyPatterns.Patterns.ContainsKey(monthPatternKey))
                {
                    monthlyPercentage = analysis.MonthlyPatterns.Patterns[monthPatternKey].Percentage;
                    System.Diagnostics.Debug.WriteLine($"    月パターン分析: パーセンテージ = {monthlyPercentage:F1}%");
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine($"    月パターン分析: パターン {monthPatternKey} が見つかりません");
                }

                // **ヒートマップの割合をチェック**
                var heatmapKey = $"{date:yyyy-MM-dd}_{timeSlotName}_{user.FullName}";
                // Exact-date count; it can only be non-zero when reference data covers this very
                // date.
                int heatmapCount = 0;
                if (analysis.HeatmapData.UserHeatmap.ContainsKey(heatmapKey))
                {
                    heatmapCount = analysis.HeatmapData.UserHeatmap[heatmapKey];
                    System.Diagnostics.Debug.WriteLine($"    ヒートマップ: 出現回数 = {heatmapCount}");
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine($"    ヒートマップ: パターン {heatmapKey} が見つかりません");
                }

                // **抽出ルールをチェック**
                var hasExtractedRule = analysis.ExtractedRules.Any(r => r.Pattern == fullPatternKey);
                
                // Needs an ordinal fullPatternKey to ever match, since rules are stored with
                // ordinal keys.
                System.Diagnostics.Debug.WriteLine($"    抽出ルール: {(hasExtractedRule ? "該当あり" : "該当なし")}");

                // **最強パターンを特定（優先度順に比較）**
                var maxPercentage = 0.0;
                var maxPatternType = "";
                
                // Despite the max naming, this takes the first non-zero value in the order
                // time-series, weekly, monthly, not the largest. Time-series 20% with weekly 90%
                // gives 20%, and all three at 0 leave 0 with an empty type.
                if (timeSeriesPercentage > 0)
                {
                    maxPercentage = timeSeriesPercentage;
                    maxPatternType = "時系列パターン";
                }
                else if (weeklyPercentage > 0)
                {
                    maxPercentage = weeklyPercentage;
                    maxPatternType = "週パターン";
                }
                else if (monthlyPercentage > 0)
                {
                    maxPercentage = monthlyPercentage;
                    maxPatternType = "月パターン";
                }
                
                System.Diagnostics.Debug.WriteLine($"    最強パターン: {maxPatternType} ({maxPercentage:F1}%)");

                // **追加パターン分析**
                var additionalPatternScore = CalculateAdditionalPatternScore(user, date, analysis.AdditionalPatterns);
                // The chain that follows assigns the slot on the first condition met. With every
                // threshold setting at 0, the occurrence test alone assigns every slot, because
                // heatmapCount is never negative.
                System.Diagnostics.Debug.WriteLine($"    追加パターンスコア: {additionalPatternScore:F1}");

                // **条件に基づいて自動振り分け判定**
                var shouldAssign = false;
                
                // 従来のヒートマップ閾値条件
                if (maxPercentage >= _settings.HeatmapThreshold)
                {
                    shouldAssign = true;
                    System.Diagnostics.Debug.WriteLine($"    判定結果: 最強パターン({maxPercentage:F1}%) >= 閾値({_settings.HeatmapThreshold}%) → 割り当て");
                }
                // ヒートマップ出現回数条件
                else if (heatmapCount >= _settings.OccurrenceThreshold)
                {
                    // Compares a raw count against OccurrenceThreshold. For example, a threshold
                    // of 2 with two past entries on this date and slot assigns the slot.
                    shouldAssign = true;
                    System.Diagnostics.Debug.WriteLine($"    判定結果: 過去出現回数({heatmapCount}) >= {_settings.OccurrenceThreshold} → 割り当て");
                }
                // 抽出ルール条件
                else if (hasExtractedRule && maxPercentage >= _settings.RuleMinPercentage)
                {
                    // A matching rule accepts a lower bar, RuleMinPercentage, applied to the same
                    // first-non-zero percentage.
                    shouldAssign = true;
                    System.Diagnostics.Debug.WriteLine($"    判定結果: 抽出ルールに該当 かつ 最強パターン({maxPercentage:F1}%) >= {_settings.RuleMinPercentage}% → 割り当て");
                }
                // 完全一致パターン条件
                else if (timeSeriesPercentage > 0 && timeSeriesPercentage >= _settings.TimeSeriesMinPercentage)
                {
                    // The > 0 guard keeps slots without any exact time-series match from passing
                    // when TimeSeriesMinPercentage is 0 or negative.
                    shouldAssign = true;
                    System.Diagnostics.Debug.WriteLine($"    判定結果: 時系列パターン({timeSeriesPercentage:F1}%) >= {_settings.TimeSeriesMinPercentage}% → 割り当て");
                }
                // 追加パターンスコア条件
                else if (additionalPatternScore >= 0.7)
                {
                    // The score is on a 0 to 1 scale. For example, consecutive 80%, post-vacation
                    // 50%, month-week 30% and season 100% weigh to (24 + 10 + 6 + 30) / 100 =
                    // 0.70, which passes.
                    shouldAssign = true;
                    System.Diagnostics.Debug.WriteLine($"    判定結果: 追加パターンスコア({additionalPatternScore:F1}) >= 0.7 → 割り当て");
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine($"    判定結果: 条件不適合 → 割り当てなし");
                }

                // Half-day filtering happens per slot. With morning leave, a staff member is
                // excluded from slots starting at or before 12:00. With any other type, they are
                // excluded from slots ending at or after 12:01. For a 13:00–17:00 slot, morning
                // leave keeps the person eligible, while afternoon leave excludes them.
                if (shouldAssign)
                {
                    // 過去データに基づいて職員を選択（半休の職員はその時間帯から除く：午前休は12:00までに始まる枠、午後休は12:01以降まで続く枠）
                    var selectedStaff = SelectStaffBasedOnHistoricalData(user, date, timeSlot, availableStaff.Where(e => !_settings.HalfDaySchedules.Any(h => h.StaffId == e.StaffID.ToString() && h.Date.Date == date.Date
                        && (h.Type == HalfDayType.Morning ? timeSlot.StartTime <= TimeSpan.FromHours(12) : timeSlot.EndTime >= new TimeSpan(12, 1, 0)))).ToList(), analysis);

                    // selectedStaff is null when nobody is available, and the entry is then
                    // created with the user only.
                    var shift = CreateShiftEntry(selectedStaff, user, date, timeSlot.StartTime, timeSlot.EndTime);
                    if (shift != null)
                    {
                        shifts.Add(shift);
                        System.Diagnostics.Debug.WriteLine($"    シフト作成完了: {selectedStaff?.FullName} ({timeSlot.StartTime:hh\\:mm}-{timeSlot.EndTime:hh\\:mm})");
                    }
                }
            }

            System.Diagnostics.Debug.WriteLine($"ユーザー {user.FullName} のシフト生成完了: {shifts.Count}件");
            // Staff are chosen per slot without checking the staff member's other entries, so
            // overlaps and long days are left for ApplyWorkTimeLimits to trim by hours.
            return shifts;
        }

        /// <summary>
        /// 過去データに基づいてユーザーの職員を選択
        /// </summary>
        /// <param name="user">対象ユーザー</param>
        /// <param name="date">対象日付</param>
        /// <param name="timeSlot">対象時間帯</param>
        /// <param name="availableStaff">利用可能な職員のリスト</param>
        /// <param name="analysis">過去データの分析結果</param>
        /// <returns>選択された職員、見つからない場合はnull</returns>
        private Employee? SelectStaffBasedOnHistoricalData(User user, DateTime date, TimeSlot timeSlot, List<Employee> availableStaff, HistoricalDataAnalysis analysis)
        {
            // Must produce the same pattern string as the analysis keys, so that the first segment
            // comparison below can match.
            var patternKey = GetDynamicPatternKey(date, GetReferenceData());
            var timeSlotName = GetTimeSlotName(timeSlot.StartTime, timeSlot.EndTime);
            
            System.Diagnostics.Debug.WriteLine($"    過去データに基づく職員選択開始: {user.FullName} - {patternKey} - {timeSlotName}");
            
            // 過去データから該当する職員の出現回数を集計
            var staffCounts = new Dictionary<string, int>();
            // Sum of the counts of every staff key sharing this pattern and slot; it is the range
            // of the weighted draw.
            var totalCount = 0;
            
            // すべての職員パターンから該当する曜日・時間帯の出現回数を集計
            foreach (var pattern in analysis.TimeSeriesAnalysis.StaffPatterns)
            {
                var patternParts = pattern.Key.Split('_');
                // Staff keys are built as pattern_slot_StaffID, so they split into at least three
                // parts; shorter keys are skipped.
                if (patternParts.Length >= 3) // 曜日_時間帯_職員ID の形式
                {
                    var patternDayOfWeek = patternParts[0];
                    var patternTimeSlot = patternParts[1];
                    var patternStaffId = patternParts[2];
                    
                    // 該当する曜日・時間帯かチェック
                    if (patternDayOfWeek == patternKey && patternTimeSlot == timeSlotName)
                    {
                        // Counts from one staff member under the same pattern and slot accumulate
                        // into one weight.
                        if (!staffCounts.ContainsKey(patternStaffId))
                            staffCounts[patternStaffId] = 0;
                        staffCounts[patternStaffId] += pattern.Value.Count;
                        totalCount += pattern.Value.Count;
                    }
                }
            }
            
            System.Diagnostics.Debug.WriteLine($"    過去データ集計結果: 総出現回数={totalCount}");
            foreach (var staff in staffCounts)
            {
                System.Diagnostics.Debug.WriteLine($"      職員 {staff.Key}: {staff.Value}回");
            }

            // 割合抽選で職員を選択
            if (totalCount > 0)
            {
                // A new Random is created per call, so results differ between runs and cannot be
                // reproduced from the inputs.
                var random = new Random();
                // Falls in the range from 0 up to, but not including, totalCount.
                var randomValue = random.NextDouble() * totalCount;
                var currentCount = 0;

                // Cumulative draw over staff sorted by descending count. With A 6, B 3 and C 1, a
                // draw of 7.2 passes A at 6 and stops at B at 9. If the chosen person is not in
                // availableStaff, later candidates also satisfy the test, so the next available
                // one in that order is taken.
                foreach (var staff in staffCounts.OrderByDescending(s => s.Value))
                {
                    currentCount += staff.Value;
                    if (randomValue <= currentCount)
                    {
                        // IDs are compared as strings, because the pattern keys hold
                        // StaffID.ToString().
                        var selectedStaff = availableStaff.FirstOrDefault(s => s.StaffID.ToString() == staff.Key);
                        if (selectedStaff != null)
                        {
                            System.Diagnostics.Debug.WriteLine($"      割合抽選で選択: {selectedStaff.FullName}");
                            return selectedStaff;
                        }
                    }
                }
            }
            
            // 職員がいない場合は未割り当て
            if (availableStaff.Count == 0) return null;
            
            // 過去データがない場合はランダムに選択
            var randomStaff = availableStaff[new Random().Next(availableStaff.Count)];
            // Reached when there is no history for this pattern and slot, or none of the weighted
            // staff are available. An empty list has already returned null, so one staff member is
            // drawn uniformly here.
            System.Diagnostics.Debug.WriteLine($"      ランダム選択: {randomStaff.FullName}");
            return randomStaff;
        }

        /// <summary>
        /// シフトエントリを作成
        /// </summary>
        /// <param name="employee">職員</param>
        /// <param name="user">利用者</param>
        /// <param name="date">日付</param>
        /// <param name="startTime">開始時間</param>
        /// <param name="endTime">終了時間</param>
        /// <returns>作成されたシフトエントリ</returns>
        private ShiftEntry? CreateShiftEntry(Employee? employee, User? user, DateTime date, TimeSpan startTime, TimeSpan endTime)
        {
            // TimeSpan formatting with hh keeps only the hours component, so 8 hours becomes 08:00
            // and a span of a whole day or more loses its days. The strings are what GetTimeSlot
            // and CalculateWorkHours parse back.
            var shift = new ShiftEntry
            {
                Day = date,
                StartTime = startTime.ToString("hh\\:mm"),
                EndTime = endTime.ToString("hh\\:mm"),
                Notes = "自動生成"
            };

            // StaffRowId is the key ApplyWorkTimeLimits groups hours by, and the color is stored
            // as the string form of employee.Color.
            if (employee != null)
            {
                shift.Staff = employee;
                shift.StaffRowId = employee.StaffID;
                shift.ActualStaffColor = employee.Color.ToString();
                System.Diagnostics.Debug.WriteLine($"職員シフト作成: {employee.FullName} (ID={employee.StaffID})");
            }

            // RowId links the entry to the user by UserID.
            if (user != null)
            {
                shift.User = user;
                shift.RowId = user.UserID;
                shift.ActualUserColor = user.Color.ToString();
                System.Diagnostics.Debug.WriteLine($"ユーザーシフト作成: {user.FullName} (ID={user.UserID})");
            }

            // An entry is always returned, even when both people are null, in which case it
            // carries only the date, times and note.
            return shift;
        }

        /// <summary>
        /// 労働時間制限（ダイアログの1日上限・週上限・月上限）を適用
        /// </summary>
        private void ApplyWorkTimeLimits(List<ShiftEntry> shifts)
        {
            // Applies three passes in order, daily, weekly and monthly, each regrouping the list
            // left by the previous pass. Only entries with a Staff are grouped; unassigned user
            // entries are never removed.
            System.Diagnostics.Debug.WriteLine($"=== 労働時間制限適用開始: 対象シフト数={shifts.Count} ===");
            
            // 日・週・月ごとに上限を適用（1日上限・週上限・月上限）
            foreach (var (periodKey, limit) in new (Func<DateTime, string>, int)[] { (d => d.ToString("yyyy-MM-dd"), _settings.DailyWorkLimit), (GetWeekOfYear, _settings.WeeklyWorkLimit), (d => d.ToString("yyyy-MM"), _settings.MonthlyWorkLimit) })
            {
            // 期間ごとにシフトをグループ化
            var shiftsByPeriod = shifts.Where(s => s.Staff != null).GroupBy(s => periodKey(s.Day.Date)).OrderBy(g => g.Key); // 職員未割り当てのシフトは対象外
            
            // Group keys are strings shaped yyyy-MM-dd, yyyy-Www or yyyy-MM, and ordering by them
            // follows time within each pass. The period printed in the logs is that string key.
            foreach (var periodGroup in shiftsByPeriod)
            {
                var period = periodGroup.Key;
                System.Diagnostics.Debug.WriteLine($"日付 {period:yyyy-MM-dd} の労働時間制限チェック開始");
                
                // その期間の職員ごとの労働時間を計算
                var employeeHours = new Dictionary<string, double>();
                
                foreach (var shift in periodGroup)
                {
                    // Hours are totalled per StaffRowId string, so the same person appears as one
                    // key across all their entries in the period.
                    var staffId = shift.StaffRowId.ToString();
                    // Unparsable times count as 8 hours, and overnight spans wrap past midnight.
                    var workHours = CalculateWorkHours(shift.StartTime, shift.EndTime);
                    
                    if (!employeeHours.ContainsKey(staffId))
                        employeeHours[staffId] = 0;
                    
                    employeeHours[staffId] += workHours;
                    
                    System.Diagnostics.Debug.WriteLine($"  職員 {staffId}: 累計時間 = {employeeHours[staffId]:F1}時間 (追加: {workHours:F1}時間)");
                }
                
                // 上限を超える職員のシフトを削除
                var shiftsToRemove = new List<ShiftEntry>();
                
                // Longest entries go first. For example, with limit 8 and a staff member holding 5
                // h and 4 h, the total of 9 exceeds the limit, the 5 h entry is removed and the
                // total drops to 4, so the 4 h entry stays.
                foreach (var shift in periodGroup.OrderByDescending(s => CalculateWorkHours(s.StartTime, s.EndTime)))
                {
                    var staffId = shift.StaffRowId.ToString();
                    
                    // Strictly greater, so a total exactly equal to the limit keeps every entry.
                    // Three 4 h entries against an 8 h limit lose one and keep two.
                    if (employeeHours[staffId] > limit)
                    {
                        var workHours = CalculateWorkHours(shift.StartTime, shift.EndTime);
                        shiftsToRemove.Add(shift);
                        // The running total drops as entries are removed, which stops further
                        // removals once the staff member is back within the limit.
                        employeeHours[staffId] -= workHours;
                        System.Diagnostics.Debug.WriteLine($"  労働時間制限によりシフト削除: {staffId} (累計時間: {employeeHours[staffId]:F1}時間)");
                    }
                }
                
                // 削除対象のシフトを実際に削除
                foreach (var shift in shiftsToRemove)
                {
                    // Removes from the caller's list, so later passes and the value GenerateShifts
                    // returns see the trimmed result.
                    shifts.Remove(shift);
                }
                
                System.Diagnostics.Debug.WriteLine($"日付 {period:yyyy-MM-dd} の労働時間制限チェック完了: 削除数={shiftsToRemove.Count}");
            }
            }
            
            System.Diagnostics.Debug.WriteLine($"=== 労働時間制限適用完了: 残りシフト数={shifts.Count} ===");
        }

        /// <summary>
        /// 労働時間を計算
        /// </summary>
        private double CalculateWorkHours(string startTime, string endTime)
        {
            // Both times must parse; otherwise the entry counts as 8 hours.
            if (TimeSpan.TryParse(startTime, out var start) && TimeSpan.TryParse(endTime, out var end))
            {
                var diff = end - start;
                // A negative difference is treated as crossing midnight. For example, 22:00–06:00
                // gives −16 + 24 = 8 hours, while equal times give 0.
                if (diff.TotalHours < 0)
                {
                    // 日をまたぐ場合は24時間を加算
                    diff = diff.Add(TimeSpan.FromHours(24));
                }
                return diff.TotalHours;
            }
            return 8; // デフォルト
        }

                    /// <summary>
            /// 職員選択（ユーザー用） - 日付と時間帯に基づく規則的なローテーション
            /// </summary>
            /// <param name="user">ユーザー</param>
            /// <param name="date">日付</param>
            /// <param name="timeSlot">時間帯</param>
            /// <param name="availableStaff">利用可能な職員のリスト</param>
            /// <param name="shiftIndex">シフトインデックス</param>
            /// <returns>選択された職員</returns>
        private Employee? SelectStaffForUser(User user, DateTime date, TimeSlot timeSlot, List<Employee> availableStaff, int shiftIndex)
        {
            // Deterministic alternative to the weighted draw: the same user, date, slot and index
            // always map to the same list position.
            if (availableStaff.Count == 0) return null;
            
            try
            {
                // 日付に基づいて職員を選択（規則的なローテーション）
                var dayOfYear = date.DayOfYear;
                var dayOfWeek = (int)date.DayOfWeek;
                var startHour = timeSlot.StartTime.Hours;
                var startMinute = timeSlot.StartTime.Minutes;
                
                // ユーザーIDのハッシュ値を使用
                var userIdHash = user.UserID.GetHashCode();
                // For example, day of year 10, a weekday value of 3, a 09:00 start, hash 0 and
                // index 0 give 310 + 21 + 216 + 0 = 547. Integer addition is unchecked by default,
                // so a large hash wraps instead of throwing.
                var seed = dayOfYear * 31 + dayOfWeek * 7 + startHour * 24 + startMinute + userIdHash + shiftIndex * 17;
                
                // 時間帯に基づいて異なる職員を選択
                var timeSlotOffset = 0;
                // The offset depends only on the start hour: before 12 adds 0, before 18 adds 100,
                // and otherwise 200.
                if (timeSlot.StartTime.Hours < 12) // 早番
                    timeSlotOffset = 0;
                else if (timeSlot.StartTime.Hours < 18) // 遅番
                    timeSlotOffset = 100;
                else // 残業
                    timeSlotOffset = 200;
                
                seed += timeSlotOffset;
                
                // ユーザーIDのハッシュ値を追加して、ユーザーごとに異なる職員を選択
                var userOffset = user.UserID.GetHashCode() % 50; // -49～49の範囲
                // The user hash is thus added twice: once in full and once as its remainder.
                seed += userOffset;
                
                // 職員のインデックスを計算
                var staffIndex = Math.Abs(seed % availableStaff.Count);
                
                // 職員の選択を保証
                if (staffIndex >= 0 && staffIndex < availableStaff.Count)
                {
                    // The remainder's magnitude is always below Count, so Math.Abs yields a valid
                    // index. Continuing the example, with 4 staff, 547 % 4 = 3 selects the fourth
                    // person.
                    var selectedStaff = availableStaff[staffIndex];
                    System.Diagnostics.Debug.WriteLine($"  職員選択: {selectedStaff.FullName} (インデックス: {staffIndex})");
                    return selectedStaff;
                }
                else
                {
                    // フォールバック: 最初の職員を返す
                    System.Diagnostics.Debug.WriteLine($"  インデックスエラー: staffIndex={staffIndex}, availableStaff.Count={availableStaff.Count}");
                    return availableStaff.First();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"  職員選択エラー: {ex.Message}");
                // エラー時は最初の職員を返す
                return availableStaff.Count > 0 ? availableStaff[0] : null;
            }
        }

        /// <summary>
        /// 年週番号を取得
        /// </summary>
        /// <param name="date">日付</param>
        /// <returns>年週番号</returns>
        private string GetWeekOfYear(DateTime date)
        {
            // ISO 8601 week numbers start on Monday, and the year part is the ISO week-year. The
            // zero-padded result sorts in time order within ApplyWorkTimeLimits.
            var weekOfYear = System.Globalization.ISOWeek.GetWeekOfYear(date);
            return $"{System.Globalization.ISOWeek.GetYear(date):0000}-W{weekOfYear:00}"; // 年末年始の週はその週が属する年で表す
        }

        /// <summary>
        /// 追加パターン分析を実行
        /// </summary>
        private AdditionalPatternAnalysis PerformAdditionalPatternAnalysis(List<ShiftDataFile> referenceData, 
            bool enableConsecutiveWork, bool enablePostVacation, bool enableMonthlyWeek, bool enableSeasonal)
        {
            // Each enabled sub-analysis fills its own dictionary with counts. Every count is then
            // turned into a percentage of that person's total shift count across all reference
            // data.
            var analysis = new AdditionalPatternAnalysis();
            
            System.Diagnostics.Debug.WriteLine($"=== 追加パターン分析開始 ===");
            
            // 連続出勤パターン分析
            if (enableConsecutiveWork)
            {
                AnalyzeConsecutiveWorkPatterns(referenceData, analysis);
            }
            
            // 休暇後の出勤パターン分析
            if (enablePostVacation)
            {
                AnalyzePostVacationPatterns(referenceData, analysis);
            }
            
            // 月の特定週パターン分析
            if (enableMonthlyWeek)
            {
                AnalyzeMonthlyWeekPatterns(referenceData, analysis);
            }
            
            // 季節性パターン分析
            if (enableSeasonal)
            {
                AnalyzeSeasonalPatterns(referenceData, analysis);
            }
            
            // 割合を計算（その人の全シフト数に対する出現回数の割合。キーは「種類_人」で、人は氏名・職員ID・unknown）
            var shiftCounts = referenceData.SelectMany(d => d.DailyEntries.Values.SelectMany(entries => entries))
                .GroupBy(s => s.User != null ? $"{s.User.FullName}" : s.Staff != null ? s.Staff.StaffID.ToString() : "unknown").ToDictionary(g => g.Key, g => g.Count());
            // prefixParts is the number of underscore-separated segments before the person: 1 for
            // consecutive, 2 for post_vacation, 3 for month_week_N and 2 for season_X. Limiting
            // Split to prefixParts + 1 keeps names with underscores whole; month_week_2_ plus a
            // name yields the name at index 3.
            foreach (var (patterns, prefixParts) in new[] { (analysis.ConsecutiveWorkPatterns, 1), (analysis.PostVacationPatterns, 2), (analysis.MonthlyWeekPatterns, 3), (analysis.SeasonalPatterns, 2) })
            {
                foreach (var pattern in patterns)
                {
                    // The denominator groups shifts by user name first and staff ID second, the
                    // same rule the pattern keys use. For example, 12 consecutive pairs among 40
                    // shifts gives 30%, and a person missing from the totals gets 0.
                    pattern.Value.Percentage = shiftCounts.TryGetValue(pattern.Key.Split('_', prefixParts + 1)[prefixParts], out var total) ? (double)pattern.Value.Count / total * 100 : 0;
                }
            }
            
            // Empty dictionaries for disabled options remain empty, so they add nothing in
            // CalculateAdditionalPatternScore.
            return analysis;
        }

        /// <summary>
        /// 連続出勤パターン分析
        /// </summary>
        private void AnalyzeConsecutiveWorkPatterns(List<ShiftDataFile> referenceData, AdditionalPatternAnalysis analysis)
        {
            System.Diagnostics.Debug.WriteLine($"--- 連続出勤パターン分析 ---");
            
            foreach (var dataFile in referenceData)
            {
                // 人ごとに日付順に並べる（別の人のシフト同士を比べないため）
                Func<ShiftEntry, string> personOf = e => e.User != null ? e.User.FullName : e.Staff?.StaffID.ToString();
                // Sorting by person and then by day makes adjacent items belong to the same person
                // wherever possible. Entries with neither user nor staff have a null person and
                // group together as unknown.
                var shifts = dataFile.DailyEntries.Values.SelectMany(entries => entries).OrderBy(personOf).ThenBy(e => e.Day).ToList();
                
                // Runs per file, so a streak crossing from one file into another is not joined.
                for (int i = 0; i < shifts.Count - 1; i++)
                {
                    var currentShift = shifts[i];
                    var nextShift = shifts[i + 1];
                    
                    // 同じ人で連続する日付の場合
                    if ((nextShift.Day - currentShift.Day).Days == 1 && personOf(nextShift) == personOf(currentShift))
                    {
                        // Each adjacent pair one day apart counts once, so a 3-day run adds 2. Two
                        // entries on the same day differ by 0 days and are not counted.
                        var personKey = "unknown";
                        if (currentShift.User != null)
                            personKey = currentShift.User.FullName;
                        else if (currentShift.Staff != null)
                            personKey = currentShift.Staff.StaffID.ToString();
                            
                        var patternKey = $"consecutive_{personKey}";
                        if (!analysis.ConsecutiveWorkPatterns.ContainsKey(patternKey))
                        {
                            analysis.ConsecutiveWorkPatterns[patternKey] = new PatternData();
                        }
                        analysis.ConsecutiveWorkPatterns[patternKey].Count++;
                        // Set to 2 whenever at least one pair is found.
                        analysis.ConsecutiveWorkPatterns[patternKey].MaxStreak = Math.Max(
                            analysis.ConsecutiveWorkPatterns[patternKey].MaxStreak, 2);
                    }
                }
            }
        }

        /// <summary>
        /// 休暇後の出勤パターン分析
        /// </summary>
        private void AnalyzePostVacationPatterns(List<ShiftDataFile> referenceData, AdditionalPatternAnalysis analysis)
        {
            // Counts returns after a gap: two consecutive entries of the same person more than one
            // day apart, for example entries on the 3rd and the 6th.
            System.Diagnostics.Debug.WriteLine($"--- 休暇後の出勤パターン分析 ---");
            
            foreach (var dataFile in referenceData)
            {
                // 人ごとに日付順に並べる（別の人のシフト同士を比べないため）
                Func<ShiftEntry, string> personOf = e => e.User != null ? e.User.FullName : e.Staff?.StaffID.ToString();
                var shifts = dataFile.DailyEntries.Values.SelectMany(entries => entries).OrderBy(personOf).ThenBy(e => e.Day).ToList();
                
                // Starts at index 1 so each entry is compared with its predecessor; a person's
                // first entry never counts.
                for (int i = 1; i < shifts.Count; i++)
                {
                    var currentShift = shifts[i];
                    var previousShift = shifts[i - 1];
                    
                    // 同じ人で1日以上の間隔がある場合（休暇後）
                    if ((currentShift.Day - previousShift.Day).Days > 1 && personOf(currentShift) == personOf(previousShift))
                    {
                        var personKey = "unknown";
                        if (currentShift.User != null)
                            personKey = currentShift.User.FullName;
                        else if (currentShift.Staff != null)
                            personKey = currentShift.Staff.StaffID.ToString();
                            
                        var patternKey = $"post_vacation_{personKey}";
                        if (!analysis.PostVacationPatterns.ContainsKey(patternKey))
                        {
                            analysis.PostVacationPatterns[patternKey] = new PatternData();
                        }
                        analysis.PostVacationPatterns[patternKey].Count++;
                    }
                }
            }
        }

        /// <summary>
        /// 月の特定週パターン分析
        /// </summary>
        private void AnalyzeMonthlyWeekPatterns(List<ShiftDataFile> referenceData, AdditionalPatternAnalysis analysis)
        {
            System.Diagnostics.Debug.WriteLine($"--- 月の特定週パターン分析 ---");
            
            foreach (var dataFile in referenceData)
            {
                foreach (var shift in dataFile.DailyEntries.Values.SelectMany(entries => entries))
                {
                    // Same week-of-month rule as GetOrdinalDayOfWeek, so days 1–7 give week 1 and
                    // days 29–31 give week 5.
                    var weekOfMonth = (shift.Day.Day - 1) / 7 + 1;
                    
                    var personKey = "unknown";
                    if (shift.User != null)
                        personKey = shift.User.FullName;
                    else if (shift.Staff != null)
                        personKey = shift.Staff.StaffID.ToString();
                        
                    // For example, month_week_3_ followed by the person's name or StaffID; each
                    // entry adds one.
                    var patternKey = $"month_week_{weekOfMonth}_{personKey}";
                    if (!analysis.MonthlyWeekPatterns.ContainsKey(patternKey))
                    {
                        analysis.MonthlyWeekPatterns[patternKey] = new PatternData();
                    }
                    analysis.MonthlyWeekPatterns[patternKey].Count++;
                }
            }
        }

        /// <summary>
        /// 季節性パターン分析
        /// </summary>
        private void AnalyzeSeasonalPatterns(List<ShiftDataFile> referenceData, AdditionalPatternAnalysis analysis)
        {
            System.Diagnostics.Debug.WriteLine($"--- 季節性パターン分析 ---");
            
            foreach (var dataFile in referenceData)
            {
                foreach (var shift in dataFile.DailyEntries.Values.SelectMany(entries => entries))
                {
                    // Derived from the month only, so every reference year's winter months share
                    // one season key.
                    var season = GetSeason(shift.Day);
                    
                    var personKey = "unknown";
                    if (shift.User != null)
                        personKey = shift.User.FullName;
                    else if (shift.Staff != null)
                        personKey = shift.Staff.StaffID.ToString();
                        
                    // One count per entry, divided later by the person's total entries, so the
                    // four season percentages of one person add up to 100%.
                    var patternKey = $"season_{season}_{personKey}";
                    if (!analysis.SeasonalPatterns.ContainsKey(patternKey))
                    {
                        analysis.SeasonalPatterns[patternKey] = new PatternData();
                    }
                    analysis.SeasonalPatterns[patternKey].Count++;
                }
            }
        }

        /// <summary>
        /// 季節を取得
        /// </summary>
        private string GetSeason(DateTime date)
        {
            // March–May, June–August and September–November get the first three names; December,
            // January and February all fall to the final return.
            var month = date.Month;
            if (month >= 3 && month <= 5) return "春";
            if (month >= 6 && month <= 8) return "夏";
            if (month >= 9 && month <= 11) return "秋";
            return "冬";
        }

        /// <summary>
        /// 追加パターンスコアを計算
        /// </summary>
        private double CalculateAdditionalPatternScore(User user, DateTime date, AdditionalPatternAnalysis analysis)
        {
            // Only user keys built from FullName are looked up, so staff-keyed additional patterns
            // never affect the score.
            double totalScore = 0;
            var userFullName = user.FullName;
            
            // 連続出勤パターンをチェック
            var consecutiveKey = $"consecutive_{userFullName}";
            if (analysis.ConsecutiveWorkPatterns.ContainsKey(consecutiveKey))
            {
                // The weights are 0.3, 0.2, 0.2 and 0.3, summing to 1.0, so with every percentage
                // at or below 100 the score stays at or below 1 after the division.
                totalScore += analysis.ConsecutiveWorkPatterns[consecutiveKey].Percentage * 0.3;
                System.Diagnostics.Debug.WriteLine($"    連続出勤スコア: {analysis.ConsecutiveWorkPatterns[consecutiveKey].Percentage:F1}%");
            }
            
            // 休暇後の出勤パターンをチェック
            var postVacationKey = $"post_vacation_{userFullName}";
            if (analysis.PostVacationPatterns.ContainsKey(postVacationKey))
            {
                totalScore += analysis.PostVacationPatterns[postVacationKey].Percentage * 0.2;
                System.Diagnostics.Debug.WriteLine($"    休暇後出勤スコア: {analysis.PostVacationPatterns[postVacationKey].Percentage:F1}%");
            }
            
            // 月の特定週パターンをチェック
            var weekOfMonth = (date.Day - 1) / 7 + 1;
            // Uses the target date's week of month, with the same formula as the analysis.
            var monthWeekKey = $"month_week_{weekOfMonth}_{userFullName}";
            if (analysis.MonthlyWeekPatterns.ContainsKey(monthWeekKey))
            {
                totalScore += analysis.MonthlyWeekPatterns[monthWeekKey].Percentage * 0.2;
                System.Diagnostics.Debug.WriteLine($"    月の特定週スコア: {analysis.MonthlyWeekPatterns[monthWeekKey].Percentage:F1}%");
            }
            
            // 季節性パターンをチェック
            var season = GetSeason(date);
            // The target date's season is matched against the season keys counted from reference
            // data.
            var seasonalKey = $"season_{season}_{userFullName}";
            if (analysis.SeasonalPatterns.ContainsKey(seasonalKey))
            {
                totalScore += analysis.SeasonalPatterns[seasonalKey].Percentage * 0.3;
                System.Diagnostics.Debug.WriteLine($"    季節性スコア: {analysis.SeasonalPatterns[seasonalKey].Percentage:F1}%");
            }
            
            totalScore /= 100; // 割合（0～100）の重み付き合計を 0～1 のスコアにする（閾値 0.7 と比べるため）
            System.Diagnostics.Debug.WriteLine($"    総追加パターンスコア: {totalScore:F1}");
            return totalScore;
        }

        /// <summary>
        /// パターン分析項目が有効かどうかを確認
        /// </summary>
        private bool IsPatternEnabled(PatternAnalysisType type)
        {
            // A null option list means nothing is enabled. With several entries of the same type,
            // any enabled one is enough.
            return _settings.PatternAnalysisOptions?.Any(opt => opt.Type == type && opt.IsEnabled) == true;
        }
    }
}
