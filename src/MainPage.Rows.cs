/*
 * Builds and maintains the on-screen rows of a timeline page: each visible TimelineRow gets a Grid
 * in NameListPanel and a Canvas in CalendarGrid, and both sit at the row's position among the
 * visible rows. The canvases and the two underlines of each row are kept in dictionaries keyed by
 * the row's Guid, and deletion, resizing and rendering use those dictionaries to find them again.
 * RenderAppointment draws bars only on a row that AddRowToUI has already given a canvas, and it
 * stacks overlapping bars in levels. It raises RowHeight when bars need more room, and the
 * PropertyChanged handler attached in AddRowToUI then resizes both areas. Name-text parsing,
 * per-row context menus, the name input box and mouse-down handling on the calendar complete the
 * page's row handling.
 */
using ClosedXML.Excel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Caching;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Wpf = System.Windows;

namespace V_Shift
{
    public partial class MainPage : Page
    {
        /// <summary>
        /// Appends one row to both areas. The calendar Canvas and the name Grid are both placed by
        /// count and append order, so the i-th visible row in _timelineRows must be the i-th child
        /// of NameListPanel and the i-th RowDefinition.
        /// </summary>
        private void AddRowToUI(TimelineRow row)
        {
            // Hidden rows get no RowDefinition, no canvas and no lines, so every later lookup by
            // Id for such a row finds nothing.
            if (!row.IsVisible) return;

            // 行の追加
            int currentRowIndex = CalendarGrid.RowDefinitions.Count;
            // currentRowIndex is read before the Add, so it is the index of this new
            // RowDefinition; with 3 existing definitions the new one is row 3. The calendar side
            // is 1px shorter than RowHeight, while the name grid keeps the full RowHeight.
            CalendarGrid.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(row.RowHeight - 1)
            });

