/*
 * Shows the outcome of an Excel shift import in a window. The window wraps the parse result in
 * ImportResultViewModel and uses it as the DataContext for the XAML bindings. The view model
 * copies the counts, errors, warnings and logs. It then sorts the warnings two ways: into fixed
 * categories for the text report, and into a filtered list that follows the filter buttons. The
 * code-behind handles copying lists to the clipboard and keeping the filter button colours in line
 * with the filter. It also raises RetryRequested before closing.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using V_Shift;

namespace V_Shift
{
    public partial class ImportResultDialog : Window
    {
        private ImportResultViewModel _viewModel;
        /// <summary>
        /// Raised before the window closes, so a handler still sees the dialog open. The handler
        /// alone decides what a retry does.
        /// </summary>
        public event EventHandler RetryRequested;

        /// <summary>
        /// The parse result is read once, into the view model; later changes to it are not
        /// reflected in the window.
        /// </summary>
        public ImportResultDialog(ExcelShiftParser.ExcelParseResult result)
        {
            InitializeComponent();
            _viewModel = new ImportResultViewModel(result);
            this.DataContext = _viewModel;
        }

        /// <summary>
        /// The button's Tag picks which list to copy, joined with "\n". An unknown Tag or an empty
        /// list leaves the text empty, so the clipboard is untouched and no message box appears.
        /// </summary>
        private void CopyToClipboard_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var tag = button?.Tag as string;

            if (tag != null)
            {
                string contentToCopy = "";
                switch (tag)
                {
                    case "Errors":
                        contentToCopy = string.Join("\n", _viewModel.Errors);
                        break;
                    case "Warnings":
                        contentToCopy = string.Join("\n", _viewModel.FilteredWarnings); // フィルタリングされた警告をコピー
                        break;
                    case "Logs":
                        contentToCopy = string.Join("\n", _viewModel.Logs);
                        break;
                }

                if (!string.IsNullOrEmpty(contentToCopy))
                {
                    Clipboard.SetText(contentToCopy);
                    MessageBox.Show("クリップボードにコピーしました。", "コピー完了", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// The Tag carries the filter key ("All", "ShiftData", "TableFormat" or "Other"), which is
        /// used for both the list and the button colours. The list and the colours must use the
        /// same key to stay in step.
        /// </summary>
        private void FilterButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var filterType = button?.Tag as string;

            if (filterType != null)
            {
                _viewModel.SetWarningFilter(filterType);
                UpdateFilterButtonStyles(filterType);
            }
        }

        /// <summary>
        /// Buttons are looked up by their XAML names, so renaming one in XAML silently disables all
        /// highlighting.
        /// </summary>
        private void UpdateFilterButtonStyles(string activeFilter)
        {
            var allButton = FindName("AllWarningsButton") as Button;
            var shiftDataButton = FindName("ShiftDataWarningsButton") as Button;
            var tableFormatButton = FindName("TableFormatWarningsButton") as Button;
            var otherButton = FindName("OtherWarningsButton") as Button;

            if (allButton == null || shiftDataButton == null || tableFormatButton == null || otherButton == null)
            {
                return; // ボタンが見つからない場合は何もしない
            }

            // すべてのボタンのスタイルをリセット
            allButton.Background = System.Windows.Media.Brushes.Gray;
            allButton.BorderBrush = System.Windows.Media.Brushes.Gray;
            shiftDataButton.Background = System.Windows.Media.Brushes.Gray;
            shiftDataButton.BorderBrush = System.Windows.Media.Brushes.Gray;
            tableFormatButton.Background = System.Windows.Media.Brushes.Gray;
            tableFormatButton.BorderBrush = System.Windows.Media.Brushes.Gray;
            otherButton.Background = System.Windows.Media.Brushes.Gray;
            otherButton.BorderBrush = System.Windows.Media.Brushes.Gray;

            // アクティブなボタンにスタイルを適用
            switch (activeFilter)
            {
                // Each button was just reset to gray, so a key that matches no case leaves every
                // button gray.
                case "All":
                    allButton.Background = System.Windows.Media.Brushes.DodgerBlue;
                    allButton.BorderBrush = System.Windows.Media.Brushes.DodgerBlue;
                    break;
                case "ShiftData":
                    shiftDataButton.Background = System.Windows.Media.Brushes.DodgerBlue;
                    shiftDataButton.BorderBrush = System.Windows.Media.Brushes.DodgerBlue;
                    break;
                case "TableFormat":
                    tableFormatButton.Background = System.Windows.Media.Brushes.DodgerBlue;
                    tableFormatButton.BorderBrush = System.Windows.Media.Brushes.DodgerBlue;
                    break;
                case "Other":
                    otherButton.Background = System.Windows.Media.Brushes.DodgerBlue;
                    otherButton.BorderBrush = System.Windows.Media.Brushes.DodgerBlue;
                    break;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The event fires first, so subscribers run while this window still exists; Close()
        /// follows whatever they do.
        /// </summary>
        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            RetryRequested?.Invoke(this, EventArgs.Empty);
            Close();
        }
    }

    // Warningカテゴリを表すクラス
    public class WarningCategory
    {
        public string CategoryName { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
        /// <summary>
        /// Used to drop empty categories after sorting, so the report never prints a heading with
        /// no lines under it.
        /// </summary>
        public bool HasWarnings => Warnings.Any();
    }

    // XAMLのBindingで使う表示用ViewModel
    public class ImportResultViewModel : INotifyPropertyChanged
    {
        public int UserCount { get; set; }
        public int StaffCount { get; set; }
        public int ShiftDataCount { get; set; }
        /// <summary>
        /// These collections are fixed at construction; only FilteredWarnings is refilled later.
        /// </summary>
        public ObservableCollection<string> Errors { get; }
        public ObservableCollection<string> Warnings { get; } // 全警告リスト（フィルタリング前）
        public ObservableCollection<string> Logs { get; }

        private ObservableCollection<string> _filteredWarnings; // フィルタリングされた警告リスト
        /// <summary>
        /// The setter raises a change, but SetWarningFilter refills the existing instance in place
        /// instead, so bound lists update through the collection's own change events.
        /// </summary>
        public ObservableCollection<string> FilteredWarnings // XAMLのBindingで使用
        {
            get => _filteredWarnings;
            set
            {
                _filteredWarnings = value;
                OnPropertyChanged(nameof(FilteredWarnings));
            }
        }

        public List<WarningCategory> WarningCategories { get; set; }

        public bool HasErrors => Errors.Count > 0;
        public bool HasWarnings => Warnings.Count > 0;
        public bool HasLogs => Logs.Count > 0;
        /// <summary>
        /// Derived from the collection's count, so anything that changes the contents must raise
        /// this name itself; SetWarningFilter does.
        /// </summary>
        public bool HasFilteredWarnings => FilteredWarnings.Count > 0;
        /// <summary>
        /// For example, three errors give "❌ エラー (3)"; with none the count is left out.
        /// </summary>
        public string ErrorTabHeader => HasErrors ? $"❌ エラー ({Errors.Count})" : "❌ エラー";
        public string ErrorSummary => GenerateErrorSummary();

        private string _currentWarningFilter = "All";

        /// <summary>
        /// Null lists in the result become empty collections and null sub-objects give counts of 0,
        /// so the Has* flags and the report never meet null.
        /// </summary>
        public ImportResultViewModel(ExcelShiftParser.ExcelParseResult result)
        {
            UserCount = result.Users?.Count ?? 0;
            StaffCount = result.Staff?.Count ?? 0;
            ShiftDataCount = result.ShiftDataFile?.DailyEntries?.Count ?? 0;

            Errors = new ObservableCollection<string>(result.Errors ?? new List<string>());
            Warnings = new ObservableCollection<string>(result.Warnings ?? new List<string>());
            Logs = new ObservableCollection<string>(result.Logs ?? new List<string>());

            // 初期状態では全警告を表示
            FilteredWarnings = new ObservableCollection<string>(Warnings);

            // 警告をカテゴリ分け
            WarningCategories = CategorizeWarnings(Warnings.ToList());

            // 初期化完了後にプロパティ変更を通知
            OnPropertyChanged(nameof(ErrorTabHeader));
            OnPropertyChanged(nameof(ErrorSummary));
        }

        /// <summary>
        /// The three categories are built in a fixed order because the loop below addresses them by
        /// index (0 shift data, 1 table format, 2 other). Reordering the list changes where
        /// warnings land.
        /// </summary>
        private List<WarningCategory> CategorizeWarnings(List<string> warnings)
        {
            var categories = new List<WarningCategory>
            {
                new WarningCategory { CategoryName = "シフトデータの不一致" },
                new WarningCategory { CategoryName = "表の形式の問題" },
                new WarningCategory { CategoryName = "その他" }
            };

            // The first matching test wins, so a warning that fits both tests is counted only as a
            // shift-data mismatch. Every warning lands in exactly one category.
            foreach (var warning in warnings)
            {
                if (IsShiftDataMismatch(warning))
                {
                    categories[0].Warnings.Add(warning);
                }
                else if (IsTableFormatIssue(warning))
                {
                    categories[1].Warnings.Add(warning);
                }
                else
                {
                    categories[2].Warnings.Add(warning);
                }
            }

            return categories.Where(c => c.HasWarnings).ToList(); // 警告がないカテゴリは除外
        }

        /// <summary>
        /// Both fragments must appear; a warning with only one of them falls through to the next
        /// test.
        /// </summary>
        private bool IsShiftDataMismatch(string warning)
        {
            // シフトデータの不一致を示す警告
            return warning.Contains("職員") && warning.Contains("が見つかりませんでした");
        }

        /// <summary>
        /// A single hit on any keyword is enough. The keyword "シート" alone therefore sends any
        /// warning that mentions a sheet here, unless the shift-data test matched first.
        /// </summary>
        private bool IsTableFormatIssue(string warning)
        {
            // 表の形式に関する問題を示す警告
            var formatIssueKeywords = new[]
            {
                "無効な日付をスキップしました",
                "シート",
                "に職員情報がありますが、最初の月のシートから読み込まれた職員情報が使用されます"
            };

            return formatIssueKeywords.Any(keyword => warning.Contains(keyword));
        }

        /// <summary>
        /// Filtering uses its own keyword tests, separate from CategorizeWarnings, so the button
        /// lists can differ from the report categories. A warning can match both the ShiftData and
        /// TableFormat tests and then appear under both buttons.
        /// </summary>
        public void SetWarningFilter(string filterType)
        {
            _currentWarningFilter = filterType;

            List<string> filteredWarnings = new List<string>();

            // A key with no case leaves the list empty, so the view is cleared.
            switch (filterType)
            {
                case "All":
                    filteredWarnings = Warnings.ToList();
                    break;
                case "ShiftData":
                    filteredWarnings = Warnings.Where(w => w.Contains("シフトデータ") || w.Contains("表示名") || w.Contains("時間") ||
                                                          (w.Contains("職員") && w.Contains("が見つかりませんでした"))).ToList();
                    break;
                case "TableFormat":
                    // && binds tighter than ||, so each line is one keyword pair and a warning
                    // matches if any pair is fully present.
                    filteredWarnings = Warnings.Where(w => w.Contains("無効な日付") && w.Contains("スキップ") ||
                                                          w.Contains("シート") && w.Contains("職員情報") && w.Contains("最初の月") ||
                                                          w.Contains("表") && w.Contains("形式") ||
                                                          w.Contains("列") && w.Contains("見つかりません") ||
                                                          w.Contains("行") && w.Contains("空")).ToList();
                    break;
                case "Other":
                    // This is the negation of the ShiftData and TableFormat conditions combined,
                    // so "Other" holds exactly the warnings that neither of those buttons would
                    // show.
                    filteredWarnings = Warnings.Where(w => !(w.Contains("シフトデータ") || w.Contains("表示名") || w.Contains("時間") ||
                                                            (w.Contains("職員") && w.Contains("が見つかりませんでした")) ||
                                                            (w.Contains("無効な日付") && w.Contains("スキップ")) ||
                                                            (w.Contains("シート") && w.Contains("職員情報") && w.Contains("最初の月")) ||
                                                            (w.Contains("表") && w.Contains("形式")) ||
                                                            (w.Contains("列") && w.Contains("見つかりません")) ||
                                                            (w.Contains("行") && w.Contains("空")))).ToList();
                    break;
            }

            // Refilling the existing collection keeps the instance the XAML is bound to; each
            // Clear and Add raises a collection change.
            FilteredWarnings.Clear();
            foreach (var warning in filteredWarnings)
            {
                FilteredWarnings.Add(warning);
            }

            // Count-based flags raise no change on their own when the collection is edited, so
            // they are announced here.
            OnPropertyChanged(nameof(HasFilteredWarnings));
            OnPropertyChanged(nameof(ErrorTabHeader));
            OnPropertyChanged(nameof(ErrorSummary));
        }

        // レポート生成
        public string GetFullReport()
        {
            // Warnings are printed by WarningCategories, not by the current filter, so the report
            // always holds every warning. Each section appears only if it has entries.
            var report = new System.Text.StringBuilder();

            report.AppendLine($"=== インポート結果 ===");
            report.AppendLine();

            // 取り込み件数サマリ
            report.AppendLine($"利用者: {UserCount} 名");
            report.AppendLine($"職員: {StaffCount} 名");
            report.AppendLine($"シフトデータ: {ShiftDataCount} 日分");
            report.AppendLine();

            // エラー
            if (Errors.Any())
            {
                report.AppendLine($"=== エラー ===");
                foreach (var error in Errors)
                {
                    report.AppendLine($"• {error}");
                }
                report.AppendLine();
            }

            // 警告
            if (HasWarnings)
            {
                report.AppendLine($"=== 警告 ===");
                foreach (var category in WarningCategories)
                {
                    report.AppendLine($"【{category.CategoryName}】");
                    foreach (var warning in category.Warnings)
                    {
                        report.AppendLine($"• {warning}");
                    }
                    report.AppendLine();
                }
            }

            // ログ
            if (Logs.Any())
            {
                report.AppendLine($"=== 処理ログ ===");
                foreach (var log in Logs)
                {
                    // Log lines go in as they are, with no bullet, unlike errors and warnings.
                    report.AppendLine(log);
                }
            }

            return report.ToString();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string GenerateErrorSummary()
        {
            // An empty string with no errors, so a bound summary shows nothing.
            if (!HasErrors) return "";

            var summary = new List<string>();

            // エラーの種類ごとに集計（複数の語を含むエラーは先に当たった種類だけに数える）
            var fileErrors = Errors.Count(e => e.Contains("ファイル"));
            // Each type excludes the keywords tested before it, so an error is counted once, under
            // the first keyword it contains. For example, an error with both "シート" and "列" counts
            // only as a sheet error.
            var sheetErrors = Errors.Count(e => !e.Contains("ファイル") && e.Contains("シート"));
            var columnErrors = Errors.Count(e => !e.Contains("ファイル") && !e.Contains("シート") && e.Contains("列"));
            var dataErrors = Errors.Count(e => !e.Contains("ファイル") && !e.Contains("シート") && !e.Contains("列") && e.Contains("データ"));
            // Because the groups above never overlap, the remainder is exactly the errors with
            // none of the four keywords, and it is never negative.
            var otherErrors = Errors.Count - fileErrors - sheetErrors - columnErrors - dataErrors;

            if (fileErrors > 0) summary.Add($"ファイルエラー: {fileErrors}件");
            if (sheetErrors > 0) summary.Add($"シートエラー: {sheetErrors}件");
            if (columnErrors > 0) summary.Add($"列エラー: {columnErrors}件");
            if (dataErrors > 0) summary.Add($"データエラー: {dataErrors}件");
            if (otherErrors > 0) summary.Add($"その他: {otherErrors}件");

            // The first line gives the total; the second lists only the types with a non-zero
            // count, joined by ", ".
            return $"読み込みエラーが{Errors.Count}件発生しました。一部のデータが読み込めませんでした。\n" +
                   $"詳細: {string.Join(", ", summary)}";
        }
    }

    // メモを先頭3行までに切り詰めて表示するコンバーター
    public class MemoTextConverter : IValueConverter
    {
        /// <summary>
        /// Only the first three lines of a memo are shown, with "..." added when there are more
        /// lines. A null value shows as an empty string.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return string.Empty;

            string text = value.ToString();
            // The split is on '\n' alone, so with "\r\n" line endings each kept line still ends in
            // '\r'.
            string[] lines = text.Split(new[] { '\n' }, StringSplitOptions.None);
            if (lines.Length > 3)
            {
                // For example, "a\nb\nc\nd" gives "a\nb\nc..."; text with exactly three lines is
                // returned unchanged.
                return string.Join("\n", lines.Take(3)) + "...";
            }
            return text;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The binding is display-only; a two-way binding through this converter throws here.
            throw new NotSupportedException();
        }
    }
}
