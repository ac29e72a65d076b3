/*
 * Holds output and print options as plain properties with defaults. Most choices are stored as
 * display strings, including the copy count "1".
 */
using System.Collections.Generic;

namespace V_Shift
{
    public class OutputSettings
    {
        public string RangeType { get; set; } = "日";
        public string Period { get; set; } = "";
        public List<string> DisplayItems { get; set; } = new List<string>();
        public string PageSize { get; set; } = "A4";
        public string Orientation { get; set; } = "縦向き";
        public string Margin { get; set; } = "標準";
        public string Copies { get; set; } = "1";

        // 詳細シフト表示設定
        public string ShiftTimeDisplay { get; set; } = "always";
        public string TimeFormat { get; set; } = "HH.0時間"; // 時間書式の設定
        public bool ShowTotalHours { get; set; } = true;
        public bool ShowMemo { get; set; } = false;

        // 個別の表示設定
        public bool ShowEmployeeNameCheckBox { get; set; } = false;
        public bool ShowTimeAlwaysRadio { get; set; } = false;
        public bool ShowTimeConditionalRadio { get; set; } = false;
        public bool ShowTimeNeverRadio { get; set; } = false;
        public bool ShowTotalHoursCheckBox { get; set; } = false;
        /// <summary>
        /// Each new instance loads the work-time settings through a WorkTimeSettingsWindow created
        /// with null, so constructing OutputSettings performs that load every time.
        /// </summary>
        public Dictionary<string, WorkTimeSetting> WorkTimeSettings { get; set; } = new WorkTimeSettingsWindow(null).LoadSettings();
        public List<string> SelectedWorkTimes { get; set; } = new List<string>();
    }
}
