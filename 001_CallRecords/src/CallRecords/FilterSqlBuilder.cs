/*
 * Appends SQL fragments and their SQLiteParameter objects for an AnalysisParameters selection onto
 * a caller's StringBuilder and parameter list, so the two must always be passed and used together.
 * Most filters begin with " AND (", so a WHERE condition must already precede them. A dataset
 * selection is written either as an IN list of numbered parameters or, when
 * UseTempSelectedDatasets is set, through the TempSelectedDatasets table, as a join or as a
 * subquery fragment. Dates are bound as text in the form the repository stores CallDateTime in
 * (UiText.dxy, current culture), so they compare with the stored text. ResolveEffectiveRange
 * narrows a selection by a RecordFilter before AppendDateParameters writes the result.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Text;
using CallAnalysis;

namespace CallRecords {


    /// <summary>Shared SQL filter helpers.</summary>
    public static class FilterSqlBuilder {

        public const int MaxBatchSize = 500;


        public const int MaxPageSize = 500;


        public const int ShortCodeMaxLength = 48;

        /// <summary>
        /// IsLargeDatasetSelection compares against this value inclusively.
        /// </summary>
        public const int LargeDatasetThreshold = 50;

        /// <summary>
        /// The same table name is used by both the join and the subquery form of the dataset
        /// filter.
        /// </summary>
        public const string TempDatasetsTableName = "TempSelectedDatasets";


        /// <summary>
        /// A null selection or a null list is not large; exactly 50 ids is.
        /// </summary>
        public static bool IsLargeDatasetSelection(AnalysisParameters selection) => selection?.DatasetIds != null && selection.DatasetIds.Count >= LargeDatasetThreshold;


        /// <summary>
        /// The feo fragment is appended first, even for a null selection. The FirId parameter is
        /// added only when no DatasetIds are present.
        /// </summary>
        public static void AppendFirIdFilter(StringBuilder sb, List<SQLiteParameter> parameters, AnalysisParameters selection, string prefix = "r.") {
            sb.Append(App.UiText.feo());
            if(selection == null) {
                return;
            }

            if(selection.DatasetIds != null && selection.DatasetIds.Count > 0) {
                return;
            }

            sb.Append(" AND (").Append(prefix).Append(App.UiText.fep());
            parameters.Add(new SQLiteParameter("@SelectedFirId", selection.FirId));
        }

        /// <summary>
        /// Writes ", alias" into a FROM list, then the temp join when enabled. Trailing dots are
        /// stripped, so "r." and "r" produce the same alias.
        /// </summary>
        public static void AppendSelectionClause(StringBuilder sb, AnalysisParameters selection, string recordAlias = "r", string tempAlias = "t") {
            string alias = (recordAlias ?? "r").TrimEnd('.');
            sb.Append(", ").Append(alias);
            AppendTempDatasetJoin(sb, selection, alias, tempAlias);
        }

        /// <summary>
        /// Throws on a blank table name before anything is written to the builder.
        /// </summary>
        public static void AppendIdentifierClause(StringBuilder sb, AnalysisParameters selection, string unionTableName, string unionAlias = "s", string tempAlias = "t") {
            if(string.IsNullOrWhiteSpace(unionTableName)) {
                throw new ArgumentException("Union table name is required.", nameof(unionTableName));
            }

            string alias = (unionAlias ?? "s").TrimEnd('.');
            sb.Append(" FROM ").Append(unionTableName).Append(' ').Append(alias);
            AppendTempDatasetJoin(sb, selection, alias, tempAlias);
        }


        /// <summary>
        /// Full analysis overrides every other field and reports no filters. Dataset ids are not
        /// counted as an analysis filter here.
        /// </summary>
        public static bool HasAnalysisFilters(AnalysisParameters selection) {
            if(selection == null || selection.IsFullAnalysis) {
                return false;
            }

            if(selection.StartDate.HasValue || selection.EndDate.HasValue) {
                return true;
            }

            if(!string.IsNullOrWhiteSpace(selection.ImeiFilter)) {
                return true;
            }

            if(!string.IsNullOrWhiteSpace(selection.ContactSearch)) {
                return true;
            }

            if(selection.MobileNumbers != null && selection.MobileNumbers.Count > 0) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A null builder, a null selection or a cleared UseTempSelectedDatasets flag writes
        /// nothing. Both aliases lose trailing dots before use.
        /// </summary>
        public static void AppendTempDatasetJoin(StringBuilder sb, AnalysisParameters selection, string recordAlias = "r", string tempAlias = "t") {
            if(selection == null || !selection.UseTempSelectedDatasets || sb == null) {
                return;
            }

            string record = (recordAlias ?? "r").TrimEnd('.');
            string temp = (tempAlias ?? "t").TrimEnd('.');
            sb.Append(" INNER JOIN ").Append(TempDatasetsTableName).Append(' ').Append(temp).Append(" ON ").Append(record)
               .Append(App.UiText.feu()).Append(temp).Append(App.UiText.fbc());
        }


        public static void AppendAllFilters(StringBuilder sb, List<SQLiteParameter> parameters, AnalysisParameters selection, string prefix = "r.") {
            AppendFilterClauses(sb, parameters, selection, prefix, includeDateRange: true, includeContactSearch: true);
        }


        public static void AppendFilterClauses(StringBuilder sb, List<SQLiteParameter> parameters, AnalysisParameters selection, string prefix, bool includeDateRange, bool includeContactSearch) {
            if(selection == null) {
                return;
            }
            // useTempTable false means a temp-table selection is written as the subquery fragment
            // rather than being skipped.
            AppendDatasetIdFilter(sb, parameters, selection, prefix, useTempTable: false);
            if(selection.IsFullAnalysis) {
                return;
            }
            if(selection.MobileNumbers != null && selection.MobileNumbers.Count > 0) {
                List<string> names = new List<string>();
                for(int i = 0; i < selection.MobileNumbers.Count; i++) {
                    string paramName = "@SelM" + i;
                    string mobile = selection.MobileNumbers[i];
                    string normalizedMobile = string.IsNullOrWhiteSpace(mobile) ? mobile : NumberNormalizer.Normalize(mobile);
                    names.Add(paramName);
                    parameters.Add(new SQLiteParameter(paramName, normalizedMobile));
                }

                sb.Append(" AND (").Append(prefix).Append("Pk_Mobile_No IN (")
                   .Append(string.Join(", ", names)).Append("))");
            }

            if(includeDateRange) {
                if(selection.StartDate.HasValue) {
                    sb.Append(" AND (").Append(prefix).Append("CallDatetime >= @SelStartDate) ");
                    parameters.Add(new SQLiteParameter("@SelStartDate", selection.StartDate.Value.ToString(App.UiText.dxy())));
                }
                if(selection.EndDate.HasValue) {
                    sb.Append(" AND (").Append(prefix).Append("CallDatetime <= @SelEndDate) ");
                    parameters.Add(new SQLiteParameter("@SelEndDate", selection.EndDate.Value.ToString(App.UiText.dxy())));
                }
            }

            if(!string.IsNullOrWhiteSpace(selection.ImeiFilter)) {
                sb.Append(" AND (").Append(prefix).Append("Imei_No LIKE @SelImei) ");
                parameters.Add(new SQLiteParameter("@SelImei", "%" + selection.ImeiFilter.Trim() + "%"));
            }

            if(includeContactSearch && !string.IsNullOrWhiteSpace(selection.ContactSearch)) {
                AppendPartyFilter(sb, parameters, prefix, selection.ContactSearch, "mainSearch");
            }
        }



        public static void AppendDatasetIdFilter(StringBuilder sb, List<SQLiteParameter> parameters, AnalysisParameters selection, string prefix = "r.", bool useTempTable = false) {
            if(selection == null) {
                return;
            }

            if(selection.UseTempSelectedDatasets) {
                if(useTempTable) {
                    return;
                }

                string column = prefix.EndsWith(".", StringComparison.Ordinal)
                    ? prefix + "FIR_ID" : prefix + App.UiText.fbc();
                sb.Append(App.UiText.ffe()).Append(TempDatasetsTableName)
                   .Append(App.UiText.fff()).Append(column).Append(')');
                return;
            }

            if(selection.DatasetIds != null && selection.DatasetIds.Count > 0) {
                List<string> names = new List<string>();
                for(int i = 0; i < selection.DatasetIds.Count; i++) {
                    names.Add("@SelFir" + i);
                    parameters.Add(new SQLiteParameter("@SelFir" + i, selection.DatasetIds[i]));
                }
                sb.Append(" AND (").Append(prefix).Append("FIR_ID IN (")
                   .Append(string.Join(", ", names)).Append("))");
            }
        }


        public static void AppendDateParameters(StringBuilder sb, List<SQLiteParameter> parameters, string alias,
            DateTime? from, DateTime? to, string contactSearch, string paramTag = "rec") {
            if(from.HasValue) {
                string startParam = "@" + paramTag + "StartDate";
                sb.Append(" AND (").Append(alias).Append(".CallDatetime >= ").Append(startParam).Append(')');
                parameters.Add(new SQLiteParameter(startParam, from.Value.ToString(App.UiText.dxy())));
            }
            if(to.HasValue) {
                string endParam = "@" + paramTag + "EndDate";
                sb.Append(" AND (").Append(alias).Append(".CallDatetime <= ").Append(endParam).Append(')');
                parameters.Add(new SQLiteParameter(endParam, to.Value.ToString(App.UiText.dxy())));
            }
            if(!string.IsNullOrWhiteSpace(contactSearch)) {
                AppendPartyFilter(sb, parameters, alias, contactSearch, paramTag + "Contact");
            }
        }



        /// <summary>
        /// contactSearch must not be null, since Trim is called on it directly. A value that
        /// normalizes to a valid number is bound exactly; anything else is bound as "%text%". The
        /// parameter name is "@" plus paramTag plus a suffix, so each call in one query needs its
        /// own tag.
        /// </summary>
        public static void AppendPartyFilter(StringBuilder sb, List<SQLiteParameter> parameters, string alias, string contactSearch, string paramTag) {
            string trimmed = contactSearch.Trim();
            string normalized = NumberNormalizer.NormalizeNullable(trimmed);

            if(!string.IsNullOrEmpty(normalized) && NumberNormalizer.IsValid(normalized)) {
                sb.Append(" AND (").Append(alias).Append(App.UiText.ffm()).Append(paramTag).Append(App.UiText.ffn());
                parameters.Add(new SQLiteParameter("@" + paramTag + App.UiText.ffn(), normalized));
                return;
            }

            sb.Append(" AND (").Append(alias).Append(App.UiText.ffo()).Append(paramTag).Append(App.UiText.ffp());
            parameters.Add(new SQLiteParameter("@" + paramTag + App.UiText.ffp(), "%" + trimmed + "%"));
        }


        /// <summary>
        /// The selection supplies the starting values unless it is a full analysis. The filter can
        /// only narrow the range: the later start and the earlier end win. A non-blank filter
        /// contact search replaces the selection's. Example: a selection covering days 1–31 and a
        /// filter from day 10 with no end give days 10–31.
        /// </summary>
        public static void ResolveEffectiveRange(AnalysisParameters selection, RecordFilter filter,
            out DateTime? from, out DateTime? to, out string contactSearch) {
            from = selection != null && !selection.IsFullAnalysis ? selection.StartDate : null;
            to = selection != null && !selection.IsFullAnalysis ? selection.EndDate : null;
            contactSearch = selection != null && !selection.IsFullAnalysis ? selection.ContactSearch : null;

            if(filter == null) {
                return;
            }

            if(filter.RecordFrom.HasValue) {
                from = !from.HasValue || filter.RecordFrom.Value > from.Value ? filter.RecordFrom.Value : from.Value;
            }
            if(filter.RecordTo.HasValue) {
                to = !to.HasValue || filter.RecordTo.Value < to.Value ? filter.RecordTo.Value : to.Value;
            }
            if(!string.IsNullOrWhiteSpace(filter.ContactSearch)) {
                contactSearch = filter.ContactSearch.Trim();
            }
        }
    }
}
