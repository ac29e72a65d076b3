/*
 * Collects the settings for automatic shift generation in a modal window and returns them through
 * the Settings property. DialogResult is set to true only when the generate button's checks pass.
 * The constructor creates Settings, loads saved pattern-analysis choices from a JSON file, then
 * fills the combo boxes, date pickers and numeric defaults. Picker and combo handlers keep
 * Settings.GenerationRange, StartDate and EndDate in step with the visible controls, and they
 * refresh the vacation and half-day summary through EmployeeScheduleManager. The dialog is its own
 * data context, so the warning text and enabled flag it computes are announced through
 * PropertyChanged whenever an option's IsEnabled changes; the choices are saved after each such
 * change and again on close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Diagnostics; // デバッグ出力用
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using V_Shift;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace V_Shift
{
    /// <summary>
    /// AutoShiftCreateDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class AutoShiftCreateDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Path of the file open in the caller, or null; when given, it becomes the only reference
        /// file if none is already set, so generation can draw on the current data without the user
        /// browsing.
        /// </summary>
        private readonly string _currentFilePath;

        /// <summary>
        /// 自動生成設定
        /// </summary>
        public AutoShiftCreateSettings Settings { get; private set; }
        
        /// <summary>
        /// パターン分析オプションのいずれかが一つでも有効になっているかを示すプロパティ
        /// </summary>
        public bool IsAnyPatternAnalysisEnabled
        {
            // Computed on every read rather than stored; PatternAnalysisOptionChanged raises
            // PropertyChanged for it, which is the only way a change becomes visible to anything
            // listening.
            get
            {
                // A null list counts as nothing enabled, so the warning below appears both for an
                // empty selection and for a missing list.
                return Settings.PatternAnalysisOptions != null && 
                       Settings.PatternAnalysisOptions.Any(opt => opt.IsEnabled);
            }
        }
        
        /// <summary>
        /// パターン分析の警告メッセージ
        /// </summary>
        public string PatternAnalysisWarning
        {
            get
            {
                // Returns an empty string while at least one option is enabled, so a bound text
                // element shows nothing; once every option is unchecked, the prompt text is
                // returned instead.
                return IsAnyPatternAnalysisEnabled 
                    ? string.Empty 
                    : "少なくとも1つのパターン分析方法を選択してください。";
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public AutoShiftCreateDialog(DateTime selectedDate, bool isMonthMode, string currentFilePath = null)
        {
            // The data context is set to the dialog itself, so bindings resolve against
            // IsAnyPatternAnalysisEnabled, PatternAnalysisWarning and Settings.
            InitializeComponent();
            this.DataContext = this;

            // Settings must exist before LoadPatternAnalysisOptions and InitializeControls,
            // because both write into it. Loading comes first so that InitializeControls builds
            // the default option list only when no saved list was read.
            Settings = new AutoShiftCreateSettings();
            _currentFilePath = currentFilePath;
            
            // 保存されたパターン分析オプションを読み込む
            LoadPatternAnalysisOptions();
            
            // Handlers may fire during this call, because it changes combo selections and picker
            // dates, so Settings is already in place by then.
            InitializeControls(selectedDate, isMonthMode);
        }

        /// <summary>
        /// コントロールの初期化
        /// </summary>
        private void InitializeControls(DateTime selectedDate, bool isMonthMode)
        {
            // 生成範囲の初期化
            GenerationRangeComboBox.Items.Clear();
            // The order of these four items is the contract for the cast
            // (GenerationRange)SelectedIndex. Index 0 is a single day, 1 a week, 2 a month and 3 a
            // custom range, which is why month mode selects index 2 below. Reordering the items
            // without changing the enum would mismatch them.
            GenerationRangeComboBox.Items.Add("選択した日のみ");
            GenerationRangeComboBox.Items.Add("選択した週");
            GenerationRangeComboBox.Items.Add("選択した月");
            GenerationRangeComboBox.Items.Add("カスタム範囲");
            GenerationRangeComboBox.SelectedIndex = isMonthMode ? 2 : 0;

            // 月表示モードからの呼び出し時は開始日・終了日を月初・月末に設定
            if (isMonthMode)
            {
                // Example: for the 15th of a 30-day month, monthStart is the 1st; adding one month
                // gives the 1st of the next month, and stepping back a day gives the 30th. The
                // same pattern yields the 28th or 29th for February.
                var monthStart = new DateTime(selectedDate.Year, selectedDate.Month, 1);
                var monthEnd = monthStart.AddMonths(1).AddDays(-1);
                
                StartDatePicker.SelectedDate = monthStart;
                EndDatePicker.SelectedDate = monthEnd;
            }
            else
            {
                // その他のモードの場合は、選択した日（または現在の日付）を設定
                StartDatePicker.SelectedDate = selectedDate;
                // Outside month mode, start and end are the same day, matching the single-day
                // selection made above.
                EndDatePicker.SelectedDate = selectedDate;
            }

            // 参照範囲の初期化
            ReferenceRangeComboBox.Items.Clear();
            // As with the generation range, the item index is cast straight to ReferenceRange, and
            // index 1 is what UpdateReferenceSettingsVisibility treats as the custom period.
            ReferenceRangeComboBox.Items.Add("全範囲");
            ReferenceRangeComboBox.Items.Add("カスタム範囲");
            ReferenceRangeComboBox.SelectedIndex = 0;

            // デフォルト日付範囲を直近3ヶ月に設定
            ReferenceStartDatePicker.SelectedDate = DateTime.Today.AddMonths(-3);
            // The reference pickers default to the three months ending today. SaveSettings only
            // copies them into Settings when they hold a value.
            ReferenceEndDatePicker.SelectedDate = DateTime.Today;

            // パターン分析オプションの初期化 (保存された設定がない場合の初期値)
            if (Settings.PatternAnalysisOptions == null || Settings.PatternAnalysisOptions.Count == 0)
            {
                // This default list is used only when the JSON file was missing, unreadable or
                // empty. Five analyses start enabled and four disabled; a saved list replaces all
                // of them, including the labels and descriptions.
                Settings.PatternAnalysisOptions = new List<PatternAnalysisOption>
                {
                    new PatternAnalysisOption 
                    { 
                        // Each entry pairs an analysis type with the text shown to the user; only
                        // Type and IsEnabled decide what is analysed, and the labels are display
                        // text.
                        Type = PatternAnalysisType.TimeSeries, 
                        IsEnabled = true, 
                        Label = "曜日・週グループ分析", 
                        Description = "曜日や第n週（例：第1月曜、第2火曜）ごとのパターンを分析します。" 
                    },
                    new PatternAnalysisOption 
                    { 
                        Type = PatternAnalysisType.Weekly, 
                        IsEnabled = true, 
                        Label = "週パターン分析", 
                        Description = "シフトデータ内の週ごとに繰り返されるパターンを分析します。" 
                    },
                    new PatternAnalysisOption 
                    { 
                        Type = PatternAnalysisType.Monthly, 
                        IsEnabled = true, 
                        Label = "月パターン分析", 
                        Description = "シフトデータ内の月ごとに繰り返されるパターンを分析します。" 
                    },
                    new PatternAnalysisOption 
                    { 
                        Type = PatternAnalysisType.Heatmap, 
                        IsEnabled = true, 
                        Label = "頻度ヒートマップ", 
                        Description = "シフトの発生頻度をヒートマップで可視化し、繁忙期を特定します。" 
                    },
                    new PatternAnalysisOption 
                    { 
                        Type = PatternAnalysisType.RuleExtraction, 
                        IsEnabled = true, 
                        Label = "ルール抽出", 
                        Description = "過去のシフトデータから自動的にルールを抽出します。" 
                    },
                    new PatternAnalysisOption 
                    { 
                        Type = PatternAnalysisType.ConsecutiveWork, 
                        IsEnabled = false, 
                        Label = "連続勤務パターン", 
                        Description = "職員やユーザーの連続勤務日数の傾向を分析します。" 
                    },
                    new PatternAnalysisOption 
                    { 
                        Type = PatternAnalysisType.PostVacation, 
                        IsEnabled = false, 
                        Label = "休暇明け勤務パターン", 
                        Description = "休暇直後の勤務パターンを分析します。" 
                    },
                    new PatternAnalysisOption 
                    { 
                        Type = PatternAnalysisType.MonthlyWeek, 
                        IsEnabled = false, 
                        Label = "月内特定週パターン", 
                        Description = "月内の特定週におけるパターンを分析します。" 
                    },
                    new PatternAnalysisOption 
                    { 
                        Type = PatternAnalysisType.Seasonal, 
                        IsEnabled = false, 
                        Label = "季節性パターン", 
                        Description = "シフトデータの季節的な傾向を分析します。" 
                    }
                };
            }
            
            // パターン分析オプションの変更イベントを購読
            SubscribePatternAnalysisOptionEvents();

            // デフォルト値を設定
            Settings.GenerationRange = (GenerationRange)GenerationRangeComboBox.SelectedIndex;
            // The date pickers may already have been adjusted by the selection handlers, so
            // Settings is read back from them rather than from selectedDate; a missing value falls
            // back to today.
            Settings.StartDate = StartDatePicker.SelectedDate ?? DateTime.Today;
            Settings.EndDate = EndDatePicker.SelectedDate ?? DateTime.Today;
            Settings.ReferenceRange = (ReferenceRange)ReferenceRangeComboBox.SelectedIndex;
            // These repeat the picker defaults above. Settings still gets values even if the
            // reference pickers are never touched.
            Settings.ReferenceStartDate = DateTime.Today.AddMonths(-3);
            Settings.ReferenceEndDate = DateTime.Today;
            // These limits are later replaced by the text-box values in SaveSettings. The
            // threshold values below are not changed anywhere in this class, so ValidateSettings
            // checks these defaults unless something else alters Settings.
            Settings.DailyWorkLimit = 8;
            Settings.WeeklyWorkLimit = 40;
            Settings.MonthlyWorkLimit = 160;
            Settings.HeatmapThreshold = 70;
            Settings.MinRuleOccurrence = 3; // デフォルト値
            Settings.TimeSeriesMinPercentage = 30; // デフォルト値
            Settings.RuleMinPercentage = 30; // デフォルト値
            Settings.OccurrenceThreshold = 3; // デフォルト値
            Settings.AdditionalPatternThreshold = 0.7; // デフォルト値

            // 予定情報を初期化
            UpdateScheduleInfo();
            
            // 参照設定初期化
            UpdateReferenceSettingsVisibility();

            // 初期参照ファイルとして現在のファイルを設定
            if ((Settings.ReferenceFiles == null || Settings.ReferenceFiles.Count == 0) && !string.IsNullOrEmpty(_currentFilePath))
            {
                // The current file is seeded only when no reference files exist yet and a path was
                // passed. The text box is null-checked because this may run before that control is
                // available.
                Settings.ReferenceFiles = new List<string> { _currentFilePath };
                if (ReferenceFilesTextBox != null) ReferenceFilesTextBox.Text = _currentFilePath;
            }
        }

        /// <summary>
        /// 予定情報を更新
        /// </summary>
        private void UpdateScheduleInfo()
        {
            // Any failure in the schedule lookup is caught and shown as a short error text, so a
            // bad schedule store never stops the dialog from opening or a date from changing.
            try
            {
                // An unset picker is treated as today, so the lookup always has a concrete range.
                DateTime startDate = StartDatePicker.SelectedDate ?? DateTime.Today;
                DateTime endDate = EndDatePicker.SelectedDate ?? DateTime.Today;

                var vacations = EmployeeScheduleManager.GetVacationSchedulesForAutoShift(startDate, endDate);
                var halfDays = EmployeeScheduleManager.GetHalfDaySchedulesForAutoShift(startDate, endDate);

                // Example: 2 vacations and 0 half days produce "休暇予定: 2件" with no separator. Two
                // of each produce "休暇予定: 2件 / 半休予定: 2件". Zero of both falls to the "予定なし" branch.
                if (vacations.Count > 0 || halfDays.Count > 0)
                {
                    string vacationInfo = vacations.Count > 0 ? $"休暇予定: {vacations.Count}件" : "";
                    string halfDayInfo = halfDays.Count > 0 ? $"半休予定: {halfDays.Count}件" : "";
                    string separator = (vacations.Count > 0 && halfDays.Count > 0) ? " / " : "";
                    
                    VacationScheduleTextBox.Text = $"{vacationInfo}{separator}{halfDayInfo}";
                }
                else
                {
                    VacationScheduleTextBox.Text = "予定なし";
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"予定情報更新エラー: {ex.Message}");
                VacationScheduleTextBox.Text = "予定読み込みエラー";
            }
        }

        /// <summary>
        /// 予定設定ページに移動
        /// </summary>
        private void NavigateToSchedulePage()
        {
            // メインパネルを非表示
            MainContentPanel.Visibility = Visibility.Collapsed;
            // Both content panels are hidden and the frame shown, so the schedule page takes over
            // the window. NavigateBackToMain reverses exactly these three visibility changes.
            RightContentPanel.Visibility = Visibility.Collapsed;

            // フレームを表示して予定設定ページを読み込む
            ContentFrame.Visibility = Visibility.Visible;
            
            // 予定設定ページを作成
            var schedulePage = new EmployeeSchedulePage();
            
            // 戻るボタンが押されたときのイベントを処理
            schedulePage.BackRequested += (sender, e) => NavigateBackToMain();
            
            // フレームに予定設定ページを設定
            ContentFrame.Navigate(schedulePage);
            
            // キャンセルボタンを「戻る」に変更
            if (CancelButton != null)
            {
                // While the frame is visible, CancelButton_Click checks the frame's visibility and
                // returns to the main view instead of closing. The label change keeps the text
                // consistent with that behaviour.
                CancelButton.Content = "戻る";
            }
        }

        /// <summary>
        /// メイン画面に戻る
        /// </summary>
        private void NavigateBackToMain()
        {
            // フレームを非表示
            ContentFrame.Visibility = Visibility.Collapsed;
            
            // メインパネルを表示
            MainContentPanel.Visibility = Visibility.Visible;
            // The schedule summary is refreshed on return because the page may have added or
            // removed vacations for the selected range.
            RightContentPanel.Visibility = Visibility.Visible;
            
            // キャンセルボタンを元に戻す
            if (CancelButton != null)
            {
                CancelButton.Content = "キャンセル";
            }
            
            // 予定情報を更新
            UpdateScheduleInfo();
        }

        /// <summary>
        /// 生成範囲のコンボボックスの選択が変更されたとき
        /// </summary>
        private void GenerationRangeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 未選択の場合は何もしない
            if (GenerationRangeComboBox.SelectedIndex < 0) return;

            // A selection of -1, which occurs while the items are cleared, is ignored above, so
            // the cast only ever sees a valid item index.
            Settings.GenerationRange = (GenerationRange)GenerationRangeComboBox.SelectedIndex;
            UpdateDateRangeVisibilityAndValues();
        }

        /// <summary>
        /// 期間選択コンボボックス変更時、終了日/週の表示可否と、関連する日付値を更新する
        /// </summary>
        private void UpdateDateRangeVisibilityAndValues()
        {
            // Control fields are still null if this runs during InitializeComponent, so the method
            // does nothing until they exist.
            if (EndDateRow == null || StartDatePicker == null || EndDatePicker == null) return; // コントロール初期化前ならreturn

            DateTime today = DateTime.Today;

            switch (Settings.GenerationRange)
            {
                case GenerationRange.SingleDay:
                    StartDatePicker.IsEnabled = true;
                    EndDatePicker.IsEnabled = true; // 単日でも終了日は編集可能にしておく（ユーザー依存）
                    // In single-day mode the end row is hidden, and the end date simply mirrors
                    // the start, so Settings still holds a one-day range.
                    EndDateRow.Visibility = Visibility.Collapsed;
                    // 日付が未設定なら今日を設定
                    if (StartDatePicker.SelectedDate.HasValue)
                    {
                        EndDatePicker.SelectedDate = StartDatePicker.SelectedDate;
                    }
                    else
                    {
                         StartDatePicker.SelectedDate = today;
                         EndDatePicker.SelectedDate = today;
                    }
                    // 内部的な値も更新
                    Settings.StartDate = StartDatePicker.SelectedDate.GetValueOrDefault(today);
                    Settings.EndDate = EndDatePicker.SelectedDate.GetValueOrDefault(today);
                    break;

                case GenerationRange.Week:
                    StartDatePicker.IsEnabled = true;
                    EndDatePicker.IsEnabled = false; // 週の場合は終了日は編集不可
                    EndDateRow.Visibility = Visibility.Visible;
                    // 開始日とその週の終了日を計算して設定
                    DateTime startDayOfWeek = (StartDatePicker.SelectedDate ?? today).AddDays(-(((int)(StartDatePicker.SelectedDate ?? today).DayOfWeek + 6) % 7)); // 週の開始日を月曜日とする
                    DateTime endDayOfWeek = startDayOfWeek.AddDays(6);
                    StartDatePicker.SelectedDate = startDayOfWeek;
                    EndDatePicker.SelectedDate = endDayOfWeek;
                     // 内部的な値も更新
                    Settings.StartDate = startDayOfWeek;
                    Settings.EndDate = endDayOfWeek;
                    break;

                case GenerationRange.Month:
                    StartDatePicker.IsEnabled = true;
                    EndDatePicker.IsEnabled = false; // 月の場合は終了日は編集不可
                    EndDateRow.Visibility = Visibility.Visible;
                    // 開始日とその月の終了日を計算して設定
                    DateTime startDayOfMonth = (StartDatePicker.SelectedDate ?? today);
                    // The end is the last day of the month containing the chosen date, while the
                    // start picker is left as chosen here; StartDatePicker_SelectedDateChanged
                    // moves the start to the first of the month when the date is picked.
                    var firstDay = new DateTime(startDayOfMonth.Year, startDayOfMonth.Month, 1);
                    var endDayOfMonth = firstDay.AddMonths(1).AddDays(-1);
                    EndDatePicker.SelectedDate = endDayOfMonth;
                     // 内部的な値も更新
                    Settings.StartDate = startDayOfMonth; // 開始日は選択された日を維持
                    Settings.EndDate = endDayOfMonth;
                    break;

                case GenerationRange.Custom:
                    StartDatePicker.IsEnabled = true;
                    EndDatePicker.IsEnabled = true;
                    EndDateRow.Visibility = Visibility.Visible;
                     // 日付が未設定なら今日を設定
                    if (!StartDatePicker.SelectedDate.HasValue) StartDatePicker.SelectedDate = today;
                    if (!EndDatePicker.SelectedDate.HasValue) EndDatePicker.SelectedDate = today;
                    // 内部的な値も更新
                    Settings.StartDate = StartDatePicker.SelectedDate.GetValueOrDefault(today);
                    Settings.EndDate = EndDatePicker.SelectedDate.GetValueOrDefault(today);
                    break;
            }
            // 日付変更イベントは個別のピッカーで処理するので、ここでは呼ばない
        }
        
        /// <summary>
        /// 開始日選択が変更された時のイベントハンドラー
        /// </summary>
        private void StartDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // Each branch below assigns pickers from inside this handler; a picker's change event
            // is raised only when its date differs, and a repeat pass computes the same dates, so
            // the loop stops.
            DateTime today = DateTime.Today;
            // 開始日が変更されたら、生成範囲に応じて終了日と値を更新
            switch (Settings.GenerationRange)
            {
                case GenerationRange.SingleDay:
                     // A cleared start picker is put back to today, so single-day mode never holds
                     // an empty date.
                     StartDatePicker.SelectedDate = StartDatePicker.SelectedDate ?? today;
                    EndDatePicker.SelectedDate = StartDatePicker.SelectedDate;
                     Settings.StartDate = StartDatePicker.SelectedDate.GetValueOrDefault(today);
                     Settings.EndDate = EndDatePicker.SelectedDate.GetValueOrDefault(today);
                    break;
                case GenerationRange.Week:
                    // Unlike UpdateDateRangeVisibilityAndValues, this branch does not rewind to
                    // Monday. The week runs from the picked day to six days later, for example
                    // Thursday through the following Wednesday.
                    DateTime newStartDateWeek = StartDatePicker.SelectedDate ?? today;
                    DateTime newEndDateWeek = newStartDateWeek.AddDays(6);
                    StartDatePicker.SelectedDate = newStartDateWeek; // 実際の選択日
                    EndDatePicker.SelectedDate = newEndDateWeek;
                     Settings.StartDate = newStartDateWeek;
                     Settings.EndDate = newEndDateWeek;
                    break;
                case GenerationRange.Month:
                    DateTime newStartDateMonth = StartDatePicker.SelectedDate ?? today;
                    // 開始日を月初に合わせる
                    var firstDayOfMonth = new DateTime(newStartDateMonth.Year, newStartDateMonth.Month, 1);
                    var lastDayOfMonth = firstDayOfMonth.AddMonths(1).AddDays(-1);
                    // Moving the start picker to the 1st raises this handler once more with that
                    // date. The second pass yields the same first and last days and changes
                    // nothing further.
                    StartDatePicker.SelectedDate = firstDayOfMonth; // 表示を月初に更新
                    EndDatePicker.SelectedDate = lastDayOfMonth;
                    Settings.StartDate = firstDayOfMonth; // 内部値も月初に更新
                     Settings.EndDate = lastDayOfMonth;
                    break;
                // In custom mode only the start is updated; the end picker keeps its own value and
                // handler.
                case GenerationRange.Custom:
                    // カスタムの場合は単純に開始日を更新
                     Settings.StartDate = StartDatePicker.SelectedDate.GetValueOrDefault(today);
                    break;
            }
            // 日付が変わったので予定情報を更新
            UpdateScheduleInfo();
        }
        
        /// <summary>
        /// 終了日選択が変更された時のイベントハンドラー
        /// </summary>
        private void EndDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared end picker leaves Settings.EndDate at its previous value rather than
            // resetting it.
            if (EndDatePicker.SelectedDate.HasValue)
            {
                Settings.EndDate = EndDatePicker.SelectedDate.Value;
                // 日付が変わったので予定情報を更新
                UpdateScheduleInfo();
            }
        }

        /// <summary>
        /// 参照範囲コンボボックスの選択が変更されたとき
        /// </summary>
        private void ReferenceRangeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Re-evaluates whether the custom reference period grid should show, because index 1
            // of this combo is the custom choice.
            UpdateReferenceSettingsVisibility();
        }

        /// <summary>
        /// 参照ファイルの参照ボタンがクリックされたとき
        /// </summary>
        private void BrowseReferenceFiles_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens first in a "data" folder one level above the application directory
            // when it exists, otherwise in the application directory itself. If resolving either
            // path throws, it falls back to the personal documents folder.
            string initialDirectory = ""; // 初期値を空文字列に

             try
            {
                // 最初に "data" フォルダを試す
                string dataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "data");
                if (Directory.Exists(dataPath))
                {
                    initialDirectory = Path.GetFullPath(dataPath);
                }
                else
                {
                    // data フォルダがなければアプリケーションの実行ディレクトリを試す
                    initialDirectory = AppDomain.CurrentDomain.BaseDirectory;
                }
            }
            catch
            {
                 // 上記で失敗した場合、マイドキュメントにフォールバック
                 initialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }

            // Multiple selection is allowed, so several shift files can feed pattern analysis at
            // once.
            var dialog = new OpenFileDialog
            {
                Title = "参照するシフトファイルを選択",
                Filter = "シフトファイル (*.vshift)|*.vshift|すべてのファイル (*.*)|*.*",
                Multiselect = true,
                InitialDirectory = initialDirectory
            };

            if (dialog.ShowDialog() == true)
            {
                // The picked files replace any earlier list, including the seeded current file,
                // rather than being appended.
                Settings.ReferenceFiles = dialog.FileNames.ToList();
                ReferenceFilesTextBox.Text = string.Join("; ", Settings.ReferenceFiles);
                
                // ファイルが選択されたら、ファイル参照を有効にするために参照範囲コンボボックスの選択を設定
                if (ReferenceRangeComboBox.SelectedIndex == -1 && ReferenceRangeComboBox.Items.Count > 0)
                {
                    // Ensures the combo has a valid reference range once files exist, so the cast
                    // in SaveSettings gets 0 rather than -1.
                    ReferenceRangeComboBox.SelectedIndex = 0;
                }

                // デバッグ情報
                System.Diagnostics.Debug.WriteLine($"選択されたファイル数: {Settings.ReferenceFiles.Count}");
                foreach (var file in Settings.ReferenceFiles)
                {
                    System.Diagnostics.Debug.WriteLine($"選択されたファイル: {file}");
                }
            }
            else
            {
                 // 選択がキャンセルされた場合、リストと表示をクリア
                 Settings.ReferenceFiles = new List<string>();
                 // Cancelling the dialog empties the reference list and the text box, which also
                 // disables the reference range combo in the call below.
                 ReferenceFilesTextBox.Text = string.Empty;
            }
            
            // Runs on both outcomes, so the combo's enabled state and the custom grid always match
            // the current file list.
            UpdateReferenceSettingsVisibility();
        }

        /// <summary>
        /// 休暇予定の設定ボタンがクリックされたとき
        /// </summary>
        private void SetVacationSchedule_Click(object sender, RoutedEventArgs e)
        {
            // 予定設定ページに移動
            NavigateToSchedulePage();
        }

        /// <summary>
        /// 半休予定の設定ボタンがクリックされたとき
        /// </summary>
        private void SetHalfDaySchedule_Click(object sender, RoutedEventArgs e)
        {
            // 予定設定ページに移動
            NavigateToSchedulePage();
        }

        /// <summary>
        /// キャンセルボタンクリック時の処理
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // 予定設定ページが開いている場合はメインページに戻る
            if (ContentFrame.Visibility == Visibility.Visible)
            {
                // When the schedule page is open, cancel only leaves that page and the dialog
                // stays open.
                NavigateBackToMain();
            }
            else
            {
                // ウィンドウを閉じる
                DialogResult = false;
                // DialogResult false tells the caller no settings should be used.
                Close();
            }
        }

        /// <summary>
        /// 生成ボタンクリック時の処理
        /// </summary>
        private void GenerateButton_Click(object sender, RoutedEventArgs e)
        {
            // 入力値のバリデーション
            if (!ValidateSettings())
            {
                // Validation stops at the first failing check after showing its message. The
                // window stays open so the user can correct the value.
                return;
            }

            // 設定を保存
            SaveSettings();

            // ダイアログの結果をtrueに設定して閉じる
            DialogResult = true;
            // Settings is updated by SaveSettings before the dialog closes, so the caller reads
            // final values after ShowDialog returns true.
            Close();
        }

        /// <summary>
        /// 入力設定のバリデーション
        /// </summary>
        private bool ValidateSettings()
        {
            // 日付のバリデーション
            if (Settings.StartDate > Settings.EndDate)
            {
                // Equal dates pass this check, which allows a one-day range; only a start later
                // than the end is refused.
                MessageBox.Show("開始日は終了日より前の日付を選択してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // 勤務制限のバリデーション
            if (!int.TryParse(DailyLimitTextBox.Text, out int dailyLimit) || dailyLimit <= 0)
            {
                // The three work limits are read from the text boxes and must parse as positive
                // integers. SaveSettings relies on this and calls int.Parse without a guard, so
                // these checks must stay ahead of it.
                MessageBox.Show("1日上限は正の数値を入力してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            if (!int.TryParse(WeeklyLimitTextBox.Text, out int weeklyLimit) || weeklyLimit <= 0)
            {
                MessageBox.Show("週上限は正の数値を入力してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            if (!int.TryParse(MonthlyLimitTextBox.Text, out int monthlyLimit) || monthlyLimit <= 0)
            {
                MessageBox.Show("月上限は正の数値を入力してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // 各種分析設定のバリデーション
            if (Settings.HeatmapThreshold < 0 || Settings.HeatmapThreshold > 100)
            {
                // The percentage-style settings use inclusive bounds, so 0 and 100 are both
                // accepted.
                MessageBox.Show("ヒートマップ閾値は0から100の間の数値を入力してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // Occurrence counts must be at least 1, so zero and negative values are refused.
            if (Settings.MinRuleOccurrence <= 0)
            {
                MessageBox.Show("ルール抽出最小回数は正の数値を入力してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            if (Settings.TimeSeriesMinPercentage < 0 || Settings.TimeSeriesMinPercentage > 100)
            {
                MessageBox.Show("時系列パターン最低パーセンテージは0から100の間の数値を入力してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            if (Settings.RuleMinPercentage < 0 || Settings.RuleMinPercentage > 100)
            {
                MessageBox.Show("抽出ルール時の最低パーセンテージは0から100の間の数値を入力してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            if (Settings.OccurrenceThreshold <= 0)
            {
                MessageBox.Show("過去出現回数の閾値は正の数値を入力してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // This threshold is a fraction, so 0.7 is valid but 70 is not.
            if (Settings.AdditionalPatternThreshold < 0 || Settings.AdditionalPatternThreshold > 1.0)
            {
                MessageBox.Show("追加パターン閾値は0.0から1.0の間の数値を入力してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            
            // Reached only when every check has passed.
            return true;
        }

        /// <summary>
        /// 設定を保存
        /// </summary>
        private void SaveSettings()
        {
            // 勤務制限の保存
            Settings.DailyWorkLimit = int.Parse(DailyLimitTextBox.Text);
            // Parsing is expected to succeed because GenerateButton_Click calls ValidateSettings
            // first; calling this method on its own with bad text would throw.
            Settings.WeeklyWorkLimit = int.Parse(WeeklyLimitTextBox.Text);
            Settings.MonthlyWorkLimit = int.Parse(MonthlyLimitTextBox.Text);

            // 参照ファイルの設定
            Settings.ReferenceRange = (ReferenceRange)ReferenceRangeComboBox.SelectedIndex;
            
            // A cleared reference picker leaves the earlier default or chosen date in place
            // instead of nulling it.
            if (ReferenceStartDatePicker.SelectedDate.HasValue)
                Settings.ReferenceStartDate = ReferenceStartDatePicker.SelectedDate.Value;
                
            if (ReferenceEndDatePicker.SelectedDate.HasValue)
                Settings.ReferenceEndDate = ReferenceEndDatePicker.SelectedDate.Value;
            
            // 予定情報を生成期間に基づいて再取得
             DateTime start = StartDatePicker.SelectedDate ?? DateTime.Today;
             DateTime end = EndDatePicker.SelectedDate ?? DateTime.Today;
             // For month generation the lookup starts on the 1st of the month. Example: a start
             // picker on the 12th and an end of the 31st fetch schedules from the 1st to the 31st.
             // The schedule lists are fetched again here so they match the final range.
             if (Settings.GenerationRange == GenerationRange.Month) start = new DateTime(start.Year, start.Month, 1); // 月生成は1日から
             Settings.VacationSchedules = EmployeeScheduleManager.GetVacationSchedulesForAutoShift(start, end);
             Settings.HalfDaySchedules = EmployeeScheduleManager.GetHalfDaySchedulesForAutoShift(start, end);
        }

        /// <summary>
        /// 参照設定の表示/非表示を更新
        /// </summary>
        private void UpdateReferenceSettingsVisibility()
        {
            // The combo is usable only when at least one reference file is chosen; with none, the
            // reference range choice has nothing to apply to.
            bool hasReferenceFiles = Settings.ReferenceFiles != null && Settings.ReferenceFiles.Count > 0;
            
            // ファイルが選択されている場合は、参照範囲コンボボックスを有効にする
            ReferenceRangeComboBox.IsEnabled = hasReferenceFiles;
            
            // 参照範囲コンボボックスが正しく設定されていることを確認
            if (ReferenceRangeComboBox.SelectedIndex == -1 && ReferenceRangeComboBox.Items.Count > 0)
            {
                // Keeps a valid selection (index 0, the full range) so the visibility test and
                // later casts never see -1.
                ReferenceRangeComboBox.SelectedIndex = 0;
            }
            
            // カスタム期間の表示/非表示
            bool isCustomRange = ReferenceRangeComboBox.SelectedIndex == 1;
            // The custom period grid shows only when files exist and index 1 is selected, so
            // clearing the files hides it even if custom was chosen.
            CustomReferencePeriodGrid.Visibility = 
                (hasReferenceFiles && isCustomRange) ? Visibility.Visible : Visibility.Collapsed;
        }

        // INotifyPropertyChanged の実装
        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Used to announce the computed properties above, which have no setters of their own to
        /// raise the notification.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // パターン分析オプションのチェックボックスが変更されたときのイベント
        private void SubscribePatternAnalysisOptionEvents()
        {
            // Subscribes to whichever list was loaded or built; options that do not implement
            // INotifyPropertyChanged get no handler, and toggling them neither refreshes the
            // warning nor saves immediately.
            if (Settings.PatternAnalysisOptions != null)
            {
                foreach (var option in Settings.PatternAnalysisOptions)
                {
                    // INotifyPropertyChangedを実装していれば
                    if (option is INotifyPropertyChanged notifyObj)
                    {
                        // Only IsEnabled changes are forwarded, so edits to labels or other
                        // properties do not trigger a save.
                        notifyObj.PropertyChanged += (s, e) => 
                        {
                            if (e.PropertyName == nameof(PatternAnalysisOption.IsEnabled))
                                PatternAnalysisOptionChanged(s, e);
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Re-raises both computed properties, then writes the whole option list to disk on each
        /// toggle.
        /// </summary>
        private void PatternAnalysisOptionChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(IsAnyPatternAnalysisEnabled));
            OnPropertyChanged(nameof(PatternAnalysisWarning));
            // 選択されたオプションを保存するイベント
            SavePatternAnalysisOptions();
        }

        /// <summary>
        /// パターン分析オプションの設定を保存
        /// </summary>
        private void SavePatternAnalysisOptions()
        {
            try
            {
                // Options are stored in a folder under the user's roaming application data; the
                // folder is created on first save.
                string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "V-Shift");
                if (!Directory.Exists(appDataPath))
                    Directory.CreateDirectory(appDataPath);

                string optionsFilePath = Path.Combine(appDataPath, "PatternAnalysisOptions.json");
                
                // JSONにシリアライズして保存
                string json = JsonConvert.SerializeObject(Settings.PatternAnalysisOptions, Formatting.Indented);
                // The entire file is overwritten each time, and any exception is swallowed, so a
                // failed write leaves the previous file, or none, without telling the user.
                File.WriteAllText(optionsFilePath, json);
            }
            catch
            {
                // エラー処理は省略
            }
        }

        /// <summary>
        /// パターン分析オプションの設定を読み込み
        /// </summary>
        private void LoadPatternAnalysisOptions()
        {
            // A missing file, unreadable JSON or an empty list all leave
            // Settings.PatternAnalysisOptions unset, which makes InitializeControls build the
            // default list.
            try
            {
                string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "V-Shift");
                string optionsFilePath = Path.Combine(appDataPath, "PatternAnalysisOptions.json");
                
                if (File.Exists(optionsFilePath))
                {
                    string json = File.ReadAllText(optionsFilePath);
                    var options = JsonConvert.DeserializeObject<List<PatternAnalysisOption>>(json);
                    
                    if (options != null && options.Count > 0)
                    {
                        // A loaded list replaces the defaults wholesale, so its labels and
                        // descriptions are whatever was saved.
                        Settings.PatternAnalysisOptions = options;
                    }
                }
            }
            catch
            {
                // エラー処理は省略
            }
        }

        /// <summary>
        /// Saves the options once more on close, whichever button closed the window.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // ウィンドウが閉じるときに設定を保存
            SavePatternAnalysisOptions();
        }
    }
}
