/*
 * Holds the results of comparing several imported record datasets with one another.
 * CrossDatasetFindings is the container: one DatasetSummary per dataset, then lists of shared
 * IMEIs, shared contacts, direct contacts between subjects and shared cell sites, each finding
 * carrying the subjects involved, plus ComparisonTable as flat text rows for display. Each subject
 * entry copies DatasetId, FirNo and MobileNumber so it can be traced back to its dataset without a
 * lookup. All lists start empty, so a comparison that finds nothing gives empty sections rather
 * than nulls.
 */
using System;
using System.Collections.Generic;

namespace CallAnalysis
{
    public class DatasetSummary
    {
        public int DatasetId { get; set; }
        public string FirNo { get; set; }
        public string CdrName { get; set; }
        public string MobileNumber { get; set; }
        public string ProfileName { get; set; }
        public int RecordCount { get; set; }
        public int ContactCount { get; set; }
        public int ImeiCount { get; set; }
        public int CellSiteCount { get; set; }
    }

    public class ImeiSharing
    {
        public string Imei { get; set; }
        /// <summary>
        /// Here the whole DatasetSummary of each dataset that used this IMEI is stored, not a
        /// slimmer per-subject entry like SubjectActivity.
        /// </summary>
        public List<DatasetSummary> Subjects { get; set; } = new List<DatasetSummary>();
    }

    public class SharedContact
    {
        public string Contact { get; set; }
        public List<SubjectActivity> Subjects { get; set; } = new List<SubjectActivity>();
    }

    public class SubjectActivity
    {
        public int DatasetId { get; set; }
        public string FirNo { get; set; }
        public string SubjectLabel { get; set; }
        public string MobileNumber { get; set; }
        public int CallCount { get; set; }
        public int SmsCount { get; set; }
        /// <summary>
        /// Unlike ContactSummary, TotalActivity is a stored value and is not derived from CallCount
        /// and SmsCount, so whatever fills this object must set it.
        /// </summary>
        public int TotalActivity { get; set; }
    }

    public class DirectContact
    {
        public string SubjectA { get; set; }
        public string MobileA { get; set; }
        public string SubjectB { get; set; }
        public string MobileB { get; set; }
        public int CallCount { get; set; }
        public int SmsCount { get; set; }
        public int TotalActivity { get; set; }
        public DateTime FirstContact { get; set; }
        public DateTime LastContact { get; set; }
        /// <summary>
        /// As a long, this can hold summed durations beyond the int range.
        /// </summary>
        public long TotalDuration { get; set; }
    }

    public class SharedLocation
    {
        public string SiteId { get; set; }
        public string CellId { get; set; }
        /// <summary>
        /// The site id, or the cell id when the site id is blank (an empty site column reads as "").
        /// </summary>
        public string SiteOrCellId => string.IsNullOrWhiteSpace(SiteId) ? CellId : SiteId;
        /// <summary>
        /// The coordinates are nullable, so a site can be listed even when its position is unknown.
        /// </summary>
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public List<LocationSubject> Subjects { get; set; } = new List<LocationSubject>();
        public DateTime FirstSeen { get; set; }
        public DateTime LastSeen { get; set; }
    }

    public class LocationSubject
    {
        public int DatasetId { get; set; }
        public string FirNo { get; set; }
        public string SubjectLabel { get; set; }
        public string MobileNumber { get; set; }
        public int ActivityCount { get; set; }
    }

    public class ComparisonRow
    {
        public string FindingType { get; set; }
        public string SubjectA { get; set; }
        public string SubjectB { get; set; }
        public string Evidence { get; set; }
    }

    public class CrossDatasetFindings
    {
        public const string cautionText = "Shared IMEI, shared contacts, direct contact, or shared location can indicate that subjects are connected, used the same device, communicated with each other, or were recorded at the same location. None of these findings alone proves a relationship, identity, co-location, or event.";

        public List<DatasetSummary> PerDatasetSummaries { get; set; } = new List<DatasetSummary>();
        public List<ImeiSharing> SharedImeis { get; set; } = new List<ImeiSharing>();
        public List<SharedContact> SharedContacts { get; set; } = new List<SharedContact>();
        public List<DirectContact> DirectContacts { get; set; } = new List<DirectContact>();
        public List<SharedLocation> SharedLocations { get; set; } = new List<SharedLocation>();
        public List<ComparisonRow> ComparisonTable { get; set; } = new List<ComparisonRow>();
        /// <summary>
        /// Each new findings object copies its default text from VersionInfo.InterpretationWarning
        /// when it is created.
        /// </summary>
        public string InterpretationWarning { get; set; } = VersionInfo.InterpretationWarning;
    }
}
