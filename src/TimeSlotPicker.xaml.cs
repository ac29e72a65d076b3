/*
 * A user control that builds a list of time ranges in a popup. The two text boxes accept only
 * digits and one colon and are reformatted into hh:mm as the user types. AddButton_Click validates
 * the pair and inserts a new slot in start-time order, and OK raises TimeSlotsSelected with the
 * collection. TimeSlots is the shared state: it feeds the ItemsControl, SlotCountText is
 * recomputed on each change, and SetTimeSlots refills it from outside. The control is its own
 * DataContext, so the setters raise PropertyChanged for their own names and for values derived
 * from them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Text.RegularExpressions;

namespace V_Shift
{
    public partial class TimeSlotPicker : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised only from OKButton_Click and carries the control's own TimeSlots instance, so
        /// later edits in the picker show up in any collection a subscriber kept.
        /// </summary>
        public event EventHandler<TimeSlotsSelectedEventArgs> TimeSlotsSelected;
        public event PropertyChangedEventHandler PropertyChanged;

        private string _slotCountText = "0件";
        public string SlotCountText
        {
            get { return _slotCountText; }
            set
            {
                if (_slotCountText != value)
                {
                    _slotCountText = value;
                    OnPropertyChanged(nameof(SlotCountText));
                }
            }
        }

        // 編集モードフラグ
        private bool _isEditingMode = false;
        /// <summary>
        /// ButtonContentText is computed from this flag, so its change is announced too. The button
        /// shows 時間編集 when the flag is true.
        /// </summary>
        public bool IsEditingMode
        {
            get { return _isEditingMode; }
            set
            {
                if (_isEditingMode != value)
                {
                    _isEditingMode = value;
                    OnPropertyChanged(nameof(IsEditingMode));
                    OnPropertyChanged(nameof(ButtonContentText));
                }
            }
        }

        // ボタンのコンテンツテキストを表示するプロパティ
        public string ButtonContentText => IsEditingMode ? "時間編集" : "時間追加";

        // エラーメッセージ表示
        private string _errorMessage = string.Empty;
        /// <summary>
        /// Setting an empty string hides the error text through IsErrorVisible, which is why both
        /// names are announced.
        /// </summary>
        public string ErrorMessage
        {
            get { return _errorMessage; }
            set
            {
                if (_errorMessage != value)
                {
                    _errorMessage = value;
                    OnPropertyChanged(nameof(ErrorMessage));
                    OnPropertyChanged(nameof(IsErrorVisible));
                }
            }
        }

        // エラーメッセージの表示状態
        public Visibility IsErrorVisible => string.IsNullOrEmpty(ErrorMessage) ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// This collection is getter-only and never replaced. SetTimeSlots, SortTimeSlots and
        /// deletes all change this one instance, which keeps the ItemsSource and the
        /// CollectionChanged handler attached.
        /// </summary>
        public ObservableCollection<TimeSlot> TimeSlots { get; } = new ObservableCollection<TimeSlot>();

        public TimeSlotPicker()
        {
            InitializeComponent();
            DataContext = this;

            // ItemsControlにデータソースを直接アタッチ
            TimeSlotsItemsControl.ItemsSource = TimeSlots;

            // コレクション変更時に件数を更新
            TimeSlots.CollectionChanged += (sender, e) =>
            {
                // Runs on every Add, Remove and Clear, so SlotCountText follows clears and deletes
                // as well as additions.
                UpdateSlotCount();
            };

            // フォーカス時に全選択するイベントハンドラ
            StartTimeTextBox.GotFocus += (sender, e) => StartTimeTextBox.SelectAll();
            EndTimeTextBox.GotFocus += (sender, e) => EndTimeTextBox.SelectAll();

            // テキスト入力イベントハンドラ
            StartTimeTextBox.PreviewTextInput += TimeTextBox_PreviewTextInput;
            // Typed characters are filtered before they reach the text, so only digits and a
            // single colon get through.
            EndTimeTextBox.PreviewTextInput += TimeTextBox_PreviewTextInput;

            StartTimeTextBox.PreviewKeyDown += TimeTextBox_PreviewKeyDown;
            // Backspace and Delete next to the colon are handled here instead of by the TextBox.
            EndTimeTextBox.PreviewKeyDown += TimeTextBox_PreviewKeyDown;

            // ペーストイベントハンドラ
            DataObject.AddPastingHandler(StartTimeTextBox, TimeTextBox_Pasting);

            // Pastes are checked here because they do not go through PreviewTextInput.
            DataObject.AddPastingHandler(EndTimeTextBox, TimeTextBox_Pasting);

            // テキスト変更イベントハンドラを追加
            StartTimeTextBox.TextChanged += TimeTextBox_TextChanged;
            // After each change, the handler inserts the colon once two or more digits are
            // present.
            EndTimeTextBox.TextChanged += TimeTextBox_TextChanged;

            // ツールチップを設定
            StartTimeTextBox.ToolTip = "時刻をhh:mm形式で入力してください (例: 09:00)";
            EndTimeTextBox.ToolTip = "時刻をhh:mm形式で入力してください (例: 17:00)";

            // ボタンのテキストバインディングを設定
            var binding = new System.Windows.Data.Binding(nameof(ButtonContentText))
            {
                Source = this,
                Mode = System.Windows.Data.BindingMode.OneWay
            };
            // Binds the button's Content to ButtonContentText one-way, so the label follows
            // IsEditingMode.
            TimeSelectButton.SetBinding(ContentProperty, binding);
        }

        // 既存のタイムスロットを設定するメソッド
        public void SetTimeSlots(IEnumerable<TimeSlot> timeSlots)
        {
            // Clears first, then copies each slot into a new TimeSlot with only its start and end,
            // so edits in the picker never touch the caller's objects. The input keeps its given
            // order and is enumerated twice, here and by Any below.
            TimeSlots.Clear();
            foreach (var slot in timeSlots)
            {
                TimeSlots.Add(new TimeSlot
                {
                    StartTime = slot.StartTime,
                    EndTime = slot.EndTime
                });
            }
            UpdateSlotCount();

            // データがある場合は編集モードを有効にする
            IsEditingMode = timeSlots.Any();
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // テキスト変更時のフォーマット処理
        private void TimeTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = (TextBox)sender;
            string text = textBox.Text;
            // The caret is read before reformatting so it can be shifted past the inserted colon.
            int caretIndex = textBox.CaretIndex;

            // 空の場合は何もしない
            if (string.IsNullOrEmpty(text))
                return;

            // すでに:が含まれている場合は何もしない
            if (text.Contains(":"))
                return;

            // 数字のみかどうか確認
            if (Regex.IsMatch(text, @"^\d+$"))
            {
                // 数字4桁の場合は自動でhh:mmに変換
                if (text.Length == 4)
                {
                    // Four digits arriving at once, e.g. a pasted 0930, become 09:30 with the
                    // caret at the end. Setting Text re-enters this handler, which then returns
                    // because a colon is present.
                    string formattedText = $"{text.Substring(0, 2)}:{text.Substring(2, 2)}";
                    textBox.Text = formattedText;
                    textBox.CaretIndex = formattedText.Length;
                }
                else if (text.Length >= 2)
                {
                    // 数字が2桁以上の場合はhh:の形式に変換
                    string formattedText = $"{text.Substring(0, 2)}:{text.Substring(2)}";
                    // With any other count of two or more digits, the colon goes after the first
                    // two, e.g. 12 becomes 12: and 093 becomes 09:3. A caret at or past index 2
                    // moves right by one, so a caret at 3 in 093 ends at 4.
                    textBox.Text = formattedText;
                    // キャレット位置を調整（挿入された:の位置を考慮）
                    textBox.CaretIndex = Math.Min(caretIndex + (caretIndex >= 2 ? 1 : 0), formattedText.Length);
                }
            }
        }

        // ペースト時のフォーマット処理
        private void TimeTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Data that is not text is refused by the else branch.
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                // The pattern accepts up to two digits, an optional colon and up to two more
                // digits. So 9:30, 0930 and an empty string pass, while 09:300 or anything
                // containing letters cancels the paste.
                string text = (string)e.DataObject.GetData(typeof(string));

                // ペーストされたテキストが hh:mm 形式に準拠しているか確認
                if (!Regex.IsMatch(text, @"^(\d{0,2}:?\d{0,2})$"))
                {
                    // 無効なフォーマットのペーストは中止
                    e.CancelCommand();
                }

            }
            else
            {
                e.CancelCommand();
            }
        }

        // 時刻入力のプレビュー入力イベント
        private void TimeTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var textBox = (TextBox)sender;

            // 数字と:を許可
            bool isNumber = Regex.IsMatch(e.Text, @"^\d$");
            // Handled = true drops the typed text. A colon is dropped when the box already has
            // one, and digits are accepted whatever the current length.
            bool isColon = e.Text == ":";

            // 数字の場合は常に許可、コロンは重複制限
            if (isColon)
            {
                // 既に:が入力されていれば入力を拒否
                e.Handled = textBox.Text.Contains(":");
            }
            else
            {
                // 数字以外は拒否
                e.Handled = !isNumber;
            }
        }

        // Delete/Backspaceキーの処理
        private void TimeTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var textBox = (TextBox)sender;
            int caretIndex = textBox.CaretIndex;
            string text = textBox.Text;

            // 全選択時の特別処理
            if ((e.Key == Key.Back || e.Key == Key.Delete) &&
                textBox.SelectionLength == textBox.Text.Length)
            {
                // This also covers an empty box, where selection length and text length are both
                // zero, so either key just leaves it empty.
                textBox.Text = "";
                e.Handled = true;
                return;
            }

            // BackspaceまたはDeleteキーの処理
            if (e.Key == Key.Back || e.Key == Key.Delete)
            {
                if (string.IsNullOrEmpty(text))
                {
                    return;
                }

                // 時刻形式の「:」に隣接する場合、適切に処理
                if ((e.Key == Key.Back && caretIndex > 0 && text[caretIndex - 1] == ':') ||
                    (e.Key == Key.Delete && caretIndex < text.Length && text[caretIndex] == ':'))
                {

                    // 「:」の位置を削除対象にする
                    int deleteIndex = e.Key == Key.Back ? caretIndex - 1 : caretIndex;
                    // Example for 09:30 with the caret at 3 and Backspace: the colon is at 2, the
                    // digit before widens the range to start 1 and length 2, and the digit after
                    // makes length 3. Remove(1, 3) then leaves 00 with the caret at 1.
                    int deleteLength = 1;

                    // hh:mm形式の場合、前後の数字も削除
                    bool isTimeFormat = true; // hh:mm形式であるか
                    if (isTimeFormat)
                    {
                        // 「:」の前の数字を確認
                        if (deleteIndex > 0 && char.IsDigit(text[deleteIndex - 1]))
                        {
                            deleteIndex--;
                            deleteLength++;
                        }

                        // 「:」の後の数字を確認
                        if (deleteIndex + deleteLength < text.Length &&
                            char.IsDigit(text[deleteIndex + deleteLength]))
                        {
                            deleteLength++;
                        }
                    }

                    // 安全に削除を実行
                    if (deleteIndex >= 0 && deleteIndex + deleteLength <= text.Length)
                    {
                        string newText = text.Remove(deleteIndex, deleteLength);
                        // Assigning Text runs TimeTextBox_TextChanged at once, so two or more
                        // remaining digits get a colon again, e.g. 00 becomes 00:.
                        textBox.Text = newText;

                        // キャレット位置を clamp (0～newText.Length)
                        int newCaret = deleteIndex;
                        if (newCaret < 0) newCaret = 0;
                        if (newCaret > newText.Length) newCaret = newText.Length;
                        // The caret returns to where the removal started, and the clamps keep it
                        // inside the new text.
                        textBox.CaretIndex = newCaret;

                        // 処理完了
                        e.Handled = true;

                        // バリデーションを強制的に走らせる
                        var fakeEvent = new TextChangedEventArgs(
                            TextBoxBase.TextChangedEvent,
                            UndoAction.None
                        );
                        // Raises TextChangedEvent again with UndoAction.None after the caret is
                        // placed, so every TextChanged listener runs once more on the final text.
                        textBox.RaiseEvent(fakeEvent);
                    }
                }
            }
        }

        // 件数表示の更新メソッド
        private void UpdateSlotCount()
        {
            SlotCountText = $"{TimeSlots.Count}件";
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // エラーメッセージをクリア
            ErrorMessage = "";

            // 入力値の検証（「:」の無い数字だけは日数として読まれるため hh:mm 形式に限る）
            if (StartTimeTextBox.Text.Contains(":") && TimeSpan.TryParse(StartTimeTextBox.Text, out TimeSpan startTime) &&
                EndTimeTextBox.Text.Contains(":") && TimeSpan.TryParse(EndTimeTextBox.Text, out TimeSpan endTime))
            {
                // 終了時間が開始時間より後になっているかチェック
                if (endTime <= startTime)
                {
                    // Equal or reversed times are refused, so a range that crosses midnight, such
                    // as 22:00 to 06:00, cannot be added.
                    ErrorMessage = "終了時間は開始時間より後である必要があります。";
                    return;
                }

                // 1日を超える時間帯は許可しない
                if ((endTime - startTime).TotalHours > 24)
                {
                    ErrorMessage = "時間帯は24時間以内にしてください。";
                    return;
                }

                // 重複チェック
                foreach (TimeSlot slot in TimeSlots)
                {
                    // 完全に重複している場合
                    if (startTime == slot.StartTime && endTime == slot.EndTime)
                    {
                        // Only an exact match on both start and end counts as a duplicate.
                        // Overlapping ranges such as 09:00–12:00 and 10:00–11:00 are both
                        // accepted.
                        ErrorMessage = "同じ時間帯が既に追加されています。";
                        return;
                    }
                }

                // 新しいTimeSlotを作成してコレクションに追加
                TimeSlots.Add(new TimeSlot
                {
                    StartTime = startTime,
                    EndTime = endTime
                });

                // 時刻で並べ替え
                SortTimeSlots();

                // 入力値をリセット
                StartTimeTextBox.Text = "09:00";
                // Setting these defaults runs TextChanged, which leaves them alone because they
                // already contain a colon.
                EndTimeTextBox.Text = "17:00";
            }
            else
            {
                // Also reached for input such as 9, which lacks a colon, or any text that
                // TimeSpan.TryParse rejects.
                ErrorMessage = "時刻の形式が正しくありません。hh:mm形式で入力してください。";
            }
        }

        // 時間スロットを時刻順に並べ替えるメソッド
        private void SortTimeSlots()
        {
            // 時刻（TimeSlot.StartTime）でソートした新しいコレクションを作成
            var sortedSlots = new ObservableCollection<TimeSlot>(
                TimeSlots.OrderBy(slot => slot.StartTime.TotalMinutes));

            // コレクションをクリアして、ソート済みの要素を追加
            TimeSlots.Clear();
            // Clearing and re-adding keeps the same collection instance. Ordering uses the start
            // time only, and OrderBy is stable, so slots with equal starts keep their previous
            // order.
            foreach (var slot in sortedSlots)
            {
                TimeSlots.Add(slot);
            }
        }

        private void TimeSelectButton_Click(object sender, RoutedEventArgs e)
        {
            // Only opens the popup; the current slots stay as they are.
            TimeSlotPopup.IsOpen = true;
        }

        // 選択された時間帯リストをイベントで通知
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Passes the live collection rather than a copy, then closes the popup.
            TimeSlotsSelected?.Invoke(this, new TimeSlotsSelectedEventArgs(TimeSlots));
            TimeSlotPopup.IsOpen = false;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes without restoring anything, so slots added or deleted while the popup was
            // open stay in TimeSlots.
            TimeSlotPopup.IsOpen = false;
        }

        // 時間帯を削除する機能
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // The delete button's Tag must carry its TimeSlot, and clicks from anything else are
            // ignored. Remove drops the first item equal to that slot.
            if (sender is Button button && button.Tag is TimeSlot slot)
            {
                TimeSlots.Remove(slot);
            }
        }

        public class TimeSlotsSelectedEventArgs : EventArgs
        {
            public ObservableCollection<TimeSlot> TimeSlots { get; }

            public TimeSlotsSelectedEventArgs(ObservableCollection<TimeSlot> timeSlots)
            {
                // Stores the reference it is given, so it shares the picker's collection.
                TimeSlots = timeSlots;
            }
        }
    }
}
