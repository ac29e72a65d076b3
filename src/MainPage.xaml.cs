/*
 * Drives a WPF shift timeline page. The constructor resolves the file path, name and date, builds
 * the hour header and the column grid, wires scroll synchronisation, and loads a shift data file
 * through ShiftDataManager when loaded data or a path is given. The header columns, their labels
 * and the vertical grid lines drawn on a background canvas all come from _currentZoomLevel, whose
 * hour width is 55, 110 or 220 pixels. Three ScrollViewers share two sync flags so the time
 * header, name column and calendar body move together. Picking the file or output tab saves first,
 * then navigates the shell to another page.
 */
using V_Shift;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using static System.Net.Mime.MediaTypeNames;
using static V_Shift.MainPage;
using System.Collections.ObjectModel;
using System.Runtime.Caching;

namespace V_Shift
{
    /// <summary>
    /// MainPage.xaml の相互作用ロジック
    /// </summary>
    public partial class MainPage : Page
    {

        /// <summary>
        /// Pointer and row-drag state. It is held in fields because a gesture spans separate
        /// mouse-down, move and up events.
        /// </summary>
        private bool _isDragging;
        private Point _dragStartPoint;
        private Canvas _timeLineCanvas;
        private Rectangle _previewRect;
        private TimelineRow _previewRow;
        private double _previewStartX;
        private double _previewStartY;
        private DateTime _lastClickTime;
        private Point _lastClickPosition;
        private Point _dragRowStartPoint;
        /// <summary>
        /// Replaced in the constructor by whatever ShiftDataManager.LoadShiftDataFile returns when
        /// a file is given. It can therefore be null if that load yields nothing.
        /// </summary>
        public ShiftDataFile _currentDataFile { get; set; } = new ShiftDataFile();
        private string _currentFilePath;
        private string _currentFileName;
        internal DateTime _selectedDate;
        /// <summary>
        /// Pixels per hour at the default zoom. It is also the width of the extra leading header
        /// column that InitializeTimeGrid puts before the time columns.
        /// </summary>
        private const double BaseHourWidth = 55; // 1時間あたりの基本幅（100%表示時）
        private ShellWindow _shell;
        /// <summary>
        /// Rows of the timeline. RedrawTimeLines sums their RowHeight as a height fallback, the
        /// vertical scroll handler compares their count with _virtualizationThreshold, and the
        /// output tab flattens their Appointments.
        /// </summary>
        ObservableCollection<TimelineRow> _timelineRows = new ObservableCollection<TimelineRow>();
        /// <summary>
        /// Per-row lookups keyed by Guid, kept beside _timelineRows so a row's canvas and divider
        /// lines can be found without searching the visual tree.
        /// </summary>
        Dictionary<Guid, Canvas> _rowCanvases = new Dictionary<Guid, Canvas>();
        Dictionary<Guid, Line> _nameAreaLines = new Dictionary<Guid, Line>();
        Dictionary<Guid, Line> _calendarAreaLines = new Dictionary<Guid, Line>();
        /// <summary>
        /// Re-entry guards shared by every scroll handler in this page. Each is raised only around
        /// a mirrored ScrollTo call.
        /// </summary>
        private bool isHorizontalSyncing = false;
        private bool isVerticalSynchronizing = false;
        private bool _isExistingAppointmentClicked = false;
        private bool _isAppointmentDragging = false;
        /// <summary>
        /// State for moving an existing appointment: the dragged model and rectangle, the pointer
        /// offset inside it, and the rows it leaves and enters.
        /// </summary>
        private CalendarAppointment _draggedAppointment = null;
        private Rectangle _draggedRect = null;
        private double _dragOffsetX = 0;
        private double _dragOffsetY = 0;
        private TimelineRow _originalRow = null;
        private TimelineRow _currentDragRow = null;
        private int _draggedAppointmentZIndex = 0;
        private int _draggedAppointmentLevel = 0;
        // ドラッグの閾値（ピクセル）
        public int DoubleClickMilliseconds { get; set; } = 500; // ダブルクリックの最大間隔（ミリ秒）
        public double DoubleClickDistanceThreshold { get; set; } = 10; // ダブルクリックの最大移動距離（ピクセル）
        public double DragThreshold { get; set; } = 5;  // ドラッグと判定する最小移動距離
        /// <summary>
        /// Minute granularity returned by GetZoomSettings for every zoom level. At its default of
        /// 1, RedrawTimeLines steps through 1440 one-minute slots.
        /// </summary>
        private int _timeUnit = 1;  // デフォルトは1分単位
        private bool _isReorderMode = false; // 順番変更モードかどうかのフラグ
        private TimelineRow _draggedRow = null; // ドラッグ中の行
        private int _draggedRowOriginalIndex = -1; // ドラッグ中の行の元のインデックス
        private bool _isAutoSaveMode = true; // デフォルトは自動保存モード
        private bool _hasUnsavedChanges = false; // 未保存の変更があるかどうか
        private bool _timetoggle = false;
        private UserStaffMapping _mapping = new UserStaffMapping();
        private bool _isProcessing = false;
        private bool _isStaffMode = false;
        private bool _isMonthMode = false;
        /// <summary>
        /// Selects the header column count, label style and grid-line density used by
        /// InitializeTimeGrid and RedrawTimeLines.
        /// </summary>
        private ZoomLevel _currentZoomLevel = ZoomLevel.Default;
        private Dictionary<Guid, UIElement> _appointmentElements = new Dictionary<Guid, UIElement>();
        private System.Windows.Rect _currentViewport = System.Windows.Rect.Empty;
        private bool _isZoomSliderSyncing = false;

