/*
 * Literals of IncidentAnalyzer and LocationParser: messages, formats, SQL parameter names and the
 * column aliases that IncidentAnalyzer's queries select, each as that SQL writes it.
 */
namespace CdrAnalyzer.Helpers
{
    /// <summary>
    /// Messages for the incident checks, kept next to the short text shown when a value is not
    /// available.
    /// </summary>
    public static class EnglishLiteralCatalog
    {
        public const string IncidentIsRequired = "An incident is required.";
        public const string IncidentMustContainIncidentTimestamp = "The incident must contain an incident timestamp.";
        public const string NotAvailableLower = "n/a";
    }

    public static class AppLiterals
    {
        /// <summary>
        /// Year-first, zero-padded and 24-hour, so these strings sort in the same order as the
        /// times they hold.
        /// </summary>
        public const string DatabaseDateTimeFormat = "yyyy-MM-dd HH:mm:ss";
        /// <summary>
        /// Refers to the alias r, so it fits only queries that give the call-record table that
        /// alias.
        /// </summary>
        public const string IncidentRecordsSortOrder = "r.CallDateTime ASC";
        public const string SelectAll = "";
        public const string UnderscoreSeparator = "_";
    }

    /// <summary>
    /// Despite the class name, holds SQL parameter names, each with its leading @, and the column
    /// aliases that result readers look up by name.
    /// </summary>
    public static class LocalizationKeys
    {
        public const string FirId = "@FirId";
        public const string StartDate = "@StartDate";
        public const string EndDate = "@EndDate";
        public const string Start = "@Start";
        public const string End = "@End";
        public const string CellIdParameter = "@CellId";
        public const string SiteIdParameter = "@SiteId";
        public const string ImeiFilter = "@ImeiFilter";
        /// <summary>
        /// These two are prefixes rather than whole names, so they are completed before being
        /// bound.
        /// </summary>
        public const string MobileNumberParamPrefix = "@Mobile";
        public const string FilterNumberParamNamePrefix = "@FilterNumber";
        public const string CommaSeparator = ", ";
        public const string FilterTablePrefix = "";
        /// <summary>
        /// Placed on both sides of a value, the SQL LIKE wildcard matches that value anywhere in a
        /// column.
        /// </summary>
        public const string FilterWildcardWrapper = "%";
        /// <summary>
        /// From here down, each alias must match the query's AS text exactly, or the column lookup
        /// fails.
        /// </summary>
        public const string CallCount = "CallCount";
        public const string CellId = "CellId";
        public const string SiteId = "SiteId";
        public const string DistinctCellCount = "DistinctCellCount";
        public const string FirstObserved = "FirstObserved";
        public const string LastObserved = "LastObserved";
        public const string FirstSeen = "FirstSeen";
        public const string LastSeen = "LastSeen";
        public const string Latitude = "Latitude";
        public const string Longitude = "Longitude";
        public const string ObservationCount = "ObservationCount";
        public const string OverlapsIncidentWindow = "OverlapsIncidentWindow";
        public const string RecordCount = "RecordCount";
        public const string SmsCount = "SmsCount";
        public const string TotalDuration = "TotalDuration";
        public const string TotalRecords = "TotalRecords";
    }
}
