/*
 * Holds plain data objects for single records, per-contact summaries and per-cell summaries, with
 * read-only properties that turn the stored values into display text. Every derived property is
 * recomputed on each read, so it always matches the current raw fields. Dates go through
 * DateFormatter. Durations go through each class's own private FormatDuration, which joins numbers
 * with App.UiText pieces. No state is shared between instances.
 */
using System;

namespace CallRecords
{
    /// <summary>
    /// Call Data Record - represents a single call/SMS record.
    /// </summary>
    public class CallRecord2
    {
        public long RecordId { get; set; }
        public int DatasetId { get; set; }
        public int FirId { get; set; }
        public string FirNo { get; set; }
        
        // Core Call Fields
        public string MobileNumber { get; set; }
        public DateTime CallDateTime { get; set; }
        public string Direction { get; set; }
        public string CallType { get; set; }
        /// <summary>
        /// Whole seconds; FormatDuration splits this into larger units for DurationFormatted.
        /// </summary>
        public int Duration { get; set; } // Seconds
        public string OtherParty { get; set; }
        
        // Cell Tower Fields
        public string CellId { get; set; }
        public string SiteId { get; set; }
        public string Location { get; set; }
        public string Lac { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        
        // Device Fields
        public string Imei { get; set; }
        public string Imsi { get; set; }
        public string Operator { get; set; }
        
        // Azimuth Fields
        public double? Azimuth { get; set; }
        public double? BeamWidth { get; set; }
        public int? SectorId { get; set; }
        public int? SectorDigit { get; set; }
        public string SectorSource { get; set; }
        
        // Additional Fields
        public string CdrNew1 { get; set; }
        public string CdrNew2 { get; set; }
        public string CdrNew3 { get; set; }
        public string CdrNew4 { get; set; }
        public string CdrNew5 { get; set; }
        public string RawRecord { get; set; }
        
        // Metadata
        public DateTime ImportedAt { get; set; }
        public byte[] AccPic { get; set; }
        
        public string CallDateTimeFormatted => DateFormatter.FormatDateTime(CallDateTime);
        /// <summary>
        /// CallDate and CallTime both return the full formatted date-time string, the same value as
        /// CallDateTimeFormatted.
        /// </summary>
        public string CallDate => CallDateTimeFormatted;
        public string CallTime => CallDateTimeFormatted;
        public string DurationFormatted => FormatDuration(Duration);
        public string DirectionIcon => GetDirectionIcon(Direction);
        /// <summary>
        /// Both coordinates must be present and non-zero, so a record with Latitude 0 and Longitude
        /// 77.2 reports no location.
        /// </summary>
        public bool HasLocation => Latitude.HasValue && Longitude.HasValue && Latitude != 0 && Longitude != 0;
        
        /// <summary>
        /// Uses integer division and remainders: 45 gives "45" + ezf(); 3725 gives 3725/3600 = 1,
        /// (3725 % 3600)/60 = 2 and 3725 % 60 = 5, so "1" + fzn() + "2" + fzm() + "5" + ezf(). Any
        /// value below 60, including a negative one, takes the first branch.
        /// </summary>
        private static string FormatDuration(int seconds)
        {
            if (seconds < 60)
                return $"{seconds}{App.UiText.ezf()}";
            if (seconds < 3600)
                return $"{seconds / 60}{App.UiText.fzm()}{seconds % 60}{App.UiText.ezf()}";
            return $"{seconds / 3600}{App.UiText.fzn()}{(seconds % 3600) / 60}{App.UiText.fzm()}{seconds % 60}{App.UiText.ezf()}";
        }
        
        /// <summary>
        /// Lower-cases the direction with invariant culture and tests for substrings in a fixed
        /// order, so the first match wins when a direction contains more than one. Null, empty or
        /// unmatched input returns dtb().
        /// </summary>
        private static string GetDirectionIcon(string direction)
        {
            if (string.IsNullOrEmpty(direction))
                return App.UiText.dtb();
            var lower = direction.ToLowerInvariant();
            if (lower.Contains(App.UiText.egh()))
                return App.UiText.fzo();
            if (lower.Contains(App.UiText.egu()))
                return App.UiText.fzp();
            if (lower.Contains(App.UiText.ffq()))
                return App.UiText.fzq();
            return App.UiText.dtb();
        }
    }
    
