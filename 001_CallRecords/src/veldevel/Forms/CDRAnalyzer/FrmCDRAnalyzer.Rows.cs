/*
 * Grid rows that the analyzer form projects from the analysis models. The grids bind to the
 * property names, which follow the expressions that fill them.
 */
namespace veldevel.Forms.CDRAnalyzer
{
    /// <summary>
    /// Positional records that each hold one grid row. The column types are left open as type
    /// parameters, so the expression that builds a row decides each column's type. Each property
    /// becomes a read-only column that a grid can bind to. Being records, two rows with equal
    /// values compare equal.
    /// </summary>
    public sealed record CallSummary2<T1, T2, T3, T4, T5, T6, T7, T8>(T1 Number, T2 TargetNumber, T3 CallCount, T4 TotalDurationFormatted, T5 IncomingToSource, T6 OutgoingFromSource, T7 FirstCall, T8 LastCall);

    public sealed record DeviceSubjectLink<T1, T2, T3, T4>(T1 Flag, T2 Imei, T3 Subjects, T4 MobileNumbers);

    public sealed record ContactActivityRecord<T1, T2, T3, T4>(T1 Flag, T2 Contact, T3 Subjects, T4 TotalActivity);

    public sealed record CellSiteRecord<T1, T2, T3, T4, T5, T6, T7, T8>(T1 Flag, T2 SiteId, T3 CellId, T4 Latitude, T5 Longitude, T6 Subjects, T7 FirstSeen, T8 LastSeen);

    public sealed record CaseDeviceRecord<T1, T2, T3, T4, T5>(T1 Flag, T2 Imei, T3 Subjects, T4 MobileNumbers, T5 FirNumbers);

    public sealed record CaseContactRecord<T1, T2, T3, T4, T5>(T1 Flag, T2 Contact, T3 Subjects, T4 FirNumbers, T5 TotalActivity);

    public sealed record SiteSighting<T1, T2, T3, T4, T5, T6, T7, T8, T9>(T1 Flag, T2 SiteId, T3 CellId, T4 Latitude, T5 Longitude, T6 Subjects, T7 FirNumbers, T8 FirstSeen, T9 LastSeen);

    /// <summary>
    /// Groups one number's activity around one event into before, during and after triples:
    /// records, calls, SMS and cell. Only the during period carries a formatted duration.
    /// </summary>
    public sealed record IncidentSummary<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16, T17, T18>(
        T1 MobileNumber, T2 EventName, T3 EventTime, T4 Window,
        T5 BeforeRecords, T6 DuringRecords, T7 AfterRecords,
        T8 BeforeCalls, T9 DuringCalls, T10 AfterCalls,
        T11 BeforeSms, T12 DuringSms, T13 AfterSms,
        T14 BeforeCellId, T15 DuringCellId, T16 AfterCellId,
        T17 DuringDurationFormatted, T18 PersistenceSummary);
}
