/*
 * A dialog that edits a dictionary of named work-time settings, shows them in a ListView and saves
 * them as indented JSON under the user's application data folder. Add and Remove change the
 * dictionary and then rebuild the list. Save adjusts end times, writes the file and closes with
 * DialogResult true, while Cancel closes with false. The time text boxes filter typed characters
 * and turn input into hh:mm when focus leaves. LoadSettings reads the file, falling back to
 * built-in defaults.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace V_Shift
{
    public partial class WorkTimeSettingsWindow : Window
    {
        /// <summary>
        /// Shared by LoadSettings and SaveSettings; the folder is created on demand by each of
        /// them.
        /// </summary>
        private static readonly string SettingsDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "V-Shift");
        private static readonly string SettingsPath = Path.Combine(SettingsDirectory, "TimeList.json");
        public Dictionary<string, WorkTimeSetting> WorkTimeSettings { get; set; }

        /// <summary>
        /// The given dictionary is used by reference, not copied, so Add and Remove change the
        /// caller's object even if the dialog is then cancelled. Only null leads to the defaults.
        /// </summary>
        public WorkTimeSettingsWindow(Dictionary<string, WorkTimeSetting> currentSettings)
        {
            InitializeComponent();
            WorkTimeSettings = currentSettings ?? LoadDefaultSettings();
            RefreshListView();
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            var newSetting = new WorkTimeSetting
            {
                Name = "新しい勤務時間帯",
                Times = new TimeSpan[2] { new TimeSpan(8, 0, 0), new TimeSpan(17, 0, 0) },
                DayOfWeek = new[] { true, true, true, true, true, true, true },
                IncludeHoliday = false,
            };
            // The key is always the same fixed name, so pressing Add a second time replaces the
            // earlier new entry instead of adding another.
            WorkTimeSettings[newSetting.Name] = newSetting;
            RefreshListView();
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            // Items are KeyValuePair values because RefreshListView binds a list of pairs. With
            // nothing selected the pattern does not match and nothing is removed.
            if (SettingsListView.SelectedItem is KeyValuePair<string, WorkTimeSetting> selected)
            {
                WorkTimeSettings.Remove(selected.Key);
                RefreshListView();
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 設定を保存する処理
                SaveSettings(WorkTimeSettings);
                // Reached only if SaveSettings did not throw; on failure the dialog stays open and
                // shows the message.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"設定の保存に失敗しました: {ex.Message}",
                    "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void SaveSettings(Dictionary<string, WorkTimeSetting> settings)
        {
            // ディレクトリが存在しない場合は作成
            if (!Directory.Exists(SettingsDirectory))
            {
                Directory.CreateDirectory(SettingsDirectory);
            }

            // 終了が開始以前なら翌日の時刻として扱う（画面は hh:mm のみ表示）
            foreach (var setting in settings.Values)
            {
                // Removes any whole days, then adds one day if the end is not after the start.
                // Example: start 16:30, end 1.09:30 gives 09:30, which is not later than the
                // start, so it becomes 1.09:30 again. A start of 08:30 with an end of 17:30 is
                // unchanged. Equal start and end become a 24-hour span.
                var end = setting.EndTime.Subtract(TimeSpan.FromDays(setting.EndTime.Days));
                setting.EndTime = end <= setting.StartTime ? end.Add(TimeSpan.FromDays(1)) : end;
            }

            string json = JsonConvert.SerializeObject(settings, Formatting.Indented);
            File.WriteAllText(SettingsPath, json);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void RefreshListView()
        {
            // ToList makes a snapshot, and the dictionary raises no change events, so this must
            // run after every change to the dictionary.
            SettingsListView.ItemsSource = WorkTimeSettings.ToList();
        }

        private void TimeTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var textBox = sender as TextBox;
            // Builds the text as it would be if the typed characters replaced the current
            // selection, and checks that before accepting the keystroke.
            string newText = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength)
                .Insert(textBox.SelectionStart, e.Text);

            // HH:mm 形式を許容する正規表現
            if (!System.Text.RegularExpressions.Regex.IsMatch(newText, @"^([0-1]?[0-9]|2[0-3]):?([0-5]?[0-9]?)?$"))
            {
                // Marking the event handled drops the keystroke. For example, letters, 12:60 or
                // 12:345 are refused, while 830 and 2:7 pass.
                e.Handled = true;
            }
        }

        private void TimeTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var textBox = sender as TextBox;
            // コロンなしの入力は末尾2桁を分、2桁以下なら時として読む（例: 830 → 8:30, 8 → 8:00）
            var text = textBox.Text.Contains(":") ? textBox.Text
                : textBox.Text.Length > 2 ? textBox.Text.Insert(textBox.Text.Length - 2, ":") : textBox.Text + ":00";
            // Examples: 1230 becomes 12:30, and 8 becomes 8:00; both are then shown as 12:30 and
            // 08:00.
            if (TimeSpan.TryParse(text, out TimeSpan time))
            {
                textBox.Text = time.ToString(@"hh\:mm");
            }
            else
            {
                textBox.Text = "00:00"; // 無効な値の場合はリセット
            }
            // 整えた値を設定にも反映する
            textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }


        /// <summary>
        /// The constructor does not call this. It returns the file's contents, or the defaults if
        /// the file is missing, holds JSON null or cannot be read. After a read or parse error it
        /// tries to delete the file so the next load starts clean, and a failed delete is ignored.
        /// </summary>
        public Dictionary<string, WorkTimeSetting> LoadSettings()
        {
            try
            {
                // ディレクトリが存在しない場合は作成
                if (!Directory.Exists(SettingsDirectory))
                {
                    Directory.CreateDirectory(SettingsDirectory);
                }

                if (File.Exists(SettingsPath))
                {
                    string json = File.ReadAllText(SettingsPath);
                    return JsonConvert.DeserializeObject<Dictionary<string, WorkTimeSetting>>(json)
                           ?? LoadDefaultSettings();
                }
            }
            catch
            {
                // 読み込みに失敗した場合は初期化
                try
                {
                    File.Delete(SettingsPath);
                }
                catch
                {
                    // 削除に失敗した場合は無視
                }
            }

            return LoadDefaultSettings();
        }

        /// <summary>
        /// Each key matches its Name. Overnight shifts store end times past 24 hours, such as 33:30
        /// for 09:30 the next day, which is the same form SaveSettings produces.
        /// </summary>
        private Dictionary<string, WorkTimeSetting> LoadDefaultSettings()
        {
            return new Dictionary<string, WorkTimeSetting>
            {
                ["日勤"] = new WorkTimeSetting
                {
                    Name = "日勤",
                    Times = new[] { new TimeSpan(8, 30, 0), new TimeSpan(17, 30, 0) },
                    DayOfWeek = new[] { false, true, true, true, true, true, false },
                    IncludeHoliday = false,
                },
                ["早番"] = new WorkTimeSetting
                {
                    Name = "早番",
                    Times = new[] { new TimeSpan(7, 0, 0), new TimeSpan(16, 0, 0) },
                    DayOfWeek = new[] { true, true, true, true, true, true, true },
                    IncludeHoliday = true,
                },
                ["遅番"] = new WorkTimeSetting
                {
                    Name = "遅番",
                    Times = new[] { new TimeSpan(11, 0, 0), new TimeSpan(20, 0, 0) },
                    DayOfWeek = new[] { true, true, true, true, true, true, true },
                    IncludeHoliday = true,
                },
                ["夜勤"] = new WorkTimeSetting
                {
                    Name = "夜勤",
                    Times = new[] { new TimeSpan(16, 30, 0), new TimeSpan(33, 30, 0) },
                    DayOfWeek = new[] { true, true, true, true, true, true, true },
                    IncludeHoliday = true,
                },
                ["準夜勤"] = new WorkTimeSetting
                {
                    Name = "準夜勤",
                    Times = new[] { new TimeSpan(22, 0, 0), new TimeSpan(31, 0, 0) },
                    DayOfWeek = new[] { true, true, true, true, true, true, true },
                    IncludeHoliday = true,
                },
                ["休日出勤"] = new WorkTimeSetting
                {
                    Name = "休日出勤",
                    Times = new[] { new TimeSpan(8, 30, 0), new TimeSpan(17, 30, 0) },
                    DayOfWeek = new[] { true, false, false, false, false, false, true },
                    IncludeHoliday = true,
                }
            };
        }
    }

    /// <summary>
    /// StartTime and EndTime read and write Times[0] and Times[1]. Times needs at least two
    /// entries, and if it is replaced, for example during deserialization, these properties use the
    /// new array.
    /// </summary>
    public class WorkTimeSetting
    {
        public string Name { get; set; }
        public TimeSpan StartTime
        {
            get
            {
                return Times[0];
            }
            set
            {
                Times[0] = value;
            }
        }

        public TimeSpan EndTime
        {
            get
            {
                return Times[1];
            }
            set
            {
                Times[1] = value;
            }
        }
        public TimeSpan[] Times { get; set; } = new TimeSpan[2];
        public bool[] DayOfWeek { get; set; } = new bool[7];
        public bool IncludeHoliday { get; set; }
    }
}
