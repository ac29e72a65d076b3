/*
 * Backs a recent-files picker. It lists the recent shift files that still exist, with their
 * favorite flags, and lets the user reveal, favorite or delete them. Any file to open is handed to
 * the callback given at construction instead of being opened here. Browsing for a file test-loads
 * it, passes it on, records it as recent and adds it to the list if new. Ordering matches the home
 * view: favorites first, then newest write time, or favorites only when the flag is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Diagnostics;

namespace V_Shift
{
    public class RecentFilesViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Receives the full path of a file to open. If it is null, opening does nothing.
        /// </summary>
        private readonly Action<string> _onFileOpened;
        public ObservableCollection<RecentFileItem> RecentFiles { get; }

        public ICommand OpenFileCommand { get; }
        public ICommand SelectRecentCommand { get; }
        public ICommand SelectFavoriteCommand { get; }

        public ICommand BrowseFileCommand { get; }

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
        /// Worked out again on each access, reading last write times from disk each time.
        /// </summary>
        public IEnumerable<RecentFileItem> RecentFilesFiltered => ShowFavoritesOnly
            ? RecentFiles.Where(f => f.IsFavorite).OrderByDescending(f => File.GetLastWriteTime(f.FilePath))
            : RecentFiles.OrderByDescending(f => f.IsFavorite).ThenByDescending(f => File.GetLastWriteTime(f.FilePath));

        public bool IsRecentSelected => !ShowFavoritesOnly;
        public bool IsFavoriteSelected => ShowFavoritesOnly;

        public RecentFilesViewModel(Action<string> onFileOpened)
        {
            _onFileOpened = onFileOpened;
            RecentFiles = new ObservableCollection<RecentFileItem>();

            var favorites = FavoriteDataManager.LoadFavorites();

            // 最近使ったファイルを読み込む
            foreach (var path in ShiftDataManager.GetRecentFiles())
            {
                // Missing files are skipped, so paths to files that no longer exist never show.
                if (File.Exists(path))
                {
                    var fileInfo = new FileInfo(path);
                    var item = new RecentFileItem
                    {
                        FilePath = path,
                        FileName = fileInfo.Name,
                        FileMeta = $"{fileInfo.LastWriteTime:yyyy/MM/dd} · {fileInfo.Length / 1024.0:F1}KB"
                    };
                    // A path absent from the favorites lookup is treated as not favorite.
                    item.IsFavorite = favorites.ContainsKey(path) && favorites[path];
                    item.DeleteCommand = new RelayCommand(() => DeleteFile(item));
                    item.ToggleFavoriteCommand = new RelayCommand(() => ToggleFavorite(item));
                    item.FileOpenCommand = new RelayCommand(() => OpenFileInExplorer(item.FilePath));

                    RecentFiles.Add(item);
                }
            }

            // Opening from the list passes the path straight to the callback with no load check,
            // unlike browsing.
            OpenFileCommand = new RelayCommand<string>(filePath =>
            {
                _onFileOpened?.Invoke(filePath);
            });

            SelectRecentCommand = new RelayCommand(() => ShowFavoritesOnly = false);
            SelectFavoriteCommand = new RelayCommand(() => ShowFavoritesOnly = true);
            BrowseFileCommand = new RelayCommand(BrowseAndOpenFile);
        }

        private void BrowseAndOpenFile()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "シフトデータファイル (*.vshift)|*.vshift|すべてのファイル (*.*)|*.*",
                Multiselect = false
            };

            // Cancelling the dialog leaves everything unchanged.
            if (dialog.ShowDialog() == true)
            {
                string filePath = dialog.FileName;

                // 読み込みテスト
                var loadedData = ShiftDataManager.LoadShiftData(filePath);
                // The file is loaded first, so only content ShiftDataManager can read is handed
                // on. A null result ends the method with nothing recorded.
                if (loadedData != null)
                {
                    _onFileOpened?.Invoke(filePath);
                    ShiftDataManager.AddRecentFile(filePath);

                    // Paths are compared as exact strings, so a file already listed keeps its
                    // existing item and favorite state.
                    if (!RecentFiles.Any(f => f.FilePath == filePath))
                    {
                        var fileInfo = new FileInfo(filePath);
                        var item = new RecentFileItem
                        {
                            FilePath = filePath,
                            FileName = fileInfo.Name,
                            FileMeta = $"{fileInfo.LastWriteTime:yyyy/MM/dd} · {fileInfo.Length / 1024.0:F1}KB",
                            IsFavorite = false
                        };
                        item.ToggleFavoriteCommand = new RelayCommand(() => ToggleFavorite(item));
                        item.DeleteCommand = new RelayCommand(() => DeleteFile(item));
                        item.FileOpenCommand = new RelayCommand(() => OpenFileInExplorer(item.FilePath));
                        RecentFiles.Add(item);
                    }

                    // Sorting runs whether or not an item was added; a new non-favorite lands by
                    // its write time after all favorites.
                    SortRecentFiles();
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
        private void DeleteFile(RecentFileItem item)
        {
            var result = MessageBox.Show($"ファイル「{item.FileName}」を削除しますか？", "確認", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // The file is deleted before its entry is removed, so a failed delete goes to
                    // the catch and the row stays.
                    if (File.Exists(item.FilePath))
                        File.Delete(item.FilePath);

                    RecentFiles.Remove(item);
                    // 最近使ったファイルとお気に入り状態を保存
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

        private void ToggleFavorite(RecentFileItem item)
        {
            item.IsFavorite = !item.IsFavorite;
            // Re-sorting before saving makes the stored list follow the new order.
            SortRecentFiles();
            FavoriteDataManager.SaveFavorites(RecentFiles.ToList());
        }

        /// <summary>
        /// ToList takes a snapshot before Clear, because the query reads RecentFiles lazily and
        /// would be empty after clearing.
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
        /// <summary>
        /// There is no caller-name attribute here, so every call passes the property name itself.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
