/*
 * Plain data types for automatic shift creation: AutoShiftCreateSettings carries the inputs, and
 * HistoricalDataAnalysis gathers the result objects, each holding string-keyed dictionaries of
 * PatternData or of counts. Every collection and nested result property starts as an empty
 * instance, so callers can add entries at once, though the setters still accept null. None of
 * these types validates its values. Only PatternAnalysisOption raises change notification, and
 * only for IsEnabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace V_Shift
{
    /// <summary>
    /// 自動シフト作成の設定（初期値は AutoShiftCreateDialog が設定）
    /// </summary>
    public class AutoShiftCreateSettings
    {
        /// <summary>
        /// The date pairs are independent properties; nothing here requires StartDate to precede
        /// EndDate or ReferenceStartDate to precede ReferenceEndDate.
        /// </summary>
        public GenerationRange GenerationRange { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public ReferenceRange ReferenceRange { get; set; }
        public DateTime ReferenceStartDate { get; set; }
        public DateTime ReferenceEndDate { get; set; }
        public List<string> ReferenceFiles { get; set; } = new List<string>();
        /// <summary>
        /// The limits are plain ints with no range check, so zero or negative values pass through
        /// unchanged to whatever reads them.
        /// </summary>
        public int DailyWorkLimit { get; set; }
        public int WeeklyWorkLimit { get; set; }
        public int MonthlyWorkLimit { get; set; }
        /// <summary>
        /// These thresholds and percentages are stored as given; this class fixes no scale or range
        /// for them.
        /// </summary>
        public double HeatmapThreshold { get; set; }
        public int MinRuleOccurrence { get; set; }
        public int OccurrenceThreshold { get; set; }
        public double TimeSeriesMinPercentage { get; set; }
        public double RuleMinPercentage { get; set; }
        public double AdditionalPatternThreshold { get; set; }
        public List<PatternAnalysisOption> PatternAnalysisOptions { get; set; } = new List<PatternAnalysisOption>();
        public List<VacationSchedule> VacationSchedules { get; set; } = new List<VacationSchedule>();
        public List<HalfDaySchedule> HalfDaySchedules { get; set; } = new List<HalfDaySchedule>();
    }

    /// <summary>
    /// パターン分析オプション（PatternAnalysisOptions.json に保存）
    /// </summary>
    public class PatternAnalysisOption : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field, so the setter can compare the old and new values before notifying.
        /// </summary>
        private bool _isEnabled;

        /// <summary>
        /// Type, Label and Description raise no PropertyChanged, so a binding to them does not
        /// refresh if they change after the binding has read them.
        /// </summary>
        public PatternAnalysisType Type { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                // Assigning the value it already holds raises no event; for example, setting true
                // twice in a row notifies only once.
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// 過去データの分析結果
    /// </summary>
    public class HistoricalDataAnalysis
    {
        public TimeSeriesAnalysis TimeSeriesAnalysis { get; set; } = new TimeSeriesAnalysis();
        public WeeklyPatternAnalysis WeeklyPatterns { get; set; } = new WeeklyPatternAnalysis();
        public MonthlyPatternAnalysis MonthlyPatterns { get; set; } = new MonthlyPatternAnalysis();
        public HeatmapData HeatmapData { get; set; } = new HeatmapData();
        public List<ExtractedRule> ExtractedRules { get; set; } = new List<ExtractedRule>();
        public AdditionalPatternAnalysis AdditionalPatterns { get; set; } = new AdditionalPatternAnalysis();
    }

    /// <summary>
    /// 時系列（曜日・第n週）分析結果
    /// </summary>
    public class TimeSeriesAnalysis
    {
        /// <summary>
        /// Staff and user patterns are kept in separate dictionaries; the format of their string
        /// keys is set by the code that fills them.
        /// </summary>
        public Dictionary<string, PatternData> StaffPatterns { get; set; } = new Dictionary<string, PatternData>();
        public Dictionary<string, PatternData> UserPatterns { get; set; } = new Dictionary<string, PatternData>();
    }

    /// <summary>
    /// 週パターン分析結果
    /// </summary>
    public class WeeklyPatternAnalysis
    {
        public Dictionary<string, PatternData> Patterns { get; set; } = new Dictionary<string, PatternData>();
    }

    /// <summary>
    /// 月パターン分析結果
    /// </summary>
    public class MonthlyPatternAnalysis
    {
        public Dictionary<string, PatternData> Patterns { get; set; } = new Dictionary<string, PatternData>();
    }

    /// <summary>
    /// パターンの出現回数と割合（0～100）
    /// </summary>
    public class PatternData
    {
        /// <summary>
        /// The three values are stored independently; nothing here derives Percentage from Count or
        /// keeps the three consistent.
        /// </summary>
        public int Count { get; set; }
        public double Percentage { get; set; }
        public int MaxStreak { get; set; }
    }

    /// <summary>
    /// 頻度ヒートマップ
    /// </summary>
    public class HeatmapData
    {
        /// <summary>
        /// Heatmap cells hold bare counts as int, with no percentage or streak as in PatternData.
        /// </summary>
        public Dictionary<string, int> StaffHeatmap { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> UserHeatmap { get; set; } = new Dictionary<string, int>();
    }

    /// <summary>
    /// 抽出されたルール
    /// </summary>
    public class ExtractedRule
    {
        /// <summary>
        /// Every field is a string that may be null; DayOfWeek is text rather than the
        /// System.DayOfWeek enum, so comparisons on it are by string.
        /// </summary>
        public string Pattern { get; set; }
        public int OccurrenceCount { get; set; }
        public string DayOfWeek { get; set; }
        public string TimeSlot { get; set; }
        public string StaffId { get; set; }
        public string UserId { get; set; }
    }

    /// <summary>
    /// 追加パターン分析結果
    /// </summary>
    public class AdditionalPatternAnalysis
    {
        public Dictionary<string, PatternData> ConsecutiveWorkPatterns { get; set; } = new Dictionary<string, PatternData>();
        public Dictionary<string, PatternData> PostVacationPatterns { get; set; } = new Dictionary<string, PatternData>();
        public Dictionary<string, PatternData> MonthlyWeekPatterns { get; set; } = new Dictionary<string, PatternData>();
        public Dictionary<string, PatternData> SeasonalPatterns { get; set; } = new Dictionary<string, PatternData>();
    }
}
