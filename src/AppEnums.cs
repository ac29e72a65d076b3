namespace V_Shift
{
    /// <summary>
    /// 패턴 분석 유형
    /// </summary>
    public enum PatternAnalysisType
    {
        /// <summary>
        /// Values count up from 0 in declaration order, so TimeSeries is the default value.
        /// Inserting or reordering members changes the numbers of every later member.
        /// </summary>
        TimeSeries,         // 시계열 기본 추세
        Weekly,             // 주기성 (요일별)
        Monthly,            // 주기성 (월별)
        Heatmap,            // 인원 밀집도
        RuleExtraction,     // 패턴 규칙 추출
        ConsecutiveWork,   // 연속 근무 패턴
        PostVacation,      // 휴가 이후 출근 비율
        MonthlyWeek,       // 월별 주차 패턴
        Seasonal           // 요일 선택에 따른 계절성
    }

    /// <summary>
    /// 시계열 분석 기간
    /// </summary>
    public enum TimeSeriesPeriod
    {
        /// <summary>
        /// Last3Months is 0, so it is the value whenever none has been set.
        /// </summary>
        Last3Months,
        Last6Months,
        Last1Year,
        AllPeriod
    }

    /// <summary>
    /// 반일자 타입 (오전/오후)
    /// </summary>
    public enum HalfDayType
    {
        Morning,    // 오전
        Afternoon   // 오후
    }

    /// <summary>
    /// 명명 안전 인터페이스
    /// </summary>
    public interface INamedItem
    {
        /// <summary>전체 이름</summary>
        string FullName { get; }
    }

    /// <summary>
    /// 데이터 생성 범위 타입
    /// </summary>
    public enum GenerationRange
    {
        SingleDay,
        Week,
        Month,
        Custom
    }

    /// <summary>
    /// 참조 기간 타입
    /// </summary>
    public enum ReferenceRange
    {
        AllPeriod,
        Custom
    }
}
