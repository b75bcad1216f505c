/*
 * Holds the display models for device and IMEI correlation, special-number summaries, peak
 * activity windows and contact scoring. Analysis code sets the values, and these classes only add
 * formatted views. First and last seen dates go through DateFormatter.FormatDateTimeOrEmpty, while
 * window start and end go through FormatDateTime. DeviceSummary keeps its associated numbers, IMSI
 * values and cell sites each as one string, whereas ImeiProfile keeps its numbers as a list.
 * ContactScoreReport pairs a NumberSummary overview with a list of ContactScore rows. Collections
 * and note texts are set when an object is created, so a new object never starts with a null list.
 */
using System;
using System.Collections.Generic;
using App;
using CallRecords;

namespace CallAnalysis
{
    /// <summary>
    /// Represents device analysis based on IMEI/IMSI correlation
    /// </summary>
    public class DeviceSummary
    {
        /// <summary>
        /// Device IMEI (International Mobile Equipment Identity)
        /// </summary>
        public string Imei { get; set; }

        /// <summary>
        /// First seen date
        /// </summary>
        public DateTime FirstSeen { get; set; }

        /// <summary>
        /// Last seen date
        /// </summary>
        public DateTime LastSeen { get; set; }

        /// <summary>
        /// Total records associated with this device
        /// </summary>
        public int TotalRecords { get; set; }

        /// <summary>
        /// Associated mobile numbers
        /// </summary>
        public string AssociatedMobileNumbers { get; set; }

        /// <summary>
        /// Associated IMSI values
        /// </summary>
        public string AssociatedImsi { get; set; }

        /// <summary>
        /// Associated cell sites
        /// </summary>
        public string AssociatedCellSites { get; set; }

        /// <summary>
        /// First seen formatted date string
        /// </summary>
        public string FirstSeenFormatted => DateFormatter.FormatDateTimeOrEmpty(FirstSeen);

        /// <summary>
        /// Last seen formatted date string
        /// </summary>
        public string LastSeenFormatted => DateFormatter.FormatDateTimeOrEmpty(LastSeen);
    }

    /// <summary>
    /// Represents IMEI sharing analysis
    /// </summary>
    public class ImeiProfile
    {
        /// <summary>
        /// Device IMEI
        /// </summary>
        public string Imei { get; set; }

        /// <summary>
        /// Mobile numbers sharing this IMEI
        /// </summary>
        public List<string> MobileNumbers { get; set; } = new List<string>();

        /// <summary>
        /// Total records with this IMEI
        /// </summary>
        public int TotalRecords { get; set; }

        /// <summary>
        /// First seen date
        /// </summary>
        public DateTime FirstSeen { get; set; }

        /// <summary>
        /// Last seen date
        /// </summary>
        public DateTime LastSeen { get; set; }

        /// <summary>
        /// FirstSeen formatted date string
        /// </summary>
        public string FirstSeenFormatted => DateFormatter.FormatDateTimeOrEmpty(FirstSeen);

        /// <summary>
        /// LastSeen formatted date string
        /// </summary>
        public string LastSeenFormatted => DateFormatter.FormatDateTimeOrEmpty(LastSeen);

        /// <summary>
        /// Investigation note for this IMEI sharing finding
        /// </summary>
        public string Note { get; set; } = UiText.gab();
    }

    /// <summary>
    /// Represents special/sensitive numbers identified
    /// </summary>
    public class NumberSummary2
    {
        /// <summary>
        /// Phone number
        /// </summary>
        public string Number { get; set; }

        /// <summary>
        /// Category (Emergency, Short Code, Premium, International, etc.)
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// Total records
        /// </summary>
        public int RecordCount { get; set; }

        /// <summary>
        /// Call records
        /// </summary>
        public int CallCount { get; set; }

        /// <summary>
        /// SMS records
        /// </summary>
        public int SmsCount { get; set; }

        /// <summary>
        /// First seen date
        /// </summary>
        public DateTime FirstSeen { get; set; }

