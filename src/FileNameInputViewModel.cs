/*
 * Collects a name, a target folder and an auto-save choice for a new shift file, then creates that
 * file and opens it. Next builds the path, asks before overwriting and writes an empty
 * ShiftDataFile as JSON. It then records the file as recent and sends the shell to MainPage;
 * Cancel goes back to StartupPage. The name starts at a preset value and the folder at the user's
 * Documents folder.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Win32;
using System.IO;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Windows;

namespace V_Shift
{
    // FileNameInputPage.xaml.cs の DataContext として割り当て
    public class FileNameInputViewModel : INotifyPropertyChanged
    {
        private string _fileName = string.Empty;
        public string FileName
        {
            get => _fileName;
            set
            {
                // IsNextEnabled is derived from FileName, so its change is raised here too,
                // keeping the bound button in step.
                if (_fileName != value)
                {
                    _fileName = value;
                    OnPropertyChanged(nameof(FileName));
                    OnPropertyChanged(nameof(IsNextEnabled));
                }
            }
        }

        private bool _isAutoSaveMode = true;
        public bool IsAutoSaveMode
        {
            get => _isAutoSaveMode;
            set
            {
                if (_isAutoSaveMode != value)
                {
                    _isAutoSaveMode = value;
                    OnPropertyChanged(nameof(IsAutoSaveMode));
                }
            }
        }

        private string _saveDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        public string SaveDirectory
        {
            get => _saveDirectory;
            set
            {
                if (_saveDirectory != value)
                {
                    _saveDirectory = value;
                    OnPropertyChanged(nameof(SaveDirectory));
                }
            }
        }

        private readonly ShellWindow _shell;
        private readonly Action<string, string, bool> _onFileNameSelected;

        private bool _isNextEnabled;

        public bool IsNextEnabled
        {
            // The getter ignores the stored field and is computed from FileName, so it is true for
            // any name with a non-space character.
            get => !string.IsNullOrWhiteSpace(FileName);
            set
            {
                _isNextEnabled = value;
                OnPropertyChanged(nameof(IsNextEnabled));
            }
        }

        public ICommand BrowseFolderCommand { get; }
        public ICommand NextCommand { get; }
        public ICommand CancelCommand { get; }

        public FileNameInputViewModel(ShellWindow shell, Action<string, string, bool> onFileNameSelected)
        {
                    _shell = shell;
                    _onFileNameSelected = onFileNameSelected;
                    FileName = "新規シフト";

            BrowseFolderCommand = new RelayCommand(BrowseFolder);
            NextCommand = new RelayCommand(Next);
            CancelCommand = new RelayCommand(Cancel);
        }

        private void BrowseFolder()
        {
            // A save dialog stands in for a folder picker: the user confirms a placeholder file
            // name, and only its directory part is kept.
            var dialog = new SaveFileDialog
            {
                InitialDirectory = SaveDirectory,
                Title = "保存先フォルダを選択してください",
                FileName = "dummy.txt", // 仮の名前（フォルダだけ選ばせたい場合）
                Filter = "テキストファイル|*.txt"
            };

            if (dialog.ShowDialog() == true)
            {
                // ユーザーが選び直したフォルダを取得
                this.SaveDirectory = Path.GetDirectoryName(dialog.FileName);
            }
        }

        private void Next()
        {
            if (string.IsNullOrWhiteSpace(FileName))
            {
                MessageBox.Show("ファイル名を入力してください", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 保存先フルパス作成
            string fullPath = System.IO.Path.Combine(SaveDirectory, FileName);
            // The extension is added unless it is already there. "C:\Docs" plus "plan" becomes
            // "C:\Docs\plan.vshift", while "plan.vshift" stays as typed.
            if (!fullPath.EndsWith(".vshift"))
            {
                fullPath += ".vshift";
            }

            //　同じ名前のファイルが存在するか確認
            if (File.Exists(fullPath))
            {
                var result = MessageBox.Show("指定したファイルは既に存在します。上書きしますか？", "確認", MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                    return;
            }

            // 新規に作成（全部空）
            var newFile = new ShiftDataFile
            {
                Rows = new List<TimelineRowInfo>(),
                DailyEntries = new Dictionary<string, List<ShiftEntry>>()
            };
            string json = JsonConvert.SerializeObject(newFile, Newtonsoft.Json.Formatting.Indented);
            // The write comes before any recent-list update or navigation, so a failed write
            // leaves the user on this page with nothing recorded.
            try
            {
                File.WriteAllText(fullPath, json);
            }
            catch (Exception ex)
            {
                // 使えない文字を含むファイル名や、書き込めないフォルダ
                MessageBox.Show("ファイルの作成に失敗しました: " + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Only a file that was written successfully reaches the recent list.
            ShiftDataManager.AddRecentFile(fullPath);

            var shiftData = new ShiftData
            {
                Date = DateTime.Today,
                FilePath = fullPath,
                FileName = FileName,
                Entries = new List<ShiftEntry>()
            };
            // MainPage receives the name as typed, without the added extension, along with the
            // full path and the chosen auto-save mode.
            _shell.NavigateTo(new MainPage(
                _shell,
                shiftData,
                DateTime.Today,
                fullPath,
                FileName,
                    IsAutoSaveMode));
        }

        private void Cancel()
        {
            _shell.NavigateTo(new StartupPage(_shell));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