            // カレンダー側のキャンバス
            var calendarCanvas = new Canvas
            {
                Height = row.RowHeight - 1,
                Width = CalculateTotalCalendarWidth(),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0)
            };

            // The canvas goes into the new grid row, and spanning int.MaxValue columns stretches
            // it across however many columns CalendarGrid has.
            Grid.SetRow(calendarCanvas, currentRowIndex);
            Grid.SetColumnSpan(calendarCanvas, int.MaxValue);
            CalendarGrid.Children.Add(calendarCanvas);
            // The canvas is registered by Id so that RenderAppointment, DeleteRow and
            // UpdateRowHeightInBothAreas can find it later; if the Id is already present, the
            // indexer replaces the earlier entry.
            _rowCanvases[row.Id] = calendarCanvas;

            // 名前パネル側のグリッド
            var nameRowGrid = new Grid
            {
                Height = row.RowHeight,
                Width = 270,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0),
                Tag = row.Id
            };

            // 列の定義
            nameRowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Column 0 takes the remaining width for the name, column 1 (auto) holds the optional
            // time-slot text, and column 2 (auto) holds the menu button.
            nameRowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            nameRowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });


            // ユーザー名表示
            var nameText = new TextBlock
            {
                Text = GetUserNamePart(row.Name),
                Margin = new Thickness(10, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(nameText, 0);
            nameRowGrid.Children.Add(nameText);

            // 時間帯情報の表示
            if (HasTimeSlotInfo(row.Name))
            {
                // The grey time-slot text is added only when the tab-separated name carries a
                // non-empty last part or the その他の時間帯 marker; otherwise column 1 stays empty and
                // collapses to zero width.
                var timeSlotText = new TextBlock
                {
                    Text = GetTimeSlotPart(row.Name),
                    Margin = new Thickness(5, 0, 5, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Foreground = Wpf.Media.Brushes.Gray
                };
                Grid.SetColumn(timeSlotText, 1);
                nameRowGrid.Children.Add(timeSlotText);
            }
            // メニューボタン
            var menuButton = new Button
            {
                Style = (Style)FindResource("MenuButtonStyle"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                IsHitTestVisible = true,
                Margin = new Thickness(0, 0, 20, 0),
                Tag = row.Id
            };
            // The geometry draws three small circles in a horizontal row, which form the dots icon
            // inside the button.
            var menuPath = new System.Windows.Shapes.Path
            {
                Style = (Style)FindResource("MenuDotsStyle"),
                Data = Wpf.Media.Geometry.Parse(
                    "M3,12 A2,2 0 1 1 7,12 A2,2 0 1 1 3,12 " +
                    "M11,12 A2,2 0 1 1 15,12 A2,2 0 1 1 11,12 " +
                    "M19,12 A2,2 0 1 1 23,12 A2,2 0 1 1 19,12")
            };
            menuButton.Content = menuPath;
            // The button carries row.Id in Tag, and MenuButton_Click uses that Guid to look the
            // row up again and open a freshly built menu.
            menuButton.Click += MenuButton_Click;
            Grid.SetColumn(menuButton, 2);
            nameRowGrid.Children.Add(menuButton);

            // コンテキストメニュー
            var contextMenu = CreateNameRowContextMenu(row);
            // The right-click menu is built once here from the row's current User, while the dots
            // button builds a new one on every click.
            nameRowGrid.ContextMenu = contextMenu;

            // Appending here fixes this grid's index in NameListPanel, and EditName_Click,
            // DeleteRow and UpdateRowHeightInBothAreas rely on that index matching the row's
            // position among the visible rows.
            NameListPanel.Children.Add(nameRowGrid);

            // 名前パネル側の下線
            var nameLine = new Line
            {
                Stroke = _isMonthMode && row.IsLastRow ? new SolidColorBrush(Color.FromArgb(175, 100, 100, 100)) : new SolidColorBrush(Color.FromArgb(60, 50, 50, 50)), // 薄いグレー
                StrokeThickness = 1,
                SnapsToDevicePixels = true,
                X1 = _isMonthMode ? (row.IsLastRow ? 0 : 120) : 0,
                X2 = 500, // 少し長めに
                Y1 = row.RowHeight - (row.LineThickness / 2),
                Y2 = row.RowHeight - (row.LineThickness / 2),
                VerticalAlignment = VerticalAlignment.Bottom
            };
            // In month mode the last row's underline is darker and starts at x = 0, and the other
            // rows' underlines start at x = 120. In day mode every underline starts at 0. Y sits
            // half a LineThickness above the bottom; with RowHeight 60 and LineThickness 2 it is
            // at 59.
            Grid.SetColumnSpan(nameLine, 3);
            nameRowGrid.Children.Add(nameLine);
            _nameAreaLines[row.Id] = nameLine;

            // カレンダー側の下線
            var calendarLine = new Line
            {
                Stroke = row.LineBrush,
                StrokeThickness = 1,
                SnapsToDevicePixels = true,
                X1 = -15,
                X2 = CalculateTotalTimeLineWidth(),
                Y1 = row.RowHeight - (row.LineThickness / 2),
                Y2 = row.RowHeight - (row.LineThickness / 2)
            };
            // The calendar underline runs from -15 to the timeline width, which is 10px wider than
            // the canvas width set above.
            calendarCanvas.Children.Add(calendarLine);
            _calendarAreaLines[row.Id] = calendarLine;

            // 描画が完了してから確実に時刻線を描画
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Loaded,
                new Action(() =>
                {
                    // Queued at Loaded priority so the time lines are drawn after layout has sized
                    // the new row, not while its sizes are still unset.
                    RedrawTimeLines();
                })
            );

            // PropertyChangedイベントへの対応
            row.PropertyChanged += (sender, e) =>
            {
                // Each call attaches a new anonymous handler to this row. A RowHeight change
                // resizes both areas, and a redraw is queued after layout.
                if (e.PropertyName == "RowHeight")
                {
                    UpdateRowHeightInBothAreas(row);
                    Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Loaded,
                        new Action(() => { RedrawTimeLines(); })
                    );
                }
                else if (e.PropertyName == "IsVisible")
                {
                    // An IsVisible change is passed to UpdateRowVisibility; AddRowToUI itself only
                    // built UI when the row was visible.
                    UpdateRowVisibility(row);
                }
            };
        }
        // ユーザー名部分を取得するメソッド
        private string GetUserNamePart(string fullText)
        {
            // Returns the text before the first tab, trimmed. For example "Name\t09:00-12:00"
            // gives "Name", and text with no tab is returned whole after trimming.
            if (string.IsNullOrEmpty(fullText))
                return "";

            // その他の時間帯の場合は、そのまま返す
            if (fullText.Contains("その他の時間帯"))
            {
                // その他の時間帯の場合でも、タブで始まっている場合は余分なタブを削除する
                return fullText.Split('\t')[0].Trim();
            }

            // タブで区切って最初の部分を返す
            var parts = fullText.Split('\t');
            // Split always returns at least one element, so parts[0] is taken for every non-empty
            // input.
            return parts.Length > 0 ? parts[0].Trim() : fullText;
        }

        // 時間帯部分を取得するメソッド
        private string GetTimeSlotPart(string fullText)
        {
            // Returns the last tab-separated part, or the fixed marker text when the name contains
            // その他の時間帯. "A\tB\tC" gives "C", and "A" with no tab gives "".
            if (string.IsNullOrEmpty(fullText))
                return "";

            // その他の時間帯の場合は、固定テキストを返す
            if (fullText.Contains("その他の時間帯"))
                return "その他の時間帯";

            // タブで区切って2番目の部分を返す
            var parts = fullText.Split('\t');
            // Last() rather than index 1 is used, so with more than two parts the final one wins;
            // "Name\t" yields "" because its last part is empty.
            return parts.Length > 1 ? parts.Last().Trim() : "";
        }

        // 時間帯情報があるかチェック
        private bool HasTimeSlotInfo(string fullText)
        {
            // True only when GetTimeSlotPart finds non-empty text, so a name ending in a tab shows
            // no time-slot column.
            return !string.IsNullOrEmpty(GetTimeSlotPart(fullText));
        }

        // メニューボタンのクリックイベント（コンテキストメニューを表示）
        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the row Guid set in AddRowToUI; a missing Tag or an unknown
            // Id makes the click do nothing.
            if (sender is Button button && button.Tag is Guid rowId)
            {
                var row = _timelineRows.FirstOrDefault(r => r.Id == rowId);
                if (row != null)
                {
                    // A new menu is built each time so it reflects the row's current User, then it
                    // is anchored under the button and opened in code.
                    var contextMenu = CreateNameRowContextMenu(row);
                    contextMenu.PlacementTarget = button;
                    contextMenu.Placement = PlacementMode.Bottom;
                    contextMenu.IsOpen = true;
                }
            }
        }

        // 名前行のコンテキストメニューを作成
        private ContextMenu CreateNameRowContextMenu(TimelineRow row)
        {
            // When row.User is null the styled menu is returned with no items.
            var menu = new ContextMenu();
            menu.Style = (Style)FindResource("ContextMenuStyle");
            // The user's details go into a single disabled MenuItem whose header is a stack of
            // four text lines, so the menu shows them without offering any action.
            if (row.User != null)
            {
                var user = row.User;
                // An empty or null memo is shown as メモなし; the memo line wraps at 200px.
                string memoValue = string.IsNullOrEmpty(user.Memo) ? "メモなし" : user.Memo;

                var contentPanel = new StackPanel();

                contentPanel.Children.Add(new TextBlock
                {
                    Text = "表示名\t: " + user.DisplayName,
                    FontWeight = FontWeights.Normal
                });

                contentPanel.Children.Add(new TextBlock
                {
                    Text = "本名\t: " + user.FullName,
                    FontWeight = FontWeights.Normal
                });

                contentPanel.Children.Add(new TextBlock
                {
                    Text = "性別\t: " + user.Gender,
                    FontWeight = FontWeights.Normal
                });

                var memoTextBlock = new TextBlock
                {
                    Text = "メモ\t: " + memoValue,
                    FontWeight = FontWeights.Normal,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 200
                };
                contentPanel.Children.Add(memoTextBlock);

                var headerItem = new MenuItem
                {
                    Header = contentPanel,
                    Style = (Style)FindResource("ModernMenuItemStyle"),
                    IsEnabled = false
                };
                menu.Items.Add(headerItem);
            }

            // The caller decides where the menu shows: AddRowToUI attaches it to the name grid,
            // and MenuButton_Click opens it at the button.
            return menu;
        }

        // 名前編集メニュー項目クリック
        private void EditName_Click(object sender, RoutedEventArgs e)
        {
            // The MenuItem's Tag must hold the row Guid; otherwise nothing is edited, but
            // OnDataChanged still runs at the end.
            if (sender is MenuItem menuItem && menuItem.Tag is Guid rowId)
            {
                var row = _timelineRows.FirstOrDefault(r => r.Id == rowId);
                if (row != null)
                {
                    var dialog = new EditNameDialog(row.Name);
                    if (dialog.ShowDialog() == true)
                    {
                        // Only the model name and the column-0 TextBlock are changed here; the
                        // grid is found by the row's index among visible rows, which matches its
                        // position in NameListPanel.
                        row.Name = dialog.NameText;

                        // 名前欄には表示行だけが並ぶため、表示行の中の位置を使う
                        int index = _timelineRows.Where(r => r.IsVisible).ToList().IndexOf(row);
                        // The bounds check skips the visual update when the row is hidden (index
                        // -1) or the panel holds fewer children than expected.
                        if (index >= 0 && index < NameListPanel.Children.Count)
                        {
                            if (NameListPanel.Children[index] is Grid rowGrid)
                            {
                                // The name TextBlock is the one placed in column 0; the time-slot
                                // TextBlock sits in column 1 and is not matched.
                                var nameTextBlock = rowGrid.Children.OfType<TextBlock>()
                                    .FirstOrDefault(tb => Grid.GetColumn(tb) == 0);
                                if (nameTextBlock != null)
                                {
                                    nameTextBlock.Text = GetUserNamePart(row.Name);
                                }
                            }
                        }
                    }
                }
            }
            // Runs on every click, whether the dialog was accepted, cancelled or the row was not
            // found.
            OnDataChanged();
        }

        // 名前削除メニュー項目クリック
        private void DeleteName_Click(object sender, RoutedEventArgs e)
        {
            // The deletion goes through only after the user answers Yes; the message says the
            // row's appointments are deleted with it.
            if (sender is MenuItem menuItem && menuItem.Tag is Guid rowId)
            {
                var row = _timelineRows.FirstOrDefault(r => r.Id == rowId);
                if (row != null)
                {
                    var result = MessageBox.Show(
                        $"「{row.Name}」の行を削除しますか？\n関連する予定もすべて削除されます。",
                        "行の削除",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    // DeleteRow takes the row out of the model and removes all of its UI.
                    if (result == MessageBoxResult.Yes)
                    {
                        DeleteRow(row);
                    }
                }
            }
            // Like EditName_Click, this notifies on every click, including a cancelled
            // confirmation.
            OnDataChanged();
        }

        // 行を削除する共通メソッド
        private void DeleteRow(TimelineRow row)
        {
            // Rows not in _timelineRows are ignored. index is the row's position in the full list
            // and is used for the model removal.
            int index = _timelineRows.IndexOf(row);
            // The visible-row index must be computed before the RemoveAt below; once the row is
            // removed, IndexOf would return -1. For a hidden row it is -1, and then no panel child
            // or RowDefinition is removed.
            if (index < 0) return;
            // 名前欄とカレンダーには表示行だけが並ぶため、表示行の中の位置を使う
            int uiIndex = _timelineRows.Where(r => r.IsVisible).ToList().IndexOf(row);

            // TimelineRowをリストから削除
            _timelineRows.RemoveAt(index);

            // NameListPanelから削除
            if (uiIndex >= 0 && uiIndex < NameListPanel.Children.Count)
            {
                // The name grid is removed by position; its underline Line is a child of that grid
                // and goes with it.
                NameListPanel.Children.RemoveAt(uiIndex);
            }

            // CalendarGridから対応するRowDefinitionを削除
            if (uiIndex >= 0 && uiIndex < CalendarGrid.RowDefinitions.Count)
            {
                // Removing a RowDefinition does not change the Grid.Row values attached to the
                // canvases below it, so they are renumbered further down.
                CalendarGrid.RowDefinitions.RemoveAt(uiIndex);
            }

            // キャンバスの削除
            if (_rowCanvases.TryGetValue(row.Id, out var canvas))
            {
                // The calendar underline lives inside this canvas, so removing the canvas takes
                // the line off screen as well.
                CalendarGrid.Children.Remove(canvas);
                _rowCanvases.Remove(row.Id);
            }

            // 線の削除
            if (_nameAreaLines.TryGetValue(row.Id, out var nameLine))
            {
                // Only the dictionary entries are dropped here; the Line elements were already
                // removed with their parent grid and canvas.
                _nameAreaLines.Remove(row.Id);
            }

            if (_calendarAreaLines.TryGetValue(row.Id, out var calendarLine))
            {
                _calendarAreaLines.Remove(row.Id);
            }

            // 残りの表示行を正しく再配置（非表示の行はキャンバスを持たない）
            var visibleRows = _timelineRows.Where(r => r.IsVisible).ToList();
            // Shifts each following visible canvas up one row. For visible A, B, C at rows 0, 1,
            // 2, deleting B leaves C at row 2, and this loop sets it to 1. When uiIndex is -1 the
            // loop starts at 0 and re-sets every canvas.
            for (int i = Math.Max(uiIndex, 0); i < visibleRows.Count; i++)
            {
                if (_rowCanvases.TryGetValue(visibleRows[i].Id, out var remainingCanvas))
                    Grid.SetRow(remainingCanvas, i);
            }

            // 時刻線を再描画
            RedrawTimeLines();
        }
        // 行の高さを両方のエリアで更新するメソッド
        private void UpdateRowHeightInBothAreas(TimelineRow row)
        {
            // The row's visible index addresses both its RowDefinition and its NameListPanel
            // child. Hidden rows and indexes past the last definition return without changes.
            int rowIndex = _timelineRows.Where(r => r.IsVisible).ToList().IndexOf(row);
            if (rowIndex < 0 || rowIndex >= CalendarGrid.RowDefinitions.Count)
                return;

            // Exceptions from the updates are only written to the debug output, so a failure
            // leaves the two areas partly updated without telling the user.
            try
            {
                // カレンダー側のRowDefinitionの高さを更新
                CalendarGrid.RowDefinitions[rowIndex].Height = new GridLength(row.RowHeight - 1);

                // カレンダー側のキャンバスの高さを更新
                if (_rowCanvases.TryGetValue(row.Id, out var canvas))
                {
                    // Like AddRowToUI, the canvas and its RowDefinition are 1px shorter than
                    // RowHeight, while the name grid below gets the full height.
                    canvas.Height = row.RowHeight - 1;

                    // カレンダー側の下線の位置を更新
                    if (_calendarAreaLines.TryGetValue(row.Id, out var calendarLine))
                    {
                        // The underline keeps its offset from the bottom: RowHeight 105 with
                        // LineThickness 2 puts it at 104. X2 is recomputed as well, since the zoom
                        // or the month may have changed since the line was drawn.
                        calendarLine.Y1 = row.RowHeight - (row.LineThickness / 2);
                        calendarLine.Y2 = row.RowHeight - (row.LineThickness / 2);
                        // 時刻ライン幅も更新
                        calendarLine.X2 = CalculateTotalTimeLineWidth();
                    }
                }

                // 名前パネル側のグリッドの高さを更新
                if (rowIndex < NameListPanel.Children.Count)
                {
                    // The name grid is looked up by the same visible index, which relies on
                    // NameListPanel order matching the visible-row order.
                    var nameRowGrid = NameListPanel.Children[rowIndex] as Grid;
                    if (nameRowGrid != null)
                    {
                        nameRowGrid.Height = row.RowHeight;

                        // 名前パネル側の下線の位置を更新
                        if (_nameAreaLines.TryGetValue(row.Id, out var nameLine))
                        {
                            nameLine.Y1 = row.RowHeight - (row.LineThickness / 2);
                            nameLine.Y2 = row.RowHeight - (row.LineThickness / 2);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is swallowed here and nothing is re-thrown to the caller.
                System.Diagnostics.Debug.WriteLine($"Error updating row height: {ex.Message}");
            }
        }
        // 位置を安全に更新するメソッド
        private void UpdateLinePositions(Guid rowId, int rowIndex)
        {
            // Recomputes both underlines of a row from its current RowHeight, LineThickness and
            // timeline width. An unknown Id returns at once, and a row without lines (a hidden
            // row) is skipped by the TryGetValue checks.
            var row = _timelineRows.FirstOrDefault(r => r.Id == rowId);
            if (row == null) return;

            // 名前パネル側の線の位置更新
            if (_nameAreaLines.TryGetValue(rowId, out var nameLine))
            {
                // The same bottom-minus-half-thickness rule as in AddRowToUI keeps the line inside
                // the row.
                nameLine.Y1 = row.RowHeight - (row.LineThickness / 2); // 下部に配置
                nameLine.Y2 = row.RowHeight - (row.LineThickness / 2);
            }

            // カレンダー側の線の位置更新
            if (_calendarAreaLines.TryGetValue(rowId, out var calendarLine))
            {
                calendarLine.Y1 = row.RowHeight - (row.LineThickness / 2); // 下部に配置
                calendarLine.Y2 = row.RowHeight - (row.LineThickness / 2);
                calendarLine.X2 = CalculateTotalTimeLineWidth(); // 時刻ライン幅を更新（初回描画と同じ）
            }
        }
        // 全体の時刻ラインの幅を計算するヘルパーメソッド
        private double CalculateTotalTimeLineWidth()
        {
            // The width the underlines and time lines span. In month mode each day is 80px, so a
            // 30-day month gives 30 × 80 + 10 = 2410. In day mode it is 24 hours times the hour
            // width from GetZoomSettings, so 60px per hour gives 1450.
            if (_isMonthMode)
            {
                // 月表示モードの場合：月の日数 × 80px + 余白
                int daysInMonth = DateTime.DaysInMonth(_selectedDate.Year, _selectedDate.Month);
                // The extra 10px carries the lines just past the right edge of the calendar
                // content.
                return daysInMonth * 80 + 10; // 10pxの余白を追加
            }
            else
            {
                // 日表示モードの場合：24時間 × 時間幅 + 余白
                return GetZoomSettings(_currentZoomLevel).Item2 * 24 + 10;
            }
        }

        // カレンダー部分の総幅を計算するヘルパーメソッド
        private double CalculateTotalCalendarWidth()
        {
            // The canvas width uses the same formula as CalculateTotalTimeLineWidth without the
            // 10px margin: 2400 for a 30-day month, or 1440 at 60px per hour.
            if (_isMonthMode)
            {
                // 月表示モードの場合：月の日数 × 80px
                int daysInMonth = DateTime.DaysInMonth(_selectedDate.Year, _selectedDate.Month);
                return daysInMonth * 80;
            }
            else
            {
                // 日表示モードの場合：24時間 × 時間幅
                return GetZoomSettings(_currentZoomLevel).Item2 * 24;
            }
        }

        // ウィンドウサイズ変更時に描画を更新
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            // The base call runs first so the page's own sizing is done before the redraw is
            // queued.
            base.OnRenderSizeChanged(sizeInfo);

            // サイズ変更後に時刻線の位置を再計算
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Loaded,
                new Action(() => { RedrawTimeLines(); })
            );

            // 各行の下線も更新
            foreach (var row in _timelineRows)
            {
                // Every row in the model is passed, hidden ones included; those have no lines, so
                // UpdateLinePositions changes nothing for them.
                int rowIndex = _timelineRows.IndexOf(row);
                UpdateLinePositions(row.Id, rowIndex);
            }
        }

        // 予定をカレンダーに表示する際に重なり度を計算
        private void RenderAppointment(TimelineRow row, CalendarAppointment appointment)
        {
            // カレンダーの行のキャンバスを取得
            if (!_rowCanvases.TryGetValue(row.Id, out var canvas)) return;

            // 1時間あたりの幅を取得
            var (_, hourWidth) = GetZoomSettings(_currentZoomLevel);

            // カレンダー上での開始位置と幅を計算
            double left = appointment.CalculateLeftPosition(hourWidth);
            // Draws one appointment as a bar with a label on its row's canvas. It returns early
            // when the row has no canvas, which is the case for hidden rows and rows not yet added
            // with AddRowToUI.
            double width = appointment.CalculateWidth(hourWidth);

            // 重なる予定がないかチェック
            var overlappingAppointments = row.Appointments
                .Where(a => a != appointment &&
                            (a.StartDateTime < appointment.EndDateTime &&
                             appointment.StartDateTime < a.EndDateTime))
                .OrderBy(a => a.StartDateTime)
                .ToList();

            // 重なり度の最小値：0（重なりなし）
            int overlapLevel = 0;

            // The overlap test above is half-open: A and B overlap only if A starts before B ends
            // and B starts before A ends, so a bar ending at 10:00 and one starting at 10:00 share
            // a level.
            if (overlappingAppointments.Any())
            {
                // 重なり順位リストを作成（すでに配置された予定のZ-Indexを収集）
                var existingZIndexes = new HashSet<int>();

                // Only overlapping appointments already drawn on this canvas count; they are
                // matched through the Guid stored in their Rectangle's Tag, so render order
                // decides which bar gets which level.
                foreach (var overlap in overlappingAppointments)
                {
                    var existingRect = canvas.Children.OfType<Rectangle>()
                        .FirstOrDefault(r => r.Tag is Guid id && id == overlap.Id);

                    if (existingRect != null)
                    {
                        int existingZIndex = Panel.GetZIndex(existingRect);
                        existingZIndexes.Add(existingZIndex);
                    }
                }

                // 使われていない最小のZ-Indexを探す
                for (int i = 0; i < existingZIndexes.Count + 1; i++)
                {
                    // Takes the smallest non-negative level not in use. Levels {0, 2} give 1, and
                    // {0, 1} give 2. Looping to Count + 1 guarantees a free value is found.
                    if (!existingZIndexes.Contains(i))
                    {
                        overlapLevel = i;
                        break;
                    }
                }
            }

            // OverlapLevelプロパティを設定
            appointment.OverlapLevel = overlapLevel;

            // スタッフモードの場合、対応するユーザーの色を取得
            if (_isStaffMode && row.StaffInfo != null && appointment.User != null)
            {
                // In staff mode the bar color is taken from the mapped user with the same UserID;
                // when none matches, the appointment keeps its existing ActualUserColor.
                var correspondingUser = _mapping.UserMap.Values
                    .FirstOrDefault(u => u.UserID == appointment.User.UserID);

                if (correspondingUser != null)
                {
                    appointment.ActualUserColor = correspondingUser.Color;
                }
            }

            // 長方形を作成
            var rect = new Rectangle
            {
                Width = Math.Max(0, appointment.CalculateWidth(hourWidth)),
                Height = 45,
                Fill = new SolidColorBrush(_isStaffMode ? appointment.ActualUserColor : appointment.ActualStaffColor),
                RadiusX = 5,
                RadiusY = 5,
                Tag = appointment.Id,
                ToolTip = CreateAppointmentToolTip(appointment)
            };

            // コンテキストメニューを作成
            rect.ContextMenu = CreateAppointmentContextMenu(appointment);

            // 縦位置の計算（上から45pxため、2段目以降はOverlapLevel * 50pxを加算）
            double top = 5 + overlapLevel * 50;

            // Canvas上の位置を設定
            Canvas.SetLeft(rect, appointment.CalculateLeftPosition(hourWidth));
            // Each level sits 50px below the previous one with a 45px bar, so level 0 starts at y
            // = 5 and level 1 at 55. The Z-index equals the level, so later levels draw above
            // earlier ones.
            Canvas.SetTop(rect, top);

            // Z-Indexを設定（重なり時の調整）
            Panel.SetZIndex(rect, overlapLevel);

            // Canvasに追加
            canvas.Children.Add(rect);

            // テキスト表示用のTextBlock
            var textColor = IsColorDark(_isStaffMode ? appointment.ActualUserColor : appointment.ActualStaffColor) ? Wpf.Media.Brushes.White : Wpf.Media.Brushes.Black;

            // スタッフユーザーまたは職員未割り当ての場合の表示処理
            string displayText = "";
            // The label depends on the mode. Staff mode labels bars by user, and the other mode
            // labels them by staff member; in both, the internal "other" Id shows Notes instead.
            if (_isStaffMode)
            {
                // For the user whose Id equals User.InternalOtherUserId, the label is the Notes
                // text, or (タイトルなし) when Notes is empty.
                if (appointment.User?.UserID == User.InternalOtherUserId)
                {
                    // スタッフユーザーの場合はNotesを表示
                    displayText = string.IsNullOrEmpty(appointment.Notes) ? "(タイトルなし)" : appointment.Notes;
                }
                else
                {
                    // 通常のユーザーは名前を表示
                    displayText = appointment.User?.DisplayName ?? appointment.User?.FullName ?? "(不明)";
                }
            }
            else
            {
                // 職員ID所属の予定は「（タイトルなし）」を表示
                if (appointment.Staff?.StaffID == Employee.InternalOtherStaffId)
                {
                    // The same Notes rule applies to the staff Id Employee.InternalOtherStaffId; a
                    // null Staff shows (職員未割り当て).
                    displayText = string.IsNullOrEmpty(appointment.Notes) ? "(タイトルなし)" : appointment.Notes;
                }
                else if (appointment.Staff != null)
                {
                    // 通常の職員は職員名を表示
                    displayText = appointment.Staff.DisplayName ?? appointment.Staff.FullName ?? "(不明)";
                }
                else
                {
                    displayText = "(職員未割り当て)";
                }
            }

            // Text is white on colors whose weighted brightness (0.299R + 0.587G + 0.114B)/255 is
            // below 0.7, else black: pure red gives 0.299 and white text, yellow gives about 0.886
            // and black text. The label is trimmed to the bar width minus 10px, floored at 0.
            var textBlock = new TextBlock
            {
                Text = displayText,
                Foreground = textColor,
                Margin = new Thickness(5),
                Tag = appointment.Id,
                ToolTip = CreateAppointmentToolTip(appointment),
                Cursor = Cursors.Hand,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = Math.Max(0, appointment.CalculateWidth(hourWidth) - 10)
            };
            textBlock.ContextMenu = CreateAppointmentContextMenu(appointment);

            // The label sits 2px right of the bar's left edge and 3px above its top; its 5px
            // margin moves the text inside the bar.
            Canvas.SetLeft(textBlock, appointment.CalculateLeftPosition(hourWidth) + 2);
            Canvas.SetTop(textBlock, top - 3);
            Panel.SetZIndex(textBlock, overlapLevel);
            canvas.Children.Add(textBlock);

            // When _timetoggle is on, a second line shows the time range 17px below the label
            // line.
            if (_timetoggle)
            {
                int startMinute = appointment.StartTime.Minute;
                int endMinute = appointment.EndTime.Minute;
                string startMinuteText = appointment.StartTime.Minute.ToString();
                string endMinuteText = appointment.EndTime.Minute.ToString();
                // Only minutes are zero-padded, so 9:05 to 12:00 reads "9:05～12:00" with no
                // leading zero on the hour.
                if (startMinute < 10) { startMinuteText = "0" + startMinuteText; }
                if (endMinute < 10) { endMinuteText = "0" + endMinuteText; }
                var timeTextBlock = new TextBlock
                {
                    Text = appointment.StartTime.Hour.ToString() + ":" + startMinuteText + "～" + appointment.EndTime.Hour.ToString() + ":" + endMinuteText,
                    Foreground = textColor,
                    Margin = new Thickness(5),
                    Tag = appointment.Id,
                    ToolTip = CreateAppointmentToolTip(appointment),
                    Cursor = Cursors.Hand,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = Math.Max(0, appointment.CalculateWidth(hourWidth) - 10)
                };
                timeTextBlock.ContextMenu = CreateAppointmentContextMenu(appointment);
                Canvas.SetLeft(timeTextBlock, appointment.CalculateLeftPosition(hourWidth) + 2);
                Canvas.SetTop(timeTextBlock, top + 14);
                Panel.SetZIndex(timeTextBlock, overlapLevel);
                canvas.Children.Add(timeTextBlock);
            }
            // 行の高さ自動拡張のための計算
            double requiredHeight = top + 45 + 5; // 予定バーの高さ + 余白

            // 重なる予定も考慮して最大の高さを計算
            foreach (var otherAppointment in row.Appointments.Where(other =>
                     other != appointment &&
                     other.StartDateTime < appointment.EndDateTime &&
                     appointment.StartDateTime < other.EndDateTime))
            {
                // The row needs room for this bar (top + 45 + 5, which is 105 at level 1) and for
                // the bottom plus 5px of any overlapping bar already drawn.
                var otherRect = canvas.Children.OfType<Rectangle>()
                    .FirstOrDefault(r => r.Tag is Guid id && id == otherAppointment.Id);

                if (otherRect != null)
                {
                    double otherTop = Canvas.GetTop(otherRect);
                    double otherHeight = otherRect.Height;
                    double otherBottom = otherTop + otherHeight + 5; // 余白を含む
                    requiredHeight = Math.Max(requiredHeight, otherBottom);
                }
            }

            // 行の高さを更新（必要な場合のみ）
            if (requiredHeight > row.RowHeight)
            {
                // The row height only grows here and never shrinks. Changing it fires the
                // PropertyChanged handler from AddRowToUI, if the row raises the event, and that
                // handler resizes both areas.
                row.RowHeight = requiredHeight;
            }
        }

        // 色が暗いかどうかを判定するメソッド
        private bool IsColorDark(System.Windows.Media.Color color)
        {
            // 明るさを算出（全ての輝度）
            double brightness = (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255;

            // 0.7を境に黒いか判断
            return brightness < 0.7;
        }

        // プレースホルダー処理 - フォーカスイベント
        private void NameTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // The placeholder is the literal 名前を入力 in gray; focusing clears it only while that
            // exact text is shown.
            if (NameTextBox.Text == "名前を入力")
            {
                NameTextBox.Text = "";
                NameTextBox.Foreground = Wpf.Media.Brushes.Black;
            }
        }

        // プレースホルダー処理 - フォーカスが外れたとき
        private void NameTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Whitespace-only input is replaced with the gray placeholder when focus leaves.
            if (string.IsNullOrWhiteSpace(NameTextBox.Text))
            {
                NameTextBox.Text = "名前を入力";
                NameTextBox.Foreground = Wpf.Media.Brushes.Gray;
            }
        }

        // 名前の追加
        private void AddNameButton_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed input is rejected when it is empty or still equals the placeholder, so the
            // placeholder can never become a row name.
            string name = NameTextBox.Text.Trim();
            if (!string.IsNullOrEmpty(name) && name != "名前を入力")
            {
                // The new row gets a fresh Guid and is appended to both the model and the UI, so
                // its visible index is the last one.
                var newRow = new TimelineRow { Id = Guid.NewGuid(), Name = name };
                _timelineRows.Add(newRow);
                AddRowToUI(newRow);
                NameTextBox.Clear();
                // Calling the LostFocus handler directly puts the placeholder back after Clear;
                // the handler does not use its arguments, so passing null is accepted.
                NameTextBox_LostFocus(null, null);
            }
            // Runs on every click, including when nothing was added.
            OnDataChanged();
        }

        // カレンダー上でのマウスダウン - 新規予定の追加開始
        private void CalendarGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Right clicks are left for the context menus on bars and rows.
            if (e.ChangedButton == MouseButton.Right)
                return;

            // All positions here are in CalendarGrid coordinates; the same point is used for the
            // drag start and for the double-click distance check.
            System.Windows.Point mousePos = e.GetPosition(CalendarGrid);
            double y = mousePos.Y;
            double x = mousePos.X;

            // 開始地点を記録
            _dragStartPoint = new System.Windows.Point(x, y);

            // クリック直下に既存の予定があるか判定
            var elem = GetElementAtPoint(mousePos);
            // A hit counts as an existing appointment when it is a Rectangle or TextBlock with a
            // non-null Tag, which is how RenderAppointment marks bars and their labels.
            _isExistingAppointmentClicked = (elem is Rectangle r && r.Tag != null)
                                            || (elem is TextBlock tb && tb.Tag != null);


            // 「Ctrlキーが押されているか」＆「既存予定上か」判定
            if ((Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                && _isExistingAppointmentClicked)
            {
                // ドラッグ開始処理（予定バーをドラッグ移動させる）
                InitiateAppointmentDrag(elem, mousePos);
                // With Ctrl held over a bar, the bar is dragged to move it, and the event is
                // marked handled so nothing else treats it as a click.
                e.Handled = true;
            }
            else
            {
                // 通常時、または 既存予定の上ではない → 新規予定のドラッグ、またはダブルクリック判定へ
                _isDragging = true;

                // ダブルクリック判定
                DateTime now = DateTime.Now;
                // Two presses count as a double click only if they fall within
                // DoubleClickMilliseconds of each other and within DoubleClickDistanceThreshold of
                // the previous press position.
                bool isDoubleClick = (now - _lastClickTime).TotalMilliseconds < DoubleClickMilliseconds &&
                                     (mousePos - _lastClickPosition).Length < DoubleClickDistanceThreshold;

                _lastClickTime = now;
                // The time and position are updated on every press that reaches this branch, so a
                // third quick press also counts as a double click against the second.
                _lastClickPosition = mousePos;  // ダブルクリック判定には常にCalendarGrid座標を使用

                // A double click on a bar opens its handling; any other press, including the first
                // press on a bar, starts a preview for a new appointment at this point.
                if (isDoubleClick && _isExistingAppointmentClicked)
                {
                    // 既存の予定上でのダブルクリック処理
                    HandleExistingAppointmentClick(elem);
                    e.Handled = true;
                }
                else
                {
                    // 通常時またはダブルクリックでない場合は新しい予定のドラッグを開始
                    InitializePreview(mousePos, y);
                }
            }
        }
    }
}
