/*
 * Code-behind for a WPF page that registers, edits, soft-deletes and reorders users held in a view
 * model's Users collection, and persists them through UserManager. Form input goes through
 * AddButton_Click, which either updates the user chosen by EditUser or appends a new one, then
 * saves and clears the form. Each list row gets a generated menu button whose icon and mouse
 * handlers depend on IsSortMode: in normal mode it opens an edit/delete menu, and in sort mode it
 * starts a drag that UserListBox_Drop turns into a Move. Because the row Grids only exist after
 * layout, UpdateAllMenuButtons is queued on the Dispatcher after every change that affects the
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace V_Shift
{
    public partial class UserRegistrationPage : UserControl
    {
        /// <summary>
        /// The view model is created in the constructor before InitializeComponent, and its Users
        /// collection is the in-memory list that SaveUsers writes out.
        /// </summary>
        private UserViewModel _viewModel;
        /// <summary>
        /// Mouse position at button press, in window coordinates (GetPosition(null)), compared on
        /// each move against the system minimum drag distance.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// Set on press of a sort-mode button and cleared on release or drop; MenuButton_MouseMove
        /// does nothing while it is null.
        /// </summary>
        private User? _draggedUser = null;

        /// <summary>
        /// Non-null only between EditUser and the next apply or ClearInputs; GenerateDisplayName
        /// skips this user when looking for shared surnames.
        /// </summary>
        private User? _editingUser; // 편집 중인 사용자
        /// <summary>
        /// Guards DoDragDrop so one press-and-move starts at most one drag operation.
        /// </summary>
        private bool _isDragging = false;  // ドラッグ中フラグ
        /// <summary>
        /// Chooses between updating _editingUser and adding a new user in AddButton_Click, and
        /// stops FullNameTextBox_LostFocus from overwriting the display name.
        /// </summary>
        private bool _isEditingMode = false;

        /// <summary>
        /// Initial palette, replaced by InitializeDefaultColors with the colors UserColorManager
        /// returns when that list is non-empty.
        /// </summary>
        private List<Color> _defaultColors = new()
        {
            Colors.LightBlue, Colors.LightGreen, Colors.LightCoral,
            Colors.LightGoldenrodYellow, Colors.LightPink, Colors.LightSalmon,
            Colors.LightSeaGreen, Colors.LightSkyBlue, Colors.LightSteelBlue,
            Colors.LightYellow
        };

        /// <summary>
        /// Holds the color that AddButton_Click stores on the user; reassigned by the picker,
        /// EditUser and ClearInputs, and mirrored onto ColorPickerButton.Background each time.
        /// </summary>
        private SolidColorBrush _selectedColorBrush = new SolidColorBrush(Colors.LightBlue); // Default color
        /// <summary>
        /// Becomes true only when the display-name box changes while focused, which turns off
        /// automatic display-name generation until ClearInputs resets it.
        /// </summary>
        private bool _isDisplayNameEdited = false; // 表示名の手動編集フラグ

        /// <summary>
        /// Public entry point that writes the current list through the same merge logic as every
        /// internal save.
        /// </summary>
        public void Save()
        {
            // Delegates so callers outside the page get removed and internal users preserved
            // exactly as internal saves do.
            SaveUsers();
        }

        /// <summary>
        /// The DataContext is assigned before InitializeComponent so XAML bindings see the view
        /// model as soon as they are created; the shell parameter is not stored.
        /// </summary>
        public UserRegistrationPage(ShellWindow shell)
        {
            // ViewModelの初期化とDataContext設定
            _viewModel = new UserViewModel();
            // Binding the page to the view model lets the list show _viewModel.Users.
            this.DataContext = _viewModel;

            //WPFコンポーネントの初期化
            InitializeComponent();

            // ColorPickerの色が選択された時のイベントハンドラーを設定
            ColorPickerControl.ColorSelected += ColorPickerControl_ColorSelected;

            // 利用者データを読込
            LoadUsers();
            // Resets the selected color after loading so the form starts with the same color
            // ClearInputs uses.
            _selectedColorBrush = new SolidColorBrush(Colors.LightBlue); // デフォルトの色を設定
            // Keeps the picker button showing the color that will be saved.
            ColorPickerButton.Background = _selectedColorBrush; // ボタンの背景を初期化

            // LoadUsers clears the collection before filling it, so running it again leaves no
            // duplicate entries.
            LoadUsers(); // リストを初期化した後にデータを読み込む
            // Runs after the user list is filled; it only replaces the palette field.
            InitializeDefaultColors();

            // FullNameTextBoxの初期設定
            FullNameTextBox.Text = "姓名をスペース区切りで入力";
            // Gray text marks the placeholder; FullNameTextBox_GotFocus compares the text against
            // this same literal to clear it.
            FullNameTextBox.Foreground = Brushes.Gray;

            // 初期化完了後にボタンを生成
            UserListBox.Loaded += (s, e) =>
            {
                // Deferred to Loaded priority because ItemContainerGenerator has no row containers
                // until layout has run, and UpdateAllMenuButtons skips items without one.
                this.Dispatcher.BeginInvoke(
                    new Action(UpdateAllMenuButtons),
                    DispatcherPriority.Loaded);
            };
        }

        /// <summary>
        /// Rebuilds the visible list from storage, so removed users and the internal user never
        /// appear on screen although SaveUsers keeps them in the file.
        /// </summary>
        private void LoadUsers()
        {
            // Reads the full stored list, including entries that are filtered out below.
            var users = UserManager.LoadUsers();
            // Clearing first makes the method safe to call repeatedly, as DeleteUser does after
            // saving.
            _viewModel.Users.Clear();
            foreach (var user in users)
            {
                // "その他"ユーザー以外で、IsRemovedがfalseのものを追加
                if (user.UserID != User.InternalOtherUserId && !user.IsRemoved)
                {
                    // Stored order is preserved, which is the order drag-and-drop reordering
                    // persists.
                    _viewModel.Users.Add(user);
                }
            }
        }

        /// <summary>
        /// Copies the current toggle state onto each user once the list loads, so the first button
        /// build picks the right icon.
        /// </summary>
        private void UserListBox_Loaded(object sender, RoutedEventArgs e)
        {
            // 初期化時にソートモードの状態を反映
            foreach (var item in UserListBox.Items)
            {
                if (item is User user)
                {
                    // A null IsChecked counts as not sorting.
                    user.IsSortMode = SortModeToggle.IsChecked == true;
                }
            }
        }

        /// <summary>
        /// Writes the visible list back while keeping the stored entries it does not show; the
        /// screen list alone would lose removed users and the internal user.
        /// </summary>
        private void SaveUsers()
        {
            // Re-reads storage to recover entries that LoadUsers filtered out.
            var users = UserManager.LoadUsers();

            // Find the internal user in the loaded data
            var internalUser = users.FirstOrDefault(u => u.UserID == User.InternalOtherUserId);

            // Prepare the list to save (from ViewModel)
            var usersToSave = new List<User>(_viewModel.Users);
            
            // 削除済み（IsRemoved）の利用者はファイルから引き継ぐ（画面上の人とは重複させない）
            foreach (var removed in users.Where(u => u.IsRemoved))
                if (!usersToSave.Any(u => u.UserID == removed.UserID)) usersToSave.Add(removed);

            // Insert internal user if it existed in file but isn't in the current list for some reason
            if (internalUser != null && !usersToSave.Any(u => u.UserID == User.InternalOtherUserId))
            {
                usersToSave.Insert(0, internalUser); 
            }

            // The visible users keep their on-screen order, so a drag reorder is persisted by this
            // call.
            UserManager.SaveUsers(usersToSave);
        }

        /// <summary>
        /// Loads the palette from UserColorManager and falls back to the built-in ten colors when
        /// it returns null or an empty list.
        /// </summary>
        private void InitializeDefaultColors()
        {
            _defaultColors = UserColorManager.LoadColors();

            // Null and empty are handled the same way, so the field is never left empty.
            if (_defaultColors == null || !_defaultColors.Any())
            {
                // Same ten colors as the field initializer.
                _defaultColors = new List<Color>
                {
                    Colors.LightBlue, Colors.LightGreen, Colors.LightCoral,
                    Colors.LightGoldenrodYellow, Colors.LightPink, Colors.LightSalmon,
                    Colors.LightSeaGreen, Colors.LightSkyBlue, Colors.LightSteelBlue,
                    Colors.LightYellow
                };
            }
        }

        /// <summary>
        /// Validates the form, applies it to the user being edited or creates a new one, saves,
        /// resets the form and queues a rebuild of the row buttons; any exception is shown in a
        /// message box.
        /// </summary>
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // Errors thrown by the save or by user updates end here, so the form keeps its input
            // after a failure.
            try
            {
                // 入力値の検証
                if (string.IsNullOrWhiteSpace(FullNameTextBox.Text) ||
                    (!FullNameTextBox.Text.Contains(' ') && !FullNameTextBox.Text.Contains('　')))
                {
                    // The gray placeholder text contains no space of either width, so submitting
                    // while it is shown is rejected here too.
                    MessageBox.Show("氏名は姓と名の間にスペース（半角または全角）を入れて入力してください。");
                    // Nothing is saved or cleared when the name has no separator.
                    return;
                }

                // Trimming happens after validation, so a name whose only space is at its start or
                // end passes the check. GenerateDisplayName then returns such a name unchanged.
                string fullName = FullNameTextBox.Text.Trim();
                string memo = MemoTextBox.Text.Trim();
                string displayName = DisplayNameTextBox.Text.Trim();
                // Falls back to the fixed literal when no gender item is selected.
                string gender = (GenderComboBox.SelectedItem as ComboBoxItem)?.Content.ToString() ?? "男";
                // The color comes from the brush field, which EditUser sets to the user's stored
                // color and the picker can overwrite.
                Color userColor = _selectedColorBrush.Color;

                // 表示名が空の場合は自動生成
                if (string.IsNullOrEmpty(displayName))
                {
                    // An empty display-name box, for example after the user cleared it, is
                    // refilled from the full name.
                    displayName = GenerateDisplayName(fullName);
                }

                if (_isEditingMode && _editingUser != null)
                {
                    // The index is read before the update; it is -1 if the user was removed from
                    // the collection in the meantime, and then only the properties change.
                    int index = _viewModel.Users.IndexOf(_editingUser);

                    // 既存のユーザーを更新
                    _editingUser.FullName = fullName;
                    // Time slots are not touched here; in edit mode
                    // TimeSlotPickerControl_TimeSlotsSelected applies and saves them as soon as
                    // they are picked.
                    _editingUser.DisplayName = displayName;
                    _editingUser.Gender = gender;
                    _editingUser.Memo = memo;
                    _editingUser.Color = userColor;

                    //もとの位置に置いとく
                    if (index >= 0)
                    {
                        // Removing and re-inserting at the same index keeps the user in its place
                        // in the list after the update.
                        _viewModel.Users.RemoveAt(index);
                        _viewModel.Users.Insert(index, _editingUser);
                    }
                }
                else
                {
                    // 新規追加
                    var newUser = new User(
                        fullName,
                        displayName,
                        gender,
                        memo,
                        userColor)
                    {
                        IsSortMode = SortModeToggle.IsChecked == true,
                        IsExpanded = false // 初期状態は閉じている
                    };

                    // 時間帯のコピー
                    var timeSlots = TimeSlotPickerControl.TimeSlots.ToList();
                    // Each slot is copied into a new TimeSlot with only StartTime and EndTime, so
                    // the new user does not share slot objects with the picker.
                    foreach (var timeSlot in timeSlots)
                    {
                        newUser.TimeSlots.Add(new TimeSlot
                        {
                            StartTime = timeSlot.StartTime,
                            EndTime = timeSlot.EndTime
                        });
                    }

                    // New users go to the end of the list, and that becomes their saved position.
                    _viewModel.Users.Add(newUser);
                }

                // Saving comes before ClearInputs because ClearInputs discards _editingUser and
                // the form values.
                SaveUsers();
                // ClearInputs also resets the edit-mode fields, so the two assignments below only
                // repeat that.
                ClearInputs();

                // 編集モードをリセット
                _isEditingMode = false;
                _editingUser = null;
                // New or re-inserted rows need their menu button, and their containers exist only
                // after layout.
                this.Dispatcher.BeginInvoke(
                        new Action(UpdateAllMenuButtons),
                        DispatcherPriority.Loaded);
            }
            catch (Exception ex)
            {
                // Only the message is shown and the form stays as it was.
                MessageBox.Show("エラーが発生しました: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies picker changes at once, but only while a user is being edited; for new users the
        /// picker contents are read in AddButton_Click.
        /// </summary>
        private void TimeSlotPickerControl_TimeSlotsSelected(object sender, TimeSlotPicker.TimeSlotsSelectedEventArgs e)
        {
            // Outside edit mode the selection is left in the picker until the user is added.
            if (_isEditingMode && _editingUser != null)
            {
                // TimeSlotsを直接更新
                _editingUser.TimeSlots.Clear();
                // Duplicates within one selection are dropped: two slots with the same start and
                // end add only once.
                foreach (var timeSlot in e.TimeSlots)
                {
                    if (!_editingUser.TimeSlots.Any(ts => ts.StartTime == timeSlot.StartTime && ts.EndTime == timeSlot.EndTime))
                    {
                        // Adds the picker's own TimeSlot instances rather than copies.
                        _editingUser.TimeSlots.Add(timeSlot);
                    }
                }

                // 即座に保存
                SaveUsers();
            }
        }

        /// <summary>
        /// Returns the surname alone, or the surname plus the first character of the given name in
        /// full-width parentheses when another listed user has the same surname. For example, "Sato
        /// Ken" becomes "Sato", or "Sato（K）" if a "Sato Yui" is listed.
        /// </summary>
        private string GenerateDisplayName(string fullName)
        {
            // スペースで分割（全角・半角対応）
            string[] nameParts = fullName.Split(new[] { ' ', '　' }, StringSplitOptions.RemoveEmptyEntries);

            // An empty string gives zero parts and is returned as it is, which is how the box gets
            // cleared when the name box is emptied.
            if (nameParts.Length < 2)
                return fullName; // スペースがない場合はそのまま

            // The first part is treated as the surname and the second as the given name; any
            // further parts are ignored.
            string lastName = nameParts[0];
            string firstName = nameParts[1];

            // 同姓のユーザーがいるかチェック（全角・半角対応）
            bool hasSameLastName = _viewModel.Users.Where(user => user != _editingUser).Any(user =>
            {
                var parts = user.FullName.Split(new[] { ' ', '　' }, StringSplitOptions.RemoveEmptyEntries);
                // Only the first token of each stored full name is compared, with the same two
                // separators.
                return parts.Length >= 1 && parts[0] == lastName;
            });

            if (hasSameLastName)
            {
                // firstName is non-empty because RemoveEmptyEntries drops zero-length parts, so
                // index 0 exists.
                return $"{lastName}（{firstName[0]}）";
            }
            else
            {
                return lastName;
            }
        }

        /// <summary>
        /// Returns the form to its starting state and ends edit mode; AddButton_Click calls it
        /// after every successful apply.
        /// </summary>
        private void ClearInputs()
        {
            // Restores the placeholder text and gray color that FullNameTextBox_GotFocus
            // recognizes.
            FullNameTextBox.Text = "姓名をスペース区切りで入力";
            FullNameTextBox.Foreground = Brushes.Gray;
            // This assignment can fire DisplayNameTextBox_TextChanged, but the flag is reset a few
            // lines below anyway.
            DisplayNameTextBox.Text = "";
            GenderComboBox.SelectedIndex = 0;
            MemoTextBox.Text = "";
            _selectedColorBrush = new SolidColorBrush(Colors.LightBlue);
            ColorPickerButton.Background = _selectedColorBrush;
            // An empty sequence clears the picker, so a new user starts with no slots.
            TimeSlotPickerControl.SetTimeSlots(Enumerable.Empty<TimeSlot>());
            // Turns automatic display-name generation back on for the next entry.
            _isDisplayNameEdited = false;
            _isEditingMode = false;
            _editingUser = null;
            // Changes the button label back from the edit-mode label set by EditUser.
            AddOrUpdateButton.Content = "追加"; // ボタンのテキストをリセット
        }

        private void FullNameTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Clears only the exact placeholder text, so real input is kept when the box is
            // focused again.
            if (FullNameTextBox.Text == "姓名をスペース区切りで入力")
            {
                FullNameTextBox.Text = "";
                // Black marks real input as opposed to the gray placeholder.
                FullNameTextBox.Foreground = Brushes.Black;
            }
        }

        /// <summary>
        /// Puts the placeholder back on an empty box; otherwise it regenerates the display name
        /// unless it was typed by hand or a user is being edited.
        /// </summary>
        private void FullNameTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Whitespace-only input counts as empty and is replaced by the placeholder.
            if (string.IsNullOrWhiteSpace(FullNameTextBox.Text))
            {
                FullNameTextBox.Text = "姓名をスペース区切りで入力";
                FullNameTextBox.Foreground = Brushes.Gray;
            }
            else if (!_isDisplayNameEdited && !_isEditingMode)
            {
                // 姓名入力後に表示名を自動生成（フォーカスが外れた時のみ、手動編集・編集中は残す）
                DisplayNameTextBox.Text = GenerateDisplayName(FullNameTextBox.Text.Trim());
            }
        }

        /// <summary>
        /// Keeps the display name in step with each keystroke while it has not been typed by hand;
        /// unlike LostFocus, this also runs in edit mode.
        /// </summary>
        private void FullNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // 表示名が手動編集されていない場合のみ自動更新
            if (!_isDisplayNameEdited)
            {
                // Trimming before the placeholder comparison means a trimmed placeholder still
                // matches, so the display name is cleared instead of being generated from it.
                string fullName = FullNameTextBox.Text.Trim();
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
        /// Code-driven text changes come while another control has focus, so only typing in this
        /// box marks the display name as typed by hand.
        /// </summary>
        private void DisplayNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // ユーザーが手動で表示名を編集した場合は手動編集フラグをセット
            if (DisplayNameTextBox.IsFocused)
            {
                _isDisplayNameEdited = true;
            }
        }

        /// <summary>
        /// Loads a user into the form and switches to edit mode; changes are applied by
        /// AddButton_Click, except time slots, which are applied on selection.
        /// </summary>
        private void EditUser(User user)
        {
            // ユーザー情報をテキストボックスに表示
            FullNameTextBox.Text = user.FullName;
            // Must follow the full-name assignment: that assignment fires
            // FullNameTextBox_TextChanged, which can write a generated name here, and this line
            // puts the stored one back.
            DisplayNameTextBox.Text = user.DisplayName;
            // The gender item is chosen by matching its content text; if nothing matches, the
            // previous selection stays.
            foreach (ComboBoxItem item in GenderComboBox.Items)
            {
                if (item.Content.ToString() == user.Gender)
                {
                    // The break stops at the first match.
                    GenderComboBox.SelectedItem = item;
                    break;
                }
            }
            
            // 時間帯情報を表示
            TimeSlotPickerControl.SetTimeSlots(user.TimeSlots);
            
            // Memo and color are copied into the controls and the brush field, and are written
            // back only on apply.
            MemoTextBox.Text = user.Memo;
            // A new brush is created rather than reusing the user's color object, so the picker
            // can replace it freely.
            _selectedColorBrush = new SolidColorBrush(user.Color);
            ColorPickerButton.Background = _selectedColorBrush;
            
            // 編集モードに設定
            _editingUser = user;
            // Set last, after the form fields, so that FullNameTextBox_LostFocus will not
            // regenerate the display name from here on.
            _isEditingMode = true;

            // ボタンのテキストを変更
            AddOrUpdateButton.Content = "適用";
        }

        /// <summary>
        /// Soft-deletes after a Yes/No confirmation: the flag is set on the still-listed user,
        /// saved, and then filtered out by reloading.
        /// </summary>
        private void DeleteUser(User user)
        {
            // Any answer other than Yes leaves the user untouched.
            var result = MessageBox.Show($"本当に {user.FullName} を削除しますか？", "確認", MessageBoxButton.YesNo);
            if (result == MessageBoxResult.Yes)
            {
                // 論理削除 (IsRemoved = true)
                user.IsRemoved = true;

                // 保存して再読み込み
                SaveUsers();
                // SaveUsers wrote the flagged user because it was still in _viewModel.Users; the
                // reload then drops it from the screen.
                LoadUsers();  // 再読み込みして UI を更新
                // Reloaded rows get new containers that need their buttons rebuilt.
                this.Dispatcher.BeginInvoke(new Action(UpdateAllMenuButtons), DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Scrolls by the raw wheel delta and marks the event handled, so a nested scroller does
        /// not also scroll.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer)
            {
                // Subtracting the delta scrolls down when the wheel turns toward the user
                // (negative delta); a delta of 120 moves the offset up by 120.
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Opens a new edit/delete context menu under the clicked row button; sort-mode buttons are
        /// excluded because they use the drag handlers instead.
        /// </summary>
        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is User user && !user.IsSortMode)
            {
                // FindResource throws if a style key is missing, and that exception is not caught
                // here.
                var contextMenu = new ContextMenu()
                {
                    Style = (Style)FindResource("ContextMenuStyle"),
                    PlacementTarget = button,
                    Placement = PlacementMode.Bottom
                };

                // The menu is built on each click, so each handler captures only the row's user.
                var editMenuItem = new MenuItem
                {
                    Header = "編集",
                    Style = (Style)FindResource("ModernMenuItemStyle")
                };
                // The lambda captures the row's user from the button's Tag.
                editMenuItem.Click += (s, args) => EditUser(user);

                var deleteMenuItem = new MenuItem
                {
                    Header = "削除",
                    Style = (Style)FindResource("ModernMenuItemStyle")
                };
                // Delete goes through a confirmation dialog inside DeleteUser.
                deleteMenuItem.Click += (s, args) => DeleteUser(user);

                contextMenu.Items.Add(editMenuItem);
                contextMenu.Items.Add(new Separator { Style = (Style)FindResource("ModernSeparatorStyle") });
                // Items are added in display order: edit, separator, delete.
                contextMenu.Items.Add(deleteMenuItem);

                // Opening it at the button's bottom edge uses the Placement settings above.
                contextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// Only opens the popup; closing happens once a color is chosen.
        /// </summary>
        private void ColorPickerButton_Click(object sender, RoutedEventArgs e)
        {
            // ColorPickerを表示
            ColorPickerPopup.IsOpen = true;
        }

        /// <summary>
        /// Stores the chosen color for the next apply and closes the popup.
        /// </summary>
        private void ColorPickerControl_ColorSelected(object sender, ColorPicker.ColorSelectedEventArgs e)
        {
            // A new brush each time, rather than changing the old one, so the brush reassigned in
            // EditUser and ClearInputs is left as it was.
            _selectedColorBrush = new SolidColorBrush(e.SelectedColor);
            // Keeps the button matching the color that will be saved.
            ColorPickerButton.Background = _selectedColorBrush;

            // ポップアップを閉じる
            ColorPickerPopup.IsOpen = false;
        }

        /// <summary>
        /// Enters reorder mode: flags the view model and every user, lets the list accept drops,
        /// and rebuilds the buttons with drag handlers.
        /// </summary>
        private void SortModeToggle_Checked(object sender, RoutedEventArgs e)
        {
            // Sets the view model's own flag alongside each user's IsSortMode.
            _viewModel.IsReorderMode = true;

            // ListBoxのソートモードを有効化
            foreach (var user in _viewModel.Users)
            {
                // Each button is built from these per-user flags, so they must all be set before
                // the rebuild below runs.
                user.IsSortMode = true;
            }

            // Drops are accepted only in sort mode.
            UserListBox.AllowDrop = true;

            // Dispatcherを使用して確実にUIスレッドで実行
            this.Dispatcher.BeginInvoke(
                new Action(UpdateAllMenuButtons),
                DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Leaves reorder mode and rebuilds buttons as menu openers.
        /// </summary>
        private void SortModeToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            // Resets the view model's own flag.
            _viewModel.IsReorderMode = false;

            // ListBoxのソートモードを無効化
            foreach (var user in _viewModel.Users)
            {
                // Without this the rebuilt buttons would keep their drag handlers and line icon.
                user.IsSortMode = false;
            }

            // Switching AllowDrop off stops further reorder drops.
            UserListBox.AllowDrop = false;

            // Dispatcherを使用して確実にUIスレッドで実行
            this.Dispatcher.BeginInvoke(
                new Action(UpdateAllMenuButtons),
                DispatcherPriority.Loaded);
        }


        /// <summary>
        /// Builds the row's action button, whose icon, tooltip and event wiring are chosen once
        /// from user.IsSortMode; a mode change therefore needs a rebuild.
        /// </summary>
        private void CreateMenuButton(User user, FrameworkElement container)
        {
            // Assigned in both branches below.
            Geometry iconGeometry;

            if (user.IsSortMode)
            {
                // 三本線のパス
                var group = new GeometryGroup();
                // Three 20-unit horizontal lines at y 2, 8 and 14, stroked with thickness 2 below.
                group.Children.Add(new LineGeometry(new Point(0, 2), new Point(20, 2)));  // 上線
                group.Children.Add(new LineGeometry(new Point(0, 8), new Point(20, 8)));  // 中線
                group.Children.Add(new LineGeometry(new Point(0, 14), new Point(20, 14))); // 下線
                // Lines have no fill area, so this icon shows only through its stroke.
                iconGeometry = group;
            }
            else
            {
                // 三点リーダーのパス
                iconGeometry = Geometry.Parse("M0,2.5 A2.5,2.5 0 1,0 5,2.5 A2.5,2.5 0 1,0 0,2.5 M10,2.5 A2.5,2.5 0 1,0 15,2.5 A2.5,2.5 0 1,0 10,2.5 M20,2.5 A2.5,2.5 0 1,0 25,2.5 A2.5,2.5 0 1,0 20,2.5");
            }

            
            // The icon is scaled uniformly into 20 by 20; the dots icon, three filled circles of
            // radius 2.5 spanning 25 units, is scaled down to fit.
            var iconPath = new Path
            {
                Data = iconGeometry,
                Style = (Style)Application.Current.Resources[user.IsSortMode ? "MenuLinesStyle" : "MenuDotsStyle"],
                Fill = Brushes.Gray,
                Stroke = Brushes.Gray,
                StrokeThickness = user.IsSortMode ? 2 : 0,
                Width = 20,  // アイコンのサイズ
                Height = 20, // アイコンのサイズ
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 10, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };

            // The Tag carries the user so each handler can find the row it belongs to.
            var menuButton = new Button
            {
                Width = 30,   // ボタン自体のサイズ
                Height = 30,  // ボタン自体のサイズ
                Content = iconPath,
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 10, 0),
                Tag = user,
                ToolTip = user.IsSortMode ? "ドラッグで並べ替え" : "操作",
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Sort-mode buttons use preview mouse events for drag handling and never attach Click.
            if (user.IsSortMode)
            {
                // Press records the drag start and captures the mouse.
                menuButton.PreviewMouseLeftButtonDown += MenuButton_MouseDown;
                menuButton.PreviewMouseMove += MenuButton_MouseMove;
                // Release ends a press that never turned into a drag.
                menuButton.PreviewMouseLeftButtonUp += MenuButton_PreviewMouseLeftButtonUp;
            }
            else
            {
                // Normal-mode buttons only open the context menu.
                menuButton.Click += MenuButton_Click;
            }

            // Gridの場合のみボタンを追加
            if (container is Grid grid)
            {
                // Placed in column 7 of the row template's Grid.
                Grid.SetColumn(menuButton, 7);
                // Containers that are not a Grid get no button.
                grid.Children.Add(menuButton);
            }
        }

        // メニューボタンの生成を確実に実行するメソッド
        private void UpdateAllMenuButtons()
        {
            // Returns early if the named list element is null.
            if (UserListBox == null) return;

            // Rows without a generated container are skipped, so with virtualization only realized
            // rows are updated.
            foreach (var item in UserListBox.Items)
            {
                // ContainerFromItem returns null until layout has created the row.
                var container = UserListBox.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
                if (container != null)
                {
                    // Uses the first Grid found in the container's visual tree, depth-first.
                    var grid = FindVisualChild<Grid>(container);
                    if (grid != null)
                    {
                        // 既存のメニューボタンを削除
                        var existingMenuButtons = grid.Children.OfType<Button>().ToList();
                        foreach (var button in existingMenuButtons)
                        {
                            // ToList above copies the buttons first, so removing children does not
                            // change the sequence being looped over.
                            grid.Children.Remove(button);
                        }

                        // 新しいメニューボタンを作成して追加
                        if (item is User user)
                        {
                            // Rebuilt from the user's current IsSortMode.
                            CreateMenuButton(user, grid);
                        }
                    }
                }
            }

            // レイアウトを強制的に更新
            UserListBox.UpdateLayout();
        }

        /// <summary>
        /// Depth-first pre-order search that returns the first descendant of type T, checking each
        /// child before its own children; null if none.
        /// </summary>
        private T? FindVisualChild<T>(DependencyObject obj) where T : DependencyObject
        {
            // The parent itself is never tested, only its descendants.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                // A match among the earlier children is returned before later siblings are looked
                // at.
                if (child != null && child is T) return (T)child;
                
                // Recursing here makes it depth-first: a match deep under the first child comes
                // before a direct match among later children.
                T? childOfChild = FindVisualChild<T>(child);
                if (childOfChild != null) return childOfChild;
            }

            // Null means no descendant of this type exists.
            return null;
        }

        /// <summary>
        /// Shows the move cursor only for the custom drag format that MenuButton_MouseMove creates;
        /// any other data is refused.
        /// </summary>
        private void UserListBox_DragOver(object sender, DragEventArgs e)
        {
            // The format key must match the one used in the DataObject.
            if (e.Data.GetDataPresent("UserDragData"))
            {
                e.Effects = DragDropEffects.Move;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            // Marked handled so no other handler resets the effect.
            e.Handled = true;
        }

        /// <summary>
        /// Moves the dragged user to the row it was dropped on, before or after it depending on the
        /// half hit, then saves and queues a button rebuild.
        /// </summary>
        private void UserListBox_Drop(object sender, DragEventArgs e)
        {
            // Other data formats skip straight to the state reset below.
            if (e.Data.GetDataPresent("UserDragData"))
            {
                // GetData returns the same User instance that is in the collection, so IndexOf
                // finds it.
                var draggedUser = e.Data.GetData("UserDragData") as User;
                var listBox = sender as ListBox;
                var position = e.GetPosition(listBox);

                // Null when the drop lands on empty list space, and then nothing moves.
                var targetItem = GetItemAtPosition(listBox, position);
                if (targetItem != null && targetItem.DataContext is User targetUser)
                {
                    // Both indexes are read from the view model collection, which the list
                    // displays.
                    int fromIndex = _viewModel.Users.IndexOf(draggedUser);
                    int toIndex = _viewModel.Users.IndexOf(targetUser);

                    // Dropping a row on itself does nothing and returns before the reset below.
                    if (fromIndex == toIndex) return; // 同じ位置の場合は移動しない
                    // Move removes the item first, so a downward drop is shifted by one. With
                    // [A,B,C,D], dropping A on the upper half of C makes toIndex 1, and Move(0,1)
                    // gives [B,A,C,D], so A lands before C.
                    if (fromIndex < toIndex) toIndex--; // Move は先に取り除くので、下向きは1つ手前

                    // ドロップ先の中心より下にドロップされた場合
                    if (e.GetPosition(targetItem).Y > targetItem.ActualHeight / 2 && toIndex < _viewModel.Users.Count - 1)
                    {
                        // Lower-half drops land after the target. Dropping A on the lower half of
                        // C goes from 1 to 2, giving [B,C,A,D]; dropping D on the lower half of B
                        // gives 2 and [A,B,D,C].
                        toIndex++;
                    }

                    // Also skips drops that end where they began, such as A onto the upper half of
                    // B (1 becomes 0).
                    if (fromIndex >= 0 && toIndex >= 0 &&
                        fromIndex < _viewModel.Users.Count && toIndex < _viewModel.Users.Count &&
                        fromIndex != toIndex)
                    {
                        try
                        {
                            // The collection order is the saved order, so saving right after the
                            // move persists the reorder.
                            _viewModel.Users.Move(fromIndex, toIndex);
                            SaveUsers();
                        }
                        catch (ArgumentOutOfRangeException ex)
                        {
                            // A failed move is logged to the debug output and not saved.
                            System.Diagnostics.Debug.WriteLine($"移動失敗: {ex.Message}");
                        }
                    }
                }
            }

            // ドラッグ状態をリセット
            _isDragging = false;
            // Clearing these lets the next press start a new drag.
            _draggedUser = null;

            // 明示的にButtonをキャストしてReleaseMouseCapture
            if (sender is Button button)
            {
                // Here sender is the list, so capture is released in the button's mouse-up handler
                // instead.
                button.ReleaseMouseCapture();
            }

            // Drop後に再描画
            this.Dispatcher.BeginInvoke(
                new Action(UpdateAllMenuButtons),
                DispatcherPriority.Background
            );
        }

        /// <summary>
        /// Hit-tests the point relative to the list and walks up from the hit element to its
        /// ListBoxItem; null when nothing or no item is hit.
        /// </summary>
        private ListBoxItem? GetItemAtPosition(ListBox listBox, Point position)
        {
            var hitTestResult = VisualTreeHelper.HitTest(listBox, position);
            if (hitTestResult == null) return null;

            // The hit is usually an element inside the row template, so it has to be walked upward
            // to reach the row.
            var listBoxItem = FindParent<ListBoxItem>(hitTestResult.VisualHit);
            return listBoxItem;
        }

        /// <summary>
        /// Walks up the visual tree until a T is reached, returning null after passing the root.
        /// </summary>
        private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null && !(child is T))
            {
                // GetParent returns null at the root, which ends the loop with a null result.
                child = VisualTreeHelper.GetParent(child);
            }
            return child as T;
        }

        /// <summary>
        /// Begins a possible drag: records the start point and user, and captures the mouse so
        /// moves keep reaching this button after the pointer leaves it.
        /// </summary>
        private void MenuButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Button button && button.Tag is User user && user.IsSortMode)
            {
                _dragStartPoint = e.GetPosition(null);
                _draggedUser = user;
                // The drag itself starts only once the pointer moves past the threshold.
                _isDragging = false;

                // 重要: キャプチャを設定
                button.CaptureMouse();

                // Handling the preview press keeps it from becoming a button click.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Starts the drag once the left button is held and the pointer has moved further than the
        /// system minimum in either direction.
        /// </summary>
        private void MenuButton_MouseMove(object sender, MouseEventArgs e)
        {
            // Also stops if sort mode was switched off after the press.
            if (_draggedUser == null || !_draggedUser.IsSortMode)
            {
                return;
            }

            Point currentPosition = e.GetPosition(null);
            // Only the magnitude of each axis counts; the direction does not matter.
            Vector diff = _dragStartPoint - currentPosition;

            if (e.LeftButton == MouseButtonState.Pressed &&
                (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                 Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance))
            {
                if (!_isDragging)
                {
                    // Set before DoDragDrop, which does not return until the drop or cancel, so
                    // moves during the drag cannot start a second one.
                    _isDragging = true;

                    // Carries the User object itself; the drop handler looks it up by reference.
                    var dragData = new DataObject("UserDragData", _draggedUser);
                    DragDrop.DoDragDrop((DependencyObject)sender, dragData, DragDropEffects.Move);
                }
            }
        }

        /// <summary>
        /// Ends a press without a completed drag, releasing capture and clearing the drag state.
        /// </summary>
        private void MenuButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is Button button)
            {
                button.ReleaseMouseCapture();
            }

            _isDragging = false;
            _draggedUser = null;
            // Handled so the release does not also raise a Click.
            e.Handled = true;
        }

        /// <summary>
        /// Toggles a row's expanded state, using the user stored in the clicked element's Tag.
        /// </summary>
        private void ContentArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag is User user)
            {
                user.IsExpanded = !user.IsExpanded;
                // Raised by hand so bindings to these display properties refresh after the toggle.
                user.OnPropertyChanged(nameof(User.TimeSlotsDisplay));
                user.OnPropertyChanged(nameof(User.MemoDisplay));
            }
        }

        /// <summary>
        /// Adds a help text overlay to this page's adorner layer, if the page has one.
        /// </summary>
        private void ShowAdornerHelp()
        {
            var adornerLayer = AdornerLayer.GetAdornerLayer(this);
            // GetAdornerLayer returns null when no adorner layer exists above the page, and then
            // no help is shown.
            if (adornerLayer != null)
            {
                var helpAdorner = new HelpAdorner(this, "利用者情報を登録します。\n1. 姓名をスペース区切りで入力\n2. 表示名は自動生成されますが編集可能\n3. 性別と色を選択\n4. よく利用する時間帯を設定（任意）\n5. メモを入力（任意）\n6. 「追加」ボタンで登録");
                adornerLayer.Add(helpAdorner);
            }
        }

        /// <summary>
        /// Draws multi-line help text in a semi-transparent white box with a gray border at the
        /// bottom-right corner of the adorned element.
        /// </summary>
        public class HelpAdorner : Adorner
        {
            private readonly string _helpText;
            private readonly Pen _borderPen;
            /// <summary>
            /// Alpha 200 of 255 lets the page show faintly through the box.
            /// </summary>
            private readonly Brush _background = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255));
            private readonly Brush _borderBrush = Brushes.Gray;
            private readonly Typeface _typeface = new Typeface("Segoe UI");
            private readonly double _fontSize = 14;

            /// <summary>
            /// Stores the text and builds the border pen once, so each render reuses them.
            /// </summary>
            public HelpAdorner(UIElement adornedElement, string helpText)
                : base(adornedElement)
            {
                _helpText = helpText;
                _borderPen = new Pen(_borderBrush, 1);
                // With hit testing off, clicks pass through the overlay to the page underneath.
                IsHitTestVisible = false;
            }

            /// <summary>
            /// Measures the text, then draws a box padded 10 units on each side and ending 0 units
            /// from the bottom-right corner. With a 800 by 600 element and 200 by 100 text, the box
            /// spans (580,480) to (800,600) and the text starts at (590,490).
            /// </summary>
            protected override void OnRender(DrawingContext drawingContext)
            {
                var renderSize = new Rect(AdornedElement.RenderSize);
                var formattedText = new FormattedText(
                    _helpText,
                    System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    _typeface,
                    _fontSize,
                    Brushes.Black,
                    96);

                // The box is 20 units wider and taller than the text and ends exactly at the
                // element's bottom-right corner.
                var rect = new Rect(
                    renderSize.Width - formattedText.Width - 20,
                    renderSize.Height - formattedText.Height - 20,
                    formattedText.Width + 20,
                    formattedText.Height + 20);

                drawingContext.DrawRectangle(_background, _borderPen, rect);
                // The text is inset by 10 units, half the padding, which centers it in the box.
                drawingContext.DrawText(formattedText, new Point(renderSize.Width - formattedText.Width - 10, renderSize.Height - formattedText.Height - 10));
            }
        }
    }
}
