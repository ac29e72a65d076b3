/*
 * Picks an .xlsx shift file, either by clicking the drop area or by dropping a file on it, and
 * then imports it. Import closes this dialog at once and shows the loading overlay of the
 * StartupPage shown in the shell's frame. It then parses the file on a worker thread. A parse
 * result with errors saves the users and staff, then shows ImportResultDialog without navigating.
 * A clean result also saves the shift data as a .vshift file under Documents, navigates to
 * MainPage and then shows the result dialog. Retry from either result dialog opens a fresh copy of
 * this dialog.
 */
using System;
using System.Windows;
using V_Shift;

namespace V_Shift
{
    public partial class InitialSetupDialog : Window
    {
        private ShellWindow _shell;

        public InitialSetupDialog(ShellWindow shell)
        {
            InitializeComponent();
            _shell = shell;

            // ドロップエリアのイベント
            ExcelDropArea.MouseLeftButtonDown += (s, e) =>
            {
                // Import stays disabled until a file is chosen; this and the drop handler are the
                // two places that enable it.
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "Excelファイル (*.xlsx)|*.xlsx",
                    Title = "シフト表Excelファイルを選択"
                };
                // ShowDialog returns bool?, so comparing to true treats both cancel and null as no
                // choice.
                if (dlg.ShowDialog() == true)
                {
                    SelectedExcelFilePath = dlg.FileName;
                    DropAreaText.Text = System.IO.Path.GetFileName(SelectedExcelFilePath);
                    ImportButton.IsEnabled = true;
                }
            };

            // ドラッグ&ドロップ対応
            ExcelDropArea.DragEnter += (s, e) =>
            {
                // Only the presence of files is checked here; the extension is checked on drop, so
                // a non-.xlsx file shows the copy cursor but is then ignored.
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
                    string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                    // Only the first dropped file is used. A wrong extension leaves the earlier
                    // choice and button state as they were.
                    if (files.Length > 0 && System.IO.Path.GetExtension(files[0]).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
                    {
                        SelectedExcelFilePath = files[0];
                        DropAreaText.Text = System.IO.Path.GetFileName(SelectedExcelFilePath);
                        ImportButton.IsEnabled = true;
                    }
                }
            };

            CancelButton.Click += (s, e) =>
            {
                DialogResultValue = false;
                Close();
            };

            // The page is resolved once, when the dialog is built; if the frame shows some other
            // page, the overlay calls are skipped.
            var startupPage = _shell?.MainFrame?.Content as StartupPage;

            // Closing before the await lets the user see the overlay instead of the dialog. The
            // handler keeps running on the UI thread after the window is gone and still uses its
            // Dispatcher.
            ImportButton.Click += async (s, e) =>
            {
                DialogResultValue = true; // まずダイアログを閉じることを示唆するために設定

                // ローディングオーバーレイを表示
                startupPage?.ShowLoadingOverlay();

                // ダイアログを即座に閉じて、移行体験を滑らかにします。
                Close();

                // 処理をバックグラウンドで実行
                await ImportExcelFileAsync();

                // ローディング後にオーバーレイを隠す
                startupPage?.HideLoadingOverlay();
            };
        }

        /// <summary>
        /// Set by the picker or by a drop, and read by ImportExcelFileAsync and by the file name
        /// shown in the drop area.
        /// </summary>
        public string SelectedExcelFilePath { get; private set; }
        /// <summary>
        /// Stays false unless Import is pressed; Cancel sets it to false again.
        /// </summary>
        public bool? DialogResultValue { get; private set; } = false;