        /// <summary>
        /// Maps a zoom level to (minute unit, pixels per hour). The unit is always _timeUnit; only
        /// the width changes, giving 55, 110 or 220 pixels per hour. Unknown levels fall back to
        /// the default width.
        /// </summary>
        private (int timeUnit, double hourWidth) GetZoomSettings(ZoomLevel level)
        {
            switch (level)
            {
                case ZoomLevel.Default:
                    return (_timeUnit, BaseHourWidth);  // タイムラインの基本設定を維持
                case ZoomLevel.HalfHour:
                    return (_timeUnit, BaseHourWidth * 2);  // タイムラインの基本設定を維持してx2
                case ZoomLevel.QuarterHour:
                    return (_timeUnit, BaseHourWidth * 4);  // タイムラインの基本設定を維持してx4
                default:
                    return (_timeUnit, BaseHourWidth);
            }
        }
        /// <summary>
        /// Floors the minute down to a multiple of timeUnit and drops the seconds. For example,
        /// 10:37:45 with a unit of 15 gives 37/15 = 2, 2*15 = 30, so the result is 10:30:00.
        /// timeUnit must be positive, or the integer division throws.
        /// </summary>
        private DateTime RoundTimeToUnit(DateTime time, int timeUnit)
        {
            int minutes = time.Minute;
            int roundedMinutes = (minutes / timeUnit) * timeUnit;
            return new DateTime(time.Year, time.Month, time.Day, time.Hour, roundedMinutes, 0);
        }
        /// <summary>
        /// Cleared by the vertical scroll handler when an exception occurs during virtualization or
        /// syncing.
        /// </summary>
        private bool _isVirtualizationEnabled = true;
        /// <summary>
        /// In day mode the vertical scroll handler calls UpdateVirtualization only when
        /// _timelineRows.Count is at least this value. In month mode it always calls it.
        /// </summary>
        private double _virtualizationThreshold = 50; // 行数がこの値以上で仮想化を有効化
        public MainPage(ShellWindow shell, ShiftData loadedData = null,
               DateTime? selectedDate = null, string filePath = null, string fileName = null,
               bool isAutoSaveMode = true)
        {
            // Must run first so the named XAML elements used below (TimeGrid, the ScrollViewers,
            // ZoomSlider) exist.
            InitializeComponent();
            _shell = shell;
            // 自動保存モードを設定
            _isAutoSaveMode = isAutoSaveMode;
            // 基本プロパティの初期化
            _selectedDate = selectedDate ?? DateTime.Today;
            // An explicit non-blank argument wins over the loadedData values. Without either, the
            // path is empty and the name is 無題. Later, the loadedData branch overwrites the path
            // with loadedData.FilePath anyway.
            _currentFilePath = string.IsNullOrWhiteSpace(filePath) ? (loadedData?.FilePath ?? string.Empty) : filePath;
            _currentFileName = string.IsNullOrWhiteSpace(fileName) ? (loadedData?.FileName ?? "無題") : fileName;
            InitializeCalendar();
            // Ctrl+S ショートカットキーを追加
            this.InputBindings.Add(new KeyBinding(
                new RelayCommand(SaveData),
                Key.S,
                ModifierKeys.Control
            ));
            // コントロールの初期化が完了した後に幅を設定するためにLoadedイベントを使用
            this.Loaded += (s, e) =>
            {
                // Deferred to Loaded, which fires after the constructor has finished, including
                // the data load below. LoadUsersToRows and EnsureDataFileInitialization therefore
                // see the file already assigned to _currentDataFile.
                TimeGrid.Width = CalculateTotalTimeLineWidth();
                TimeScrollViewer.ScrollToHorizontalOffset(0);
                CalendarScrollViewer.ScrollToHorizontalOffset(0);
       
                LoadUsersToRows();

                EnsureDataFileInitialization();
            };
            // InitializeTimeGrid already ends by calling InitializeTimeLines, so the call two
            // lines below replaces the canvas that was just created. SetupScrollSync and
            // ScrollSync both attach handlers, so each viewer ends up with more than one
            // ScrollChanged subscriber.
            InitializeTimeGrid();
            SetupScrollSync();
            InitializeTimeLines();
            ScrollSync();
            // データの読み込み処理
            if (loadedData != null)
            {
                // When loadedData is supplied, its FilePath is used for loading even if a filePath
                // argument was given.
                _currentFilePath = loadedData.FilePath;
                // The file is reread from disk rather than taken from loadedData's entries. A null
                // result leaves _currentDataFile null, and both row loading and date loading are
                // then skipped.
                var dataFile = ShiftDataManager.LoadShiftDataFile(_currentFilePath);
                _currentDataFile = dataFile;

                if (dataFile != null)
                {
                    LoadRowsFromDataFile(dataFile);
                    LoadDataForSelectedDate();
                }
            }
            else if (!string.IsNullOrEmpty(filePath))
            {
                _currentFilePath = filePath;
                var dataFile = ShiftDataManager.LoadShiftDataFile(_currentFilePath);
                _currentDataFile = dataFile;

                if (dataFile != null)
                {
                    LoadRowsFromDataFile(dataFile);
                    LoadDataForSelectedDate();
                }
            }
            else
            {
                // With no source at all, the page starts from an empty ShiftDataFile and still
                // loads the selected date, which may just clear the view.
                _currentDataFile = new ShiftDataFile();
                LoadDataForSelectedDate();
            }
            // マウスホイールイベントのハンドラを追加
            CalendarGrid.PreviewMouseWheel += CalendarGrid_PreviewMouseWheel;
            // MainPageのUnloadedイベントにハンドラを追加
            this.Unloaded += MainPage_Unloaded;
            // TabControlのSelectionChangedイベントハンドラを追加
            var mainTabControl = FindName("MainTabControl") as System.Windows.Controls.TabControl;
            // FindName returns null if the XAML has no element named MainTabControl; the handler
            // is then simply not attached.
            if (mainTabControl != null)
            {
                mainTabControl.SelectionChanged += TabControl_SelectionChanged;
            }
            _mapping.Initialize();
            this.Title = $"シフト管理 - {_selectedDate:yyyy年MM月dd日}";
            // The flag is raised while the slider is set to match _currentZoomLevel, giving 0, 1
            // or 2 for the default, half-hour and quarter-hour levels.
            _isZoomSliderSyncing = true;

            if (ZoomSlider != null)
            {
                switch (_currentZoomLevel)
                {
                    case ZoomLevel.Default:
                        ZoomSlider.Value = 0; // 1時間
                        break;
                    case ZoomLevel.HalfHour:
                        ZoomSlider.Value = 1; // 30分
                        break;
                    case ZoomLevel.QuarterHour:
                        ZoomSlider.Value = 2; // 15分
                        break;
                }
            }
            _isZoomSliderSyncing = false;
        }


