/*
 * Shows, adds, edits, soft-deletes and reorders employees in a list bound to an EmployeeViewModel,
 * and writes the list back through EmployeeManager after each change. The input fields feed
 * AddButton_Click. It either updates the employee picked by EditEmployee or appends a new one,
 * then calls SaveEmployees. SaveEmployees merges the on-screen list with removed entries and the
 * internal "other" record read back from the file before writing. Unless the user types a display
 * name, it is derived from the full name by GenerateDisplayName. Each row's menu button is built
 * in code by UpdateAllMenuButtons after layout: in normal mode it opens an edit/delete menu, and
 * in sort mode it starts a drag that the list's drop handlers turn into a move plus a save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Documents;
using System.Windows.Input;
using System.IO;
using System.Windows.Media.Animation;

namespace V_Shift
{
    public partial class EmployeeRegistrationPage : UserControl
    {
        /// <summary>
        /// Holds the Employees collection shown in the list; it is also the DataContext, so the
        /// bindings and SaveEmployees work on the same collection.
        /// </summary>
        private EmployeeViewModel _viewModel;
        /// <summary>
        /// True while DoDragDrop runs from MenuButton_MouseMove; the finally block there, the
        /// button release and the list drop all reset it.
        /// </summary>
        private bool _isDragging = false;
        /// <summary>
        /// Window-relative point (GetPosition(null)) recorded on mouse down, so the move handlers
        /// can compare it with positions taken the same way.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// Employee armed by MenuButton_MouseDown when its button is in sort mode; null means no
        /// drag can start.
        /// </summary>
        private Employee _draggedEmployee;
        /// <summary>
        /// Guards ListBoxItem_MouseMove against starting a second row drag while DoDragDrop is
        /// running.
        /// </summary>
        private bool _isDraggingRow = false;

        /// <summary>
        /// Set by EditEmployee and cleared by AddButton_Click and ClearInputs; while it is set,
        /// AddButton_Click changes _editingEmployee in place instead of adding a new employee.
        /// </summary>
        private bool _isEditingMode = false; // 編集モード中か
        private Employee _editingEmployee; // 編集中の従業員

        /// <summary>
        /// Public entry point that runs the same merge-and-write as every internal save.
        /// </summary>
        public void Save()
            => SaveEmployees();


        // デフォルトの色リスト
        private List<System.Windows.Media.Color> _defaultColors = new List<System.Windows.Media.Color>
        {
            System.Windows.Media.Colors.LightBlue,
            System.Windows.Media.Colors.LightGreen,
            System.Windows.Media.Colors.LightCoral,
            System.Windows.Media.Colors.LightGoldenrodYellow,
            System.Windows.Media.Colors.LightPink,
            System.Windows.Media.Colors.LightSalmon,
            System.Windows.Media.Colors.LightSeaGreen,
            System.Windows.Media.Colors.LightSkyBlue,
            System.Windows.Media.Colors.LightSteelBlue,
            System.Windows.Media.Colors.LightYellow
        };
        /// <summary>
        /// Color used for the next add or update; the picker, EditEmployee and ClearInputs (back to
        /// LightBlue) replace it, and the picker button shows it.
        /// </summary>
        private SolidColorBrush _selectedColorBrush = new SolidColorBrush(Colors.LightBlue);
        // DisplayNameの自動セットフラグ
        private bool _isDisplayNameEdited = false;

        /// <summary>
        /// The view model is created and made the DataContext before InitializeComponent, so the
        /// XAML bindings find it when they are created.
        /// </summary>
        public EmployeeRegistrationPage(ShellWindow shell)
        {
            _viewModel = new EmployeeViewModel();
            DataContext = _viewModel;
            InitializeComponent();

            // 色選択イベントを受け取る
            ColorPickerControl.ColorSelected += ColorPickerControl_ColorSelected;

            // Fills the collection from the stored file, leaving out the internal "other" record
            // and removed entries.
            LoadEmployees();
            _selectedColorBrush = new SolidColorBrush(System.Windows.Media.Colors.LightBlue);
            ColorPickerButton.Background = _selectedColorBrush;

            // LoadEmployees clears the collection before refilling it, so calling it again still
            // leaves one copy of each employee.
            LoadEmployees();

            // 色リストの初期化
            InitializeDefaultColors();

            // プレースホルダーの初期化
            FullNameTextBox.Text = "姓名をスペース区切りで入力";
            // Gray text marks the placeholder; the focus handlers and the display-name auto-fill
            // compare against this exact string.
            FullNameTextBox.Foreground = System.Windows.Media.Brushes.Gray;


            // Row grids exist only after the ListBox has generated its item containers, so the
            // button rebuild is queued at Loaded priority to run after that pass.
            EmployeeListBox.Loaded += (s, e) =>
            {
                Dispatcher.BeginInvoke(new Action(UpdateAllMenuButtons),
                      DispatcherPriority.Loaded);
            };
        }


        /// <summary>
        /// Replaces the collection contents with the stored list minus hidden entries;
        /// SaveEmployees later restores those hidden entries from the file, so they are not lost on
        /// save.
        /// </summary>
        private void LoadEmployees()
        {
            var list = EmployeeManager.LoadEmployees();
            _viewModel.Employees.Clear();
            foreach (var emp in list)
                // システム用 “そのほか” と退避中データを除外
                if (emp.StaffID != Employee.InternalOtherStaffId && !emp.IsRemoved)
                    _viewModel.Employees.Add(emp);

        }

        /// <summary>
        /// Brings each item's IsSortMode in line with the toggle; an indeterminate (null) toggle
        /// counts as off.
        /// </summary>
        private void EmployeeListBox_Loaded(object sender, RoutedEventArgs e)
        {
            foreach (Employee employee in EmployeeListBox.Items)
            {
                if (employee != null)
                {
                    employee.IsSortMode = SortModeToggle.IsChecked ?? false;
                }
            }
        }


        /// <summary>
        /// Rereads the file so that entries not on screen survive the write. Example: the file
        /// holds Other, A and B (B removed) and the screen shows A and C; the removed B is appended
        /// to give A, C, B, then Other is inserted at the front, so Other, A, C, B is saved.
        /// </summary>
        private void SaveEmployees()
        {
            var list = EmployeeManager.LoadEmployees();
            var internalEmployee = list.FirstOrDefault(e => e.StaffID == Employee.InternalOtherStaffId);

            // 削除ボタンのより隠した項目（IsRemoved）はファイルから引き継ぐ（画面上の人とは重複させない）
            List<Employee> employees = _viewModel.Employees.ToList();
            // Matching is by StaffID, so a removed entry that is still in the on-screen list (as
            // during DeleteEmployee) is not added a second time.
            foreach (var removed in list.Where(x => x.IsRemoved))
                if (!employees.Any(x => x.StaffID == removed.StaffID)) employees.Add(removed);
            // ファイルにある内部用の「その他」が一覧に無ければ先頭に戻す
            if (internalEmployee != null && !employees.Any(e => e.StaffID == Employee.InternalOtherStaffId))
                employees.Insert(0, internalEmployee);

            // Visible employees keep their on-screen order, which is how drag reordering persists.
            EmployeeManager.SaveEmployees(employees);
        }




        /// <summary>
        /// 色リストの初期化
        /// </summary>
        private void InitializeDefaultColors()
        {
            // デフォルトの色を初期化
            _defaultColors = EmployeeColorManager.LoadColors();

            // 色の登録モジュールがなければ仮に生成する
            if (_defaultColors == null || !_defaultColors.Any())
            {
                // Fallback used when the stored palette is null or empty; it holds the same ten
                // colors as the field initializer.
                _defaultColors = new List<System.Windows.Media.Color>
                {
                    System.Windows.Media.Colors.LightBlue,
                    System.Windows.Media.Colors.LightGreen,
                    System.Windows.Media.Colors.LightCoral,
                    System.Windows.Media.Colors.LightGoldenrodYellow,
                    System.Windows.Media.Colors.LightPink,
                    System.Windows.Media.Colors.LightSalmon,
                    System.Windows.Media.Colors.LightSeaGreen,
                    System.Windows.Media.Colors.LightSkyBlue,
                    System.Windows.Media.Colors.LightSteelBlue,
                    System.Windows.Media.Colors.LightYellow
                };
            }

        }

        /// <summary>
        /// Validates the name, builds or updates the employee, saves, then resets the form; any
        /// exception is shown in a message box and leaves the inputs as they were.
        /// </summary>
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 半角姓名チェックが入ってなければアウト
                if (string.IsNullOrWhiteSpace(FullNameTextBox.Text) ||
                    (!FullNameTextBox.Text.Contains(' ') && !FullNameTextBox.Text.Contains('　')))
                {
                    // The placeholder text contains no space, so an untouched name field also ends
                    // up here.
                    MessageBox.Show("氏名は姓と名の間にスペース（半角または全角）を入れて入力してください。");
                    return;
                }

                // Trimming happens after the space check, so input such as " 山田" passes the check
                // but becomes the single token "山田", which GenerateDisplayName returns unchanged.
                string fullName = FullNameTextBox.Text.Trim();
                string position = PositionTextBox.Text.Trim();
                string id = IdTextBox.Text.Trim();
                string displayName = DisplayNameTextBox.Text.Trim();
                // Falls back to "男" when nothing is selected or the selected item is not a
                // ComboBoxItem.
                string gender = (GenderComboBox.SelectedItem as ComboBoxItem)?.Content.ToString() ?? "男";
                var color = _selectedColorBrush.Color;

                // 表示名が空の場合はフルネームを姓のみに変換
                if (string.IsNullOrEmpty(displayName))
                {
                    // In edit mode GenerateDisplayName leaves out _editingEmployee, so the
                    // employee's own surname does not count as a duplicate.
                    displayName = GenerateDisplayName(fullName);
                }

                // Both conditions are needed; a stale flag with no target falls through to adding
                // a new employee.
                if (_isEditingMode && _editingEmployee != null)
                {
                    // 編集モード
                    _editingEmployee.FullName = fullName;
                    _editingEmployee.DisplayName = displayName;
                    _editingEmployee.Gender = gender;
                    _editingEmployee.Position = position;
                    _editingEmployee.ID = id;
                    _editingEmployee.Color = color;

                    // 手動で通知を飛ばす
                    _editingEmployee.OnPropertyChanged(nameof(Employee.FullName));
                    // The notifications are raised by hand after the assignments, and the color
                    // change is announced under ColorBrush rather than Color.
                    _editingEmployee.OnPropertyChanged(nameof(Employee.DisplayName));
                    _editingEmployee.OnPropertyChanged(nameof(Employee.Gender));
                    _editingEmployee.OnPropertyChanged(nameof(Employee.Position));
                    _editingEmployee.OnPropertyChanged(nameof(Employee.ID));
                    _editingEmployee.OnPropertyChanged(nameof(Employee.ColorBrush));
                }
                else
                {
                    // 通常追加
                    var newEmployee = new Employee(fullName, displayName, gender, position, id, color)
                    {
                        StaffID = Guid.NewGuid(),
                        IsSortMode = SortModeToggle.IsChecked ?? false
                    };
                    // The new employee goes to the end of the list; its fresh Guid StaffID is the
                    // key SaveEmployees uses to match it against file entries.
                    _viewModel.Employees.Add(newEmployee);
                }

                // 保存
                SaveEmployees();

                // ClearInputs also clears edit mode and relabels the button to "追加".
                ClearInputs();
                // 編集モード解除
                _isEditingMode = false;
                _editingEmployee = null;

                // The new row's container does not exist until the next layout pass, so the button
                // rebuild is queued rather than run now.
                Dispatcher.BeginInvoke(new Action(UpdateAllMenuButtons),
                        DispatcherPriority.Loaded);

            }
            catch (Exception ex)
            {
                MessageBox.Show($"エラーが発生しました: {ex.Message}");
            }
        }



        // カラー追加 ツールボタン
        private void AddColorButton_Click(object sender, RoutedEventArgs e)
        {

            // Uses the WinForms color dialog; its RGB result is turned into a WPF Color through
            // FromRgb, which sets full opacity.
            System.Windows.Forms.ColorDialog colorDialog = new System.Windows.Forms.ColorDialog();

            if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var newColor = System.Windows.Media.Color.FromRgb(
                    colorDialog.Color.R,
                    colorDialog.Color.G,
                    colorDialog.Color.B);

                // Color equality compares the ARGB values, so only an exact RGB match counts as
                // already registered.
                if (!_defaultColors.Contains(newColor))
                {
                    _defaultColors.Add(newColor);

                    // The palette is re-sorted by hue after each addition. Pure red (hue 0) comes
                    // before green (120) and blue (240); grays have hue 0 and sort with the reds.
                    _defaultColors = _defaultColors
                        .OrderBy(c => GetHueFromMediaColor(c))
                        .ToList();

                    // Writes the whole re-sorted palette, not just the new color.
                    EmployeeColorManager.SaveColors(_defaultColors);
                }
                else
                {
                    MessageBox.Show("既に登録されている色です。");
                }
            }
        }





        private void ColorPickerButton_Click(object sender, RoutedEventArgs e)
        {
            // The popup stays open until ColorPickerControl_ColorSelected closes it.
            ColorPickerPopup.IsOpen = true;
        }


        /// <summary>
        /// Returns the hue in degrees from System.Drawing.Color.GetHue; alpha is copied across but
        /// does not affect the hue.
        /// </summary>
        private float GetHueFromMediaColor(System.Windows.Media.Color mediaColor)
        {
            // System.Windows.Media.Color から System.Drawing.Color へ変換
            System.Drawing.Color drawingColor = System.Drawing.Color.FromArgb(
                mediaColor.A, mediaColor.R, mediaColor.G, mediaColor.B);

            // 色相（Hue）を返す
            return drawingColor.GetHue();
        }




        // 氏名から表示名を生成
        private string GenerateDisplayName(string fullName)
        {
            // スペースで分割（全角スペースと半角スペースの両方に対応）
            var nameParts = fullName.Split(new[] { ' ', '　' }, StringSplitOptions.RemoveEmptyEntries);
            // Only the first two space-separated parts are used. Example: "山田 太郎" gives lastName
            // 山田 and firstName 太郎, and any third part is ignored.
            if (nameParts.Length >= 2)
            {
                string lastName = nameParts[0];
                string firstName = nameParts[1];

                // 既存の社員と姓が重複しているかチェック
                bool hasDuplicateLastName = _viewModel.Employees.Where(emp => emp != _editingEmployee).Any(emp =>
                {
                    // Compares only the first token of each other employee's full name; names with
                    // no tokens cannot match.
                    var existingParts = emp.FullName.Split(new[] { ' ', '　' }, StringSplitOptions.RemoveEmptyEntries);
                    return existingParts.Length >= 1 && existingParts[0] == lastName;
                });

                // 姓が重複している場合は姓+名の最初の一文字を表示
                if (hasDuplicateLastName)
                {
                    // Example: with "山田 花子" already listed, "山田 太郎" becomes "山田（太）". The existing
                    // employee's display name is not changed here.
                    return $"{lastName}（{firstName[0]}）";
                }
                else
                {
                    // 姓のみ
                    return lastName;
                }
            }
            // A single token is returned as typed, e.g. "山田" stays "山田".
            return fullName; // スペースで分割できない場合は元の名前を返す
        }

        /// <summary>
        /// 入力テキストや背景など初期化
        /// </summary>
        private void ClearInputs()
        {
            // Restores the gray placeholder; setting the text also fires
            // FullNameTextBox_TextChanged, which clears the display name when the flag allows it.
            FullNameTextBox.Text = "姓名をスペース区切りで入力";
            FullNameTextBox.Foreground = System.Windows.Media.Brushes.Gray;
            DisplayNameTextBox.Text = "";
            GenderComboBox.SelectedIndex = 0;
            PositionTextBox.Text = "";
            IdTextBox.Text = "";
            _selectedColorBrush = new SolidColorBrush(System.Windows.Media.Colors.LightBlue);
            ColorPickerButton.Background = _selectedColorBrush;
            // Resetting the manual-edit flag lets the display name follow the full name again for
            // the next entry.
            _isDisplayNameEdited = false;

            // 編集モード解除
            _isEditingMode = false;
            _editingEmployee = null;
            // Label goes back to "追加", marking that the next click adds a new employee.
            AddOrUpdateButton.Content = "追加";
        }

        // 氏名欄のフォーカス関係
        #region FullNameTextBoxの番兵テキスト
        private void FullNameTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Clears the box only when it still holds the placeholder, so real text is kept on
            // refocus.
            if (FullNameTextBox.Text == "姓名をスペース区切りで入力")
            {
                FullNameTextBox.Text = "";
                FullNameTextBox.Foreground = System.Windows.Media.Brushes.Black;
            }
        }
        /// <summary>
        /// On blur, a blank box gets the placeholder back; otherwise the display name is
        /// regenerated unless the user typed one or an edit is in progress.
        /// </summary>
        private void FullNameTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(FullNameTextBox.Text))
            {
                FullNameTextBox.Text = "姓名をスペース区切りで入力";
                FullNameTextBox.Foreground = System.Windows.Media.Brushes.Gray;
            }
            else if (!_isDisplayNameEdited && !_isEditingMode)
            {
                // フォーカスを外したときに表示名を自動生成（手動編集・編集中は残す）
                DisplayNameTextBox.Text = GenerateDisplayName(FullNameTextBox.Text.Trim());
            }
        }
        /// <summary>
        /// Regenerates the display name on every change, including programmatic ones, until the
        /// user edits the display name by hand.
        /// </summary>
        private void FullNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isDisplayNameEdited) // 手動編集されていない場合のみ自動セット
            {
                string fullName = FullNameTextBox.Text.Trim();
                // The placeholder string yields an empty display name instead of being treated as
                // a name.
                if (fullName != "姓名をスペース区切りで入力")
                {
                    DisplayNameTextBox.Text = GenerateDisplayName(fullName);
                }
                else
                {
                    DisplayNameTextBox.Text = "";
                }
            }
        }
        /// <summary>
        /// Focus tells user typing apart from the auto-fill: auto-fill writes the text while the
        /// full-name box has focus, so it does not set the flag.
        /// </summary>
        private void DisplayNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (DisplayNameTextBox.IsFocused) // ユーザーが手動で編集した場合
            {
                _isDisplayNameEdited = true; // 手動編集フラグを立てる
            }
        }
        #endregion

        // 従業員の詳細メニューの関係
        #region MoreButton関係
        private void MoreButton_Click(object sender, RoutedEventArgs e)
        {
            // Builds a new menu on each click; the closures capture the employee taken from the
            // button's Tag.
            if (sender is Button button && button.Tag is Employee employee)
            {
                ContextMenu contextMenu = new ContextMenu
                {
                    Style = (Style)this.FindResource("ContextMenuStyle"), // あらかじめ作成したスタイルを適用
                    PlacementTarget = button, // ボタンの下に表示
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
                };

                // MenuItemにスタイルを適用して項目を追加
                MenuItem editItem = new MenuItem
                {
                    Header = "編集",
                    Style = (Style)this.FindResource("ModernMenuItemStyle") // スタイルを適用
                };
                // EditEmployee fills the input form and switches the add button into update mode.
                editItem.Click += (s, args) => EditEmployee(employee);

                // セパレータを追加
                Separator separator = new Separator
                {
                    Style = (Style)this.FindResource("ModernSeparatorStyle") // セパレータのスタイルを適用
                };

                // 削除項目
                MenuItem deleteItem = new MenuItem
                {
                    Header = "削除",
                    Style = (Style)this.FindResource("ModernMenuItemStyle") // スタイルを適用
                };
                // DeleteEmployee asks for confirmation before flagging the employee as removed.
                deleteItem.Click += (s, args) => DeleteEmployee(employee);

                // メニュー項目をコンテキストメニューに追加
                contextMenu.Items.Add(editItem);
                contextMenu.Items.Add(separator); // 編集と削除の間にセパレータを追加
                contextMenu.Items.Add(deleteItem);

                // Opening the menu places it below the button given as PlacementTarget.
                contextMenu.IsOpen = true; // メニューを表示
            }
        }


        /// <summary>
        /// Copies the employee into the inputs and remembers it; nothing changes on the employee
        /// until AddButton_Click applies the form.
        /// </summary>
        private void EditEmployee(Employee employee)
        {
            // 入力ボックスに既存データを反映
            FullNameTextBox.Text = employee.FullName;
            // Set after the full name because that assignment fires TextChanged auto-fill; writing
            // the stored display name next overwrites the generated one.
            DisplayNameTextBox.Text = employee.DisplayName;

            // ComboBoxを更新
            foreach (ComboBoxItem item in GenderComboBox.Items)
            {
                // Gender is matched by item text; if no item matches, the previous selection
                // stays.
                if (item.Content.ToString() == employee.Gender)
                {
                    GenderComboBox.SelectedItem = item;
                    break;
                }
            }

            PositionTextBox.Text = employee.Position;
            IdTextBox.Text = employee.ID;

            // 色選択ボタンの色を更新
            _selectedColorBrush = new SolidColorBrush(employee.Color);
            ColorPickerButton.Background = _selectedColorBrush;

            // 編集対象を保持
            _editingEmployee = employee;
            // Edit mode is turned on after the fields are filled; from here
            // FullNameTextBox_LostFocus keeps the display name as loaded.
            _isEditingMode = true; // 編集モードをONに

            // Label "適用" marks that the next click updates the employee instead of adding one.
            AddOrUpdateButton.Content = "適用";  //「編集」モードかを示す
        }

        /// <summary>
        /// Soft delete: the employee is flagged, saved while still in the collection (so it stays
        /// in the file as a removed entry), then dropped from view by the reload. Saving must come
        /// before loading, or the reload would read the old file and bring the employee back.
        /// </summary>
        private void DeleteEmployee(Employee employee)
        {
            if (MessageBox.Show($"本当に {employee.FullName} を削除しますか？", "確認", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                employee.IsRemoved = true;
                SaveEmployees();
                LoadEmployees();
                // The reload rebuilt the rows, so their menu buttons are recreated after layout.
                Dispatcher.BeginInvoke(new Action(UpdateAllMenuButtons),
                        DispatcherPriority.Loaded);
            }
        }
        /// <summary>
        /// Resolves the employee through the chain menu item, parent ContextMenu, its
        /// PlacementTarget, then that element's Tag; a null at any step yields null.
        /// </summary>
        private void EditMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            var contextMenu = menuItem?.Parent as ContextMenu;
            var targetElement = contextMenu?.PlacementTarget as FrameworkElement;
            var employee = targetElement?.Tag as Employee;

            if (employee != null)
            {
            }
        }
        /// <summary>
        /// Uses the same menu item to ContextMenu to PlacementTarget to Tag lookup as
        /// EditMenuItem_Click.
        /// </summary>
        private void DeleteMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            var contextMenu = menuItem?.Parent as ContextMenu;
            var targetElement = contextMenu?.PlacementTarget as FrameworkElement;
            var employee = targetElement?.Tag as Employee;

            if (employee != null)
            {
            }
        }
        #endregion

        /// <summary>
        /// スクロールバーを動かして一覧表示を伸ばした時のイベント
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Scrolls the viewer by the raw wheel delta: one notch up (Delta +120) lowers the
            // offset by 120.
            ScrollViewer scrollViewer = sender as ScrollViewer;
            if (scrollViewer != null)
            {
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
                // Marking the event handled stops the default wheel handling from also scrolling.
                e.Handled = true;
            }
        }

        // メニューボタンクリック時のイベントハンドラー
        private void MenuButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The drag state is cleared on every press, so a press on a normal-mode button leaves
            // nothing armed.
            _isDragging = false;
            _draggedEmployee = null;

            // Only sort-mode buttons whose Tag is an Employee arm a drag.
            if (sender is Button button && button.Tag is Employee employee && employee.IsSortMode)
            {
                // Window-relative, matching the GetPosition(null) calls in the move handlers.
                _dragStartPoint = e.GetPosition(null);
                _draggedEmployee = employee;

                // ボタンにフォーカスを設定
                button.CaptureMouse();

                Debug.WriteLine($"ドラッグ開始: {employee.FullName}");
                // Handling the tunneling event keeps the button from processing the press as a
                // normal click.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Starts the drag once the pointer has moved past the system drag threshold with the left
        /// button held.
        /// </summary>
        private void MenuButton_MouseMove(object sender, MouseEventArgs e)
        {
            // Nothing is armed, or sort mode was switched off after the press.
            if (_draggedEmployee == null || !_draggedEmployee.IsSortMode) return;

            Point currentPoint = e.GetPosition(null);
            // Start minus current; only the absolute size of each axis matters below.
            Vector diff = _dragStartPoint - currentPoint;

            // Example: start (100,100), now (103,110) gives diff (-3,-10); |−10| is past the
            // vertical threshold, so the drag begins.
            if (e.LeftButton == MouseButtonState.Pressed && !_isDragging &&
                (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                 Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance))
            {
                _isDragging = true;

                try
                {
                    // "EmployeeDragData" is the format EmployeeListBox_DragOver and
                    // EmployeeListBox_Drop look for.
                    DataObject dragData = new DataObject("EmployeeDragData", _draggedEmployee);
                    // DoDragDrop blocks until the drop or a cancel, so the finally block runs
                    // after either outcome.
                    DragDrop.DoDragDrop(sender as DependencyObject, dragData, DragDropEffects.Move);
                }
                finally
                {
                    _draggedEmployee = null;
                    _isDragging = false;
                }
            }
        }

        /// <summary>
        /// Releases the capture taken on mouse down and clears the drag state whether or not a drag
        /// happened.
        /// </summary>
        private void MenuButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is Button button)
            {
                button.ReleaseMouseCapture();
            }

            _isDragging = false;
            _draggedEmployee = null;
            e.Handled = true;
        }

        /// <summary>
        /// Shows the move cursor only for employee drag data; every other payload gets None.
        /// </summary>
        private void EmployeeListBox_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("EmployeeDragData"))
            {
                e.Effects = DragDropEffects.Move;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        // ListBoxItemのドラッグ開始イベントハンドラー
        private void ListBoxItem_MouseMove(object sender, MouseEventArgs e)
        {
            // メニューボタンを押していない（ドラッグ対象・開始位置がない）場合は何もしない
            if (!_viewModel.IsReorderMode || e.LeftButton != MouseButtonState.Pressed || _draggedEmployee == null) return;

            // This row drag needs reorder mode on the view model and an employee armed by
            // MenuButton_MouseDown; it uses the "Employee" format that ListBoxItem_Drop reads.
            var currentPoint = e.GetPosition(null);
            if (!_isDraggingRow &&
                (Math.Abs(currentPoint.X - _dragStartPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
                 Math.Abs(currentPoint.Y - _dragStartPoint.Y) > SystemParameters.MinimumVerticalDragDistance))
            {
                _isDraggingRow = true;
                // Blocks until the drop ends; the flag is cleared afterwards so a later move can
                // start a new drag.
                DragDrop.DoDragDrop(sender as DependencyObject, new DataObject("Employee", _draggedEmployee), DragDropEffects.Move);
                _isDraggingRow = false;
            }
        }

        /// <summary>
        /// Moves the dragged employee to the index of the row it was dropped on, then saves.
        /// </summary>
        private void ListBoxItem_Drop(object sender, DragEventArgs e)
        {
            _isDraggingRow = false;
            if (e.Data.GetDataPresent("Employee"))
            {
                var draggedEmployee = e.Data.GetData("Employee") as Employee;
                var targetEmployee = (sender as FrameworkElement)?.DataContext as Employee;

                if (draggedEmployee != null && targetEmployee != null)
                {
                    int draggedIndex = _viewModel.Employees.IndexOf(draggedEmployee);
                    int targetIndex = _viewModel.Employees.IndexOf(targetEmployee);

                    // IndexOf returns -1 for items not in the collection; those drops and drops
                    // onto the same row change nothing.
                    if (draggedIndex >= 0 && targetIndex >= 0 && draggedIndex != targetIndex)
                    {
                        _viewModel.MoveEmployee(draggedIndex, targetIndex);
                        SaveEmployees(); // ドラッグ操作後に保存を実行
                    }
                }
            }
        }



        // 歯車ボタンのイベントハンドラー
        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            // Only normal-mode buttons open the menu; in sort mode the preview handlers take the
            // press instead.
            if (sender is Button button && button.Tag is Employee employee && !employee.IsSortMode)
            {
                // 編集/削除メニューを表示
                var contextMenu = new ContextMenu
                {
                    Style = (Style)FindResource("ContextMenuStyle"),
                    PlacementTarget = button,
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
                };

                var editItem = new MenuItem
                {
                    Header = "編集",
                    Style = (Style)FindResource("ModernMenuItemStyle")
                };
                editItem.Click += (s, args) => EditEmployee(employee);

                var deleteItem = new MenuItem
                {
                    Header = "削除",
                    Style = (Style)FindResource("ModernMenuItemStyle")
                };
                deleteItem.Click += (s, args) => DeleteEmployee(employee);

                contextMenu.Items.Add(editItem);
                // A styled separator sits between the edit and delete items.
                contextMenu.Items.Add(new Separator { Style = (Style)FindResource("ModernSeparatorStyle") });
                contextMenu.Items.Add(deleteItem);

                contextMenu.IsOpen = true;
            }
        }

        // メニューボタン生成メソッド
        private void CreateMenuButton(Employee employee, FrameworkElement container)
        {
            Geometry menuPath;

            // Sort mode draws three horizontal lines at y = 2, 8 and 14, each 20 units long;
            // normal mode draws three dots of radius 2.5 centred at x = 2.5, 12.5 and 22.5, each
            // built from two half-circle arcs.
            if (employee.IsSortMode)
            {
                // 横線
                var groupPath = new GeometryGroup();
                groupPath.Children.Add(new LineGeometry(new Point(0, 2), new Point(20, 2)));
                groupPath.Children.Add(new LineGeometry(new Point(0, 8), new Point(20, 8)));
                groupPath.Children.Add(new LineGeometry(new Point(0, 14), new Point(20, 14)));
                menuPath = groupPath;
            }
            else
            {
                // 縦の3点
                menuPath = Geometry.Parse("M0,2.5 A2.5,2.5 0 1,0 5,2.5 A2.5,2.5 0 1,0 0,2.5 M10,2.5 A2.5,2.5 0 1,0 15,2.5 A2.5,2.5 0 1,0 10,2.5 M20,2.5 A2.5,2.5 0 1,0 25,2.5 A2.5,2.5 0 1,0 20,2.5");
            }

            // Stretch Uniform scales either shape into 20x20. The lines get a stroke of 2 because
            // a LineGeometry has no area to fill, while the dots use Fill and no stroke.
            var menuPathElement = new System.Windows.Shapes.Path
            {
                Data = menuPath,
                Style = (Style)Application.Current.Resources[employee.IsSortMode ? "MenuLinesStyle" : "MenuDotsStyle"],
                Fill = System.Windows.Media.Brushes.Gray,
                Stroke = System.Windows.Media.Brushes.Gray,
                StrokeThickness = employee.IsSortMode ? 2 : 0,
                Width = 20,
                Height = 20,
                Margin = new Thickness(0, 0, 10, 0),
                Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            // The employee sits in Tag, where the click and drag handlers read it back.
            var menuButton = new Button
            {
                Width = 30,
                Height = 30,
                Content = menuPathElement,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderBrush = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 10, 0),
                Tag = employee,
                ToolTip = employee.IsSortMode ? "ドラッグで並べ替え" : "操作",
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            // Handlers are chosen when the button is created, so a sort-mode change needs
            // UpdateAllMenuButtons to rebuild the buttons.
            if (employee.IsSortMode)
            {
                // ドラッグモード時はドラッグイベントを登録
                menuButton.PreviewMouseLeftButtonDown += MenuButton_MouseDown;
                menuButton.PreviewMouseMove += MenuButton_MouseMove;
                menuButton.PreviewMouseLeftButtonUp += MenuButton_PreviewMouseLeftButtonUp;
            }
            else
            {
                // 通常モード時はクリックイベントを登録
                menuButton.Click += MenuButton_Click;
            }

            // The button goes into column 8 of the row's grid; other container types get no
            // button.
            if (container is Grid grid)
            {
                Grid.SetColumn(menuButton, 8);
                grid.Children.Add(menuButton);
            }
        }

        // 全ての従業員データに対して歯車ボタンを更新する
        private void UpdateAllMenuButtons()
        {
            // The first loop only writes diagnostics; the second does the rebuild.
            Debug.WriteLine("=== UpdateAllMenuButtons ===");

            // まず所定のデータがあるかデバッグ
            foreach (var item in EmployeeListBox.Items)
            {
                // Debug output of whether each item has a generated container and a Grid inside
                // it.
                var container = EmployeeListBox.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
                var grid = container != null ? FindVisualChild<Grid>(container) : null;
                Debug.WriteLine($"Item: {item}, Grid: {grid != null}, Container: {container != null}");
            }

            foreach (var item in EmployeeListBox.Items)
            {
                // Items without a generated container (for example, not yet realised) get no
                // button until a later call.
                var container = EmployeeListBox.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
                if (container != null)
                {
                    // Uses the first Grid found depth-first inside the row container.
                    var grid = FindVisualChild<Grid>(container);
                    if (grid != null)
                    {
                        // 既存の歯車ボタンを削除
                        var existingButtons = grid.Children.OfType<Button>().ToList();
                        // Removes every Button that is a direct child of that grid before adding
                        // one fresh button, so repeated calls do not stack buttons.
                        foreach (var btn in existingButtons)
                        {
                            grid.Children.Remove(btn);
                        }

                        if (item is Employee employee)
                        {
                            // 新しい歯車ボタンを作成
                            CreateMenuButton(employee, grid);
                        }
                    }
                }
            }
        }

        // 子要素を検索するヘルパーメソッド
        private T FindVisualChild<T>(DependencyObject obj) where T : DependencyObject
        {
            // Depth-first pre-order search of descendants; obj itself is not tested, and null
            // comes back when nothing matches.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);

                if (child != null && child is T)
                    return (T)child;

                T childItem = FindVisualChild<T>(child);
                if (childItem != null)
                    return childItem;
            }

            return null;
        }


        /// <summary>
        /// ソートモード（チェックON）である時のイベントハンドラ
        /// </summary>
        private void SortModeToggle_Checked(object sender, RoutedEventArgs e)
        {
            // 並び替えを開始
            _viewModel.IsReorderMode = true;
            // Each employee's IsSortMode decides which icon and handlers CreateMenuButton gives
            // its row.
            foreach (var employee in _viewModel.Employees)
            {
                employee.IsSortMode = true;
                EmployeeListBox.AllowDrop = true;
                SortModeToggle.IsChecked = true;
            }

            // メニューボタンを更新
            Dispatcher.BeginInvoke(new Action(UpdateAllMenuButtons),
                           DispatcherPriority.Loaded);

        }

        /// <summary>
        /// Reverses the sort-mode switch: each employee leaves sort mode, dropping is turned off
        /// and the buttons are rebuilt.
        /// </summary>
        private void SortModeToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            // 並び替えを終了
            _viewModel.IsReorderMode = false;
            foreach (var employee in _viewModel.Employees)
            {
                employee.IsSortMode = false;
                EmployeeListBox.AllowDrop = false;
                SortModeToggle.IsChecked = false;
            }

            Dispatcher.BeginInvoke(new Action(UpdateAllMenuButtons),
                      DispatcherPriority.Loaded);
        }


        // 順序並び替えのドロップイベントハンドラ
        private void EmployeeListBox_Drop(object sender, DragEventArgs e)
        {
            // Reorders on drop using the row under the pointer and which half of that row was hit.
            if (e.Data.GetDataPresent("EmployeeDragData"))
            {
                var draggedEmployee = e.Data.GetData("EmployeeDragData") as Employee;
                var listBox = sender as ListBox;
                var position = e.GetPosition(listBox);
                // Hit-tests the drop point to find the row under it; a drop on empty space gives
                // null and no move.
                var item = GetItemAtPosition(listBox, position);

                if (item is ListBoxItem listBoxItem && listBoxItem.DataContext is Employee targetEmployee)
                {
                    int sourceIndex = _viewModel.Employees.IndexOf(draggedEmployee);
                    int targetIndex = _viewModel.Employees.IndexOf(targetEmployee);

                    // ドロップ位置によって挿入位置を調整
                    var itemPosition = e.GetPosition(listBoxItem);

                    // Lower half of the target row means insert after it.
                    bool dropAfter = itemPosition.Y > (listBoxItem.ActualHeight / 2);
                    // Example with A, B, C, D: A (0) dropped on the lower half of C (2) gives 2,
                    // then 1 after this step, then 2 after the dropAfter step; Move(0,2) yields B,
                    // C, A, D. D (3) dropped on the upper half of B (1) stays at 1; Move(3,1)
                    // yields A, D, B, C.
                    if (sourceIndex < targetIndex) targetIndex--; // Move は先に取り除くので、下向きは1つ手前

                    // ドロップ位置の補正
                    if (dropAfter)
                    {
                        targetIndex++;
                        // Dropping after the last row clamps the index to Count - 1.
                        if (targetIndex > _viewModel.Employees.Count - 1)
                        {
                            targetIndex = _viewModel.Employees.Count - 1;
                        }
                    }

                    // 同じ位置へのドロップは無視
                    if (sourceIndex == targetIndex || draggedEmployee == targetEmployee)
                    {
                        // This early return also skips the button rebuild and the drag-state reset
                        // below.
                        return;
                    }

                    Debug.WriteLine($"sourceIndex: {sourceIndex}, targetIndex: {targetIndex}");

                    // Move keeps the same instances, so SaveEmployees writes the new order.
                    _viewModel.Employees.Move(sourceIndex, targetIndex);
                    SaveEmployees();
                }
            }

            // Queued at Background priority so the rebuild runs after the moved rows are laid out.
            Dispatcher.BeginInvoke(new Action(UpdateAllMenuButtons),
                         DispatcherPriority.Background);

            _isDragging = false;
            _draggedEmployee = null;
        }

        // 指定位置のListBoxItemを取得するヘルパーメソッド
        private ListBoxItem GetItemAtPosition(ListBox listBox, Point position)
        {
            // HitTest returns the topmost visual at the point, or null over nothing.
            var hitTest = VisualTreeHelper.HitTest(listBox, position);
            if (hitTest == null) return null;

            // Walks up from the hit visual to its enclosing row container.
            var item = FindParent<ListBoxItem>(hitTest.VisualHit);
            return item;
        }

        // 親要素を検索するヘルパーメソッド
        private static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            // Tests the starting element first; reaching the root without a match returns null.
            while (child != null && !(child is T))
            {
                child = VisualTreeHelper.GetParent(child);
            }
            return child as T;
        }


        /// <summary>
        /// Takes the picked color for the next save, shows it on the button and closes the popup.
        /// </summary>
        private void ColorPickerControl_ColorSelected(object sender, ColorPicker.ColorSelectedEventArgs e)
        {
            _selectedColorBrush = new SolidColorBrush(e.SelectedColor);
            ColorPickerButton.Background = _selectedColorBrush;
            ColorPickerPopup.IsOpen = false;  // ポップアップを閉じる
        }
    }
}
