/*
 * Builds every investigator view of a case's call-detail records by running aggregate SQL against
 * the cdr_main table, optionally joined to cdr_location_data for tower names and positions. Each
 * public method follows the same path. It validates the selection, starts from a fixed query, lets
 * FilterSqlBuilder append the shared selection filters and their parameters, then runs the query
 * and maps rows into result objects or returns a DataTable. Typed views open their own connection
 * through CdrRepository.ConnectDefault. Export tables go through the injected repository's
 * RunQuery instead. Nothing is cached between calls, so each call reflects the database as it is
 * at that moment.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using System.Threading;
using CallAnalysis;
using Cdr;

namespace CallRecords
{
    /// <summary>
    /// Comprehensive CDR Analysis Service - Provides backend analysis logic for UI consumption
    /// </summary>
    public class CallRecordStore
    {
        /// <summary>
        /// Repository used only by the DataTable-returning methods through RunQuery; the typed
        /// views open their own connections through the static CdrRepository.ConnectDefault
        /// instead.
        /// </summary>
        private readonly CdrRepository _databaseManager;

        /// <summary>
        /// SQL fragment that picks the first non-blank trimmed value among Location, SiteId and
        /// CellId, else 'Unknown Location'; for example Location '  ' with SiteId ' S1 ' yields
        /// 'S1', because whitespace-only text counts as blank after TRIM.
        /// </summary>
        private const string TowerAwareLocationExpression = @"CASE
                WHEN TRIM(COALESCE(Location,'')) <> '' THEN TRIM(Location)
                WHEN TRIM(COALESCE(SiteId,'')) <> '' THEN TRIM(SiteId)
                WHEN TRIM(COALESCE(CellId,'')) <> '' THEN TRIM(CellId)
                ELSE 'Unknown Location'
            END";

        /// <summary>
        /// The repository is stored as given without a null check, so a null argument only fails
        /// when an export-table method calls RunQuery.
        /// </summary>
        public CallRecordStore(CdrRepository databaseManager)
        {
            _databaseManager = databaseManager;
        }

        /// <summary>
        /// Module 4.1: Basic Details & Activity Summary - Detailed Analysis
        /// </summary>
        public NumberSummary GetSummary(AnalysisParameters selection, CancellationToken cancellationToken = default)
        {
            // Every public view that validates input rejects a missing selection and any FirId of
            // zero or below before touching the database, so no query ever runs without a case
            // filter.
            if (selection == null)
                throw new ArgumentNullException(nameof(selection), App.UiText.SelectionRequired());

            if (selection.FirId <= 0)
                throw new ArgumentException("Valid FIR must be selected.", nameof(selection));

            cancellationToken.ThrowIfCancellationRequested();

            // Replacing a null list mutates the caller's selection object, so later calls on the
            // same instance see an empty list rather than null.
            if (selection.MobileNumbers == null)
                selection.MobileNumbers = new List<string>();

            var result = new NumberSummary();

            // The display label is the number itself only for exactly one number; zero numbers
            // yield "0 mobile numbers (combined)" and three yield "3 mobile numbers (combined)".
            if (selection.MobileNumbers.Count == 1)
            {
                result.MobileNumber = selection.MobileNumbers[0];
            }
            else
            {
                result.MobileNumber = $"{selection.MobileNumbers.Count} mobile numbers (combined)";
            }

            // Get comprehensive statistics
            var parameters = new List<SQLiteParameter>();
            // One pass over the filtered rows computes every headline figure with conditional
            // SUMs, so voice and SMS counts split by direction come from the same row set as the
            // distinct tower, site and contact counts.
            var query = new StringBuilder(@"
                SELECT 
                    COUNT(*) as TotalRecords,
                    SUM(CASE WHEN calltype = 'voice' AND Direction = 'Incoming' THEN 1 ELSE 0 END) as IncomingCalls,
                    SUM(CASE WHEN calltype = 'voice' AND Direction = 'Outgoing' THEN 1 ELSE 0 END) as OutgoingCalls,
                    SUM(CASE WHEN calltype = 'sms' AND Direction = 'Incoming' THEN 1 ELSE 0 END) as IncomingSmsCount,
                    SUM(CASE WHEN calltype = 'sms' AND Direction = 'Outgoing' THEN 1 ELSE 0 END) as OutgoingSmsCount,
                    SUM(CASE WHEN calltype = 'sms' THEN 1 ELSE 0 END) as SmsCount,
                    SUM(CASE WHEN calltype = 'voice' THEN Duration ELSE 0 END) as TotalDuration,
                    AVG(CASE WHEN calltype = 'voice' THEN Duration ELSE 0 END) as AverageDuration,
                    COUNT(DISTINCT otherparty) as UniqueContacts,
                    COUNT(DISTINCT CellId) as UniqueCellTowers,
                    COUNT(DISTINCT SiteId) as UniqueCellSites,
                    MIN(start_date_time) as FirstActivity,
                    MAX(start_date_time) as LastActivity
                FROM cdr_main 
                WHERE FirId = @firId");

            parameters.Add(new SQLiteParameter("@firId", selection.FirId));
            // The empty alias argument means the appended filters refer to unqualified cdr_main
            // columns, which matches this query having no joined table.
            FilterSqlBuilder.AppendAllFilters(query, parameters, selection, "");

            // Each of the three summary queries opens and disposes its own connection, so the
            // figures are read in separate statements rather than one snapshot.
            using (var conn = CdrRepository.ConnectDefault())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = query.ToString();
                cmd.Parameters.AddRange(parameters.ToArray());

                using (var reader = cmd.ExecuteReader())
                {
                    // An aggregate without GROUP BY always returns exactly one row, even when no
                    // records match; in that case COUNT gives 0 while SUM, AVG, MIN and MAX give
                    // NULL, which the DBNull checks below turn into 0.
                    if (reader.Read())
                    {
                        result.TotalRecords = Convert.ToInt32(reader["TotalRecords"]);
                        // A NULL SUM only happens when no rows matched, so mapping DBNull to 0
                        // keeps an empty case showing zeros instead of throwing in Convert.
                        result.IncomingCalls = reader["IncomingCalls"] == DBNull.Value ? 0 : Convert.ToInt32(reader["IncomingCalls"]);
                        result.OutgoingCalls = reader["OutgoingCalls"] == DBNull.Value ? 0 : Convert.ToInt32(reader["OutgoingCalls"]);
                        result.IncomingSmsCount = reader["IncomingSmsCount"] == DBNull.Value ? 0 : Convert.ToInt32(reader["IncomingSmsCount"]);
                        result.OutgoingSmsCount = reader["OutgoingSmsCount"] == DBNull.Value ? 0 : Convert.ToInt32(reader["OutgoingSmsCount"]);
                        result.SmsCount = reader["SmsCount"] == DBNull.Value ? 0 : Convert.ToInt32(reader["SmsCount"]);
                        result.TotalDuration = reader["TotalDuration"] == DBNull.Value ? 0 : Convert.ToInt64(reader["TotalDuration"]);
                        result.AverageDuration = reader["AverageDuration"] == DBNull.Value ? 0 : Convert.ToDouble(reader["AverageDuration"]);
                        result.UniqueContacts = reader["UniqueContacts"] == DBNull.Value ? 0 : Convert.ToInt32(reader["UniqueContacts"]);
                        result.UniqueCellTowers = reader["UniqueCellTowers"] == DBNull.Value ? 0 : Convert.ToInt32(reader["UniqueCellTowers"]);
                        result.UniqueCellSites = reader["UniqueCellSites"] == DBNull.Value ? 0 : Convert.ToInt32(reader["UniqueCellSites"]);
                        // MIN and MAX are NULL for an empty case, and ParseDateTimeOrDefault turns
                        // that into DateTime.MinValue.
                        result.FirstActivity = ParseDateTimeOrDefault(reader["FirstActivity"]);
                        result.LastActivity = ParseDateTimeOrDefault(reader["LastActivity"]);
                        // TotalCalls counts only voice rows whose Direction is exactly 'Incoming'
                        // or 'Outgoing'; SMS rows and voice rows with any other direction value
                        // are left out, so it can be less than TotalRecords.
                        result.TotalCalls = result.IncomingCalls + result.OutgoingCalls;
                    }
                }
            }

            // Get most contacted number
            var contactQuery = new StringBuilder(@"
                SELECT 
                    otherparty as ContactNumber,
                    COUNT(*) as InteractionCount
                FROM cdr_main 
                WHERE FirId = @firId AND otherparty IS NOT NULL AND otherparty != ''");

            // The contact query gets its own parameter list because an SQLiteParameter added to
            // one command's collection is kept separate from the list used for the previous
            // command.
            var contactParams = new List<SQLiteParameter>();
            contactParams.Add(new SQLiteParameter("@firId", selection.FirId));
            FilterSqlBuilder.AppendAllFilters(contactQuery, contactParams, selection, "");
            // Grouping by the other party and taking the top row after sorting by count gives the
            // busiest contact; when two contacts tie, SQLite picks either one, since no secondary
            // sort key is given.
            contactQuery.Append(@"
                GROUP BY otherparty 
                ORDER BY InteractionCount DESC 
                LIMIT 1");

            using (var conn = CdrRepository.ConnectDefault())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = contactQuery.ToString();
                cmd.Parameters.AddRange(contactParams.ToArray());

                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // If the case has no non-empty other-party values, no row is read and
                        // MostContactedNumber and its count keep their defaults.
                        result.MostContactedNumber = reader["ContactNumber"]?.ToString();
                        result.MostContactedCount = Convert.ToInt32(reader["InteractionCount"]);
                    }
                }
            }

            // Get most frequent cell tower & site. TOWER_KEY labels each tower by its site name,
            // else its site id, else its cell id, and the busiest key fills both fields.
            var frequencyQuery = new StringBuilder(@"
                SELECT 
                    TRIM(CASE WHEN sm.SiteName IS NOT NULL AND sm.SiteName != '' THEN sm.SiteName ELSE NULL END) as Location,
                    TRIM(m.CellId) as CellId,
                    m.SiteId as SiteId,
                    COALESCE(NULLIF(TRIM(sm.SiteName), ''), NULLIF(TRIM(m.SiteId), ''), NULLIF(TRIM(m.CellId), '')) as TOWER_KEY,
                    COUNT(*) as InteractionCount
FROM cdr_main m
LEFT JOIN cdr_location_data sm
    ON COALESCE(sm.SarCellId, '') = COALESCE(m.CellId, '')
    AND COALESCE(sm.SarSiteId, '') = COALESCE(m.SiteId, '')
    AND COALESCE(sm.OperatorCode, '') = COALESCE(m.OperatorCode, '')
                WHERE m.FirId = @firId AND (m.SiteName IS NOT NULL OR m.CellId IS NOT NULL)");

            // The preceding join wraps both sides in COALESCE so a NULL CellId, SiteId or
            // OperatorCode still matches a NULL or empty value in the location table, unlike a
            // plain equality join, where NULL never matches.
            var frequencyParams = new List<SQLiteParameter>();
            frequencyParams.Add(new SQLiteParameter("@firId", selection.FirId));
            FilterSqlBuilder.AppendAllFilters(frequencyQuery, frequencyParams, selection, "");
            // The grouping and LIMIT 1 are appended after the filters so that every filter
            // condition stays inside the WHERE clause.
            frequencyQuery.Append(@"
                GROUP BY TOWER_KEY
                ORDER BY InteractionCount DESC 
                LIMIT 1");

            using (var conn = CdrRepository.ConnectDefault())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = frequencyQuery.ToString();
                cmd.Parameters.AddRange(frequencyParams.ToArray());

                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        result.MostFrequentTower = reader["TOWER_KEY"]?.ToString();
                        result.MostFrequentTowerCount = Convert.ToInt32(reader["InteractionCount"]);
                        result.MostFrequentSite = reader["TOWER_KEY"]?.ToString();
                        result.MostFrequentSiteCount = Convert.ToInt32(reader["InteractionCount"]);
                    }
                }
            }

            // Fields for any of the three queries that produced no row keep their default values
            // on the returned summary.
            return result;
        }

        /// <summary>
        /// Get basic details for multiple mobile numbers separately
        /// </summary>
        public List<NumberSummary> GetSummaries(AnalysisParameters selection)
        {
            // Produces one independent summary per selected number instead of the combined figure,
            // running GetSummary's three queries once per number, so N numbers cost 3N queries.
            var results = new List<NumberSummary>();
            
            foreach (var mobile in selection.MobileNumbers)
            {
                // Cloning keeps the original selection untouched; each clone is narrowed to a
                // single number so GetSummary labels the result with that number.
                var mobileSelection = (AnalysisParameters)selection.Clone();
                mobileSelection.MobileNumbers = new List<string> { mobile };
                
                // Any validation failure in GetSummary, such as a non-positive FirId, surfaces on
                // the first number and stops the whole list.
                var basicDetails = GetSummary(mobileSelection);
                results.Add(basicDetails);
            }
            
            return results;
        }

        /// <summary>
        /// Module 4.2: Interacting Numbers - with all requested features
        /// </summary>
        public List<ContactSummary2> GetContacts(AnalysisParameters selection, int maxResults = 0, RecordFilter? viewOptions = null, CancellationToken cancellationToken = default)
        {
            // Same validation as the other views: a missing selection or non-positive FirId throws
            // before any query is built.
            if (selection == null)
                throw new ArgumentNullException(nameof(selection), App.UiText.SelectionRequired());

            if (selection.FirId <= 0)
                throw new ArgumentException("Valid FIR must be selected.", nameof(selection));

            cancellationToken.ThrowIfCancellationRequested();

            if (selection.MobileNumbers == null)
                selection.MobileNumbers = new List<string>();

            // The effective date window and a single number are worked out from both the selection
            // and the optional view options, and are applied separately from the general filters
            // below.
            FilterSqlBuilder.ResolveEffectiveRange(selection, viewOptions, out DateTime? startDate, out DateTime? endDate, out string mobileNumber);

            var results = new List<ContactSummary2>();
            var parameters = new List<SQLiteParameter>();
            var query = new StringBuilder(@"
                SELECT 
                    otherparty as ContactNumber,
                    COUNT(*) as TotalInteractions,
                    SUM(CASE WHEN calltype = 'voice' AND Direction = 'Incoming' THEN 1 ELSE 0 END) as IncomingCount,
                    SUM(CASE WHEN calltype = 'voice' AND Direction = 'Outgoing' THEN 1 ELSE 0 END) as OutgoingCount,
                    SUM(CASE WHEN calltype = 'sms' AND Direction = 'Incoming' THEN 1 ELSE 0 END) as IncomingSmsCount,
                    SUM(CASE WHEN calltype = 'sms' AND Direction = 'Outgoing' THEN 1 ELSE 0 END) as OutgoingSmsCount,
                    SUM(CASE WHEN calltype = 'sms' THEN 1 ELSE 0 END) as SmsCount,
                    SUM(CASE WHEN calltype = 'voice' THEN Duration ELSE 0 END) as TotalDuration,
                    AVG(CASE WHEN calltype = 'voice' THEN Duration ELSE 0 END) as AverageDuration,
                    MIN(start_date_time) as FirstInteraction,
                    MAX(start_date_time) as LastInteraction,
                    COUNT(DISTINCT SiteId) as UniqueCellSites
                FROM cdr_main 
                WHERE FirId = @firId AND otherparty IS NOT NULL AND otherparty != ''");

            parameters.Add(new SQLiteParameter("@firId", selection.FirId));
            // The general filters are appended with both flag arguments false. The date range and
            // number are then added by AppendDateParameters using the values resolved above, so
            // they are not supplied through two paths.
            FilterSqlBuilder.AppendFilterClauses(query, parameters, selection, "", false, false);
            // The column this number filter applies to is supplied by
            // App.UiText.ContactsFilterColumn rather than written inline in this query.
            FilterSqlBuilder.AppendDateParameters(query, parameters, "", startDate, endDate, mobileNumber, App.UiText.ContactsFilterColumn());
            query.Append(@"
                GROUP BY otherparty 
                ORDER BY TotalInteractions DESC");

            // A maxResults of zero or below means no explicit cap was asked for, so the list is
            // capped at 500 rows; a request for 50 yields LIMIT 50.
            var limit = maxResults > 0 ? maxResults : 500;
            // The limit is concatenated rather than bound, which stays limited to digits because
            // it is always formatted from an int.
            query.Append(@"
                LIMIT " + limit.ToString());

            using (var conn = CdrRepository.ConnectDefault())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = query.ToString();
                cmd.Parameters.AddRange(parameters.ToArray());

                using (var reader = cmd.ExecuteReader())
                {
                    var rowIndex = 0;
                    while (reader.Read())
                    {
                        // Masking with 0x3F makes the token check run on every 64th row, at rows
                        // 64, 128, 192 and so on, so cancellation is honoured during long reads
                        // without checking on every row.
                        if ((++rowIndex & 0x3F) == 0)
                            cancellationToken.ThrowIfCancellationRequested();

                        var incomingCount = reader["IncomingCount"] == DBNull.Value ? 0 : Convert.ToInt32(reader["IncomingCount"]);
                        var outgoingCount = reader["OutgoingCount"] == DBNull.Value ? 0 : Convert.ToInt32(reader["OutgoingCount"]);

                        var incomingSmsCount = reader["IncomingSmsCount"] == DBNull.Value ? 0 : Convert.ToInt32(reader["IncomingSmsCount"]);
                        var outgoingSmsCount = reader["OutgoingSmsCount"] == DBNull.Value ? 0 : Convert.ToInt32(reader["OutgoingSmsCount"]);
                        var smsCount = reader["SmsCount"] == DBNull.Value ? 0 : Convert.ToInt32(reader["SmsCount"]);

                        // When the combined SMS count is zero, the sum of the two directional SMS
                        // counts is used instead.
                        results.Add(new ContactSummary2
                        {
                            ContactNumber = reader["ContactNumber"]?.ToString(),
                            TotalInteractions = Convert.ToInt32(reader["TotalInteractions"]),
                            IncomingCount = incomingCount,
                            OutgoingCount = outgoingCount,
                            IncomingSmsCount = incomingSmsCount,
                            OutgoingSmsCount = outgoingSmsCount,
                            SmsCount = smsCount > 0 ? smsCount : (incomingSmsCount + outgoingSmsCount),
                            TotalDuration = reader["TotalDuration"] == DBNull.Value ? 0 : Convert.ToInt64(reader["TotalDuration"]),
                            AverageDuration = reader["AverageDuration"] == DBNull.Value ? 0 : Convert.ToDouble(reader["AverageDuration"]),
                            FirstInteraction = ParseDateTimeOrDefault(reader["FirstInteraction"]),
                            LastInteraction = ParseDateTimeOrDefault(reader["LastInteraction"]),
                            UniqueCellSites = reader["UniqueCellSites"] == DBNull.Value ? 0 : Convert.ToInt32(reader["UniqueCellSites"])
                        });
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Contacts seen from the incident time onwards
        /// </summary>
        public List<ContactSummary> GetContactsAfterIncident(AnalysisParameters selection, CancellationToken cancellationToken = default)
        {
            // A missing selection or non-positive FirId throws here, the same as the other views.
            if (selection == null)
                throw new ArgumentNullException(nameof(selection), App.UiText.SelectionRequired());

            if (selection.FirId <= 0)
                throw new ArgumentException("Valid FIR must be selected.", nameof(selection));

            // Without an incident on the selection there is no reference time, so an empty list is
            // returned before the cancellation check and before any query runs.
            if (selection.Incident == null)
                return new List<ContactSummary>();

            cancellationToken.ThrowIfCancellationRequested();

            if (selection.MobileNumbers == null)
                selection.MobileNumbers = new List<string>();

            var incidentTime = selection.Incident.EventDateTime;
            // The incident time is bound as text formatted with App.UiText.DateTimeFormat, not as
            // a DateTime value.
            var incidentText = incidentTime.ToString(App.UiText.DateTimeFormat());

            var results = new List<ContactSummary>();
            var parameters = new List<SQLiteParameter>();
            // The base query, its grouping and the incident-time parameter name all come from
            // App.UiText, so their SQL text and column names are not visible here.
            var query = new StringBuilder(App.UiText.ContactsAfterIncidentQuery());

            parameters.Add(new SQLiteParameter("@firId", selection.FirId));
            FilterSqlBuilder.AppendFilterClauses(query, parameters, selection, "", false, false);
            query.Append(App.UiText.ContactsAfterIncidentGrouping());
            // The incident parameter is added after the grouping text is appended; named SQLite
            // parameters bind by name, so their order in the list does not matter.
            parameters.Add(new SQLiteParameter(App.UiText.IncidentTimeParameter(), incidentText));

            using (var conn = CdrRepository.ConnectDefault())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = query.ToString();
                cmd.Parameters.AddRange(parameters.ToArray());

                using (var reader = cmd.ExecuteReader())
                {
                    var rowIndex = 0;
                    while (reader.Read())
                    {
                        if ((++rowIndex & 0x3F) == 0)
                            cancellationToken.ThrowIfCancellationRequested();

                        var incomingCount = reader["IncomingCount"] == DBNull.Value ? 0 : Convert.ToInt32(reader["IncomingCount"]);
                        var outgoingCount = reader["OutgoingCount"] == DBNull.Value ? 0 : Convert.ToInt32(reader["OutgoingCount"]);
                        var incomingSmsCount = reader["IncomingSmsCount"] == DBNull.Value ? 0 : Convert.ToInt32(reader["IncomingSmsCount"]);
                        var outgoingSmsCount = reader["OutgoingSmsCount"] == DBNull.Value ? 0 : Convert.ToInt32(reader["OutgoingSmsCount"]);

                        // The first-after-incident and last-contact column names are looked up
                        // through App.UiText so that they match the aliases used in the UiText
                        // query.
                        results.Add(new ContactSummary
                        {
                            ContactNumber = reader["ContactNumber"]?.ToString(),
                            FirstContactAfterIncident = ParseDateTimeOrDefault(reader[App.UiText.FirstContactAfterIncidentColumn()]),
                            LastContact = ParseDateTimeOrDefault(reader[App.UiText.LastContactColumn()]),
                            IncomingCount = incomingCount,
                            OutgoingCount = outgoingCount,
                            IncomingSmsCount = incomingSmsCount,
                            OutgoingSmsCount = outgoingSmsCount
                        });
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Module 4.3: Cell Sites Analysis
        /// </summary>
        public List<CellSummary> GetTowerUsage(AnalysisParameters selection, bool distinctLocations = false, CancellationToken cancellationToken = default)
        {
            // Aggregates activity per tower or site, enriching each row with sector and antenna
            // details when they can be found. A missing selection or non-positive FirId throws
            // here, as in the other views.
            if (selection == null)
                throw new ArgumentNullException(nameof(selection), App.UiText.SelectionRequired());

            if (selection.FirId <= 0)
                throw new ArgumentException("Valid FIR must be selected.", nameof(selection));

            cancellationToken.ThrowIfCancellationRequested();

            if (selection.MobileNumbers == null)
                selection.MobileNumbers = new List<string>();

            var results = new List<CellSummary>();
            var parameters = new List<SQLiteParameter>();
            // The inner query attaches a location name to each record, taking the mapped location
            // or, failing that, the site name. The outer query then aggregates those rows. The
            // join uses plain equality, so a record whose CellId, SiteId or OperatorCode is NULL
            // never picks up location data. The record's operator code is passed on; the sector,
            // profile and antenna columns that the reader looks up are selected as NULL, so the
            // sector is derived below from the operator code and the cell id.
            var query = new StringBuilder(@"
                SELECT 
                    location as Location,
                    CellId,
                    SiteId,
                    Lac,
                    Latitude,
                    Longitude,
                    COUNT(*) as ObservationCount,
                    SUM(CASE WHEN calltype = 'voice' AND Direction = 'Incoming' THEN 1 ELSE 0 END) as IncomingCount,
                    SUM(CASE WHEN calltype = 'voice' AND Direction = 'Outgoing' THEN 1 ELSE 0 END) as OutgoingCount,
                    SUM(CASE WHEN calltype = 'sms' AND Direction = 'Incoming' THEN 1 ELSE 0 END) as IncomingSmsCount,
                    SUM(CASE WHEN calltype = 'sms' AND Direction = 'Outgoing' THEN 1 ELSE 0 END) as OutgoingSmsCount,
                    MIN(start_date_time) as FirstObserved,
                    MAX(start_date_time) as LastObserved,
                    SUM(Duration) as TotalDuration,
                    COUNT(DISTINCT otherparty) as UniqueNumbers,
                    OperatorCode,
                    NULL as ProfileCode,
                    NULL as SectorId,
                    NULL as SectorDigit,
                    NULL as SectorSource,
                    NULL as AzimuthFromSarMapping,
                    NULL as BeamWidthDegrees
                FROM (
                    SELECT 
                        COALESCE(NULLIF(TRIM(sm.location), ''), NULLIF(TRIM(sm.SiteName), '')) as location,
                        TRIM(m.CellId) as CellId,
                        m.SiteId,
                        m.OperatorCode,
                        NULL as Lac,
                        NULL as Latitude,
                        NULL as Longitude,
                        m.start_date_time,
                        m.calltype,
                        m.Direction,
                        m.Duration,
                        m.otherparty
                    FROM cdr_main m
                    LEFT JOIN cdr_location_data sm ON sm.SarCellId = m.CellId AND sm.SarSiteId = m.SiteId AND sm.OperatorCode = m.OperatorCode
                    WHERE m.FirId = @firId AND (m.SiteId IS NOT NULL OR m.CellId IS NOT NULL)");

            // The filters are appended while the inner subquery is still open, so they narrow the
            // individual records before the outer query groups them.
            parameters.Add(new SQLiteParameter("@firId", selection.FirId));
            FilterSqlBuilder.AppendAllFilters(query, parameters, selection, "");

            // When only named locations are wanted, this extra condition keeps just the records
            // where the join produced a non-blank location or site name, dropping unmapped towers
            // entirely.
            if (distinctLocations)
                query.Append(@"
                    AND COALESCE(NULLIF(TRIM(sm.location), ''), NULLIF(TRIM(sm.SiteName), '')) IS NOT NULL");

            // Closing the subquery here is what makes it a derived table; any condition appended
            // after this line would apply to the outer query instead.
            query.Append(@"
                ) AS coreSites
                GROUP BY location, CellId, SiteId , Lac
                ORDER BY location ASC, ObservationCount DESC");

            // The tower list is always capped at 500 groups; unlike GetContacts, this cap cannot
            // be changed by the caller.
            query.Append(@"
                LIMIT " + 500.ToString());

            using (var conn = CdrRepository.ConnectDefault())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = query.ToString();
                cmd.Parameters.AddRange(parameters.ToArray());

                using (var reader = cmd.ExecuteReader())
                {
                    var rowIndex = 0;
                    while (reader.Read())
                    {
                        if ((++rowIndex & 0x3F) == 0)
                            cancellationToken.ThrowIfCancellationRequested();

                        // The OperatorOrProfile value comes from SectorParser.PickSectorSource,
                        // which receives the operator code and the profile code, with DBNull
                        // turned into null first.
                        var model = new CellSummary
                        {
                            CellId = reader["CellId"]?.ToString(),
                            SiteId = reader["SiteId"]?.ToString(),
                            Location = reader["Location"]?.ToString(),
                            Lac = reader["Lac"]?.ToString(),
                            Latitude = reader["Latitude"] == DBNull.Value ? (double?)null : Convert.ToDouble(reader["Latitude"]),
                            Longitude = reader["Longitude"] == DBNull.Value ? (double?)null : Convert.ToDouble(reader["Longitude"]),
                            ObservationCount = Convert.ToInt32(reader["ObservationCount"]),
                            IncomingCount = reader["IncomingCount"] == DBNull.Value ? 0 : Convert.ToInt32(reader["IncomingCount"]),
                            OutgoingCount = reader["OutgoingCount"] == DBNull.Value ? 0 : Convert.ToInt32(reader["OutgoingCount"]),
                            IncomingSmsCount = reader["IncomingSmsCount"] == DBNull.Value ? 0 : Convert.ToInt32(reader["IncomingSmsCount"]),
                            OutgoingSmsCount = reader["OutgoingSmsCount"] == DBNull.Value ? 0 : Convert.ToInt32(reader["OutgoingSmsCount"]),
                            FirstObserved = ParseDateTimeOrDefault(reader["FirstObserved"]),
                            LastObserved = ParseDateTimeOrDefault(reader["LastObserved"]),
                            TotalDuration = reader["TotalDuration"] == DBNull.Value ? 0 : Convert.ToInt64(reader["TotalDuration"]),
                            UniqueNumbers = reader["UniqueNumbers"] == DBNull.Value ? 0 : Convert.ToInt32(reader["UniqueNumbers"]),
                            SectorId = reader["SectorId"] == DBNull.Value ? (int?)null : Convert.ToInt32(reader["SectorId"]),
                            SectorDigit = reader["SectorDigit"] == DBNull.Value ? (int?)null : Convert.ToInt32(reader["SectorDigit"]),
                            SectorSource = reader["SectorSource"] == DBNull.Value ? null : reader["SectorSource"]?.ToString(),
                            OperatorOrProfile = SectorParser.PickSectorSource(reader["OperatorCode"] == DBNull.Value ? null : reader["OperatorCode"]?.ToString(), null, reader["ProfileCode"] == DBNull.Value ? null : reader["ProfileCode"]?.ToString())
                        };

                        // An azimuth taken from the mapping table also sets AzimuthFromData,
                        // marking the angle as read from data rather than left unset.
                        if (reader["AzimuthFromSarMapping"] != DBNull.Value)
                        {
                            model.AzimuthDegrees = Convert.ToDouble(reader["AzimuthFromSarMapping"]);
                            model.AzimuthFromData = true;
                        }
                        if (reader["BeamWidthDegrees"] != DBNull.Value)
                        {
                            model.BeamWidthDegrees = Convert.ToDouble(reader["BeamWidthDegrees"]);
                        }

                        // Only when no sector id came from the row is one derived by
                        // SectorParser.ParseSector from the operator or profile and the cell id. A
                        // resolved result fills id, digit and source together. An unresolved one
                        // only fills the source when none was already set, so an earlier source is
                        // never overwritten.
                        if (!model.SectorId.HasValue)
                        {
                            var sectorResolve = SectorParser.ParseSector(
                                model.OperatorOrProfile, model.CellId);
                            if (sectorResolve.IsResolved)
                            {
                                model.SectorId = sectorResolve.SectorId;
                                model.SectorDigit = sectorResolve.SectorDigit;
                                model.SectorSource = sectorResolve.SectorSource;
                            }
                            else if (string.IsNullOrWhiteSpace(model.SectorSource))
                            {
                                model.SectorSource = sectorResolve.SectorSource;
                            }
                        }

                        results.Add(model);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Cell site usage; rows without a location are labelled as unknown.
        /// </summary>
        public List<CellSummary> GetSiteUsage(
            AnalysisParameters selection,
            CancellationToken cancellationToken = default)
        {
            // Lists only tower activity that has no location text, grouping it by cell and site
            // and labelling each group as an unknown location. A missing selection or non-positive
            // FirId throws here.
            if (selection == null)
                throw new ArgumentNullException(nameof(selection), App.UiText.SelectionRequired());

            if (selection.FirId <= 0)
                throw new ArgumentException("Valid FIR must be selected.", nameof(selection));

            cancellationToken.ThrowIfCancellationRequested();

            if (selection.MobileNumbers == null)
                selection.MobileNumbers = new List<string>();

            var results = new List<CellSummary>();
            var parameters = new List<SQLiteParameter>();
            // Rows are kept only when Location is blank after trimming and at least one of CellId
            // or SiteId is non-blank. Whitespace-only identifiers count as missing through NULLIF
            // and TRIM, and durations here sum voice records only. The Lac, Latitude and
            // Longitude that the reader looks up are selected as NULL.
            var query = new StringBuilder(@"
                SELECT 'UNKNOWN LOCATION' as Location,
                       NULLIF(TRIM(CellId), '') as CellId,
                       NULLIF(TRIM(SiteId), '') as SiteId,
                       NULL as Lac,
                       NULL as Latitude,
                       NULL as Longitude,
                       COUNT(*) as ObservationCount,
                       SUM(CASE WHEN calltype = 'voice' AND Direction = 'Incoming' THEN 1 ELSE 0 END) as IncomingCount,
                       SUM(CASE WHEN calltype = 'voice' AND Direction = 'Outgoing' THEN 1 ELSE 0 END) as OutgoingCount,
                       SUM(CASE WHEN calltype = 'sms' AND Direction = 'Incoming' THEN 1 ELSE 0 END) as IncomingSmsCount,
                       SUM(CASE WHEN calltype = 'sms' AND Direction = 'Outgoing' THEN 1 ELSE 0 END) as OutgoingSmsCount,
                       MIN(start_date_time) as FirstObserved,
                       MAX(start_date_time) as LastObserved,
                       SUM(CASE WHEN calltype = 'voice' THEN Duration ELSE 0 END) as TotalDuration,
                       COUNT(DISTINCT otherparty) as UniqueNumbers
                FROM cdr_main
                WHERE FirId = @firId
                  AND NULLIF(TRIM(Location), '') IS NULL
                  AND (NULLIF(TRIM(CellId), '') IS NOT NULL
                       OR NULLIF(TRIM(SiteId), '') IS NOT NULL)");

            parameters.Add(new SQLiteParameter("@firId", selection.FirId));
            FilterSqlBuilder.AppendAllFilters(query, parameters, selection, "");

            // Ties on observation count are ordered by CellId and then SiteId, so equal-count rows
            // come back in a repeatable order.
            query.Append(@"
                GROUP BY CellId, SiteId
                ORDER BY ObservationCount DESC, CellId ASC, SiteId ASC");

            query.Append(@"
                LIMIT " + 500.ToString());

            using (var conn = CdrRepository.ConnectDefault())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = query.ToString();
                cmd.Parameters.AddRange(parameters.ToArray());

                using (var reader = cmd.ExecuteReader())
                {
                    var rowIndex = 0;
                    while (reader.Read())
                    {
                        if ((++rowIndex & 0x3F) == 0)
                            cancellationToken.ThrowIfCancellationRequested();

                        // Blank location text is replaced with the same label the SQL already
                        // uses, so every row carries a label.
                        var location = reader["Location"]?.ToString();
                        if (string.IsNullOrWhiteSpace(location))
                            location = "UNKNOWN LOCATION";

                        results.Add(new CellSummary
                        {
                            Location = location,
                            SiteId = reader["SiteId"]?.ToString(),
                            CellId = reader["CellId"]?.ToString(),
                            Lac = reader["Lac"]?.ToString(),
                            Latitude = reader["Latitude"] == DBNull.Value ? (double?)null : Convert.ToDouble(reader["Latitude"]),
                            Longitude = reader["Longitude"] == DBNull.Value ? (double?)null : Convert.ToDouble(reader["Longitude"]),
                            ObservationCount = Convert.ToInt32(reader["ObservationCount"]),
                            IncomingCount = reader["IncomingCount"] == DBNull.Value ? 0 : Convert.ToInt32(reader["IncomingCount"]),
                            OutgoingCount = reader["OutgoingCount"] == DBNull.Value ? 0 : Convert.ToInt32(reader["OutgoingCount"]),
                            IncomingSmsCount = reader["IncomingSmsCount"] == DBNull.Value ? 0 : Convert.ToInt32(reader["IncomingSmsCount"]),
                            OutgoingSmsCount = reader["OutgoingSmsCount"] == DBNull.Value ? 0 : Convert.ToInt32(reader["OutgoingSmsCount"]),
                            FirstObserved = ParseDateTimeOrDefault(reader["FirstObserved"]),
                            LastObserved = ParseDateTimeOrDefault(reader["LastObserved"]),
                            TotalDuration = reader["TotalDuration"] == DBNull.Value ? 0 : Convert.ToInt64(reader["TotalDuration"]),
                            UniqueNumbers = reader["UniqueNumbers"] == DBNull.Value ? 0 : Convert.ToInt32(reader["UniqueNumbers"])
                        });
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Module 4.4: Geolocation History - with pagination support
        /// </summary>
        public List<CallAnalysis.CallRecord> GetCallRecords(
            AnalysisParameters selection,
            int limit = 500,
            CancellationToken cancellationToken = default,
            int offset = 0)
        {
            // A missing selection or non-positive FirId throws before the paging values are
            // normalised.
            if (selection == null)
                throw new ArgumentNullException(nameof(selection), App.UiText.SelectionRequired());

            if (selection.FirId <= 0)
                throw new ArgumentException("Valid FIR must be selected.", nameof(selection));

            // A non-positive page size falls back to 500 rows; a negative offset is clamped to
            // zero, so a bad page request returns the first page instead of failing.
            if (limit <= 0)
                limit = 500;

            if (offset < 0)
                offset = 0;

            cancellationToken.ThrowIfCancellationRequested();

            if (selection.MobileNumbers == null)
                selection.MobileNumbers = new List<string>();

            var results = new List<CallAnalysis.CallRecord>();
            var parameters = new List<SQLiteParameter>();
            // Only records that carry a SiteId or CellId are listed, since this view is a location
            // history; Location, Latitude and Longitude are selected as NULL placeholders.
            var query = new StringBuilder(@"
                SELECT 
                    start_date_time as DateTime,
                    mobilenumber as MobileNumber,
                    CellId,
                    SiteId,
                    NULL as Location,
                    NULL as Latitude,
                    NULL as Longitude,
                    calltype as CallType,
                    Direction,
                    Duration,
                    otherparty as OtherParty,
                    Id as RecordId
                FROM cdr_main 
                WHERE FirId = @firId AND (SiteId IS NOT NULL OR CellId IS NOT NULL)");

            parameters.Add(new SQLiteParameter("@firId", selection.FirId));
            FilterSqlBuilder.AppendAllFilters(query, parameters, selection, "");
            // Records are sorted newest first and paged with LIMIT and OFFSET. With 500 rows per
            // page, the third page is requested with offset 1000.
            query.Append(@"
                ORDER BY start_date_time DESC
                LIMIT @limit OFFSET @offset");
            // Unlike the other caps in this class, the page size and offset are bound as
            // parameters rather than written into the SQL text.
            parameters.Add(new SQLiteParameter("@limit", limit));
            parameters.Add(new SQLiteParameter("@offset", offset));

            using (var conn = CdrRepository.ConnectDefault())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = query.ToString();
                cmd.Parameters.AddRange(parameters.ToArray());

                using (var reader = cmd.ExecuteReader())
                {
                    var rowIndex = 0;
                    while (reader.Read())
                    {
                        if ((++rowIndex & 0x3F) == 0)
                            cancellationToken.ThrowIfCancellationRequested();

                        // Location, latitude and longitude are not stored on the record as read.
                        // LocationParser.CreateLocation combines the location text with the
                        // coordinates, and its result supplies all three fields.
                        var cdrLat = reader["Latitude"] == DBNull.Value ? (double?)null : Convert.ToDouble(reader["Latitude"]);
                        var cdrLon = reader["Longitude"] == DBNull.Value ? (double?)null : Convert.ToDouble(reader["Longitude"]);
                        var sarInfo = LocationParser.CreateLocation(
                            reader["Location"]?.ToString(),
                            cdrLat,
                            cdrLon);
                        // The RecordId lets a caller tie a history row back to the underlying
                        // cdr_main record.
                        results.Add(new CallAnalysis.CallRecord
                        {
                            DateTime = ParseDateTimeOrDefault(reader["DateTime"]),
                            MobileNumber = reader["MobileNumber"]?.ToString(),
                            CellId = reader["CellId"]?.ToString(),
                            SiteId = reader["SiteId"]?.ToString(),
                            Location = sarInfo.Location,
                            Latitude = sarInfo.Latitude,
                            Longitude = sarInfo.Longitude,
                            CallType = reader["CallType"]?.ToString(),
                            Direction = reader["Direction"]?.ToString(),
                            Duration = reader["Duration"] == DBNull.Value ? 0 : Convert.ToInt32(reader["Duration"]),
                            OtherParty = reader["OtherParty"]?.ToString(),
                            RecordId = Convert.ToInt64(reader["RecordId"])
                        });
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Export generic table data
        /// </summary>
        public DataTable GetBreakdownTable(AnalysisParameters selection, string tableType)
        {
            var parameters = new List<SQLiteParameter>();
            string whereClause;

            // The table type is matched case-insensitively; a null tableType throws at
            // ToLowerInvariant.
            switch (tableType.ToLowerInvariant())
            {
                case "incoming":
                    whereClause = "calltype = 'voice' AND Direction = 'Incoming'";
                    break;
                case "outgoing":
                    whereClause = "calltype = 'voice' AND Direction = 'Outgoing'";
                    break;
                case "sms":
                    whereClause = "calltype = 'sms'";
                    break;
                case "data":
                    whereClause = "calltype = 'data'";
                    break;
                // Any unrecognised table type falls back to an always-true condition, so the
                // export includes every record for the case and filters.
                default:
                    whereClause = "1=1";
                    break;
            }

            // The interpolated condition is always one of the fixed literals chosen above, so no
            // caller-supplied text enters the SQL; the filters that follow are appended after it.
            var query = new StringBuilder($@"
                SELECT 
                    otherparty as 'Other Number',
                    start_date as 'Date',
                    start_time as 'Time',
                    CASE WHEN calltype = 'voice' THEN Duration ELSE NULL END as 'Duration',
                    sm.location as 'Tower',
                    sm.latitude as 'Latitude',
                    sm.longitude as 'Longitude'
                FROM cdr_main m
                LEFT JOIN cdr_location_data sm ON sm.SarCellId = m.CellId AND sm.SarSiteId = m.SiteId AND sm.OperatorCode = m.OperatorCode
                WHERE m.FirId = @firId AND {whereClause}");

            parameters.Add(new SQLiteParameter("@firId", selection.FirId));
            FilterSqlBuilder.AppendAllFilters(query, parameters, selection, "");
            // A suffix from App.UiText is appended after the shared filters and before the ORDER
            // BY, so it must be text that is valid at that point in the query.
            query.Append(App.UiText.BreakdownTableSuffix());

            // Incoming exports are listed oldest first; every other type, including the fallback,
            // is listed newest first.
            if (tableType.ToLowerInvariant() == "incoming")
            {
                query.Append(@"
                ORDER BY start_date_time ASC");
            }
            else
            {
                query.Append(@"
                ORDER BY start_date_time DESC");
            }

            // This export runs through the injected repository rather than a connection opened
            // here, and whatever DataTable RunQuery produces is returned unchanged.
            return _databaseManager.RunQuery(query.ToString(), parameters);
        }

        /// <summary>
        /// Module 4.5: Call Network Graph - Network analysis summary
        /// </summary>
        public List<ContactNode> GetNumberSummaries(
            AnalysisParameters selection,
            int minCallCount = 1,
            long minTotalDuration = 0,
            bool includeIncoming = true,
            bool includeOutgoing = true,
            CancellationToken cancellationToken = default)
        {
            // Nodes are keyed by number case-insensitively, so a number that is both a selected
            // number and another selected number's contact maps to one shared node. There is no
            // null or FirId validation at the start of this method.
            var nodeMap = new Dictionary<string, ContactNode>(StringComparer.OrdinalIgnoreCase);

            cancellationToken.ThrowIfCancellationRequested();
            // Both the base and the direction-filtered query end with this grouping, whose HAVING
            // keeps contacts with at least the minimum call count and duration.
            var groupingClause = @"
                    GROUP BY otherparty 
                    HAVING CallCount >= " + App.UiText.MinCallCountParameter() + " AND IFNULL(TotalDuration, 0) >= " + App.UiText.MinDurationParameter() + @"
                    ORDER BY CallCount DESC";
            // Each selected number becomes a primary node and gets its own contact query, so N
            // numbers issue N queries, each capped at 500 contacts.
            foreach (var mobile in selection.MobileNumbers)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A selected number already met as an earlier number's contact keeps its node and
                // totals, and becomes primary.
                if (!nodeMap.TryGetValue(mobile, out var node))
                    node = new ContactNode { Number = mobile };
                node.IsPrimary = true;
                nodeMap[mobile] = node;

                var parameters = new List<SQLiteParameter>();
                // The base query groups the selected number's records by other party and splits
                // voice counts by direction. The minimums for its HAVING clause are bound as
                // parameters whose names come from App.UiText.
                var query = new StringBuilder(@"
                    SELECT 
                        otherparty as ContactNumber,
                        COUNT(*) as CallCount,
                        SUM(CASE WHEN calltype = 'voice' THEN Duration ELSE 0 END) as TotalDuration,
                        SUM(CASE WHEN calltype = 'voice' AND Direction = 'Outgoing' THEN 1 ELSE 0 END) as OutgoingFromSource,
                        SUM(CASE WHEN calltype = 'voice' AND Direction = 'Incoming' THEN 1 ELSE 0 END) as IncomingToSource,
                        MIN(start_date_time) as FirstCall,
                        MAX(start_date_time) as LastCall
                    FROM cdr_main 
                    WHERE FirId = @firId AND mobilenumber = @mobileNumber AND otherparty IS NOT NULL AND otherparty != ''");

                parameters.Add(new SQLiteParameter("@firId", selection.FirId));
                parameters.Add(new SQLiteParameter("@mobileNumber", mobile));
                FilterSqlBuilder.AppendAllFilters(query, parameters, selection, "");
                query.Append(groupingClause);
                parameters.Add(new SQLiteParameter(App.UiText.MinCallCountParameter(), minCallCount));
                parameters.Add(new SQLiteParameter(App.UiText.MinDurationParameter(), minTotalDuration));

                // When either direction is switched off, the base query and its parameters are
                // rebuilt from a UiText query that is filtered by direction. If both directions
                // are switched off, both exclusion clauses are appended.
                if (!includeIncoming || !includeOutgoing)
                {
                    var filteredParameters = new List<SQLiteParameter>();
                    var filteredQuery = new StringBuilder(App.UiText.DirectionFilteredContactsQuery());
                    filteredParameters.Add(new SQLiteParameter("@firId", selection.FirId));
                    filteredParameters.Add(new SQLiteParameter("@mobileNumber", mobile));
                    FilterSqlBuilder.AppendAllFilters(filteredQuery, filteredParameters, selection, "");

                    // The exclusion clauses are appended after the shared filters but before GROUP
                    // BY, so they still fall inside the WHERE clause.
                    if (!includeIncoming)
                        filteredQuery.Append(App.UiText.ExcludeIncomingClause());

                    if (!includeOutgoing)
                        filteredQuery.Append(App.UiText.ExcludeOutgoingClause());

                    filteredQuery.Append(groupingClause);
                    filteredParameters.Add(new SQLiteParameter(App.UiText.MinCallCountParameter(), minCallCount));
                    filteredParameters.Add(new SQLiteParameter(App.UiText.MinDurationParameter(), minTotalDuration));

                    // The variables are replaced wholesale so that the LIMIT and the execution
                    // below run the same way for both the base query and the filtered one.
                    query = filteredQuery;
                    parameters = filteredParameters;
                }

                // The cap is added after the query is chosen, so it applies to whichever version
                // runs.
                query.Append(@"
                    LIMIT " + 500.ToString());

                using (var conn = CdrRepository.ConnectDefault())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = query.ToString();
                    cmd.Parameters.AddRange(parameters.ToArray());

                    using (var reader = cmd.ExecuteReader())
                    {
                        var rowIndex = 0;
                        while (reader.Read())
                        {
                            if ((++rowIndex & 0x3F) == 0)
                                cancellationToken.ThrowIfCancellationRequested();

                            // The other-party value is never null or empty here, because both
                            // queries exclude such rows; it can therefore be used directly as a
                            // dictionary key.
                            var targetNumber = reader["ContactNumber"]?.ToString();
                            var callCount = Convert.ToInt32(reader["CallCount"]);
                            var incomingCount = reader["IncomingToSource"] == DBNull.Value ? 0 : Convert.ToInt32(reader["IncomingToSource"]);
                            var outgoingCount = reader["OutgoingFromSource"] == DBNull.Value ? 0 : Convert.ToInt32(reader["OutgoingFromSource"]);
                            var duration = reader["TotalDuration"] == DBNull.Value ? 0 : Convert.ToInt64(reader["TotalDuration"]);

                            // Update source node
                            node.TotalCalls += callCount;
                            // The primary node's totals are running sums over all of its contacts,
                            // so after the loop they cover every row returned for that number.
                            node.TotalDuration += duration;
                            node.IncomingCalls += incomingCount;
                            node.OutgoingCalls += outgoingCount;

                            // Create or update target node
                            ContactNode targetNode;
                            // A contact seen for the first time becomes a non-primary node. A
                            // contact already present, whether it came from an earlier selected
                            // number or is itself a selected number, is reused, so its totals
                            // accumulate across sources.
                            if (!nodeMap.TryGetValue(targetNumber, out targetNode))
                            {
                                targetNode = new ContactNode
                                {
                                    Number = targetNumber,
                                    IsPrimary = false
                                };
                                nodeMap[targetNumber] = targetNode;
                            }

                            // For target node, counts are reversed
                            targetNode.TotalCalls += callCount;
                            // For a row where number A called B 3 times and B called A twice, A
                            // gains 3 outgoing and 2 incoming, while B gains 3 incoming and 2
                            // outgoing.
                            targetNode.TotalDuration += duration;
                            targetNode.IncomingCalls += outgoingCount; // Outgoing from source = incoming to target
                            targetNode.OutgoingCalls += incomingCount; // Incoming to source = outgoing from target

                            // Add edge
                            var edge = new CallPairSummary
                            {
                                SourceNumber = mobile,
                                TargetNumber = targetNumber,
                                CallCount = callCount,
                                TotalDuration = duration,
                                IncomingToSource = incomingCount,
                                OutgoingFromSource = outgoingCount,
                                FirstCall = ParseDateTimeOrDefault(reader["FirstCall"]),
                                LastCall = ParseDateTimeOrDefault(reader["LastCall"])
                            };
                            // Edges are stored only on the primary node for the number being
                            // processed, so non-primary nodes carry totals but no edges.
                            node.Edges.Add(edge);
                        }
                    }
                }
            }

            // Calculate first and last contact for each node
            foreach (var node in nodeMap.Values.Where(n => n.IsPrimary))
            {
                // First and last contact are derived only for primary nodes that have edges,
                // taking the earliest FirstCall and the latest LastCall among them; other nodes
                // keep their defaults.
                if (node.Edges.Count > 0)
                {
                    node.FirstContact = node.Edges.Min(e => e.FirstCall);
                    node.LastContact = node.Edges.Max(e => e.LastCall);
                }
            }

            // The returned list holds primary and contact nodes together, in no guaranteed order.
            return nodeMap.Values.ToList();
        }

        /// <summary>
        /// Links between the selected numbers
        /// </summary>
        public DataTable GetNumberLinksTable(AnalysisParameters selection)
        {
            // Builds a table of links between the selected numbers themselves. All SQL fragments
            // here come from App.UiText, and the order of the appends determines where each clause
            // falls.
            var parameters = new List<SQLiteParameter>();
            var query = new StringBuilder(App.UiText.NumberLinksQuery());
            FilterSqlBuilder.AppendSelectionClause(query, selection, App.UiText.NumberLinksSelectionColumn(), App.UiText.NumberLinksSelectionAlias());
            // The case filter is added here through AppendFirIdFilter, whereas the other methods
            // add the FirId parameter themselves.
            FilterSqlBuilder.AppendFirIdFilter(query, parameters, selection, "");
            query.Append(App.UiText.NumberLinksFilterStart());
            FilterSqlBuilder.AppendAllFilters(query, parameters, selection, "");

            // Each selected number is bound as a separate named parameter built from the UiText
            // prefix and its index, so no number text is placed into the SQL.
            var placeholders = new List<string>();
            for (int i = 0; i < selection.MobileNumbers.Count; i++)
            {
                placeholders.Add(App.UiText.NumberParameterPrefix() + i.ToString());
                parameters.Add(new SQLiteParameter(App.UiText.NumberParameterPrefix() + i.ToString(), selection.MobileNumbers[i]));
            }

            // The same placeholder list is used in both the source and target IN clauses, so a
            // link is only counted when both ends are selected numbers. With no numbers selected,
            // both clauses are skipped.
            if (placeholders.Count > 0)
            {
                query.Append(App.UiText.NumberLinksSourceInClause() + string.Join(", ", placeholders) + ")");
                query.Append(App.UiText.NumberLinksTargetInClause() + string.Join(", ", placeholders) + ")");
            }

            query.Append(App.UiText.NumberLinksGrouping());

            return _databaseManager.RunQuery(query.ToString(), parameters);
        }

        /// <summary>
        /// Locations shared by the selected numbers
        /// </summary>
        public DataTable GetNumberLocationsTable(AnalysisParameters selection)
        {
            // Builds a table of locations shared by the selected numbers. The numbers are bound as
            // indexed named parameters before the query text is assembled.
            var parameters = new List<SQLiteParameter>();
            var placeholders = new List<string>();

            for (int i = 0; i < selection.MobileNumbers.Count; i++)
            {
                placeholders.Add(App.UiText.NumberParameterPrefix() + i.ToString());
                parameters.Add(new SQLiteParameter(App.UiText.NumberParameterPrefix() + i.ToString(), selection.MobileNumbers[i]));
            }

            // The placeholder list appears twice in the assembled query, once after the start
            // fragment and once after the middle fragment; each named parameter is bound once and
            // resolved at both places.
            var query = new StringBuilder(
                App.UiText.NumberLocationsQueryStart()
                + string.Join(", ", placeholders)
                + App.UiText.NumberLocationsQueryMiddle()
                + string.Join(", ", placeholders)
                + ")");

            // FirId is added after the query text is built, since parameters are bound by name and
            // the UiText fragments are expected to reference @firId.
            parameters.Add(new SQLiteParameter("@firId", selection.FirId));
            FilterSqlBuilder.AppendAllFilters(query, parameters, selection, "");
            query.Append(App.UiText.NumberLocationsGrouping());

            return _databaseManager.RunQuery(query.ToString(), parameters);
        }

        /// <summary>
        /// Events of the selected numbers
        /// </summary>
        public DataTable GetNumberEventsTable(AnalysisParameters selection)
        {
            // Builds a table of events for the selected numbers, filtered by case and the shared
            // filters, with the numbers bound as indexed named parameters.
            var parameters = new List<SQLiteParameter>();
            var placeholders = new List<string>();

            for (int i = 0; i < selection.MobileNumbers.Count; i++)
            {
                placeholders.Add(App.UiText.NumberParameterPrefix() + i.ToString());
                parameters.Add(new SQLiteParameter(App.UiText.NumberParameterPrefix() + i.ToString(), selection.MobileNumbers[i]));
            }

            // The placeholders appear once, between the start and end fragments taken from
            // App.UiText.
            var query = new StringBuilder(App.UiText.NumberEventsQueryStart() + string.Join(", ", placeholders) + App.UiText.NumberEventsQueryEnd());

            parameters.Add(new SQLiteParameter("@firId", selection.FirId));
            FilterSqlBuilder.AppendAllFilters(query, parameters, selection, "");
            query.Append(App.UiText.NumberEventsGrouping());

            return _databaseManager.RunQuery(query.ToString(), parameters);
        }

        /// <summary>
        /// Helper method to safely parse date time values from database
        /// </summary>
        private static DateTime ParseDateTimeOrDefault(object value)
        {
            // Every date read in this class passes through here, so NULL database values become
            // DateTime.MinValue instead of throwing.
            if (value == null || value == DBNull.Value)
                return DateTime.MinValue;

            DateTime result;
            // When TryParse fails, the out value is left at its default, DateTime.MinValue, so
            // text that cannot be parsed also yields MinValue. Parsing uses the current culture.
            DateTime.TryParse(value.ToString(), out result);
            return result;
        }
    }
}