    /// <summary>
    /// Contact Summary Data Transfer Object
    /// </summary>
    public class ContactSummary2
    {
        public string ContactNumber { get; set; }
        public int TotalInteractions { get; set; }
        public int IncomingCount { get; set; }
        public int OutgoingCount { get; set; }
        public int IncomingSmsCount { get; set; }
        public int OutgoingSmsCount { get; set; }
        public int SmsCount { get; set; }
        public long TotalDuration { get; set; }
        public double AverageDuration { get; set; }
        public DateTime FirstInteraction { get; set; }
        public DateTime LastInteraction { get; set; }
        public int UniqueCellSites { get; set; }
        
        /// <summary>
        /// Adds only the four directional counts, so TotalInteractions and SmsCount are not part of
        /// it; for example 3 + 2 + 1 + 0 gives 6.
        /// </summary>
        public int GrandTotal => IncomingCount + OutgoingCount + IncomingSmsCount + OutgoingSmsCount;
        public string TotalDurationFormatted => FormatDuration(TotalDuration);
        /// <summary>
        /// The cast truncates the fractional part, so an average of 95.8 becomes 95 and formats as
        /// "1" + fzm() + "35" + ezf().
        /// </summary>
        public string AverageDurationFormatted => FormatDuration((int)AverageDuration);
        public string FirstInteractionFormatted => DateFormatter.FormatDateTimeOrEmpty(FirstInteraction);
        public string LastInteractionFormatted => DateFormatter.FormatDateTimeOrEmpty(LastInteraction);
        
        /// <summary>
        /// Same unit split as the record formatter, but it takes a long so summed durations pass in
        /// without a cast.
        /// </summary>
        private static string FormatDuration(long seconds)
        {
            if (seconds < 60)
                return $"{seconds}{App.UiText.ezf()}";
            if (seconds < 3600)
                return $"{seconds / 60}{App.UiText.fzm()}{seconds % 60}{App.UiText.ezf()}";
            return $"{seconds / 3600}{App.UiText.fzn()}{(seconds % 3600) / 60}{App.UiText.fzm()}{seconds % 60}{App.UiText.ezf()}";
        }
    }
    
    /// <summary>
    /// Cell Site Summary Data Transfer Object
    /// </summary>
    public class CellSummary
    {
        public string CellId { get; set; }
        public string SiteId { get; set; }
        public string Location { get; set; }
        public string Lac { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public int ObservationCount { get; set; }
        public int IncomingCount { get; set; }
        public int OutgoingCount { get; set; }
        public int IncomingSmsCount { get; set; }
        public int OutgoingSmsCount { get; set; }
        public DateTime FirstObserved { get; set; }
        public DateTime LastObserved { get; set; }
        public long TotalDuration { get; set; }
        public int UniqueNumbers { get; set; }
        
        /// <summary>
        /// Unlike ContactSummary2, the total here is the observation count itself and not a sum of
        /// the directional counts.
        /// </summary>
        public int GrandTotal => ObservationCount;
        /// <summary>
        /// Same rule as the record check: a zero in either coordinate counts as having no
        /// coordinates.
        /// </summary>
        public bool HasCoordinates => Latitude.HasValue && Longitude.HasValue && Latitude != 0 && Longitude != 0;
        public string TotalDurationFormatted => FormatDuration(TotalDuration);
        public string FirstObservedFormatted => DateFormatter.FormatDateTimeOrEmpty(FirstObserved);
        public string LastObservedFormatted => DateFormatter.FormatDateTimeOrEmpty(LastObserved);
        
        // Azimuth fields
        public double? AzimuthDegrees { get; set; }
        public double? BeamWidthDegrees { get; set; }
        public bool AzimuthFromData { get; set; }
        public int? SectorId { get; set; }
        public int? SectorDigit { get; set; }
        public string SectorSource { get; set; }
        public string OperatorOrProfile { get; set; }
        
        /// <summary>
        /// Same arithmetic as the other summary formatter; a TotalDuration of 7200 gives "2" +
        /// fzn() + "0" + fzm() + "0" + ezf().
        /// </summary>
        private static string FormatDuration(long seconds)
        {
            if (seconds < 60)
                return $"{seconds}{App.UiText.ezf()}";
            if (seconds < 3600)
                return $"{seconds / 60}{App.UiText.fzm()}{seconds % 60}{App.UiText.ezf()}";
            return $"{seconds / 3600}{App.UiText.fzn()}{(seconds % 3600) / 60}{App.UiText.fzm()}{seconds % 60}{App.UiText.ezf()}";
        }
    }
}
