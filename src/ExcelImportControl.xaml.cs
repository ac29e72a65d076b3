/*
 * Lets the user pick a .xlsx shift workbook by click or drag-and-drop, then imports it after a
 * confirmation. The chosen path is kept in _selectedExcelFilePath and enables the Import button,
 * and Cancel resets both. Import shows the parent StartupPage's loading overlay and parses the
 * workbook on a worker thread. It then saves the user and staff lists and writes the shift data to
 * a .vshift file under the documents folder. Finally it navigates the shell to MainPage and shows
 * the import result dialog.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace V_Shift
{
    /// <summary>
    /// ExcelImportControl.xaml の相互作用ロジック
    /// </summary>
    public partial class ExcelImportControl : UserControl
    {
        /// <summary>
        /// Shell used to navigate after a successful import; when null, the import shows an error
        /// message instead of navigating.
        /// </summary>
        private ShellWindow _shell;
        /// <summary>
        /// Null until a file is picked or dropped, and reset to null by Cancel.
        /// </summary>
        private string _selectedExcelFilePath; // 選択されたExcelファイルパス

        public ExcelImportControl(ShellWindow shell)
        {
            InitializeComponent();
            _shell = shell;

            // エリアクリック（初期表示状態のみ有効）
            ExcelDropArea.MouseLeftButtonDown += (s, e) =>
            {
                // The dialog filter allows only .xlsx, so unlike the drop path no extension check
                // follows.
                var ofd = new Microsoft.Win32.OpenFileDialog 
                { 
                    Filter = "Excelファイル (*.xlsx)|*.xlsx", 
                    Title = "シフト表Excelファイルを選択" 
                };
                // ShowDialog returns a nullable bool, and only an explicit true updates the
                // selection; cancelling keeps any earlier choice.
                if (ofd.ShowDialog() == true)
                {
                    _selectedExcelFilePath = ofd.FileName;
                    DropAreaText.Text = Path.GetFileName(_selectedExcelFilePath);
                    ImportButton.IsEnabled = true;
                }
            };

            // ドラッグ&ドロップ
            ExcelDropArea.DragEnter += (s, e) =>
            {
                // The drag is marked as a copy only for file drops, so other data shows the
                // no-drop cursor.
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                    e.Effects = DragDropEffects.Copy;
                else
                    e.Effects = DragDropEffects.None;
                e.Handled = true;
            };
            ExcelDropArea.Drop += (s, e) =>
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
                    // Only the first dropped file is considered, and only when its extension is
                    // .xlsx in any letter case. For example, Shift.XLSX is accepted, while a .csv
                    // drop is ignored and the previous selection is kept.
                    if (paths.Length > 0 && Path.GetExtension(paths[0]).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
                    {
                        _selectedExcelFilePath = paths[0];
                        DropAreaText.Text = Path.GetFileName(_selectedExcelFilePath);
                        ImportButton.IsEnabled = true;
                    }
                }
            };

            // キャンセルボタン
            CancelButton.Click += (s, e) =>
            {
                // Clearing the path and disabling Import returns the control to its initial state,
                // and the literal text restores the original prompt.
                _selectedExcelFilePath = null;
                DropAreaText.Text = "ここにエクセルファイルをドラッグ＆ドロップ\nまたはクリックしてファイルを選択";
                ImportButton.IsEnabled = false;
            };

            // インポートボタン
            ImportButton.Click += async (s, e) =>
            {
                // Guard for a click while no path is selected.
                if (string.IsNullOrEmpty(_selectedExcelFilePath))
                {
                    MessageBox.Show("ファイルを選択してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The import replaces the current user and staff lists, so it goes ahead only when
                // the user answers OK.
                var result = MessageBox.Show("インポートを実行すると、現在の職員リスト・利用者リストは初期化され、既存のシフトファイルも使えなくなります。本当によろしいですか？", "インポートの確認", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (result != MessageBoxResult.OK) return;
                
                // The overlay is optional: if there is no StartupPage ancestor, the import runs
                // without it.
                var startupPage = FindParentStartupPage();
                startupPage?.ShowLoadingOverlay();
                // finally hides the overlay even if the import throws.
                try
                {
                    await ImportExcelFileAsync();
                }
                finally
                {
                    startupPage?.HideLoadingOverlay();
                }
            };
        }

        /// <summary>
        /// Walks VisualTreeHelper parents upward from this control and returns the first
        /// StartupPage, or null once the root is passed.
        /// </summary>
        private StartupPage FindParentStartupPage()
        {
            DependencyObject parent = this;
            while (parent != null)
            {
                if (parent is StartupPage sp)
                    return sp;
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        /// <summary>
        /// Runs the import pipeline: each failure shows a message box and returns early. Exceptions
        /// that no inner handler catches land in the outer catch, so none reach the click handler.
        /// </summary>
        private async System.Threading.Tasks.Task ImportExcelFileAsync()
        {
            try
            {
                // These options tolerate bad sheets and errors and cap the scan at 10000 rows and
                // 100 columns; ExcelShiftParser decides how they are applied.
                var parseOptions = new ExcelShiftParser.ParseOptions
                {
                    SkipInvalidSheets = true,
                    ContinueOnError = true,
                    ValidateData = true,
                    MaxRowsToProcess = 10000,
                    MaxColumnsToProcess = 100
                };
                
                // Parsing runs on the thread pool so the UI thread stays responsive and the
                // overlay can render; the await then resumes on the UI thread for the message
                // boxes.
                var excelData = await System.Threading.Tasks.Task.Run(() => 
                    ExcelShiftParser.ParseExcel(_selectedExcelFilePath, parseOptions));
                    
                // A null result means the parser produced no data at all, which is handled apart
                // from data that parsed with errors.
                if (excelData == null)
                {
                    MessageBox.Show("Excelファイルの解析に失敗しました。ファイル形式が正しいか確認してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // エラーがあれば、職員・利用者リストを保存し、リザルトダイアログを表示
                if (!excelData.IsValid)
                {
                    // For a result flagged invalid, the lists are still saved and any save
                    // exception is discarded so the result dialog always appears. No shift file is
                    // written and there is no navigation.
                    try
                    {
                        UserManager.SaveUsers(excelData.Users);
                        EmployeeManager.SaveEmployees(excelData.Staff);
                    }
                    catch { }
                    var dialog = new ImportResultDialog(excelData);
                    dialog.Owner = Application.Current.MainWindow;
                    // RetryRequested only closes the dialog, leaving this control open for another
                    // file choice.
                    dialog.RetryRequested += (sender, args) =>
                    {
                        dialog.Close();
                    };
                    dialog.ShowDialog();
                    return;
                }
                // 職員リスト・利用者リストの保存
                try
                {
                    // Here a save failure returns before the shift file is written, so no .vshift
                    // file is produced when the lists could not be saved.
                    UserManager.SaveUsers(excelData.Users);
                    EmployeeManager.SaveEmployees(excelData.Staff);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("データの保存中にエラーが発生しました: " + ex.Message, "保存エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // シフトデータファイルの保存
                string savePath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "V-Shift",
                    System.IO.Path.GetFileNameWithoutExtension(_selectedExcelFilePath) + ".vshift"
                );
                // Ensures the V-Shift folder exists; for a workbook named June.xlsx the target is
                // <Documents>\V-Shift\June.vshift. An exception from creating the folder falls to
                // the outer catch.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(savePath));
                
                try
                {
                    ShiftDataManager.SaveShiftData(excelData.ShiftDataFile, savePath);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("シフトデータの保存中にエラーが発生しました: " + ex.Message, "保存エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Confirms that SaveShiftData actually produced the file before navigating to it.
                if (!System.IO.File.Exists(savePath))
                {
                    MessageBox.Show("ファイルの保存に失敗しました。", "保存エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // MainPageへ遷移
                if (_shell != null)
                {
                    // MainPage is opened on today's date with the new file path and the workbook
                    // name without its extension; MainPage defines what the remaining arguments
                    // mean.
                    _shell.NavigateTo(new MainPage(_shell, null, DateTime.Today, savePath, System.IO.Path.GetFileNameWithoutExtension(_selectedExcelFilePath),true));
                }
                else
                {
                    MessageBox.Show("メインウィンドウの参照がありません。アプリケーションを再起動してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                
                // インポート成功後にリザルトダイアログを表示
                var resultDialog = new ImportResultDialog(excelData);
                // The result dialog appears after navigation, even when the shell was missing, and
                // is owned by the application's main window.
                resultDialog.Owner = Application.Current.MainWindow;
                resultDialog.RetryRequested += (sender, args) =>
                {
                    resultDialog.Close();
                };
                resultDialog.ShowDialog();
            }
            catch (Exception ex)
            {
                // Parse, folder and navigation exceptions are all reported here as a load failure.
                MessageBox.Show("Excelファイルの読み込みに失敗しました:\n" + ex.Message, "インポートエラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