        // スクロールの同期
        private void ScrollSync()
        {
            // Attaches the named handlers. CalendarScrollViewer gets two of them, one mirroring
            // horizontal offset to the header and one handling vertical offset and virtualization.
            TimeScrollViewer.ScrollChanged += TimeScrollViewer_ScrollChanged;
            CalendarScrollViewer.ScrollChanged += CalendarScrollViewer_HorizontalScrollChanged;
            NameScrollViewer.ScrollChanged += NameScrollViewer_ScrollChanged;
            CalendarScrollViewer.ScrollChanged += CalendarScrollViewer_VerticalScrollChanged;

        }


        /// <summary>
        /// With Shift held, turns the vertical wheel into a 50-pixel horizontal step. A positive
        /// delta (wheel up) moves left. The offset is clamped to [0, ScrollableWidth]; for example,
        /// offset 20 with wheel up gives -30, which is clamped to 0. Without Shift the event is
        /// left untouched.
        /// </summary>
        private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Shiftキーの状態を確認
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                // Shiftキーが押されている場合、横スクロールとして処理
                double scrollDelta = e.Delta > 0 ? -50 : 50; // スクロール量は調整可能

                // 横スクロール位置を適用（2つのScrollViewerを同期）
                double newOffset = Math.Max(0, Math.Min(
                    TimeScrollViewer.HorizontalOffset + scrollDelta,
                    TimeScrollViewer.ScrollableWidth));

