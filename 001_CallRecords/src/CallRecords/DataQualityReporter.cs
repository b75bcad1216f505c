/*
 * Counts data-quality problems among the call records matching an analysis filter and turns those
 * counts into warnings and errors. BuildReport builds one WHERE clause and parameter list, then
 * runs an aggregate query that returns all the named counts in a single row. It then reuses the
 * same command and clause for a duplicate count, so both queries cover exactly the same records.
 */
using System.Collections.Generic;
using System;
using System.Text;
using Cdr;
using CallAnalysis;
using System.Data.SQLite;

namespace CallRecords;

public class DataQualityReporter
{
    /// <summary>
    /// Throws ArgumentNullException for a null filter. When no record matches, only one warning is
    /// added and the other findings are skipped.
    /// </summary>
    public DatasetQualityReport BuildReport(AnalysisParameters filter)
    {
        if (filter == null)
            throw new ArgumentNullException(App.UiText.ebe());

        var qualityData = new DatasetQualityReport();
        var parameters = new List<SQLiteParameter>();
        var whereClause = BuildWhereClause(filter, parameters);

        using (var conn = CdrRepository.OpenConnection())
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = App.UiText.ehv() + whereClause;
                cmd.Parameters.AddRange(parameters.ToArray());

                using (var reader = cmd.ExecuteReader())
                {
                    // The aggregate query is expected to yield one row; if it yields none, no
                    // counts are read here.
                    if (reader.Read())
                    {
                        qualityData.TotalRecords = ReadCount(reader, App.UiText.ehw());
                        qualityData.MissingCoordinates = ReadCount(reader, App.UiText.ehx());
                        qualityData.MissingCellIds = ReadCount(reader, App.UiText.ehy());
                        qualityData.MissingSiteIds = ReadCount(reader, App.UiText.ehz());
                        qualityData.MissingTimestamps = ReadCount(reader, App.UiText.eia());
                        qualityData.InvalidDurations = ReadCount(reader, App.UiText.eib());
                        qualityData.InvalidMobileNumbers = ReadCount(reader, App.UiText.eic());
                        qualityData.MissingImei = ReadCount(reader, App.UiText.eid());
                        qualityData.MissingImsi = ReadCount(reader, App.UiText.eie());
                        qualityData.UnresolvedContacts = ReadCount(reader, App.UiText.eif());
                    }
                }

                // Get duplicate count
                cmd.CommandText = App.UiText.eig() + whereClause + App.UiText.eih();
                // Clearing before re-adding keeps each parameter from appearing twice. The
                // reader's block has already closed, so the command can run again.
                cmd.Parameters.Clear();
                cmd.Parameters.AddRange(parameters.ToArray());
                qualityData.DuplicateRecords = ToCount(cmd.ExecuteScalar());
            }
        }

        // Generate warnings and errors based on findings
        if (qualityData.TotalRecords == 0)
        {
            qualityData.Warnings.Add(App.UiText.eii());
            qualityData.ConflictingRecords = 0;
            qualityData.InvalidDates = 0;
            return qualityData;
        }

        // Each nonzero count becomes a message: the count formatted with the shared format text,
        // followed by its own message text.
        if (qualityData.MissingCoordinates > 0)
            qualityData.Warnings.Add(qualityData.MissingCoordinates.ToString(App.UiText.eij()) + App.UiText.eik());

        if (qualityData.MissingCellIds > 0)
            qualityData.Warnings.Add(qualityData.MissingCellIds.ToString(App.UiText.eij()) + App.UiText.eil());

        if (qualityData.MissingSiteIds > 0)
            qualityData.Warnings.Add(qualityData.MissingSiteIds.ToString(App.UiText.eij()) + App.UiText.eim());

        if (qualityData.MissingImei > 0)
            qualityData.Warnings.Add(qualityData.MissingImei.ToString(App.UiText.eij()) + App.UiText.ein());

        if (qualityData.MissingImsi > 0)
            qualityData.Warnings.Add(qualityData.MissingImsi.ToString(App.UiText.eij()) + App.UiText.eio());

        if (qualityData.UnresolvedContacts > 0)
            qualityData.Warnings.Add(qualityData.UnresolvedContacts.ToString(App.UiText.eij()) + App.UiText.eip());

        if (qualityData.DuplicateRecords > 0)
            qualityData.Warnings.Add(qualityData.DuplicateRecords.ToString(App.UiText.eij()) + App.UiText.eiq());

        // Invalid mobile numbers are the only finding reported as an error.
        if (qualityData.InvalidMobileNumbers > 0)
            qualityData.Errors.Add(qualityData.InvalidMobileNumbers.ToString(App.UiText.eij()) + App.UiText.eir());

        qualityData.ConflictingRecords = 0;
        // InvalidDates mirrors the missing-timestamp count, and ConflictingRecords is always zero.
        qualityData.InvalidDates = qualityData.MissingTimestamps;

        return qualityData;
    }

    /// <summary>
    /// Null or DBNull reads as 0. Otherwise Convert.ToInt32 is used, which throws OverflowException
    /// for counts beyond the int range.
    /// </summary>
    private int ReadCount(System.Data.IDataRecord reader, string columnName)
    {
        object value = reader[columnName];
        return (value == null || value == DBNull.Value)
            ? 0
            : Convert.ToInt32(value);
    }

    private int ToCount(object value)
    {
        return (value == null || value == DBNull.Value)
            ? 0
            : Convert.ToInt32(value);
    }

    private string BuildWhereClause(AnalysisParameters filterCriteria, List<SQLiteParameter> parameters)
    {
        // The FirId parameter is added before the shared filter builder runs, so it is always
        // bound whatever else the criteria hold.
        var whereClause = new StringBuilder(App.UiText.eis());
        parameters.Add(new SQLiteParameter(App.UiText.ebj(), filterCriteria.FirId));

        FilterSqlBuilder.AppendAllFilters(whereClause, parameters, filterCriteria, App.UiText.ebk());

        return whereClause.ToString();
    }
}
