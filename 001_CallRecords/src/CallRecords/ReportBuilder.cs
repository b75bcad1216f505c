/*
 * Assembles case reports by combining the summary, contact, tower and site queries of the held
 * CallRecordStore with its own direct SQLite queries. Each loader here builds its SQL from UiText
 * fragments, binds the FirId, lets FilterSqlBuilder add the shared filters, and then opens a fresh
 * connection for that single query. While reading rows, each loader checks the cancellation token
 * at intervals. BuildImeiGroups works on LoadImeiRecords rows, and BuildContactInsights reuses
 * whatever summary and contacts its caller already holds. The only state shared between calls is
 * the store reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.Threading;
using App;
using CallAnalysis;
using Cdr;

namespace CallRecords
{
    /// <summary>
    /// IMEI, device behavior and related-contact insights.
    /// </summary>
    public class ReportBuilder
    {
        /// <summary>
        /// Used for the summary, contact, tower and site queries. The other loaders connect through
        /// CdrRepository instead.
        /// </summary>
        private readonly CallRecordStore store;

        /// <summary>
        /// Rejecting null here lets every later method use store without a check.
        /// </summary>
        public ReportBuilder(CallRecordStore store) => this.store = store ?? throw new ArgumentNullException(UiText.eiy());

        /// <summary>Download-friendly bundle of every summary type for one FIR.</summary>
        public AnalysisReport BuildReport(AnalysisParameters parameters)
        {
            // Both contacts and summary are passed into BuildContactInsights below, so they are
            // not fetched a second time.
            var contacts = store.GetContacts(parameters, 0, null, default);
            var summary = store.GetSummary(parameters, default);
            var towers = store.GetTowerUsage(parameters, false, default);
            var locationWise = store.GetSiteUsage(parameters, default);
            var dataQuality = new DataQualityReporter();
            // The initializers run their queries one after another. They all get the default
            // token, so a report build cannot be cancelled. ImeiSummary and ImeiScan each call
            // LoadImeiRecords, so the IMEI query runs twice.
            return new AnalysisReport
            {
                Summary = summary,
                Contacts = contacts,
                Towers = towers,
                LocationWise = locationWise,
                ImeiSummary = LoadImeiRecords(parameters, default),
                ImeiScan = BuildImeiGroups(parameters, default),
                UnresolvedContacts = LoadUnresolvedContacts(parameters, default),
                BurstActivity = LoadBurstActivity(parameters, 15, default),
                Insights = BuildContactInsights(parameters, summary, contacts, default),
                DataQuality = dataQuality.BuildReport(parameters),
                ColumnValidation = LoadColumnValidation(parameters, default)
            };
        }

        /// <summary>One row per distinct IMEI with first/last seen and associated counterparties.</summary>
        public List<DeviceSummary> LoadImeiRecords(AnalysisParameters parameters, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var results = new List<DeviceSummary>();
            var sqlParameters = new List<SQLiteParameter>();
            var sql = new System.Text.StringBuilder(UiText.eiz());
            sqlParameters.Add(new SQLiteParameter(UiText.ebj(), parameters.FirId));
            // Receives both the builder and the parameter list, so any clause it appends can bind
            // its own values. It must run before the closing fragment is appended.
            FilterSqlBuilder.AppendAllFilters(sql, sqlParameters, parameters, UiText.ebk());
            sql.Append(UiText.eja());
            // For a full analysis, a fragment followed by the number 500 is added after the
            // closing fragment.
            if (parameters.IsFullAnalysis)
                sql.Append(UiText.ecj() + 500.ToString());

            // The using declarations dispose the reader, the command and then the connection, in
            // that order, when the method returns.
            using var connection = CdrRepository.ConnectDefault();
            using var command = connection.CreateCommand();
            command.CommandText = sql.ToString();
            command.Parameters.AddRange(sqlParameters.ToArray());
            using var reader = command.ExecuteReader();
            int rowCount = 0;
            while (reader.Read())
            {
                // The test is true on rows 64, 128 and so on, so cancellation is checked only once
                // per 64 rows to keep the per-row cost low.
                if ((++rowCount & 63) == 0) cancellationToken.ThrowIfCancellationRequested();

                // A DBNull text column becomes an empty string through ToString. A DBNull count
                // makes Convert.ToInt32 throw.
                results.Add(new DeviceSummary
                {
                    Imei = reader[UiText.ejb()]?.ToString(),
                    FirstSeen = ParseDate(reader[UiText.ejc()]),
                    LastSeen = ParseDate(reader[UiText.ejd()]),
                    TotalRecords = Convert.ToInt32(reader[UiText.ebl()]),
                    AssociatedMobileNumbers = reader[UiText.eje()]?.ToString(),
                    AssociatedImsi = reader[UiText.ejf()]?.ToString(),
                    AssociatedCellSites = reader[UiText.ejg()]?.ToString()
                });
            }
            // The list is empty when no row matches.
            return results;
        }

        /// <summary>
        /// Devices paired with more than one mobile number or IMSI, with every paired value
        /// listed individually and a note saying which kind of change was seen.
        /// </summary>
        public List<ImeiProfile> BuildImeiGroups(AnalysisParameters parameters, CancellationToken cancellationToken = default) =>
            LoadImeiRecords(parameters, cancellationToken)
                .Select(device => new { Item = device, Mobiles = SplitDistinct(device.AssociatedMobileNumbers), Imsis = SplitDistinct(device.AssociatedImsi) })
                .Where(group => group.Mobiles.Count > 1 || group.Imsis.Count > 1)
                .Select(group => new ImeiProfile
                {
                    Imei = group.Item.Imei,
                    MobileNumbers = group.Mobiles.Count > 1 ? group.Mobiles : group.Imsis,
                    TotalRecords = group.Item.TotalRecords,
                    FirstSeen = group.Item.FirstSeen,
                    LastSeen = group.Item.LastSeen,
                    Note = group.Mobiles.Count > 1 ? UiText.gab() : UiText.hnx()
                })
                .ToList();

        /// <summary>
        /// Splits on comma, semicolon or pipe, trims each piece, drops blanks and removes
        /// case-insensitive duplicates while keeping the first spelling. For example, "98,
        /// 98;ab|AB" gives ["98", "ab"], and null or whitespace gives an empty list.
        /// BuildImeiGroups keeps a device only when this yields more than one number or IMSI.
        /// </summary>
        private static List<string> SplitDistinct(string values) =>
            string.IsNullOrWhiteSpace(values)
                ? new List<string>()
                : values.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(value => value.Trim()).Where(value => value.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>
        /// Unresolved counterparties, most records first.
        /// </summary>
        public List<NumberSummary2> LoadUnresolvedContacts(AnalysisParameters parameters, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var sqlParameters = new List<SQLiteParameter>();
            var sql = new System.Text.StringBuilder(UiText.ejh());
            sqlParameters.Add(new SQLiteParameter(UiText.ebj(), parameters.FirId));
            FilterSqlBuilder.AppendAllFilters(sql, sqlParameters, parameters, UiText.ebk());
            sql.Append(UiText.eji());

            // Rows are buffered as tuples before they are classified. Items 2 to 4 hold the
            // record, SMS and call counts, in the order the mapping below reads them.
            var rows = new List<(string, int, int, int, System.DateTime, System.DateTime)>();
            using var connection = CdrRepository.ConnectDefault();
            using var command = connection.CreateCommand();
            command.CommandText = sql.ToString();
            command.Parameters.AddRange(sqlParameters.ToArray());
            using var reader = command.ExecuteReader();
            int rowCount = 0;
            while (reader.Read())
            {
                if ((++rowCount & 63) == 0) cancellationToken.ThrowIfCancellationRequested();

                rows.Add((reader[UiText.eca()]?.ToString(), Convert.ToInt32(reader[UiText.ejj()]), Convert.ToInt32(reader[UiText.ebq()]),
                    Convert.ToInt32(reader[UiText.ejk()]), ParseDate(reader[UiText.ejc()]), ParseDate(reader[UiText.ejd()])));
            }
            // A blank number is shown as a placeholder label, but its Category comes from the raw
            // value. After mapping, rows of the excluded category are dropped. OrderByDescending
            // is stable, so contacts with equal counts keep the query's order.
            return rows.Select(row => new NumberSummary2
                {
                    Number = string.IsNullOrWhiteSpace(row.Item1) ? UiText.hny() : row.Item1,
                    Category = NumberNormalizer.ClassifyCode(row.Item1),
                    RecordCount = row.Item2,
                    SmsCount = row.Item3,
                    CallCount = row.Item4,
                    FirstSeen = row.Item5,
                    LastSeen = row.Item6
                })
                .Where(contact => contact.Category != UiText.ecm()).OrderByDescending(contact => contact.RecordCount).ToList();
        }

        /// <summary>
        /// Hourly activity windows: call, SMS and total volume per hour.
        /// </summary>
        public List<ActivityWindow> LoadBurstActivity(AnalysisParameters parameters, int threshold = 15, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var sqlParameters = new List<SQLiteParameter>();
            var sql = new System.Text.StringBuilder(UiText.ejl());
            sqlParameters.Add(new SQLiteParameter(UiText.ebj(), parameters.FirId));
            FilterSqlBuilder.AppendAllFilters(sql, sqlParameters, parameters, UiText.ebk());
            sql.Append(UiText.ejm());
            // Bound by name, so it can be added after the other parameters. BuildReport passes the
            // same value as the default.
            sqlParameters.Add(new SQLiteParameter(UiText.ejn(), threshold));

            var windows = new List<ActivityWindow>();
            using var connection = CdrRepository.ConnectDefault();
            using var command = connection.CreateCommand();
            command.CommandText = sql.ToString();
            command.Parameters.AddRange(sqlParameters.ToArray());
            using var reader = command.ExecuteReader();
            int rowCount = 0;
            while (reader.Read())
            {
                // With 31 as the mask, cancellation is checked every 32 rows.
                if ((++rowCount & 31) == 0) cancellationToken.ThrowIfCancellationRequested();

                // Slots shorter than 13 characters, or slots that fail the exact parse after the
                // suffix is added, are skipped without error. The null provider means the current
                // culture is used. Each kept window spans from start up to start plus one hour.
                var hourSlot = reader[UiText.ejo()]?.ToString();
                if (!string.IsNullOrWhiteSpace(hourSlot) && hourSlot.Length >= 13 &&
                    DateTime.TryParseExact(hourSlot + UiText.ejp(), UiText.dxy(), null,
                        System.Globalization.DateTimeStyles.None, out var start))
                    windows.Add(new ActivityWindow
                    {
                        Start = start,
                        End = start.AddHours(1),
                        Calls = Convert.ToInt32(reader[UiText.ejk()]),
                        SmsCount = Convert.ToInt32(reader[UiText.ebq()]),
                        TotalActivity = Convert.ToInt32(reader[UiText.ejq()])
                    });
            }
            return windows;
        }

        /// <summary>
        /// The score adds 2 per interaction, TotalDuration divided by 60, and 1.5 per SMS. It then
        /// adds a recency term, max(0.1, 1/log10(days+10)) times 10, where days is at least 1 and
        /// is taken as 365 when the last interaction is unknown. For example, 10 interactions, a
        /// duration of 600, 4 SMS and 90 days give 20 + 10 + 6 + 5 = 41.0. With days = 1 the
        /// recency term is about 9.6.
        /// </summary>
        public ContactScoreReport BuildContactInsights(AnalysisParameters parameters, NumberSummary summary = null, List<ContactSummary2> contacts = null, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Only arguments that are still null are fetched, using the caller's token. Contacts
            // fetched here use the argument 50, while BuildReport supplies its own list.
            summary ??= store.GetSummary(parameters, cancellationToken);
            contacts ??= store.GetContacts(parameters, 50, null, cancellationToken);

            // Recency is measured from the data's last activity rather than the clock, so older
            // cases are not all scored as stale. The current time is used only when that value is
            // the MinValue sentinel.
            var referenceTime = summary.LastActivity > DateTime.MinValue ? summary.LastActivity : DateTime.Now;

            // Keeps the 20 highest scores, and ties keep their input order.
            var top = contacts.Select(contact => new ContactScore
                {
                    ContactNumber = contact.ContactNumber,
                    TotalActivity = contact.TotalInteractions,
                    ActivityScore = Math.Round(contact.TotalInteractions * 2.0 + contact.TotalDuration / 60.0 + contact.SmsCount * 1.5 +
                        Math.Max(0.1, 1.0 / Math.Log10(
                            (contact.LastInteraction > DateTime.MinValue
                                ? Math.Max(1d, (referenceTime - contact.LastInteraction).TotalDays)
                                : 365d) + 10)) * 10, 1),
                    IncomingCount = contact.IncomingCount,
                    OutgoingCount = contact.OutgoingCount,
                    SmsCount = contact.SmsCount,
                    TotalDuration = contact.TotalDuration,
                    LastInteraction = contact.LastInteraction
                })
                .OrderByDescending(score => score.ActivityScore).Take(20).ToList();

            return new ContactScoreReport { Overview = summary, TopContactsByScore = top };
        }

        /// <summary>
        /// Populated-value counts for the checked columns.
        /// </summary>
        public List<ColumnValidationResult> LoadColumnValidation(AnalysisParameters parameters, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var results = new List<ColumnValidationResult>();
            var sqlParameters = new List<SQLiteParameter>();
            // The query is expected to return one aggregate row holding a total and one count per
            // checked column.
            var sql = new System.Text.StringBuilder(UiText.ejr());
            sqlParameters.Add(new SQLiteParameter(UiText.ebj(), parameters.FirId));
            FilterSqlBuilder.AppendAllFilters(sql, sqlParameters, parameters, UiText.ebk());

            // If no row comes back, total stays 0 and an empty list is returned.
            int total = 0;
            using var connection = CdrRepository.ConnectDefault();
            using var command = connection.CreateCommand();
            command.CommandText = sql.ToString();
            command.Parameters.AddRange(sqlParameters.ToArray());
            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                total = Convert.ToInt32(reader[UiText.ehw()]);
                // The local function captures reader and total. It reads the count column whose
                // name matches field, so the SQL must alias each count with that exact text. A
                // column counts as present only above 5% of total: with 200 records, 10 filled is
                // not enough and 11 is. A total of 0 is never present.
                void AddCheck(string field, bool required) {
                    var populated = Convert.ToInt32(reader[field]);
                    results.Add(new ColumnValidationResult { FieldName = field, IsRequired = required, PopulatedCount = populated, TotalRecords = total, IsPresent = total > 0 && populated > total * 0.05 });
                }

                // The second argument marks whether each column is required. This decides
                // IsRequired, but it does not change how IsPresent is computed.
                AddCheck(UiText.edy(), true); AddCheck(UiText.edx(), true); AddCheck(UiText.eea(), true);
                AddCheck(UiText.edz(), true); AddCheck(UiText.eeb(), false); AddCheck(UiText.eec(), true);
                AddCheck(UiText.ecz(), false); AddCheck(UiText.eda(), false);
                AddCheck(UiText.ejb(), false); // IMEI
                AddCheck(UiText.ejs(), false);
            }

            return results;
        }

        /// <summary>
        /// Null, DBNull and unparsable text all return DateTime.MinValue, because TryParse leaves
        /// its out value at default when it fails. Parsing uses the current culture.
        /// </summary>
        private static DateTime ParseDate(object value)
        {
            if (value == null || value == DBNull.Value)
                return DateTime.MinValue;
            DateTime.TryParse(value.ToString(), out var parsed);
            return parsed;
        }
    }
}
