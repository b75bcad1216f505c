/*
 * Defines the data shapes for call records and their bookkeeping. CallRecord holds one row's
 * canonical fields as strings plus free-form custom fields, and fieldPairs lists the property
 * names that the reflection-based get and set, ClearFields and Clone walk over. The same
 * CallRecord type also serves as a column mapping, with each property holding a source column
 * name: ToFieldMappings turns such a record into FieldMapping entries, and ImportProfile stores
 * one as Mapping. CaseDetails and DatasetInfo carry case and dataset metadata, with computed
 * display strings for dates, captions and the favourite mark.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CallAnalysis;
using Newtonsoft.Json;

namespace CallRecords
{
    public class CallRecord
    {
        /// <summary>
        /// Only Item1 of each pair is read by the methods here, and it is used as a property name
        /// for SetFieldValue and GetFieldValue. A property that has no pair is skipped by
        /// ClearFields and Clone. An Item1 that matches no property is silently ignored.
        /// </summary>
        public static readonly (string, string)[] fieldPairs =
        {
            (App.UiText.edx(), App.UiText.fyy()),
            (App.UiText.enh(), App.UiText.fyz()),
            (App.UiText.emx(), App.UiText.fza()),
            (App.UiText.esc(), App.UiText.fzb()),
            (App.UiText.esd(), App.UiText.fzc()),
            (App.UiText.ena(), App.UiText.fzd()),
            (App.UiText.edz(), App.UiText.elg()),
            (App.UiText.eeb(), App.UiText.eeb()),
            (App.UiText.ese(), App.UiText.fze()),
            (App.UiText.esf(), App.UiText.fzf()),
            (App.UiText.ejs(), App.UiText.elm()),
            (App.UiText.ejb(), App.UiText.ell()),
            (App.UiText.ecz(), App.UiText.elj()),
            (App.UiText.eda(), App.UiText.elk()),
            (App.UiText.edc(), App.UiText.fzg()),
            (App.UiText.edd(), App.UiText.edd()),
            (App.UiText.ede(), App.UiText.ede()),
            (App.UiText.edb(), App.UiText.edb()),
            (App.UiText.env(), App.UiText.fzh()),
            (App.UiText.eea(), App.UiText.eea()),
            (App.UiText.edn(), App.UiText.edn()),
            (App.UiText.esg(), App.UiText.fzi()),
            (App.UiText.esh(), App.UiText.fzj()),
        };

        // ---- Canonical fields ----
        public string CallDateTime { get; set; }
        public string CallEndDateTime { get; set; }
        public string AParty { get; set; }
        public string OriginatingParty { get; set; }
        public string DialedParty { get; set; }
        public string BParty { get; set; }
        public string CallType { get; set; }
        public string Duration { get; set; }
        public string DurationMinutes { get; set; }
        public string DurationSeconds { get; set; }
        public string Imsi { get; set; }
        public string Imei { get; set; }
        public string CellId { get; set; }
        public string SiteId { get; set; }
        public string Lac { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public string Location { get; set; }
        public string NetworkVolume { get; set; }
        public string Direction { get; set; }
        public string Operator { get; set; }
        public string Azimuth { get; set; }
        public string BeamWidth { get; set; }

        /// <summary>
        /// Starts as an empty dictionary rather than null. ToFieldMappings enumerates it without a
        /// null check, so setting it to null makes that method throw.
        /// </summary>
        public Dictionary<string, string> CustomFields { get; set; } = new Dictionary<string, string>();

        public string FormatName { get; set; }

        public string DetectedOperator { get; set; }

        /// <summary>
        /// The two JsonIgnore properties are left out when serialized with Newtonsoft.Json, so a
        /// deserialized record has an empty SourceHeaders list and a ConfidenceScore of 0.
        /// </summary>
        [JsonIgnore]
        public List<string> SourceHeaders { get; set; } = new List<string>();

        [JsonIgnore]
        public double ConfidenceScore { get; set; }

        public CallTypeRules Normalization { get; set; }

        /// <summary>
        /// Looks up a public instance property by exact, case-sensitive name. It returns null when
        /// no such property exists or when the value is not a string; for example,
        /// "ConfidenceScore" yields null through the as cast.
        /// </summary>
        public string GetFieldValue(string name)
        {
            return GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)?.GetValue(this) as string;
        }

        /// <summary>
        /// A name that is missing or read-only is ignored. A non-string property such as
        /// ConfidenceScore makes SetValue throw when it is given a string, so pass only names of
        /// string properties.
        /// </summary>
        public void SetFieldValue(string name, string value)
        {
            var p = GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (p != null && p.CanWrite) p.SetValue(this, value);
        }

        /// <summary>
        /// Only the fieldPairs properties and the custom fields are reset. FormatName,
        /// DetectedOperator, SourceHeaders, ConfidenceScore and Normalization keep their values.
        /// </summary>
        public void ClearFields()
        {
            foreach (var pair in fieldPairs)
                SetFieldValue(pair.Item1, null);
            // A new dictionary is assigned instead of clearing the old one, so anything still
            // holding the old dictionary keeps its entries.
            CustomFields = new Dictionary<string, string>();
        }

        /// <summary>
        /// The copy gets its own CustomFields and SourceHeaders collections, so changing those
        /// collections on the clone does not reach the original.
        /// </summary>
        public CallRecord Clone()
        {
            var copy = new CallRecord
            {
                FormatName = FormatName,
                DetectedOperator = DetectedOperator,
                ConfidenceScore = ConfidenceScore
            };
            foreach (var pair in fieldPairs)
                copy.SetFieldValue(pair.Item1, GetFieldValue(pair.Item1));
            if (CustomFields != null)
            {
                foreach (var kv in CustomFields)
                    copy.CustomFields[kv.Key] = kv.Value;
            }
            // When the source list is null or empty, the copy keeps its own new empty list, so
            // SourceHeaders is never null on a clone.
            if (SourceHeaders != null && SourceHeaders.Count > 0)
                copy.SourceHeaders = new List<string>(SourceHeaders);
            // A null Normalization stays null; otherwise the copy holds whatever CopyWithSources
            // returns.
            copy.Normalization = Normalization?.CopyWithSources();
            return copy;
        }
    }

    public class ImportProfile
    {
        public int ProfileId { get; set; }

        public string Name { get; set; }

        public Dictionary<string, List<string>> FieldMappings { get; set; } = new Dictionary<string, List<string>>();

        public CallRecord Mapping { get; set; }

        public string MappingJson { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime UpdatedAt { get; set; }

        public DateTime LastUsed { get; set; }

        public bool IsLastUsed { get; set; }

        public override string ToString()
        {
            return Name ?? App.UiText.dtb();
        }
    }

    public static class CallRecordMapping
    {
        /// <summary>
        /// Reads each property value as the name of a source column and pairs it with a target key,
        /// using the same keys in the same order as fieldPairs. Null or empty values are skipped,
        /// so only mapped fields appear. For example, a record with CallDateTime "Date", AParty ""
        /// and no custom fields yields one mapping. A null CustomFields makes the loop at the end
        /// throw.
        /// </summary>
        public static List<FieldMapping> ToFieldMappings(this CallRecord record)
        {
            var mappings = new List<FieldMapping>();

            void AddIfPresent(string target, string source)
            {
                if (!string.IsNullOrEmpty(source))
                    mappings.Add(new FieldMapping { TargetField = target, SourceColumn = source });
            }

            AddIfPresent(App.UiText.edx(), record.CallDateTime);
            AddIfPresent(App.UiText.enh(), record.CallEndDateTime);
            AddIfPresent(App.UiText.emx(), record.AParty);
            AddIfPresent(App.UiText.esc(), record.OriginatingParty);
            AddIfPresent(App.UiText.esd(), record.DialedParty);
            AddIfPresent(App.UiText.ena(), record.BParty);
            AddIfPresent(App.UiText.edz(), record.CallType);
            AddIfPresent(App.UiText.eeb(), record.Duration);
            AddIfPresent(App.UiText.ese(), record.DurationMinutes);
            AddIfPresent(App.UiText.esf(), record.DurationSeconds);
            AddIfPresent(App.UiText.ejs(), record.Imsi);
            AddIfPresent(App.UiText.ejb(), record.Imei);
            AddIfPresent(App.UiText.ecz(), record.CellId);
            AddIfPresent(App.UiText.eda(), record.SiteId);
            AddIfPresent(App.UiText.edc(), record.Lac);
            AddIfPresent(App.UiText.edd(), record.Latitude);
            AddIfPresent(App.UiText.ede(), record.Longitude);
            AddIfPresent(App.UiText.edb(), record.Location);
            AddIfPresent(App.UiText.env(), record.NetworkVolume);
            AddIfPresent(App.UiText.eea(), record.Direction);
            AddIfPresent(App.UiText.edn(), record.Operator);
            AddIfPresent(App.UiText.esg(), record.Azimuth);
            AddIfPresent(App.UiText.esh(), record.BeamWidth);
            // Each custom key becomes the target name as it stands, and these entries follow the
            // canonical ones in the dictionary's enumeration order.
            foreach (var kv in record.CustomFields)
                AddIfPresent(kv.Key, kv.Value);

            return mappings;
        }
    }

    public class CaseDetails
    {
        public const bool DefaultFlag = false;

        public int CaseId { get; set; }

        public string FirNo { get; set; }

        public DateTime? FirDated { get; set; }

        public DateTime? IncidentDateTime { get; set; }

        public string UnderSection { get; set; }

        public string PsName { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime UpdatedAt { get; set; }

        public string FirDatedFormatted
        {
            get
            {
                // A missing date gives a fixed string from UiText, while IncidentDateTimeFormatted
                // leaves the empty case to DateFormatter.
                if (!FirDated.HasValue) return App.UiText.eiv();
                return DateFormatter.FormatDateOnly(FirDated.Value);
            }
        }

        public string IncidentDateTimeFormatted
        {
            get { return DateFormatter.FormatNullableDateTimeOrEmpty(IncidentDateTime); }
        }
    }

    public class DatasetInfo
    {
        public int DatasetId { get; set; }

        public int FirId { get; set; }

        public int CaseId { get; set; }

        public string AccName { get; set; }

        public string OwnerName { get; set; }

        public string OwnerMobile { get; set; }

        public bool IsFavorite { get; set; }

        public string FileName { get; set; }

        public DateTime ImportDate { get; set; }

        public int RecordCount { get; set; }

        public string CreatedBy { get; set; }

        public int? ProfileId { get; set; }

        public string ProfileName { get; set; }

        public DateTime? IncidentDateTime { get; set; }

        public string FirNo { get; set; }

        public DateTime? FirDated { get; set; }

        public string UnderSection { get; set; }

        public string PsName { get; set; }

        public string CdrName
        {
            get
            {
                // OwnerName is used only when it has visible text. After that, AccName is used
                // whenever it is non-null, even if it is empty or whitespace. For example,
                // OwnerName " ", AccName "" and FileName "a.csv" give "".
                if (!string.IsNullOrWhiteSpace(OwnerName)) return OwnerName;
                return AccName ?? FileName;
            }
        }

        public string DisplayName
        {
            get { return CdrName; }
        }

        public string ListCaption
        {
            get
            {
                // Nulls are replaced by a fixed string before the whitespace checks, which then
                // choose the format. If both values are non-blank the result is mobile, separator,
                // name, so "98" and "Owner A" give "98" plus the separator plus "Owner A". If only
                // the mobile is non-blank, it is returned alone; otherwise the name is returned.
                string name = CdrName ?? App.UiText.dtb();
                string mobile = OwnerMobile ?? App.UiText.dtb();
                if (!string.IsNullOrWhiteSpace(mobile) && !string.IsNullOrWhiteSpace(name))
                    return mobile + App.UiText.fsq() + name;
                if (!string.IsNullOrWhiteSpace(mobile))
                    return mobile;
                return name ?? App.UiText.dtb();
            }
        }

        public string FavoriteGlyph
        {
            get
            {
                if (!IsFavorite) return App.UiText.fzk();
                return App.UiText.fzl();
            }
        }
    }
}