        private async System.Threading.Tasks.Task ImportExcelFileAsync()
        {
            // Without a chosen path nothing happens and no message is shown.
            if (!string.IsNullOrEmpty(SelectedExcelFilePath))
            {
                try
                {
                    // ファイルの存在確認
                    if (!System.IO.File.Exists(SelectedExcelFilePath))
                    {
                        await Dispatcher.InvokeAsync(() => MessageBox.Show("指定されたファイルが見つかりません。"));
                        return;
                    }

                    // パフォーマンス設定の適用
                    var parseOptions = new ExcelShiftParser.ParseOptions
                    {
                        SkipInvalidSheets = true,      // 不正なシートをスキップ
                        ContinueOnError = true,        // エラーでも継続
                        ValidateData = true,           // データ検証を有効化
                        MaxRowsToProcess = 10000,      // 最大行数制限
                        MaxColumnsToProcess = 100      // 最大列数制限
                    };

                    // パフォーマンス改善のため、Excel解析をバックグラウンドで実行
                    ExcelShiftParser.ExcelParseResult excelData = null;
                    // Parsing runs on a thread-pool thread; the result comes back through the
                    // captured local, which is read only after the await.
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        excelData = ExcelShiftParser.ParseExcel(SelectedExcelFilePath, parseOptions);

                    });

                    if (excelData == null)
                    {
                        await Dispatcher.InvokeAsync(() => MessageBox.Show("Excelファイルの解析に失敗しました。ファイル形式が正しいか確認してください。"));
                        return;
                    }

                    // エラーがある場合はインポート結果ダイアログを表示
                    if (!excelData.IsValid)
                    {
                        // 部分的なエラーでも、成功したデータを保存してからダイアログを表示
                        await System.Threading.Tasks.Task.Run(() =>
                        {
                            // Save failures are swallowed here so that the result dialog is still
                            // shown.
                            try
                            {
                                UserManager.SaveUsers(excelData.Users);
                                EmployeeManager.SaveEmployees(excelData.Staff);
                            }
                            catch (Exception)
                            {
                                // データ保存エラーは無視して継続
                            }
                        });

                        await Dispatcher.InvokeAsync(() =>
                        {
                            var resultDialog = new ImportResultDialog(excelData);
                            resultDialog.Owner = Application.Current.MainWindow;
                            // The retry handler closes the result dialog and opens a new setup
                            // dialog as a modal window from inside that event.
                            resultDialog.RetryRequested += (s, e) =>
                            {
                                // 再試行が要求されたら、ダイアログを閉じて InitialSetupDialog を再度表示
                                resultDialog.Close();
                                var setupDialog = new InitialSetupDialog(this._shell); // shellを渡す
                                setupDialog.Owner = Application.Current.MainWindow;
                                setupDialog.ShowDialog();
                            };
                            resultDialog.ShowDialog();
                        });
                        return;
                    }

                    // 利用者データ・職員データをローカル保存（バックグラウンドで実行）
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        // A failure is rethrown with a prefixed message, which the outer catch
                        // shows in a box; the shift data is then not saved.
                        try
                        {
                            UserManager.SaveUsers(excelData.Users);
                            EmployeeManager.SaveEmployees(excelData.Staff);
                        }
                        catch (Exception ex)
                        {
                            throw new Exception($"データの保存中にエラーが発生しました: {ex.Message}");
                        }
                    });

                    // シフトデータを保存
                    string savePath = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                        "V-Shift",
                        System.IO.Path.GetFileNameWithoutExtension(SelectedExcelFilePath) + ".vshift");
                    // CreateDirectory does nothing if the folder exists, and ensures the save
                    // below has a target folder.
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(savePath));

                    // シフトデータの保存もバックグラウンドで実行
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        try
                        {
                            ShiftDataManager.SaveShiftData(excelData.ShiftDataFile, savePath);
                        }
                        catch (Exception ex)
                        {
                            throw new Exception($"シフトデータの保存中にエラーが発生しました: {ex.Message}");
                        }
                    });

                    // 保存確認
                    if (!System.IO.File.Exists(savePath))
                    {
                        await Dispatcher.InvokeAsync(() => MessageBox.Show("ファイルの保存に失敗しました。"));
                        return;
                    }

                    // 最後にシフトデータを表示するページに遷移（UIスレッドで実行）
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (_shell != null)
                        {
                            // 保存したファイル名（拡張子を除去）をタイトルに設定
                            string fileName = System.IO.Path.GetFileNameWithoutExtension(SelectedExcelFilePath);
                            // Navigation happens before the result dialog opens, so the new page
                            // is already behind the modal result window.
                            _shell.NavigateTo(new MainPage(
                                _shell,
                                null,
                                DateTime.Today,
                                filePath: savePath,
                                fileName,
                                true
                            ));
                        }
                        else
                        {
                            // _shellがnullの場合の代替処理
                            MessageBox.Show("メインウィンドウの参照がありません。アプリケーションを再起動してください。");
                        }

                        // インポート結果ダイアログを最後に表示（ユーザーが後で確認可能）
                        var resultDialog = new ImportResultDialog(excelData);
                        resultDialog.Owner = Application.Current.MainWindow;
                        resultDialog.RetryRequested += (s, e) =>
                        {
                            // 再試行が要求されたら、ダイアログを閉じて InitialSetupDialog を再度表示
                            resultDialog.Close();
                            var setupDialog = new InitialSetupDialog(this._shell); // shellを渡す
                            setupDialog.Owner = Application.Current.MainWindow;
                            setupDialog.ShowDialog();
                        };
                        resultDialog.ShowDialog();
                    });
                }
                catch (Exception ex)
                {
                    // Every exception from parsing or saving inside the try ends here as one error
                    // box with the exception message.
                    await Dispatcher.InvokeAsync(() => MessageBox.Show($"Excelファイルの読み込みに失敗しました:\n{ex.Message}", "インポートエラー", MessageBoxButton.OK, MessageBoxImage.Error));
                }
            }
        }
    }
}
