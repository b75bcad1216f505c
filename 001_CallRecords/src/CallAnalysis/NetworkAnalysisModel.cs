/*
 * Holds the models for pair-wise call summaries, single cell-site activity records and dataset
 * quality reports. Callers fill the values in, and these classes only derive display values from
 * them. CallPairSummary turns its summed seconds into an hours, minutes and seconds string.
 * CallRecord treats a position as known only when both coordinates are set and neither is zero.
 * DatasetQualityReport gathers per-category issue counts into a completeness percentage. It also
 * carries a list of ColumnValidationResult entries, each of which turns two flags into a status
 * symbol and text for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App;
using CallRecords;

namespace CallAnalysis
{
    /// <summary>
    /// Represents a contact pair between two phone numbers
    /// </summary>
    public class CallPairSummary
    {
        /// <summary>
        /// Source phone number (A number)
        /// </summary>
        public string SourceNumber { get; set; }

        /// <summary>
        /// Target phone number (B number)
        /// </summary>
        public string TargetNumber { get; set; }

        /// <summary>
        /// Number of calls between the pair
        /// </summary>
        public int CallCount { get; set; }

        /// <summary>
        /// Total duration of calls in seconds
        /// </summary>
        public long TotalDuration { get; set; }

        /// <summary>
        /// First call date and time
        /// </summary>
        public DateTime FirstCall { get; set; }

        /// <summary>
        /// Last call date and time
        /// </summary>
        public DateTime LastCall { get; set; }

        /// <summary>
        /// Incoming calls from B to A
        /// </summary>
        public int IncomingToSource { get; set; }

        /// <summary>
        /// Outgoing calls from A to B
        /// </summary>
        public int OutgoingFromSource { get; set; }

        /// <summary>
        /// Duration in a readable format
        /// </summary>
        public string TotalDurationFormatted => FormatDuration(TotalDuration);

        #region Private Methods

        /// <summary>
        /// Formats duration in seconds to a readable string
        /// </summary>
        private static string FormatDuration(long seconds)
        {
            // The thresholds are checked in ascending order, so each value takes the first branch
            // that fits. Values at or below zero also land here, so a negative total prints as,
            // for example, "-5s".
            if (seconds < 60)
            {
                // Under a minute the raw seconds are shown with no unit breakdown, for example 45
                // becomes "45s".
                return $"{seconds}s";
            }
            else if (seconds < 3600)
            {
                // Integer division gives whole minutes and the remainder gives leftover seconds,
                // so 125 becomes "2m 5s". Exactly 60 gives "1m 0s".
                return $"{seconds / 60}m {seconds % 60}s";
            }
            else
            {
                // Hours are not capped at a day, so 90000 becomes "25h 0m 0s". Tracing 3725: 3725
                // / 3600 = 1 hour, (3725 % 3600) / 60 = 125 / 60 = 2 minutes, 3725 % 60 = 5
                // seconds, giving "1h 2m 5s".
                return $"{seconds / 3600}h {(seconds % 3600) / 60}m {seconds % 60}s";
            }
        }
        #endregion
    }

    /// <summary>
    /// Represents network activity at a specific cell site
    /// </summary>
    public class CallRecord
    {
        /// <summary>
        /// Date and time of the activity
        /// </summary>
        public DateTime DateTime { get; set; }

        /// <summary>
        /// Mobile number involved in the activity
        /// </summary>
        public string MobileNumber { get; set; }

        /// <summary>
        /// Cell ID of the tower
        /// </summary>
        public string CellId { get; set; }

        /// <summary>
        /// Site ID of the tower
        /// </summary>
        public string SiteId { get; set; }

        /// <summary>
        /// Location description
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// Latitude coordinates
        /// </summary>
        public double? Latitude { get; set; }

        /// <summary>
        /// Longitude coordinates
        /// </summary>
        public double? Longitude { get; set; }

        /// <summary>
        /// Call type (Voice, SMS, Data, etc.)
        /// </summary>
        public string CallType { get; set; }

        /// <summary>
        /// Direction (Incoming/Outgoing)
        /// </summary>
        public string Direction { get; set; }

        /// <summary>
        /// Duration in seconds
        /// </summary>
        public int Duration { get; set; }

        /// <summary>
        /// Other party involved in the communication
        /// </summary>
        public string OtherParty { get; set; }

        /// <summary>
        /// Record ID for reference
        /// </summary>
        public long RecordId { get; set; }

        /// <summary>
        /// Whether this record has valid coordinates
        /// </summary>
        public bool HasCoordinates => Latitude.HasValue && Longitude.HasValue && 
                                     Latitude.Value != 0 && Longitude.Value != 0;

        /// <summary>
        /// Formatted date/time string
        /// </summary>
        public string DateTimeFormatted => DateFormatter.FormatDateTime(DateTime);
    }

    /// <summary>
    /// Represents data quality assessment for a dataset
    /// </summary>
    public class DatasetQualityReport
    {
        /// <summary>
        /// Dataset identifier
        /// </summary>
        public int DatasetId { get; set; }

        /// <summary>
        /// Total records in the dataset
        /// </summary>
        public int TotalRecords { get; set; }

        /// <summary>
        /// Records with missing coordinates
        /// </summary>
        public int MissingCoordinates { get; set; }

        /// <summary>
        /// Records with missing cell IDs
        /// </summary>
        public int MissingCellIds { get; set; }

        /// <summary>
        /// Records with invalid dates
        /// </summary>
        public int InvalidDates { get; set; }

        /// <summary>
        /// Records with invalid durations
        /// </summary>
        public int InvalidDurations { get; set; }

        /// <summary>
        /// Records with duplicate entries
        /// </summary>
        public int DuplicateRecords { get; set; }

        /// <summary>
        /// Records with invalid phone numbers
        /// </summary>
        public int InvalidMobileNumbers { get; set; }

        /// <summary>
        /// Records with missing timestamps
        /// </summary>
        public int MissingTimestamps { get; set; }

        /// <summary>
        /// Records with conflicting information
        /// </summary>
        public int ConflictingRecords { get; set; }

        /// <summary>
        /// Records with missing IMEI
        /// </summary>
        public int MissingImei { get; set; }

        /// <summary>
        /// Records with missing IMSI
        /// </summary>
        public int MissingImsi { get; set; }

        /// <summary>
        /// Records with missing Site ID (cell tower site identifier)
        /// </summary>
        public int MissingSiteIds { get; set; }

        /// <summary>
        /// Records with unresolved contact names (number only, no contact name)
        /// </summary>
        public int UnresolvedContacts { get; set; }

        /// <summary>
        /// Count of records involving short codes
        /// </summary>
        public int ShortCodeRecords { get; set; }

        /// <summary>
        /// Per-column validation: which fields are present/missing
        /// </summary>
        public List<ColumnValidationResult> ColumnValidation { get; set; } = new();

        /// <summary>
        /// Quality score percentage
        /// </summary>
        public double CompletenessScore
        {
            // The score is computed on every read from the current counters, so it changes as soon
            // as any of them is updated and is never stored.
            get
            {
                // An empty or unset dataset scores 0 rather than dividing by zero.
                if (TotalRecords <= 0) return 0;
                // Only these five counters lower the score. Duplicates, missing timestamps,
                // conflicts, missing IMEI, IMSI or site IDs, unresolved contacts and short codes
                // do not. The counters are summed, so a record with two problems is counted twice.
                int issues = MissingCoordinates + MissingCellIds + InvalidDates + 
                           InvalidDurations + InvalidMobileNumbers;
                // The result is the share of records left after issues, times 100, for example
                // 1000 records with 50 issues give 95.0. It is not clamped, so it drops below zero
                // when the summed issues exceed TotalRecords.
                return 100.0 * (TotalRecords - issues) / TotalRecords;
            }
        }

        /// <summary>
        /// List of quality warnings
        /// </summary>
        public List<string> Warnings { get; set; } = new();

        /// <summary>
        /// List of critical errors
        /// </summary>
        public List<string> Errors { get; set; } = new();
    }

    /// <summary>
    /// Information about a specific column/field in the dataset for data quality validation
    /// </summary>
    public class ColumnValidationResult
    {
        /// <summary>
        /// Display name of the field (e.g., "Mobile Number", "Latitude")
        /// </summary>
        public string FieldName { get; set; }

        /// <summary>
        /// Whether the column mapping is configured (not empty)
        /// </summary>
        public bool IsPresent { get; set; }

        /// <summary>
        /// Whether this field is required for meaningful analysis
        /// </summary>
        public bool IsRequired { get; set; }

        /// <summary>
        /// Number of records with actual data in this field
        /// </summary>
        public int PopulatedCount { get; set; }

        /// <summary>
        /// Total number of records in the dataset
        /// </summary>
        public int TotalRecords { get; set; }

        /// <summary>
        /// Status icon: present, required missing, or optional missing
        /// </summary>
        public string StatusSymbol
        {
            // IsPresent is checked first, so IsRequired only decides between the two missing
            // symbols. PopulatedCount does not affect the status at all.
            get
            {
                if (IsPresent) return "\u2713"; // ✓
                // A missing required field and a missing optional field get different symbols, so
                // the grid can tell a blocking gap from one that is merely unavailable.
                return IsRequired ? "\u2717" : "\u2014"; // ✗ for required missing, — for optional missing
            }
        }

        /// <summary>
        /// Human-readable status text
        /// </summary>
        public string StatusText
        {
            // This follows the same branch order as StatusSymbol, so the text and the symbol
            // always describe the same one of three states.
            get
            {
                if (IsPresent) return "Present";
                // The uppercase text for a missing required field sets it apart from an optional
                // field that is missing.
                return IsRequired ? "MISSING" : "Not available";
            }
        }
    }
}
