/*
 * Compares two or more call-record datasets held in one SQLite database and gathers every result
 * into a single CrossDatasetFindings object. BuildLinkReportCore first removes duplicates from the
 * selection and builds a scoped copy of the options. It then runs five stages in a fixed order:
 * scope preparation, per-dataset totals, shared contacts, IMEIs and locations, direct calls
 * between subject numbers, and finally pair findings drawn from the earlier lists. The SQL is
 * assembled from UiText fragments and FilterSqlBuilder clauses, with parameters gathered alongside
 * it. Each query opens its own connection and checks the cancellation token on every row. The
 * ComparisonTable is filled by the later stages and capped at MaxComparisonRows.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using System.Threading;
using App;
using CallAnalysis;
using Cdr;

namespace CallRecords;

/// <summary>
/// Holds no state besides the repository, and each report call builds its own result object, so one
/// instance can run reports one after another.
/// </summary>
public class CdrLinkAnalyzer
{
    /// <summary>
    /// Rejects a null repository here, so the scope step and the summary-table check, which both
    /// call it, never meet null.
    /// </summary>
    public CdrLinkAnalyzer(CdrRepository repository)
    {
        this.repository = repository ?? throw new ArgumentNullException(UiText.eyi());
    }

    public CdrLinkAnalyzer(CdrRepository repository, CallRecordStore store)
        : this(repository)
    {
    }

    /// <summary>
    /// Used only for the large-selection scope step and the summary-table decision; every query
    /// opens its own connection through CdrRepository.ConnectDefault instead.
    /// </summary>
    private readonly CdrRepository repository;

    /// <summary>
    /// Appended as a literal number into the SQL of each shared-contact, IMEI, location and
    /// direct-contact query.
    /// </summary>
    private const int MaxResultRows = 500;

    /// <summary>
    /// Upper bound on ComparisonTable rows across all stages. IMEI pairing, direct contacts and
    /// AddPairFindings each check it before adding, so once it is reached, later findings are
    /// dropped without error.
    /// </summary>
    private const int MaxComparisonRows = 2000;

    /// <summary>
    /// Limits how many distinct subject names are paired for one shared item. 24 names give at most
    /// 24*23/2 = 276 pairs, so one widely shared item cannot fill the table alone.
    /// </summary>
    private const int MaxPairSubjects = 24;

    private const string OtherPartyMobilePattern = "(OtherParty GLOB '03[0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9]')";
    private const string ContactMobilePattern = "(s.Contact GLOB '03[0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9]')";
    private const string SiteKeyExpression = "TRIM(COALESCE(NULLIF(TRIM(COALESCE(SiteId,'')), ''), NULLIF(TRIM(COALESCE(CellId,'')), ''), ''))";

    private const string ContactSummaryTable = "CDR_ContactSummary";
    private const string ImeiSummaryTable = "CDR_ImeiSummary";
    private const string LocationSummaryTable = "CDR_LocationSummary";

    /// <summary>
    /// Has the same contract as BuildLinkReportCore, including its argument exceptions, but cannot
    /// be cancelled.
    /// </summary>
    public CrossDatasetFindings BuildLinkReport(List<DatasetInfo> selectedDatasets, AnalysisParameters options, IProgress<(int Stage, int StageCount, string Message)>? progress = null)
    {
        // 기존 진행률 콜백 시그니처는 그대로 유지하면서 취소 토큰 오버로드로 위임합니다(C-3 적용 후).
        return this.BuildLinkReportCore(selectedDatasets, options, progress, CancellationToken.None);
    }

    /// <summary>
    /// Throws ArgumentException when fewer than two distinct valid datasets remain. Throws
    /// OperationCanceledException when the token fires, either at a stage boundary or inside a
    /// query's row loop; a cancelled call returns no partial result.
    /// </summary>
    public CrossDatasetFindings BuildLinkReportCore(List<DatasetInfo> selectedDatasets, AnalysisParameters options, IProgress<(int Stage, int StageCount, string Message)>? progress, CancellationToken cancellationToken)
    {
        if (selectedDatasets == null || selectedDatasets.Count < 2)
        {
            throw new ArgumentException(UiText.eyj());
        }

        // Drops null entries and ids of zero or below, then keeps the first entry per DatasetId.
        // For ids 3, 3 and 7 the dictionary holds 3 and 7, while 3 and 3 collapse to one entry and
        // fail the check below.
        var selected = selectedDatasets
            .Where(d => d != null && d.DatasetId > 0)
            .GroupBy(d => d.DatasetId)
            .Select(group => group.First())
            .ToDictionary(d => d.DatasetId);

        if (selected.Count < 2)
        {
            throw new ArgumentException(UiText.eyj());
        }

        var result = new CrossDatasetFindings();
        // All later stages read normalizedOptions rather than the caller's options, so changes
        // such as clearing UseTempSelectedDatasets act on this scoped instance.
        var normalizedOptions = BuildScopedOptions(selected.Values.ToList(), options);

        // Checks cancellation before reporting, so a cancel requested during one stage surfaces no
        // later than the start of the next. The first tuple slot carries the stage number 1 to 5
        // and the second the constant 5.
        void Report(int stage, string message)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report((stage, 5, message));
        }

        Report(1, UiText.eyk());
        this.PrepareDatasetScope(normalizedOptions, selected.Values, cancellationToken);

        Report(2, UiText.eyl());
        // Must follow PrepareDatasetScope, because the decision reads UseTempSelectedDatasets,
        // which that step may have cleared. The same boolean is passed to the totals and all three
        // shared-item queries, so they all read from the same kind of source.
        bool useSummaryTables = this.CanUseSummaryTables(normalizedOptions, selected);
        this.LoadDatasetSummaries(result, selected, normalizedOptions, useSummaryTables, cancellationToken);

        Report(3, UiText.eym());
        this.FindSharedContacts(result, selected, normalizedOptions, useSummaryTables, cancellationToken);
        this.FindSharedImeis(result, selected, normalizedOptions, useSummaryTables, cancellationToken);
        this.FindSharedLocations(result, selected, normalizedOptions, useSummaryTables, cancellationToken);

        Report(4, UiText.eyn());
        // Always builds its query over the raw records, whatever the summary-table decision was.
        this.FindDirectContacts(result, selected, normalizedOptions, cancellationToken);

        Report(5, UiText.eyo());
        // Runs last because it reads SharedContacts and SharedLocations. It also seeds its
        // duplicate check from the rows that the IMEI and direct-contact stages have already put
        // in ComparisonTable.
        AddPairFindings(result);

        return result;
    }

    /// <summary>
    /// Decides whether the temporary selected-dataset mode is used. A null options returns at once.
    /// A selection that FilterSqlBuilder does not call large has the flag cleared. A large
    /// selection with the flag already set is left alone. Otherwise the (DatasetId, FirId) pairs
    /// are handed to ReconcileCaseLinks.
    /// </summary>
    private void PrepareDatasetScope(AnalysisParameters? options, IEnumerable<DatasetInfo> selectedDatasets, CancellationToken cancellationToken)
    {
        if (options == null)
        {
            return;
        }

        if (!FilterSqlBuilder.IsLargeDatasetSelection(options))
        {
            if (options.UseTempSelectedDatasets)
            {
                options.UseTempSelectedDatasets = false;
            }
            return;
        }

        if (options.UseTempSelectedDatasets)
        {
            return;
        }

        // Each tuple holds the dataset id first and the FIR id second.
        IEnumerable<(int, int)> links = selectedDatasets.Select(d => (d.DatasetId, d.FirId));
        this.repository.ReconcileCaseLinks(options, links, cancellationToken);
    }

    /// <summary>
    /// Starts from a Clone of the caller's options, or a fresh instance when null, then overwrites
    /// the scope. It stores the distinct dataset ids and one name per dataset (CdrName, or
    /// DisplayName when CdrName is blank). It sets FirId to 0 and MobileNumbers to an empty list,
    /// so the caller's values for those two are not carried over. Never returns null, so later
    /// stages always get an instance.
    /// </summary>
    private static AnalysisParameters BuildScopedOptions(List<DatasetInfo> datasets, AnalysisParameters? options)
    {
        AnalysisParameters scoped = options != null ? (AnalysisParameters)options.Clone() : new AnalysisParameters();
        scoped.DatasetIds = datasets.Select(d => d.DatasetId).Distinct().ToList();
        scoped.DatasetNames = datasets.Select(d => !string.IsNullOrWhiteSpace(d.CdrName) ? d.CdrName : d.DisplayName).ToList();
        scoped.FirId = 0;
        scoped.MobileNumbers = new List<string>();
        return scoped;
    }

    /// <summary>
    /// Refuses summary tables for an empty selection or whenever FilterSqlBuilder reports analysis
    /// filters. Otherwise the answer is the boolean from the repository call for the current mode:
    /// HasOrphanRecords in temporary-dataset mode, and ValidateFirIds with the selected ids
    /// otherwise.
    /// </summary>
    private bool CanUseSummaryTables(AnalysisParameters? options, Dictionary<int, DatasetInfo> selected)
    {
        if (selected == null || selected.Count == 0)
        {
            return false;
        }

        if (FilterSqlBuilder.HasAnalysisFilters(options))
        {
            return false;
        }

        if (options != null && options.UseTempSelectedDatasets)
        {
            return this.repository.HasOrphanRecords();
        }

        return this.repository.ValidateFirIds(selected.Keys);
    }

    /// <summary>
    /// Both paths end in ReadDatasetSummaries, so the SQL from either one must return the dataset
    /// id, the record count and the three count columns that ReadDatasetSummaries reads by their
    /// UiText keys.
    /// </summary>
    private void LoadDatasetSummaries(CrossDatasetFindings result, Dictionary<int, DatasetInfo> selected, AnalysisParameters? options, bool useSummaryTables, CancellationToken cancellationToken)
    {
        if (useSummaryTables)
        {
            this.LoadDatasetSummariesFromSummaryTables(result, selected, options, cancellationToken);
            return;
        }

        // Each FilterSqlBuilder call appends its clause to sql and its values to parameters, so
        // the two stay in step and are bound together when the command runs.
        List<SQLiteParameter> parameters = new List<SQLiteParameter>();
        StringBuilder sql = new StringBuilder(UiText.eyp());

        // Clauses are added in a fixed order: selection clause, FIR filter, the remaining analysis
        // filters, then the closing fragment.
        FilterSqlBuilder.AppendSelectionClause(sql, options, UiText.efi(), UiText.efj());
        FilterSqlBuilder.AppendFirIdFilter(sql, parameters, options, UiText.ebk());
        FilterSqlBuilder.AppendAllFilters(sql, parameters, options, UiText.ebk());
        sql.Append(UiText.eyq());

        ReadDatasetSummaries(result, selected, sql.ToString(), parameters, cancellationToken);
    }

    private void LoadDatasetSummariesFromSummaryTables(CrossDatasetFindings result, Dictionary<int, DatasetInfo> selected, AnalysisParameters? options, CancellationToken cancellationToken)
    {
        List<SQLiteParameter> parameters = new List<SQLiteParameter>();
        StringBuilder sql = new StringBuilder(UiText.eyr());

        // Here the dataset scope comes from a temporary-dataset join and AppendDatasetIdFilter,
        // not from the selection clause. The final argument tells the builder whether
        // temporary-dataset mode is active.
        FilterSqlBuilder.AppendTempDatasetJoin(sql, options, UiText.eys(), UiText.efj());
        sql.Append(UiText.eyt()).Append(UiText.eyu()).Append(UiText.eyv()).Append(UiText.eyw()).Append(UiText.eyx()).Append(UiText.eyy()).Append(UiText.eyz());
        FilterSqlBuilder.AppendFirIdFilter(sql, parameters, options, UiText.eza());
        FilterSqlBuilder.AppendDatasetIdFilter(sql, parameters, options, UiText.eza(), options != null && options.UseTempSelectedDatasets);

        ReadDatasetSummaries(result, selected, sql.ToString(), parameters, cancellationToken);
    }

    /// <summary>
    /// Reads every row into counts first and only then emits one summary per selected dataset.
    /// PerDatasetSummaries therefore always gains exactly selected.Count entries, whatever the
    /// query returned.
    /// </summary>
    private static void ReadDatasetSummaries(CrossDatasetFindings result, Dictionary<int, DatasetInfo> selected, string sql, List<SQLiteParameter> parameters, CancellationToken cancellationToken)
    {
        Dictionary<int, (int Records, int Contacts, int Imeis, int CellSites)> counts = new Dictionary<int, (int Records, int Contacts, int Imeis, int CellSites)>();

        using (SQLiteConnection con = CdrRepository.ConnectDefault())
        {
            using (SQLiteCommand command = con.CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.AddRange(parameters.ToArray());

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        int datasetId = Convert.ToInt32(reader[UiText.dwt()]);
                        // A later row for the same dataset id replaces an earlier one. The record
                        // count is converted without a DBNull check, so the SQL must always supply
                        // it; the other three counts read DBNull as 0.
                        counts[datasetId] = (
                            Convert.ToInt32(reader[UiText.ejj()]),
                            reader[UiText.ezb()] == DBNull.Value ? 0 : Convert.ToInt32(reader[UiText.ezb()]),
                            reader[UiText.ezc()] == DBNull.Value ? 0 : Convert.ToInt32(reader[UiText.ezc()]),
                            reader[UiText.ezd()] == DBNull.Value ? 0 : Convert.ToInt32(reader[UiText.ezd()]));
                    }
                }
            }
        }

        // Summaries are sorted by CdrName, ignoring case, so their order does not depend on the
        // query.
        foreach (DatasetInfo dataset in selected.Values.OrderBy(d => d.CdrName, StringComparer.OrdinalIgnoreCase))
        {
            // A dataset the query did not return keeps the default tuple, so all four of its
            // counts are zero.
            counts.TryGetValue(dataset.DatasetId, out var count);
            result.PerDatasetSummaries.Add(CreateDatasetSummary(dataset, count.Records, count.Contacts, count.Imeis, count.CellSites));
        }
    }

    /// <summary>
    /// For each contact value the query returns, records one SubjectActivity per row with that
    /// row's call, SMS and total counts. Unlike the IMEI stage, rows are not merged per dataset,
    /// and no comparison rows are written here; AddPairFindings pairs the top contacts later.
    /// </summary>
    private void FindSharedContacts(CrossDatasetFindings result, Dictionary<int, DatasetInfo> selected, AnalysisParameters? options, bool useSummaryTables, CancellationToken cancellationToken)
    {
        List<SQLiteParameter> parameters = new List<SQLiteParameter>();
        StringBuilder sql = new StringBuilder();

        // The summary-table branch uses AppendIdentifierClause and AppendDatasetIdFilter, while
        // the raw branch uses AppendSelectionClause and AppendAllFilters; both add the FIR filter.
        if (useSummaryTables)
        {
            sql.Append(UiText.eze());
            FilterSqlBuilder.AppendIdentifierClause(sql, options, UiText.eyu(), UiText.ezf(), UiText.efj());
            FilterSqlBuilder.AppendFirIdFilter(sql, parameters, options, UiText.ezg());
            sql.Append(UiText.ezh()).Append(UiText.ezi());
            FilterSqlBuilder.AppendDatasetIdFilter(sql, parameters, options, UiText.ezg(), options != null && options.UseTempSelectedDatasets);
        }
        else
        {
            sql.Append(UiText.ezj());
            FilterSqlBuilder.AppendSelectionClause(sql, options, UiText.efi(), UiText.efj());
            FilterSqlBuilder.AppendFirIdFilter(sql, parameters, options, UiText.ebk());
            sql.Append(UiText.ezk());
            sql.Append(UiText.ezl()).Append(UiText.ezm());
            sql.Append(UiText.ezh()).Append(UiText.ezn());
            FilterSqlBuilder.AppendAllFilters(sql, parameters, options, UiText.ebk());
            sql.Append(UiText.ezo());
        }

        // MaxResultRows is placed between two fixed fragments after either branch, so both paths
        // share the same closing SQL.
        sql.Append(UiText.ezp()).Append(MaxResultRows).Append(UiText.ezq());

        // Keys ignore case, so contact values that differ only in letter case merge into one
        // entry.
        Dictionary<string, List<SubjectActivity>> contacts = new Dictionary<string, List<SubjectActivity>>(StringComparer.OrdinalIgnoreCase);
        using (SQLiteConnection con = CdrRepository.ConnectDefault())
        {
            using (SQLiteCommand command = con.CreateCommand())
            {
                command.CommandText = sql.ToString();
                command.Parameters.AddRange(parameters.ToArray());

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        string? contact = reader[UiText.ecm()]?.ToString();
                        if (string.IsNullOrWhiteSpace(contact))
                        {
                            continue;
                        }

                        int datasetId = Convert.ToInt32(reader[UiText.dwt()]);
                        // Rows whose dataset id is not in the selection are dropped, so every
                        // subject entry resolves to a DatasetInfo.
                        if (!selected.TryGetValue(datasetId, out DatasetInfo? dataset))
                        {
                            continue;
                        }

                        if (!contacts.TryGetValue(contact, out List<SubjectActivity>? subjects))
                        {
                            subjects = new List<SubjectActivity>();
                            contacts[contact] = subjects;
                        }

                        // A null FirNo or OwnerMobile falls back to a UiText value; CdrName is
                        // copied as is.
                        subjects.Add(new SubjectActivity
                        {
                            DatasetId = datasetId,
                            FirNo = dataset.FirNo ?? UiText.dtb(),
                            SubjectLabel = dataset.CdrName,
                            MobileNumber = dataset.OwnerMobile ?? UiText.eiv(),
                            CallCount = reader[UiText.ejk()] == DBNull.Value ? 0 : Convert.ToInt32(reader[UiText.ejk()]),
                            SmsCount = reader[UiText.ebq()] == DBNull.Value ? 0 : Convert.ToInt32(reader[UiText.ebq()]),
                            TotalActivity = reader[UiText.ejq()] == DBNull.Value ? 0 : Convert.ToInt32(reader[UiText.ejq()])
                        });
                    }
                }
            }
        }

        // Contacts seen in the most rows come first, with ties broken alphabetically ignoring
        // case. AddPairFindings relies on this order because it takes only the first 100.
        foreach (KeyValuePair<string, List<SubjectActivity>> entry in contacts
                     .OrderByDescending(e => e.Value.Count)
                     .ThenBy(e => e.Key, StringComparer.OrdinalIgnoreCase))
        {
            result.SharedContacts.Add(new SharedContact { Contact = entry.Key, Subjects = entry.Value });
        }
    }

    /// <summary>
    /// For IMEIs only dataset membership is kept: each dataset is added once per IMEI with zero
    /// counts. Pairs of subject names are written straight into ComparisonTable here rather than in
    /// AddPairFindings.
    /// </summary>
    private void FindSharedImeis(CrossDatasetFindings result, Dictionary<int, DatasetInfo> selected, AnalysisParameters? options, bool useSummaryTables, CancellationToken cancellationToken)
    {
        List<SQLiteParameter> parameters = new List<SQLiteParameter>();
        StringBuilder sql = new StringBuilder();

        if (useSummaryTables)
        {
            sql.Append(UiText.ezr());
            FilterSqlBuilder.AppendIdentifierClause(sql, options, UiText.eyw(), UiText.ezf(), UiText.efj());
            FilterSqlBuilder.AppendFirIdFilter(sql, parameters, options, UiText.ezg());
            FilterSqlBuilder.AppendDatasetIdFilter(sql, parameters, options, UiText.ezg(), options != null && options.UseTempSelectedDatasets);
        }
        else
        {
            sql.Append(UiText.ezs());
            FilterSqlBuilder.AppendSelectionClause(sql, options, UiText.efi(), UiText.efj());
            FilterSqlBuilder.AppendFirIdFilter(sql, parameters, options, UiText.ebk());
            sql.Append(UiText.ezt());
            FilterSqlBuilder.AppendAllFilters(sql, parameters, options, UiText.ebk());
            sql.Append(UiText.ezu());
        }

        sql.Append(UiText.ezv()).Append(MaxResultRows).Append(UiText.ezw());

        Dictionary<string, List<DatasetSummary>> imeis = new Dictionary<string, List<DatasetSummary>>(StringComparer.OrdinalIgnoreCase);
        using (SQLiteConnection con = CdrRepository.ConnectDefault())
        {
            using (SQLiteCommand command = con.CreateCommand())
            {
                command.CommandText = sql.ToString();
                command.Parameters.AddRange(parameters.ToArray());

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        string? imei = reader[UiText.ejb()]?.ToString();
                        if (string.IsNullOrWhiteSpace(imei))
                        {
                            continue;
                        }

                        int datasetId = Convert.ToInt32(reader[UiText.dwt()]);
                        if (!selected.TryGetValue(datasetId, out DatasetInfo? dataset))
                        {
                            continue;
                        }

                        if (!imeis.TryGetValue(imei, out List<DatasetSummary>? subjects))
                        {
                            subjects = new List<DatasetSummary>();
                            imeis[imei] = subjects;
                        }

                        // Stops a second row for the same dataset and IMEI from adding a duplicate
                        // subject.
                        if (subjects.All(s => s.DatasetId != datasetId))
                        {
                            subjects.Add(CreateDatasetSummary(dataset));
                        }
                    }
                }
            }
        }

        foreach (KeyValuePair<string, List<DatasetSummary>> entry in imeis
                     .OrderByDescending(e => e.Value.Count)
                     .ThenBy(e => e.Key, StringComparer.OrdinalIgnoreCase))
        {
            result.SharedImeis.Add(new ImeiSharing { Imei = entry.Key, Subjects = entry.Value });

            // The cap is checked per IMEI and again per pair, so the table stops at exactly
            // MaxComparisonRows even partway through an IMEI. The break leaves only the inner
            // loop; each later pass of the outer loop then stops at once.
            if (result.ComparisonTable.Count < MaxComparisonRows)
            {
                // Names are distinct and sorted, so each unordered pair appears once with SubjectA
                // first in order. An IMEI seen in datasets C, A and B yields A with B, A with C,
                // and B with C. Blank names are left out, and an IMEI with fewer than two names
                // yields no row.
                List<string> names = entry.Value
                    .Select(s => s.CdrName)
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .Take(MaxPairSubjects)
                    .ToList();

                for (int i = 0; i < names.Count; i++)
                {
                    for (int j = i + 1; j < names.Count; j++)
                    {
                        if (result.ComparisonTable.Count >= MaxComparisonRows)
                        {
                            break;
                        }

                        result.ComparisonTable.Add(new ComparisonRow
                        {
                            FindingType = UiText.ezx(),
                            SubjectA = names[i],
                            SubjectB = names[j],
                            Evidence = UiText.ezy() + entry.Key
                        });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Merges rows into one SharedLocation per key read from the query, ignoring case. The first
    /// row sets the site and cell ids, the coordinates and the seen range. Later rows widen the
    /// range and fill only what is still missing, and every row adds a LocationSubject.
    /// </summary>
    private void FindSharedLocations(CrossDatasetFindings result, Dictionary<int, DatasetInfo> selected, AnalysisParameters? options, bool useSummaryTables, CancellationToken cancellationToken)
    {
        List<SQLiteParameter> parameters = new List<SQLiteParameter>();
        StringBuilder sql = new StringBuilder();

        if (useSummaryTables)
        {
            sql.Append(UiText.ezz());
            FilterSqlBuilder.AppendIdentifierClause(sql, options, UiText.eyy(), UiText.ezf(), UiText.efj());
            FilterSqlBuilder.AppendFirIdFilter(sql, parameters, options, UiText.ezg());
            FilterSqlBuilder.AppendDatasetIdFilter(sql, parameters, options, UiText.ezg(), options != null && options.UseTempSelectedDatasets);
        }
        else
        {
            sql.Append(UiText.faa());
            FilterSqlBuilder.AppendSelectionClause(sql, options, UiText.efi(), UiText.efj());
            FilterSqlBuilder.AppendFirIdFilter(sql, parameters, options, UiText.ebk());
            sql.Append(UiText.fab());
            FilterSqlBuilder.AppendAllFilters(sql, parameters, options, UiText.ebk());
            sql.Append(UiText.fac());
        }

        sql.Append(UiText.fad()).Append(MaxResultRows).Append(UiText.fae());

        Dictionary<string, SharedLocation> locations = new Dictionary<string, SharedLocation>(StringComparer.OrdinalIgnoreCase);
        using (SQLiteConnection con = CdrRepository.ConnectDefault())
        {
            using (SQLiteCommand command = con.CreateCommand())
            {
                command.CommandText = sql.ToString();
                command.Parameters.AddRange(parameters.ToArray());

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        string? locationKey = reader[UiText.faf()]?.ToString();
                        if (string.IsNullOrWhiteSpace(locationKey))
                        {
                            continue;
                        }

                        int datasetId = Convert.ToInt32(reader[UiText.dwt()]);
                        if (!selected.TryGetValue(datasetId, out DatasetInfo? dataset))
                        {
                            continue;
                        }

                        if (!locations.TryGetValue(locationKey, out SharedLocation? location))
                        {
                            location = new SharedLocation
                            {
                                SiteId = reader[UiText.eda()]?.ToString(),
                                CellId = reader[UiText.ecz()]?.ToString(),
                                Latitude = reader[UiText.edd()] != DBNull.Value ? Convert.ToDouble(reader[UiText.edd()]) : null,
                                Longitude = reader[UiText.ede()] != DBNull.Value ? Convert.ToDouble(reader[UiText.ede()]) : null,
                                FirstSeen = ParseDate(reader[UiText.ejc()]),
                                LastSeen = ParseDate(reader[UiText.ejd()]),
                                Subjects = new List<LocationSubject>()
                            };
                            locations[locationKey] = location;
                        }
                        else
                        {
                            // ParseDate returns DateTime.MinValue for missing or unreadable
                            // values, and that value is treated as unknown. It never replaces a
                            // known FirstSeen, and it can never be later than LastSeen. If the
                            // first row had no FirstSeen, the earliest readable date from later
                            // rows takes its place.
                            DateTime firstSeen = ParseDate(reader[UiText.ejc()]);
                            DateTime lastSeen = ParseDate(reader[UiText.ejd()]);
                            if (firstSeen != DateTime.MinValue && (location.FirstSeen == DateTime.MinValue || firstSeen < location.FirstSeen))
                            {
                                location.FirstSeen = firstSeen;
                            }

                            if (lastSeen > location.LastSeen)
                            {
                                location.LastSeen = lastSeen;
                            }

                            // Coordinates, site id and cell id keep the first non-empty value met;
                            // later rows never overwrite them.
                            if (!location.Latitude.HasValue && reader[UiText.edd()] != DBNull.Value)
                            {
                                location.Latitude = Convert.ToDouble(reader[UiText.edd()]);
                            }

                            if (!location.Longitude.HasValue && reader[UiText.ede()] != DBNull.Value)
                            {
                                location.Longitude = Convert.ToDouble(reader[UiText.ede()]);
                            }

                            if (string.IsNullOrWhiteSpace(location.SiteId))
                            {
                                location.SiteId = reader[UiText.eda()]?.ToString();
                            }

                            if (string.IsNullOrWhiteSpace(location.CellId))
                            {
                                location.CellId = reader[UiText.ecz()]?.ToString();
                            }
                        }

                        // Adds one entry per row, so a dataset that comes back in several rows for
                        // one location appears several times. AddPairFindings removes the repeats
                        // by label.
                        location.Subjects.Add(new LocationSubject
                        {
                            DatasetId = datasetId,
                            FirNo = dataset.FirNo ?? UiText.dtb(),
                            SubjectLabel = dataset.CdrName,
                            MobileNumber = dataset.OwnerMobile ?? UiText.eiv(),
                            ActivityCount = reader[UiText.fag()] == DBNull.Value ? 0 : Convert.ToInt32(reader[UiText.fag()])
                        });
                    }
                }
            }
        }

        // Locations with the most subject entries come first, with ties going to the higher total
        // ActivityCount. The first 100 in this order feed AddPairFindings.
        foreach (SharedLocation location in locations.Values
                     .OrderByDescending(l => l.Subjects.Count)
                     .ThenByDescending(l => l.Subjects.Sum(s => s.ActivityCount)))
        {
            result.SharedLocations.Add(location);
        }
    }

    /// <summary>
    /// Finds calls between the selected subjects' own numbers. mobileIndex maps each normalized
    /// owner mobile to the first dataset that has it, and datasets whose number normalizes to blank
    /// are left out.
    /// </summary>
    private void FindDirectContacts(CrossDatasetFindings result, Dictionary<int, DatasetInfo> selected, AnalysisParameters? options, CancellationToken cancellationToken)
    {
        Dictionary<string, int> mobileIndex = selected.Values
            .Select(d => new MobileDatasetEntry<int, string>(d.DatasetId, NumberNormalizer.Normalize(d.OwnerMobile)))
            .Where(e => !string.IsNullOrWhiteSpace(e.Mobile))
            .GroupBy(e => e.Mobile, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().DatasetId, StringComparer.OrdinalIgnoreCase);

        // With fewer than two distinct numbers no pair can exist, so the method returns before
        // querying. For example, two datasets with the same owner mobile count as one entry and
        // end here.
        if (mobileIndex.Count < 2)
        {
            return;
        }

        List<SQLiteParameter> parameters = new List<SQLiteParameter>();
        StringBuilder sql = new StringBuilder(UiText.fah());

        FilterSqlBuilder.AppendSelectionClause(sql, options, UiText.efi(), UiText.efj());
        FilterSqlBuilder.AppendFirIdFilter(sql, parameters, options, UiText.ebk());
        sql.Append(UiText.ezk());
        sql.Append(UiText.fai());
        sql.Append(UiText.faj());
        FilterSqlBuilder.AppendAllFilters(sql, parameters, options, UiText.ebk());
        // Scopes both sides of the call, one helper call per column, each with its own filter
        // fragment. Parameter names include the column, so the two calls can bind the same dataset
        // ids without clashing.
        AppendCounterpartScope(sql, parameters, options, UiText.fak(), UiText.fal());
        AppendCounterpartScope(sql, parameters, options, UiText.fam(), UiText.fan());
        sql.Append(UiText.fao()).Append(MaxResultRows);

        using (SQLiteConnection con = CdrRepository.ConnectDefault())
        {
            using (SQLiteCommand command = con.CreateCommand())
            {
                command.CommandText = sql.ToString();
                command.Parameters.AddRange(parameters.ToArray());

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        string? mobile1 = reader[UiText.fap()]?.ToString();
                        string? mobile2 = reader[UiText.faq()]?.ToString();
                        // Skips rows with a missing number on either side, or the same number on
                        // both, since they do not link two different parties.
                        if (string.IsNullOrWhiteSpace(mobile1) || string.IsNullOrWhiteSpace(mobile2) || string.Equals(mobile1, mobile2, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Each number is matched back to a dataset; when none matches, the raw
                        // number is used as the subject name.
                        DatasetInfo? value = FindDatasetByMobile(selected, mobileIndex, mobile1);
                        DatasetInfo? value2 = FindDatasetByMobile(selected, mobileIndex, mobile2);

                        string subjectAName = value?.CdrName ?? mobile1;
                        string subjectBName = value2?.CdrName ?? mobile2;
                        // The activity column is converted without a DBNull check and fills both
                        // CallCount and TotalActivity; a DBNull duration becomes 0.
                        int activityCount = Convert.ToInt32(reader[UiText.far()]);

                        result.DirectContacts.Add(new DirectContact
                        {
                            SubjectA = subjectAName,
                            MobileA = mobile1,
                            SubjectB = subjectBName,
                            MobileB = mobile2,
                            CallCount = activityCount,
                            TotalActivity = activityCount,
                            FirstContact = ParseDate(reader[UiText.fas()]),
                            LastContact = ParseDate(reader[UiText.fat()]),
                            TotalDuration = reader[UiText.ebr()] == DBNull.Value ? 0L : Convert.ToInt64(reader[UiText.ebr()])
                        });

                        // Direct contacts go into ComparisonTable up to the cap with no duplicate
                        // check at this point. AddPairFindings later treats these rows as already
                        // seen.
                        if (result.ComparisonTable.Count < MaxComparisonRows)
                        {
                            result.ComparisonTable.Add(new ComparisonRow
                            {
                                FindingType = UiText.fau(),
                                SubjectA = subjectAName,
                                SubjectB = subjectBName,
                                Evidence = $"{activityCount}{UiText.fav()}"
                            });
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Appends one scope condition for a counterpart column in one of three forms. In
    /// temporary-dataset mode it appends fixed fragments and no parameters. When dataset ids are
    /// present it appends one named parameter per id, joined by the UiText separator. Otherwise it
    /// appends a fallback fragment. The last two forms both end with filterSql and a closing
    /// parenthesis.
    /// </summary>
    private static void AppendCounterpartScope(StringBuilder sql, List<SQLiteParameter> parameters, AnalysisParameters? options, string filterSql, string column)
    {
        sql.Append(UiText.faw()).Append(column);

        if (options != null && options.UseTempSelectedDatasets)
        {
            sql.Append(UiText.fax()).Append(UiText.fay()).Append(UiText.faz()).Append(column).Append(UiText.fba()).Append(column).Append(UiText.fbb()).Append(column).Append(UiText.fbc());
        }
        else if (options?.DatasetIds != null && options.DatasetIds.Count > 0)
        {
            List<string> names = new List<string>();
            for (int i = 0; i < options.DatasetIds.Count; i++)
            {
                // For three ids this builds three names from the same prefix, the column and the
                // indexes 0, 1 and 2, each bound to the id at that position.
                string name = UiText.fbd() + column + UiText.fbe() + i.ToString();
                names.Add(name);
                parameters.Add(new SQLiteParameter(name, options.DatasetIds[i]));
            }

            sql.Append(UiText.fbf()).Append(column).Append(UiText.fbg()).Append(string.Join(UiText.efn(), names)).Append(')');
            sql.Append(UiText.fbh()).Append(column).Append(UiText.fbi());
            sql.Append(UiText.ezh()).Append(column).Append(UiText.fbj()).Append(filterSql);
            sql.Append(')');
            return;
        }

        sql.Append(UiText.fbk()).Append(column).Append(UiText.fbi());
        sql.Append(UiText.ezh()).Append(column).Append(UiText.fbj()).Append(filterSql);
        sql.Append(')');
    }

    /// <summary>
    /// Normalizes the number first and, if that yields nothing, uses the trimmed raw value. Tries
    /// the index lookup first; on a miss it scans the selected datasets, comparing normalized owner
    /// mobiles ignoring case. Returns null when neither step finds a match.
    /// </summary>
    private static DatasetInfo? FindDatasetByMobile(Dictionary<int, DatasetInfo> selected, Dictionary<string, int> mobileIndex, string mobile)
    {
        string mobileKey = NumberNormalizer.Normalize(mobile);
        if (string.IsNullOrEmpty(mobileKey))
        {
            mobileKey = (mobile ?? UiText.dtb()).Trim();
        }

        if (mobileIndex.TryGetValue(mobileKey, out int datasetId) && selected.TryGetValue(datasetId, out DatasetInfo? dataset))
        {
            return dataset;
        }

        return selected.Values.FirstOrDefault(d => string.Equals(NumberNormalizer.Normalize(d.OwnerMobile), mobileKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Turns the top 100 shared contacts and top 100 shared locations into subject pairs in
    /// ComparisonTable, skipping any finding already present. The key set is seeded from the rows
    /// the IMEI and direct-contact stages added. A finding with the same type, subjects and
    /// evidence is therefore never written twice, whichever subject comes first.
    /// </summary>
    private static void AddPairFindings(CrossDatasetFindings result)
    {
        HashSet<string> seenFindingKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ComparisonRow row in result.ComparisonTable)
        {
            seenFindingKeys.Add(BuildFindingKey(row.FindingType, row.SubjectA, row.SubjectB, row.Evidence));
        }

        void AddFinding(string findingType, string subjectA, string subjectB, string evidence)
        {
            // The cap is checked before the key is built, so a full table adds no keys. A false
            // Add means the same finding, with the subjects in either order, is already in the
            // table.
            if (result.ComparisonTable.Count >= MaxComparisonRows)
            {
                return;
            }

            string key = BuildFindingKey(findingType, subjectA, subjectB, evidence);
            if (!seenFindingKeys.Add(key))
            {
                return;
            }

            result.ComparisonTable.Add(new ComparisonRow
            {
                FindingType = findingType,
                SubjectA = subjectA,
                SubjectB = subjectB,
                Evidence = evidence
            });
        }

        foreach (SharedContact contact in result.SharedContacts.Take(100))
        {
            if (result.ComparisonTable.Count >= MaxComparisonRows)
            {
                break;
            }

            // Labels are ordered by activity before Distinct and Take. When more than
            // MaxPairSubjects subjects share a contact, the most active are kept, and a repeated
            // label keeps the position of its most active entry.
            List<string> labels = contact.Subjects
                .OrderByDescending(s => s.TotalActivity)
                .Select(s => s.SubjectLabel)
                .Where(label => !string.IsNullOrWhiteSpace(label))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MaxPairSubjects)
                .ToList();

            for (int i = 0; i < labels.Count; i++)
            {
                for (int j = i + 1; j < labels.Count; j++)
                {
                    AddFinding(UiText.fbl(), labels[i], labels[j], contact.Contact);
                }
            }
        }

        foreach (SharedLocation location in result.SharedLocations.Take(100))
        {
            // Once the table is full the whole method ends, since no later loop remains.
            if (result.ComparisonTable.Count >= MaxComparisonRows)
            {
                return;
            }

            List<string> labels = location.Subjects
                .OrderByDescending(s => s.ActivityCount)
                .Select(s => s.SubjectLabel)
                .Where(label => !string.IsNullOrWhiteSpace(label))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MaxPairSubjects)
                .ToList();

            // Evidence uses the site id and falls back to the cell id when SiteId is blank.
            string evidence = UiText.fbm() + location.SiteOrCellId;
            for (int i = 0; i < labels.Count; i++)
            {
                for (int j = i + 1; j < labels.Count; j++)
                {
                    AddFinding(UiText.fbn(), labels[i], labels[j], evidence);
                }
            }
        }
    }

    /// <summary>
    /// Builds a key that does not depend on subject order. Null subjects become UiText.dtb(), the
    /// pair is swapped so the smaller under case-insensitive comparison comes first, and the four
    /// parts are joined with UiText.dxu(). Subjects Bob and al give the same key as al and Bob,
    /// because al sorts first either way; the evidence is kept as given.
    /// </summary>
    private static string BuildFindingKey(string findingType, string subjectA, string subjectB, string evidence)
    {
        string first = subjectA ?? UiText.dtb();
        string second = subjectB ?? UiText.dtb();
        if (string.Compare(first, second, StringComparison.OrdinalIgnoreCase) > 0)
        {
            string swap = first;
            first = second;
            second = swap;
        }

        return findingType + UiText.dxu() + first + UiText.dxu() + second + UiText.dxu() + evidence;
    }

    /// <summary>
    /// The count arguments default to zero, which is how the IMEI stage records membership without
    /// totals. A null FirNo, OwnerMobile or ProfileName is replaced by a UiText value; CdrName is
    /// copied as is.
    /// </summary>
    private static DatasetSummary CreateDatasetSummary(DatasetInfo dataset, int recordCount = 0, int contactCount = 0, int imeiCount = 0, int cellSiteCount = 0)
    {
        return new DatasetSummary
        {
            DatasetId = dataset.DatasetId,
            FirNo = dataset.FirNo ?? UiText.dtb(),
            CdrName = dataset.CdrName,
            MobileNumber = dataset.OwnerMobile ?? UiText.eiv(),
            ProfileName = dataset.ProfileName ?? UiText.eiv(),
            RecordCount = recordCount,
            ContactCount = contactCount,
            ImeiCount = imeiCount,
            CellSiteCount = cellSiteCount
        };
    }

    /// <summary>
    /// Returns DateTime.MinValue for null or DBNull, and also for unparsable text, because TryParse
    /// leaves its out value at default, which is MinValue. Parsing uses the current culture, so the
    /// accepted formats depend on the machine's settings.
    /// </summary>
    private static DateTime ParseDate(object value)
    {
        if (value == null || value == DBNull.Value)
        {
            return DateTime.MinValue;
        }

        DateTime.TryParse(value.ToString(), out DateTime parsed);
        return parsed;
    }
}
