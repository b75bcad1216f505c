/*
 * Computes, for each suspect number, call and SMS counts and the most-used cell tower in
 * sub-windows before, during and after an incident, then finds towers used by two or more of the
 * numbers. AnalyzeIncident runs AnalyzeMobileNumber once per number and then FindCommonTowers over
 * the whole list. Each per-number pass fixes the three sub-window bounds, queries counts and the
 * busiest tower for each window, loads up to 500 records per window through the repository, and
 * compares the towers across windows. Aggregate queries open their own connections and share one
 * filter helper for datasets, numbers and IMEI, while record lists go through the injected
 * repository. BuildReportText turns one per-number result into the case-file text.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using System.Threading;
using CallAnalysis;
using Cdr;
using CdrAnalyzer.Helpers;

namespace CallRecords
{
    /// <summary>
    /// Encapsulates the business logic for analysing tower (cell-site) usage around an
    /// incident.
    /// </summary>
    public class IncidentAnalyzer
    {
        /// <summary>
        /// Repository used only for the paged record lists through GetCallsForNumbers; the count,
        /// tower and shared-tower queries open their own connections with
        /// CdrRepository.ConnectDefault instead.
        /// </summary>
        private readonly CdrRepository _dbHelper;

        public IncidentAnalyzer(CdrRepository dbHelper)
        {
            _dbHelper = dbHelper;
        }

        /// <summary>
        /// Batch entry point: requires an incident, analyses each number on its own, then runs the
        /// shared-tower search across all numbers. A cancelled token throws
        /// OperationCanceledException between numbers, so a partly built batch is never returned.
        /// </summary>
        public IncidentAnalysis AnalyzeIncident(
            AnalysisParameters request,
            CancellationToken cancellationToken = default)
        {
            if (request.Incident == null)
            {
                throw new InvalidOperationException(CdrAnalyzer.Helpers.EnglishLiteralCatalog.IncidentIsRequired);
            }

            // The batch keeps the incident and both window lengths so the searched span can be
            // shown apart from the per-number results.
            var batchResult = new IncidentAnalysis
            {
                Incident = request.Incident,
                WindowBefore = request.IncidentWindowBefore,
                WindowAfter = request.IncidentWindowAfter
            };

            // An empty MobileNumbers list yields no per-number results, and FindCommonTowers then
            // returns an empty list because it needs at least two numbers.
            foreach (var number in request.MobileNumbers)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each number gets a cloned request whose MobileNumbers holds just that number, so
                // the filters built later narrow every query to that number while the FIR,
                // datasets, dates and IMEI settings carry over.
                var numberRequest = (AnalysisParameters)request.Clone();
                numberRequest.MobileNumbers = new List<string> { number };
                batchResult.NumberResults.Add(AnalyzeMobileNumber(numberRequest, cancellationToken));
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Uses the original request with all numbers, because a shared tower is only
            // meaningful across the whole set.
            batchResult.CommonTowers = FindCommonTowers(request);

            return batchResult;
        }

        /// <summary>
        /// Performs a temporal tower analysis around an incident time.
        /// Analyses tower usage in three sub-windows: before, during, and after the incident.
        /// </summary>
        public NumberActivityWindow AnalyzeMobileNumber(
            AnalysisParameters request,
            CancellationToken cancellationToken = default)
        {
            var incident = request.Incident;
            // MobileNumber falls back to AppLiterals.SelectAll when the request carries no number.
            var result = new NumberActivityWindow
            {
                MobileNumber = request.MobileNumbers.FirstOrDefault() ?? AppLiterals.SelectAll,
                Incident = incident,
                AnalysisWindowBefore = request.IncidentWindowBefore,
                AnalysisWindowAfter = request.IncidentWindowAfter
            };

            var r = incident.EventDateTime;
            // DateTime.MinValue is treated as a missing incident time, since no window can be
            // placed without a real time.
            if (r == DateTime.MinValue)
            {
                throw new InvalidOperationException(CdrAnalyzer.Helpers.EnglishLiteralCatalog.IncidentMustContainIncidentTimestamp);
            }
            var beforeWindow = request.IncidentWindowBefore;
            var afterWindow = request.IncidentWindowAfter;

            // Without an explicit StartDate or EndDate, the outer search range runs five years
            // either side of the incident's calendar date. The before and after sub-windows are
            // clipped to this range further down.
            var searchStart = request.StartDate ?? r.Date.AddYears(-5);
            var searchEnd = request.EndDate ?? r.Date.AddYears(5);

            // A time of exactly midnight is read as a date-only incident, so an event stamped
            // 00:00:00 is treated as covering its whole day.
            var isDateOnly = r.TimeOfDay == TimeSpan.Zero;

            DateTime duringStart;
            DateTime duringEnd;

            if (isDateOnly)
            {
                // Date-only incidents use the whole calendar day, 00:00:00 through 23:59:59, as
                // the during window.
                duringStart = r.Date;
                duringEnd = r.Date.AddDays(1).AddSeconds(-1);
            }
            else
            {
                // For a timed incident, the half-width of the during window is half the shorter of
                // the two windows. It is 60 minutes when either window is zero or negative.
                // Example: before 2 h and after 4 h give min(120, 240) / 2 = 60 minutes.
                double duringWindowMinutes = beforeWindow > TimeSpan.Zero && afterWindow > TimeSpan.Zero
                    ? Math.Min(beforeWindow.TotalMinutes, afterWindow.TotalMinutes) / 2.0
                    : 60;
                if (duringWindowMinutes <= 0)
                {
                    duringWindowMinutes = 60;
                }
                // The half-width is clamped to 30–360 minutes. For example, before 30 min and
                // after 2 h give 15 minutes, which is raised to 30, so the during window becomes r
                // − 30 min to r + 30 min.
                var duringOffset = TimeSpan.FromMinutes(Math.Max(30, Math.Min(360, duringWindowMinutes)));
                duringStart = r - duringOffset;
                duringEnd = r + duringOffset;
            }

            // With a positive before length, the before window starts that far ahead of r;
            // otherwise it starts at the search start. A timed incident ends it one second before
            // r, and a date-only one ends it one second before the day begins. Example: r at 14:00
            // with 2 h before gives 12:00:00 to 13:59:59, which overlaps the first half of a
            // 13:00–15:00 during window.
            DateTime beforeSubStart = beforeWindow > TimeSpan.Zero ? r - beforeWindow : searchStart;
            DateTime beforeSubEnd = beforeWindow > TimeSpan.Zero
                ? (isDateOnly ? duringStart.AddSeconds(-1) : r.AddSeconds(-1))
                : duringStart.AddSeconds(-1);

            // The after window mirrors this. It starts one second after r (timed) or one second
            // after the day ends (date-only). It ends after the after length, or at the search end
            // when that length is not positive. Example: r at 14:00 with 4 h after gives 14:00:01
            // to 18:00:00.
            DateTime afterSubStart = afterWindow > TimeSpan.Zero
                ? (isDateOnly ? duringEnd.AddSeconds(1) : r.AddSeconds(1))
                : duringEnd.AddSeconds(1);
            DateTime afterSubEnd = afterWindow > TimeSpan.Zero ? r + afterWindow : searchEnd;

            // Only the outer edges are clipped to the search range; the during window is never
            // clipped.
            if (beforeSubStart < searchStart) beforeSubStart = searchStart;
            if (afterSubEnd > searchEnd) afterSubEnd = searchEnd;

            // The computed bounds are stored on the result so the report and any later record
            // paging can reuse exactly the same ranges.
            result.BeforeWindowStart = beforeSubStart;
            result.BeforeWindowEnd = beforeSubEnd;
            result.DuringWindowStart = duringStart;
            result.DuringWindowEnd = duringEnd;
            result.AfterWindowStart = afterSubStart;
            result.AfterWindowEnd = afterSubEnd;

            // Cancellation is checked between the window stages, so a cancelled run stops only
            // after the current window's queries have finished.
            cancellationToken.ThrowIfCancellationRequested();

            // Query before window
            int beforeRecords, beforeCalls, beforeSms;
            long beforeDuration;
            CellSummary beforeTower;
            // Gets the counts and busiest tower for the before window, narrowed to this one number
            // by the request filters.
            GetTowerCounts(request, beforeSubStart, beforeSubEnd,
                out beforeRecords, out beforeCalls, out beforeSms,
                out beforeDuration, out beforeTower);

            result.BeforeRecords = beforeRecords;
            result.BeforeCalls = beforeCalls;
            result.BeforeSms = beforeSms;
            result.BeforeTower = beforeTower;
            // Only the first page (offset 0, up to 500 rows) is loaded for each window. Later
            // pages for the same bounds can be fetched through FindCallRecords.
            result.BeforeRecordsList = GetTowerRecords(request, beforeSubStart, beforeSubEnd, 0);

            cancellationToken.ThrowIfCancellationRequested();

            // Query during window
            int duringRecords, duringCalls, duringSms;
            long duringDuration;
            CellSummary duringTower;
            GetTowerCounts(request, duringStart, duringEnd,
                out duringRecords, out duringCalls, out duringSms,
                out duringDuration, out duringTower);

            result.DuringRecords = duringRecords;
            result.DuringCalls = duringCalls;
            result.DuringSms = duringSms;
            // Only the during window keeps its total duration on the result.
            result.DuringDuration = duringDuration;
            result.DuringTower = duringTower;
            result.DuringRecordsList = GetTowerRecords(request, duringStart, duringEnd, 0);

            cancellationToken.ThrowIfCancellationRequested();

            // Query after window
            int afterRecords, afterCalls, afterSms;
            // The after window's duration is discarded through the out _ discard.
            GetTowerCounts(request, afterSubStart, afterSubEnd,
                out afterRecords, out afterCalls, out afterSms,
                out _, out var afterTower);

            result.AfterRecords = afterRecords;
            result.AfterCalls = afterCalls;
            result.AfterSms = afterSms;
            result.AfterTower = afterTower;
            result.AfterRecordsList = GetTowerRecords(request, afterSubStart, afterSubEnd, 0);

            // The tower comparison spans from the before window's start to the after window's end.
            // It reads the three towers already stored on result, so it must run last.
            ApplyDatasetTowerComparison(result, request, beforeSubStart, afterSubEnd, cancellationToken);

            return result;
        }

        /// <summary>
        /// Reads the record, call and SMS counts and the total duration from one aggregate row,
        /// then looks up the busiest tower with a second query. Calls are rows typed VOICE or
        /// VOICECALL and SMS rows are typed SMS; any other type counts only toward records. All
        /// outputs start at zero or null, so they stay that way when no row comes back.
        /// </summary>
        private static void GetTowerCounts(AnalysisParameters request, DateTime start, DateTime end,
            out int records, out int calls, out int sms, out long duration, out CellSummary tower)
        {
            records = 0;
            calls = 0;
            sms = 0;
            duration = 0;
            tower = null;

            var parameters = new List<SQLiteParameter>();
            var query = new StringBuilder(
                "SELECT COUNT(*) AS TotalRecords, " +
                "SUM(CASE WHEN SmsOrVoiceType IN ('VOICE','VOICECALL') THEN 1 ELSE 0 END) AS CallCount, " +
                "SUM(CASE WHEN SmsOrVoiceType = 'SMS' THEN 1 ELSE 0 END) AS SmsCount, " +
                "SUM(CAST(Duration AS INTEGER)) AS TotalDuration " +
                "FROM ContentInformation WHERE 1=1 AND RecordDate >= @StartDate AND RecordDate <= @EndDate");

            parameters.Add(new SQLiteParameter(LocalizationKeys.FirId, (object)request.FirId));
            parameters.Add(new SQLiteParameter(LocalizationKeys.StartDate, (object)start.ToString(AppLiterals.DatabaseDateTimeFormat)));
            parameters.Add(new SQLiteParameter(LocalizationKeys.EndDate, (object)end.ToString(AppLiterals.DatabaseDateTimeFormat)));

            AppendScopedAndImeiFilter(query, parameters, request);

            using (var conn = CdrRepository.ConnectDefault())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = query.ToString();
                cmd.Parameters.AddRange(parameters.ToArray());

                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // SUM over no matching rows yields NULL, so each column falls back to 0;
                        // COUNT(*) itself is never NULL.
                        records = reader[LocalizationKeys.TotalRecords] == DBNull.Value ? 0 : Convert.ToInt32(reader[LocalizationKeys.TotalRecords]);
                        calls = reader[LocalizationKeys.CallCount] == DBNull.Value ? 0 : Convert.ToInt32(reader[LocalizationKeys.CallCount]);
                        sms = reader[LocalizationKeys.SmsCount] == DBNull.Value ? 0 : Convert.ToInt32(reader[LocalizationKeys.SmsCount]);
                        duration = reader[LocalizationKeys.TotalDuration] == DBNull.Value ? 0 : Convert.ToInt64(reader[LocalizationKeys.TotalDuration]);
                    }
                }
            }

            tower = GetPrimaryTower(request, start, end);
        }

        /// <summary>
        /// Groups matching rows by CellId and SiteId and keeps the group with the most rows (LIMIT
        /// 1), with its first and last record times and total duration. Returns null when no row
        /// falls in the range. Groups tied on count come back in whatever order SQLite returns
        /// them.
        /// </summary>
        private static CellSummary GetPrimaryTower(AnalysisParameters request, DateTime start, DateTime end)
        {
            var parameters = new List<SQLiteParameter>();
            var query = new StringBuilder(
                "SELECT CellId, SiteId, COUNT(*) AS ObservationCount, " +
                "MIN(RecordDate) AS FirstObserved, MAX(RecordDate) AS LastObserved, NULL AS Latitude, NULL AS Longitude, " +
                "SUM(CAST(Duration AS INTEGER)) AS TotalDuration " +
                "FROM ContentInformation WHERE 1=1");

            parameters.Add(new SQLiteParameter(LocalizationKeys.FirId, (object)request.FirId));
            parameters.Add(new SQLiteParameter(LocalizationKeys.StartDate, (object)start.ToString(AppLiterals.DatabaseDateTimeFormat)));
            parameters.Add(new SQLiteParameter(LocalizationKeys.EndDate, (object)end.ToString(AppLiterals.DatabaseDateTimeFormat)));

            AppendScopedAndImeiFilter(query, parameters, request);

            // Both date bounds are inclusive.
            query.Append(" AND RecordDate >= @StartDate AND RecordDate <= @EndDate" +
                " GROUP BY CellId, SiteId ORDER BY COUNT(*) DESC LIMIT 1");

            using (var conn = CdrRepository.ConnectDefault())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = query.ToString();
                cmd.Parameters.AddRange(parameters.ToArray());

                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return null;
                    }

                    // Tower IDs keep their database text through ToString; ParseDateTime maps
                    // missing or unreadable times to DateTime.MinValue.
                    return new CellSummary
                    {
                        CellId = reader[LocalizationKeys.CellId]?.ToString(),
                        SiteId = reader[LocalizationKeys.SiteId]?.ToString(),
                        ObservationCount = Convert.ToInt32(reader[LocalizationKeys.ObservationCount]),
                        FirstObserved = ParseDateTime(reader[LocalizationKeys.FirstObserved]),
                        LastObserved = ParseDateTime(reader[LocalizationKeys.LastObserved]),
                        TotalDuration = reader[LocalizationKeys.TotalDuration] == DBNull.Value ? 0 : Convert.ToInt64(reader[LocalizationKeys.TotalDuration]),
                        Latitude = reader[LocalizationKeys.Latitude] != DBNull.Value ? Convert.ToDouble(reader[LocalizationKeys.Latitude]) : (double?)null,
                        Longitude = reader[LocalizationKeys.Longitude] != DBNull.Value ? Convert.ToDouble(reader[LocalizationKeys.Longitude]) : (double?)null
                    };
                }
            }
        }

        /// <summary>
        /// Loads one page through the injected repository with a fixed page size of 500 and
        /// AppLiterals.IncidentRecordsSortOrder.
        /// </summary>
        private List<CallRecord2> GetTowerRecords(AnalysisParameters request, DateTime start, DateTime end, int offset = 0)
        {
            return _dbHelper.GetCallsForNumbers(
                request.FirId,
                request.DatasetIds,
                request.MobileNumbers,
                start,
                end,
                offset,
                500,
                AppLiterals.IncidentRecordsSortOrder);
        }

        /// <summary>
        /// Public paging entry point. A null request yields an empty list rather than an exception.
        /// A limit of zero or less means 500, the same page size used when the windows were first
        /// loaded.
        /// </summary>
        public List<CallRecord2> FindCallRecords(AnalysisParameters request, DateTime start, DateTime end, int offset, int limit = 0)
        {
            if (request == null)
            {
                return new List<CallRecord2>();
            }

            if (limit <= 0)
            {
                limit = 500;
            }

            return _dbHelper.GetCallsForNumbers(
                request.FirId,
                request.DatasetIds,
                request.MobileNumbers,
                start,
                end,
                offset,
                limit,
                AppLiterals.IncidentRecordsSortOrder);
        }

        /// <summary>
        /// Sets the same-tower flags by comparing normalised tower identities across the three
        /// windows. It then counts rows matching the during tower (or
        /// the before tower) over the whole before-to-after range. When that count is at least 2,
        /// the persistent-tower fields are filled; otherwise they keep their defaults.
        /// </summary>
        private static void ApplyDatasetTowerComparison(
            NumberActivityWindow result,
            AnalysisParameters request,
            DateTime start,
            DateTime end,
            CancellationToken cancellationToken)
        {
            var beforeTower = FormatTowerIdentity(result.BeforeTower);
            var duringTower = FormatTowerIdentity(result.DuringTower);
            var afterTower = FormatTowerIdentity(result.AfterTower);

            // Without both a before and a during tower, the flags stay at their defaults and no
            // query runs.
            if (string.IsNullOrEmpty(beforeTower) || string.IsNullOrEmpty(duringTower))
            {
                return;
            }

            result.SameTowerBeforeDuring = beforeTower == duringTower;
            // A missing after tower makes SameTowerDuringAfter false, and therefore
            // SameTowerAllPeriods false as well.
            result.SameTowerDuringAfter = !string.IsNullOrEmpty(afterTower) && duringTower == afterTower;
            result.SameTowerAllPeriods = result.SameTowerBeforeDuring && result.SameTowerDuringAfter;
            // The during tower is preferred as the tower to search for.
            var candidateTower = result.DuringTower ?? result.BeforeTower;
            if (candidateTower == null)
            {
                return;
            }

            cancellationToken.ThrowIfCancellationRequested();
            // The trimmed IDs choose the filter below: both IDs when both are present, CellId
            // alone when SiteId is blank, otherwise SiteId alone.
            var cellId = (candidateTower.CellId ?? AppLiterals.SelectAll).Trim();
            var siteId = (candidateTower.SiteId ?? AppLiterals.SelectAll).Trim();

            var parameters = new List<SQLiteParameter>();
            var query = new StringBuilder(
                "SELECT COUNT(*) AS DistinctCellCount, MAX(CellId) AS CellId, MAX(SiteId) AS SiteId, " +
                "MIN(RecordDate) AS FirstSeen, MAX(RecordDate) AS LastSeen " +
                "FROM ContentInformation WHERE 1=1 AND RecordDate >= @StartDate AND RecordDate <= @EndDate");

            parameters.Add(new SQLiteParameter(LocalizationKeys.FirId, (object)request.FirId));
            parameters.Add(new SQLiteParameter(LocalizationKeys.StartDate, (object)start.ToString(AppLiterals.DatabaseDateTimeFormat)));
            parameters.Add(new SQLiteParameter(LocalizationKeys.EndDate, (object)end.ToString(AppLiterals.DatabaseDateTimeFormat)));

            AppendScopedAndImeiFilter(query, parameters, request);

            if (!(string.IsNullOrEmpty(cellId)) && !(string.IsNullOrEmpty(siteId)))
            {
                query.Append(" AND CellId = @CellId AND SiteId = @SiteId");
                parameters.Add(new SQLiteParameter(LocalizationKeys.CellIdParameter, cellId));
                parameters.Add(new SQLiteParameter(LocalizationKeys.SiteIdParameter, siteId));
            }
            else if (!(string.IsNullOrEmpty(cellId)))
            {
                query.Append(" AND CellId = @CellId");
                parameters.Add(new SQLiteParameter(LocalizationKeys.CellIdParameter, cellId));
            }
            else
            {
                query.Append(" AND SiteId = @SiteId");
                parameters.Add(new SQLiteParameter(LocalizationKeys.SiteIdParameter, siteId));
            }

            using (var conn = CdrRepository.ConnectDefault())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = query.ToString();
                cmd.Parameters.AddRange(parameters.ToArray());

                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return;
                    }

                    var count = reader[LocalizationKeys.DistinctCellCount] == DBNull.Value ? 0 : Convert.ToInt32(reader[LocalizationKeys.DistinctCellCount]);
                    // Fewer than two matching records leaves the persistent fields unset, which also
                    // keeps BuildReportText from printing its persistent-pattern block.
                    if (count < 2)
                    {
                        return;
                    }

                    result.PersistentCellId = reader[LocalizationKeys.CellId]?.ToString() ?? candidateTower.CellId;
                    result.PersistentSiteId = reader[LocalizationKeys.SiteId]?.ToString() ?? candidateTower.SiteId;
                    result.PersistentFirstSeen = ParseDateTime(reader[LocalizationKeys.FirstSeen]);
                    result.PersistentLastSeen = ParseDateTime(reader[LocalizationKeys.LastSeen]);
                    result.PersistentRecordCount = count;
                    return;
                }
            }
        }

        /// <summary>
        /// Returns null for a missing tower, so callers can test presence and identity with a
        /// single string check.
        /// </summary>
        private static string FormatTowerIdentity(CellSummary tower)
        {
            if (tower == null)
            {
                return null;
            }

            return FormatTowerIdentity(tower.CellId, tower.SiteId);
        }

        /// <summary>
        /// Builds a case- and whitespace-insensitive key from the trimmed IDs joined by
        /// AppLiterals.UnderscoreSeparator. Example: cell " ab12 " and site "x9" give "AB12", then
        /// the separator, then "X9". Returns null only when both trimmed parts are empty.
        /// </summary>
        private static string FormatTowerIdentity(string cellId, string siteId)
        {
            var cell = (cellId ?? AppLiterals.SelectAll).Trim();
            var site = (siteId ?? AppLiterals.SelectAll).Trim();

            if (string.IsNullOrEmpty(cell) && string.IsNullOrEmpty(site))
            {
                return null;
            }

            return (cell + AppLiterals.UnderscoreSeparator + site).ToUpperInvariant();
        }

        /// <summary>
        /// Finds towers that at least two of the requested numbers used, ranked by how many numbers
        /// used them and then by row count, capped at 500 rows. Returns an empty list for fewer
        /// than two numbers. OverlapsIncidentWindow tests RecordDate against the range from the
        /// incident time to the incident time plus the after window.
        /// </summary>
        private List<IncidentAnalysis.SharedTower> FindCommonTowers(AnalysisParameters request)
        {
            var results = new List<IncidentAnalysis.SharedTower>();
            if (request.MobileNumbers == null || request.MobileNumbers.Count < 2)
            {
                return results;
            }

            var parameters = new List<SQLiteParameter>();
            var numberParamNames = new List<string>();
            // Each number becomes its own parameter, named MobileNumberParamPrefix plus its index,
            // so the IN list stays parameterised whatever the count.
            for (var i = 0; i < request.MobileNumbers.Count; i++)
            {
                numberParamNames.Add(LocalizationKeys.MobileNumberParamPrefix + i);
                parameters.Add(new SQLiteParameter(LocalizationKeys.MobileNumberParamPrefix + i, (object)request.MobileNumbers[i]));
            }

            var query = new StringBuilder(
                "SELECT CellId, SiteId, " +
                "COUNT(*) AS RecordCount, " +
                "MIN(RecordDate) AS FirstObserved, " +
                "MAX(RecordDate) AS LastObserved, " +
                "NULL AS Latitude, NULL AS Longitude, " +
                "MAX(CASE WHEN RecordDate >= @Start AND RecordDate <= @End THEN 1 ELSE 0 END) AS OverlapsIncidentWindow " +
                "FROM ContentInformation WHERE CalledFrom IN (" +
                string.Join(LocalizationKeys.CommaSeparator, numberParamNames) +
                ") AND RelatedFir = @FirId");

            parameters.Add(new SQLiteParameter(LocalizationKeys.FirId, (object)request.FirId));
            parameters.Add(new SQLiteParameter(LocalizationKeys.Start, (object)request.Incident.EventDateTime.ToString(AppLiterals.DatabaseDateTimeFormat)));
            parameters.Add(new SQLiteParameter(LocalizationKeys.End, (object)request.Incident.EventDateTime.Add(request.IncidentWindowAfter).ToString(AppLiterals.DatabaseDateTimeFormat)));

            AppendScopedAndNumberFilter(query, parameters, request);

            // HAVING keeps only towers seen from two or more distinct calling numbers.
            query.Append(" GROUP BY CellId, SiteId HAVING COUNT(DISTINCT CalledFrom) >= 2");
            query.Append(" ORDER BY COUNT(DISTINCT CalledFrom) DESC, COUNT(*) DESC LIMIT " + 500);

            using (var conn = CdrRepository.ConnectDefault())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = query.ToString();
                cmd.Parameters.AddRange(parameters.ToArray());

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        results.Add(new IncidentAnalysis.SharedTower
                        {
                            CellId = reader[LocalizationKeys.CellId]?.ToString(),
                            SiteId = reader[LocalizationKeys.SiteId]?.ToString(),
                            Latitude = reader[LocalizationKeys.Latitude] != DBNull.Value ? Convert.ToDouble(reader[LocalizationKeys.Latitude]) : (double?)null,
                            Longitude = reader[LocalizationKeys.Longitude] != DBNull.Value ? Convert.ToDouble(reader[LocalizationKeys.Longitude]) : (double?)null,
                            TotalRecords = Convert.ToInt32(reader[LocalizationKeys.RecordCount]),
                            EarliestObservation = ParseDateTime(reader[LocalizationKeys.FirstObserved]),
                            LatestObservation = ParseDateTime(reader[LocalizationKeys.LastObserved]),
                            OverlapsIncidentWindow = Convert.ToInt32(reader[LocalizationKeys.OverlapsIncidentWindow]) > 0
                        });
                    }
                }
            }

            // Runs one more query per tower to fill in which numbers used it, so the cost grows
            // with the number of towers returned (at most 500).
            foreach (var row in results)
            {
                row.MobileNumbers = GetMobilesForTower(request, row.CellId, row.SiteId);
            }

            return results;
        }

        /// <summary>
        /// Lists each distinct CalledFrom (through GROUP BY) on the given CellId and SiteId within
        /// the FIR and the request's filters. A null ID is replaced by AppLiterals.SelectAll before
        /// binding.
        /// </summary>
        private List<string> GetMobilesForTower(AnalysisParameters request, string cellId, string siteId)
        {
            var numbers = new List<string>();
            var parameters = new List<SQLiteParameter>();
            var query = new StringBuilder(
                "SELECT CalledFrom FROM ContentInformation WHERE RelatedFir = @FirId");

            parameters.Add(new SQLiteParameter(LocalizationKeys.FirId, (object)request.FirId));
            AppendScopedAndNumberFilter(query, parameters, request);

            query.Append(" AND CellId = @CellId AND SiteId = @SiteId GROUP BY CalledFrom");
            parameters.Add(new SQLiteParameter(LocalizationKeys.CellIdParameter, (object)(cellId ?? AppLiterals.SelectAll)));
            parameters.Add(new SQLiteParameter(LocalizationKeys.SiteIdParameter, (object)(siteId ?? AppLiterals.SelectAll)));

            using (var conn = CdrRepository.ConnectDefault())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = query.ToString();
                cmd.Parameters.AddRange(parameters.ToArray());

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        numbers.Add(reader[0].ToString());
                    }
                }
            }

            return numbers;
        }

        private static void AppendScopedAndNumberFilter(StringBuilder query, List<SQLiteParameter> parameters, AnalysisParameters request)
        {
            FilterSqlBuilder.AppendAllFilters(query, parameters, request, LocalizationKeys.FilterTablePrefix);
        }

        /// <summary>
        /// Appends the dataset filter, a CalledFrom IN list and an optional IMEI substring match. A
        /// null request appends nothing.
        /// </summary>
        private static void AppendScopedAndImeiFilter(StringBuilder query, List<SQLiteParameter> parameters, AnalysisParameters request)
        {
            if (request == null)
            {
                return;
            }

            FilterSqlBuilder.AppendDatasetIdFilter(query, parameters, request, LocalizationKeys.FilterTablePrefix, false);

            if (request.MobileNumbers != null && request.MobileNumbers.Count > 0)
            {
                var numberParamNames = new List<string>();
                for (var i = 0; i < request.MobileNumbers.Count; i++)
                {
                    var rawNumber = request.MobileNumbers[i];
                    // Blank numbers are bound unchanged; all others are passed through
                    // NumberNormalizer.Normalize first.
                    var normalizedNumber = string.IsNullOrWhiteSpace(rawNumber)
                        ? rawNumber
                        : NumberNormalizer.Normalize(rawNumber);
                    numberParamNames.Add(LocalizationKeys.FilterNumberParamNamePrefix + i);
                    parameters.Add(new SQLiteParameter(LocalizationKeys.FilterNumberParamNamePrefix + i, (object)normalizedNumber));
                }

                query.Append($" AND CalledFrom IN ({string.Join(LocalizationKeys.CommaSeparator, numberParamNames)})");
            }

            // The IMEI filter is ignored for a full analysis. Otherwise the trimmed text is
            // wrapped on both sides with FilterWildcardWrapper for a LIKE match.
            if (!request.IsFullAnalysis && !string.IsNullOrWhiteSpace(request.ImeiFilter))
            {
                query.Append(" AND ImeiNumber LIKE @ImeiFilter");
                parameters.Add(new SQLiteParameter(LocalizationKeys.ImeiFilter, (object)(LocalizationKeys.FilterWildcardWrapper + request.ImeiFilter.Trim() + LocalizationKeys.FilterWildcardWrapper)));
            }
        }

        /// <summary>
        /// Missing values and text that DateTime.TryParse cannot read both give DateTime.MinValue,
        /// because a failed TryParse leaves its output at default. Parsing follows the current
        /// culture.
        /// </summary>
        private static DateTime ParseDateTime(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return DateTime.MinValue;
            }

            DateTime.TryParse(value.ToString(), out var result);
            return result;
        }

        /// <summary>
        /// Builds the plain-text summary for one number: header lines, the during-window tower when
        /// one was found, and a persistent-pattern block when the count is at least 2 and a
        /// first-seen time is set. A fixed closing note always follows. AppendLine ends lines with
        /// Environment.NewLine, while the embedded blocks use explicit \r\n.
        /// </summary>
        public static string BuildReportText(NumberActivityWindow result)
        {
            var sb = new StringBuilder();
            var num = result.MobileNumber;
            var inc = result.Incident;

            sb.AppendLine($"Number: {num}");
            sb.AppendLine($"Category: {inc.EventName}");
            sb.AppendLine($"Date & Time: {DateFormatter.FormatDateTime(inc.EventDateTime)}");
            sb.AppendLine($"Analysis Window: {DateFormatter.FormatDateTime(result.WindowStart)} - {DateFormatter.FormatDateTime(result.WindowEnd)}");

            if (result.DuringTower != null)
            {
                sb.AppendLine();
                // Missing IDs print EnglishLiteralCatalog.NotAvailableLower; the record count
                // shown is the during window's total.
                sb.AppendLine($"Primary Site ID: {result.DuringTower.SiteId ?? CdrAnalyzer.Helpers.EnglishLiteralCatalog.NotAvailableLower} | Primary Cell ID: {result.DuringTower.CellId ?? CdrAnalyzer.Helpers.EnglishLiteralCatalog.NotAvailableLower}");
                sb.AppendLine($"Records at Tower: {result.DuringRecords}");
            }

            if (result.PersistentRecordCount >= 2 && result.PersistentFirstSeen != null)
            {
                sb.AppendLine();
                // The tower line shows SiteId, falling back to CellId. The stated span runs from
                // the incident time to the incident time plus the after window.
                sb.AppendLine($"PERSISTENT PATTERN: {result.PersistentRecordCount} records on the same tower for {num}\r\n" +
                    $"Tower: {result.PersistentSiteId ?? result.PersistentCellId}\r\n" +
                    $"First seen: {DateFormatter.FormatNullableDateTime(result.PersistentFirstSeen)}\r\n" +
                    $"Last seen: {DateFormatter.FormatNullableDateTime(result.PersistentLastSeen)}\r\n" +
                    $"This tower persisted across the full incident window ({DateFormatter.FormatDateTime(result.Incident.EventDateTime)} - {DateFormatter.FormatDateTime(result.Incident.EventDateTime.Add(result.AnalysisWindowAfter))})");
                sb.AppendLine();
                sb.AppendLine("Note: Call logs do not report location coordinates. Tower IDs with GPS data from mobile devices can indicate approximate location by matching against known tower locations.");
            }

            sb.AppendLine();
            sb.AppendLine("──────────────────────────\r\nAnalysis only. Consider matching Site_ID/Cell_ID with mobile GPS data for geolocation.");

            return sb.ToString();
        }
    }
}
