/*
 * Works out which column of an imported call-record file holds each call field. ParseRecord
 * normalizes the header names and scores every built-in profile, then every custom profile, by the
 * share of its fields found among the headers. It keeps the best profile, or below 0.5 switches to
 * a fixed-order pattern scan scored 0.3. It then stores the original headers, names the operator
 * from header keywords, and runs a post-pass that overrides the party, direction and date columns
 * from fixed tokens. Custom profiles live in a list that SetFormats replaces and
 * AddOrReplaceFormat edits, and BuildFieldCoverage turns a finished mapping into per-field
 * presence entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CallAnalysis;

namespace CallRecords
{
    /// <summary>
    /// Column mapper that handles real-world telecom CDR formats
    /// </summary>
    public class CallRecordParser
    {
        // Standard column constants
        private const string CallDateTime = "CallDateTime";
        private const string CallEndDateTime = "CallEndDateTime";
        private const string AParty = "AParty";
        private const string BParty = "BParty";
        private const string CallType = "CallType";
        private const string Duration = "Duration";
        private const string Imsi = "Imsi";
        private const string Imei = "Imei";
        private const string CellId = "CellId";
        private const string SiteId = "SiteId";
        private const string Lac = "Lac";
        private const string Latitude = "Latitude";
        private const string Longitude = "Longitude";
        private const string Location = "Location";
        private const string NetworkVolume = "NetworkVolume";
        private const string Direction = "Direction";
        private const string Operator = "Operator";

        /// <summary>
        /// Column mapping that handles real CDR formats with special characters
        /// </summary>
        public CallRecord ParseRecord(List<string> headers)
        {
            // Each header becomes lower case, with every non-word character turned into an
            // underscore; e.g. "Call Date/Time" becomes "call_date_time". All matching below works
            // on these forms.
            var normalizedHeaders = headers.Select(NormalizeHeader).ToList();

            // Try built-in and custom formats first
            var result = TryKnownFormatMapping(normalizedHeaders);

            // Fall back to generic pattern matching
            if (result.ConfidenceScore < 0.5)
            {
                // A profile must find at least half of its fields to be kept; e.g. 5 of 11 fields
                // scores about 0.45 and drops to the generic scan, while 6 of 11 scores about 0.55
                // and stays. The generic result always replaces the profile result here, even if
                // it found fewer columns.
                result = TryGenericMapping(normalizedHeaders);
            }

            // Assigned after either mapping path, so both paths end with the headers as given
            // rather than their normalized forms.
            result.SourceHeaders = headers; // Keep original headers
            // Gets the original headers, since DetectOperator normalizes them itself; it needs the
            // finished result for its Operator and confidence fallbacks.
            result.DetectedOperator = DetectOperator(headers, result);
            // Runs last, so its token matches override what either mapping path chose for the
            // party, direction and date columns, and fill duration columns only where they are
            // still blank.
            ApplyVodafoneSpecialHandling(result, headers);
            return result;
        }

        /// <summary>
        /// Post-process special handling for party columns, direction, date and duration
        /// </summary>
        private static void ApplyVodafoneSpecialHandling(CallRecord result, List<string> headers)
        {
            // Null input leaves the result untouched.
            if (result == null || headers == null) return;

            // Re-evaluate A party/B party using specific tokens
            var aParty = GetHeaderByNormalizedNames(headers, "aparty");
            // A hit always overwrites the earlier mapping and a miss keeps it. Normalizing turns
            // "A Party" into "a_party", so only headers whose normalized text contains "aparty"
            // are caught here.
            if (!string.IsNullOrEmpty(aParty)) result.AParty = aParty;

            // "Party B" normalizes to "party_b", so both the joined and the separated spelling of
            // the B-party header are found by this search.
            var bParty = GetHeaderByNormalizedNames(headers, "bparty", "party_b");
            if (!string.IsNullOrEmpty(bParty)) result.BParty = bParty;

            // Direction detection
            var dirHeader = headers.FirstOrDefault(h => NormalizeHeader(h) == "d") ?? GetHeaderByNormalizedNames(headers, "direction");
            if (!string.IsNullOrEmpty(dirHeader)) result.Direction = dirHeader;

            // Call Date normalization
            var dateHeader = GetHeaderByNormalizedNames(headers, "date", "calldate");
            // Like the party and direction columns, the date column is replaced whenever any
            // header contains either token.
            if (!string.IsNullOrEmpty(dateHeader)) result.CallDateTime = dateHeader;

            // Duration and duration parts
            var durHeader = GetHeaderByNormalizedNames(headers, "duration", "dur");
            // Unlike the lines above, duration columns are only filled when the mapping left them
            // blank, so a duration already found by a profile or by the generic scan is kept.
            if (!string.IsNullOrEmpty(durHeader) && string.IsNullOrWhiteSpace(result.Duration)) result.Duration = durHeader;

            // Headers are scanned in file order and each one is tested against all tokens, so the
            // first matching header wins whichever token it matched.
            var durMin = GetHeaderByNormalizedNames(headers, "d_min", "d_min_", "duration_minutes");
            var durSec = GetHeaderByNormalizedNames(headers, "d_sec", "d_sec_", "duration_seconds");
            if (!string.IsNullOrEmpty(durMin) && string.IsNullOrWhiteSpace(result.DurationMinutes)) result.DurationMinutes = durMin;
            if (!string.IsNullOrEmpty(durSec) && string.IsNullOrWhiteSpace(result.DurationSeconds)) result.DurationSeconds = durSec;

            // If we have minutes+seconds and the mapped Duration is the total column, clear it
            if (!string.IsNullOrEmpty(durMin) && !string.IsNullOrEmpty(durSec) && string.Equals(result.Duration, "Duration", StringComparison.OrdinalIgnoreCase))
            {
                // With separate minute and second columns present, a Duration that is exactly the
                // header "Duration" is cleared; the test ignores case, so the normalized
                // "duration" counts too. E.g. headers "Duration", "D_Min" and "D_Sec" leave
                // Duration null and the two part columns set. A Duration set to any other header
                // is kept.
                result.Duration = null;
            }
        }

        /// <summary>
        /// Returns the first header in list order whose normalized form contains any of the given
        /// tokens, ignoring case, and gives back the header as passed in. Returns null when no
        /// header matches or the token list is empty.
        /// </summary>
        private static string? GetHeaderByNormalizedNames(List<string> headers, params string[] normalizedNames)
        {
            foreach (var h in headers)
            {
                var n = NormalizeHeader(h);
                foreach (var target in normalizedNames)
                {
                    if (string.Equals(n, target, StringComparison.OrdinalIgnoreCase) || n.Contains(target, StringComparison.OrdinalIgnoreCase))
                        return h;
                }
            }
            return null;
        }

        /// <summary>
        /// Detect telecom operator from headers and mapping results
        /// </summary>
        public string DetectOperator(List<string> headers, CallRecord? result = null)
        {
            // Null or empty header lists get "Unknown" without consulting result.
            if (headers == null || headers.Count == 0) return "Unknown";
            // Joining with spaces lets every rule search all headers at once. Because the text is
            // normalized and then upper-cased, the literal keywords below must be upper case, with
            // underscores for separators.
            var joined = string.Join(" ", headers.Select(NormalizeHeader)).ToUpperInvariant();

            // Prefer Idea when both Vodafone and Idea appear
            if (joined.Contains("VODAFONE"))
            {
                // The rules run in a fixed order and the first one that matches returns. This one
                // wins when both keywords appear, before any later rule is tried.
                if (joined.Contains("IDEA") || joined.Contains("VI_"))
                    return "Idea";
            }
            if (joined.Contains(App.UiText.ekk()) && joined.Contains(App.UiText.ekl()) && joined.Contains(App.UiText.ekm())) return "Idea";
            if (joined.Contains(App.UiText.ekn()) || joined.Contains(App.UiText.eko())) return "Idea";
            if (joined.Contains(App.UiText.ekp()) && joined.Contains(App.UiText.ekl())) return "Idea";
            // Single keyword tests: one header containing the word is enough to decide.
            if (joined.Contains("AIRTEL") || (joined.Contains("TCI_") && joined.Contains("A_PARTY"))) return "Airtel";
            if (joined.Contains("SAMPARK") || joined.Contains("TSP")) return App.UiText.ekw();
            if (joined.Contains("JIO") || joined.Contains("RELIANCE")) return "Jio";
            if (joined.Contains(App.UiText.ela()) && joined.Contains(App.UiText.elb()))
            {
                if (joined.Contains(App.UiText.elc()) || joined.Contains(App.UiText.ekm()))
                    return "Jio";
            }
            // Reached only when no keyword rule matched; a non-blank Operator on the mapping is
            // returned as is.
            if (result != null && !string.IsNullOrWhiteSpace(result.Operator)) return result.Operator;
            // The generic scan always scores 0.3, so a generic result without an Operator ends
            // here as "Generic". A profile result coming from ParseRecord scores 0.5 or more and
            // ends as "Unknown".
            if (result != null && result.ConfidenceScore < 0.4) return "Generic";
            return "Unknown";
        }

        /// <summary>
        /// Build field coverage list for the identified columns
        /// </summary>
        public List<ColumnValidationResult> BuildFieldCoverage(CallRecord result)
        {
            // A null result yields an empty list, not null.
            var coverage = new List<ColumnValidationResult>();
            if (result == null) return coverage;

            // Process each identified field
            AddFieldCoverage(App.UiText.ele(), result.AParty, isRequired: true);
            AddFieldCoverage(CallDateTime, result.CallDateTime, isRequired: true);
            AddFieldCoverage(Direction, result.Direction, isRequired: true);
            AddFieldCoverage(CallType, result.CallType, isRequired: false);
            // Prefer explicit minutes + seconds when available
            var hasMinSec = !string.IsNullOrWhiteSpace(result.DurationMinutes) || !string.IsNullOrWhiteSpace(result.DurationSeconds);
            AddFieldCoverage(Duration, hasMinSec ? $"{result.DurationMinutes}+{result.DurationSeconds}" : result.Duration, isRequired: false);
            AddFieldCoverage(BParty, result.BParty, isRequired: true);
            AddFieldCoverage(CellId, result.CellId, isRequired: false);
            AddFieldCoverage(SiteId, result.SiteId, isRequired: false);
            AddFieldCoverage(Imei, result.Imei, isRequired: false);
            AddFieldCoverage(Imsi, result.Imsi, isRequired: false);

            return coverage;

            // Records whether a column was mapped, not a data count: PopulatedCount is 1 or 0 and
            // TotalRecords is always 1, so every entry reads as one record that has or lacks the
            // field.
            void AddFieldCoverage(string fieldName, string? column, bool isRequired)
            {
                var present = !string.IsNullOrWhiteSpace(column);
                coverage.Add(new ColumnValidationResult
                {
                    FieldName = fieldName,
                    IsRequired = isRequired,
                    IsPresent = present,
                    PopulatedCount = present ? 1 : 0,
                    TotalRecords = 1
                });
            }
        }

        // =====================================================================
        // FORMAT MAPPINGS
        // =====================================================================

        private CallRecord TryKnownFormatMapping(List<string> normalizedHeaders)
        {
            // Starts at zero and the test below is strict greater-than, so a profile must match at
            // least one field to be chosen. On a tie the profile tried earlier keeps its place,
            // built-ins before custom ones, each in list order. If nothing matches, this empty
            // record comes back with no FormatName.
            var result = new CallRecord { ConfidenceScore = 0 };

            foreach (var format in _builtInFormats)
            {
                var formatResult = TryFormatMapping(format, normalizedHeaders);
                if (formatResult.ConfidenceScore > result.ConfidenceScore)
                {
                    result = formatResult;
                    // The winning profile's name is copied onto the result.
                    result.FormatName = format.Name;
                }
            }

            // Also check custom formats
            foreach (var format in _customFormats)
            {
                // Custom profiles compete on the same score, and one replaces the current best
                // only by scoring strictly higher.
                var formatResult = TryFormatMapping(format, normalizedHeaders);
                if (formatResult.ConfidenceScore > result.ConfidenceScore)
                {
                    result = formatResult;
                    result.FormatName = format.Name;
                }
            }

            return result;
        }

        /// <summary>
        /// Scores one profile: for each field entry it picks the first header matching any of that
        /// entry's patterns and stores the header in the CallRecord property named by the entry
        /// key.
        /// </summary>
        private CallRecord TryFormatMapping(ImportProfile format, List<string> normalizedHeaders)
        {
            var result = new CallRecord();
            int matchedFields = 0;
            
            foreach (var mapping in format.FieldMappings)
            {
                var fieldName = mapping.Key;
                var possibleHeaders = mapping.Value;
                
                // Look for headers that contain these patterns
                foreach (var header in normalizedHeaders)
                {
                    var headerText = NormalizeHeader(header);
                    // Matching works both ways: the header contains the lowercased pattern, or the
                    // header is whole words of it, so an empty or one-letter header does not match
                    // every pattern that holds it. Headers are never marked as used, so one header
                    // can fill several fields.
                    if (possibleHeaders.Any(p => headerText.Contains(p.ToLower()) || (headerText.Trim('_').Length > 0 && ("_" + NormalizeHeader(p) + "_").Contains("_" + headerText + "_"))))
                    {
                        // The entry key must be a CallRecord property name. A key with no such
                        // property sets nothing and is not counted, and the scan moves on to the
                        // next header.
                        var property = result.GetType().GetProperty(fieldName);
                        if (property != null)
                        {
                            property.SetValue(result, header);
                            matchedFields++;
                            // Stops at the first matching header, so earlier columns win.
                            break;
                        }
                    }
                }
            }

            // The score is matched entries over all entries; e.g. 9 of 17 gives about 0.53. An
            // empty FieldMappings gives 0/0, which as a double is NaN; NaN never compares greater,
            // so such a profile is never picked.
            var score = (double)matchedFields / format.FieldMappings.Count;
            result.ConfidenceScore = score;
            return result;
        }

        private CallRecord TryGenericMapping(List<string> normalizedHeaders)
        {
            // FormatName is fixed to "Generic" for this path.
            var result = new CallRecord { ConfidenceScore = 0, FormatName = "Generic" };
            
            // Apply basic pattern matching for common column types
            foreach (var header in normalizedHeaders)
            {
                // Normalizing again changes nothing, since the input is already lower case with
                // underscores. The else-if chain below gives each header to at most one field, the
                // first group whose pattern it contains. Most fields take the last matching
                // header, but the fallback A-party, minutes, seconds and LAC branches only fill a
                // blank field. When such a guard fails, the header falls through to the later
                // groups, and headers matching no group are kept in CustomFields under their own
                // name.
                var normalizedHeader = NormalizeHeader(header);
                
                // A-party patterns
                if (IsMatchingPattern(normalizedHeader, new List<string> { App.UiText.ehu() }))
                    result.AParty = header;

                else if (IsMatchingPattern(normalizedHeader, new List<string> { App.UiText.eln() }) && string.IsNullOrWhiteSpace(result.AParty))
                    result.AParty = header;
                    
                // B-party patterns  
                else if (IsMatchingPattern(normalizedHeader, new List<string> { App.UiText.elo(), App.UiText.elp(), App.UiText.elq(), App.UiText.ejt() }))
                    result.BParty = header;
                    
                // Date/Time patterns
                else if (IsMatchingPattern(normalizedHeader, new List<string> { App.UiText.elr(), App.UiText.els(), App.UiText.elt() }))
                    result.CallDateTime = header;
                    
                // End time patterns
                else if (IsMatchingPattern(normalizedHeader, new List<string> { App.UiText.elu(), App.UiText.elv() }))
                    result.CallEndDateTime = header;
                    
                // Duration patterns
                else if (IsMatchingPattern(normalizedHeader, new List<string> { App.UiText.elw(), App.UiText.elx(), App.UiText.ejy(), App.UiText.ejz() }))
                    result.Duration = header;

                // Duration minutes
                else if (IsMatchingPattern(normalizedHeader, new List<string> { App.UiText.eka(), App.UiText.ekb(), App.UiText.ekc() }) && string.IsNullOrWhiteSpace(result.DurationMinutes))
                    result.DurationMinutes = header;

                // Duration seconds
                else if (IsMatchingPattern(normalizedHeader, new List<string> { App.UiText.ekd(), App.UiText.eke(), App.UiText.ekf() }) && string.IsNullOrWhiteSpace(result.DurationSeconds))
                    result.DurationSeconds = header;
                    
                // IMSI patterns
                else if (IsMatchingPattern(normalizedHeader, new List<string> { App.UiText.ely() }))
                    result.Imsi = header;
                    
                // IMEI patterns
                else if (IsMatchingPattern(normalizedHeader, new List<string> { App.UiText.elz() }))
                    result.Imei = header;
                    
                // LAC patterns
                else if (IsMatchingPattern(normalizedHeader, new List<string> { "lac", "lac_id", "location_area_code" }) && result.Lac == null)
                    result.Lac = header;
                    
                // CellID 
                else if (IsMatchingPattern(normalizedHeader, new List<string> { App.UiText.emd(), App.UiText.eme() }))
                    result.CellId = header;
                    
                // SiteID
                else if (IsMatchingPattern(normalizedHeader, new List<string> { App.UiText.emf(), App.UiText.emg() }))
                    result.SiteId = header;
                    
                // Latitude
                else if (IsMatchingPattern(normalizedHeader, new List<string> { App.UiText.emh(), App.UiText.emi() }))
                    result.Latitude = header;
                    
                // Longitude
                else if (IsMatchingPattern(normalizedHeader, new List<string> { App.UiText.emj(), App.UiText.emk() }))
                    result.Longitude = header;
                    
                // Location
                else if (IsMatchingPattern(normalizedHeader, new List<string> { App.UiText.eml(), App.UiText.emm() }))
                    result.Location = header;
                    
                // Call Type
                else if (IsMatchingPattern(normalizedHeader, new List<string> { App.UiText.emn(), App.UiText.emo() }))
                    result.CallType = header;
                    
                // Network Volume
                else if (IsMatchingPattern(normalizedHeader, new List<string> { App.UiText.emp(), App.UiText.emq() }))
                    result.NetworkVolume = header;
                    
                // Direction
                else if (IsMatchingPattern(normalizedHeader, new List<string> { App.UiText.emr(), App.UiText.ems(), App.UiText.ejv() }))
                    result.Direction = header;
                    
                // Operator
                else if (IsMatchingPattern(normalizedHeader, new List<string> { App.UiText.emt(), App.UiText.emu() }))
                    result.Operator = header;

                else
                {
                    // Keep remaining columns as custom fields
                    result.CustomFields[header] = header;
                }
            }

            // This score is fixed regardless of how many columns matched, and it stays below both
            // the 0.5 profile threshold and the 0.4 cut in DetectOperator.
            result.ConfidenceScore = 0.3; // Generic mapping gets lower confidence
            
            // Run special handling post-process
            ApplyVodafoneSpecialHandling(result, normalizedHeaders);
            
            // The special-handling pass has run here on the normalized headers, and ParseRecord
            // runs it again on the original ones. The party, direction and date columns it
            // overrides therefore end up holding the original header text.
            return result;
        }

        /// <summary>
        /// Uses ordinal, case-sensitive containment; headers arrive lower case, so only lower-case
        /// patterns can match.
        /// </summary>
        private bool IsMatchingPattern(string header, List<string> patterns)
        {
            return patterns.Any(pattern => header.Contains(pattern));
        }

        /// <summary>
        /// Normalize header names by removing special characters and standardizing case
        /// </summary>
        private static string NormalizeHeader(string header)
        {
            // Remove special characters and normalize case
            return Regex.Replace(header, @"[^\w]", "_").ToLower();
        }

        /// <summary>
        /// Replaces the whole custom list: a null argument leaves it empty, and null profiles or
        /// ones with a blank Name are dropped.
        /// </summary>
        public void SetFormats(IEnumerable<ImportProfile> formats)
        {
            _customFormats = formats?.Where(f => f != null && !string.IsNullOrWhiteSpace(f.Name)).Select(CloneFormat).ToList() ?? new List<ImportProfile>();
        }

        /// <summary>
        /// Copies the profile's fields into a new object, but FieldMappings is the same dictionary
        /// instance, so changes to a source's mappings show in the copy. A null FieldMappings
        /// becomes an empty one, which scores NaN and is never chosen.
        /// </summary>
        private static ImportProfile CloneFormat(ImportProfile source)
        {
            return new ImportProfile
            {
                ProfileId = source.ProfileId,
                Name = source.Name,
                FieldMappings = source.FieldMappings ?? new Dictionary<string, List<string>>(),
                Mapping = source.Mapping,
                MappingJson = source.MappingJson,
                LastUsed = source.LastUsed
            };
        }

        /// <summary>
        /// Removes every custom profile with the same Name (exact, case-sensitive) and appends this
        /// one at the end, so it loses ties to profiles added earlier; built-ins are never
        /// replaced. The object itself is stored rather than a copy, and its LastUsed is set to the
        /// local time.
        /// </summary>
        public void AddOrReplaceFormat(ImportProfile format)
        {
            // replace existing entry with same name
            _customFormats.RemoveAll(f => f.Name == format.Name);
            _customFormats.Add(format);
            format.LastUsed = DateTime.Now;
        }

        /// <summary>
        /// Built-ins come first, in the same order TryKnownFormatMapping tries them; the list is
        /// new but holds the same profile objects.
        /// </summary>
        public List<ImportProfile> GetAllFormats() => _builtInFormats
            .Concat(_customFormats)
            .ToList();

        /// <summary>
        /// Built per parser instance, with keys and patterns taken from App.UiText. Order matters,
        /// since on equal scores the earlier profile wins.
        /// </summary>
        private readonly List<ImportProfile> _builtInFormats = new()
        {
            new ImportProfile
            {
                // The first two profiles have the same 17 keys with different pattern lists, while
                // the third has 11. Each match in the third is therefore worth more: 1/11 against
                // 1/17.
                Name = "Idea",
                FieldMappings = new Dictionary<string, List<string>>
                {
                    { App.UiText.emx(), new List<string> { App.UiText.eht(), App.UiText.ehu(), App.UiText.emy(), App.UiText.emx(), App.UiText.emz() } },
                    { App.UiText.ena(), new List<string> { App.UiText.ehn(), App.UiText.eho(), App.UiText.ena(), App.UiText.enb(), App.UiText.eli() } },
                    { App.UiText.edx(), new List<string> { App.UiText.enc(), App.UiText.end(), App.UiText.ene(), App.UiText.enf(), App.UiText.eng() } },
                    { App.UiText.enh(), new List<string> { App.UiText.eni(), App.UiText.enj(), App.UiText.enk() } },
                    { App.UiText.edz(), new List<string> { App.UiText.elc(), App.UiText.edz() } },
                    { App.UiText.eeb(), new List<string> { App.UiText.ekg(), App.UiText.enl(), App.UiText.eeb(), App.UiText.enm() } },
                    { App.UiText.ejs(), new List<string> { App.UiText.elm(), App.UiText.ejs() } },
                    { App.UiText.ejb(), new List<string> { App.UiText.ell(), App.UiText.ejb() } },
                    { App.UiText.ecz(), new List<string> { App.UiText.enn(), App.UiText.eno(), App.UiText.emd(), App.UiText.ecz() } },
                    { App.UiText.eda(), new List<string> { App.UiText.enp(), App.UiText.enq(), App.UiText.enr() } },
                    { App.UiText.edc(), new List<string> { App.UiText.ens(), App.UiText.ent(), App.UiText.edc() } },
                    { App.UiText.edd(), new List<string> { App.UiText.emh(), App.UiText.emi() } },
                    { App.UiText.ede(), new List<string> { App.UiText.emk(), App.UiText.emj() } },
                    { App.UiText.edb(), new List<string> { App.UiText.eml(), App.UiText.enu() } },
                    { App.UiText.env(), new List<string> { App.UiText.ekg(), App.UiText.env() } },
                    { App.UiText.eea(), new List<string> { App.UiText.enw(), App.UiText.ekn(), App.UiText.eea() } },
                    { App.UiText.edn(), new List<string> { App.UiText.edn(), App.UiText.enx() } }
                }
            },
            new ImportProfile
            {
                Name = "Vodafone Idea",
                FieldMappings = new Dictionary<string, List<string>>
                {
                    { App.UiText.emx(), new List<string> { App.UiText.eht(), App.UiText.ehu(), App.UiText.emy(), App.UiText.emz() } },
                    { App.UiText.ena(), new List<string> { App.UiText.ehn(), App.UiText.eho(), App.UiText.enb(), App.UiText.eli(), App.UiText.enz() } },
                    { App.UiText.edx(), new List<string> { App.UiText.enc(), App.UiText.ene(), App.UiText.eoa(), App.UiText.enf() } },
                    { App.UiText.enh(), new List<string> { App.UiText.eni(), App.UiText.enk(), App.UiText.eob() } },
                    { App.UiText.edz(), new List<string> { App.UiText.elc(), App.UiText.edz(), App.UiText.emn(), App.UiText.eoc() } },
                    { App.UiText.eeb(), new List<string> { App.UiText.ekg(), App.UiText.eeb(), App.UiText.enm(), App.UiText.elx() } },
                    { App.UiText.ejs(), new List<string> { App.UiText.elm(), App.UiText.ejs(), App.UiText.ely() } },
                    { App.UiText.ejb(), new List<string> { App.UiText.ell(), App.UiText.ejb(), App.UiText.elz() } },
                    { App.UiText.ecz(), new List<string> { App.UiText.ens(), App.UiText.eno(), App.UiText.emd(), App.UiText.ecz() } },
                    { App.UiText.eda(), new List<string> { App.UiText.enp(), App.UiText.enq(), App.UiText.enn(), App.UiText.enr() } },
                    { App.UiText.edc(), new List<string> { App.UiText.ent(), App.UiText.edc(), App.UiText.eod(), App.UiText.ema(), App.UiText.emb(), App.UiText.eoe() } },
                    { App.UiText.edd(), new List<string> { App.UiText.emh(), App.UiText.emi(), App.UiText.edd() } },
                    { App.UiText.ede(), new List<string> { App.UiText.emk(), App.UiText.ede(), App.UiText.emj() } },
                    { App.UiText.edb(), new List<string> { App.UiText.eml(), App.UiText.enu(), App.UiText.eof() } },
                    { App.UiText.env(), new List<string> { App.UiText.ekg(), App.UiText.env(), App.UiText.eog() } },
                    { App.UiText.eea(), new List<string> { App.UiText.enw(), App.UiText.ekn(), App.UiText.eea(), App.UiText.eoh() } },
                    { App.UiText.edn(), new List<string> { App.UiText.edn(), App.UiText.enx(), App.UiText.eoi() } }
                }
            },
            new ImportProfile
            {
                Name = App.UiText.eoj(),
                FieldMappings = new Dictionary<string, List<string>>
                {
                    { App.UiText.emx(), new List<string> { App.UiText.emy(), App.UiText.eht(), App.UiText.ehg() } },
                    { App.UiText.ena(), new List<string> { App.UiText.ena(), App.UiText.ehn() } },
                    { App.UiText.edx(), new List<string> { App.UiText.enf(), App.UiText.ene() } },
                    { App.UiText.eeb(), new List<string> { App.UiText.eeb() } },
                    { App.UiText.ecz(), new List<string> { App.UiText.emd(), App.UiText.eno() } },
                    { App.UiText.ejs(), new List<string> { App.UiText.ejs() } },
                    { App.UiText.ejb(), new List<string> { App.UiText.ejb() } },
                    { App.UiText.edb(), new List<string> { App.UiText.enu(), App.UiText.eml() } },
                    { App.UiText.edd(), new List<string> { App.UiText.edd() } },
                    { App.UiText.ede(), new List<string> { App.UiText.ede() } },
                    { App.UiText.eda(), new List<string> { App.UiText.enr() } }
                }
            }
        };

        /// <summary>
        /// Filled only through SetFormats and AddOrReplaceFormat, and always tried after every
        /// built-in.
        /// </summary>
        private List<ImportProfile> _customFormats = new();
    }
}
