/*
 * Holds the settings for an analysis in two shapes and converts between them. AnalysisParameters
 * is the run's own form, and CdrSearchRequest is the request form. FromParameters and ToParameters
 * copy the lists rather than share them, so editing one form never changes the other. The request
 * also writes a plain-text summary of itself. RecordFilter stands apart and only reports whether
 * any record narrowing is set. The label properties and BuildSummary read display text from
 * App.UiText, so their wording comes from there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CallRecords;

namespace CallAnalysis
{
    public class AnalysisParameters : ICloneable
    {
        public int FirId { get; set; }
        public string FirNo { get; set; }
        public string AccName { get; set; }
        public string PsName { get; set; }
        public List<int> DatasetIds { get; set; } = new List<int>();
        public List<string> DatasetNames { get; set; } = new List<string>();
        public List<string> MobileNumbers { get; set; } = new List<string>();
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public IncidentEvent Incident { get; set; }
        /// <summary>
        /// Both windows default to one hour here. The matching properties on CdrSearchRequest
        /// default to zero, so only a request built through FromParameters carries these defaults.
        /// </summary>
        public TimeSpan IncidentWindowBefore { get; set; } = TimeSpan.FromHours(1);
        public TimeSpan IncidentWindowAfter { get; set; } = TimeSpan.FromHours(1);
        /// <summary>
        /// The 1000 metre default matches CdrSearchRequest, so a round trip keeps it unless it is
        /// set.
        /// </summary>
        public double AnalyticalRadiusMeters { get; set; } = 1000;
        public string ImeiFilter { get; set; }
        public string ContactSearch { get; set; }
        public bool IsFullAnalysis { get; set; }
        public bool UseTempSelectedDatasets { get; set; }

        public string AnalysisModeLabel => IsFullAnalysis ? App.UiText.AnalysisModeFull : App.UiText.AnalysisModeTargeted;

        /// <summary>
        /// Full analysis returns the "all" text even when numbers are listed. A null or empty list
        /// gives the None text. Otherwise the numbers are comma-joined, so ["a","b"] gives "a, b".
        /// </summary>
        public string MobileScopeLabel
        {
            get
            {
                if (IsFullAnalysis) return App.UiText.MobileScopeAll;
                if (MobileNumbers == null || MobileNumbers.Count == 0) return App.UiText.None;
                return string.Join(", ", MobileNumbers);
            }
        }

        /// <summary>
        /// When only one end is set, the missing side shows the None text. For example, a start
        /// alone gives "&lt;start&gt; to &lt;None text&gt;".
        /// </summary>
        public string DateScopeLabel
        {
            get
            {
                if (IsFullAnalysis) return App.UiText.DateScopeAll;
                if (!StartDate.HasValue && !EndDate.HasValue) return App.UiText.None;
                var from = StartDate.HasValue ? DateFormatter.FormatDateTime(StartDate.Value) : App.UiText.None;
                var to = EndDate.HasValue ? DateFormatter.FormatDateTime(EndDate.Value) : App.UiText.None;
                return $"{from} to {to}";
            }
        }

        /// <summary>
        /// The three lists are copied, so changes to the clone's lists leave this instance's lists
        /// untouched. A null list stays null in the clone. Incident is assigned as is, not copied.
        /// </summary>
        public object Clone()
        {
            return new AnalysisParameters
            {
                FirId = FirId,
                FirNo = FirNo,
                AccName = AccName,
                PsName = PsName,
                DatasetIds = DatasetIds != null ? new List<int>(DatasetIds) : null,
                DatasetNames = DatasetNames != null ? new List<string>(DatasetNames) : null,
                MobileNumbers = MobileNumbers != null ? new List<string>(MobileNumbers) : null,
                StartDate = StartDate,
                EndDate = EndDate,
                Incident = Incident,
                IncidentWindowBefore = IncidentWindowBefore,
                IncidentWindowAfter = IncidentWindowAfter,
                AnalyticalRadiusMeters = AnalyticalRadiusMeters,
                ImeiFilter = ImeiFilter,
                ContactSearch = ContactSearch,
                IsFullAnalysis = IsFullAnalysis,
                UseTempSelectedDatasets = UseTempSelectedDatasets
            };
        }
    }

    /// <summary>
    /// HasFilters counts a whitespace-only ContactSearch as unset, so a filter with only "  " and
    /// no dates reports false.
    /// </summary>
    public class RecordFilter
    {
        public string ContactSearch { get; set; }
        public DateTime? RecordFrom { get; set; }
        public DateTime? RecordTo { get; set; }

        public bool HasFilters =>
            !string.IsNullOrWhiteSpace(ContactSearch) ||
            RecordFrom.HasValue ||
            RecordTo.HasValue;
    }

    public class CdrSearchRequest
    {
        public bool IsFullCdr { get; set; }

        public DateTime? FromDateTime { get; set; }
        public DateTime? ToDateTime { get; set; }

        public List<int> SelectedDatasetIds { get; set; } = new List<int>();
        public List<string> SelectedCdrNames { get; set; } = new List<string>();

        public List<string> MobileNumbers { get; set; } = new List<string>();
        public string ImeiFilter { get; set; }
        public string ContactSearch { get; set; }

        public IncidentEvent Incident { get; set; }

        public TimeSpan IncidentWindowBefore { get; set; }
        public TimeSpan IncidentWindowAfter { get; set; }

        public double AnalyticalRadiusMeters { get; set; } = 1000;

        public int FirId { get; set; }
        public string FirNo { get; set; }

        /// <summary>
        /// Returns null for null input. Null lists become new empty lists, so every list on the
        /// returned request is non-null. AccName, PsName and UseTempSelectedDatasets are not
        /// carried over.
        /// </summary>
        public static CdrSearchRequest FromParameters(AnalysisParameters p)
        {
            if (p == null) return null;
            return new CdrSearchRequest
            {
                IsFullCdr = p.IsFullAnalysis,
                FromDateTime = p.StartDate,
                ToDateTime = p.EndDate,
                SelectedDatasetIds = p.DatasetIds != null ? new List<int>(p.DatasetIds) : new List<int>(),
                SelectedCdrNames = p.DatasetNames != null ? new List<string>(p.DatasetNames) : new List<string>(),
                MobileNumbers = p.MobileNumbers != null ? new List<string>(p.MobileNumbers) : new List<string>(),
                ImeiFilter = p.ImeiFilter,
                ContactSearch = p.ContactSearch,
                Incident = p.Incident,
                IncidentWindowBefore = p.IncidentWindowBefore,
                IncidentWindowAfter = p.IncidentWindowAfter,
                AnalyticalRadiusMeters = p.AnalyticalRadiusMeters,
                FirId = p.FirId,
                FirNo = p.FirNo
            };
        }

        /// <summary>
        /// In full mode the dates, IMEI and contact filters are dropped to null. A full-mode round
        /// trip therefore loses them even if they were set. The lists are appended to the empty
        /// lists that AnalysisParameters creates, so they are copies, and null source lists leave
        /// them empty.
        /// </summary>
        public AnalysisParameters ToParameters()
        {
            var params_ = new AnalysisParameters
            {
                FirId = FirId,
                FirNo = FirNo,
                IsFullAnalysis = IsFullCdr,
                StartDate = IsFullCdr ? null : FromDateTime,
                EndDate = IsFullCdr ? null : ToDateTime,
                ImeiFilter = IsFullCdr ? null : ImeiFilter,
                ContactSearch = IsFullCdr ? null : ContactSearch,
                Incident = Incident,
                IncidentWindowBefore = IncidentWindowBefore,
                IncidentWindowAfter = IncidentWindowAfter,
                AnalyticalRadiusMeters = AnalyticalRadiusMeters
            };
            if (SelectedDatasetIds != null) params_.DatasetIds.AddRange(SelectedDatasetIds);
            if (SelectedCdrNames != null) params_.DatasetNames.AddRange(SelectedCdrNames);
            if (MobileNumbers != null) params_.MobileNumbers.AddRange(MobileNumbers);
            return params_;
        }

        /// <summary>
        /// Full mode writes two fixed lines in place of From and To. Dataset names are shown in
        /// preference to ids, and ids appear only when no names are listed. Mobiles appear only in
        /// targeted mode and are capped at six, so nine numbers give the first six plus " +3 more".
        /// A record count of 12345 prints with group separators, such as "12,345" under a culture
        /// that uses commas. TrimEnd drops the trailing newline that the last AppendLine leaves.
        /// </summary>
        public string BuildSummary(long? recordCount = null)
        {
            var lines = new System.Text.StringBuilder();
            lines.AppendLine(App.UiText.AnalysisParametersHeader);
            lines.AppendLine($"  Mode:    {(IsFullCdr ? App.UiText.AnalysisScopeFullCdrAll : App.UiText.AnalysisModeTargeted)}");
            if (IsFullCdr)
            {
                lines.AppendLine(App.UiText.AnalysisMobile);
                lines.AppendLine(App.UiText.AnalysisDate);
            }
            else
            {
                lines.AppendLine($"  From:    {DateFormatter.FormatNullableDateTimeOrEmpty(FromDateTime)}");
                lines.AppendLine($"  To:      {DateFormatter.FormatNullableDateTimeOrEmpty(ToDateTime)}");
            }
            if (SelectedCdrNames != null && SelectedCdrNames.Count > 0)
                lines.AppendLine($"  CDRs:    {string.Join(", ", SelectedCdrNames)}");
            else if (SelectedDatasetIds != null && SelectedDatasetIds.Count > 0)
                lines.AppendLine($"  CDRIDs:  {string.Join(", ", SelectedDatasetIds)}");
            if (!IsFullCdr && MobileNumbers != null && MobileNumbers.Count > 0)
            {
                var mobiles = string.Join(", ", MobileNumbers.Take(6));
                if (MobileNumbers.Count > 6) mobiles += $" +{MobileNumbers.Count - 6} more";
                lines.AppendLine($"  Mobiles: {mobiles}");
            }
            if (!string.IsNullOrWhiteSpace(ImeiFilter))
                lines.AppendLine($"  IMEI:    {ImeiFilter}");
            if (!string.IsNullOrWhiteSpace(ContactSearch))
                lines.AppendLine($"  Contact: {ContactSearch}");
            if (Incident != null)
                lines.AppendLine($"  Incident: {DateFormatter.FormatDateTime(Incident.EventDateTime)}");
            if (recordCount.HasValue)
                lines.AppendLine($"  Records: {recordCount.Value:N0}");
            return lines.ToString().TrimEnd();
        }
    }
}
