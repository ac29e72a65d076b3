/*
 * Drives the home page. It builds the recent-file list from ShiftDataManager's recent paths, marks
 * favorites from FavoriteDataManager, and offers commands to create, open, reveal, favorite and
 * delete files. Each list item carries its own commands, bound to closures over that item, so the
 * item template can act without a parameter. One flag switches between all files and favorites
 * only, and the filtered sequence is worked out again on every read.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using System.Windows;
using System.Windows.Input;
using System.Linq;
using Microsoft.Win32;
using System.Diagnostics;

namespace V_Shift
{
    public class HomeViewModel : INotifyPropertyChanged
    {
        private readonly ShellWindow _shell;

        public ObservableCollection<RecentFileItem> RecentFiles { get; }

        public ICommand CreateNewFileCommand { get; }
        public ICommand OpenFileCommand { get; }
        public ICommand SelectRecentCommand { get; }
        public ICommand SelectFavoriteCommand { get; }
        public ICommand FileOpenCommand { get; }

        /// <summary>
        /// Follows ShowFavoritesOnly, so the setter raises it along with the other derived
        /// properties.
        /// </summary>
        public string EmptyMessage => ShowFavoritesOnly ? "お気に入りはありません" : "最近使ったファイルはありません";

        private bool _showFavoritesOnly;
        public bool ShowFavoritesOnly
        {
            get => _showFavoritesOnly;
            set
            {
                _showFavoritesOnly = value;
                OnPropertyChanged(nameof(ShowFavoritesOnly));
                OnPropertyChanged(nameof(RecentFilesFiltered));
                OnPropertyChanged(nameof(IsRecentSelected));
                OnPropertyChanged(nameof(IsFavoriteSelected));
                OnPropertyChanged(nameof(EmptyMessage));
            }
        }

        /// <summary>
        /// Worked out again on each access, reading each file's last write time from disk.
        /// Favorites-only shows favorites newest first. Otherwise favorites come first and each
        /// group is newest first, so an old favorite still comes before a newer plain file.
        /// </summary>
        public IEnumerable<RecentFileItem> RecentFilesFiltered => ShowFavoritesOnly
            ? RecentFiles.Where(f => f.IsFavorite).OrderByDescending(f => File.GetLastWriteTime(f.FilePath))
            : RecentFiles.OrderByDescending(f => f.IsFavorite).ThenByDescending(f => File.GetLastWriteTime(f.FilePath));

        public bool IsRecentSelected => !ShowFavoritesOnly;
        public bool IsFavoriteSelected => ShowFavoritesOnly;

        public HomeViewModel(ShellWindow shell)
        {
            _shell = shell;
            RecentFiles = new ObservableCollection<RecentFileItem>();
            var favorites = FavoriteDataManager.LoadFavorites();

            foreach (var path in ShiftDataManager.GetRecentFiles())
            {
                // Paths whose file no longer exists are skipped, which also keeps a deleted file
                // off the list on the next load.
                if (File.Exists(path))
                {
                    var fileInfo = new FileInfo(path);
                    // Size is shown in kilobytes to one decimal, so a 2560-byte file reads 2.5KB.
                    // A path missing from the favorites lookup counts as not favorite.
                    var item = new RecentFileItem
                    {
                        FilePath = path,
                        FileName = fileInfo.Name,
                        FileMeta = $"{fileInfo.LastWriteTime:yyyy/MM/dd} · {fileInfo.Length / 1024.0:F1}KB",
                        IsFavorite = favorites.ContainsKey(path) && favorites[path]
                    };
                    // The loop variable is new on each pass, so each closure acts on the row whose
                    // button was pressed.
                    item.ToggleFavoriteCommand = new RelayCommand(() => ToggleFavorite(item));
                    item.DeleteCommand = new RelayCommand(() => DeleteFile(item));
                    RecentFiles.Add(item);
                }
            }

            // This second pass gives every loaded item its reveal-in-Explorer command.
            foreach (var item in RecentFiles)
            {
                item.FileOpenCommand = new RelayCommand(() => OpenFileInExplorer(item.FilePath));
            }
            CreateNewFileCommand = new RelayCommand(() =>
            {
                // The callback acts only on success: it saves an empty shift record for today to
                // the chosen path and opens MainPage with auto-save on.
                _shell.NavigateTo(new FileNameInputPage(_shell, (filePath, fileName, isSuccess) =>
                {
                    if (isSuccess)
                    {
                        var shiftData = new ShiftData
                        {
                            FileName = fileName,
                            FilePath = filePath,
                            Date = DateTime.Today,
                            Entries = new List<ShiftEntry>()
                        };

                        ShiftDataManager.SaveShiftData(shiftData, filePath);
                        _shell.NavigateTo(new MainPage(_shell, shiftData, DateTime.Today, filePath, fileName,true));
                    }
                }));
            });

            OpenFileCommand = new RelayCommand<string>(filePath =>
            {
                var loadedShiftData = ShiftDataManager.LoadShiftData(filePath);
                // A null result from LoadShiftData leaves the user on this page, and no message is
                // shown here.
                if (loadedShiftData != null)
                {
                    _shell.NavigateTo(new MainPage(_shell, loadedShiftData, DateTime.Today, filePath, Path.GetFileName(filePath),true));
                }
            });

            FileOpenCommand = new RelayCommand<string>(filePath =>
            {
                try
                {
                    if (File.Exists(filePath))
                    {
                        // The /select switch opens the containing folder with the file
                        // highlighted. The quotes keep a path with spaces as one argument.
                        Process.Start("explorer.exe", $"/select,\"{filePath}\"");
                    }
                    else
                    {
                        MessageBox.Show("ファイルが見つかりませんでした。");
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("フォルダを開く際にエラーが発生しました: " + ex.Message);
                }
            });

            SelectRecentCommand = new RelayCommand(() => ShowFavoritesOnly = false);
            SelectFavoriteCommand = new RelayCommand(() => ShowFavoritesOnly = true);
        }

        /// <summary>
        /// The steps run as flip, re-sort, then save, so the stored list follows the new order and
        /// the favorite moves to the top at once.
        /// </summary>
        private void ToggleFavorite(RecentFileItem item)
        {
            item.IsFavorite = !item.IsFavorite;
            SortRecentFiles();
            FavoriteDataManager.SaveFavorites(RecentFiles.ToList());
        }

        private void DeleteFile(RecentFileItem item)
        {
            var result = MessageBox.Show($"ファイル「{item.FileName}」を削除しますか？", "確認", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // The entry is removed only after the disk delete returns. If Delete throws,
                    // the catch reports it and the item stays; a file already missing is still
                    // removed from the list.
                    if (File.Exists(item.FilePath))
                        File.Delete(item.FilePath);

                    RecentFiles.Remove(item);
                    FavoriteDataManager.SaveFavorites(RecentFiles.ToList());
                    OnPropertyChanged(nameof(RecentFilesFiltered));
                    OnPropertyChanged(nameof(EmptyMessage));
                }
                catch (Exception ex)
                {
                    MessageBox.Show("ファイルの削除に失敗しました: " + ex.Message);
                }
            }
        }
        private void OpenFileInExplorer(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    Process.Start("explorer.exe", $"/select,\"{filePath}\"");
                }
                else
                {
                    MessageBox.Show("ファイルが見つかりません。");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("エクスプローラーを開けませんでした: " + ex.Message);
            }
        }

        /// <summary>
        /// ToList takes a snapshot before Clear, because the query reads RecentFiles lazily and
        /// would otherwise see an empty collection. The collection is rebuilt in place, so bindings
        /// keep the same instance.
        /// </summary>
        private void SortRecentFiles()
        {
            var sorted = RecentFiles.OrderByDescending(f => f.IsFavorite)
                                    .ThenByDescending(f => File.GetLastWriteTime(f.FilePath))
                                    .ToList();

            RecentFiles.Clear();
            foreach (var file in sorted)
                RecentFiles.Add(file);
            OnPropertyChanged(nameof(RecentFilesFiltered));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
