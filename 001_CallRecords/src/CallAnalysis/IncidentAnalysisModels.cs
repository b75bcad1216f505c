/*
 * Holds the results of an incident analysis as plain data: each number's activity before, during
 * and after the event, towers that several numbers share, per-number activity totals and
 * contact-graph nodes. Other code fills the settable values. The computed properties re-read them
 * on every access. Window bounds are derived from the incident time, and second counts become text
 * such as "1h 2m 5s". SameTowerAllPeriods decides whether the persistence fields appear in the
 * summary text.
 */
using System;
using System.Collections.Generic;
using App;
using CallRecords;

namespace CallAnalysis
{
    /// <summary>
    /// Analysis result for a single mobile number in relation to an incident
    /// </summary>
    public class NumberActivityWindow
    {
        public string MobileNumber { get; set; }
        public IncidentEvent Incident { get; set; }
        /// <summary>
        /// WindowStart subtracts this span from the event time, and WindowEnd adds
        /// AnalysisWindowAfter. For example, an event at 14:00 with 2h before and 1h after gives
        /// 12:00 to 15:00. Incident must be set before either bound is read, or the access throws.
        /// </summary>
        public TimeSpan AnalysisWindowBefore { get; set; }
        public TimeSpan AnalysisWindowAfter { get; set; }

        // Time window boundaries
        public DateTime WindowStart => Incident.EventDateTime - AnalysisWindowBefore;
        public DateTime WindowEnd => Incident.EventDateTime + AnalysisWindowAfter;

        // Cell tower analysis
        public CellSummary? BeforeTower { get; set; }
        /// <summary>
        /// The record, call and SMS counts are stored as given, and nothing here ties them to each
        /// other or to the record lists below.
        /// </summary>
        public int BeforeRecords { get; set; }
        public int BeforeCalls { get; set; }
        public int BeforeSms { get; set; }

        public CellSummary? DuringTower { get; set; }
        public int DuringRecords { get; set; }
        public int DuringCalls { get; set; }
        public int DuringSms { get; set; }
        /// <summary>
        /// Treated as seconds by DuringDurationFormatted. Only the during period keeps a duration.
        /// </summary>
        public long DuringDuration { get; set; }

        public CellSummary? AfterTower { get; set; }
        public int AfterRecords { get; set; }
        public int AfterCalls { get; set; }
        public int AfterSms { get; set; }

        // Analysis results
        public bool SameTowerBeforeDuring { get; set; }
        public bool SameTowerDuringAfter { get; set; }
        /// <summary>
        /// The three flags are set independently and are not derived from the tower fields. Only
        /// SameTowerAllPeriods changes PersistenceSummary.
        /// </summary>
        public bool SameTowerAllPeriods { get; set; }

        // Tower seen throughout the analysis window
        public string? PersistentCellId { get; set; }
        /// <summary>
        /// These are read for display only when SameTowerAllPeriods is true. Null ids print as
        /// empty text, and null times go to DateFormatter.FormatNullableDateTime.
        /// </summary>
        public string? PersistentSiteId { get; set; }
        public DateTime? PersistentFirstSeen { get; set; }
        public DateTime? PersistentLastSeen { get; set; }
        public int PersistentRecordCount { get; set; }

        // Detailed records for investigator analysis
        public List<CallRecords.CallRecord2> BeforeRecordsList { get; set; } = new();
        /// <summary>
        /// All three lists start empty rather than null, so callers can add to them or enumerate
        /// them without checks.
        /// </summary>
        public List<CallRecords.CallRecord2> DuringRecordsList { get; set; } = new();
        public List<CallRecords.CallRecord2> AfterRecordsList { get; set; } = new();

        // Time window details for during analysis
        public DateTime BeforeWindowStart { get; set; }
        /// <summary>
        /// These per-period bounds are stored separately from the computed WindowStart/WindowEnd,
        /// and nothing checks that they agree.
        /// </summary>
        public DateTime BeforeWindowEnd { get; set; }
        public DateTime DuringWindowStart { get; set; }
        public DateTime DuringWindowEnd { get; set; }
        public DateTime AfterWindowStart { get; set; }
        public DateTime AfterWindowEnd { get; set; }

        // Formatted properties for display
        public string DuringDurationFormatted => FormatDurationSeconds(DuringDuration);

        /// <summary>
        /// Gets a formatted summary of the persistence analysis for the complete window
        /// </summary>
        public string PersistenceSummary => GetPersistenceSummary();

        /// <summary>
        /// Generates a formatted string describing tower persistence across the entire analysis window
        /// </summary>
        private string GetPersistenceSummary()
        {
            // Only show persistence detail when the same tower is used across the entire window
            if (!SameTowerAllPeriods)
            {
                // Returned whenever the flag is false, even if the persistent fields hold values.
                return "Different towers used across periods"; // Not persistent across entire window
            }

            // Show detail for towers that persist across the complete window
            return $"Same Tower Throughout: {PersistentCellId} (Site: {PersistentSiteId}) " +
                   $"from {DateFormatter.FormatNullableDateTime(PersistentFirstSeen)} to {DateFormatter.FormatNullableDateTime(PersistentLastSeen)} " +
                   $"- {PersistentRecordCount} records";
        }

