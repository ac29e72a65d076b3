/*
 * Builds on-screen previews, printouts and Excel workbooks of shift schedules read from the
 * current shift file, in one of three layouts: rows per user with staff in the cells, rows per
 * employee with users in the cells, or per-employee hour totals for the selected work-time bands.
 * Control handlers set private flags or read settings and then call UpdatePreview, which rebuilds
 * the whole FlowDocument table and keeps it in _currentFlowDocument for Print_Click. Every
 * builder, on screen and in Excel, gets its dates from GetShiftEntriesByDate and its options from
 * GetCurrentSettings, which also writes _minColumnWidth, _mediaSize and _orientation as side
 * effects. The Loaded handler fills the week, month and day selectors before the first preview,
 * because the date map reads their selections.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using ClosedXML.Excel;

namespace V_Shift
{
    /// <summary>
    /// OutputPage.xaml の相互作用ロジック
    /// </summary>
    public partial class OutputPage : Page, INotifyPropertyChanged
    {
        private ShellWindow _shell;
        private ShiftData _currentData;
        private string _currentFilePath;
        private string _currentFileName;
        /// <summary>
        /// The toggle's checked state means staff mode: SwitchToggleButton_Checked sets this to
        /// false and hides the conditional-time radio button, and Unchecked restores both.
        /// </summary>
        private bool _isUserMode = true; // true: 利用者モード, false: 職員モード
        /// <summary>
        /// Full row height, used as LineHeight for header cells and single-height rows; cells that
        /// stack two or more lines use _rowHeightHalf instead.
        /// </summary>
        private int _rowHeight = 40;
        private int _rowHeightHalf = 20;
        /// <summary>
        /// Width in pixels of every date column in the two shift previews. GetCurrentSettings
        /// overwrites it on each call: 60 when times are never shown, 100 when they are shown
        /// always or conditionally, unchanged when no time radio is checked.
        /// </summary>
        private int _minColumnWidth = 60;
        /// <summary>
        /// Starts true, but OutputPage_Loaded sets it to false before the first preview and nothing
        /// else in this page changes it, so cells normally show names and times; while true, every
        /// occupied cell in previews and Excel shows only 〇.
        /// </summary>
        private bool _showMarkOnly = true; // true: 名前や時間の代わりに〇のみ表示
        private bool _isTotalHoursVisible = true; // 総時間表示/非表示（デフォルトは表示）
        /// <summary>
        /// Takes effect only together with RangeType "日" (and, in the previews, exactly one date);
        /// hiding the switch for other ranges does not reset it, but those conditions keep the
        /// timeline columns out.
        /// </summary>
        private bool _isTimeLineVisible = false;  // タイムライン表示/非表示（デフォルトは非表示）
        /// <summary>
        /// Chooses between the two shift layouts and the work-time table in both UpdatePreview and
        /// ExportToExcel_Click; ModeType_SelectionChanged sets it from the mode combo box text.
        /// </summary>
        private bool _isShiftOutputMode = true;   // true: シフト出力, false: 勤務時間出力
        /// <summary>
        /// Read by the cell-text helpers, which append entry.Notes as an extra line when it is
        /// true; GetCurrentSettings also copies it into OutputSettings.ShowMemo.
        /// </summary>
        private bool _isMemoVisible = false; // メモ表示/非表示（デフォルトは非表示）
        /// <summary>
        /// Paper and orientation handed to the PrintTicket in PrintFlowDocument; GetCurrentSettings
        /// maps the combo box text onto these two fields every time it runs, so they follow the
        /// controls only after a settings read.
        /// </summary>
        private PageMediaSizeName _mediaSize = PageMediaSizeName.ISOA4;
        private PageOrientation _orientation = PageOrientation.Portrait;
        /// <summary>
        /// Replaced by each of the three table builders with the document they just displayed, so
        /// printing sends what the preview shows; it stays null until a table preview has been
        /// built, and Print_Click reports an error in that case.
        /// </summary>
        private FlowDocument _currentFlowDocument; // 印刷用に保持しておく
        /// <summary>
        /// Maps each calendar date in the selected range to its entries from
        /// shiftData.DailyEntries, looked up by a "yyyy-MM-dd" key. Every date in the range gets a
        /// key, with an empty list when the file has nothing for that day, so callers can index
        /// result[date] without checking. When the month, week or day selector has no selection the
        /// map stays empty and the builders produce tables with no date columns. Only
        /// settings.RangeType picks the branch; the range itself is read directly from the
        /// controls.
        /// </summary>
        private Dictionary<DateTime, List<ShiftEntry>> GetShiftEntriesByDate(ShiftDataFile shiftData, OutputSettings settings)
        {
            var result = new Dictionary<DateTime, List<ShiftEntry>>();

            // RangeType is the range combo box text; null or any text other than "月", "週" and "日"
            // falls into the default branch and uses the two custom range pickers.
            switch (settings.RangeType)
            {
                case "月":
                    if (MonthComboBox.SelectedItem is MonthSelectionItem monthSelection)
                    {
                        // MonthValue is always the first of a month, as InitializeMonthSelection
                        // builds it, so only its year and month matter here.
                        var monthDate = monthSelection.MonthValue;
                        var year = monthDate.Year;
                        var month = monthDate.Month;
                        // DaysInMonth accounts for leap years: February of a leap year yields 29
                        // keys, of any other year 28.
                        var daysInMonth = DateTime.DaysInMonth(year, month);

                        for (int day = 1; day <= daysInMonth; day++)
                        {
                            var currentDate = new DateTime(year, month, day);
                            // The key has to match the string form of DailyEntries keys exactly;
                            // "yyyy-MM-dd" zero-pads month and day, so the 5th of March ends in
                            // "-03-05", never "-3-5".
                            var dateKey = currentDate.ToString("yyyy-MM-dd");

                            if (shiftData.DailyEntries.TryGetValue(dateKey, out var entries))
                            {
                                // A found day's entries pass through FilterEntries, so the map
                                // holds a new list rather than the file's own list instance.
                                result[currentDate] = FilterEntries(entries, settings);
                            }
                            else
                            {
                                // An empty list rather than a missing key, so the date still gets
                                // a column in the shift tables and a zero in the work-time sums.
                                result[currentDate] = new List<ShiftEntry>();
                            }
                        }
                    }
                    break;

                case "週":
                    if (WeekSelectionComboBox.SelectedItem is WeekSelectionItem weekSelection)
                    {
                        // The week is seven consecutive days from the item's StartDate, whatever
                        // weekday that is; the last week of the list starts at the end of December
                        // and its later days fall in the next year, still looked up in the same
                        // file.
                        var startOfWeek = (WeekSelectionComboBox.SelectedItem as WeekSelectionItem)?.StartDate ?? DateTime.Today;
                        for (int day = 0; day < 7; day++) // 1週間が7日
                        {
                            var currentDate = startOfWeek.AddDays(day);
                            var dateKey = currentDate.ToString("yyyy-MM-dd");

                            if (shiftData.DailyEntries.TryGetValue(dateKey, out var entries))
                            {
                                result[currentDate] = FilterEntries(entries, settings);
                            }
                            else
                            {
                                result[currentDate] = new List<ShiftEntry>();
                            }
                        }
                    }
                    break;

                case "日":
                    // Only one key is produced, so the day layouts see at most one date; with no
                    // day selected the map stays empty.
                    if (TargetDayPicker.SelectedDate is DateTime targetDay)
                    {
                        var dateKey = targetDay.ToString("yyyy-MM-dd");
                        if (shiftData.DailyEntries.TryGetValue(dateKey, out var entries))
                        {
                            result[targetDay] = FilterEntries(entries, settings);
                        }
                        else
                        {
                            result[targetDay] = new List<ShiftEntry>();
                        }
                    }
                    break;

                default: // 範囲指定
                    // A custom-range picker left empty falls back to today, so an unset range can
                    // collapse to a single day.
                    var startDate = DateFromPicker.SelectedDate ?? DateTime.Today;
                    var endDate = DateToPicker.SelectedDate ?? DateTime.Today;

                    // 開始日と終了日の大小関係を入れ替え
                    if (startDate > endDate)
                    {
                        // Swapping lets the loop below always run forward: picking the 10th as
                        // start and the 5th as end yields the six dates from the 5th to the 10th
                        // instead of an empty range.
                        var temp = endDate;
                        endDate = startDate;
                        startDate = temp;
                    }

                    // 開始日から終了日までのすべての日付を処理
                    for (var currentDate = startDate; currentDate <= endDate; currentDate = currentDate.AddDays(1))
                    {
                        // The span is not limited in length; every day in it becomes a date column
                        // in the shift layouts.
                        var dateKey = currentDate.ToString("yyyy-MM-dd");
                        if (shiftData.DailyEntries.TryGetValue(dateKey, out var entries))
                        {
                            result[currentDate] = FilterEntries(entries, settings);
                        }
                        else
                        {
                            result[currentDate] = new List<ShiftEntry>();
                        }
                    }
                    break;
            }

            return result;
        }

        /// <summary>
        /// Returns a new list holding every entry of the day in its original order, so the map
        /// built by GetShiftEntriesByDate does not share list instances with
        /// shiftData.DailyEntries.
        /// </summary>
        private List<ShiftEntry> FilterEntries(List<ShiftEntry> entries, OutputSettings settings)
        {
            var result = new List<ShiftEntry>();

            foreach (var entry in entries)
            {
                result.Add(entry);
            }
            return result;
        }

        // データバインディング用のプロパティ
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills propertyName with the calling member's name when the argument is
        /// omitted, so a property setter can call OnPropertyChanged() with no arguments.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Anchor date for the selectors: it fixes the year listed in the week combo, the centre of
        /// the month combo, the initial target day and the default custom range.
        /// </summary>
        private readonly DateTime _selectedDate; // 編集中の日付（この月を開く）

        /// <summary>
        /// Only stores its arguments; the controls are populated later in OutputPage_Loaded.
        /// Preview and Excel export reload the schedule from _currentFilePath, while _currentData
        /// is only handed back to MainPage when the edit tab is chosen. A missing selectedDate
        /// means today.
        /// </summary>
        public OutputPage(ShellWindow shell, ShiftData data = null, DateTime? selectedDate = null, string filePath = null, string fileName = null)
        {
            _shell = shell;
            _currentData = data;
            _currentFilePath = filePath;
            _currentFileName = fileName;
            _selectedDate = selectedDate ?? DateTime.Today;

            InitializeComponent();

            // このページ読みこまれた直後(ロード時)に処理を走らせる
            this.Loaded += OutputPage_Loaded;
        }

        /// <summary>
        /// Runs page set-up in fixed steps behind LoadingOverlay, raising LoadingProgressBar
        /// between them. Each Task.Yield plus short Task.Delay returns control to the dispatcher so
        /// the overlay and bar can repaint, since every step runs on the UI thread. The week and
        /// month lists are filled first because GetShiftEntriesByDate reads their SelectedItem; the
        /// range pickers are set before the explicit UpdatePreview, and the overlay is hidden only
        /// after the printer list is filled.
        /// </summary>
        private async void OutputPage_Loaded(object sender, RoutedEventArgs e)
        {
            LoadingOverlay.Visibility = Visibility.Visible;

            // The initial 200 ms wait gives the overlay a chance to appear before the first
            // synchronous step runs.
            await System.Threading.Tasks.Task.Delay(200);

            InitializeWeekSelection();
            LoadingProgressBar.Value = 20;

            await System.Threading.Tasks.Task.Yield();
            await System.Threading.Tasks.Task.Delay(50);

            InitializeMonthSelection();
            LoadingProgressBar.Value = 40;

            await System.Threading.Tasks.Task.Yield();
            await System.Threading.Tasks.Task.Delay(50);

            // The wheel handler is attached in code here, so Shift+wheel sideways scrolling of the
            // preview starts working only once the page has loaded.
            PreviewScrollViewer.PreviewMouseWheel += PreviewScrollViewer_PreviewMouseWheel;
            InitializeWorkTimeCheckboxes();
            LoadingProgressBar.Value = 60;

            await System.Threading.Tasks.Task.Yield();
            await System.Threading.Tasks.Task.Delay(50);

            // Turns off the 〇-only mode before the first preview, so cells show staff or user text
            // from the start.
            _showMarkOnly = false;
            // Gives the "日" range its initial day, the anchor date.
            TargetDayPicker.SelectedDate = _selectedDate;
            LoadingProgressBar.Value = 70;

            await System.Threading.Tasks.Task.Yield();
            await System.Threading.Tasks.Task.Delay(50);

            var today = _selectedDate;
            // For an anchor on the 15th of February in a leap year, firstDayOfMonth is the 1st;
            // AddMonths(1) gives the 1st of March and AddDays(-1) steps back to the 29th, the last
            // day.
            var firstDayOfMonth = new DateTime(today.Year, today.Month, 1);
            var lastDayOfMonth = firstDayOfMonth.AddMonths(1).AddDays(-1);
            LoadingProgressBar.Value = 80;

            await System.Threading.Tasks.Task.Yield();
            await System.Threading.Tasks.Task.Delay(50);

            // These two values form the default custom range, the whole month of the anchor date.
            DateFromPicker.SelectedDate = firstDayOfMonth;
            DateToPicker.SelectedDate = lastDayOfMonth;

            // Builds the first preview now that every selector has a value.
            UpdatePreview();
            LoadingProgressBar.Value = 100;

            await System.Threading.Tasks.Task.Yield();
            await System.Threading.Tasks.Task.Delay(50);

            // Filled last; until this point PrinterComboBox has no items and no selection.
            InitializePrinterList();
            LoadingOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Navigates away when the "ファイル" or "編集" tab is chosen; any other header stays on this
        /// page. SelectionChanged is a routed event that bubbles, so selection changes in combo
        /// boxes inside the tabs also arrive here; the e.Source check keeps only those raised by a
        /// TabControl itself.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.Source is TabControl tabControl)
            {
                if (tabControl.SelectedItem is TabItem tabItem)
                {
                    // Tabs are identified by their header text, so renaming a header in the XAML
                    // stops its navigation without any error.
                    var tabHeader = tabItem.Header.ToString();

                    if (tabHeader == "ファイル")
                    {
                        _shell.NavigateTo(new StartupPage(_shell));
                    }
                    else if (tabHeader == "編集")
                    {
                        // When the page was opened without ShiftData, a placeholder carrying the
                        // current file path and name and an empty entry list is built, so MainPage
                        // always receives an object.
                        var mainData = _currentData ?? new ShiftData
                        {
                            FilePath = _currentFilePath,
                            FileName = _currentFileName,
                            Date = DateTime.Today,
                            Entries = new List<ShiftEntry>()
                        };

                        // The editor opens at today's date, and with the name "無題" when no file
                        // name is known.
                        _shell.NavigateTo(new MainPage(_shell, mainData, DateTime.Today, _currentFilePath, _currentFileName ?? "無題", true));
                    }
                }
            }
        }
        // モード切り替えイベントハンドラ
        private void ModeType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while InitializeComponent is still creating controls, when
            // later-named fields are still null, so the handler does nothing until the combo box
            // and all five panels exist.
            var mode = ModeChangeComboBox?.SelectedItem as ComboBoxItem;

            if (mode != null &&
                TimeLineSwitchArea != null &&
                WorkTimeSelectionArea != null &&
                DisplayModeSwitchArea != null &&
                MemoDisplayModeSwitchArea != null &&
                WorkTimeSettingsArea != null)
            {
                string modeType = mode.Content.ToString();

                // Any mode text other than "シフト出力" is treated as work-time output.
                if (modeType.Equals("シフト出力"))
                {
                    // シフト出力時は勤務時間帯の設定を表示しない
                    TimeLineSwitchArea.Visibility = Visibility.Visible;
                    WorkTimeSelectionArea.Visibility = Visibility.Visible;
                    DisplayModeSwitchArea.Visibility = Visibility.Visible;
                    MemoDisplayModeSwitchArea.Visibility = Visibility.Visible;
                    WorkTimeSettingsArea.Visibility = Visibility.Collapsed;
                    _isShiftOutputMode = true; // 勤務時間表出力切り替え
                }
                else
                {
                    TimeLineSwitchArea.Visibility = Visibility.Collapsed;
                    WorkTimeSelectionArea.Visibility = Visibility.Collapsed;
                    DisplayModeSwitchArea.Visibility = Visibility.Collapsed;
                    MemoDisplayModeSwitchArea.Visibility = Visibility.Collapsed;
                    WorkTimeSettingsArea.Visibility = Visibility.Visible;
                    _isShiftOutputMode = false; // 勤務時間表出力切り替え
                }

                // Rebuilds the preview so the layout switches at once.
                UpdatePreview();
            }
        }

        /// <summary>
        /// Shows only the selector panel for the chosen range and rebuilds the preview, guarded
        /// like the mode handler against calls made during InitializeComponent. The timeline switch
        /// is visible only for "日"; its flag is kept as it was, and the builders ignore it for
        /// other ranges.
        /// </summary>
        private void RangeType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var rangeType = RangeTypeComboBox?.SelectedItem as ComboBoxItem;
            if (rangeType != null &&
                CustomRangePanel != null &&
                WeeklyRangePanel != null &&
                MonthlyRangePanel != null)
            {
                var type = rangeType.Content.ToString();
                // Everything is collapsed first, so after the switch one panel is visible for a
                // known type and none for unknown text.
                CustomRangePanel.Visibility = Visibility.Collapsed;
                DayRangePanel.Visibility = Visibility.Collapsed;
                WeeklyRangePanel.Visibility = Visibility.Collapsed;
                MonthlyRangePanel.Visibility = Visibility.Collapsed;
                TimeLineSwitchArea.Visibility = Visibility.Collapsed;

                switch (type)
                {
                    case "月":
                        MonthlyRangePanel.Visibility = Visibility.Visible;
                        break;
                    case "週":
                        WeeklyRangePanel.Visibility = Visibility.Visible;
                        break;
                    case "日":
                        DayRangePanel.Visibility = Visibility.Visible;
                        TimeLineSwitchArea.Visibility = Visibility.Visible;
                        break;
                    case "範囲指定":
                        CustomRangePanel.Visibility = Visibility.Visible;
                        break;
                }

                UpdatePreview();
            }
        }

        // メモ表示/非表示イベントハンドラ
        private void MemoSwitchToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            // Memo visibility changes the text the cell helpers build, so the preview is rebuilt.
            _isMemoVisible = true;
            UpdatePreview();
        }
        private void MemoSwitchToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            // Hiding memos also changes row heights in the shift previews, which test for notes
            // per row.
            _isMemoVisible = false;
            UpdatePreview();
        }

        // 出力範囲イベント処理
        private void DateRange_Changed(object sender, SelectionChangedEventArgs e)
        {
            // GetShiftEntriesByDate reads the range straight from the controls, so a rebuild is
            // all a range change needs.
            UpdatePreview();
        }

        // 表示内容変更の
        private void DisplayOption_Changed(object sender, RoutedEventArgs e)
        {
            // Also attached to every work-time checkbox created in InitializeWorkTimeCheckboxes,
            // so ticking or unticking a band recomputes the work-time table.
            UpdatePreview();
        }

        /// <summary>
        /// Opens WorkTimeSettingsWindow on the work-time bands of a fresh settings snapshot. When
        /// the dialog returns true, its bands are assigned back to that snapshot, the checkbox list
        /// is rebuilt and the preview redrawn; a cancelled dialog changes nothing. Any exception on
        /// the way, including one thrown by the dialog, ends in an error message box.
        /// </summary>
        private void EditWorkTimeSettings_Click()
        {
            try
            {
                var settings = GetCurrentSettings();
                var dialog = new WorkTimeSettingsWindow(settings.WorkTimeSettings);

                if (dialog.ShowDialog() == true)
                {
                    // 設定を更新してチェックボックスを再描画
                    settings.WorkTimeSettings = dialog.WorkTimeSettings;
                    InitializeWorkTimeCheckboxes();
                    UpdatePreview();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"勤務時間設定の編集に失敗しました: {ex.Message}", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Click wiring for the same edit action that the generated edit button reaches through its
        /// RelayCommand.
        /// </summary>
        private void EditWorkTimeSettings_Click(object sender, RoutedEventArgs e)
        {
            EditWorkTimeSettings_Click();
        }

        // 総時間表示/非表示イベントハンドラ
        private void DisplayOption2Button_Checked(object sender, RoutedEventArgs e)
        {
            _isTotalHoursVisible = true;
            UpdatePreview();
        }

        private void DisplayOption2Button_Unchecked(object sender, RoutedEventArgs e)
        {
            _isTotalHoursVisible = false;
            UpdatePreview();
        }

        /// <summary>
        /// On a combo box change GetCurrentSettings refreshes _mediaSize and _orientation,
        /// AdjustPreviewSize resizes the preview border to the chosen paper, and the preview is
        /// rebuilt.
        /// </summary>
        private void OutputSetting_Changed(object sender, SelectionChangedEventArgs e)
        {
            var settings = GetCurrentSettings();
            AdjustPreviewSize(settings);
            UpdatePreview();
        }
        /// <summary>
        /// TextChanged overload with the same effect; the copies text that GetCurrentSettings reads
        /// is only parsed when printing.
        /// </summary>
        private void OutputSetting_Changed(object sender, TextChangedEventArgs e)
        {
            var settings = GetCurrentSettings();
            AdjustPreviewSize(settings);
            UpdatePreview();
        }

        // タイムライン表示/非表示イベントハンドラ
        private void TimeLineSwitchToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            // The timeline only appears for a "日" range with one date, but the preview is rebuilt
            // in every case.
            _isTimeLineVisible = true;
            UpdatePreview();
        }

        private void TimeLineSwitchToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            _isTimeLineVisible = false;
            UpdatePreview();
        }

        // Excel出力ボタンクリック
        private void ExportToExcel_Click(object sender, RoutedEventArgs e)
        {
            // Exports the layout the preview shows, chosen by _isShiftOutputMode and _isUserMode,
            // to an .xlsx file picked by the user. The schedule is reloaded from _currentFilePath
            // instead of reusing the preview's objects, so the file's content at click time is
            // written. Any exception, including one raised while saving, ends in an error message
            // box and no success message.
            try
            {
                using var privateFonts = new System.Drawing.Text.PrivateFontCollection();
                var settings = GetCurrentSettings();
                // Null means nothing could be loaded for the current path; the export stops before
                // the save dialog opens.
                var shiftData = ShiftDataManager.LoadShiftDataFile(_currentFilePath);

                if (shiftData == null)
                {
                    MessageBox.Show("出力するシフトデータが見つかりませんでした。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The suggested name carries a timestamp down to the second, so repeated exports
                // propose different names.
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Excelファイル (*.xlsx)|*.xlsx",
                    DefaultExt = ".xlsx",
                    FileName = $"シフト表_{DateTime.Now:yyyyMMddHHmmss}.xlsx"
                };

                // Cancelling the dialog returns without creating a workbook.
                if (dialog.ShowDialog() == true)
                {
                    // Each export adds exactly one worksheet to a new workbook; the using block
                    // disposes the workbook after SaveAs.
                    using (var workbook = new XLWorkbook())
                    {
                        IXLWorksheet worksheet;
                        if (_isShiftOutputMode)
                        {
                            if (_isUserMode) // 利用者モード
                            {
                                worksheet = CreateUserShiftWorksheet(workbook, shiftData, settings);
                            }
                            else // 職員モード
                            {
                                worksheet = CreateStaffShiftWorksheet(workbook, shiftData, settings);
                            }
                        }
                        else
                        {
                            worksheet = CreateWorkTimeWorksheet(workbook, shiftData, settings);
                        }

                        // Excelファイルを保存
                        workbook.SaveAs(dialog.FileName);
                        MessageBox.Show($"Excelファイルを保存しました:\n{dialog.FileName}", "完了", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Excel出力中にエラーが発生しました: {ex.Message}", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        // 出力ページの印刷ボタンクリック
        private void Print_Click(object sender, RoutedEventArgs e)
        {
            // Prints the FlowDocument of the last table preview. The page size comes from
            // GetPaperSizeInPixels in 96-dpi units, and the margin text becomes a uniform padding:
            // "狭い" 25, "広い" 75, anything else including no selection 50. Infinite ColumnWidth with
            // no gap keeps each page to a single column, so the table is not split into
            // side-by-side newspaper columns.
            try
            {
                if (_currentFlowDocument == null)
                {
                    MessageBox.Show("印刷ドキュメントが見つかりませんでした。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var settings = GetCurrentSettings();
                var paperSize = GetPaperSizeInPixels(settings);
                // The document is the object held by the preview's FlowDocumentScrollViewer; its
                // page size is set here before PrintFlowDocument paginates it.
                _currentFlowDocument.PageHeight = paperSize.Height;
                _currentFlowDocument.PageWidth = paperSize.Width;
                _currentFlowDocument.PagePadding = new Thickness(settings.Margin switch { "狭い" => 25, "広い" => 75, _ => 50 });
                _currentFlowDocument.ColumnGap = 0;
                _currentFlowDocument.ColumnWidth = double.PositiveInfinity;
                PrintFlowDocument(_currentFlowDocument);

            }
            catch (Exception ex)
            {
                MessageBox.Show($"印刷中にエラーが発生しました: {ex.Message}", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 利用者モード/職員モードの切り替え
        private void SwitchToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            // Hiding the conditional radio does not uncheck it; GetCurrentSettings still reads its
            // IsChecked, and the staff-mode text helpers only distinguish the never option.
            _isUserMode = false;
            ShowTimeConditionalRadio.Visibility = Visibility.Collapsed;
            UpdatePreview();
        }

        private void SwitchToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            _isUserMode = true;  
            ShowTimeConditionalRadio.Visibility = Visibility.Visible;
            UpdatePreview();
        }

        /// <summary>
        /// Lists week items for the anchor year, each seven days long, starting on 1 January and
        /// every seventh day after it, so weeks are not aligned to a weekday. The loop stops once a
        /// start date leaves the year, giving 53 items in any year; the last starts on 31 December,
        /// or 30 December in a leap year, and ends in the next year. The preselected item is the
        /// one whose span contains the anchor date, which always exists.
        /// </summary>
        private void InitializeWeekSelection()
        {
            var weeks = new List<WeekSelectionItem>();
            var startOfYear = new DateTime(_selectedDate.Year, 1, 1);
            for (var date = startOfYear; date.Year == _selectedDate.Year; date = date.AddDays(7))
            {
                var endDay = date.AddDays(6);
                weeks.Add(new WeekSelectionItem
                {
                    StartDate = date,
                    EndDate = endDay
                });
            }

            WeekSelectionComboBox.ItemsSource = weeks;
            // Comparing against _selectedDate.Date keeps a time of day in the anchor from pushing
            // it past a week's EndDate at midnight.
            WeekSelectionComboBox.SelectedItem = weeks.FirstOrDefault(w => w.StartDate <= _selectedDate.Date && w.EndDate >= _selectedDate.Date);
        }

        /// <summary>
        /// Offers 25 months, from twelve before to twelve after the anchor month, each stored as
        /// the first of that month with display text "yyyy年MM月". AddMonths clamps the day, moving
        /// the 31st to the end of a shorter month, which is harmless since only year and month are
        /// kept.
        /// </summary>
        private void InitializeMonthSelection()
        {
            var months = new List<MonthSelectionItem>();
            var currentDate = _selectedDate;

            for (int i = -12; i <= 12; i++)
            {
                var date = currentDate.AddMonths(i);
                months.Add(new MonthSelectionItem
                {
                    DisplayText = date.ToString("yyyy年MM月"),
                    MonthValue = new DateTime(date.Year, date.Month, 1)
                });
            }

            MonthComboBox.ItemsSource = months;
            // The anchor month is item 13 of the 25 (offset 0), so this match always succeeds.
            MonthComboBox.SelectedItem = months.FirstOrDefault(m =>
                m.MonthValue.Year == currentDate.Year && m.MonthValue.Month == currentDate.Month);
            // Caps the drop-down at 100 pixels, so the 25 months scroll inside it.
            MonthComboBox.MaxDropDownHeight = 100;
        }

        /// <summary>
        /// Printer names come from System.Drawing's installed-printer list, and the default printer
        /// is preselected by name. PrintFlowDocument later matches the selected name against print
        /// queue FullName values; when none matches, the print dialog keeps its own default queue.
        /// </summary>
        private void InitializePrinterList()
        {
            var printers = System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().ToList();
            PrinterComboBox.ItemsSource = printers;

            var defaultPrinter = new System.Drawing.Printing.PrinterSettings().PrinterName;
            PrinterComboBox.SelectedItem = defaultPrinter;
        }

        /// <summary>
        /// Rebuilds the work-time band checkboxes from settings.WorkTimeSettings, ticking those
        /// whose key is in SelectedWorkTimes. Settings are read before Children.Clear, so
        /// SelectedWorkTimes reflects the boxes currently on screen and the ticks survive a
        /// rebuild; reading after clearing would lose them. Each box's Tag holds its dictionary
        /// key, which GetCurrentSettings reads back with Tag.ToString(). FindResource throws if a
        /// named style is missing from the resources.
        /// </summary>
        private void InitializeWorkTimeCheckboxes()
        {
            if (WorkTimeSettingsArea == null) return;
            var settings = GetCurrentSettings();
            
            // Removes the header, panel and button of the previous build, so each band appears
            // once.
            WorkTimeSettingsArea.Children.Clear();

            // 勤務時間区分チェックボックスのヘッダー
            var header = new TextBlock
            {
                Text = "勤務時間帯",
                FontSize = 16,
                Style = (Style)this.FindResource("FormLabelStyle"),
                Margin = new Thickness(0, 15, 0, 10)
            };
            WorkTimeSettingsArea.Children.Add(header);

            // 勤務時間区分のチェックボックスを追加
            var panel = new StackPanel();
            foreach (var kvp in settings.WorkTimeSettings)
            {
                var setting = kvp.Value;
                // For a band named X running 7:00 to 16:00 the label reads "X (07:00～16:00)"; the
                // backslash escapes the colon, as TimeSpan custom format strings require.
                var checkBox = new CheckBox
                {
                    Content = $"{setting.Name} ({setting.StartTime:hh\\:mm}～{setting.EndTime:hh\\:mm})",
                    Style = (Style)this.FindResource("MaterialDesignFilterChipPrimaryCheckBox"),
                    Margin = new Thickness(0, 0, 0, 8),
                    Tag = kvp.Key,
                    IsChecked = settings.SelectedWorkTimes.Contains(kvp.Key)
                };

                // プレビュー更新
                checkBox.Checked += DisplayOption_Changed;
                // Checked and Unchecked share DisplayOption_Changed, so each tick change rebuilds
                // the preview.
                checkBox.Unchecked += DisplayOption_Changed;
                panel.Children.Add(checkBox);
            }

            // The button runs the parameterless EditWorkTimeSettings_Click through a RelayCommand
            // instead of a Click handler.
            var editButton = new Button
            {
                Content = "勤務時間設定を編集",
                Style = (Style)this.FindResource("RectangleButtonStyle"),
                Margin = new Thickness(0, 10, 0, 0),
                Command = new RelayCommand(EditWorkTimeSettings_Click)
            };

            // GetCurrentSettings finds the checkboxes by scanning StackPanel children of
            // WorkTimeSettingsArea, so the boxes must stay direct children of a StackPanel placed
            // directly in this area.
            WorkTimeSettingsArea.Children.Add(panel);
            WorkTimeSettingsArea.Children.Add(editButton);
        }

        // プレビューの更新
        private void UpdatePreview()
        {
            // Rebuilds the whole preview: reads settings, clears PreviewContent, reloads the shift
            // file and calls one builder. The file is loaded again on every call, so each option
            // change reflects the current file. A null result shows the settings summary instead
            // of a table. Any exception from loading or building, for example an unparsable colour
            // string, replaces the preview with red error text.
            try
            {
                // PreviewContent is null while InitializeComponent is still running, when control
                // events can already call this method.
                if (PreviewContent == null) return;
                var settings = GetCurrentSettings();
                // Cleared before loading, so a failure leaves an empty area that ShowErrorPreview
                // then fills.
                PreviewContent.Children.Clear(); // 新しく表示するたびに初期化

                var shiftData = ShiftDataManager.LoadShiftDataFile(_currentFilePath);
                if (shiftData == null)
                {
                    ShowDefaultPreview(settings);
                    return;
                }

                // Same branching as ExportToExcel_Click, so preview and exported sheet use the
                // same layout.
                if (_isShiftOutputMode)
                {
                    if (_isUserMode) // 利用者モード
                    {
                        ShowUserShiftPreview(shiftData, settings);

                    }
                    else // 職員モード
                    {
                        ShowStaffShiftPreview(shiftData, settings);
                    }
                }
                else
                {
                    ShowWorkTimePreview(shiftData, settings);
                }
                // Runs after a builder because it measures the table just added; the default
                // preview holds no table and is left unchanged.
                AdjustPreviewContentWidth();
            }
            catch (Exception ex)
            {
                ShowErrorPreview($"プレビューの更新中にエラーが発生しました: {ex.Message}");
            }
        }

        /// <summary>
        /// Preselects the print queue whose FullName equals the printer chosen in PrinterComboBox,
        /// searching local and connected queues, and shows the chosen name before opening the
        /// dialog. After the user confirms, padding and single-column layout are set again, and
        /// this page's paper size, orientation and copy count are written to the PrintTicket. Those
        /// ticket assignments come after ShowDialog, so they replace the same values chosen in the
        /// dialog. Cancelling prints nothing.
        /// </summary>
        private void PrintFlowDocument(FlowDocument doc)
        {
            var printDialog = new PrintDialog();
            // The print server and the queue collection are disposed when the method returns.
            using var printServer = new LocalPrintServer();
            using var printQueues = printServer.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });
            var printQueue = printQueues.FirstOrDefault(q => q.FullName == PrinterComboBox.SelectedItem as string);
            if (printQueue != null) printDialog.PrintQueue = printQueue;
            MessageBox.Show($"選択されたプリンタ: {PrinterComboBox.SelectedItem}", "確認");

            if (printDialog.ShowDialog() == true)
            {
                var settings = GetCurrentSettings();
                doc.PagePadding = new Thickness(settings.Margin switch { "狭い" => 25, "広い" => 75, _ => 50 });
                doc.ColumnGap = 0;
                doc.ColumnWidth = double.PositiveInfinity;

                IDocumentPaginatorSource idpSource = doc;

                // 用紙サイズ・向き・部数を印刷設定に反映
                var copies = settings.Copies;
                printDialog.PrintTicket.PageMediaSize = new PageMediaSize(_mediaSize);
                printDialog.PrintTicket.PageOrientation = _orientation;
                // The copies text is parsed only here: "3" prints three copies, while empty or
                // non-numeric text leaves the ticket's copy count as it was.
                if (int.TryParse(copies, out var copyCount)) printDialog.PrintTicket.CopyCount = copyCount;

                // The paginator splits the table into pages using the PageWidth and PageHeight set
                // by Print_Click.
                printDialog.PrintDocument(idpSource.DocumentPaginator, "印刷ドキュメント");
            }
        }

        /// <summary>
        /// Sizes PreviewContent to the table, relying on the tree the builders create: a StackPanel
        /// whose Grid child holds a FlowDocumentScrollViewer. The width is the sum of the table's
        /// column widths plus 100; without a table it is the document's horizontal padding plus
        /// 100. For a one-week user shift table with times shown: 120 + 120 + 7 × 100 = 940, so the
        /// width becomes 1040.
        /// </summary>
        private void AdjustPreviewContentWidth()
        {
            if (PreviewContent == null) return;

            StackPanel rootPanel;
            if (PreviewContent.Children.Count > 0 &&
                (rootPanel = PreviewContent.Children[0] as StackPanel) != null)
            {
                var gridPreview = rootPanel.Children.OfType<Grid>().FirstOrDefault();
                if (gridPreview != null)
                {
                    var scrollViewer = gridPreview.Children.OfType<FlowDocumentScrollViewer>().FirstOrDefault();

                    if (scrollViewer != null && scrollViewer.Document != null)
                    {
                        double width = scrollViewer.Document.PagePadding.Left + scrollViewer.Document.PagePadding.Right + 100;

                        // FlowDocumentからテーブルを取得
                        var table = scrollViewer.Document.Blocks.OfType<Table>().FirstOrDefault();
                        if (table != null)
                        {
                            // Every column in the builders is created with GridUnitType.Pixel, so
                            // Width.Value is a pixel count.
                            width = table.Columns.Sum(c => c.Width.Value) + 100;
                        }

                        PreviewContent.Width = width;
                        // Forces a layout pass so PreviewScrollViewer's extents match the new
                        // width at once.
                        PreviewScrollViewer.UpdateLayout();
                    }
                }
            }
        }

        // 職員名表示用のヘルパーメソッド（利用者モードで使用）
        private string GetStaffNameWithTimeAndMemo(ShiftEntry entry, OutputSettings settings, Boolean isMemoEmpty)
        {
            // 職員が「その他」の場合は、時間表示とタイトル表示を同じに扱う
            if (entry.Staff != null && entry.Staff.StaffID == Employee.InternalOtherStaffId)
            {
                // Entries for the internal "other" staff show their Notes as a title. In this
                // helper the conditional option hides the time just like the never option.
                if (settings.ShowTimeNeverRadio || settings.ShowTimeConditionalRadio)
                {
                    // Empty notes become the placeholder "（タイトルなし）"; both forms end with a line
                    // break.
                    return string.IsNullOrEmpty(entry.Notes)
                        ? "（タイトルなし）\n"
                        : $"{entry.Notes}\n";
                }
                else
                {
                    // With memos shown the "other" text gets a trailing line break; without, it
                    // ends right after the title, as in "09:00～12:00\n（タイトルなし）".
                    if (_isMemoVisible)
                    {
                        return string.IsNullOrEmpty(entry.Notes)
                            ? $"{entry.StartTime}～{entry.EndTime}\n（タイトルなし）\n"
                            : $"{entry.StartTime}～{entry.EndTime}\n{entry.Notes}\n";
                    }
                    else
                    {
                        return string.IsNullOrEmpty(entry.Notes)
                            ? $"{entry.StartTime}～{entry.EndTime}\n（タイトルなし）"
                            : $"{entry.StartTime}～{entry.EndTime}\n{entry.Notes}";
                    }
                }
            }
            else
            {
                // 通常の職員の場合は、時間とタイトルを別々に表示
                string StaffDisplayName;
                // A regular entry must carry a non-null Staff, since DisplayName is read without a
                // check; the resulting NullReferenceException would reach UpdatePreview's catch.
                if (settings.ShowTimeNeverRadio || settings.ShowTimeConditionalRadio)
                {
                    if (_isMemoVisible)
                    {
                        StaffDisplayName = $"{entry.Staff.DisplayName}\n{entry.Notes}";
                    }
                    else
                    {
                        // Without memos the name is followed by an empty second line.
                        StaffDisplayName = $"{entry.Staff.DisplayName}\n";
                    }
                   
                }
                else
                {
                    if (_isMemoVisible)
                    {
                        // With the time shown and memos on, start "09:00", end "12:00", name N and
                        // note M give the three lines "09:00～12:00", "N" and "M".
                        StaffDisplayName = $"{entry.StartTime}～{entry.EndTime}\n{entry.Staff.DisplayName}\n{entry.Notes}";
                    }
                    else
                    {
                        StaffDisplayName = $"{entry.StartTime}～{entry.EndTime}\n{entry.Staff.DisplayName}";
                    }
                }

                return StaffDisplayName;
            }
        }
        /// <summary>
        /// Same text rules as GetStaffNameWithTimeAndMemo except that only the never option hides
        /// the time. ShowUserShiftPreview uses it for entries outside every registered time slot,
        /// whose time-slot column is left blank, so under the conditional option the time appears
        /// in the cell.
        /// </summary>
        private string GetStaffNameWithOtherTimeAndMemo(ShiftEntry entry, OutputSettings settings, Boolean isMemoEmpty)
        {
            // 職員が「その他」の場合は、時間表示とタイトル表示を同じに扱う
            if (entry.Staff != null && entry.Staff.StaffID == Employee.InternalOtherStaffId)
            {
                if (settings.ShowTimeNeverRadio)
                {
                    return string.IsNullOrEmpty(entry.Notes)
                        ? "（タイトルなし）\n"
                        : $"{entry.Notes}\n";
                }
                else
                {
                    // With times shown, the memo flag only adds a trailing line break to the
                    // "other" text.
                    if (_isMemoVisible)
                    {
                        return string.IsNullOrEmpty(entry.Notes)
                            ? $"{entry.StartTime}～{entry.EndTime}\n（タイトルなし）\n"
                            : $"{entry.StartTime}～{entry.EndTime}\n{entry.Notes}\n";
                    }
                    else
                    {
                        return string.IsNullOrEmpty(entry.Notes)
                            ? $"{entry.StartTime}～{entry.EndTime}\n（タイトルなし）"
                            : $"{entry.StartTime}～{entry.EndTime}\n{entry.Notes}";
                    }
                }
            }
            else
            {
                // 通常の職員の場合は、時間とタイトルを別々に表示
                string StaffDisplayName;
                // Regular staff: the conditional option falls through to the time-showing branch
                // here.
                if (settings.ShowTimeNeverRadio)
                {
                    if (_isMemoVisible)
                    {
                        StaffDisplayName = $"{entry.Staff.DisplayName}\n{entry.Notes}";
                    }
                    else
                    {
                        StaffDisplayName = $"{entry.Staff.DisplayName}\n";
                    }
                }
                else
                {
                    if (_isMemoVisible)
                    {
                        StaffDisplayName = $"{entry.StartTime}～{entry.EndTime}\n{entry.Staff.DisplayName}\n{entry.Notes}";
                    }
                    else
                    {
                        StaffDisplayName = $"{entry.StartTime}～{entry.EndTime}\n{entry.Staff.DisplayName}";
                    }
                }

                return StaffDisplayName;
            }
        }
        // 利用者名表示用のヘルパーメソッド（職員モードで使用）
        private string GetUserNameWithTimeAndMemo(ShiftEntry entry, OutputSettings settings, Boolean isMemoEmpty)
        {
            // 利用者が「その他」の場合は、時間表示とタイトル表示を同じに扱う
            if (entry.User != null && entry.User.UserID == User.InternalOtherUserId)
            {
                // For the internal "other" user the notes act as title; the memo flag does not
                // change this text at all.
                if (settings.ShowTimeNeverRadio )
                {
                    return string.IsNullOrEmpty(entry.Notes)
                        ? "（タイトルなし）\n"
                        : $"{entry.Notes}\n";
                }
                else
                {
                    return string.IsNullOrEmpty(entry.Notes)
                        ? $"{entry.StartTime}～{entry.EndTime}\n（タイトルなし）"
                        : $"{entry.StartTime}～{entry.EndTime}\n{entry.Notes}";
                }
            }
            else
            {
                // 通常の利用者の場合は、時間とタイトルを別々に表示
                string userDisplayName;
                // Regular users: only the never option hides the time, so the conditional option
                // shows it. entry.User is read without a null check.
                if (settings.ShowTimeNeverRadio)
                {
                    if (_isMemoVisible)
                    {
                        userDisplayName = $"{entry.User.DisplayName}\n{entry.Notes}";
                    }
                    else
                    {
                        userDisplayName = $"{entry.User.DisplayName}\n";
                    }
                }
                else
                {
                    if (_isMemoVisible)
                    {
                        userDisplayName = $"{entry.StartTime}～{entry.EndTime}\n{entry.User.DisplayName}\n{entry.Notes}";
                    }
                    else
                    {
                        userDisplayName = $"{entry.StartTime}～{entry.EndTime}\n{entry.User.DisplayName}";
                    }
                }

                return userDisplayName;
            }
        }

        // 部分的な色付きの背景を作成するヘルパーメソッド
        private Brush CreatePartialFillBrush(string color, double fillPercentage, Boolean fillAfter)
        {
            // Builds a horizontal brush whose colour switches sharply at fillPercentage percent of
            // the cell width; two stops at the same offset give a hard edge instead of a blend.
            // fillAfter true colours from that point to the right edge, false from the left edge
            // up to it. For 50 with fillAfter true the right half is coloured; for 25 with false
            // the left quarter. A colour string ColorConverter cannot parse throws.
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0.5),
                EndPoint = new Point(1, 0.5),
                MappingMode = BrushMappingMode.RelativeToBoundingBox
            };

            if (fillAfter)
            {
                // 指定位置から後方向に色付き
                brush.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
                // Stop offsets are fractions of the bounding box width, hence the division by 100.
                brush.GradientStops.Add(new GradientStop(Colors.Transparent, fillPercentage / 100));
                brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(color), fillPercentage / 100));
                brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(color), 1));
            }
            else
            {
                // 開始位置から指定位置まで色付き
                brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(color), 0));
                brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(color), fillPercentage / 100));
                brush.GradientStops.Add(new GradientStop(Colors.Transparent, fillPercentage / 100));
                brush.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
            }

            return brush;
        }

        /// <summary>
        /// Builds the work-time table: one row per employee from EmployeeManager, one column per
        /// selected band and a final total. A band cell sums, over the dates the band covers (its
        /// weekday flag on a non-holiday, or any holiday when IncludeHoliday is set), the overlap
        /// of each entry with the band's start and end. The total cell sums each entry's full
        /// duration on every date regardless of bands and weekdays, so it can exceed the sum of the
        /// band cells.
        /// </summary>
        private void ShowWorkTimePreview(ShiftDataFile shiftData, OutputSettings settings)
        {
            var entriesByDate = GetShiftEntriesByDate(shiftData, settings);
            var staffList = EmployeeManager.LoadEmployees();
            var dates = entriesByDate.Keys.OrderBy(d => d).ToList();

            // ルート要素（StackPanel直下にGridを配置）
            var rootPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };

            // 見出しは別途StackPanel内に配置（印刷対象外）
            var titleBlock = new TextBlock
            {
                Text = "勤務時間表 - " + settings.Period,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 15)
            };
            rootPanel.Children.Add(titleBlock);

            var table = new Table
            {
                CellSpacing = 0,
                Margin = new Thickness(0, 0, 0, 30)
            };

            // 列の定義を追加
            table.Columns.Add(new TableColumn { Width = new GridLength(150, GridUnitType.Pixel) }); // 職員名

            // 各勤務時間区分
            foreach (var kvp in settings.WorkTimeSettings)
            {
                if (settings.SelectedWorkTimes.Contains(kvp.Key))
                {
                    // The column, header and body loops all walk WorkTimeSettings in the same
                    // order with the same SelectedWorkTimes filter, so each row has as many cells
                    // as the table has columns.
                    table.Columns.Add(new TableColumn { Width = new GridLength(100, GridUnitType.Pixel) });
                }
            }

            table.Columns.Add(new TableColumn { Width = new GridLength(100, GridUnitType.Pixel) }); // 総労働時間

            var rowGroup = new TableRowGroup();
            table.RowGroups.Add(rowGroup);

            // ヘッダー行
            var headerRow = new TableRow();
            headerRow.Cells.Add(new TableCell(new Paragraph(new Run("職員名")) { TextAlignment = TextAlignment.Center, LineHeight = _rowHeight, Background = Brushes.LightGray }));

            foreach (var kvp in settings.WorkTimeSettings)
            {
                if (settings.SelectedWorkTimes.Contains(kvp.Key))
                {
                    headerRow.Cells.Add(new TableCell(new Paragraph(new Run(kvp.Value.Name)) { TextAlignment = TextAlignment.Center, LineHeight = _rowHeight, Background = Brushes.LightGray }));
                }
            }
            headerRow.Cells.Add(new TableCell(new Paragraph(new Run("総労働時間")) { TextAlignment = TextAlignment.Center, LineHeight = _rowHeight, Background = Brushes.LightGray }));
            

            // すべてのセルに罫線を設定
            foreach (var cell in headerRow.Cells)
            {
                // 右端の列以外の上下左右に罫線
                cell.BorderBrush = Brushes.Black;
                // Header cells draw left, top and bottom lines and the last one adds the right;
                // with CellSpacing 0 adjacent cells never double a line.
                cell.BorderThickness = new Thickness(1, 1, 0, 1);
            }
            // 右端の列には右側にも罫線
            headerRow.Cells.Last().BorderThickness = new Thickness(1, 1, 1, 1);
            rowGroup.Rows.Add(headerRow);

            // Every employee gets a row, including ones with no entries in the range.
            foreach (var staff in staffList)
            {
                var staffRow = new TableRow();
                staffRow.Cells.Add(new TableCell(new Paragraph(new Run(staff.DisplayName)) { LineHeight = _rowHeight }));

                // 勤務時間区分ごとの時間を計算して追加
                foreach (var kvp in settings.WorkTimeSettings)
                {
                    if (!settings.SelectedWorkTimes.Contains(kvp.Key)) continue;

                    var workTime = kvp.Value;
                    // Times[0] is the band's start and Times[1] its end, both as times of one day.
                    TimeSpan startTime = workTime.Times[0];
                    TimeSpan endTime = workTime.Times[1];
                    double totalHours = 0;


                    foreach (var date in dates)
                    {
                        // DayOfWeek casts to Sunday 0 through Saturday 6, so workTime.DayOfWeek
                        // must hold seven flags in that order.
                        var dayOfWeek = (int)date.DayOfWeek;
                        var isHoliday = IsHoliday(date);

                        // A holiday counts only through IncludeHoliday: a Monday holiday is
                        // skipped by a band flagged for Mondays unless IncludeHoliday is set.
                        // IsHoliday recognises fixed month-day dates and certain Mondays only.
                        if ((workTime.DayOfWeek[dayOfWeek] && !isHoliday) ||
                            (isHoliday && workTime.IncludeHoliday))
                        {
                            var entries = entriesByDate[date]
                                .Where(e => e.Staff?.StaffID == staff.StaffID)
                                .ToList();

                            foreach (var entry in entries)
                            {
                                // Entries whose start or end does not parse as a TimeSpan are
                                // skipped without notice.
                                if (TimeSpan.TryParse(entry.StartTime, out var entryStart) &&
                                    TimeSpan.TryParse(entry.EndTime, out var entryEnd))
                                {
                                    // An entry ending before it starts crosses midnight: 22:00 to
                                    // 02:00 becomes 22:00 to 26:00 in TimeSpan terms.
                                    if (entryEnd < entryStart) entryEnd = entryEnd.Add(TimeSpan.FromDays(1));

                                    // 勤務時間帯と重なる部分だけを集計
                                    var overlap = (entryEnd < endTime ? entryEnd : endTime) - (entryStart > startTime ? entryStart : startTime);

                                    // The overlap is the earlier end minus the later start: band
                                    // 09:00–17:00 and entry 08:00–12:00 give 12:00 − 09:00 = 3
                                    // hours; entry 22:00–26:00 against band 18:00–23:00 gives 1
                                    // hour. Zero or negative means no overlap and adds nothing.
                                    if (overlap > TimeSpan.Zero)
                                    {
                                        totalHours += overlap.TotalHours;
                                    }
                                }
                            }
                        }
                    }

                    // One decimal place: 8 hours prints "8.0時間", 7.5 prints "7.5時間".
                    staffRow.Cells.Add(new TableCell(new Paragraph(new Run($"{totalHours:0.0}時間")) { TextAlignment = TextAlignment.Center, LineHeight = _rowHeight }));
                }

                // 総時間集計
                double total = 0;
                // The total repeats the entry scan without band or weekday filters.
                foreach (var date in dates)
                {
                    var entries = entriesByDate[date]
                        .Where(e => e.Staff?.StaffID == staff.StaffID)
                        .ToList();

                    foreach (var entry in entries)
                    {
                        if (TimeSpan.TryParse(entry.StartTime, out var entryStart) &&
                            TimeSpan.TryParse(entry.EndTime, out var entryEnd))
                        {
                            if (entryEnd < entryStart) entryEnd = entryEnd.Add(TimeSpan.FromDays(1));
                            // The full duration counts, so an entry from 22:00 to 02:00 adds 4
                            // hours.
                            total += (entryEnd - entryStart).TotalHours;
                        }
                    }
                }

                staffRow.Cells.Add(new TableCell(new Paragraph(new Run($"{total:0.0}時間"))
                {
                    TextAlignment = TextAlignment.Center,
                    LineHeight = _rowHeight,
                    FontWeight = FontWeights.Bold
                }));

                // すべてのセルに罫線を設定
                foreach (var cell in staffRow.Cells)
                {
                    // 右端の列以外は左と下に罫線
                    cell.BorderBrush = Brushes.Black;
                    // Body rows draw only left and bottom lines; the header row above supplies the
                    // top edge.
                    cell.BorderThickness = new Thickness(1, 0, 0, 1);
                }
                // 右端の列には右側にも罫線
                staffRow.Cells.Last().BorderThickness = new Thickness(1, 0, 1, 1);

                rowGroup.Rows.Add(staffRow);
            }


            // This Grid-in-StackPanel nesting is what AdjustPreviewContentWidth searches for;
            // changing it stops the width adjustment.
            var gridPreview = new Grid();
            var scrollViewer = new FlowDocumentScrollViewer
            {
                Document = new FlowDocument
                {
                    PagePadding = new Thickness(50),
                    ColumnGap = 0,
                    ColumnWidth = double.PositiveInfinity,
                    FontFamily = new FontFamily("Meiryo UI"),
                    FontSize = 12
                },
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
            };

            scrollViewer.Document.Blocks.Add(table);
            _currentFlowDocument = scrollViewer.Document; // 印刷用に保存
            gridPreview.Children.Clear();
            gridPreview.Children.Add(scrollViewer);

            // The title TextBlock stays outside the FlowDocument, so only the table reaches the
            // printer.
            rootPanel.Children.Add(gridPreview);
            PreviewContent.Children.Add(rootPanel);
        }

        // 休日判定関数
        private bool IsHoliday(DateTime date)
        {
            // 国民の祝日を月日で判定（振替休日は判定しない）

            // 元日（1月1日）
            if (date.Month == 1 && date.Day == 1)
                return true;

            // 成人の日（1月第2月曜日）
            if (date.Month == 1 && date.DayOfWeek == DayOfWeek.Monday && (date.Day >= 8 && date.Day <= 14))
                return true;

            // 建国記念の日（2月11日）
            if (date.Month == 2 && date.Day == 11)
                return true;

            // 天皇誕生日（2月23日）
            if (date.Month == 2 && date.Day == 23)
                return true;

            // 春分の日（3月20日）（2025年の日付のみ）
            // 天文学的に計算が必要であるため、ここでは固定値を使用
            if (date.Month == 3 && date.Day == 20)
                return true;
                        
            // 昭和の日（4月29日）
            if (date.Month == 4 && date.Day == 29)
                return true;

            // 憲法記念日（5月3日）
            if (date.Month == 5 && date.Day == 3)
                return true;

            // みどりの日（5月4日）
            if (date.Month == 5 && date.Day == 4)
                return true;

            // こどもの日（5月5日）
            if (date.Month == 5 && date.Day == 5)
                return true;

            // 海の日（7月第3月曜日）
            if (date.Month == 7 && date.DayOfWeek == DayOfWeek.Monday && (date.Day >= 15 && date.Day <= 21))
                return true;

            // 山の日（8月11日）
            if (date.Month == 8 && date.Day == 11)
                return true;

            // 敬老の日（9月第3月曜日）
            if (date.Month == 9 && date.DayOfWeek == DayOfWeek.Monday && (date.Day >= 15 && date.Day <= 21))
                return true;

            // 秋分の日（9月23日）（2025年の日付のみ）
            if (date.Month == 9 && date.Day == 23)
                return true;

            // スポーツの日（旧・体育の日、10月第2月曜日）
            if (date.Month == 10 && date.DayOfWeek == DayOfWeek.Monday && (date.Day >= 8 && date.Day <= 14))
                return true;

            // 文化の日（11月3日）
            if (date.Month == 11 && date.Day == 3)
                return true;

            // 勤労感謝の日（11月23日）
            if (date.Month == 11 && date.Day == 23)
                return true;

            // それ以外は平日
            return false;
        }

        /// <summary>
        /// Builds the user shift table: a name column, a time-slot column and one _minColumnWidth
        /// column per date, plus a 20-pixel separator and 24 hour columns of 30 pixels when the
        /// range is "日", there is exactly one date and the timeline is on. Each user becomes blocks
        /// of rows: one per registered time slot, holding entries whose start and end equal the
        /// slot's, then one for the user's other entries; users without slots get a single block of
        /// all their entries. Row k of a block shows the k-th entry of each date, so a block is as
        /// tall as its busiest date.
        /// </summary>
        private void ShowUserShiftPreview(ShiftDataFile shiftData, OutputSettings settings)
        {
            var entriesByDate = GetShiftEntriesByDate(shiftData, settings);
            var users = UserManager.LoadUsers();
            var dates = entriesByDate.Keys.OrderBy(d => d).ToList();

            var rootPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };

            var titleBlock = new TextBlock
            {
                Text = "利用者シフト表 - " + settings.Period,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 15)
            };
            rootPanel.Children.Add(titleBlock);

            var table = new Table
            {
                CellSpacing = 0,
                Margin = new Thickness(0, 0, 0, 30)
            };

            table.Columns.Add(new TableColumn { Width = new GridLength(120, GridUnitType.Pixel) }); // 利用者名列
            table.Columns.Add(new TableColumn { Width = new GridLength(120, GridUnitType.Pixel) }); // 時間帯列

            foreach (var date in dates)
            {
                // _minColumnWidth was set by the GetCurrentSettings call in UpdatePreview just
                // before this builder ran.
                table.Columns.Add(new TableColumn { Width = new GridLength(_minColumnWidth, GridUnitType.Pixel) });
            }

            // Every timeline step repeats this three-part test; it must stay identical in each
            // place so column definitions, header cells and row cells line up.
            if ((settings.RangeType == "日") && dates.Count == 1 && _isTimeLineVisible)
            {
                // タイムライン表示用の区切り列と0～23時の列
                table.Columns.Add(new TableColumn { Width = new GridLength(20, GridUnitType.Pixel) }); // 区切り列
                for (int i = 0; i < 24; i++)
                {
                    table.Columns.Add(new TableColumn { Width = new GridLength(30, GridUnitType.Pixel) }); // 24列の時間帯列
                }
            }

            var rowGroup = new TableRowGroup();
            table.RowGroups.Add(rowGroup);

            var headerRow = new TableRow();
            headerRow.Cells.Add(new TableCell(new Paragraph(new Run("利用者名")) { TextAlignment = TextAlignment.Center, LineHeight = _rowHeight, Background = Brushes.LightGray }));
            headerRow.Cells.Add(new TableCell(new Paragraph(new Run("時間帯")) { TextAlignment = TextAlignment.Center, LineHeight = _rowHeight, Background = Brushes.LightGray }));
            foreach (var date in dates)
            {
                headerRow.Cells.Add(new TableCell(new Paragraph(new Run(date.ToString("MM/dd"))) { TextAlignment = TextAlignment.Center, LineHeight = _rowHeight, Background = Brushes.LightGray }));
            }

            if ((settings.RangeType == "日") && dates.Count == 1 && _isTimeLineVisible)
            {
                // タイムライン表示用の区切り列と0～23時の見出し
                headerRow.Cells.Add(new TableCell(new Paragraph(new Run("")) { TextAlignment = TextAlignment.Center, LineHeight = _rowHeight, Background = Brushes.Transparent }));
                for (int i = 0; i < 24; i++)
                {
                    headerRow.Cells.Add(new TableCell(new Paragraph(new Run($"{i}")) { TextAlignment = TextAlignment.Center, LineHeight = _rowHeight, Background = Brushes.LightGray})); // 24列の時間帯列
                }
            }

            // すべてのセルに罫線を設定
            foreach (var cell in headerRow.Cells)
            {
                // 右端の列以外の上下左右に罫線
                cell.BorderBrush = Brushes.Black;
                cell.BorderThickness = new Thickness(1, 1, 0, 1);
            }
            if ((settings.RangeType == "日") && dates.Count == 1 && _isTimeLineVisible)
            {
                // With one date the cells are name (0), time slot (1), the date (2) and the
                // separator (3); the condition above guarantees that index 3 is the separator.
                headerRow.Cells.ElementAt(3).BorderThickness = new Thickness(1, 0, 0, 0); // 区切り列は左側のみ罫線
                headerRow.Cells.ElementAt(3).Background = Brushes.Transparent; // 区切り列は背景なし
            }
            // 右端の列には右側にも罫線
            headerRow.Cells.Last().BorderThickness = new Thickness(1, 1, 1, 1);

            rowGroup.Rows.Add(headerRow);

            foreach (var user in users)
            {
                // Set to false after the first slot block, so the user's name appears once, on the
                // first row of the first slot.
                var isFirstTimeSlot = true;

                // タイムスロットが登録され、1件以上存在する場合
                if (user.TimeSlots != null && user.TimeSlots.Any())
                {
                    foreach (var timeSlot in user.TimeSlots)
                    {
                        var entriesForTimeSlot = new Dictionary<DateTime, List<ShiftEntry>>();
                        // Starting at 1 keeps one row for a slot with no entries on any date, so
                        // every registered slot is listed.
                        int timeSlotRowCount = 1;

                        // この時間帯の各日付の行数を把握する
                        foreach (var date in dates)
                        {
                            // Matching compares parsed TimeSpans, so "9:00" and "09:00" both match
                            // a 09:00 slot, while an entry 09:00–12:30 does not match a
                            // 09:00–12:00 slot and moves to the block of other entries. Entries
                            // with unparsable times never match a slot.
                            var entries = entriesByDate[date]
                                .Where(e => e.User?.UserID == user.UserID &&
                                    TimeSpan.TryParse(e.StartTime, out var start) &&
                                    TimeSpan.TryParse(e.EndTime, out var end) &&
                                    start == timeSlot.StartTime &&
                                    end == timeSlot.EndTime)
                                .ToList();

                            entriesForTimeSlot[date] = entries;

                            if (entries.Count > timeSlotRowCount)
                            {
                                timeSlotRowCount = entries.Count;
                            }
                        }

                        // この時間帯の行を追加
                        for (int rowIdx = 0; rowIdx < timeSlotRowCount; rowIdx++)
                        {
                            var timeSlotRow = new TableRow();
                            // The memo test spans the whole row across all dates, because one line
                            // height is chosen for every cell of the row.
                            bool hasMemo = false;

                            // メモかどうかの判別
                            foreach (var date in dates)
                            {
                                var entries = entriesForTimeSlot[date];
                                var entry = rowIdx < entries.Count ? entries[rowIdx] : null;

                                if (!string.IsNullOrEmpty(entry?.Notes))
                                    hasMemo = true;
                            }

                            // Cell text usually stacks two or more lines, so half height is the
                            // default. When times are hidden (never or conditional), the block has
                            // more than one row and no cell of this row has a memo, the row gets
                            // the full 40. The name cell is filled only on row 0 of the first
                            // slot, and the slot label only on row 0 of each slot.
                            var itemLineHeight = _rowHeightHalf;
                            // 時間を表示しない設定で複数行かつメモがない場合は行の高さを広げる

                            if ((settings.ShowTimeNeverRadio || settings.ShowTimeConditionalRadio) && timeSlotRowCount > 1 && !hasMemo)
                            {
                                itemLineHeight = _rowHeight;
                            }

                            // 利用者名列は最初の時間帯の最初の行のみに表示
                            timeSlotRow.Cells.Add(new TableCell(new Paragraph(new Run(rowIdx == 0 && isFirstTimeSlot ? user.DisplayName : "")) { LineHeight = itemLineHeight }));

                            // 時間帯列（時間帯表示）
                            timeSlotRow.Cells.Add(new TableCell(new Paragraph(new Run(rowIdx == 0 ? $"{timeSlot.StartTime:hh\\:mm}～{timeSlot.EndTime:hh\\:mm}" : ""))) { LineHeight = itemLineHeight });

                            // 各日付のセル
                            foreach (var date in dates)
                            {
                                var entries = entriesForTimeSlot[date];
                                var entry = rowIdx < entries.Count ? entries[rowIdx] : null;

                                // An occupied cell shows 〇 or the staff text on
                                // entry.ActualStaffColor; an empty one stays transparent. The
                                // colour goes through ColorConverter, so a string it cannot parse
                                // turns the whole preview into the error text. Zero padding lets
                                // the colour reach the cell edges.
                                timeSlotRow.Cells.Add(new TableCell(new Paragraph(new Run(entry != null ?
                                    (_showMarkOnly ? "〇" : GetStaffNameWithTimeAndMemo(entry, settings, String.IsNullOrEmpty(entry.Notes) && hasMemo)) : ""))
                                { TextAlignment = TextAlignment.Center, Background = entry != null ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(entry.ActualStaffColor)) : Brushes.Transparent, LineHeight = itemLineHeight, Padding = new Thickness(0) }));
                            }

                            if ((settings.RangeType == "日") && dates.Count == 1 && rowIdx < timeSlotRowCount && _isTimeLineVisible)
                            {
                                // タイムライン（0～23時）のセル
                                var date = dates[0];
                                var entries = entriesForTimeSlot[date];
                                // The timeline uses the single date, and rowIdx picks the same
                                // entry as this row's date cell.
                                var entry = rowIdx < entries.Count ? entries[rowIdx] : null;
                                timeSlotRow.Cells.Add(new TableCell(new Paragraph(new Run("")) { LineHeight = itemLineHeight }));
                                for (int i = 0; i < 24; i++)
                                {
                                    var cell = new TableCell(new Paragraph(new Run("")) { LineHeight = itemLineHeight, Padding = new Thickness(0) });

                                    if (entry != null)
                                    {
                                        if (TimeSpan.TryParse(entry.StartTime, out var entryStart) &&
                                            TimeSpan.TryParse(entry.EndTime, out var entryEnd))
                                        {
                                            double startHour = entryStart.TotalHours;
                                            double endHour = entryEnd.TotalHours;
                                            // Hours are decimal: 09:30 gives 9.5, 12:15 gives
                                            // 12.25.
                                            bool startsMidHour = entryStart.Minutes > 0;
                                            // 開始時刻を含む時間帯は部分的に色付け
                                            if ((i < startHour) && (i + 1 > startHour))
                                            {
                                                // Only a start inside an hour passes this test: for
                                                // 9.5, cell i = 9 gets cellFill 50, and since
                                                // startsMidHour is true the colour lies after the
                                                // split. A whole-hour start such as 9.0 fails for
                                                // every integer i and its hour is filled fully by
                                                // the next branch.
                                                var cellFill = (startHour - i) * 100;
                                                cell.Background = CreatePartialFillBrush(entry.ActualStaffColor, cellFill, startsMidHour);
                                            }
                                            // 開始から終了までの時間帯はフルカラー
                                            else if (i >= Math.Floor(startHour) && i < Math.Floor(endHour))
                                            {
                                                // Full colour from the floor of the start up to the
                                                // hour before the floor of the end: 09:30–12:15
                                                // fills cells 10 and 11, cell 9 having taken the
                                                // first branch.
                                                cell.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(entry.ActualStaffColor));
                                            }
                                            // 終了時刻を含む時間帯は部分的に色付け
                                            else if (i == Math.Floor(endHour) && endHour > i)
                                            {
                                                // The end hour is coloured from the left: for 12.25
                                                // cell 12 gets its first 25 %. An end on a whole
                                                // hour such as 12.0 fails endHour > i, so cell 12
                                                // stays empty.
                                                var cellFill = (endHour - i) * 100;
                                                cell.Background = CreatePartialFillBrush(entry.ActualStaffColor, cellFill, false);
                                            }
                                        }
                                    }

                                    cell.BorderBrush = Brushes.Black;
                                    // Hour cells are given only a right line here, but the row
                                    // border pass below overwrites every cell's thickness, these
                                    // included.
                                    cell.BorderThickness = new Thickness(0, 0, 1, 0); // 右側に罫線

                                    timeSlotRow.Cells.Add(cell);
                                }
                            }

                            // A row that is not the last of its block draws only left lines, so
                            // each date reads as one tall cell across the block; the last row adds
                            // a bottom line. The last cell always adds a right line.
                            if (timeSlotRowCount > rowIdx + 1)
                            {
                                foreach (var cell in timeSlotRow.Cells)
                                {
                                    cell.BorderBrush = Brushes.Black;
                                    cell.BorderThickness = new Thickness(1, 0, 0, 0); // 途中の行は左側のみ罫線
                                }
                                // The separator keeps only its left line; index 3 is correct
                                // because the condition guarantees one date.
                                if ((settings.RangeType == "日") && dates.Count == 1 && _isTimeLineVisible)
                                timeSlotRow.Cells.ElementAt(3).BorderThickness = new Thickness(1, 0, 0, 0); // タイムラインの列
                                // 右端の列には右側にも罫線
                                timeSlotRow.Cells.Last().BorderThickness = new Thickness(1, 0, 1, 0);
                            }
                            else
                            {
                                foreach (var cell in timeSlotRow.Cells)
                                {
                                    cell.BorderBrush = Brushes.Black;
                                    cell.BorderThickness = new Thickness(1, 0, 0, 1); // 最終行は左と下に罫線
                                }
                                if ((settings.RangeType == "日") && dates.Count == 1 && _isTimeLineVisible)
                                    timeSlotRow.Cells.ElementAt(3).BorderThickness = new Thickness(1, 0, 0, 0); // タイムラインの列
                                // 右端の列には右側にも罫線
                                timeSlotRow.Cells.Last().BorderThickness = new Thickness(1, 0, 1, 1);
                            }

                            // Inside slot blocks the name column never gets a bottom line, even on
                            // a block's last row, so a user's name cell looks merged over all of
                            // that user's slot blocks.
                            var firstCell = timeSlotRow.Cells.First();
                            firstCell.BorderThickness = new Thickness(1, 0, 0, 0);
                            rowGroup.Rows.Add(timeSlotRow);
                        }

                        isFirstTimeSlot = false;
                    }

                    // 登録済みの時間帯に該当しないエントリー
                    var entriesForUserWithNoTimeSlot = new Dictionary<DateTime, List<ShiftEntry>>();
                    // Starting at 1 always adds at least one "other" row for a user with slots,
                    // even when every entry matched a slot.
                    int maxRowsForNoTimeSlot = 1;

                    foreach (var date in dates)
                    {
                        // An entry lands here when no slot has the same start and end; entries
                        // with unparsable times land here too, because the Any test then fails for
                        // every slot.
                        var entries = entriesByDate[date]
                            .Where(e => e.User?.UserID == user.UserID &&
                                   !user.TimeSlots.Any(ts =>
                                       TimeSpan.TryParse(e.StartTime, out var start) &&
                                       TimeSpan.TryParse(e.EndTime, out var end) &&
                                       start == ts.StartTime &&
                                       end == ts.EndTime))
                            .ToList();

                        entriesForUserWithNoTimeSlot[date] = entries;
                        if (entries.Count > maxRowsForNoTimeSlot)
                        {
                            maxRowsForNoTimeSlot = entries.Count;
                        }
                    }

                    for (int rowIndex = 0; rowIndex < maxRowsForNoTimeSlot; rowIndex++)
                    {
                        var row = new TableRow();
                        bool hasMemo = false;

                        //メモかどうかの判別
                        foreach (var date in dates)
                        {
                            var entries = entriesForUserWithNoTimeSlot[date];
                            var entry = rowIndex < entries.Count ? entries[rowIndex] : null;

                            if (!string.IsNullOrEmpty(entry?.Notes))
                                hasMemo = true;
                        }

                        // Unlike the slot blocks, only the never option widens rows here, because
                        // GetStaffNameWithOtherTimeAndMemo still shows times under the conditional
                        // option.
                        var itemLineHeight = _rowHeightHalf;
                        // 時間を表示しない設定で複数行かつメモがない場合は行の高さを広げる
                        if (settings.ShowTimeNeverRadio && maxRowsForNoTimeSlot > 1 && !hasMemo)
                        {
                            itemLineHeight = _rowHeight;
                        }

                        // 利用者名列は空欄
                        row.Cells.Add(new TableCell(new Paragraph(new Run(""))) { LineHeight = itemLineHeight });

                        // 時間帯列は空欄
                        row.Cells.Add(new TableCell(new Paragraph(new Run(""))) { LineHeight = itemLineHeight });


                        // 各日付のセル
                        foreach (var date in dates)
                        {
                            var entries = entriesForUserWithNoTimeSlot[date];
                            var entry = rowIndex < entries.Count ? entries[rowIndex] : null;

                            // Text comes from GetStaffNameWithOtherTimeAndMemo; colour, padding
                            // and line height follow the slot rows.
                            row.Cells.Add(new TableCell(new Paragraph(new Run(entry != null ?
                                (_showMarkOnly ? "〇" : GetStaffNameWithOtherTimeAndMemo(entry, settings, String.IsNullOrEmpty(entry.Notes) && hasMemo)) : ""))
                            { TextAlignment = TextAlignment.Center, Background = entry != null ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(entry.ActualStaffColor)) : Brushes.Transparent, LineHeight = itemLineHeight, Padding = new Thickness(0) }));
                        }
                        // Same hour-cell rules as the slot rows.
                        if ((settings.RangeType == "日") && dates.Count == 1 && rowIndex < maxRowsForNoTimeSlot && _isTimeLineVisible)
                        {
                            // タイムライン（0～23時）のセル
                            var date = dates[0];
                            var entries = entriesForUserWithNoTimeSlot[date];
                            var entry = rowIndex < entries.Count ? entries[rowIndex] : null;
                            row.Cells.Add(new TableCell(new Paragraph(new Run("")) { LineHeight = itemLineHeight }));
                            for (int i = 0; i < 24; i++)
                            {
                                var cell = new TableCell(new Paragraph(new Run("")) { LineHeight = itemLineHeight, Padding = new Thickness(0) });

                                if (entry != null)
                                {
                                    if (TimeSpan.TryParse(entry.StartTime, out var entryStart) &&
                                        TimeSpan.TryParse(entry.EndTime, out var entryEnd))
                                    {
                                        double startHour = entryStart.TotalHours;
                                        double endHour = entryEnd.TotalHours;
                                        bool startsMidHour = entryStart.Minutes > 0;
                                        // 開始時刻を含む時間帯は部分的に色付け
                                        if ((i < startHour) && (i + 1 > startHour))
                                        {
                                            var cellFill = (startHour - i) * 100;
                                            cell.Background = CreatePartialFillBrush(entry.ActualStaffColor, cellFill, startsMidHour);
                                        }
                                        // 開始から終了までの時間帯はフルカラー
                                        else if (i >= Math.Floor(startHour) && i < Math.Floor(endHour))
                                        {
                                            cell.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(entry.ActualStaffColor));
                                        }
                                        // 終了時刻を含む時間帯は部分的に色付け
                                        else if (i == Math.Floor(endHour) && endHour > i)
                                        {
                                            var cellFill = (endHour - i) * 100;
                                            cell.Background = CreatePartialFillBrush(entry.ActualStaffColor, cellFill, false);
                                        }
                                    }
                                }

                                cell.BorderBrush = Brushes.Black;
                                cell.BorderThickness = new Thickness(0, 0, 1, 0); // 右側に罫線

                                row.Cells.Add(cell);
                            }
                        }


                        // Same border scheme as the slot rows, but here the first column keeps its
                        // bottom line on the block's last row.
                        if (maxRowsForNoTimeSlot > rowIndex + 1)
                        {
                            foreach (var cell in row.Cells)
                            {
                                cell.BorderBrush = Brushes.Black;
                                cell.BorderThickness = new Thickness(1, 0, 0, 0); // 途中の行は左側のみ罫線
                            }
                            if ((settings.RangeType == "日") && dates.Count == 1 && _isTimeLineVisible)
                                row.Cells.ElementAt(3).BorderThickness = new Thickness(1, 0, 0, 0); // タイムラインの列
                            // 右端の列には右側にも罫線
                            row.Cells.Last().BorderThickness = new Thickness(1, 0, 1, 0);
                        }
                        else
                        {
                            foreach (var cell in row.Cells)
                            {
                                cell.BorderBrush = Brushes.Black;
                                cell.BorderThickness = new Thickness(1, 0, 0, 1); // 最終行は左と下に罫線
                            }
                            if ((settings.RangeType == "日") && dates.Count == 1 && _isTimeLineVisible)
                            row.Cells.ElementAt(3).BorderThickness = new Thickness(1, 0, 0, 0); // タイムラインの列
                            // 右端の列には右側にも罫線
                            row.Cells.Last().BorderThickness = new Thickness(1, 0, 1, 1);
                        }

                        rowGroup.Rows.Add(row);
                    }
                }
                else
                {
                    // タイムスロットがない場合は、エントリーごとに行を作成
                    var entriesForUser = new Dictionary<DateTime, List<ShiftEntry>>();
                    // One block holds all of the user's entries; starting at 1 gives a user with
                    // no entries an empty row under the name.
                    int maxRows = 1;

                    // 各日付で最大行数を計算
                    foreach (var date in dates)
                    {
                        var entries = entriesByDate[date]
                            .Where(e => e.User?.UserID == user.UserID)
                            .ToList();

                        entriesForUser[date] = entries;

                        if (entries.Count > maxRows)
                        {
                            maxRows = entries.Count;
                        }
                    }

                    // 行数分の行を作成
                    for (int rowIndex = 0; rowIndex < maxRows; rowIndex++)
                    {
                        var row = new TableRow();
                        bool hasMemo = false;

                        // メモかどうかの判別
                        foreach (var date in dates)
                        {
                            var entries = entriesForUser[date];
                            var entry = rowIndex < entries.Count ? entries[rowIndex] : null;

                            if (!string.IsNullOrEmpty(entry?.Notes))
                                hasMemo = true;
                        }

                        // Both the never and conditional options widen multi-row blocks without
                        // memos, as in the slot blocks.
                        var itemLineHeight = _rowHeightHalf;
                        // 時間を表示しない設定で複数行かつメモがない場合は行の高さを広げる
                        if ((settings.ShowTimeNeverRadio || settings.ShowTimeConditionalRadio) && maxRows > 1 && !hasMemo)
                        {
                            itemLineHeight = _rowHeight;
                        }

                        // 利用者名列は最初の行のみに表示
                        row.Cells.Add(new TableCell(new Paragraph(new Run(rowIndex == 0 ? user.DisplayName : "")) { LineHeight = itemLineHeight }));

                        // 時間帯列は空欄
                        row.Cells.Add(new TableCell(new Paragraph(new Run("")) { LineHeight = itemLineHeight }));

                        // 各日付のセル
                        foreach (var date in dates)
                        {
                            var entries = entriesForUser[date];
                            var entry = rowIndex < entries.Count ? entries[rowIndex] : null;

                            // Text comes from GetStaffNameWithTimeAndMemo, so the conditional
                            // option hides times in these rows too.
                            row.Cells.Add(new TableCell(new Paragraph(new Run(entry != null ?
                                (_showMarkOnly ? "〇" : GetStaffNameWithTimeAndMemo(entry, settings, String.IsNullOrEmpty(entry.Notes) && hasMemo)) : ""))
                            { TextAlignment = TextAlignment.Center, Background = entry != null ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(entry.ActualStaffColor)) : Brushes.Transparent, LineHeight = itemLineHeight, Padding = new Thickness(0) }));
                        }
                        if ((settings.RangeType == "日") && dates.Count == 1 && rowIndex < maxRows && _isTimeLineVisible)
                        {
                            // タイムライン（0～23時）のセル
                            var date = dates[0];
                            var entries = entriesForUser[date];
                            var entry = rowIndex < entries.Count ? entries[rowIndex] : null;
                            // Same hour-cell rules as the slot rows.
                            row.Cells.Add(new TableCell(new Paragraph(new Run("")) { LineHeight = itemLineHeight }));
                            for (int i = 0; i < 24; i++)
                            {
                                var cell = new TableCell(new Paragraph(new Run("")) { LineHeight = itemLineHeight, Padding = new Thickness(0) });

                                if (entry != null)
                                {
                                    if (TimeSpan.TryParse(entry.StartTime, out var entryStart) &&
                                        TimeSpan.TryParse(entry.EndTime, out var entryEnd))
                                    {
                                        double startHour = entryStart.TotalHours;
                                        double endHour = entryEnd.TotalHours;
                                        bool startsMidHour = entryStart.Minutes > 0;
                                        // 開始時刻を含む時間帯は部分的に色付け
                                        if ((i < startHour) && (i + 1 > startHour))
                                        {
                                            var cellFill = (startHour - i) * 100;
                                            cell.Background = CreatePartialFillBrush(entry.ActualStaffColor, cellFill, startsMidHour);
                                        }
                                        // 開始から終了までの時間帯はフルカラー
                                        else if (i >= Math.Floor(startHour) && i < Math.Floor(endHour))
                                        {
                                            cell.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(entry.ActualStaffColor));
                                        }
                                        // 終了時刻を含む時間帯は部分的に色付け
                                        else if (i == Math.Floor(endHour) && endHour > i)
                                        {
                                            var cellFill = (endHour - i) * 100;
                                            cell.Background = CreatePartialFillBrush(entry.ActualStaffColor, cellFill, false);
                                        }
                                    }
                                }

                                cell.BorderBrush = Brushes.Black;
                                cell.BorderThickness = new Thickness(0, 0, 1, 0); // 右側に罫線

                                row.Cells.Add(cell);
                            }
                        }

                        if (maxRows > rowIndex + 1)
                        {
                            foreach (var cell in row.Cells)
                            {
                                cell.BorderBrush = Brushes.Black;
                                cell.BorderThickness = new Thickness(1, 0, 0, 0); // 途中の行は左側のみ罫線
                            }
                            if ((settings.RangeType == "日") && dates.Count == 1 && _isTimeLineVisible)
                                row.Cells.ElementAt(3).BorderThickness = new Thickness(1, 0, 0, 0); // タイムラインの列
                            // 右端の列には右側にも罫線
                            row.Cells.Last().BorderThickness = new Thickness(1, 0, 1, 0);
                        }
                        else
                        {
                            foreach (var cell in row.Cells)
                            {
                                cell.BorderBrush = Brushes.Black;
                                cell.BorderThickness = new Thickness(1, 0, 0, 1); // 最終行は左と下に罫線
                            }
                            if ((settings.RangeType == "日") && dates.Count == 1 && _isTimeLineVisible)
                                row.Cells.ElementAt(3).BorderThickness = new Thickness(1, 0, 0, 0); // タイムラインの列
                            // 右端の列には右側にも罫線
                            row.Cells.Last().BorderThickness = new Thickness(1, 0, 1, 1);
                        }

                        // 1列目が空欄なら下側の罫線を消しておく
                        var firstCell = row.Cells.First();
                        // Rows whose name cell is empty, which is every row after the first, lose
                        // the first column's bottom line; the first row has a bottom line only
                        // when the block is a single row.
                        var firstBlock = firstCell.Blocks.FirstBlock as Paragraph;
                        if (firstBlock?.Inlines.FirstInline is Run firstBlockRun && string.IsNullOrEmpty(firstBlockRun.Text))
                        {
                            firstCell.BorderThickness = new Thickness(1, 0, 0, 0);
                        }
                        // The time-slot column gets left and bottom lines on every row, so its
                        // empty cells are divided row by row while the date columns are not.
                        row.Cells.ElementAt(1).BorderThickness = new Thickness(1, 0, 0, 1);
                        rowGroup.Rows.Add(row);
                    }
                }
            }


            // The document-level LineHeight of 40 applies to any paragraph that sets none; the
            // table cells set their own.
            var gridPreview = new Grid();
            var scrollViewer = new FlowDocumentScrollViewer
            {
                Document = new FlowDocument
                {
                    PagePadding = new Thickness(50),
                    ColumnGap = 0,
                    ColumnWidth = double.PositiveInfinity,
                    FontFamily = new FontFamily("Meiryo UI"),
                    FontSize = 12,
                    LineHeight = _rowHeight
                },
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
            };

            scrollViewer.Document.Blocks.Add(table);
            _currentFlowDocument = scrollViewer.Document; // 印刷用に保存
            gridPreview.Children.Clear();
            gridPreview.Children.Add(scrollViewer);

            rootPanel.Children.Add(gridPreview);
            PreviewContent.Children.Add(rootPanel);
        }

        /// <summary>
        /// Builds the staff shift table: a name column, one _minColumnWidth column per date and the
        /// same optional timeline as the user table. Each employee gets a block as tall as their
        /// busiest date; row k shows the k-th entry of each date, with GetUserNameWithTimeAndMemo
        /// text on the user's colour. There is no time-slot column, so the separator sits at cell
        /// index 2.
        /// </summary>
        private void ShowStaffShiftPreview(ShiftDataFile shiftData, OutputSettings settings)
        {
            var entriesByDate = GetShiftEntriesByDate(shiftData, settings);
            var staffList = EmployeeManager.LoadEmployees();
            var dates = entriesByDate.Keys.OrderBy(d => d).ToList();

            var rootPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };

            var titleBlock = new TextBlock
            {
                Text = "職員シフト表 - " + settings.Period,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 15)
            };
            rootPanel.Children.Add(titleBlock);

            var table = new Table
            {
                CellSpacing = 0,
                Margin = new Thickness(0, 0, 0, 30)
            };
            
            table.Columns.Add(new TableColumn { Width = new GridLength(120, GridUnitType.Pixel) }); // 職員名列

            foreach (var date in dates)
            {
                table.Columns.Add(new TableColumn { Width = new GridLength(_minColumnWidth, GridUnitType.Pixel) });
            }

            if ((settings.RangeType == "日") && dates.Count == 1 && _isTimeLineVisible)
            {
                // タイムライン表示用の区切り列と0～23時の列
                table.Columns.Add(new TableColumn { Width = new GridLength(20, GridUnitType.Pixel) }); // 区切り列
                for (int i = 0; i < 24; i++)
                {
                    table.Columns.Add(new TableColumn { Width = new GridLength(30, GridUnitType.Pixel) }); // 24列の時間帯列
                }
            }

            var rowGroup = new TableRowGroup();
            table.RowGroups.Add(rowGroup);

            var headerRow = new TableRow();
            headerRow.Cells.Add(new TableCell(new Paragraph(new Run("職員名")) {TextAlignment = TextAlignment.Center, LineHeight = _rowHeight, Background = Brushes.LightGray }));
            foreach (var date in dates)
            {
                headerRow.Cells.Add(new TableCell(new Paragraph(new Run(date.ToString("MM/dd"))) { TextAlignment = TextAlignment.Center, LineHeight = _rowHeight, Background = Brushes.LightGray }));
            }

            if ((settings.RangeType == "日") && dates.Count == 1 && _isTimeLineVisible)
            {
                // タイムライン表示用の区切り列と0～23時の見出し
                headerRow.Cells.Add(new TableCell(new Paragraph(new Run("")) { TextAlignment = TextAlignment.Center, LineHeight = _rowHeight, Background = Brushes.Transparent }));
                for (int i = 0; i < 24; i++)
                {
                    headerRow.Cells.Add(new TableCell(new Paragraph(new Run($"{i}")) { TextAlignment = TextAlignment.Center, LineHeight = _rowHeight, Background = Brushes.LightGray })); // 24列の時間帯列
                }
            }

            // すべてのセルに罫線を設定
            foreach (var cell in headerRow.Cells)
            {
                // 右端の列以外の上下左右に罫線
                cell.BorderBrush = Brushes.Black;
                cell.BorderThickness = new Thickness(1, 1, 0, 1);
            }
            if ((settings.RangeType == "日") && dates.Count == 1 && _isTimeLineVisible)
            {
                // With one date the cells are name (0), the date (1) and the separator (2).
                headerRow.Cells.ElementAt(2).BorderThickness = new Thickness(1, 0, 0, 0); // 区切り列は左側のみ罫線
                headerRow.Cells.ElementAt(2).Background = Brushes.Transparent; // 区切り列は背景なし
            }
            // 右端の列には右側にも罫線
            headerRow.Cells.Last().BorderThickness = new Thickness(1, 1, 1, 1);

            rowGroup.Rows.Add(headerRow);

            foreach (var staff in staffList)
            {
                var entriesForStaff = new Dictionary<DateTime, List<ShiftEntry>>();
                int maxRows = 1;
                // True when the employee has at least one entry on any date of the range; it only
                // affects row height.
                bool hasEntries = false;

                // 各日付で最大行数を計算
                foreach (var date in dates)
                {
                    var entries = entriesByDate[date]
                        .Where(e => e.Staff?.StaffID == staff.StaffID)
                        .ToList();

                    entriesForStaff[date] = entries;
                    if (entries.Count > maxRows)
                    {
                        maxRows = entries.Count;
                    }
                    if (entries.Count > 0)
                    {
                        hasEntries = true;
                    }
                }

                // 行数分の行を作成
                for (int rowIndex = 0; rowIndex < maxRows; rowIndex++)
                {
                    var staffRow = new TableRow();
                    bool hasMemo = false;

                    //メモかどうかの判別
                    foreach (var date in dates)
                    {
                        var entries = entriesForStaff[date];
                        var entry = rowIndex < entries.Count ? entries[rowIndex] : null;

                        if (!string.IsNullOrEmpty(entry?.Notes))
                            hasMemo = true;
                    }

                    // Height rules for this table: half height (20) when times are never shown or
                    // the row has a memo, or when times are always shown and the employee has any
                    // entry in the range; otherwise the full 40. So the conditional option without
                    // memos keeps 40, while the always option gives an employee with entries 20 on
                    // every row, empty rows included.
                    var itemLineHeight = _rowHeight;
                    // 時間を表示しない設定またはメモがある場合は行の高さを半分にする
                    if (settings.ShowTimeNeverRadio | hasMemo)
                    {
                        itemLineHeight = _rowHeightHalf;
                    }
                    // 常時表示かつ表示するデータがあった場合も行の高さを半分にする
                    else if (settings.ShowTimeAlwaysRadio & hasEntries)
                    {
                        itemLineHeight = _rowHeightHalf;
                    }
                    else
                    {
                        itemLineHeight = _rowHeight;
                    }

                    // 職員名列にはスタッフ名を表示
                    staffRow.Cells.Add(new TableCell(new Paragraph(new Run(rowIndex == 0 ? staff.DisplayName : "")) { LineHeight = itemLineHeight }));

                    // 各日付のセルを作成
                    foreach (var date in dates)
                    {
                        var entries = entriesForStaff[date];
                        var entry = rowIndex < entries.Count ? entries[rowIndex] : null;

                        // Cell colour comes from ActualUserColor here, not the staff colour used
                        // in the user table.
                        staffRow.Cells.Add(new TableCell(new Paragraph(new Run(entry != null ?
                            (_showMarkOnly ? "〇" : GetUserNameWithTimeAndMemo(entry, settings, String.IsNullOrEmpty(entry.Notes) && hasMemo)) : ""))
                        { TextAlignment = TextAlignment.Center, Background = entry != null ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(entry.ActualUserColor)) : Brushes.Transparent, LineHeight = itemLineHeight }));
                    }

                    if ((settings.RangeType == "日") && dates.Count == 1 && rowIndex < maxRows && _isTimeLineVisible)
                    {
                        // タイムライン（0～23時）のセル
                        var date = dates[0];
                        var entries = entriesForStaff[date];
                        var entry = rowIndex < entries.Count ? entries[rowIndex] : null;
                        // Same hour-cell rules as the user table, coloured with the user's colour.
                        staffRow.Cells.Add(new TableCell(new Paragraph(new Run("")) { LineHeight = itemLineHeight }));
                        for (int i = 0; i < 24; i++)
                        {
                            var cell = new TableCell(new Paragraph(new Run("")) { LineHeight = itemLineHeight, Padding = new Thickness(0) });

                            if (entry != null)
                            {
                                if (TimeSpan.TryParse(entry.StartTime, out var entryStart) &&
                                    TimeSpan.TryParse(entry.EndTime, out var entryEnd))
                                {
                                    double startHour = entryStart.TotalHours;
                                    double endHour = entryEnd.TotalHours;
                                    bool startsMidHour = entryStart.Minutes > 0;
                                    // 開始時刻を含む時間帯は部分的に色付け
                                    if ((i < startHour) && (i + 1 > startHour))
                                    {
                                        var cellFill = (startHour - i) * 100;
                                        cell.Background = CreatePartialFillBrush(entry.ActualUserColor, cellFill, startsMidHour);
                                    }
                                    // 開始から終了までの時間帯はフルカラー
                                    else if (i >= Math.Floor(startHour) && i < Math.Floor(endHour))
                                    {
                                        cell.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(entry.ActualUserColor));
                                    }
                                    // 終了時刻を含む時間帯は部分的に色付け
                                    else if (i == Math.Floor(endHour) && endHour > i)
                                    {
                                        var cellFill = (endHour - i) * 100;
                                        cell.Background = CreatePartialFillBrush(entry.ActualUserColor, cellFill, false);
                                    }
                                }
                            }

                            cell.BorderBrush = Brushes.Black;
                            cell.BorderThickness = new Thickness(0, 0, 1, 0); // 右側に罫線

                            staffRow.Cells.Add(cell);
                        }
                    }

                    // No first-column adjustment here, so the name column has no lines between one
                    // employee's rows but gets one under each block's last row.
                    if (maxRows > rowIndex + 1)
                    {
                        foreach (var cell in staffRow.Cells)
                        {
                            cell.BorderBrush = Brushes.Black;
                            cell.BorderThickness = new Thickness(1, 0, 0, 0); // 途中の行は左側のみ罫線
                        }
                        if ((settings.RangeType == "日") && dates.Count == 1 && _isTimeLineVisible)
                            staffRow.Cells.ElementAt(2).BorderThickness = new Thickness(1, 0, 0, 0); // タイムラインの列
                        // 右端の列には右側にも罫線
                        staffRow.Cells.Last().BorderThickness = new Thickness(1, 0, 1, 0);
                        
                    }
                    else
                    {
                        foreach (var cell in staffRow.Cells)
                        {
                            cell.BorderBrush = Brushes.Black;
                            cell.BorderThickness = new Thickness(1, 0, 0, 1); // 最終行は左と下に罫線
                        }
                        if ((settings.RangeType == "日") && dates.Count == 1 && _isTimeLineVisible)
                            staffRow.Cells.ElementAt(2).BorderThickness = new Thickness(1, 0, 0, 0); // タイムラインの列
                        // 右端の列には右側にも罫線
                        staffRow.Cells.Last().BorderThickness = new Thickness(1, 0, 1, 1);
                    }
                    rowGroup.Rows.Add(staffRow);
                }
            }

            var gridPreview = new Grid();
            // Width NaN leaves the viewer sized by its content.
            var scrollViewer = new FlowDocumentScrollViewer
            {
                Document = new FlowDocument
                {
                    PagePadding = new Thickness(50),
                    ColumnGap = 0,
                    ColumnWidth = double.PositiveInfinity,
                    FontFamily = new FontFamily("Meiryo UI"),
                    FontSize = 12
                },
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                Width = double.NaN
            };

            scrollViewer.Document.Blocks.Add(table);
            _currentFlowDocument = scrollViewer.Document; // 印刷用に保存
            gridPreview.Children.Clear();
            gridPreview.Children.Add(scrollViewer);

            rootPanel.Children.Add(gridPreview);
            PreviewContent.Children.Add(rootPanel);
        }

        /// <summary>
        /// Fallback shown when the shift file cannot be loaded: a text summary of mode, period,
        /// display items and paper instead of a table. It creates no FlowDocument, so
        /// AdjustPreviewContentWidth finds nothing to measure.
        /// </summary>
        private void ShowDefaultPreview(OutputSettings settings)
        {
            var rootPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };

            // タイトルなど…
            var titleBlock = new TextBlock
            {
                Text = "出力設定",
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 15)
            };
            rootPanel.Children.Add(titleBlock);

            // The mode line reports only user or staff, not whether work-time output is selected.
            var modeBlock = new TextBlock
            {
                Text = $"モード: {(_isUserMode ? "利用者" : "職員")}",
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 5)
            };
            rootPanel.Children.Add(modeBlock);

            var periodBlock = new TextBlock
            {
                Text = $"期間: {settings.Period}",
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 5)
            };
            rootPanel.Children.Add(periodBlock);

            // DisplayItems holds at most one time label, and none under the never option.
            var itemsBlock = new TextBlock
            {
                Text = $"表示項目: {string.Join(", ", settings.DisplayItems)}",
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 5)
            };
            rootPanel.Children.Add(itemsBlock);

            var paperBlock = new TextBlock
            {
                Text = $"用紙: {settings.PageSize} ({settings.Orientation})",
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 20)
            };
            rootPanel.Children.Add(paperBlock);

            var noDataBlock = new TextBlock
            {
                Text = "実際のシフトデータが設定されると、ここに表が表示されます。",
                FontSize = 14,
                FontStyle = FontStyles.Italic
            };
            rootPanel.Children.Add(noDataBlock);

            PreviewContent.Children.Add(rootPanel);
        }

        // 利用者シフト表作成メソッド

        private IXLWorksheet CreateUserShiftWorksheet(XLWorkbook workbook, ShiftDataFile shiftData, OutputSettings settings)
        {
            // Writes the user shift table into a new worksheet: row 1 is a title merged across all
            // columns, row 2 the header, data from row 3. Columns are name, time slot, one per
            // date and, for a "日" range with the timeline on, a separator and 24 hour columns.
            // Blocks follow the same slot matching as ShowUserShiftPreview, but a multi-row name
            // is merged into one cell and the timeline colours whole hours.
            var worksheet = workbook.Worksheets.Add("利用者シフト表");
            var entriesByDate = GetShiftEntriesByDate(shiftData, settings);
            var users = UserManager.LoadUsers();
            var dates = entriesByDate.Keys.OrderBy(d => d).ToList();

            // タイトル
            worksheet.Cell(1, 1).Value = $"利用者シフト表 - {settings.Period}";
            // A seven-day week spans 9 columns; a day with the timeline spans 1 + 2 + 25 = 28:
            // name, slot, date, the separator in column 4 and hours 0 to 23 in columns 5 to 28.
            int totalColumns = dates.Count + 2;
            // A "日" range yields at most one date, so the sheet does not also test the date count
            // as the preview does.
            if ((settings.RangeType == "日") && _isTimeLineVisible)
            {
                totalColumns = totalColumns + 25;
            }
            worksheet.Range(1, 1, 1, totalColumns).Merge();
            worksheet.Row(1).Style.Font.Bold = true;
            worksheet.Row(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            int rowIndex = 2;
            // ヘッダー
            worksheet.Cell(rowIndex, 1).Value = "利用者名";
            // Widths are in Excel character units: 25 for names, 18 for slot labels; date columns
            // are auto-fitted at the end.
            worksheet.Column(1).Width = 25;
            worksheet.Cell(rowIndex, 2).Value = "時間帯";
            worksheet.Column(2).Width = 18;
            for (int i = 0; i < dates.Count; i++)
            {
                // 日付は "MM/dd" 形式
                worksheet.Cell(rowIndex, i + 3).Value = dates[i].ToString("MM/dd");
            }
            // The separator column sits right after the last date column.
            int timeColumn = dates.Count + 3; // タイムラインの区切り列
            if ((settings.RangeType == "日") && _isTimeLineVisible)
            {
                // 時間帯
                worksheet.Cell(rowIndex, timeColumn).Value = "";
                for (int timeCount = 0; timeCount < 24; timeCount++)
                {
                    worksheet.Cell(rowIndex, timeColumn + 1 + timeCount).Value = timeCount.ToString();
                }
            }

            // The header gets an outside border here; its inside lines come from the data-range
            // border at the end, which also starts at row 2.
            var headerRange = worksheet.Range(rowIndex, 1, rowIndex, totalColumns);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            headerRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            rowIndex++;

            foreach (var user in users)
            {
                bool isFirstTimeSlot = true;

                // タイムスロットが登録され、1件以上存在する場合
                if (user.TimeSlots != null && user.TimeSlots.Any())
                {
                    foreach (var timeSlot in user.TimeSlots)
                    {
                        // 時間帯ごと・日付ごとのエントリーを管理する
                        var entriesForTimeSlot = new Dictionary<DateTime, List<ShiftEntry>>();
                        int timeSlotRowCount = 1;

                        // この時間帯の各日付のエントリーを取得
                        foreach (var date in dates)
                        {
                            // Same start-and-end matching as the preview.
                            var entries = entriesByDate[date]
                                .Where(e => e.User?.UserID == user.UserID &&
                                    TimeSpan.TryParse(e.StartTime, out var start) &&
                                    TimeSpan.TryParse(e.EndTime, out var end) &&
                                    start == timeSlot.StartTime &&
                                    end == timeSlot.EndTime)
                                .ToList();

                            entriesForTimeSlot[date] = entries;

                            if (entries.Count > timeSlotRowCount)
                            {
                                timeSlotRowCount = entries.Count;
                            }
                        }

                        // 行ごとに出力
                        for (int timeSlotRow = 0; timeSlotRow < timeSlotRowCount; timeSlotRow++)
                        {
                            // 最初の時間帯の1行目だけ利用者名を記載
                            if (timeSlotRow == 0 && isFirstTimeSlot)
                            {
                                // The name goes only into the first row of the first slot block,
                                // and the merge covers that block's rows alone; later slot blocks
                                // and the other-times block keep empty name cells.
                                worksheet.Cell(rowIndex, 1).Value = user.DisplayName;

                                // 複数行の場合はセル結合
                                int lastRowIndex = rowIndex + timeSlotRowCount - 1;
                                if (lastRowIndex > rowIndex)
                                {
                                    worksheet.Range(rowIndex, 1, lastRowIndex, 1).Merge();
                                }
                            }
                          
                            // 時間帯は1行目だけ記載
                            string timeSlotText = timeSlotRow == 0 ? (settings.ShowTimeNeverRadio ? "" : $"{timeSlot.StartTime:hh\\:mm}～{timeSlot.EndTime:hh\\:mm}") : "";

                            // Unlike the preview, the never option also blanks the slot label
                            // here.
                            worksheet.Cell(rowIndex, 2).Value = timeSlotText;

                            // 各日付のシフト情報
                            for (int i = 0; i < dates.Count; i++)
                            {
                                var date = dates[i];
                                var entries = entriesForTimeSlot[date];
                                var entry = timeSlotRow < entries.Count ? entries[timeSlotRow] : null;

                                // 日付列（3列目から）
                                if (entry != null)
                                {
                                    // Cells are written only for occupied dates; empty ones stay
                                    // blank apart from the borders applied at the end.
                                    var cell = worksheet.Cell(rowIndex, i + 3);
                                    var cellContent = GetStaffCellContent(entry, settings);

                                    cell.Value = cellContent;
                                    // 折り返して表示
                                    cell.Style.Alignment.WrapText = true;
                                    // Wrap text makes the line breaks in the cell text show as
                                    // separate lines in Excel.
                                    cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                                    // 塗りつぶし
                                    if (!string.IsNullOrEmpty(entry.ActualStaffColor))
                                    {
                                        // ColorTranslator.FromHtml accepts "#RRGGBB" and named
                                        // colours; XLColor.FromColor turns the result into the
                                        // cell fill. A string it cannot parse throws and ends the
                                        // export with the error message.
                                        var hexColor = System.Drawing.ColorTranslator.FromHtml(entry.ActualStaffColor);
                                        // XLColorを生成してセルに色をつける
                                        cell.Style.Fill.BackgroundColor = XLColor.FromColor(hexColor);
                                    }
                                }
                            }

                            // タイムライン追加
                            if ((settings.RangeType == "日") && _isTimeLineVisible)
                            {
                                // dates[0] is the only date in a "日" range.
                                var date = dates[0];
                                var entries = entriesForTimeSlot[date];
                                var entry = timeSlotRow < entries.Count ? entries[timeSlotRow] : null;
                                worksheet.Cell(rowIndex, timeColumn).Value = "";
                                for (int timeCount = 0; timeCount < 24; timeCount++)
                                {
                                    // タイムラインの列
                                    var cell = worksheet.Cell(rowIndex, timeColumn + 1 + timeCount);

                                    bool isWithinRange = false;

                                    // 開始時刻から終了時刻までの時間帯を判定
                                    if (entry != null &&
                                        TimeSpan.TryParse(entry.StartTime, out var entryStart) &&
                                        TimeSpan.TryParse(entry.EndTime, out var entryEnd))
                                    {
                                        double startHour = entryStart.TotalHours;
                                        double endHour = entryEnd.TotalHours;
                                        // An end earlier than the start gets 24 added, so
                                        // 22:00–02:00 runs from 22 to 26.
                                        if (endHour < startHour) endHour += 24;

                                        // Whole hour cells are filled from the start hour up to
                                        // the end: 09:30–12:15 colours 9, 10, 11 and 12;
                                        // 09:00–12:00 colours 9, 10 and 11; 22 to 26 colours 22
                                        // and 23, as only hours 0 to 23 exist.
                                        if (timeCount >= Math.Floor(startHour) && timeCount < endHour)
                                        {
                                            isWithinRange = true;
                                        }
                                    }

                                    if (isWithinRange)
                                    {
                                        cell.Value = "";

                                        if (!string.IsNullOrEmpty(entry?.ActualStaffColor))
                                        {
                                            var hexColor = System.Drawing.ColorTranslator.FromHtml(entry.ActualStaffColor);
                                            // XLColorを生成してセルに色をつける
                                            cell.Style.Fill.BackgroundColor = XLColor.FromColor(hexColor);
                                        }
                                    }
                                }
                            }

                            
                            // rowIndex moves on once per written row, so the next block starts
                            // directly below.
                            rowIndex++;
                            
                        }
                        isFirstTimeSlot = false;
                    }

                    // 登録済みの時間帯に該当しないエントリーは「その他の時間帯」として表示
                    var entriesForUserWithNoTimeSlot = new Dictionary<DateTime, List<ShiftEntry>>();
                    // At least one "other" row per user with slots, even when it stays empty.
                    int maxRowsForNoTimeSlot = 1;

                    foreach (var date in dates)
                    {
                        var entries = entriesByDate[date]
                        .Where(e => e.User?.UserID == user.UserID &&
                             !user.TimeSlots.Any(ts =>
                                 TimeSpan.TryParse(e.StartTime, out var start) &&
                                 TimeSpan.TryParse(e.EndTime, out var end) &&
                                 start == ts.StartTime &&
                                 end == ts.EndTime))
                        .ToList();

                        entriesForUserWithNoTimeSlot[date] = entries;
                        if (entries.Count > maxRowsForNoTimeSlot)
                        {
                            maxRowsForNoTimeSlot = entries.Count;
                        }
                    }

                    for (int timeSlotRow = 0; timeSlotRow < maxRowsForNoTimeSlot; timeSlotRow++)
                    {
                        // 「その他の時間帯」は1行目だけ記載
                        string timeSlotText = timeSlotRow == 0 ? (settings.ShowTimeNeverRadio ? "" : "その他の時間帯") : "";
                        // The label "その他の時間帯" appears only on the block's first row and is blanked
                        // under the never option.
                        worksheet.Cell(rowIndex, 2).Value = timeSlotText;

                        for (int i = 0; i < dates.Count; i++)
                        {
                            var date = dates[i];
                            var entries = entriesForUserWithNoTimeSlot[date];
                            var entry = timeSlotRow < entries.Count ? entries[timeSlotRow] : null;

                            // 日付列（3列目から）
                            if (entry != null)
                            {
                                var cell = worksheet.Cell(rowIndex, i + 3);
                                var cellContent = GetStaffCellContent(entry, settings);
                                cell.Value = cellContent;
                                cell.Style.Alignment.WrapText = true;
                                cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                                // 塗りつぶし
                                if (!string.IsNullOrEmpty(entry.ActualStaffColor))
                                {
                                    var hexColor = System.Drawing.ColorTranslator.FromHtml(entry.ActualStaffColor);
                                    // XLColorを生成してセルに色をつける
                                    cell.Style.Fill.BackgroundColor = XLColor.FromColor(hexColor);
                                }
                            }
                        }

                        // タイムライン追加
                        if ((settings.RangeType == "日") && _isTimeLineVisible)
                        {
                            
                            var date = dates[0];
                            var entries = entriesForUserWithNoTimeSlot[date];
                            var entry = timeSlotRow < entries.Count ? entries[timeSlotRow] : null;
                            worksheet.Cell(rowIndex, timeColumn).Value = "";
                            for (int timeCount = 0; timeCount < 24; timeCount++)
                            {
                                // タイムラインの列
                                var cell = worksheet.Cell(rowIndex, timeColumn + 1 + timeCount);

                                bool isWithinRange = false;

                                // 開始時刻から終了時刻までの時間帯を判定
                                if (entry != null &&
                                    TimeSpan.TryParse(entry.StartTime, out var entryStart) &&
                                    TimeSpan.TryParse(entry.EndTime, out var entryEnd))
                                {
                                    double startHour = entryStart.TotalHours;
                                    double endHour = entryEnd.TotalHours;
                                    if (endHour < startHour) endHour += 24;

                                    if (timeCount >= Math.Floor(startHour) && timeCount < endHour)
                                    {
                                        isWithinRange = true;
                                    }
                                }

                                if (isWithinRange)
                                {
                                    cell.Value = "";

                                    if (!string.IsNullOrEmpty(entry?.ActualStaffColor))
                                    {
                                        var hexColor = System.Drawing.ColorTranslator.FromHtml(entry.ActualStaffColor);
                                        // XLColorを生成してセルに色をつける
                                        cell.Style.Fill.BackgroundColor = XLColor.FromColor(hexColor);
                                    }
                                }
                            }
                        }
                        rowIndex++;
                    }
                }
                else
                {
                    // タイムスロットがない場合は、エントリーごとに行を作成
                    var entriesForUser = new Dictionary<DateTime, List<ShiftEntry>>();
                    // Users without slots get one block of all their entries and an empty slot
                    // column.
                    int maxRows = 1;

                    foreach (var date in dates)
                    {
                        var entries = entriesByDate[date]
                            .Where(e => e.User?.UserID == user.UserID)
                            .ToList();

                        entriesForUser[date] = entries;
                        if (entries.Count > maxRows)
                        {
                            maxRows = entries.Count;
                        }
                    }

                    for (int entryRow = 0; entryRow < maxRows; entryRow++)
                    {
                        // 1行目だけ利用者名を記載し、複数行の場合はセル結合
                        if (entryRow == 0)
                        {
                            worksheet.Cell(rowIndex, 1).Value = user.DisplayName;
                            if (maxRows > 1)
                            {
                                // The name is merged over the whole block when it has more than
                                // one row.
                                worksheet.Range(rowIndex, 1, rowIndex + maxRows - 1, 1).Merge();
                            }
                        }
                        worksheet.Cell(rowIndex, 2).Value = "";

                        for (int i = 0; i < dates.Count; i++)
                        {
                            var date = dates[i];
                            var entries = entriesForUser[date];
                            var entry = entryRow < entries.Count ? entries[entryRow] : null;

                            // 日付列（3列目から）
                            if (entry != null)
                            {
                                var cell = worksheet.Cell(rowIndex, i + 3);
                                var cellContent = GetStaffCellContent(entry, settings);
                                cell.Value = cellContent;
                                cell.Style.Alignment.WrapText = true;
                                cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                                // 塗りつぶし
                                if (!string.IsNullOrEmpty(entry.ActualStaffColor))
                                {
                                    var hexColor = System.Drawing.ColorTranslator.FromHtml(entry.ActualStaffColor);
                                    // XLColorを生成してセルに色をつける
                                    cell.Style.Fill.BackgroundColor = XLColor.FromColor(hexColor);
                                }
                            }
                        }

                        // タイムライン追加
                        if ((settings.RangeType == "日") && _isTimeLineVisible)
                        {
                            var date = dates[0];
                            var entries = entriesForUser[date];
                            var entry = entryRow < entries.Count ? entries[entryRow] : null;
                            worksheet.Cell(rowIndex, timeColumn).Value = "";
                            for (int timeCount = 0; timeCount < 24; timeCount++)
                            {
                                // タイムラインの列
                                var cell = worksheet.Cell(rowIndex, timeColumn + 1 + timeCount);

                                bool isWithinRange = false;

                                // 開始時刻から終了時刻までの時間帯を判定
                                if (entry != null &&
                                    TimeSpan.TryParse(entry.StartTime, out var entryStart) &&
                                    TimeSpan.TryParse(entry.EndTime, out var entryEnd))
                                {
                                    double startHour = entryStart.TotalHours;
                                    double endHour = entryEnd.TotalHours;
                                    if (endHour < startHour) endHour += 24;

                                    if (timeCount >= Math.Floor(startHour) && timeCount < endHour)
                                    {
                                        isWithinRange = true;
                                    }
                                }

                                if (isWithinRange)
                                {
                                    cell.Value = "";

                                    if (!string.IsNullOrEmpty(entry?.ActualStaffColor))
                                    {
                                        var hexColor = System.Drawing.ColorTranslator.FromHtml(entry.ActualStaffColor);
                                        // XLColorを生成してセルに色をつける
                                        cell.Style.Fill.BackgroundColor = XLColor.FromColor(hexColor);
                                    }
                                }
                            }
                        }
                        rowIndex++;
                    }
                }
            }

            // 枠線処理
            var dataRange = worksheet.Range(2, 1, rowIndex - 1, totalColumns);
            // Borders and centring cover everything from the header row to the last written row
            // across all columns, blank cells included; the title row stays outside this range.
            dataRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            dataRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            dataRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;

            // 列調整
            worksheet.Columns(3, dates.Count + 2).AdjustToContents();
            // Date columns were auto-fitted to their content, while the 24 hour columns get a
            // fixed narrow width of 3.5 so the timeline stays compact.
            if ((settings.RangeType == "日") && _isTimeLineVisible)
            {
                // 時間帯は均等に
                worksheet.Columns(timeColumn+1, timeColumn + 24).Width = 3.5;
            }

            return worksheet;
        }

        // Excel出力用のセル内容生成（利用者シフト表の職員表示）
        private string GetStaffCellContent(ShiftEntry entry, OutputSettings settings)
        {
            // Cell text for the Excel user sheet. It differs from the preview helper in that only
            // the never option hides the time, so the conditional option shows it, and the "other"
            // staff text has no trailing line break.
            if (_showMarkOnly)
            {
                return "〇";
            }
            else if (entry.Staff != null && entry.Staff.StaffID == Employee.InternalOtherStaffId)
            {
                // その他職員の場合
                if (settings.ShowTimeNeverRadio)
                {
                    return string.IsNullOrEmpty(entry.Notes) ? "（タイトルなし）" : entry.Notes;
                }
                else
                {
                    return string.IsNullOrEmpty(entry.Notes)
                        ? $"{entry.StartTime}～{entry.EndTime}\n（タイトルなし）"
                        : $"{entry.StartTime}～{entry.EndTime}\n{entry.Notes}";
                }
            }
            else
            {
                // 通常の職員の場合
                string staffDisplayName = "";
                // Regular staff: entry.Staff is dereferenced without a null check.
                if (settings.ShowTimeNeverRadio) 
                {
                    if (_isMemoVisible)
                    {
                        staffDisplayName = $"{entry.Staff.DisplayName}\n{entry.Notes}";
                    }
                    else
                    {
                        staffDisplayName = $"{entry.Staff.DisplayName}\n";
                    }
                }
                else
                {
                    if (_isMemoVisible)
                    {
                        staffDisplayName = $"{entry.StartTime}～{entry.EndTime}\n{entry.Staff.DisplayName}\n{entry.Notes}";
                    }
                    else
                    {
                        staffDisplayName = $"{entry.StartTime}～{entry.EndTime}\n{entry.Staff.DisplayName}";
                    }
                }
                
                return staffDisplayName;
            }
        }

        // Excel出力用のセル内容生成（利用者表示）
        private string GetUserCellContent(ShiftEntry entry, OutputSettings settings)
        {
            // Cell text for users in Excel; CreateStaffShiftWorksheet calls it only for the
            // internal "other" user and builds regular-user text inline with the same rules.
            if (_showMarkOnly)
            {
                return "〇";
            }
            else if (entry.User != null && entry.User.UserID == User.InternalOtherUserId)
            {
                // その他利用者の場合
                if (settings.ShowTimeNeverRadio)
                {
                    return string.IsNullOrEmpty(entry.Notes) ? "（タイトルなし）" : entry.Notes;
                }
                else
                {
                    return string.IsNullOrEmpty(entry.Notes)
                        ? $"{entry.StartTime}～{entry.EndTime}\n（タイトルなし）"
                        : $"{entry.StartTime}～{entry.EndTime}\n{entry.Notes}";
                }
            }
            else
            {
                // 通常の利用者の場合
                string userDisplayName = "";
                if (settings.ShowTimeNeverRadio)
                {
                    if (_isMemoVisible)
                    {
                        userDisplayName = $"{entry.User.DisplayName}\n{entry.Notes}";
                    }
                    else
                    {
                        userDisplayName = $"{entry.User.DisplayName}\n";
                    }
                }
                else
                {
                    if (_isMemoVisible)
                    {
                        userDisplayName = $"{entry.StartTime}～{entry.EndTime}\n{entry.User.DisplayName}\n{entry.Notes}";
                    }
                    else
                    {
                        userDisplayName = $"{entry.StartTime}～{entry.EndTime}\n{entry.User.DisplayName}";
                    }
                }
                return userDisplayName;
            }
        }
        // 職員シフト表作成メソッド
        private IXLWorksheet CreateStaffShiftWorksheet(XLWorkbook workbook, ShiftDataFile shiftData, OutputSettings settings)
        {
            // Writes the staff shift table: a title row merged across all columns, the header in
            // row 2, then one block per employee as tall as their busiest date, with the name
            // merged over the block. Unlike the user sheet, rowIndex stays on the block's first
            // row while its cells are addressed as rowIndex plus the row offset, and moves on by
            // the block height afterwards.
            var worksheet = workbook.Worksheets.Add("職員シフト表");
            var entriesByDate = GetShiftEntriesByDate(shiftData, settings);
            var staffList = EmployeeManager.LoadEmployees();
            var dates = entriesByDate.Keys.OrderBy(d => d).ToList();

            // タイトル
            worksheet.Cell(1, 1).Value = $"職員シフト表 - {settings.Period}";
            // Name plus one column per date: a 30-day month gives 31 columns, and the timeline
            // adds 25 more.
            int totalColumns = dates.Count + 1;
            if ((settings.RangeType == "日") && _isTimeLineVisible)
            {
                totalColumns = totalColumns + 25;
            }
            worksheet.Range(1, 1, 1, totalColumns).Merge();
            worksheet.Row(1).Style.Font.Bold = true;
            worksheet.Row(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            int rowIndex = 2;
            // ヘッダー
            worksheet.Cell(rowIndex, 1).Value = "職員名";
            worksheet.Column(1).Width = 25;
            for (int i = 0; i < dates.Count; i++)
            {
                worksheet.Cell(rowIndex, i + 2).Value = dates[i].ToString("MM/dd");
            }

            // The separator column sits right after the last date column.
            int timeColumn = dates.Count + 2; // タイムラインの区切り列
            if ((settings.RangeType == "日") && _isTimeLineVisible)
            {
                // 時間帯
                worksheet.Cell(rowIndex, timeColumn).Value = "";
                for (int timeCount = 0; timeCount < 24; timeCount++)
                {
                    worksheet.Cell(rowIndex, timeColumn + 1 +  timeCount).Value = timeCount.ToString();
                }
            }

            var headerRange = worksheet.Range(rowIndex, 1, rowIndex, totalColumns);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            headerRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            rowIndex++;

            foreach (var staff in staffList)
            {
                var entriesForStaff = new Dictionary<DateTime, List<ShiftEntry>>();
                int maxRows = 1;

                // 各日付のエントリーを取得し最大行数を計算
                foreach (var date in dates)
                {
                    var entries = entriesByDate[date]
                        .Where(e => e.Staff?.StaffID == staff.StaffID)
                        .ToList();

                    entriesForStaff[date] = entries;
                    if (entries.Count > maxRows)
                    {
                        maxRows = entries.Count;
                    }
                }

                // スタッフ名を記載し、複数行の場合はセル結合
                if (maxRows > 1)
                {
                    // The name is always written on the block's first row; the merge happens only
                    // for blocks of more than one row.
                    worksheet.Cell(rowIndex, 1).Value = staff.DisplayName;
                    worksheet.Range(rowIndex, 1, rowIndex + maxRows - 1, 1).Merge();
                }
                else
                {
                    worksheet.Cell(rowIndex, 1).Value = staff.DisplayName;
                }

                // 行ごとに出力
                for (int timeSlotRow = 0; timeSlotRow < maxRows; timeSlotRow++)
                {
                    // 日付ごとのシフト情報
                    for (int i = 0; i < dates.Count; i++)
                    {
                        var date = dates[i];
                        var entries = entriesForStaff[date];
                        var entry = timeSlotRow < entries.Count ? entries[timeSlotRow] : null;

                        // 日付列（2列目から）
                        if (entry != null)
                        {
                            // Addressed as an offset from the block's first row, because rowIndex
                            // is not advanced inside the block.
                            var cell = worksheet.Cell(rowIndex + timeSlotRow, i + 2);
                            var cellContent = "";

                            // Same text rules as GetUserCellContent: only the never option hides
                            // the time.
                            if (_showMarkOnly)
                            {
                                cellContent = "〇";
                            }
                            else if (entry.User != null && entry.User.UserID == User.InternalOtherUserId)
                            {
                                cellContent = GetUserCellContent(entry, settings); // その他利用者はタイトルを表示
                            }
                            else
                            {
                                if (settings.ShowTimeNeverRadio)
                                {
                                    if (_isMemoVisible)
                                    {
                                        cellContent = $"{entry.User.DisplayName}\n{entry.Notes}";
                                    }
                                    else
                                    {
                                        cellContent = $"{entry.User.DisplayName}\n";
                                    }
                                }
                                else
                                {
                                    if (_isMemoVisible)
                                    {
                                        cellContent = $"{entry.StartTime}～{entry.EndTime}\n{entry.User.DisplayName}\n{entry.Notes}";
                                    }
                                    else
                                    {
                                        cellContent = $"{entry.StartTime}～{entry.EndTime}\n{entry.User.DisplayName}";
                                    }
                                }
                            }

                            cell.Value = cellContent;
                            cell.Style.Alignment.WrapText = true;
                            cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                            // The fill uses the user's colour, matching the staff preview.
                            if (!string.IsNullOrEmpty(entry.ActualUserColor))
                            {
                                var hexColor = System.Drawing.ColorTranslator.FromHtml(entry.ActualUserColor);
                                // XLColorを生成してセルに色をつける
                                cell.Style.Fill.BackgroundColor = XLColor.FromColor(hexColor);
                            }
                        }
                    }

                    // タイムライン追加
                    if ((settings.RangeType == "日") && _isTimeLineVisible)
                    {
                        var date = dates[0];
                        var entries = entriesForStaff[date];
                        var entry = timeSlotRow < entries.Count ? entries[timeSlotRow] : null;
                        worksheet.Cell(rowIndex + timeSlotRow, timeColumn).Value = "";
                        for (int timeCount = 0; timeCount < 24; timeCount++)
                        {
                            // タイムラインの列
                            var cell = worksheet.Cell(rowIndex + timeSlotRow, timeColumn + 1  + timeCount);

                            bool isWithinRange = false;

                            // 開始時刻から終了時刻までの時間帯を判定
                            if (entry != null &&
                                TimeSpan.TryParse(entry.StartTime, out var entryStart) &&
                                TimeSpan.TryParse(entry.EndTime, out var entryEnd))
                            {
                                double startHour = entryStart.TotalHours;
                                double endHour = entryEnd.TotalHours;
                                // Same overnight and whole-hour rules as the user sheet.
                                if (endHour < startHour) endHour += 24;

                                if (timeCount >= Math.Floor(startHour) && timeCount < endHour)
                                {
                                    isWithinRange = true;
                                }
                            }

                            if (isWithinRange)
                            {
                                cell.Value = "";

                                if (!string.IsNullOrEmpty(entry?.ActualUserColor))
                                {
                                    var hexColor = System.Drawing.ColorTranslator.FromHtml(entry.ActualUserColor);
                                    // XLColorを生成してセルに色をつける
                                    cell.Style.Fill.BackgroundColor = XLColor.FromColor(hexColor);
                                }
                            }
                        }
                    }
                }
                // Advances past the whole block; an employee with no entries still occupies one
                // row.
                rowIndex += maxRows;
            }

            // 枠線処理
            var dataRange = worksheet.Range(2, 1, rowIndex - 1, totalColumns);
            dataRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            dataRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            dataRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;

            // 列調整
            worksheet.Columns(2, dates.Count + 1).AdjustToContents();
            if ((settings.RangeType == "日") && _isTimeLineVisible)
            {
                // 時間帯は均等に
                worksheet.Columns(timeColumn + 1, timeColumn + 24).Width = 3.5;
            }


            return worksheet;

        }

        // 勤務時間表作成メソッド
        private IXLWorksheet CreateWorkTimeWorksheet(XLWorkbook workbook, ShiftDataFile shiftData, OutputSettings settings)
        {
            // Writes the work-time table with the same band, weekday and holiday rules as
            // ShowWorkTimePreview: per employee, one cell of overlapping hours per selected band
            // and a bold total of all entry durations. Cell values are text such as "7.5時間", not
            // numbers.
            var worksheet = workbook.Worksheets.Add("勤務時間表");
            var entriesByDate = GetShiftEntriesByDate(shiftData, settings);
            var staffList = EmployeeManager.LoadEmployees();
            var dates = entriesByDate.Keys.OrderBy(d => d).ToList();

            // タイトル
            worksheet.Cell(1, 1).Value = $"勤務時間表 - {settings.Period}";
            // The title spans the name, the selected bands and the total, read from a new settings
            // snapshot: with 3 bands selected it merges 5 columns.
            var totalColumns = GetCurrentSettings().SelectedWorkTimes.Count + 2;
            worksheet.Range(1, 1, 1, totalColumns).Merge();
            worksheet.Row(1).Style.Font.Bold = true;
            worksheet.Row(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            int rowIndex = 2;
            int colIndex = 1;

            // 表頭
            worksheet.Cell(rowIndex, colIndex++).Value = "職員名";

            // 各勤務時間区分の見出し
            foreach (var kvp in settings.WorkTimeSettings)
            {
                if (settings.SelectedWorkTimes.Contains(kvp.Key))
                {
                    worksheet.Cell(rowIndex, colIndex++).Value = kvp.Value.Name;
                    // Columns().Width sets every column of the sheet; the later assignment of 14
                    // inside the staff loop replaces it, so with any employee and any selected
                    // band all columns end at 14.
                    worksheet.Columns().Width = 25;
                }
            }

            // 総計列
            worksheet.Cell(rowIndex, colIndex).Value = "総労働時間";

            // 見出し行の書式設定
            var headerRange = worksheet.Range(rowIndex, 1, rowIndex, colIndex);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.LightGray; // 灰色で塗りつぶし
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            headerRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            rowIndex++;

            foreach (var staff in staffList)
            {
                // Each staff row restarts at column 1; after the bands colIndex points at the
                // total column, which the final range also uses.
                colIndex = 1;

                // 職員名
                worksheet.Cell(rowIndex, colIndex++).Value = staff.DisplayName;
                double totalHoursForStaff = 0;

                // 各勤務時間区分の計算
                foreach (var kvp in settings.WorkTimeSettings)
                {
                    if (!settings.SelectedWorkTimes.Contains(kvp.Key)) continue;

                    var workTime = kvp.Value;
                    TimeSpan startTime = workTime.Times[0];
                    TimeSpan endTime = workTime.Times[1];
                    double totalHours = 0;

                    foreach (var date in dates)
                    {
                        var dayOfWeek = (int)date.DayOfWeek;
                        var isHoliday = IsHoliday(date);

                        // Same band coverage rule as the preview: weekday flag on a non-holiday,
                        // or any holiday with IncludeHoliday.
                        if ((workTime.DayOfWeek[dayOfWeek] && !isHoliday) ||
                            (isHoliday && workTime.IncludeHoliday))
                        {
                            var entries = entriesByDate[date]
                                .Where(e => e.Staff?.StaffID == staff.StaffID)
                                .ToList();

                            foreach (var entry in entries)
                            {
                                if (TimeSpan.TryParse(entry.StartTime, out var entryStart) &&
                                    TimeSpan.TryParse(entry.EndTime, out var entryEnd))
                                {
                                    // Crossing midnight: an end before the start moves to the next
                                    // day.
                                    if (entryEnd < entryStart) entryEnd = entryEnd.Add(TimeSpan.FromDays(1));

                                    // 勤務時間帯と重なる部分だけを集計
                                    var overlap = (entryEnd < endTime ? entryEnd : endTime) - (entryStart > startTime ? entryStart : startTime);

                                    if (overlap > TimeSpan.Zero)
                                    {
                                        var hoursInThisSetting = overlap.TotalHours;
                                        totalHours += hoursInThisSetting;
                                        totalHoursForStaff += hoursInThisSetting;
                                    }
                                }
                            }
                        }
                    }

                    worksheet.Cell(rowIndex, colIndex++).Value = $"{totalHours:0.0}時間";
                    worksheet.Columns().Width = 14;
                }

                // 総時間
                double total = 0;
                // The total sums full durations on every date regardless of bands or weekdays, as
                // in the preview.
                foreach (var date in dates)
                {
                    var entries = entriesByDate[date]
                        .Where(e => e.Staff?.StaffID == staff.StaffID)
                        .ToList();

                    foreach (var entry in entries)
                    {
                        if (TimeSpan.TryParse(entry.StartTime, out var entryStart) &&
                            TimeSpan.TryParse(entry.EndTime, out var entryEnd))
                        {
                            if (entryEnd < entryStart) entryEnd = entryEnd.Add(TimeSpan.FromDays(1));
                            total += (entryEnd - entryStart).TotalHours;
                        }
                    }
                }

                worksheet.Cell(rowIndex, colIndex).Value = $"{total:0.0}時間";
                worksheet.Cell(rowIndex, colIndex).Style.Font.Bold = true;

                rowIndex++;
            }

            // スタイル整備
            var dataRange = worksheet.Range(2, 1, rowIndex - 1, colIndex);
            // The data range runs from header row 2 to the last staff row and across to the total
            // column; the title row stays outside it.
            dataRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            dataRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            dataRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            dataRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;


            return worksheet;
        }

        /// <summary>
        /// Replaces the preview with a single red message; UpdatePreview's catch is the caller.
        /// </summary>
        private void ShowErrorPreview(string message)
        {
            PreviewContent.Children.Clear();
            var errorText = new TextBlock
            {
                Text = message,
                FontSize = 16,
                Foreground = Brushes.Red,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            PreviewContent.Children.Add(errorText);
        }

        // 特定の日付から週の開始日（月曜日）を取得
        private DateTime GetStartOfWeek(DateTime date)
        {
            // Days back to Monday: Sunday (0) gives (7 − 1) % 7 = 6, Monday 0, Wednesday 2, so the
            // result is the Monday on or before date, with its time part dropped.
            int diff = (7 + ((int)date.DayOfWeek - 1)) % 7;
            return date.AddDays(-1 * diff).Date;
        }

        // 現在の設定を取得
        private OutputSettings GetCurrentSettings()
        {
            // Reads every output control into a new OutputSettings snapshot, so callers get a
            // fresh object on each call. It also writes page state: _minColumnWidth from the time
            // radios, _mediaSize from the paper combo and _orientation from the orientation combo.
            // Most controls are reached with ?. because it runs while the page is still being
            // built, leaving defaults for controls that do not exist yet.
            var settings = new OutputSettings();

            // 出力範囲の取得
            var rangeType = RangeTypeComboBox?.SelectedItem as ComboBoxItem;
            if (rangeType != null)
            {
                // With no range selected RangeType keeps OutputSettings' default value, and the
                // switch below then builds the custom-range period.
                settings.RangeType = rangeType.Content.ToString();
            }

            switch (settings.RangeType)
            {
                case "月":
                    if (MonthComboBox.SelectedItem is MonthSelectionItem monthSelection)
                    {
                        // Period is display text for titles: the month's "yyyy年MM月", the week
                        // item's DisplayText, the day as "yyyy/MM/dd", or "start ～ end" for a
                        // custom range.
                        settings.Period = monthSelection.DisplayText;
                    }
                    break;

                case "週":
                    if (WeekSelectionComboBox.SelectedItem is WeekSelectionItem weekSelection)
                    {
                        settings.Period = weekSelection.DisplayText;
                    }
                    break;

                case "日":
                    if (TargetDayPicker?.SelectedDate != null)
                    {
                        settings.Period = TargetDayPicker.SelectedDate.Value.ToString("yyyy/MM/dd");
                    }
                    break;

                default:
                    // An empty picker leaves its side blank, so two empty pickers give " ～ ".
                    string start = DateFromPicker?.SelectedDate?.ToString("yyyy/MM/dd") ?? "";
                    string end = DateToPicker?.SelectedDate?.ToString("yyyy/MM/dd") ?? "";
                    settings.Period = $"{start} ～ {end}";
                    break;
            }

            // 表示項目の取得
            settings.DisplayItems = new List<string>();
            // Comparing with true maps an unchecked or indeterminate radio, and a missing one, to
            // false.
            settings.ShowTimeAlwaysRadio = ShowTimeAlwaysRadio?.IsChecked == true;
            settings.ShowTimeConditionalRadio = ShowTimeConditionalRadio?.IsChecked == true;
            settings.ShowTimeNeverRadio = ShowTimeNeverRadio?.IsChecked == true;
            settings.ShowMemo = _isMemoVisible;

            // With no time radio checked _minColumnWidth keeps its last value.
            if (settings.ShowTimeNeverRadio)
            {
                _minColumnWidth = 60;
            }
            else if (settings.ShowTimeConditionalRadio || settings.ShowTimeAlwaysRadio)
            {
                _minColumnWidth = 100;
            }
            
            // 勤務時間の表示方法
            if (settings.ShowTimeAlwaysRadio) settings.DisplayItems.Add("勤務時間（常時表示）");
            else if(settings.ShowTimeConditionalRadio) settings.DisplayItems.Add("勤務時間（条件付き）");

            // 用紙サイズ
            var pageSize = PageSizeComboBox?.SelectedItem as ComboBoxItem;
            // The paper text maps to a PrintTicket media name; any other text leaves _mediaSize as
            // it was.
            if (pageSize != null)
            {
                settings.PageSize = pageSize.Content.ToString();
                switch (settings.PageSize)
                {
                    case "A4":
                        _mediaSize = PageMediaSizeName.ISOA4;
                        break;
                    case "A3":
                        _mediaSize = PageMediaSizeName.ISOA3;
                        break;
                    case "A2":
                        _mediaSize = PageMediaSizeName.ISOA2;
                        break;
                    case "B4":
                        _mediaSize =PageMediaSizeName.ISOB4;
                        break;
                    case "B5":
                        _mediaSize = PageMediaSizeName.JISB5;
                        break;
                    case "Legal":
                        _mediaSize = PageMediaSizeName.NorthAmericaLegal;
                        break;
                }
            }

            // 向き
            var orientation = OrientationComboBox?.SelectedItem as ComboBoxItem;
            // "縦" maps to portrait and "横" to landscape; any other text leaves _orientation
            // unchanged.
            if (orientation != null)
            {
                settings.Orientation = orientation.Content.ToString();
                switch (settings.Orientation)
                {
                    case "縦":
                        _orientation = PageOrientation.Portrait;
                        break;
                    case "横":
                        _orientation = PageOrientation.Landscape;
                        break;
                }
            }

            // 余白
            var margin = marginComboBox?.SelectedItem as ComboBoxItem;
            // The margin is kept as text; Print_Click and PrintFlowDocument turn it into padding.
            if (margin != null)
            {
                settings.Margin = margin.Content.ToString();
            }

            // 部数
            var copies = CopiesTextBox?.Text;
            // Copies are stored as raw text and parsed only in PrintFlowDocument.
            if (copies != null)
            {
                settings.Copies = copies;
            }

            // 勤務時間の選択された状態を保存
            settings.SelectedWorkTimes.Clear();
            // Rebuilds SelectedWorkTimes from the ticked checkboxes, by their Tag keys, inside the
            // StackPanel that InitializeWorkTimeCheckboxes adds; the header TextBlock and the edit
            // button fail the type tests and are skipped.
            foreach (var child in WorkTimeSettingsArea.Children)
            {
                if (child is StackPanel panel)
                {
                    foreach (var item in panel.Children)
                    {
                        if (item is CheckBox checkBox && checkBox.IsChecked == true)
                        {
                            settings.SelectedWorkTimes.Add(checkBox.Tag.ToString());
                        }
                    }
                }
            }

            return settings;
        }


        // 用紙サイズから実際のピクセル値を取得するメソッド（96dpi基準）
        private Size GetPaperSizeInPixels(OutputSettings settings)
        {
            // mm単位のサイズ
            var paperSizes = new Dictionary<string, Size>
            {
                { "A4", new Size(210, 297) },
                { "A3", new Size(297, 420) },
                { "A2", new Size(420, 594) },
                { "B4", new Size(250, 353) },
                { "B5", new Size(176, 250) },
                { "Legal", new Size(216, 356) },
                { "Letter", new Size(216, 279) }
            };

            // デフォルトはA4
            if (!paperSizes.TryGetValue(settings.PageSize, out var mmSize))
            {
                // Paper names missing from the table fall back to A4.
                mmSize = paperSizes["A4"];
            }

            // Only the text "横" means landscape.
            bool isLandscape = settings.Orientation == "横";

            // 向きに応じて幅と高さを調整
            double width = isLandscape ? Math.Max(mmSize.Width, mmSize.Height) : Math.Min(mmSize.Width, mmSize.Height);
            // Min and max of the stored pair give the short and long edges, so orientation alone
            // decides which becomes the width. Millimetres become 96-dpi pixels through inches
            // (25.4 mm each): A4 portrait, 210 × 297 mm, gives about 793.7 × 1122.5 pixels, and
            // landscape swaps them.
            double height = isLandscape ? Math.Min(mmSize.Width, mmSize.Height) : Math.Max(mmSize.Width, mmSize.Height);

            // mmをピクセルに変換 (1mm = 3.7795px at 96dpi)
            return new Size(width * 0.03937007874015748 * 96, height * 0.03937007874015748 * 96);
        }

        /// <summary>
        /// Resizes the Border around PreviewContent to the paper: width is the paper width in
        /// pixels but at least 800, plus 60 for side margins; height is the page's current
        /// ActualHeight minus 200. A4 portrait (793.7) is raised to 800, giving 860; A3 portrait
        /// gives about 1122.5 + 60 = 1182.5.
        /// </summary>
        private void AdjustPreviewSize(OutputSettings settings)
        {
            // Called from control events that can fire before these controls exist.
            if (PreviewContent == null || PreviewScrollViewer == null) return;

            // 用紙サイズに基づいた計算
            var selectedPaperSize = GetPaperSizeInPixels(settings);

            // PreviewContentのBorderを取得
            var border = PreviewContent.Parent as Border;
            // Nothing is resized when PreviewContent's parent is not a Border.
            if (border != null)
            {
                // 左右の余白を追加
                double horizontalPadding = 60; // 両側30pxずつ

                // 実際のサイズを計算（指定した用紙サイズに近づける）
                double optimalWidth = Math.Max(selectedPaperSize.Width, 800); // 最低幅を確保
                double optimalHeight = this.ActualHeight - 200; // 画面高さから余裕を除く

                // Borderのサイズを調整
                border.Width = optimalWidth + horizontalPadding;
                border.Height = optimalHeight;
            }
        }
        // プレビューのマウスホイールスクロール
        private void PreviewScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel event scrolls one line whatever the size of e.Delta. With Shift alone the
            // wheel scrolls sideways, a positive delta (wheel turned away from the user) moving
            // left; any other modifier combination, such as Ctrl+Shift, scrolls vertically.
            var scrollViewer = sender as ScrollViewer;
            if (scrollViewer == null) return;

            // Shiftキー押下時は横スクロール、それ以外は縦スクロール
            if (Keyboard.Modifiers == ModifierKeys.Shift)
            {
                if (e.Delta > 0)
                {
                    scrollViewer.LineLeft();
                }
                else
                {
                    scrollViewer.LineRight();
                }
                // Marking the event handled stops the ScrollViewer's own wheel scrolling, so the
                // default vertical scroll does not also run.
                e.Handled = true;
            }
            else
            {
                if (e.Delta > 0)
                {
                    scrollViewer.LineUp();
                }
                else
                {
                    scrollViewer.LineDown();
                }
                e.Handled = true;
            }
        }
    }
}
