/*
 * Holds the per-number results of one analysis run. ContactSummary keeps four raw call and SMS
 * counters for a number and derives its totals and formatted dates each time they are read.
 * AnalysisReport gathers the number summary, contacts, towers, devices, bursts, insights and
 * data-quality results into one object. Every list starts empty rather than null, so any section
 * can be enumerated even if it was never filled; Summary, Insights, DataQuality and
 * AfterIncidentNewContactsReference stay null until set.
 */
using System;
using System.Collections.Generic;
using CallRecords;

namespace CallAnalysis
{
    public class ContactSummary
    {
        public string ContactNumber { get; set; }
        public DateTime FirstContactAfterIncident { get; set; }
        public DateTime LastContact { get; set; }
        public int IncomingCount { get; set; }
        public int OutgoingCount { get; set; }
        public int IncomingSmsCount { get; set; }
        public int OutgoingSmsCount { get; set; }
        /// <summary>
        /// The totals are computed from the counters on every read, so they can't drift from them;
        /// for example, 2 incoming and 3 outgoing calls plus 1 incoming SMS give TotalCalls 5,
        /// TotalIncoming 3 and TotalActivity 6.
        /// </summary>
        public int TotalCalls => IncomingCount + OutgoingCount;
        public int TotalSms => IncomingSmsCount + OutgoingSmsCount;
        public int TotalIncoming => IncomingCount + IncomingSmsCount;
        public int TotalOutgoing => OutgoingCount + OutgoingSmsCount;
        public int TotalActivity => TotalCalls + TotalSms;
        /// <summary>
        /// Both formatted strings go through DateFormatter on each read, so a later change to the
        /// DateTime shows up at once.
        /// </summary>
        public string FirstContactAfterIncidentFormatted => DateFormatter.FormatDateTime(FirstContactAfterIncident);
        public string LastContactFormatted => DateFormatter.FormatDateTime(LastContact);
    }

    public class AnalysisReport
    {
        public NumberSummary Summary { get; set; }
        public List<ContactSummary2> Contacts { get; set; } = new List<ContactSummary2>();
        public List<CellSummary> Towers { get; set; } = new List<CellSummary>();
        public List<CellSummary> LocationWise { get; set; } = new List<CellSummary>();
        public List<ContactSummary> AfterIncidentNewContacts { get; set; } = new List<ContactSummary>();
        public DateTime? AfterIncidentNewContactsReference { get; set; }
        public List<DeviceSummary> ImeiSummary { get; set; } = new List<DeviceSummary>();
        public List<ImeiProfile> ImeiScan { get; set; } = new List<ImeiProfile>();
        public List<NumberSummary2> UnresolvedContacts { get; set; } = new List<NumberSummary2>();
        public List<ActivityWindow> BurstActivity { get; set; } = new List<ActivityWindow>();
        public ContactScoreReport Insights { get; set; }
        public DatasetQualityReport DataQuality { get; set; }
        public List<ColumnValidationResult> ColumnValidation { get; set; } = new List<ColumnValidationResult>();
    }
}