        /// <summary>
        /// Helper method to format seconds into readable duration
        /// </summary>
        private static string FormatDurationSeconds(long totalSeconds)
        {
            // Integer division splits the seconds into hours, minutes and seconds. For example,
            // 3725 gives 1h, 125/60 = 2m and 5s, so "1h 2m 5s", while 125 gives "2m 5s". Zero or
            // negative input takes the first branch, for example "-5s".
            if (totalSeconds < 60)
                return $"{totalSeconds}s";
            else if (totalSeconds < 3600)
                return $"{totalSeconds / 60}m {totalSeconds % 60}s";
            else
                return $"{totalSeconds / 3600}h {(totalSeconds % 3600) / 60}m {totalSeconds % 60}s";
        }
    }
    /// <summary>
    /// Comprehensive analysis result containing all numbers and their analysis for an incident
    /// </summary>
    public class IncidentAnalysis
    {
        /// <summary>
        /// Incident and the two window spans are kept next to the per-number results so the whole
        /// analysis can be read as one object.
        /// </summary>
        public IncidentEvent Incident { get; set; }
        public TimeSpan WindowBefore { get; set; }
        public TimeSpan WindowAfter { get; set; }
        public List<NumberActivityWindow> NumberResults { get; set; } = new();
        /// <summary>
        /// Starts empty. It stays empty when no tower is shared.
        /// </summary>
        public List<IncidentAnalysis.SharedTower> CommonTowers { get; set; } = new();

        /// <summary>
        /// Information about a cell tower that was used by multiple numbers within the analysis window
        /// </summary>
        public class SharedTower
        {
            public string CellId { get; set; }
            public string SiteId { get; set; }
            public double? Latitude { get; set; }
            public double? Longitude { get; set; }
            /// <summary>
            /// Nothing here prevents the same number from being added twice.
            /// </summary>
            public List<string> MobileNumbers { get; set; } = new();
            public DateTime EarliestObservation { get; set; }
            public DateTime LatestObservation { get; set; }
            public int TotalRecords { get; set; }
            /// <summary>
            /// Set by the caller. It is not computed from the observation times in this class.
            /// </summary>
            public bool OverlapsIncidentWindow { get; set; }
        }
    }
    /// <summary>
    /// Comprehensive analysis results for a phone number's call and SMS activity
    /// </summary>
    public class NumberSummary
    {
        public string MobileNumber { get; set; }
        public int TotalRecords { get; set; }
        public int TotalCalls { get; set; }
        public int IncomingCalls { get; set; }
        public int OutgoingCalls { get; set; }
        public int IncomingSmsCount { get; set; }
        public int OutgoingSmsCount { get; set; }
        /// <summary>
        /// SmsCount is stored on its own and is not computed from the incoming and outgoing SMS
        /// counts.
        /// </summary>
        public int SmsCount { get; set; }
        public long TotalDuration { get; set; }
        public double AverageDuration { get; set; }
        public int UniqueContacts { get; set; }
        public int UniqueCellTowers { get; set; }
        public int UniqueCellSites { get; set; }
        public DateTime FirstActivity { get; set; }
        public DateTime LastActivity { get; set; }
        /// <summary>
        /// Has no initializer, so it stays null until assigned, as do MostFrequentTower and
        /// MostFrequentSite.
        /// </summary>
        public string MostContactedNumber { get; set; }
        public int MostContactedCount { get; set; }
        public string MostFrequentTower { get; set; }
        public int MostFrequentTowerCount { get; set; }
        public string MostFrequentSite { get; set; }
        public int MostFrequentSiteCount { get; set; }

        // Additional properties for compatibility
        public double AvgDuration => AverageDuration;
        /// <summary>
        /// AvgDuration and UniqueTowers are read-only aliases that always return the underlying
        /// values.
        /// </summary>
        public int UniqueTowers => UniqueCellTowers;
        public string TotalDurationFormatted => FormatDuration(TotalDuration);
        /// <summary>
        /// The cast truncates fractional seconds before formatting, so 90.7 becomes 90 and shows as
        /// "1m 30s".
        /// </summary>
        public string AverageDurationFormatted => FormatDuration((int)AverageDuration);
        /// <summary>
        /// Both ends always appear, joined by " to ", whatever DateFormatter returns for an unset
        /// date.
        /// </summary>
        public string ActivityPeriod => DateFormatter.FormatDateTimeOrEmpty(FirstActivity) + " to " + DateFormatter.FormatDateTimeOrEmpty(LastActivity);

        /// <summary>
        /// Uses the same hour, minute and second split as NumberActivityWindow's formatter.
        /// </summary>
        private static string FormatDuration(long totalSeconds)
        {
            if (totalSeconds < 60)
                return $"{totalSeconds}s";
            else if (totalSeconds < 3600)
                return $"{totalSeconds / 60}m {totalSeconds % 60}s";
            else
                return $"{totalSeconds / 3600}h {(totalSeconds % 3600) / 60}m {totalSeconds % 60}s";
        }
    }
    /// <summary>
    /// Represents a node in a network graph showing connections between phone numbers
    /// </summary>
    public class ContactNode
    {
        public string Number { get; set; }
        public bool IsPrimary { get; set; }
        public int TotalCalls { get; set; }
        public long TotalDuration { get; set; }
        public DateTime FirstContact { get; set; }
        public DateTime LastContact { get; set; }
        public int IncomingCalls { get; set; }
        public int OutgoingCalls { get; set; }
        /// <summary>
        /// Starts as an empty list so nodes without connections still enumerate safely.
        /// </summary>
        public List<CallPairSummary> Edges { get; set; } = new();

        // Additional properties for compatibility
        public string TotalDurationFormatted => FormatDuration(TotalDuration);

        /// <summary>
        /// Uses the same formatting as the other duration helpers, so TotalDuration is read as
        /// seconds.
        /// </summary>
        private static string FormatDuration(long totalSeconds)
        {
            if (totalSeconds < 60)
                return $"{totalSeconds}s";
            else if (totalSeconds < 3600)
                return $"{totalSeconds / 60}m {totalSeconds % 60}s";
            else
                return $"{totalSeconds / 3600}h {(totalSeconds % 3600) / 60}m {totalSeconds % 60}s";
        }
    }
}