        /// <summary>
        /// Last seen date
        /// </summary>
        public DateTime LastSeen { get; set; }

        /// <summary>
        /// FirstSeen formatted date string
        /// </summary>
        public string FirstSeenFormatted => DateFormatter.FormatDateTimeOrEmpty(FirstSeen);

        /// <summary>
        /// LastSeen formatted date string
        /// </summary>
        public string LastSeenFormatted => DateFormatter.FormatDateTimeOrEmpty(LastSeen);
    }

    /// <summary>
    /// Represents peak activity analysis
    /// </summary>
    public class ActivityWindow
    {
        /// <summary>
        /// Start time
        /// </summary>
        public DateTime Start { get; set; }

        /// <summary>
        /// End time
        /// </summary>
        public DateTime End { get; set; }

        /// <summary>
        /// Calls within this period
        /// </summary>
        public int Calls { get; set; }

        /// <summary>
        /// SMS within this period
        /// </summary>
        public int SmsCount { get; set; }

        /// <summary>
        /// Total activity count
        /// </summary>
        public int TotalActivity { get; set; }

        /// <summary>
        /// Start time formatted
        /// </summary>
        public string StartFormatted => DateFormatter.FormatDateTime(Start);

        /// <summary>
        /// End time formatted
        /// </summary>
        public string EndFormatted => DateFormatter.FormatDateTime(End);

        /// <summary>
        /// Duration formatted string
        /// </summary>
        public string DurationFormatted
        {
            // The window length is computed on each read from Start and End. Nothing is stored, so
            // changing either bound changes the result straight away.
            get
            {
                // A window whose End is not after Start returns the UiText.eiv() text instead of a
                // zero or negative span. This includes a new object whose Start and End both still
                // hold the default DateTime value.
                if (End <= Start) return UiText.eiv();
                // Subtracting the two DateTime values gives a TimeSpan, for example Start 10:00
                // and End 12:30 on the same day give 2 hours 30 minutes.
                var duration = End - Start;
                // TimeSpan.ToString(string) applies the custom format returned by UiText.gac(). It
                // throws a FormatException if that string is not a valid TimeSpan format, so the
                // text must stay a valid TimeSpan format.
                return duration.ToString(UiText.gac());
            }
        }
    }

    /// <summary>
    /// Represents contact network analysis
    /// </summary>
    public class ContactScoreReport
    {
        /// <summary>
        /// Overview statistics
        /// </summary>
        public NumberSummary Overview { get; set; }

        /// <summary>
        /// Top contacts by network score
        /// </summary>
        public List<ContactScore> TopContactsByScore { get; set; } = new List<ContactScore>();

        /// <summary>
        /// Interpretation note for contact network analysis
        /// </summary>
        public string InterpretationNote { get; set; } = UiText.gad();
    }

    /// <summary>
    /// Represents contact network scoring
    /// </summary>
    public class ContactScore
    {
        /// <summary>
        /// Contact phone number
        /// </summary>
        public string ContactNumber { get; set; }

        /// <summary>
        /// Total activity count
        /// </summary>
        public int TotalActivity { get; set; }

        /// <summary>
        /// Activity score
        /// </summary>
        public double ActivityScore { get; set; }

        /// <summary>
        /// Incoming calls count
        /// </summary>
        public int IncomingCount { get; set; }

        /// <summary>
        /// Outgoing calls count
        /// </summary>
        public int OutgoingCount { get; set; }

        /// <summary>
        /// SMS count
        /// </summary>
        public int SmsCount { get; set; }

        /// <summary>
        /// Total duration seconds
        /// </summary>
        public long TotalDuration { get; set; }

        /// <summary>
        /// Last interaction date
        /// </summary>
        public DateTime LastInteraction { get; set; }

        /// <summary>
        /// Last interaction formatted date string
        /// </summary>
        public string LastInteractionFormatted => DateFormatter.FormatDateTimeOrEmpty(LastInteraction);
    }
}