                // Both viewers are set explicitly rather than relying on the ScrollChanged
                // mirroring.
                TimeScrollViewer.ScrollToHorizontalOffset(newOffset);
                CalendarScrollViewer.ScrollToHorizontalOffset(newOffset);

                // オリジナルのイベント処理をキャンセル
                e.Handled = true;
            }
            // Shiftキーが押されていない場合は通常の処理を継続
        }


        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from nested selectors such as combo boxes or lists
            // inside a tab. Using e.Source as TabControl keeps those from being handled as tab
            // switches.
            TabControl tabControl = e.Source as TabControl;
            if (tabControl != null)
            {
                TabItem selectedTab = tabControl.SelectedItem as TabItem;
                if (selectedTab != null)
                {
                    string tabHeader = selectedTab.Header.ToString();

                    // Tabs are matched by their header text, so renaming a header in XAML
                    // disconnects its action here.
                    if (tabHeader == "ファイル")
                    {
                        // Saves before leaving, so the StartupPage sees the file as it was on this
                        // page.
                        SaveData(); // 現在のシフトデータをファイルに保存

                        // ファイル一覧ページへ遷移
                        _shell.NavigateTo(new StartupPage(_shell));
                    }
                    else if (tabHeader == "出力")
                    {
                        // Builds a snapshot for OutputPage by flattening every appointment of
                        // every row into ShiftEntry records. Times become HH:mm strings, which
                        // drops their date part, and colours become their ToString text.
                        SaveData(); // 現在のシフトデータをファイルに保存
                                    // 出力ページへ遷移
                        _shell.NavigateTo(new OutputPage(_shell, new ShiftData
                        {
                            FilePath = _currentFilePath,
                            FileName = _currentFileName,
                            Date = _selectedDate,
                            Entries = _timelineRows.SelectMany(row => row.Appointments)
                                .Select(app => new ShiftEntry
                                {
                                    RowId = app.RowId,
                                    StaffRowId = app.StaffRowId,
                                    User = app.User,
                                    Staff = app.Staff,
                                    Day = app.Day,
                                    StartTime = app.StartTime.ToString("HH:mm"),
                                    EndTime = app.EndTime.ToString("HH:mm"),
                                    ActualUserColor = app.ActualUserColor.ToString(),
                                    ActualStaffColor = app.ActualStaffColor.ToString(),
                                    Notes = app.Notes
                                }).ToList()
                        }, _selectedDate, _currentFilePath, _currentFileName));
                    }
                }
            }
        }

        // TimeScrollViewerの水平スクロールをCalendarScrollViewerに同期
        private void TimeScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Ignores events with no horizontal movement, such as vertical scrolls or size
            // changes. isHorizontalSyncing is raised around the mirrored call and checked by the
            // other horizontal handlers.
            if (!isHorizontalSyncing && e.HorizontalChange != 0)
            {
                isHorizontalSyncing = true;
                CalendarScrollViewer.ScrollToHorizontalOffset(e.HorizontalOffset);
                isHorizontalSyncing = false;
            }
        }

        // CalendarScrollViewerの水平スクロールイベントハンドラ
        private void CalendarScrollViewer_HorizontalScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Same mirroring in the other direction. Only a real horizontal move in the calendar
            // also refreshes virtualization, because new columns may have come into view.
            if (!isHorizontalSyncing && e.HorizontalChange != 0)
            {
                isHorizontalSyncing = true;
                TimeScrollViewer.ScrollToHorizontalOffset(e.HorizontalOffset);
                isHorizontalSyncing = false;

                UpdateVirtualization();
            }
        }
        // NameScrollViewerの垂直スクロールをCalendarScrollViewerに同期
        private void NameScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Only vertical movement of the name column is passed on to the calendar body.
            if (!isVerticalSynchronizing && e.VerticalChange != 0)
            {
                isVerticalSynchronizing = true;
                CalendarScrollViewer.ScrollToVerticalOffset(e.VerticalOffset);
                isVerticalSynchronizing = false;
            }
        }

        // CalendarScrollViewerの垂直スクロールイベントハンドラ
        private void CalendarScrollViewer_VerticalScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Runs for every ScrollChanged on the calendar, including horizontal-only ones, since
            // VerticalChange is not checked. The guard only stops re-entry while the flag is
            // raised.
            if (isVerticalSynchronizing) return;

            // The flag is set before the work and cleared in finally, so an exception in
            // UpdateVirtualization cannot leave it stuck on.
            isVerticalSynchronizing = true;
            try
            {
                // 全ビューで仮想化を維持
                if (_isMonthMode)
                {
                    // Month mode always virtualizes. Day mode does so only from 50 rows upward,
                    // checked on the next branch.
                    UpdateVirtualization();
                }
                else
                {
                    // 日間表示でもパフォーマンスが問題になる場合は仮想化を有効化
                    if (_timelineRows.Count >= _virtualizationThreshold)
                    {
                        UpdateVirtualization();
                    }
                }

                // スクロール同期
                NameScrollViewer.ScrollToVerticalOffset(e.VerticalOffset);
                // Both the name column and the time header follow the calendar's vertical offset.
                TimeScrollViewer.ScrollToVerticalOffset(e.VerticalOffset);
            }
            catch (Exception ex)
            {
                // A scroll failure is logged and virtualization is turned off for the rest of the
                // page's life instead of being retried.
                Debug.WriteLine($"Scroll error: {ex.Message}");
                _isVirtualizationEnabled = false;
            }
            finally
            {
                isVerticalSynchronizing = false;
            }
        }
        /// <summary>
        /// Rebuilds the header and body columns for the current zoom. Each zoom level yields a
        /// 55-pixel column: 24 columns at 55/1 for the default, 48 at 110/2 for half hours, and 96
        /// at 220/4 for quarter hours.
        /// </summary>
        private void InitializeTimeGrid()
        {
            // 既存の列定義をクリア
            CalendarGrid.ColumnDefinitions.Clear();
            // TimeGrid gets one extra leading column of BaseHourWidth. Its labels are therefore
            // placed at column i+1 so they line up with CalendarGrid column i.
            TimeGrid.ColumnDefinitions.Clear();

            // 最初の列を追加
            TimeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(BaseHourWidth) });

            // 現在のズーム設定からタイムユニットと時間幅を取得
            var (baseTimeUnit, hourWidth) = GetZoomSettings(_currentZoomLevel);

            // 分割数の計算 - タイムユニットに基づいて分割
            int displayTimeUnit = GetDisplayTimeUnit(_currentZoomLevel);
            // The display unit (60, 30 or 15 minutes) divides 60 evenly, so divisions is 1, 2 or
            // 4.
            int divisions = 60 / displayTimeUnit; // 15分単位なら4、1時間単位なら1になる
            int totalColumns = 24 * divisions; // 15分単位なら24時間を4分割

            // 時間ラベル（TextBlock）のみを削除
            TimeGrid.Children.OfType<TextBlock>().ToList().ForEach(label => TimeGrid.Children.Remove(label));

            // Only TextBlock children of TimeGrid are removed above, so any other header content
            // survives repeated calls.
            for (int i = 0; i < totalColumns; i++)
            {
                // 各列の幅を計算（ズームレベルに応じて）
                double columnWidth = hourWidth / divisions;
                // Both grids get identical column widths so the header and body stay aligned when
                // scrolled together.
                CalendarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(columnWidth) });
                TimeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(columnWidth) });

                // 時間とラベル表示の設定
                int hour = i / divisions;
                // For example, at quarter-hour zoom i = 9 gives hour 9/4 = 2 and minute (9%4)*15 =
                // 15, which is labelled 15.
                int minute = (i % divisions) * displayTimeUnit;

                // ズームレベルに応じた表示制御
                var (shouldDisplay, labelText, verticalAlignment, fontWeight) = GetTimeLabelDisplayInfo(_currentZoomLevel, hour, minute);

                // ラベル表示の判定
                if (!shouldDisplay) continue; // 表示しない時間はスキップ

                // ラベルの作成
                TextBlock timeLabel = new TextBlock
                {
                    Text = labelText,
                    VerticalAlignment = verticalAlignment,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(-140, 5, 0, 0),
                    FontWeight = fontWeight,
                    SnapsToDevicePixels = true,
                    UseLayoutRounding = true
                };

                // グリッドに配置
                Grid.SetColumn(timeLabel, i + 1);
                // The negative left margin shifts each label leftward from its column's centre.
                TimeGrid.Children.Add(timeLabel);
            }

            // 全体の幅を再計算して更新
            double totalWidth = hourWidth * 24;
            // Width is hourWidth*24 and does not count TimeGrid's extra leading column.
            TimeGrid.Width = totalWidth;
            CalendarGrid.Width = totalWidth;

            // レイアウト更新を確実に行う
            TimeScrollViewer.UpdateLayout();
            // Forces a layout pass so the new widths and ActualHeight are current before the grid
            // lines are redrawn.
            CalendarScrollViewer.UpdateLayout();

            // タイムラインの再初期化
            InitializeTimeLines();
        }

        // ヘルパーメソッド：ズームレベルに応じたタイム単位を取得（表示用）
        private int GetDisplayTimeUnit(ZoomLevel zoomLevel)
        {
            // Label spacing in minutes per zoom level. This is separate from _timeUnit, which
            // GetZoomSettings returns for line drawing.
            switch (zoomLevel)
            {
                case ZoomLevel.Default:
                    return 60; // 1時間単位
                case ZoomLevel.HalfHour:
                    return 30; // 30分単位
                case ZoomLevel.QuarterHour:
                    return 15; // 15分単位
                default:
                    return 60;
            }
        }

        // ヘルパーメソッド：ズームレベルに応じたラベル表示情報を取得
        private (bool shouldDisplay, string labelText, VerticalAlignment alignment, System.Windows.FontWeight fontWeight)
            GetTimeLabelDisplayInfo(ZoomLevel zoomLevel, int hour, int minute)
        {
            // Returns whether a column gets a label, its text, its vertical position and its
            // weight. Whole hours read H:00; other columns show only the minutes, bottom-aligned
            // and light.
            switch (zoomLevel)
            {
                case ZoomLevel.Default:
                    // 1時間単位表示：1時間ごとにラベル表示
                    return (minute == 0, $"{hour}:00", VerticalAlignment.Center, FontWeights.Normal);

                // Columns arrive in 30-minute steps here, so every column is labelled: the hour in
                // bold and 30 in light text.
                case ZoomLevel.HalfHour:
                    // 30分単位表示：全てのラベルを表示（0分は大きく、30分は小さく）
                    if (minute == 0)
                        return (true, $"{hour}:00", VerticalAlignment.Center, FontWeights.Bold);
                    else
                        return (true, minute == 30 ? "30" : $"{minute:D2}", VerticalAlignment.Bottom, FontWeights.Light);

                // Minutes arrive in steps of 15, so every column gets a label and the modulo test
                // is always true.
                case ZoomLevel.QuarterHour:
                    // 15分単位表示：時間ごとに大きく表示、その他は小さく
                    if (minute == 0)
                        return (true, $"{hour}:00", VerticalAlignment.Center, FontWeights.Bold);
                    else
                        return (minute % 15 == 0, $"{minute:D2}", VerticalAlignment.Bottom, FontWeights.Light);

                // Unknown levels produce no label, and the caller skips the column.
                default:
                    return (false, null, VerticalAlignment.Center, FontWeights.Normal);
            }
        }

        /// <summary>
        /// Draws the vertical grid lines on _timeLineCanvas. It does nothing until
        /// InitializeTimeLines has created the canvas, and clears the previous lines first so
        /// repeated calls do not stack them.
        /// </summary>
        private void RedrawTimeLines()
        {
            if (_timeLineCanvas == null) return;
            // The line height comes from the first positive value of: CalendarGrid.ActualHeight,
            // the viewport height, the viewer's ActualHeight, then the summed row heights, and
            // finally 600.
            _timeLineCanvas.Children.Clear();

            // 常に滑らかに表示するためのアプローチ
            double height = 0;

            // 最優先: 現在のビューの高さを取得
            if (CalendarGrid.ActualHeight > 0)
            {
                // CalendarGridの高さがある場合（これが最も確実）
                height = CalendarGrid.ActualHeight;
            }
            else if (CalendarScrollViewer.ViewportHeight > 0)
            {
                // スクロールビューポートから取得
                height = CalendarScrollViewer.ViewportHeight;
            }
            else if (CalendarScrollViewer.ActualHeight > 0)
            {
                // スクロールビューアの実際の高さ
                height = CalendarScrollViewer.ActualHeight;
            }
            else if (_timelineRows.Count > 0)
            {
                // 表示行数から必要な高さを計算

                if (_isMonthMode)
                {
                    // 月間表示の場合: 行の総数からおおよその高さを計算
                    height = _timelineRows.Sum(row => row.RowHeight + 1);
                }
                else
                {
                    // 日間表示の場合: 直接計算可能
                    height = _timelineRows.Sum(row => row.RowHeight);
                }
            }
            else
            {
                // デフォルト値
                height = 600;
            }

            // 現在のズームレベルに応じた設定を取得
            var (currentTimeUnit, hourWidth) = GetZoomSettings(_currentZoomLevel);

            // 各時間単位での列幅を計算
            int divisions = 60 / currentTimeUnit;
            // With _timeUnit at 1 this steps minute by minute. Default zoom gives divisions 60 and
            // columnWidth 55/60, so the hour line for hour h lands at i = 60h, x = 55h.
            double columnWidth = hourWidth / divisions;

            // 全時間単位分の線を描画（すべて薄い線）
            for (int i = 0; i < 24 * divisions; i++)
            {
                // Each slot's minute decides whether a line is drawn and how strong it is: hour
                // lines are the most opaque, half-hour lines lighter, and quarter-hour lines the
                // faintest.
                int hour = i / divisions;
                int min = (i % divisions) * currentTimeUnit;

                // デフォルトの色（描画しない場合は透明）
                Brush lineBrush = Brushes.Transparent;

                // ズームレベルに応じて描画するかどうかを決定
                switch (_currentZoomLevel)
                {
                    // One line per hour at the default zoom.
                    case ZoomLevel.Default: // 1時間単位では0分のみ表示
                        if (min == 0)
                            lineBrush = Brushes.LightGray;
                        break;

                    // Lines at :00 and :30, with the hour line slightly more opaque.
                    case ZoomLevel.HalfHour: // 30分単位では0分と30分を表示
                        if (min % 30 == 0)
                            lineBrush = min == 0 ?
                                new SolidColorBrush(System.Windows.Media.Color.FromArgb(200, 191, 191, 191)) :
                                new SolidColorBrush(System.Windows.Media.Color.FromArgb(180, 211, 211, 211)); // より薄く表示
                        break;

                    // Lines at :00, :15, :30 and :45, with alpha 250, 180 and 120 from hour to
                    // half to quarter.
                    case ZoomLevel.QuarterHour: // 15分単位では15分ごとに表示
                        if (min % 15 == 0)
                            lineBrush = min == 0 ?
                                new SolidColorBrush(System.Windows.Media.Color.FromArgb(250, 191, 191, 191)) :
                                (min % 30 == 0 ? // 30分ごとは少し濃く表示
                                    new SolidColorBrush(System.Windows.Media.Color.FromArgb(180, 211, 211, 211)) :
                                    new SolidColorBrush(System.Windows.Media.Color.FromArgb(120, 211, 211, 211))); // 最も薄く表示
                        break;
                }

                // 線を描画（Brushes.Transparentでない場合のみ）
                if (lineBrush != Brushes.Transparent)
                {
                    // Lines run from the top to the computed height at x = i*columnWidth.
                    // Device-pixel snapping keeps one-pixel lines sharp.
                    Line line = new Line
                    {
                        X1 = i * columnWidth,
                        X2 = i * columnWidth,
                        Y1 = 0,
                        Y2 = height,
                        Stroke = lineBrush,
                        StrokeThickness = 1,
                        SnapsToDevicePixels = true,
                        UseLayoutRounding = true
                    };

                    // Lowers the canvas to ZIndex -1 once any line is drawn, below the 0 set at
                    // creation, so the lines render behind row content.
                    Panel.SetZIndex(_timeLineCanvas, -1); // キャンバス自体を背景に設定
                    _timeLineCanvas.Children.Add(line);
                }
            }
        }

        /// <summary>
        /// Creates or replaces the overlay canvas that holds the grid lines. It is safe to call
        /// repeatedly because any previous canvas is removed from CalendarGrid first.
        /// </summary>
        private void InitializeTimeLines()
        {
            // 既存のキャンバスを削除
            if (_timeLineCanvas != null && CalendarGrid.Children.Contains(_timeLineCanvas))
            {
                CalendarGrid.Children.Remove(_timeLineCanvas);
            }

            // Hit testing is off so mouse input passes through the overlay to the calendar content
            // beneath it.
            _timeLineCanvas = new Canvas
            {
                Background = Brushes.Transparent,
                IsHitTestVisible = false // マウスイベントを受け取らないように設定
            };

            Panel.SetZIndex(_timeLineCanvas, 0);// zーインデックスを背景に
            // Grid clamps a span to the rows and columns that exist, so int.MaxValue makes the
            // canvas cover the whole grid whatever the column count.
            Grid.SetRowSpan(_timeLineCanvas, int.MaxValue);
            Grid.SetColumnSpan(_timeLineCanvas, int.MaxValue);
            // Drawing is deferred to Loaded priority, after layout has run, so
            // CalendarGrid.ActualHeight has a value for the height calculation.
            CalendarGrid.Children.Add(_timeLineCanvas);

            // キャンバス作成後にタイムラインを描画
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                RedrawTimeLines();
            }));
        }

        /// <summary>
        /// Attaches lambda handlers that mirror offsets: header to calendar horizontally, calendar
        /// to names vertically and to header horizontally, and names to calendar vertically.
        /// </summary>
        private void SetupScrollSync()
        {
            // 水平方向のスクロール同期
            TimeScrollViewer.ScrollChanged += (s, e) => {
                // Same behaviour as TimeScrollViewer_ScrollChanged, which ScrollSync also
                // attaches, so a horizontal header move triggers two identical mirror calls.
                if (!isHorizontalSyncing && e.HorizontalChange != 0)
                {
                    isHorizontalSyncing = true;
                    CalendarScrollViewer.ScrollToHorizontalOffset(e.HorizontalOffset);
                    isHorizontalSyncing = false;
                }
            };

            // CalendarScrollViewerのスクロールハンドラー
            CalendarScrollViewer.ScrollChanged += (s, e) => {
                // Unlike the named vertical handler, this one mirrors only to NameScrollViewer and
                // does not touch virtualization.
                if (!isVerticalSynchronizing)
                {
                    // 垂直スクロールの同期
                    if (e.VerticalChange != 0)
                    {
                        isVerticalSynchronizing = true;
                        NameScrollViewer.ScrollToVerticalOffset(e.VerticalOffset);
                        isVerticalSynchronizing = false;
                    }

                    // 水平スクロールの同期（TimeScrollViewerとの同期）
                    if (e.HorizontalChange != 0 && !isHorizontalSyncing)
                    {
                        isHorizontalSyncing = true;
                        TimeScrollViewer.ScrollToHorizontalOffset(e.HorizontalOffset);
                        isHorizontalSyncing = false;
                    }
                }
            };

            // NameScrollViewerのスクロールハンドラー
            NameScrollViewer.ScrollChanged += (s, e) => {
                // Mirrors a vertical move of the name column to the calendar body, while the flag
                // is raised.
                if (!isVerticalSynchronizing && e.VerticalChange != 0)
                {
                    isVerticalSynchronizing = true;
                    CalendarScrollViewer.ScrollToVerticalOffset(e.VerticalOffset);
                    isVerticalSynchronizing = false;
                }
            };
        }
    }

}
