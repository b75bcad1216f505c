/*
 * Manages the call-record SQLite database: cases, imported datasets, call records, import
 * profiles, incident events and audit rows. Every public method opens its own connection through
 * OpenConnection and disposes it before returning, so no connection or transaction is shared
 * between public calls. Maintenance paths (CompactDatabase, RepairDatabase, ReprocessDataset,
 * RenormalizeRecords) chain private helpers that take the caller's connection and an optional
 * transaction. RebuildDataset is the common last step: it clears a dataset's derived rows and
 * recomputes them from its records. Call queries build a WHERE fragment in a StringBuilder
 * alongside a matching SQLiteParameter list, then add a whitelisted ORDER BY and paging
 * parameters. Reader helpers map rows to objects and tolerate missing columns, NULLs and
 * unparseable dates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CallAnalysis;
using CallRecords;
using Newtonsoft.Json;
using UiText = App.UiText;
using CallRecord = CallRecords.CallRecord;
using CallRecord2 = CallRecords.CallRecord2;
using ImportProfile = CallRecords.ImportProfile;

namespace Cdr
{
    /// <summary>
    /// Declares no fields of its own, so calls do not depend on each other through instance state.
    /// Everything they share lives in the database and in the AppEnvironment settings each
    /// connection is built from.
    /// </summary>
    public class CdrRepository : RepositoryBase
    {
        /// <summary>
        /// Picks SiteId when it is non-blank after trimming, otherwise CellId when non-blank,
        /// otherwise an empty string. For example, SiteId ' ' with CellId 'A12' yields 'A12', and
        /// both blank yields ''. The inner NULLIF turns whitespace-only values into NULL so that
        /// COALESCE skips them.
        /// </summary>
        private const string SectorSourceExpression = "TRIM(COALESCE(NULLIF(TRIM(COALESCE(SiteId,'')), ''), NULLIF(TRIM(COALESCE(CellId,'')), ''), ''))";

        /// <summary>
        /// The case is joined through the dataset's CaseId, or through FIRID when CaseId is 0, so
        /// older rows that only carry FIRID still find their case. PrimaryMobile is the most
        /// frequent non-empty MobileNumber among the dataset's records. If the dataset has no such
        /// records, it falls back to the trimmed OwnerMobile, and to NULL when that is blank. With
        /// 120 records for one number and 30 for another, the first number wins.
        /// </summary>
        private const string DatasetSelectSql = @"
                        SELECT d.*,
                            c.CaseId AS CaseIdResolved,
                            c.FirNo AS FIRNO,
                            c.PsName AS PS,
                            c.FirDated AS CaseFirDated,
                            c.UnderSection AS CaseUnderSection,
                            c.IncidentDateTime AS CaseIncidentDateTime,
                            ip.ProfileName AS ImportProfileName,
                            COALESCE(
                                (SELECT r.MobileNumber FROM CDR_Record r
                                 WHERE r.DatasetId = d.DatasetId
                                   AND r.MobileNumber IS NOT NULL AND r.MobileNumber != ''
                                 GROUP BY r.MobileNumber
                                 ORDER BY COUNT(*) DESC LIMIT 1),
                                NULLIF(TRIM(d.OwnerMobile), '')
                            ) AS PrimaryMobile
                        FROM CDR_Dataset d
                        LEFT JOIN CDR_Case c ON c.CaseId = COALESCE(NULLIF(d.CaseId, 0), d.FIRID)
                        LEFT JOIN CDR_ImportProfile ip ON ip.ProfileId = d.ProfileId";

        /// <summary>
        /// LEFT JOIN keeps records whose FIRID matches no case; for those rows CaseFirNo is NULL,
        /// which ReadCallRecord turns into an empty FirNo.
        /// </summary>
        private const string RecordSelectSql = @"
            SELECT r.*, c.FirNo AS CaseFirNo
            FROM CDR_Record r
            LEFT JOIN CDR_Case c ON c.CaseId = r.FIRID";

        /// <summary>
        /// Returns an open connection that the caller owns and must dispose. The UiText.hoa()
        /// statement runs on it before it is handed out, so every statement issued through this
        /// method runs after that one on the same connection.
        /// </summary>
        public static SQLiteConnection OpenConnection()
        {
            SQLiteConnection connection = new SQLiteConnection(AppEnvironment.CdrDbConnectionString);
            try
            {
                connection.Open();
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // A failure of this statement throws out of OpenConnection, so no repository
                    // method runs its own SQL without this statement having succeeded first.
                    command.CommandText = UiText.hoa();
                    command.ExecuteNonQuery();
                }
            }
            catch
            {
                connection.Dispose();
                throw;
            }
            return connection;
        }

        /// <summary>
        /// Another entry point with the same behaviour as OpenConnection.
        /// </summary>
        public static SQLiteConnection ConnectDefault()
        {
            return OpenConnection();
        }

        /// <summary>
        /// Runs a fixed sequence of maintenance statements on the database file and reports file
        /// sizes and freelist page counts measured before and after. It throws
        /// FileNotFoundException when the configured path is blank or the file is absent. It uses
        /// its own connection string rather than OpenConnection, so the hoa() statement is not
        /// applied here.
        /// </summary>
        public DatabaseCompactionReport CompactDatabase()
        {
            string path = AppEnvironment.CdrDatabasePath;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                throw new FileNotFoundException(UiText.hob(), path);
            }
            // Finalizing pending objects and then clearing every pool releases connections that
            // are still held. Their handles are then closed before the file sizes are taken and
            // before the statements below run.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            SQLiteConnection.ClearAllPools();
            // Measures the main file plus two side files named by appending hoc() and hod() to the
            // path. GetFileSizeBytes reports a missing side file as 0, so a report can show 0
            // there.
            long bytesBeforeMain = GetFileSizeBytes(path);
            long bytesBeforeWal = GetFileSizeBytes(path + UiText.hoc());
            long bytesBeforeShm = GetFileSizeBytes(path + UiText.hod());
            long freelistPagesBefore = 0L;
            string journalModeBefore = UiText.dtb();
            string connectionString = UiText.dwl() + path + UiText.hoe();
            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            {
                connection.Open();
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // Allows each statement up to 600 seconds. That is ten minutes, far above the
                    // default timeout, because a whole-file operation on a large database can take
                    // that long.
                    command.CommandTimeout = 600;
                    // hof() is not wrapped in a try, so its failure aborts the method; the
                    // optional statements that follow are each allowed to fail without stopping
                    // the rest.
                    command.CommandText = UiText.hof();
                    command.ExecuteNonQuery();
                    command.CommandText = UiText.hog();
                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    catch
                    {
                    }
                    // The 'before' journal mode and freelist count are read after hof() and hog()
                    // have already run, so they reflect the state after those two statements, not
                    // the state on entry.
                    journalModeBefore = ReadPragmaString(command, UiText.hoh());
                    freelistPagesBefore = ReadPragmaLong(command, UiText.hoi());
                    // hoj() runs here and again after hom() and hon(); a failure in either run is
                    // ignored.
                    command.CommandText = UiText.hoj();
                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    catch
                    {
                    }
                    command.CommandText = UiText.hok();
                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    catch
                    {
                    }
                    // Like hof(), hol() is mandatory. If it throws, the method exits without
                    // measuring the 'after' sizes and returns no report.
                    command.CommandText = UiText.hol();
                    command.ExecuteNonQuery();
                    command.CommandText = UiText.hom();
                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    catch
                    {
                    }
                    command.CommandText = UiText.hon();
                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    catch
                    {
                    }
                    // Second run of hoj(), after hom() and hon(), so its effect applies to the
                    // state those statements left.
                    command.CommandText = UiText.hoj();
                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    catch
                    {
                    }
                    // hoo() is the last statement, the same one RepairDatabase ends with; its
                    // failure is ignored.
                    command.CommandText = UiText.hoo();
                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    catch
                    {
                    }
                }
            }
            // Pools are cleared again so that the connection just disposed really releases the
            // file before the 'after' sizes are read.
            SQLiteConnection.ClearAllPools();
            long bytesAfterMain = GetFileSizeBytes(path);
            long bytesAfterWal = GetFileSizeBytes(path + UiText.hoc());
            long bytesAfterShm = GetFileSizeBytes(path + UiText.hod());
            long freelistPagesAfter = 0L;
            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            {
                connection.Open();
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    freelistPagesAfter = ReadPragmaLong(command, UiText.hoi());
                }
            }
            // Callers derive the savings themselves. For example, BytesBeforeMain 50,000,000 and
            // BytesAfterMain 38,000,000 mean 12,000,000 bytes were reclaimed from the main file.
            return new DatabaseCompactionReport
            {
                Path = path,
                JournalModeBefore = journalModeBefore,
                FreelistPagesBefore = freelistPagesBefore,
                FreelistPagesAfter = freelistPagesAfter,
                BytesBeforeMain = bytesBeforeMain,
                BytesBeforeWal = bytesBeforeWal,
                BytesBeforeShm = bytesBeforeShm,
                BytesAfterMain = bytesAfterMain,
                BytesAfterWal = bytesAfterWal,
                BytesAfterShm = bytesAfterShm
            };
        }

        /// <summary>
        /// Never throws. It returns the length for an existing file and 0 for a missing file or any
        /// error, such as an access failure on a file another process holds.
        /// </summary>
        private static long GetFileSizeBytes(string path)
        {
            try
            {
                return File.Exists(path) ? new FileInfo(path).Length : 0;
            }
            catch
            {
                return 0L;
            }
        }

        private static long ReadPragmaLong(SQLiteCommand cmd, string pragma)
        {
            cmd.CommandText = pragma;
            object obj = cmd.ExecuteScalar();
            if (obj != null && obj != DBNull.Value)
            {
                return Convert.ToInt64(obj);
            }
            return 0L;
        }

        /// <summary>
        /// A null result becomes UiText.dtb(), so the caller always gets a string.
        /// </summary>
        private static string ReadPragmaString(SQLiteCommand cmd, string pragma)
        {
            cmd.CommandText = pragma;
            return cmd.ExecuteScalar()?.ToString() ?? UiText.dtb();
        }

        /// <summary>
        /// Brings an existing database up to the current layout, in this order: hop(), hof(), then
        /// rebuilding matching tables, adding columns, EnsureSchema, RunMigrations, the case and
        /// sector backfills, and finally hoo(). There is no surrounding transaction, so steps that
        /// finish before a later failure stay applied. Every step is written to be repeatable, so
        /// running repair again on an already repaired database is expected.
        /// </summary>
        public void RepairDatabase()
        {
            using SQLiteConnection conn = OpenConnection();
            using (SQLiteCommand command = conn.CreateCommand())
            {
                command.CommandText = UiText.hop();
                command.ExecuteNonQuery();
            }
            using (SQLiteCommand command = conn.CreateCommand())
            {
                command.CommandText = UiText.hof();
                command.ExecuteNonQuery();
            }
            // Tables are rebuilt before columns are added, so the TryAddColumn calls below also
            // reach the freshly recreated tables.
            RebuildLegacyTables(conn);
            // Each column is added only if the ALTER succeeds; an existing column raises
            // SQLiteException, which TryAddColumn ignores. The columns added to hoq() here (hor,
            // hot, hov, hox, dwu, hpa among them) are the ones ReadDataset and BackfillCases later
            // read, and ReadDataset checks for each before use so older files still load.
            TryAddColumn(conn, UiText.hoq(), UiText.hor(), UiText.hos());
            TryAddColumn(conn, UiText.hoq(), UiText.hot(), UiText.hou());
            TryAddColumn(conn, UiText.hoq(), UiText.hov(), UiText.how());
            TryAddColumn(conn, UiText.hoq(), UiText.hox(), UiText.hou());
            TryAddColumn(conn, UiText.hoq(), UiText.dwu(), UiText.how());
            TryAddColumn(conn, UiText.hoq(), UiText.hoy(), UiText.hou());
            TryAddColumn(conn, UiText.hoq(), UiText.hoz(), UiText.how());
            TryAddColumn(conn, UiText.hoq(), UiText.hpa(), UiText.hpb());
            // The columns added to hpc() are typed with hpd(), hou() and how(), the same type
            // strings used for hoq() above.
            TryAddColumn(conn, UiText.hpc(), UiText.esg(), UiText.hpd());
            TryAddColumn(conn, UiText.hpc(), UiText.esh(), UiText.hpd());
            TryAddColumn(conn, UiText.hpc(), UiText.edb(), UiText.hou());
            TryAddColumn(conn, UiText.hpc(), UiText.edj(), UiText.how());
            TryAddColumn(conn, UiText.hpc(), UiText.edk(), UiText.how());
            TryAddColumn(conn, UiText.hpc(), UiText.edl(), UiText.hou());
            // Runs after the columns exist, since EnsureSchema and the migrations may refer to
            // them.
            EnsureSchema(conn);
            RunMigrations(conn);
            // BackfillCases reads the dataset rows, including the hox() column added above, to
            // create missing case rows. It must therefore come after the schema steps.
            BackfillCases(conn);
            // Sector backfill runs last among the data steps; it probes for its columns first and
            // does nothing when they are absent.
            BackfillSectorColumns(conn);
            using (SQLiteCommand command = conn.CreateCommand())
            {
                // Same closing statement as CompactDatabase; a failure here is ignored so repair
                // still returns normally.
                command.CommandText = UiText.hoo();
                try
                {
                    command.ExecuteNonQuery();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Runs the single hpe() statement on a new connection; unlike the maintenance steps above,
        /// any failure propagates to the caller.
        /// </summary>
        public void RunCleanupScript()
        {
            using SQLiteConnection conn = OpenConnection();
            using (SQLiteCommand command = conn.CreateCommand())
            {
                command.CommandText = UiText.hpe();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Rebuilds one dataset's derived data inside a single transaction, so a failure or
        /// cancellation leaves the dataset exactly as it was. Non-positive ids return immediately
        /// without opening a connection.
        /// </summary>
        public void ReprocessDataset(int datasetId, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (datasetId <= 0)
            {
                return;
            }
            using SQLiteConnection conn = OpenConnection();
            using SQLiteTransaction tx = conn.BeginTransaction();
            try
            {
                RebuildDataset(conn, tx, datasetId, cancellationToken);
                tx.Commit();
            }
            catch
            {
                // A failing rollback is swallowed so that the original exception, including
                // OperationCanceledException, is what the caller receives.
                try
                {
                    tx.Rollback();
                }
                catch
                {
                }
                throw;
            }
        }

        /// <summary>
        /// Collects all dataset ids first and closes that connection, then reprocesses each dataset
        /// with its own connection and transaction. A failure or cancellation after k datasets
        /// therefore leaves those k committed. Progress is reported twice per dataset, before and
        /// after. For 3 datasets the counts go 0/3, 1/3, 1/3, 2/3, 2/3, 3/3. The return value
        /// equals the number of datasets finished.
        /// </summary>
        public int ReprocessAllDatasets(IProgress<(int Processed, int Total, string Note)> progress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            List<int> datasetIds;
            using (SQLiteConnection connection = OpenConnection())
            {
                using SQLiteCommand command = connection.CreateCommand();
                command.CommandText = UiText.hpf();
                datasetIds = new List<int>();
                using SQLiteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    datasetIds.Add(Convert.ToInt32(reader[0]));
                }
            }
            int total = datasetIds.Count;
            int processed = 0;
            foreach (int datasetId in datasetIds)
            {
                // Checked before each dataset; inside a dataset, RebuildDataset checks again
                // between its statements.
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report((processed, total, $"{UiText.hpg()}{datasetId}{UiText.fod()}"));
                ReprocessDataset(datasetId, cancellationToken);
                processed++;
                progress?.Report((processed, total, $"{UiText.hph()}{datasetId}"));
            }
            return processed;
        }

        /// <summary>
        /// Runs no DELETE itself. It keeps the positive, distinct ids and checks them against the
        /// database in batches of 400, stopping at the first batch that fails. A null or empty
        /// input returns false. For 1,000 ids the batches hold 400, 400 and 200 parameters, which
        /// bounds the parameter count of each statement.
        /// </summary>
        public bool ValidateFirIds(IEnumerable<int> firIds)
        {
            List<int> ids = firIds?.Where(x => x > 0).Distinct().ToList();
            if (ids == null || ids.Count == 0)
            {
                return false;
            }
            using SQLiteConnection conn = OpenConnection();
            for (int i = 0; i < ids.Count; i += 400)
            {
                List<int> batch = ids.Skip(i).Take(400).ToList();
                if (!ValidateFirIdBatch(conn, batch))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns false when the first count, from hpi(), is zero or less. Otherwise it returns
        /// true only when the second count, from hpj(), is exactly zero.
        /// </summary>
        public bool HasOrphanRecords()
        {
            using SQLiteConnection connection = OpenConnection();
            using SQLiteCommand command = connection.CreateCommand();
            command.CommandText = UiText.hpi();
            if (Convert.ToInt32(command.ExecuteScalar()) <= 0)
            {
                return false;
            }
            command.CommandText = UiText.hpj();
            return Convert.ToInt32(command.ExecuteScalar()) == 0;
        }

        /// <summary>
        /// Binds each id as UiText.ffg() plus its index and joins the names with efn() into one
        /// list shared by two statements on the same command. The hpl() form must count 0. The
        /// efo() form must count exactly the batch size: a batch of 400 ids needs a count of 400.
        /// Because the caller passes distinct ids, duplicates cannot inflate the expected total.
        /// </summary>
        private static bool ValidateFirIdBatch(SQLiteConnection conn, List<int> firIds)
        {
            using SQLiteCommand command = conn.CreateCommand();
            List<string> parameterNames = new List<string>();
            for (int i = 0; i < firIds.Count; i++)
            {
                parameterNames.Add(UiText.ffg() + i);
                command.Parameters.AddWithValue(UiText.ffg() + i, firIds[i]);
            }
            string joined = string.Join(UiText.efn(), parameterNames);
            command.CommandText = UiText.hpk() + joined + UiText.hpl();
            if (Convert.ToInt32(command.ExecuteScalar()) > 0)
            {
                return false;
            }
            command.CommandText = UiText.hpk() + joined + UiText.efo();
            return Convert.ToInt32(command.ExecuteScalar()) == firIds.Count;
        }

        /// <summary>
        /// Runs three statements (hpn, hpo, hpp) for one dataset id bound to hpm(). Each failure is
        /// ignored, so the later statements still run when an earlier one fails, for instance on a
        /// database where its table does not exist yet. When tx is given, the statements commit or
        /// roll back together with the caller's work.
        /// </summary>
        private static void ClearDatasetArtifacts(SQLiteConnection conn, SQLiteTransaction tx, int datasetId)
        {
            using SQLiteCommand command = conn.CreateCommand();
            if (tx != null)
            {
                command.Transaction = tx;
            }
            command.Parameters.AddWithValue(UiText.hpm(), datasetId);
            command.CommandText = UiText.hpn();
            try
            {
                command.ExecuteNonQuery();
            }
            catch
            {
            }
            command.CommandText = UiText.hpo();
            try
            {
                command.ExecuteNonQuery();
            }
            catch
            {
            }
            command.CommandText = UiText.hpp();
            try
            {
                command.ExecuteNonQuery();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears the dataset's derived rows, looks up its case id and record count, runs the three
        /// rebuild statements, then writes a summary row update. If the case lookup yields no
        /// value, the method returns after clearing, so such a dataset ends with its derived rows
        /// removed and nothing rebuilt. Cancellation is checked between the expensive statements so
        /// a cancelled rebuild can roll back in the caller's transaction.
        /// </summary>
        private void RebuildDataset(SQLiteConnection conn, SQLiteTransaction tx, int datasetId, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ClearDatasetArtifacts(conn, tx, datasetId);
            int caseId;
            int recordCount;
            using (SQLiteCommand command = conn.CreateCommand())
            {
                if (tx != null)
                {
                    command.Transaction = tx;
                }
                command.CommandText = UiText.hpq();
                command.Parameters.AddWithValue(UiText.hpm(), datasetId);
                object obj = command.ExecuteScalar();
                if (obj == null || obj == DBNull.Value)
                {
                    return;
                }
                caseId = Convert.ToInt32(obj);
                // Parameters are cleared so the count query sees only the single hpm() binding it
                // needs.
                command.Parameters.Clear();
                command.CommandText = UiText.hpr();
                command.Parameters.AddWithValue(UiText.hpm(), datasetId);
                recordCount = Convert.ToInt32(command.ExecuteScalar());
            }
            cancellationToken.ThrowIfCancellationRequested();
            using SQLiteCommand rebuildCommand = conn.CreateCommand();
            if (tx != null)
            {
                rebuildCommand.Transaction = tx;
            }
            // The rebuild statements can scan every record of a large dataset, so they get the
            // same 600-second allowance as compaction.
            rebuildCommand.CommandTimeout = 600;
            rebuildCommand.Parameters.AddWithValue(UiText.hps(), datasetId);
            rebuildCommand.Parameters.AddWithValue(UiText.ebj(), caseId);
            rebuildCommand.CommandText = UiText.hpt();
            rebuildCommand.ExecuteNonQuery();
            cancellationToken.ThrowIfCancellationRequested();
            rebuildCommand.CommandText = UiText.hpu();
            rebuildCommand.ExecuteNonQuery();
            cancellationToken.ThrowIfCancellationRequested();
            rebuildCommand.CommandText = UiText.hpv();
            rebuildCommand.ExecuteNonQuery();
            rebuildCommand.CommandText = UiText.hpw();
            // The final update uses a different parameter set (time, count, id), so the rebuild
            // bindings are dropped first.
            rebuildCommand.Parameters.Clear();
            // The stamp is UTC here, while SaveCase, SaveProfile, InsertCallRecords and the audit
            // writers stamp local time with DateTime.Now.
            rebuildCommand.Parameters.AddWithValue(UiText.hpx(), DateTime.UtcNow.ToString(UiText.dxy()));
            rebuildCommand.Parameters.AddWithValue(UiText.hpy(), recordCount);
            rebuildCommand.Parameters.AddWithValue(UiText.hps(), datasetId);
            rebuildCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Decides whether later queries should read the selection from the saved link table
        /// instead of inline id lists. The flag is reset first, so if resolving or saving throws,
        /// the selection stays on the inline filters. For a selection FilterSqlBuilder does not
        /// treat as large, the link table is emptied and false is returned. Only after a successful
        /// save is UseTempSelectedDatasets set, which makes GetSelectPrefix pick the other prefix.
        /// </summary>
        public bool ReconcileCaseLinks(AnalysisParameters selectedDatasets, IEnumerable<(int FirId, int DatasetId)> knownFirIds = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (selectedDatasets == null)
            {
                return false;
            }
            selectedDatasets.UseTempSelectedDatasets = false;
            if (!FilterSqlBuilder.IsLargeDatasetSelection(selectedDatasets))
            {
                ClearCaseLinks();
                return false;
            }
            List<(int FirId, int DatasetId)> rows = ResolveFirIds(selectedDatasets.DatasetIds, knownFirIds);
            SaveCaseLinks(rows, cancellationToken);
            selectedDatasets.UseTempSelectedDatasets = true;
            return true;
        }

        /// <summary>
        /// Replaces the whole link table in one transaction: the table is always emptied with
        /// hpz(), even when there is nothing to insert. Rows with FirId of zero or less are
        /// dropped, and only the first row per FirId is kept. A null input empties the table.
        /// Cancellation is checked every 128 rows, when the incremented count has its low seven
        /// bits clear: at 128, 256 and so on, and once more before commit.
        /// </summary>
        public void SaveCaseLinks(IEnumerable<(int FirId, int DatasetId)> rows, CancellationToken cancellationToken = default(CancellationToken))
        {
            List<(int FirId, int DatasetId)> list = rows?.Where(x => x.FirId > 0).GroupBy(x => x.FirId).Select(g => g.First()).ToList() ?? new List<(int FirId, int DatasetId)>();
            using SQLiteConnection connection = OpenConnection();
            using SQLiteTransaction transaction = connection.BeginTransaction();
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = UiText.hpz();
                command.ExecuteNonQuery();
            }
            // The insert command is prepared once with two typed parameters whose values are
            // reassigned per row, avoiding a new command per link.
            if (list.Count > 0)
            {
                using SQLiteCommand insertCommand = connection.CreateCommand();
                insertCommand.Transaction = transaction;
                insertCommand.CommandText = UiText.hqa();
                SQLiteParameter firIdParameter = insertCommand.Parameters.Add(UiText.ffg(), DbType.Int32);
                SQLiteParameter datasetIdParameter = insertCommand.Parameters.Add(UiText.hqb(), DbType.Int32);
                int count = 0;
                foreach (var item in list)
                {
                    if (((++count) & 0x7F) == 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    firIdParameter.Value = item.FirId;
                    datasetIdParameter.Value = item.DatasetId;
                    insertCommand.ExecuteNonQuery();
                }
            }
            // Cancelling at this point disposes the transaction without commit, which rolls back
            // both the inserts and the emptying of the table, so the previous links remain.
            cancellationToken.ThrowIfCancellationRequested();
            transaction.Commit();
        }

        /// <summary>
        /// Empties the link table with the same hpz() statement, outside any transaction.
        /// </summary>
        public void ClearCaseLinks()
        {
            using SQLiteConnection connection = OpenConnection();
            using SQLiteCommand command = connection.CreateCommand();
            command.CommandText = UiText.hpz();
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Produces one pair per positive, distinct id from datasetIds. The ids are looked up as
        /// keys of a map built from knownFirIds, where a later entry for the same FirId overrides
        /// an earlier one. Ids missing from the map are queried in batches of 400, and each
        /// returned row stores column dwr() under column dwt(). An id still not found is paired
        /// with 0. For example, ids [5, 9] with known {5→2} and a returned row 9→3 give [(5,2),
        /// (9,3)].
        /// </summary>
        private List<(int FirId, int DatasetId)> ResolveFirIds(IList<int> datasetIds, IEnumerable<(int FirId, int DatasetId)> knownFirIds)
        {
            List<int> ids = datasetIds?.Where(x => x > 0).Distinct().ToList() ?? new List<int>();
            Dictionary<int, int> knownFirs = new Dictionary<int, int>();
            if (knownFirIds != null)
            {
                foreach (var knownFirId in knownFirIds)
                {
                    int firId = knownFirId.FirId;
                    int datasetId = knownFirId.DatasetId;
                    if (firId > 0)
                    {
                        knownFirs[firId] = datasetId;
                    }
                }
            }
            // Only ids absent from the map reach the database. When every id is known, no
            // connection is opened.
            List<int> unknownIds = ids.Where(x => !knownFirs.ContainsKey(x)).ToList();
            if (unknownIds.Count > 0)
            {
                using SQLiteConnection connection = OpenConnection();
                for (int i = 0; i < unknownIds.Count; i += 400)
                {
                    int batchSize = Math.Min(400, unknownIds.Count - i);
                    List<string> parameterNames = new List<string>(batchSize);
                    using SQLiteCommand command = connection.CreateCommand();
                    for (int j = 0; j < batchSize; j++)
                    {
                        string parameterName = UiText.ffg() + j;
                        parameterNames.Add(parameterName);
                        command.Parameters.AddWithValue(parameterName, unknownIds[i + j]);
                    }
                    command.CommandText = UiText.hqc() + string.Join(UiText.efn(), parameterNames) + UiText.efo();
                    using SQLiteDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        int key = Convert.ToInt32(reader[UiText.dwt()]);
                        knownFirs[key] = Convert.ToInt32(reader[UiText.dwr()]);
                    }
                }
            }
            List<(int FirId, int DatasetId)> result = new List<(int FirId, int DatasetId)>(ids.Count);
            foreach (int id in ids)
            {
                knownFirs.TryGetValue(id, out var value);
                result.Add((id, value));
            }
            return result;
        }

        /// <summary>
        /// Adds one column by concatenating the table, column and type into the statement, so these
        /// arguments are identifiers taken from UiText rather than bound values. A SQLiteException,
        /// such as the one raised for an existing column, is ignored, which keeps repair
        /// repeatable. Any other exception type still propagates.
        /// </summary>
        private static void TryAddColumn(SQLiteConnection conn, string tableName, string columnName, string columnType)
        {
            using SQLiteCommand command = conn.CreateCommand();
            try
            {
                command.CommandText = $"{UiText.hqd()}{tableName}{UiText.hqe()}{columnName}{UiText.dvj()}{columnType}";
                command.ExecuteNonQuery();
            }
            catch (SQLiteException)
            {
            }
        }

        /// <summary>
        /// Runs hqf() once. Unlike the migrations, a failure here propagates and stops
        /// RepairDatabase.
        /// </summary>
        private static void EnsureSchema(SQLiteConnection conn)
        {
            using SQLiteCommand command = conn.CreateCommand();
            command.CommandText = UiText.hqf();
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs hqg(), hqh() and hqi() in that order on one command. Each failure is ignored, so a
        /// migration that is already applied or not applicable does not block the next one.
        /// </summary>
        private static void RunMigrations(SQLiteConnection conn)
        {
            using SQLiteCommand cmd = conn.CreateCommand();
            cmd.CommandText = UiText.hqg();
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch
            {
            }
            cmd.CommandText = UiText.hqh();
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch
            {
            }
            cmd.CommandText = UiText.hqi();
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates case rows for dataset ids returned by hqj(), keeping only the first row per
        /// dwr() value and its parsed hox() incident date. When the query itself fails with
        /// SQLiteException, for example on a database without those tables, it returns without
        /// changes. For each id it looks up details in the main database and falls back to
        /// generated values when nothing is found. It then inserts the case and links it. Insert
        /// and link failures are ignored, so ids that already have a case are passed over quietly.
        /// </summary>
        private static void BackfillCases(SQLiteConnection conn)
        {
            List<(int FirId, DateTime? ImportedIncidentDate)> list = new List<(int, DateTime?)>();
            using (SQLiteCommand command = conn.CreateCommand())
            {
                command.CommandText = UiText.hqj();
                try
                {
                    using SQLiteDataReader reader = command.ExecuteReader();
                    HashSet<int> seen = new HashSet<int>();
                    while (reader.Read())
                    {
                        int firId = Convert.ToInt32(reader[UiText.dwr()]);
                        if (seen.Add(firId))
                        {
                            DateTime? incidentDate = null;
                            // DateTime.TryParse uses the current culture; a value that does not
                            // parse leaves the incident date null rather than failing the
                            // backfill.
                            if (reader[UiText.hox()] != DBNull.Value && DateTime.TryParse(reader[UiText.hox()].ToString(), out var parsedIncident))
                            {
                                incidentDate = parsedIncident;
                            }
                            list.Add((firId, incidentDate));
                        }
                    }
                }
                catch (SQLiteException)
                {
                    return;
                }
            }
            if (list.Count == 0)
            {
                return;
            }
            foreach (var (firId, importedIncidentDate) in list)
            {
                string caseNumber = null;
                string psName = null;
                DateTime? firDated = null;
                DateTime? incidentDateTime = importedIncidentDate;
                // A new connection to the main database is opened for every id, and any failure
                // there is ignored, leaving the fallbacks below in place.
                try
                {
                    using SQLiteConnection mainConnection = new SQLiteConnection(AppEnvironment.MainDbConnectionString);
                    mainConnection.Open();
                    using SQLiteCommand lookupCommand = mainConnection.CreateCommand();
                    lookupCommand.CommandText = UiText.hqk();
                    lookupCommand.Parameters.AddWithValue(UiText.hpm(), firId);
                    using SQLiteDataReader lookupReader = lookupCommand.ExecuteReader();
                    if (lookupReader.Read())
                    {
                        caseNumber = lookupReader[UiText.hql()]?.ToString()?.Trim();
                        psName = lookupReader[UiText.fec()]?.ToString()?.Trim();
                        // A date equal to default(DateTime) counts as absent. The FIR date becomes
                        // the incident date only when hqj() supplied none, so an imported incident
                        // time always wins.
                        if (DateParser.TryParseDate(lookupReader[UiText.hqm()]?.ToString()?.Trim(), out var parsedDate) && parsedDate != default(DateTime))
                        {
                            firDated = parsedDate;
                            if (!incidentDateTime.HasValue)
                            {
                                incidentDateTime = parsedDate;
                            }
                        }
                    }
                }
                catch
                {
                }
                if (string.IsNullOrWhiteSpace(caseNumber))
                {
                    // With no case number available, it is generated from hqn() and the id. For id
                    // 42 the result is hqn() followed by 42.
                    caseNumber = $"{UiText.hqn()}{firId}";
                }
                if (string.IsNullOrWhiteSpace(psName))
                {
                    psName = UiText.dtb();
                }
                // The generated or looked-up number is made unique per police station before
                // insertion, so two ids with the same number and station don't collide.
                caseNumber = MakeUniqueCaseNumber(conn, caseNumber, psName, firId);
                string now = DateTime.Now.ToString(UiText.dxy());
                using (SQLiteCommand insertCommand = conn.CreateCommand())
                {
                    insertCommand.CommandText = UiText.hqo();
                    insertCommand.Parameters.AddWithValue(UiText.hpm(), firId);
                    insertCommand.Parameters.AddWithValue(UiText.hqp(), caseNumber);
                    // The FIR date is stored with the dvv() format and the incident time with
                    // dxy(), the same formats SaveCase writes. Both are NULL when absent.
                    insertCommand.Parameters.AddWithValue(UiText.hqq(), firDated.HasValue ? (object)firDated.Value.ToString(UiText.dvv()) : DBNull.Value);
                    insertCommand.Parameters.AddWithValue(UiText.hqr(), incidentDateTime.HasValue ? (object)incidentDateTime.Value.ToString(UiText.dxy()) : DBNull.Value);
                    insertCommand.Parameters.AddWithValue(UiText.hqs(), DBNull.Value);
                    insertCommand.Parameters.AddWithValue(UiText.hqt(), psName ?? UiText.dtb());
                    insertCommand.Parameters.AddWithValue(UiText.hqu(), now);
                    insertCommand.Parameters.AddWithValue(UiText.hqv(), now);
                    try
                    {
                        insertCommand.ExecuteNonQuery();
                    }
                    catch
                    {
                    }
                }
                using SQLiteCommand linkCommand = conn.CreateCommand();
                // Binds the same id to hqx() and ebj(), so the dataset and the case it is linked
                // to share one id.
                linkCommand.CommandText = UiText.hqw();
                linkCommand.Parameters.AddWithValue(UiText.hqx(), firId);
                linkCommand.Parameters.AddWithValue(UiText.ebj(), firId);
                try
                {
                    linkCommand.ExecuteNonQuery();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Keeps the number when no case with that number and station exists, or when the existing
        /// one has the given id. Otherwise it appends hra() and the id. For example, a number
        /// already owned by case 7 while backfilling case 42 becomes the base number, hra() and 42.
        /// A null psName is treated as an empty string, and both inputs are trimmed first.
        /// </summary>
        private static string MakeUniqueCaseNumber(SQLiteConnection conn, string baseCaseNumber, string psName, int firIdFallback)
        {
            string caseNumber = baseCaseNumber.Trim();
            string station = (psName ?? UiText.dtb()).Trim();
            using (SQLiteCommand command = conn.CreateCommand())
            {
                command.CommandText = UiText.hqy();
                command.Parameters.AddWithValue(UiText.hqz(), caseNumber);
                command.Parameters.AddWithValue(UiText.hqt(), station);
                object obj = command.ExecuteScalar();
                if (obj == null || obj == DBNull.Value)
                {
                    return caseNumber;
                }
                if (Convert.ToInt32(obj) == firIdFallback)
                {
                    return caseNumber;
                }
            }
            return caseNumber + UiText.hra() + firIdFallback;
        }

        /// <summary>
        /// Public wrapper that runs the sector backfill on its own connection and returns the
        /// number of rows written.
        /// </summary>
        public int BackfillSectors()
        {
            using SQLiteConnection connection = OpenConnection();
            return BackfillSectorColumns(connection);
        }

        /// <summary>
        /// Recomputes sector fields for every row returned by hrc(). It returns 0 for a null
        /// connection, when the hrb() probe fails with SQLiteException (for example, when the
        /// sector columns do not exist yet), or when there are no rows.
        /// </summary>
        private static int BackfillSectorColumns(SQLiteConnection conn)
        {
            if (conn == null)
            {
                return 0;
            }
            try
            {
                using SQLiteCommand probeCommand = conn.CreateCommand();
                probeCommand.CommandText = UiText.hrb();
                probeCommand.ExecuteScalar();
            }
            catch (SQLiteException)
            {
                return 0;
            }
            // All rows are read into memory and the reader is closed before any update starts, so
            // no reader is open on the connection while the transaction writes.
            List<(long RecordId, string CellId, string SiteId, string Location)> list = new List<(long, string, string, string)>();
            using (SQLiteCommand command = conn.CreateCommand())
            {
                command.CommandText = UiText.hrc();
                using SQLiteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    list.Add((Convert.ToInt64(reader[UiText.eed()]), reader[UiText.ecz()]?.ToString(), reader[UiText.edn()]?.ToString(), reader[UiText.edm()]?.ToString()));
                }
            }
            if (list.Count == 0)
            {
                return 0;
            }
            int updated = 0;
            // All updates share one transaction and one prepared command. Either every row gets
            // its new sector values or, if an update throws, none do.
            using (SQLiteTransaction transaction = conn.BeginTransaction())
            {
                using SQLiteCommand updateCommand = conn.CreateCommand();
                updateCommand.Transaction = transaction;
                updateCommand.CommandText = UiText.hrd();
                SQLiteParameter recordIdParameter = updateCommand.Parameters.Add(UiText.hpm(), DbType.Int64);
                SQLiteParameter sectorIdParameter = updateCommand.Parameters.Add(UiText.hre(), DbType.Int32);
                SQLiteParameter sectorDigitParameter = updateCommand.Parameters.Add(UiText.hrf(), DbType.Int32);
                SQLiteParameter sectorSourceParameter = updateCommand.Parameters.Add(UiText.hrg(), DbType.String);
                updateCommand.Prepare();
                foreach (var item in list)
                {
                    // The sector source is chosen by PickSectorSource from the location and site
                    // id, with null for its middle argument, then parsed together with the cell
                    // id. Any part the parser cannot supply is stored as NULL.
                    SectorParser.ParseResult sector = SectorParser.ParseSector(SectorParser.PickSectorSource(item.Location, null, item.SiteId), item.CellId);
                    recordIdParameter.Value = item.RecordId;
                    sectorIdParameter.Value = (object)sector.SectorId ?? DBNull.Value;
                    sectorDigitParameter.Value = (object)sector.SectorDigit ?? DBNull.Value;
                    sectorSourceParameter.Value = (object)sector.SectorSource ?? DBNull.Value;
                    updateCommand.ExecuteNonQuery();
                    // Counts every row written, whether or not its stored values actually changed.
                    updated++;
                }
                transaction.Commit();
            }
            return updated;
        }

        /// <summary>
        /// Finds tables whose stored CREATE text contains hrr(), ignoring case, and recreates each
        /// from the fixed statement mapped to its name. The steps are: rename to a backup name,
        /// create afresh, copy the rows back and drop the backup. All tables are handled in one
        /// transaction. A rollback on any failure restores every original table.
        /// </summary>
        private static void RebuildLegacyTables(SQLiteConnection conn)
        {
            // The lookup ignores case so schema names stored in different casing still match. A
            // matched table that has no entry here makes the indexer throw KeyNotFoundException,
            // which rolls back the whole rebuild.
            Dictionary<string, string> createStatements = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { UiText.hoq(), UiText.hrh() },
                { UiText.hpc(), UiText.hri() },
                { UiText.hrj(), UiText.hrk() },
                { UiText.hrl(), UiText.hrm() },
                { UiText.hrn(), UiText.hro() }
            };
            List<string> tables = new List<string>();
            using (SQLiteCommand command = conn.CreateCommand())
            {
                command.CommandText = UiText.hrp();
                using SQLiteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    string tableName = reader[UiText.fpz()].ToString();
                    string tableSql = reader[UiText.hrq()]?.ToString() ?? UiText.dtb();
                    if (tableSql.IndexOf(UiText.hrr(), StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        tables.Add(tableName);
                    }
                }
            }
            if (tables.Count == 0)
            {
                return;
            }
            using SQLiteTransaction transaction = conn.BeginTransaction();
            try
            {
                foreach (string table in tables)
                {
                    // The backup name is the table name plus hrs(); if a table with that name
                    // already exists, the rename fails and the whole rebuild rolls back.
                    string backupTable = table + UiText.hrs();
                    using SQLiteCommand command = conn.CreateCommand();
                    command.Transaction = transaction;
                    command.CommandText = $"{UiText.hqd()}{table}{UiText.hrt()}{backupTable}{UiText.hru()}";
                    command.ExecuteNonQuery();
                    command.CommandText = createStatements[table];
                    command.ExecuteNonQuery();
                    command.CommandText = $"{UiText.hrv()}{table}{UiText.hrw()}{backupTable}{UiText.hru()}";
                    command.ExecuteNonQuery();
                    command.CommandText = UiText.hrx() + backupTable + UiText.hru();
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Returns every dataset row of the case from hry()/hsa(). When mobileNumber is non-blank,
        /// the hrz() clause is inserted and the number is bound wrapped on both sides with exr(). A
        /// blank number leaves the filter out entirely.
        /// </summary>
        public List<DatasetInfo> GetRecordsForDataset(int caseId, string mobileNumber = null)
        {
            List<DatasetInfo> list = new List<DatasetInfo>();
            using SQLiteConnection connection = OpenConnection();
            string sql = UiText.hry();
            if (!string.IsNullOrWhiteSpace(mobileNumber))
            {
                sql += UiText.hrz();
            }
            sql += UiText.hsa();
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.AddWithValue(UiText.ebj(), caseId);
                if (!string.IsNullOrWhiteSpace(mobileNumber))
                {
                    command.Parameters.AddWithValue(UiText.hsb(), UiText.exr() + mobileNumber + UiText.exr());
                }
                using SQLiteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    list.Add(ReadDataset(reader));
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the dataset only when both the case id and the dataset id match; otherwise null.
        /// </summary>
        public DatasetInfo FindRecord(int caseId, int datasetId)
        {
            using SQLiteConnection connection = OpenConnection();
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = UiText.hsc();
                command.Parameters.AddWithValue(UiText.ebj(), caseId);
                command.Parameters.AddWithValue(UiText.hps(), datasetId);
                using SQLiteDataReader reader = command.ExecuteReader();
                if (reader.Read())
                {
                    return ReadDataset(reader);
                }
            }
            return null;
        }

        /// <summary>
        /// Same construction as GetRecordsForDataset, without the case restriction: hse() is
        /// inserted and the wrapped number bound only for a non-blank mobileNumber.
        /// </summary>
        public List<DatasetInfo> GetDatasets(string mobileNumber = null)
        {
            List<DatasetInfo> list = new List<DatasetInfo>();
            using (SQLiteConnection connection = OpenConnection())
            {
                string sql = UiText.hsd();
                if (!string.IsNullOrWhiteSpace(mobileNumber))
                {
                    sql += UiText.hse();
                }
                sql += UiText.hsf();
                using SQLiteCommand command = connection.CreateCommand();
                command.CommandText = sql;
                if (!string.IsNullOrWhiteSpace(mobileNumber))
                {
                    command.Parameters.AddWithValue(UiText.hsg(), UiText.exr() + mobileNumber + UiText.exr());
                }
                using SQLiteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    list.Add(ReadDataset(reader));
                }
            }
            return list;
        }

        /// <summary>
        /// Same as CaseExists.
        /// </summary>
        public bool HasCase(int id)
        {
            return CaseExists(id);
        }

        /// <summary>
        /// Ids of zero or less return false without a query. Otherwise it is true whenever hsh()
        /// returns a row, since ExecuteScalar yields null only when there is no row.
        /// </summary>
        public bool CaseExists(int caseId)
        {
            if (caseId <= 0)
            {
                return false;
            }
            using SQLiteConnection connection = OpenConnection();
            using SQLiteCommand command = connection.CreateCommand();
            command.CommandText = UiText.hsh();
            command.Parameters.AddWithValue(UiText.hpm(), caseId);
            return command.ExecuteScalar() != null;
        }

        /// <summary>
        /// Builds display values for one case, or empty strings and a null date when the case is
        /// missing. The date text prefers the incident time with date and time, then the FIR date
        /// as date only, then an empty string. The returned date follows the same preference but
        /// drops the time part. For an incident at 14:30, caseDate shows the time, while
        /// incidentDate is midnight of that day.
        /// </summary>
        public (string caseNo, string psName, string underSection, string caseDate, DateTime? incidentDate) GetCaseSummary(int caseId)
        {
            CaseDetails caseDetails = GetCaseById(caseId);
            if (caseDetails == null)
            {
                return (UiText.dtb(), UiText.dtb(), UiText.dtb(), UiText.dtb(), null);
            }
            string caseDate;
            if (caseDetails.IncidentDateTime.HasValue)
            {
                caseDate = DateFormatter.FormatDateTime(caseDetails.IncidentDateTime.Value);
            }
            else if (caseDetails.FirDated.HasValue)
            {
                caseDate = DateFormatter.FormatDateOnly(caseDetails.FirDated.Value);
            }
            else
            {
                caseDate = UiText.dtb();
            }
            DateTime? incidentDate = caseDetails.IncidentDateTime.HasValue
                ? caseDetails.IncidentDateTime.Value.Date
                : (caseDetails.FirDated.HasValue ? caseDetails.FirDated.Value.Date : (DateTime?)null);
            return (caseDetails.FirNo ?? UiText.dtb(), caseDetails.PsName ?? UiText.dtb(), caseDetails.UnderSection ?? UiText.dtb(), caseDate, incidentDate);
        }

        /// <summary>
        /// Ids of zero or less return null without opening a connection.
        /// </summary>
        public CaseDetails GetCaseById(int id)
        {
            if (id <= 0)
            {
                return null;
            }
            using SQLiteConnection connection = OpenConnection();
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = UiText.hsi();
                command.Parameters.AddWithValue(UiText.hpm(), id);
                using SQLiteDataReader reader = command.ExecuteReader();
                if (reader.Read())
                {
                    return ReadCase(reader);
                }
            }
            return null;
        }

        /// <summary>
        /// The number is trimmed before lookup, and only the first matching row is returned. The
        /// police station is not considered, so equal numbers from different stations resolve to
        /// whichever row hsj() returns first.
        /// </summary>
        public CaseDetails GetCaseByFirNo(string caseNumber)
        {
            if (string.IsNullOrWhiteSpace(caseNumber))
            {
                return null;
            }
            using SQLiteConnection connection = OpenConnection();
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = UiText.hsj();
                command.Parameters.AddWithValue(UiText.hqz(), caseNumber.Trim());
                using SQLiteDataReader reader = command.ExecuteReader();
                if (reader.Read())
                {
                    return ReadCase(reader);
                }
            }
            return null;
        }

        /// <summary>
        /// Lookup by the pair that SaveCase treats as a case's identity. Both the number and the
        /// station are trimmed, and a null station is matched as an empty string.
        /// </summary>
        public CaseDetails GetCaseByFirNoAndPs(string caseNumber, string psName)
        {
            if (string.IsNullOrWhiteSpace(caseNumber))
            {
                return null;
            }
            string station = (psName ?? UiText.dtb()).Trim();
            using SQLiteConnection connection = OpenConnection();
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = UiText.hsk();
                command.Parameters.AddWithValue(UiText.hqz(), caseNumber.Trim());
                command.Parameters.AddWithValue(UiText.hqt(), station);
                using SQLiteDataReader reader = command.ExecuteReader();
                if (reader.Read())
                {
                    return ReadCase(reader);
                }
            }
            return null;
        }

        public List<CaseDetails> GetAllCases()
        {
            List<CaseDetails> list = new List<CaseDetails>();
            using (SQLiteConnection connection = OpenConnection())
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = UiText.hsl();
                    using SQLiteDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        list.Add(ReadCase(reader));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Upserts a case keyed by its trimmed number and police station. It throws for a null
        /// argument, a blank number or a blank station. An existing pair is updated in place
        /// (dates, section, update time) and keeps its id. Otherwise, a requested positive CaseId
        /// that is still free is used for the insert. Failing that, the database assigns the id
        /// returned by ExecuteScalar. The lookups run on their own connections without a
        /// transaction around the write.
        /// </summary>
        public int SaveCase(CaseDetails caseInfo)
        {
            if (caseInfo == null)
            {
                throw new ArgumentNullException(UiText.hsm());
            }
            string caseNumber = (caseInfo.FirNo ?? UiText.dtb()).Trim();
            if (string.IsNullOrEmpty(caseNumber))
            {
                throw new InvalidOperationException(UiText.hsn());
            }
            string psName = (caseInfo.PsName ?? UiText.dtb()).Trim();
            if (string.IsNullOrEmpty(psName))
            {
                throw new InvalidOperationException(UiText.hso());
            }
            CaseDetails existing = GetCaseByFirNoAndPs(caseNumber, psName);
            string now = DateTime.Now.ToString(UiText.dxy());
            // Dates use the same formats as BackfillCases: FIR date dvv(), incident time dxy(). A
            // blank under-section is stored as NULL, not as an empty string.
            object firDated = caseInfo.FirDated.HasValue ? (object)caseInfo.FirDated.Value.ToString(UiText.dvv()) : DBNull.Value;
            object incidentDateTime = caseInfo.IncidentDateTime.HasValue ? (object)caseInfo.IncidentDateTime.Value.ToString(UiText.dxy()) : DBNull.Value;
            object underSection = !string.IsNullOrWhiteSpace(caseInfo.UnderSection) ? (object)caseInfo.UnderSection.Trim() : DBNull.Value;
            using SQLiteConnection connection = OpenConnection();
            // For an existing pair, the number and station themselves are not rewritten, and
            // caseInfo.CaseId is ignored. The id returned is the stored one.
            if (existing != null)
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = UiText.hsp();
                    command.Parameters.AddWithValue(UiText.hpm(), existing.CaseId);
                    command.Parameters.AddWithValue(UiText.hqq(), firDated);
                    command.Parameters.AddWithValue(UiText.hqr(), incidentDateTime);
                    command.Parameters.AddWithValue(UiText.hqs(), underSection);
                    command.Parameters.AddWithValue(UiText.hqv(), now);
                    command.ExecuteNonQuery();
                }
                return existing.CaseId;
            }
            // A positive CaseId that already belongs to another case falls through to the auto-id
            // insert. For example, CaseId 15 taken by a different number gives the new case a
            // fresh id, not 15.
            if (caseInfo.CaseId > 0 && !CaseExists(caseInfo.CaseId))
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = UiText.hsq();
                    command.Parameters.AddWithValue(UiText.hpm(), caseInfo.CaseId);
                    command.Parameters.AddWithValue(UiText.hqp(), caseNumber);
                    command.Parameters.AddWithValue(UiText.hqq(), firDated);
                    command.Parameters.AddWithValue(UiText.hqr(), incidentDateTime);
                    command.Parameters.AddWithValue(UiText.hqs(), underSection);
                    command.Parameters.AddWithValue(UiText.hqt(), psName);
                    command.Parameters.AddWithValue(UiText.hqu(), now);
                    command.Parameters.AddWithValue(UiText.hqv(), now);
                    command.ExecuteNonQuery();
                }
                return caseInfo.CaseId;
            }
            using SQLiteCommand insertCommand = connection.CreateCommand();
            insertCommand.CommandText = UiText.hsr();
            insertCommand.Parameters.AddWithValue(UiText.hqp(), caseNumber);
            insertCommand.Parameters.AddWithValue(UiText.hqq(), firDated);
            insertCommand.Parameters.AddWithValue(UiText.hqr(), incidentDateTime);
            insertCommand.Parameters.AddWithValue(UiText.hqs(), underSection);
            insertCommand.Parameters.AddWithValue(UiText.hqt(), psName);
            insertCommand.Parameters.AddWithValue(UiText.hqu(), now);
            insertCommand.Parameters.AddWithValue(UiText.hqv(), now);
            return Convert.ToInt32(insertCommand.ExecuteScalar());
        }

        /// <summary>
        /// Makes sure a case row with this id exists, copying its details from the main database
        /// when needed. It returns false for ids of zero or less, for a missing main-database row,
        /// on any main-database error, and for a blank case number. A blank station becomes dwf().
        /// If the same number and station already exist under another id, it returns true without
        /// inserting. Otherwise SaveCase inserts with the requested id, and the final CaseExists
        /// check reports whether that id really exists.
        /// </summary>
        public bool EnsureCaseExists(int caseId)
        {
            if (caseId <= 0 || CaseExists(caseId))
            {
                return CaseExists(caseId);
            }

            string caseNumber = null;
            string psName = null;
            string firDatedText = null;
            try
            {
                using SQLiteConnection mainConnection = new SQLiteConnection(AppEnvironment.MainDbConnectionString);
                mainConnection.Open();
                using (SQLiteCommand command = mainConnection.CreateCommand())
                {
                    command.CommandText = UiText.hqk();
                    command.Parameters.AddWithValue(UiText.hpm(), caseId);
                    using SQLiteDataReader reader = command.ExecuteReader();
                    if (!reader.Read())
                    {
                        return false;
                    }
                    caseNumber = reader[UiText.hql()]?.ToString()?.Trim();
                    psName = reader[UiText.fec()]?.ToString()?.Trim();
                    firDatedText = reader[UiText.hqm()]?.ToString()?.Trim();
                }
            }
            catch
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(caseNumber))
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(psName))
            {
                psName = UiText.dwf();
            }
            if (GetCaseByFirNoAndPs(caseNumber, psName) != null)
            {
                return true;
            }

            DateTime? firDated = null;
            // An unparseable or default date leaves the FIR date null; the same value is also used
            // as the incident time when saving.
            if (DateParser.TryParseDate(firDatedText, out var parsed) && parsed != default(DateTime))
            {
                firDated = parsed;
            }
            SaveCase(new CaseDetails
            {
                CaseId = caseId,
                FirNo = caseNumber,
                FirDated = firDated,
                IncidentDateTime = firDated,
                PsName = psName,
                UnderSection = UiText.dtb()
            });
            return CaseExists(caseId);
        }

        /// <summary>
        /// CaseId (dwu) is converted without a NULL check, so every query passed here must return a
        /// non-null id. All other fields are optional. Text fields become empty strings when NULL,
        /// and the FIR date keeps only its date part. Dates are parsed with the current culture and
        /// stay unset when parsing fails.
        /// </summary>
        private static CaseDetails ReadCase(SQLiteDataReader reader)
        {
            CaseDetails caseDetails = new CaseDetails
            {
                CaseId = Convert.ToInt32(reader[UiText.dwu()])
            };
            caseDetails.FirNo = reader[UiText.dwv()]?.ToString() ?? UiText.dtb();
            caseDetails.UnderSection = reader[UiText.hss()] != DBNull.Value ? (reader[UiText.hss()]?.ToString() ?? UiText.dtb()) : UiText.dtb();
            caseDetails.PsName = reader[UiText.hst()] != DBNull.Value ? (reader[UiText.hst()]?.ToString() ?? UiText.dtb()) : UiText.dtb();
            if (reader[UiText.hsu()] != DBNull.Value && DateTime.TryParse(reader[UiText.hsu()].ToString(), out DateTime firDated))
            {
                caseDetails.FirDated = firDated.Date;
            }
            if (reader[UiText.hox()] != DBNull.Value && DateTime.TryParse(reader[UiText.hox()].ToString(), out DateTime incidentDateTime))
            {
                caseDetails.IncidentDateTime = incidentDateTime;
            }
            if (reader[UiText.hsv()] != DBNull.Value && DateTime.TryParse(reader[UiText.hsv()].ToString(), out DateTime createdAt))
            {
                caseDetails.CreatedAt = createdAt;
            }
            if (reader[UiText.hsw()] != DBNull.Value && DateTime.TryParse(reader[UiText.hsw()].ToString(), out DateTime updatedAt))
            {
                caseDetails.UpdatedAt = updatedAt;
            }
            return caseDetails;
        }

        /// <summary>
        /// Inserts a dataset and returns the id produced by ExecuteScalar. The case id is CaseId
        /// when positive, otherwise FirId, and it throws when neither is positive. Both properties
        /// of the caller's object are overwritten with that id, so after saving FirId and CaseId
        /// are always equal. The two name columns fall back to each other, then to an empty string.
        /// CreatedBy falls back to the current AppEnvironment user.
        /// </summary>
        public int SaveDataset(DatasetInfo dataset)
        {
            if (dataset == null)
            {
                throw new ArgumentNullException(UiText.hsx());
            }
            int caseId = (dataset.CaseId > 0) ? dataset.CaseId : dataset.FirId;
            if (caseId <= 0)
            {
                throw new InvalidOperationException(UiText.hsy());
            }
            dataset.CaseId = caseId;
            dataset.FirId = caseId;
            using SQLiteConnection connection = OpenConnection();
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = UiText.hsz();
                command.Parameters.AddWithValue(UiText.ebj(), dataset.FirId);
                command.Parameters.AddWithValue(UiText.hta(), dataset.CaseId);
                command.Parameters.AddWithValue(UiText.hsb(), dataset.AccName ?? dataset.OwnerName ?? UiText.dtb());
                command.Parameters.AddWithValue(UiText.htb(), dataset.OwnerName ?? dataset.AccName ?? UiText.dtb());
                command.Parameters.AddWithValue(UiText.htc(), dataset.OwnerMobile ?? UiText.dtb());
                command.Parameters.AddWithValue(UiText.htd(), dataset.FileName ?? UiText.dtb());
                command.Parameters.AddWithValue(UiText.hte(), dataset.ImportDate.ToString(UiText.dxy()));
                command.Parameters.AddWithValue(UiText.htf(), dataset.RecordCount);
                command.Parameters.AddWithValue(UiText.htg(), dataset.CreatedBy ?? AppEnvironment.Username ?? UiText.dtb());
                // A missing or non-positive profile id is stored as NULL; ReadDataset likewise
                // only accepts positive profile ids.
                object profileId = (!dataset.ProfileId.HasValue || dataset.ProfileId.Value <= 0) ? DBNull.Value : (object)dataset.ProfileId.Value;
                command.Parameters.AddWithValue(UiText.hth(), profileId);
                command.Parameters.AddWithValue(UiText.hti(), dataset.IncidentDateTime.HasValue ? (object)dataset.IncidentDateTime.Value.ToString(UiText.dxy()) : DBNull.Value);
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Binds the case id to hpy() and the dataset id to hpm(); no check is made that either
        /// exists.
        /// </summary>
        public void SetRecordCaseId(int datasetId, int caseId)
        {
            using SQLiteConnection connection = OpenConnection();
            using SQLiteCommand command = connection.CreateCommand();
            command.CommandText = UiText.htj();
            command.Parameters.AddWithValue(UiText.hpy(), caseId);
            command.Parameters.AddWithValue(UiText.hpm(), datasetId);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns UiText.dtb() when the dataset is not found or its value is NULL.
        /// </summary>
        public string GetDatasetLabel(int dsId)
        {
            using SQLiteConnection connection = OpenConnection();
            using SQLiteCommand command = connection.CreateCommand();
            command.CommandText = UiText.htk();
            command.Parameters.AddWithValue(UiText.hpm(), dsId);
            return command.ExecuteScalar()?.ToString() ?? UiText.dtb();
        }

        /// <summary>
        /// Stores the incident time in dxy() format for one dataset, matched by both the dataset id
        /// and the case id bound to ebj().
        /// </summary>
        public void SetRecordTimestamp(int firId, int dsId, DateTime incidentDateTime)
        {
            using SQLiteConnection connection = OpenConnection();
            using SQLiteCommand command = connection.CreateCommand();
            command.CommandText = UiText.htl();
            command.Parameters.AddWithValue(UiText.htm(), incidentDateTime.ToString(UiText.dxy()));
            command.Parameters.AddWithValue(UiText.hpm(), dsId);
            command.Parameters.AddWithValue(UiText.ebj(), firId);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Ignores a null list, duplicate ids and ids of zero or less. Each remaining dataset is
        /// updated through SetRecordTimestamp with its own connection, and there is no shared
        /// transaction between them.
        /// </summary>
        public void SetRecordTimestamps(int caseId, IEnumerable<int> datasetIds, DateTime incidentDateTime)
        {
            if (datasetIds == null)
            {
                return;
            }
            foreach (int datasetId in datasetIds.Distinct())
            {
                if (datasetId > 0)
                {
                    SetRecordTimestamp(caseId, datasetId, incidentDateTime);
                }
            }
        }

        /// <summary>
        /// Writes the value through htn(), the same statement RenormalizeRecords uses to store a
        /// canonical owner mobile; a null value is stored as an empty string.
        /// </summary>
        public void SetRecordMobileNumber(int dsId, string notes)
        {
            using SQLiteConnection connection = OpenConnection();
            using SQLiteCommand command = connection.CreateCommand();
            command.CommandText = UiText.htn();
            command.Parameters.AddWithValue(UiText.eeu(), notes ?? UiText.dtb());
            command.Parameters.AddWithValue(UiText.hpm(), dsId);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Stored as 1 or 0; ReadDataset reads the column back as true for any non-zero value. Ids
        /// of zero or less are ignored.
        /// </summary>
        public void SetFavoriteFlag(int dsId, bool isFavorite)
        {
            if (dsId <= 0)
            {
                return;
            }
            using SQLiteConnection connection = OpenConnection();
            using SQLiteCommand command = connection.CreateCommand();
            command.CommandText = UiText.hto();
            command.Parameters.AddWithValue(UiText.htp(), isFavorite ? 1 : 0);
            command.Parameters.AddWithValue(UiText.hpm(), dsId);
            command.ExecuteNonQuery();
        }

        public List<int> GetAllDatasetIds()
        {
            List<int> list = new List<int>();
            using (SQLiteConnection connection = OpenConnection())
            {
                using SQLiteCommand command = connection.CreateCommand();
                command.CommandText = UiText.htq();
                using SQLiteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    list.Add(Convert.ToInt32(reader[UiText.dwt()]));
                }
            }
            return list;
        }

        /// <summary>
        /// Ids of zero or less return 0 without a query. Otherwise it returns the count from
        /// CountDatasetsForCase on a fresh connection.
        /// </summary>
        public int CountRecordsForCase(int firId)
        {
            if (firId <= 0)
            {
                return 0;
            }
            using SQLiteConnection conn = OpenConnection();
            return CountDatasetsForCase(conn, null, firId);
        }

        /// <summary>
        /// When called with the delete transaction, the count sees rows already removed earlier in
        /// that transaction. That is how DeleteDatasetsByIds decides whether a case has been
        /// emptied.
        /// </summary>
        private static int CountDatasetsForCase(SQLiteConnection conn, SQLiteTransaction tx, int firId)
        {
            using (SQLiteCommand command = conn.CreateCommand())
            {
                if (tx != null)
                {
                    command.Transaction = tx;
                }

                command.CommandText = UiText.htr();
                command.Parameters.AddWithValue(UiText.hta(), firId);

                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Prefers a positive CaseId and otherwise returns FirId unchanged, which may be 0; null
        /// gives 0.
        /// </summary>
        private static int ResolveCaseId(DatasetInfo dataset)
        {
            if (dataset == null)
            {
                return 0;
            }

            if (dataset.CaseId > 0)
            {
                return dataset.CaseId;
            }

            return dataset.FirId;
        }

        /// <summary>
        /// Reads the case id stored on the dataset row; no row or a NULL value gives 0, telling the
        /// caller to fall back to the values it was handed.
        /// </summary>
        private static int GetDatasetCaseId(SQLiteConnection conn, SQLiteTransaction tx, int datasetId)
        {
            using SQLiteCommand command = conn.CreateCommand();
            if (tx != null)
            {
                command.Transaction = tx;
            }
            command.CommandText = UiText.hts();
            command.Parameters.AddWithValue(UiText.hpm(), datasetId);
            object obj = command.ExecuteScalar();
            if (obj == null || obj == DBNull.Value)
            {
                return 0;
            }
            return Convert.ToInt32(obj);
        }

        /// <summary>
        /// Looks the dataset up by case and dataset id. When it is not found, a stub with FirId and
        /// CaseId both set to firId is purged instead, so the delete still runs and still knows
        /// which case to check.
        /// </summary>
        public PurgeResult DeleteRecord(int firId, int datasetId)
        {
            DatasetInfo dataset = FindRecord(firId, datasetId) ?? new DatasetInfo
            {
                FirId = firId,
                DatasetId = datasetId,
                CaseId = firId
            };
            return DeleteDatasetsByIds(new DatasetInfo[1] { dataset });
        }

        /// <summary>
        /// Deletes datasets and then removes every case left with no datasets, all in one
        /// transaction. A null or empty input returns an empty result without opening a connection.
        /// Items that are null or have ids of zero or less are dropped, and the first item per
        /// DatasetId is kept. Any exception rolls everything back and is rethrown, so a PurgeResult
        /// is returned only for a committed delete.
        /// </summary>
        public PurgeResult DeleteDatasetsByIds(IEnumerable<DatasetInfo> items)
        {
            PurgeResult result = new PurgeResult();
            if (items == null)
            {
                return result;
            }
            var list = items
                .Where(x => x != null && x.DatasetId > 0)
                .GroupBy(x => x.DatasetId)
                .Select(g => g.First())
                .ToList();
            if (list.Count == 0)
            {
                return result;
            }
            using (SQLiteConnection connection = OpenConnection())
            {
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    try
                    {
                        HashSet<int> affectedCases = new HashSet<int>();
                        foreach (var item in list)
                        {
                            // The case id stored in the database takes priority over the values
                            // carried by the item, so a stale item still affects the right case.
                            int caseId = GetDatasetCaseId(connection, transaction, item.DatasetId);
                            if (caseId <= 0)
                            {
                                caseId = ResolveCaseId(item);
                            }
                            if (caseId <= 0)
                            {
                                caseId = item.FirId;
                            }
                            if (caseId > 0)
                            {
                                affectedCases.Add(caseId);
                            }
                            using SQLiteCommand command = connection.CreateCommand();
                            command.Transaction = transaction;
                            // Derived rows are cleared before the dataset's own rows are deleted,
                            // within the same transaction.
                            ClearDatasetArtifacts(connection, transaction, item.DatasetId);
                            command.CommandText = UiText.htt();
                            command.Parameters.AddWithValue(UiText.hpm(), item.DatasetId);
                            command.ExecuteNonQuery();
                            command.Parameters.Clear();
                            command.CommandText = UiText.htu();
                            command.Parameters.AddWithValue(UiText.hpm(), item.DatasetId);
                            // Only rows removed by htu() count toward DatasetsDeleted, so an id
                            // that no longer exists adds nothing.
                            if (command.ExecuteNonQuery() > 0)
                            {
                                result.DatasetsDeleted++;
                            }
                        }
                        // Cases are checked only after all datasets are gone. For example,
                        // deleting datasets 4 and 5, which were the only datasets of case 9,
                        // removes case 9. If case 9 also had dataset 6, it stays.
                        foreach (int caseId in affectedCases)
                        {
                            if (CountDatasetsForCase(connection, transaction, caseId) > 0)
                            {
                                continue;
                            }
                            using SQLiteCommand caseCommand = connection.CreateCommand();
                            caseCommand.Transaction = transaction;
                            caseCommand.Parameters.AddWithValue(UiText.hta(), caseId);
                            // htv() must succeed, while htw() and htx() may fail without aborting
                            // the purge; hty() decides whether the case counts as removed.
                            caseCommand.CommandText = UiText.htv();
                            caseCommand.ExecuteNonQuery();
                            caseCommand.CommandText = UiText.htw();
                            try
                            {
                                caseCommand.ExecuteNonQuery();
                            }
                            catch
                            {
                            }
                            caseCommand.CommandText = UiText.htx();
                            try
                            {
                                caseCommand.ExecuteNonQuery();
                            }
                            catch
                            {
                            }
                            caseCommand.CommandText = UiText.hty();
                            if (caseCommand.ExecuteNonQuery() > 0)
                            {
                                result.CasesRemoved.Add(caseId);
                            }
                        }
                        transaction.Commit();
                    }
                    catch
                    {
                        try
                        {
                            transaction.Rollback();
                        }
                        catch
                        {
                        }
                        throw;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reports whether the given deleted ids cover all of the case's datasets. It returns false
        /// for ids of zero or less, and true when the case has no datasets at all. Otherwise it
        /// counts the ids returned by htz() that appear in the deleted set and compares that count
        /// with the total. For example, a case with 3 datasets and 2 of them in the set gives
        /// false.
        /// </summary>
        public bool AreCaseRecordsIn(int firId, IEnumerable<int> deletedDatasetIds)
        {
            if (firId <= 0)
            {
                return false;
            }
            var deletedIds = new HashSet<int>(deletedDatasetIds ?? Enumerable.Empty<int>());
            using var conn = OpenConnection();
            int total = CountDatasetsForCase(conn, null, firId);
            if (total <= 0)
            {
                return true;
            }

            int deleted = 0;
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = UiText.htz();
                cmd.Parameters.AddWithValue(UiText.hta(), firId);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    int dsId = Convert.ToInt32(reader[UiText.dwt()]);
                    if (deletedIds.Contains(dsId))
                    {
                        deleted++;
                    }
                }
            }

            return deleted >= total;
        }

        /// <summary>
        /// Maps a dataset row read by any of the dataset queries. DatasetId and FirId must be
        /// present and non-null. Every other column is read only when HasColumn finds it and it is
        /// not NULL, so the same mapper serves queries with different column sets and databases
        /// created before later columns were added.
        /// </summary>
        private static DatasetInfo ReadDataset(SQLiteDataReader reader)
        {
            DatasetInfo dataset = new DatasetInfo
            {
                DatasetId = Convert.ToInt32(reader[UiText.dwt()]),
                FirId = Convert.ToInt32(reader[UiText.dwr()])
            };
            dataset.AccName = reader[UiText.hua()]?.ToString() ?? UiText.dtb();
            // OwnerName falls back to the hua() value that also fills AccName, so the two match on
            // rows without a stored owner name.
            if (!DataReaderExtensions.HasColumn(reader, UiText.hor()) || reader[UiText.hor()] == DBNull.Value)
            {
                dataset.OwnerName = reader[UiText.hua()]?.ToString() ?? UiText.dtb();
            }
            else
            {
                dataset.OwnerName = reader[UiText.hor()].ToString();
            }
            dataset.FileName = reader[UiText.hub()]?.ToString() ?? UiText.dtb();
            dataset.RecordCount = (reader[UiText.ejj()] == DBNull.Value) ? 0 : Convert.ToInt32(reader[UiText.ejj()]);
            dataset.CreatedBy = reader[UiText.huc()]?.ToString() ?? UiText.dtb();
            // The case id comes from hud() when it parses to a positive value, then from dwu(),
            // and otherwise from FirId. A dataset therefore always ends up with a case id, even if
            // that id is 0.
            if (DataReaderExtensions.HasColumn(reader, UiText.hud()) && reader[UiText.hud()] != DBNull.Value && int.TryParse(reader[UiText.hud()].ToString(), out int resolvedCaseId) && resolvedCaseId > 0)
            {
                dataset.CaseId = resolvedCaseId;
            }
            else if (DataReaderExtensions.HasColumn(reader, UiText.dwu()) && reader[UiText.dwu()] != DBNull.Value && int.TryParse(reader[UiText.dwu()].ToString(), out int storedCaseId) && storedCaseId > 0)
            {
                dataset.CaseId = storedCaseId;
            }
            else
            {
                dataset.CaseId = dataset.FirId;
            }
            // A non-blank hue() value wins. Otherwise the hot() value is used even when it is
            // empty, and with neither column present OwnerMobile keeps its default.
            if (DataReaderExtensions.HasColumn(reader, UiText.hue()) && reader[UiText.hue()] != DBNull.Value && !string.IsNullOrWhiteSpace(reader[UiText.hue()].ToString()))
            {
                dataset.OwnerMobile = reader[UiText.hue()].ToString();
            }
            else if (DataReaderExtensions.HasColumn(reader, UiText.hot()) && reader[UiText.hot()] != DBNull.Value)
            {
                dataset.OwnerMobile = reader[UiText.hot()].ToString();
            }
            if (reader[UiText.huf()] != DBNull.Value && DateTime.TryParse(reader[UiText.huf()].ToString(), out DateTime importDate))
            {
                dataset.ImportDate = importDate;
            }
            if (DataReaderExtensions.HasColumn(reader, UiText.hov()) && reader[UiText.hov()] != DBNull.Value && int.TryParse(reader[UiText.hov()].ToString(), out var profileId) && profileId > 0)
            {
                dataset.ProfileId = profileId;
            }
            if (DataReaderExtensions.HasColumn(reader, UiText.hug()) && reader[UiText.hug()] != DBNull.Value)
            {
                dataset.ProfileName = reader[UiText.hug()].ToString();
            }
            if (DataReaderExtensions.HasColumn(reader, UiText.hpa()) && reader[UiText.hpa()] != DBNull.Value)
            {
                try
                {
                    // A value that cannot be converted to an integer makes the dataset
                    // non-favourite rather than failing the read.
                    dataset.IsFavorite = Convert.ToInt32(reader[UiText.hpa()]) != 0;
                }
                catch
                {
                    dataset.IsFavorite = false;
                }
            }
            if (DataReaderExtensions.HasColumn(reader, UiText.hql()) && reader[UiText.hql()] != DBNull.Value)
            {
                dataset.FirNo = reader[UiText.hql()].ToString();
            }
            if (DataReaderExtensions.HasColumn(reader, UiText.fec()) && reader[UiText.fec()] != DBNull.Value)
            {
                dataset.PsName = reader[UiText.fec()].ToString();
            }
            if (DataReaderExtensions.HasColumn(reader, UiText.huh()) && reader[UiText.huh()] != DBNull.Value && DateTime.TryParse(reader[UiText.huh()].ToString(), out var firDated))
            {
                dataset.FirDated = firDated.Date;
            }
            if (DataReaderExtensions.HasColumn(reader, UiText.hui()) && reader[UiText.hui()] != DBNull.Value)
            {
                dataset.UnderSection = reader[UiText.hui()].ToString();
            }
            // The dataset's own incident time (hox) wins, and huj() is used only when that one is
            // missing or does not parse.
            if (DataReaderExtensions.HasColumn(reader, UiText.hox()) && reader[UiText.hox()] != DBNull.Value && DateTime.TryParse(reader[UiText.hox()].ToString(), out var incidentDateTime))
            {
                dataset.IncidentDateTime = incidentDateTime;
            }
            else if (DataReaderExtensions.HasColumn(reader, UiText.huj()) && reader[UiText.huj()] != DBNull.Value && DateTime.TryParse(reader[UiText.huj()].ToString(), out var caseIncidentDateTime))
            {
                dataset.IncidentDateTime = caseIncidentDateTime;
            }
            return dataset;
        }

        public List<ImportProfile> GetImportProfiles()
        {
            List<ImportProfile> list = new List<ImportProfile>();
            using (SQLiteConnection connection = OpenConnection())
            {
                using SQLiteCommand command = connection.CreateCommand();
                command.CommandText = UiText.huk();
                using SQLiteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    list.Add(ReadProfile(reader));
                }
            }
            return list;
        }

        /// <summary>
        /// Ids of zero or less return null without opening a connection.
        /// </summary>
        public ImportProfile GetProfileById(int profileId)
        {
            if (profileId <= 0)
            {
                return null;
            }
            using SQLiteConnection connection = OpenConnection();
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = UiText.hul();
                command.Parameters.AddWithValue(UiText.hpm(), profileId);
                using SQLiteDataReader reader = command.ExecuteReader();
                if (reader.Read())
                {
                    return ReadProfile(reader);
                }
            }
            return null;
        }

        /// <summary>
        /// The name is trimmed before lookup; a blank name returns null.
        /// </summary>
        public ImportProfile GetProfileByName(string profileName)
        {
            if (string.IsNullOrWhiteSpace(profileName))
            {
                return null;
            }
            using SQLiteConnection connection = OpenConnection();
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = UiText.hum();
                command.Parameters.AddWithValue(UiText.hun(), profileName.Trim());
                using SQLiteDataReader reader = command.ExecuteReader();
                if (reader.Read())
                {
                    return ReadProfile(reader);
                }
            }
            return null;
        }

        /// <summary>
        /// Only the first row of huo() is examined; it is returned only when its last-used flag is
        /// set, otherwise the result is null.
        /// </summary>
        public ImportProfile GetLastUsedProfile()
        {
            using SQLiteConnection connection = OpenConnection();
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = UiText.huo();
                using SQLiteDataReader reader = command.ExecuteReader();
                if (reader.Read())
                {
                    ImportProfile profile = ReadProfile(reader);
                    if (profile.IsLastUsed)
                    {
                        return profile;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Saves a profile by id, or by trimmed name when the id is not positive. It updates when a
        /// row is found and inserts otherwise. Both paths mark the saved profile as last used
        /// through SetLastUsedProfile, so any save changes what GetLastUsedProfile returns. It
        /// throws for a null profile, a blank name or blank mapping JSON. The caller's object
        /// receives the final id and fresh local timestamps.
        /// </summary>
        public int SaveProfile(ImportProfile profile)
        {
            if (profile == null)
            {
                throw new ArgumentNullException(UiText.ewd());
            }
            string name = (profile.Name ?? UiText.dtb()).Trim();
            if (string.IsNullOrEmpty(name))
            {
                throw new InvalidOperationException(UiText.hup());
            }
            if (string.IsNullOrWhiteSpace(profile.MappingJson))
            {
                throw new InvalidOperationException(UiText.huq());
            }
            string now = DateTime.Now.ToString(UiText.dxy());
            using (SQLiteConnection connection = OpenConnection())
            {
                try
                {
                    int profileId = profile.ProfileId;
                    // A profile arriving without an id but with the name of a stored one updates
                    // that row instead of inserting a duplicate.
                    if (profileId <= 0)
                    {
                        using SQLiteCommand lookupCommand = connection.CreateCommand();
                        lookupCommand.CommandText = UiText.hur();
                        lookupCommand.Parameters.AddWithValue(UiText.hun(), name);
                        object obj = lookupCommand.ExecuteScalar();
                        if (obj != null && obj != DBNull.Value)
                        {
                            profileId = Convert.ToInt32(obj);
                        }
                    }
                    if (profileId > 0)
                    {
                        using (SQLiteCommand updateCommand = connection.CreateCommand())
                        {
                            updateCommand.CommandText = UiText.hus();
                            updateCommand.Parameters.AddWithValue(UiText.hun(), name);
                            updateCommand.Parameters.AddWithValue(UiText.hut(), profile.MappingJson);
                            updateCommand.Parameters.AddWithValue(UiText.hqv(), now);
                            updateCommand.Parameters.AddWithValue(UiText.hpm(), profileId);
                            updateCommand.ExecuteNonQuery();
                        }
                        SetLastUsedProfile(connection, profileId, now);
                        profile.ProfileId = profileId;
                        profile.UpdatedAt = DateTime.Now;
                        return profileId;
                    }
                    using SQLiteCommand insertCommand = connection.CreateCommand();
                    insertCommand.CommandText = UiText.huu();
                    insertCommand.Parameters.AddWithValue(UiText.hun(), name);
                    insertCommand.Parameters.AddWithValue(UiText.hut(), profile.MappingJson);
                    insertCommand.Parameters.AddWithValue(UiText.hqu(), now);
                    insertCommand.Parameters.AddWithValue(UiText.hqv(), now);
                    insertCommand.Parameters.AddWithValue(UiText.huv(), now);
                    int newProfileId = Convert.ToInt32(insertCommand.ExecuteScalar());
                    SetLastUsedProfile(connection, newProfileId, now);
                    profile.ProfileId = newProfileId;
                    profile.CreatedAt = DateTime.Now;
                    profile.UpdatedAt = DateTime.Now;
                    return newProfileId;
                }
                catch (SQLiteException ex) when (ex.ResultCode == SQLiteErrorCode.Constraint)
                {
                    throw new InvalidOperationException(UiText.huw() + name + UiText.hux());
                }
            }
        }

        /// <summary>
        /// Ids of zero or less are ignored; otherwise the profile is stamped with the current local
        /// time as last used.
        /// </summary>
        public void MarkProfileUsed(int profileId)
        {
            if (profileId <= 0)
            {
                return;
            }
            using SQLiteConnection conn = OpenConnection();
            SetLastUsedProfile(conn, profileId, DateTime.Now.ToString(UiText.dxy()));
        }

        /// <summary>
        /// Runs the parameterless huy() first and only then stamps the given profile through huz().
        /// The two statements run without a transaction, so a failure in the second leaves the
        /// first applied.
        /// </summary>
        private static void SetLastUsedProfile(SQLiteConnection conn, int profileId, string nowStr)
        {
            using (SQLiteCommand command = conn.CreateCommand())
            {
                command.CommandText = UiText.huy();
                command.ExecuteNonQuery();
            }
            using (SQLiteCommand command = conn.CreateCommand())
            {
                command.CommandText = UiText.huz();
                command.Parameters.AddWithValue(UiText.huv(), nowStr);
                command.Parameters.AddWithValue(UiText.hpm(), profileId);
                command.ExecuteNonQuery();
            }
        }

        public void DeleteProfile(int profileId)
        {
            if (profileId <= 0)
            {
                return;
            }
            using SQLiteConnection connection = OpenConnection();
            using SQLiteCommand command = connection.CreateCommand();
            command.CommandText = UiText.hva();
            command.Parameters.AddWithValue(UiText.hpm(), profileId);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// ProfileId (hov) is converted without a NULL check and must be present. IsLastUsed is
        /// true only for a non-NULL, non-zero hvc() value. Dates that are NULL or unparseable leave
        /// their properties unset.
        /// </summary>
        private static ImportProfile ReadProfile(SQLiteDataReader reader)
        {
            ImportProfile profile = new ImportProfile
            {
                ProfileId = Convert.ToInt32(reader[UiText.hov()]),
                Name = reader[UiText.edm()]?.ToString() ?? UiText.dtb(),
                MappingJson = reader[UiText.hvb()]?.ToString() ?? UiText.dtb(),
                IsLastUsed = reader[UiText.hvc()] != DBNull.Value && Convert.ToInt32(reader[UiText.hvc()]) != 0
            };
            if (reader[UiText.hsv()] != DBNull.Value && DateTime.TryParse(reader[UiText.hsv()].ToString(), out DateTime createdAt))
            {
                profile.CreatedAt = createdAt;
            }
            if (reader[UiText.hsw()] != DBNull.Value && DateTime.TryParse(reader[UiText.hsw()].ToString(), out var updatedAt))
            {
                profile.UpdatedAt = updatedAt;
            }
            if (reader[UiText.hvd()] != DBNull.Value && DateTime.TryParse(reader[UiText.hvd()].ToString(), out var lastUsed))
            {
                profile.LastUsed = lastUsed;
            }
            return profile;
        }

        /// <summary>
        /// Inserts all rows in one transaction with a single prepared command whose 30 typed
        /// parameters are reassigned per row. rows is enumerated lazily inside the transaction, so
        /// an exception from the sequence or from any insert rolls back every row of the call.
        /// Every row gets the same importedAt local time, which marks the whole batch as one
        /// import.
        /// </summary>
        public int InsertCallRecords(int datasetId, int firId, IEnumerable<CallRecord2> rows, Action<int> progressCallback = null)
        {
            int inserted = 0;
            using (SQLiteConnection connection = OpenConnection())
            {
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        command.CommandText = UiText.hve();
                        SQLiteParameter datasetIdParameter = command.Parameters.Add(UiText.ffg(), DbType.Int32);
                        SQLiteParameter firIdParameter = command.Parameters.Add(UiText.hqb(), DbType.Int32);
                        SQLiteParameter mobileNumberParameter = command.Parameters.Add(UiText.eeu(), DbType.String);
                        SQLiteParameter callDateTimeParameter = command.Parameters.Add(UiText.hvf(), DbType.String);
                        SQLiteParameter directionParameter = command.Parameters.Add(UiText.hvg(), DbType.String);
                        SQLiteParameter callTypeParameter = command.Parameters.Add(UiText.hvh(), DbType.String);
                        SQLiteParameter durationParameter = command.Parameters.Add(UiText.hvi(), DbType.Int32);
                        SQLiteParameter otherPartyParameter = command.Parameters.Add(UiText.hvj(), DbType.String);
                        SQLiteParameter cellIdParameter = command.Parameters.Add(UiText.exa(), DbType.String);
                        SQLiteParameter siteIdParameter = command.Parameters.Add(UiText.exb(), DbType.String);
                        SQLiteParameter locationParameter = command.Parameters.Add(UiText.hvk(), DbType.String);
                        SQLiteParameter lacParameter = command.Parameters.Add(UiText.hvl(), DbType.String);
                        SQLiteParameter latitudeParameter = command.Parameters.Add(UiText.hvm(), DbType.Double);
                        SQLiteParameter longitudeParameter = command.Parameters.Add(UiText.hvn(), DbType.Double);
                        SQLiteParameter imeiParameter = command.Parameters.Add(UiText.hvo(), DbType.String);
                        SQLiteParameter imsiParameter = command.Parameters.Add(UiText.hvp(), DbType.String);
                        SQLiteParameter operatorParameter = command.Parameters.Add(UiText.hvq(), DbType.String);
                        SQLiteParameter azimuthParameter = command.Parameters.Add(UiText.hvr(), DbType.Double);
                        SQLiteParameter beamWidthParameter = command.Parameters.Add(UiText.hvs(), DbType.Double);
                        SQLiteParameter sectorIdParameter = command.Parameters.Add(UiText.hre(), DbType.Int32);
                        SQLiteParameter sectorDigitParameter = command.Parameters.Add(UiText.hrf(), DbType.Int32);
                        SQLiteParameter sectorSourceParameter = command.Parameters.Add(UiText.hrg(), DbType.String);
                        SQLiteParameter cdrNew1Parameter = command.Parameters.Add(UiText.hvt(), DbType.String);
                        SQLiteParameter cdrNew2Parameter = command.Parameters.Add(UiText.hvu(), DbType.String);
                        SQLiteParameter cdrNew3Parameter = command.Parameters.Add(UiText.hvv(), DbType.String);
                        SQLiteParameter cdrNew4Parameter = command.Parameters.Add(UiText.hvw(), DbType.String);
                        SQLiteParameter cdrNew5Parameter = command.Parameters.Add(UiText.hvx(), DbType.String);
                        SQLiteParameter rawRecordParameter = command.Parameters.Add(UiText.hvy(), DbType.String);
                        SQLiteParameter importedAtParameter = command.Parameters.Add(UiText.hvz(), DbType.String);
                        SQLiteParameter accPicParameter = command.Parameters.Add(UiText.hwa(), DbType.Binary);
                        command.Prepare();
                        string importedAt = DateTime.Now.ToString(UiText.dxy());
                        // A null row makes this loop throw and roll back the whole batch. Optional
                        // fields are stored as NULL, while CallDateTime is always written as a
                        // dxy() string.
                        foreach (CallRecord2 row in rows)
                        {
                            datasetIdParameter.Value = datasetId;
                            firIdParameter.Value = firId;
                            mobileNumberParameter.Value = (object)row.MobileNumber ?? DBNull.Value;
                            callDateTimeParameter.Value = row.CallDateTime.ToString(UiText.dxy());
                            directionParameter.Value = (object)row.Direction ?? DBNull.Value;
                            callTypeParameter.Value = (object)row.CallType ?? DBNull.Value;
                            durationParameter.Value = (object)row.Duration ?? DBNull.Value;
                            otherPartyParameter.Value = (object)row.OtherParty ?? DBNull.Value;
                            cellIdParameter.Value = (object)row.CellId ?? DBNull.Value;
                            siteIdParameter.Value = (object)row.SiteId ?? DBNull.Value;
                            locationParameter.Value = (object)row.Location ?? DBNull.Value;
                            lacParameter.Value = (object)row.Lac ?? DBNull.Value;
                            latitudeParameter.Value = (object)row.Latitude ?? DBNull.Value;
                            longitudeParameter.Value = (object)row.Longitude ?? DBNull.Value;
                            imeiParameter.Value = (object)row.Imei ?? DBNull.Value;
                            imsiParameter.Value = (object)row.Imsi ?? DBNull.Value;
                            operatorParameter.Value = (object)row.Operator ?? DBNull.Value;
                            azimuthParameter.Value = (object)row.Azimuth ?? DBNull.Value;
                            beamWidthParameter.Value = (object)row.BeamWidth ?? DBNull.Value;
                            sectorIdParameter.Value = (object)row.SectorId ?? DBNull.Value;
                            sectorDigitParameter.Value = (object)row.SectorDigit ?? DBNull.Value;
                            sectorSourceParameter.Value = (object)row.SectorSource ?? DBNull.Value;
                            cdrNew1Parameter.Value = (object)row.CdrNew1 ?? DBNull.Value;
                            cdrNew2Parameter.Value = (object)row.CdrNew2 ?? DBNull.Value;
                            cdrNew3Parameter.Value = (object)row.CdrNew3 ?? DBNull.Value;
                            cdrNew4Parameter.Value = (object)row.CdrNew4 ?? DBNull.Value;
                            cdrNew5Parameter.Value = (object)row.CdrNew5 ?? DBNull.Value;
                            rawRecordParameter.Value = (object)row.RawRecord ?? DBNull.Value;
                            importedAtParameter.Value = importedAt;
                            accPicParameter.Value = (object)row.AccPic ?? DBNull.Value;
                            command.ExecuteNonQuery();
                            inserted++;
                            // Reports every 2,000 inserts. For 4,500 rows the callback fires at
                            // 2,000 and 4,000 only, so the final total is known only from the
                            // return value.
                            if (progressCallback != null && inserted % 2000 == 0)
                            {
                                progressCallback(inserted);
                            }
                        }
                    }
                    transaction.Commit();
                }
            }
            return inserted;
        }

        /// <summary>
        /// Aligns stored import profiles with ProfileCatalog. A catalog profile missing from the
        /// database is saved as is. A stored one is deserialized, and missing or outdated parts are
        /// filled from the catalog version. It is saved back only when something changed. Since
        /// every save marks a profile as last used, the last profile inserted or changed here
        /// becomes the last-used one.
        /// </summary>
        public void SyncProfileMappings()
        {
            foreach (ImportProfile predefinedProfile in ProfileCatalog.GetProfiles())
            {
                ImportProfile storedProfile = GetProfileByName(predefinedProfile.Name);
                if (storedProfile == null)
                {
                    SaveProfile(predefinedProfile);
                    continue;
                }
                CallRecord mapping;
                if (!string.IsNullOrWhiteSpace(storedProfile.MappingJson))
                {
                    // A blank or null-deserializing JSON falls back to the catalog mapping object
                    // itself, which is then adjusted and stored.
                    mapping = JsonConvert.DeserializeObject<CallRecord>(storedProfile.MappingJson) ?? predefinedProfile.Mapping;
                }
                else
                {
                    mapping = predefinedProfile.Mapping;
                }
                bool changed = false;
                // A stored mapping without normalization rules receives the catalog's rules
                // through CopyWithSources(). A mapping that has rules keeps them, except that
                // CombineDirectionIntoCallType is forced to the catalog's setting.
                if (mapping.Normalization == null || !mapping.Normalization.HasRules)
                {
                    mapping.Normalization = predefinedProfile.Mapping.Normalization?.CopyWithSources();
                    changed = true;
                }
                else if (predefinedProfile.Mapping?.Normalization != null && mapping.Normalization.CombineDirectionIntoCallType != predefinedProfile.Mapping.Normalization.CombineDirectionIntoCallType)
                {
                    mapping.Normalization.CombineDirectionIntoCallType = predefinedProfile.Mapping.Normalization.CombineDirectionIntoCallType;
                    changed = true;
                }
                // Blank party column names are taken from the catalog, while non-blank names
                // chosen by the user are kept.
                if (string.IsNullOrWhiteSpace(mapping.OriginatingParty))
                {
                    mapping.OriginatingParty = predefinedProfile.Mapping.OriginatingParty;
                    changed = true;
                }
                if (string.IsNullOrWhiteSpace(mapping.DialedParty))
                {
                    mapping.DialedParty = predefinedProfile.Mapping.DialedParty;
                    changed = true;
                }
                // For the profile named ekz(), blank minute and second column names are filled
                // from the catalog. Duration is then cleared when both are set and Duration still
                // equals ekg().
                if (predefinedProfile.Name.Equals(UiText.ekz(), StringComparison.OrdinalIgnoreCase) && predefinedProfile.Mapping != null)
                {
                    if (string.IsNullOrWhiteSpace(mapping.DurationMinutes) && !string.IsNullOrWhiteSpace(predefinedProfile.Mapping.DurationMinutes))
                    {
                        mapping.DurationMinutes = predefinedProfile.Mapping.DurationMinutes;
                        changed = true;
                    }
                    if (string.IsNullOrWhiteSpace(mapping.DurationSeconds) && !string.IsNullOrWhiteSpace(predefinedProfile.Mapping.DurationSeconds))
                    {
                        mapping.DurationSeconds = predefinedProfile.Mapping.DurationSeconds;
                        changed = true;
                    }
                    if (!string.IsNullOrWhiteSpace(mapping.DurationMinutes) && !string.IsNullOrWhiteSpace(mapping.DurationSeconds) && string.Equals(mapping.Duration, UiText.ekg(), StringComparison.OrdinalIgnoreCase))
                    {
                        mapping.Duration = null;
                        changed = true;
                    }
                }
                // For the profile named ekw(), the minute column is filled when blank, and
                // Duration and NetworkVolume are cleared whenever they equal ekg().
                if (predefinedProfile.Name.Equals(UiText.ekw(), StringComparison.OrdinalIgnoreCase) && predefinedProfile.Mapping != null)
                {
                    if (string.IsNullOrWhiteSpace(mapping.DurationMinutes) && !string.IsNullOrWhiteSpace(predefinedProfile.Mapping.DurationMinutes))
                    {
                        mapping.DurationMinutes = predefinedProfile.Mapping.DurationMinutes;
                        changed = true;
                    }
                    if (string.Equals(mapping.Duration, UiText.ekg(), StringComparison.OrdinalIgnoreCase))
                    {
                        mapping.Duration = null;
                        changed = true;
                    }
                    if (string.Equals(mapping.NetworkVolume, UiText.ekg(), StringComparison.OrdinalIgnoreCase))
                    {
                        mapping.NetworkVolume = null;
                        changed = true;
                    }
                }
                // For the profiles named ekj() and ekt(), the seconds column is filled when blank.
                // Duration equal to ekg() is cleared only when seconds are set. NetworkVolume
                // equal to ekg() is cleared only when the seconds column also equals ekg().
                if ((predefinedProfile.Name.Equals(UiText.ekj(), StringComparison.OrdinalIgnoreCase) || predefinedProfile.Name.Equals(UiText.ekt(), StringComparison.OrdinalIgnoreCase)) && predefinedProfile.Mapping != null)
                {
                    if (string.IsNullOrWhiteSpace(mapping.DurationSeconds) && !string.IsNullOrWhiteSpace(predefinedProfile.Mapping.DurationSeconds))
                    {
                        mapping.DurationSeconds = predefinedProfile.Mapping.DurationSeconds;
                        changed = true;
                    }
                    if (string.Equals(mapping.Duration, UiText.ekg(), StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(mapping.DurationSeconds))
                    {
                        mapping.Duration = null;
                        changed = true;
                    }
                    if (string.Equals(mapping.NetworkVolume, UiText.ekg(), StringComparison.OrdinalIgnoreCase) && string.Equals(mapping.DurationSeconds, UiText.ekg(), StringComparison.OrdinalIgnoreCase))
                    {
                        mapping.NetworkVolume = null;
                        changed = true;
                    }
                }
                if (changed)
                {
                    storedProfile.Mapping = mapping;
                    // Null properties are left out of the JSON so that it holds only the columns
                    // that are actually mapped.
                    storedProfile.MappingJson = JsonConvert.SerializeObject(mapping, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        Formatting = Formatting.Indented
                    });
                    SaveProfile(storedProfile);
                }
            }
        }

        /// <summary>
        /// Re-derives stored call fields of one dataset, or of the listed destination ids, from
        /// their raw records, then rebuilds each entry. Profiles are synced first, so the mappings
        /// read below already carry the catalog corrections. Each entry goes through profile
        /// normalization, canonical owner mobile, location normalization and a rebuild, each
        /// committed separately. Cancellation between steps therefore leaves earlier steps of that
        /// entry applied. The result counts rows changed by normalization and location passes;
        /// rebuilds add nothing to it.
        /// </summary>
        public int RenormalizeRecords(int datasetId, IEnumerable<int> destinationFirIds = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (datasetId <= 0)
            {
                return 0;
            }
            SyncProfileMappings();
            int updated = 0;
            // A null list means no destination filter; ids of zero or less and duplicates are
            // dropped.
            List<int> destinationIds = destinationFirIds?.Where(x => x > 0).Distinct().ToList();
            using SQLiteConnection connection = OpenConnection();
            List<(int DatasetId, int ProfileId, string Mobile)> entries = GetDatasetProfiles(connection, datasetId, destinationIds);
            foreach (var (entryDatasetId, profileId, mobile) in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // When normalization yields nothing usable, the raw mobile is passed on, so
                // routing still has an owner number to compare against.
                string normalizedMobile = NumberNormalizer.Normalize(mobile);
                if (string.IsNullOrWhiteSpace(normalizedMobile))
                {
                    normalizedMobile = mobile;
                }
                if (profileId > 0)
                {
                    ImportProfile profile = GetProfileById(profileId);
                    if (profile?.Mapping != null)
                    {
                        CallRecord mapping = profile.Mapping;
                        // A stored mapping without rules falls back to the catalog's normalization
                        // for the profile name. If that also has no rules, the profile step is
                        // skipped for this entry.
                        if (mapping.Normalization == null || !mapping.Normalization.HasRules)
                        {
                            mapping.Normalization = ProfileCatalog.GetNormalization(profile.Name);
                        }
                        if (mapping.Normalization != null && mapping.Normalization.HasRules)
                        {
                            updated += ApplyNormalization(connection, datasetId, entryDatasetId, mapping, normalizedMobile, cancellationToken);
                        }
                    }
                }
                if (!string.IsNullOrWhiteSpace(mobile))
                {
                    string canonicalMobile = NumberNormalizer.Normalize(mobile);
                    // The canonical number is written only when it is non-empty and differs
                    // ordinally from the stored one. For example, a number stored with spaces is
                    // rewritten once, and later runs find it already canonical.
                    if (!string.IsNullOrEmpty(canonicalMobile) && !string.Equals(canonicalMobile, mobile, StringComparison.Ordinal))
                    {
                        using SQLiteCommand command = connection.CreateCommand();
                        command.CommandText = UiText.htn();
                        command.Parameters.AddWithValue(UiText.eeu(), canonicalMobile);
                        command.Parameters.AddWithValue(UiText.hpm(), entryDatasetId);
                        command.ExecuteNonQuery();
                    }
                }
                cancellationToken.ThrowIfCancellationRequested();
                // The outer dataset id and the entry's id are passed on in this order; each helper
                // binds the first to ebj() and the second to hps().
                updated += NormalizeLocations(connection, datasetId, entryDatasetId);
                cancellationToken.ThrowIfCancellationRequested();
                using SQLiteTransaction transaction = connection.BeginTransaction();
                try
                {
                    RebuildDataset(connection, transaction, entryDatasetId, cancellationToken);
                    transaction.Commit();
                }
                catch
                {
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                    throw;
                }
            }
            return updated;
        }

        /// <summary>
        /// Rewrites location and coordinates for rows where LocationParser extracts values from the
        /// location text. It runs in its own committed transaction and returns the number of rows
        /// actually changed. A row is skipped when nothing was extracted, or when the trimmed text
        /// and both coordinates are already equal. For example, stored text that contains
        /// coordinates with NULL latitude and longitude is updated, and a second run then finds it
        /// unchanged.
        /// </summary>
        private static int NormalizeLocations(SQLiteConnection conn, int datasetId, int firId)
        {
            int updated = 0;
            using SQLiteCommand selectCommand = conn.CreateCommand();
            using SQLiteCommand updateCommand = conn.CreateCommand();
            using SQLiteTransaction transaction = conn.BeginTransaction();
            selectCommand.Transaction = transaction;
            updateCommand.Transaction = transaction;
            selectCommand.CommandText = UiText.hwb();
            selectCommand.Parameters.AddWithValue(UiText.ebj(), datasetId);
            selectCommand.Parameters.AddWithValue(UiText.hps(), firId);
            updateCommand.CommandText = UiText.hwc();
            SQLiteParameter locationParameter = updateCommand.Parameters.Add(UiText.hvk(), DbType.String);
            SQLiteParameter latitudeParameter = updateCommand.Parameters.Add(UiText.hvm(), DbType.Double);
            SQLiteParameter longitudeParameter = updateCommand.Parameters.Add(UiText.hvn(), DbType.Double);
            SQLiteParameter recordIdParameter = updateCommand.Parameters.Add(UiText.hpm(), DbType.Int64);
            // The reader stays open while updates run on the same connection and transaction; each
            // update targets one record id through the prepared parameters.
            using (SQLiteDataReader reader = selectCommand.ExecuteReader())
            {
                while (reader.Read())
                {
                    long recordId = Convert.ToInt64(reader[UiText.eed()]);
                    string oldLocation = reader[UiText.edb()]?.ToString();
                    double? latitudeFromDb = (reader[UiText.edd()] != DBNull.Value) ? Convert.ToDouble(reader[UiText.edd()]) : (double?)null;
                    double? longitudeFromDb = (reader[UiText.ede()] != DBNull.Value) ? Convert.ToDouble(reader[UiText.ede()]) : (double?)null;
                    LocationParser.ParsedLocation parsed = LocationParser.CreateLocation(oldLocation, latitudeFromDb, longitudeFromDb);
                    if (!parsed.ExtractedFromLocation)
                    {
                        continue;
                    }
                    bool locationChanged = !string.Equals((oldLocation ?? UiText.dtb()).Trim(), (parsed.Location ?? UiText.dtb()).Trim(), StringComparison.Ordinal);
                    // Coordinates are compared exactly as nullable doubles, so NULL against NULL
                    // is equal while any numeric difference counts as a change.
                    bool latitudeChanged = latitudeFromDb != parsed.Latitude;
                    bool longitudeChanged = longitudeFromDb != parsed.Longitude;
                    if (!locationChanged && !latitudeChanged && !longitudeChanged)
                    {
                        continue;
                    }
                    locationParameter.Value = (object)parsed.Location ?? DBNull.Value;
                    latitudeParameter.Value = (object)parsed.Latitude ?? DBNull.Value;
                    longitudeParameter.Value = (object)parsed.Longitude ?? DBNull.Value;
                    recordIdParameter.Value = recordId;
                    updateCommand.ExecuteNonQuery();
                    updated++;
                }
            }
            transaction.Commit();
            return updated;
        }

        /// <summary>
        /// Returns (dataset id, profile id, owner mobile) per row of hwd() bound to the dataset id.
        /// When destination ids are given, they are appended as an in-list of ffg()-numbered
        /// parameters closed by ')'. The mobile is taken from column hot() and may be null.
        /// </summary>
        private static List<(int DatasetId, int ProfileId, string Mobile)> GetDatasetProfiles(SQLiteConnection conn, int datasetId, List<int> fromDestIds)
        {
            List<(int DatasetId, int ProfileId, string Mobile)> list = new List<(int, int, string)>();
            using SQLiteCommand command = conn.CreateCommand();
            StringBuilder sql = new StringBuilder(UiText.hwd());
            command.Parameters.AddWithValue(UiText.ebj(), datasetId);
            if (fromDestIds != null && fromDestIds.Count > 0)
            {
                List<string> parameterNames = new List<string>();
                for (int i = 0; i < fromDestIds.Count; i++)
                {
                    parameterNames.Add(UiText.ffg() + i);
                    command.Parameters.AddWithValue(UiText.ffg() + i, fromDestIds[i]);
                }
                sql.Append(UiText.hwe()).Append(string.Join(UiText.efn(), parameterNames)).Append(')');
            }
            command.CommandText = sql.ToString();
            using SQLiteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                int id = Convert.ToInt32(reader[UiText.dwt()]);
                int profileId = Convert.ToInt32(reader[UiText.hov()]);
                string mobile = reader[UiText.hot()]?.ToString();
                list.Add((id, profileId, mobile));
            }
            return list;
        }

        /// <summary>
        /// Re-derives owner mobile, other party, direction, call type and duration from each row's
        /// raw record through CallRouter and ComputeDuration. Rows that CallRouter cannot route are
        /// left untouched. It runs in one transaction that commits at the end, so cancellation
        /// leaves this pass unapplied. The owner mobile is stored as an empty string rather than
        /// NULL when routing gives none.
        /// </summary>
        private static int ApplyNormalization(SQLiteConnection conn, int datasetId, int firId, CallRecord profile, string normalizedMobile, CancellationToken cancellationToken = default(CancellationToken))
        {
            int updated = 0;
            using SQLiteCommand selectCommand = conn.CreateCommand();
            using SQLiteCommand updateCommand = conn.CreateCommand();
            using SQLiteTransaction transaction = conn.BeginTransaction();
            selectCommand.Transaction = transaction;
            updateCommand.Transaction = transaction;
            selectCommand.CommandText = UiText.hwf();
            selectCommand.Parameters.AddWithValue(UiText.ebj(), datasetId);
            selectCommand.Parameters.AddWithValue(UiText.hps(), firId);
            updateCommand.CommandText = UiText.hwg();
            SQLiteParameter ownerMobileParameter = updateCommand.Parameters.Add(UiText.eeu(), DbType.String);
            SQLiteParameter otherPartyParameter = updateCommand.Parameters.Add(UiText.hvj(), DbType.String);
            SQLiteParameter directionParameter = updateCommand.Parameters.Add(UiText.hvg(), DbType.String);
            SQLiteParameter callTypeParameter = updateCommand.Parameters.Add(UiText.hwh(), DbType.String);
            SQLiteParameter durationParameter = updateCommand.Parameters.Add(UiText.hvi(), DbType.Int32);
            SQLiteParameter recordIdParameter = updateCommand.Parameters.Add(UiText.hpm(), DbType.Int64);
            using (SQLiteDataReader reader = selectCommand.ExecuteReader())
            {
                int count = 0;
                while (reader.Read())
                {
                    // Cancellation is checked every 128 rows; the exception disposes the
                    // transaction without commit, undoing all updates of this pass.
                    if (((++count) & 0x7F) == 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    long recordId = Convert.ToInt64(reader[UiText.eed()]);
                    string rawRecord = reader[UiText.gyp()]?.ToString();
                    CallAnalysis.CallRecord2 routing = CallRouter.ResolveRoutingFromText(rawRecord, profile, profile.Normalization, normalizedMobile);
                    if (routing == null)
                    {
                        continue;
                    }
                    // A raw record without usable key/value pairs gives a duration of 0, which
                    // overwrites any stored duration for a row that was routed.
                    int duration = ComputeDuration(rawRecord, profile);
                    ownerMobileParameter.Value = routing.OwnerMobile ?? string.Empty;
                    otherPartyParameter.Value = (object)routing.BParty ?? DBNull.Value;
                    directionParameter.Value = (object)routing.Direction ?? DBNull.Value;
                    callTypeParameter.Value = (object)routing.CallType ?? DBNull.Value;
                    durationParameter.Value = duration;
                    recordIdParameter.Value = recordId;
                    updateCommand.ExecuteNonQuery();
                    updated++;
                }
            }
            transaction.Commit();
            return updated;
        }

        /// <summary>
        /// Rebuilds a one-row DataTable from the raw record's key/value pairs so
        /// CallRecordImporter.GetDuration can read it like an imported row. It returns 0 for a
        /// blank record, a null profile or no parsed pairs. DataTable column names ignore case, so
        /// keys such as 'Dur' and 'DUR' share one column and the later value wins.
        /// </summary>
        private static int ComputeDuration(string rawRecord, CallRecord profile)
        {
            if (string.IsNullOrWhiteSpace(rawRecord) || profile == null)
            {
                return 0;
            }
            Dictionary<string, string> values = CallRouter.ParseKeyValues(rawRecord);
            if (values.Count == 0)
            {
                return 0;
            }
            DataTable dataTable = new DataTable();
            foreach (string key in values.Keys)
            {
                if (!dataTable.Columns.Contains(key))
                {
                    dataTable.Columns.Add(key, typeof(string));
                }
            }
            DataRow dataRow = dataTable.NewRow();
            foreach (KeyValuePair<string, string> item in values)
            {
                dataRow[item.Key] = item.Value ?? string.Empty;
            }
            dataTable.Rows.Add(dataRow);
            return CallRecordImporter.GetDuration(dataRow, profile);
        }

        /// <summary>
        /// Same as RenormalizeRecords without a cancellation token.
        /// </summary>
        [Obsolete("Use RenormalizeImportedRecords which applies profile-specific rules.")]
        public int RenormalizeRecordsLegacy(int datasetId, IEnumerable<int> destinationFirIds = null)
        {
            return RenormalizeRecords(datasetId, destinationFirIds);
        }

        /// <summary>
        /// Starts from eis() with the dataset id bound to ebj(). It appends optional in-lists for
        /// case ids (ffg-numbered) and destinations (fev-numbered), then optional start and end
        /// bounds formatted with dxy(). Parameters are appended to the caller's list, and the
        /// returned fragment follows the same order. An empty list adds no clause, so it means no
        /// filter rather than matching nothing.
        /// </summary>
        private static string BuildRecordFilter(int datasetId, List<int> firIds, List<string> destinations, DateTime? startDate, DateTime? endDate, List<SQLiteParameter> parameters)
        {
            StringBuilder sql = new StringBuilder(UiText.eis());
            parameters.Add(new SQLiteParameter(UiText.ebj(), datasetId));
            if (firIds != null && firIds.Count > 0)
            {
                List<string> parameterNames = new List<string>();
                for (int i = 0; i < firIds.Count; i++)
                {
                    parameterNames.Add(UiText.ffg() + i);
                    parameters.Add(new SQLiteParameter(UiText.ffg() + i, firIds[i]));
                }

                sql.Append(UiText.hwi() + string.Join(UiText.efn(), parameterNames) + UiText.efo());
            }

            if (destinations != null && destinations.Count > 0)
            {
                List<string> parameterNames = new List<string>();
                for (int j = 0; j < destinations.Count; j++)
                {
                    parameterNames.Add(UiText.fev() + j);
                    parameters.Add(new SQLiteParameter(UiText.fev() + j, destinations[j]));
                }

                sql.Append(UiText.exo() + string.Join(UiText.efn(), parameterNames) + UiText.efo());
            }

            if (startDate.HasValue)
            {
                sql.Append(UiText.hwj());
                parameters.Add(new SQLiteParameter(UiText.fey(), startDate.Value.ToString(UiText.dxy())));
            }

            if (endDate.HasValue)
            {
                sql.Append(UiText.hwk());
                parameters.Add(new SQLiteParameter(UiText.ffa(), endDate.Value.ToString(UiText.dxy())));
            }

            return sql.ToString();
        }

        /// <summary>
        /// Counts records for an analysis selection. It starts from hwl(), adds the selection
        /// clause, the case and dataset id filters (the saved link table when
        /// UseTempSelectedDatasets is set), and then the analysis filters. A null selection returns
        /// 0 without a query.
        /// </summary>
        public long CountFilteredRecords(AnalysisParameters selectedDatasets)
        {
            if (selectedDatasets == null)
            {
                return 0L;
            }
            List<SQLiteParameter> parameters = new List<SQLiteParameter>();
            StringBuilder sql = new StringBuilder(UiText.hwl());
            FilterSqlBuilder.AppendSelectionClause(sql, selectedDatasets, UiText.efi(), UiText.efj());
            FilterSqlBuilder.AppendFirIdFilter(sql, parameters, selectedDatasets, UiText.ebk());
            FilterSqlBuilder.AppendDatasetIdFilter(sql, parameters, selectedDatasets, UiText.ebk(), selectedDatasets.UseTempSelectedDatasets);
            AppendAnalysisFilters(sql, parameters, selectedDatasets, UiText.ebk());
            using SQLiteConnection connection = OpenConnection();
            using SQLiteCommand command = connection.CreateCommand();
            command.CommandText = sql.ToString();
            command.Parameters.AddRange(parameters.ToArray());
            return Convert.ToInt64(command.ExecuteScalar());
        }

        /// <summary>
        /// Adds mobile, date, IMEI and contact filters, each starting with ezh() and the table
        /// prefix. A full analysis adds nothing. Non-blank mobiles are normalized the same way
        /// RenormalizeRecords stores them, so stored and filter values compare in one form. Blank
        /// entries are bound unchanged. The IMEI filter is trimmed and wrapped with exr() on both
        /// sides.
        /// </summary>
        private static void AppendAnalysisFilters(StringBuilder whereClause, List<SQLiteParameter> parameters, AnalysisParameters filters, string tablePrefix)
        {
            if (filters == null || filters.IsFullAnalysis)
            {
                return;
            }
            if (filters.MobileNumbers != null && filters.MobileNumbers.Count > 0)
            {
                List<string> parameterNames = new List<string>();
                for (int i = 0; i < filters.MobileNumbers.Count; i++)
                {
                    string mobile = filters.MobileNumbers[i];
                    string value = string.IsNullOrWhiteSpace(mobile) ? mobile : NumberNormalizer.Normalize(mobile);
                    parameterNames.Add(UiText.fev() + i);
                    parameters.Add(new SQLiteParameter(UiText.fev() + i, value));
                }

                whereClause.Append($"{UiText.ezh()}{tablePrefix}{UiText.few()}{string.Join(UiText.efn(), parameterNames)}{UiText.efo()}");
            }

            if (filters.StartDate.HasValue)
            {
                whereClause.Append($"{UiText.ezh()}{tablePrefix}{UiText.fex()}");
                parameters.Add(new SQLiteParameter(UiText.fey(), filters.StartDate.Value.ToString(UiText.dxy())));
            }

            if (filters.EndDate.HasValue)
            {
                whereClause.Append($"{UiText.ezh()}{tablePrefix}{UiText.fez()}");
                parameters.Add(new SQLiteParameter(UiText.ffa(), filters.EndDate.Value.ToString(UiText.dxy())));
            }

            if (!string.IsNullOrWhiteSpace(filters.ImeiFilter))
            {
                whereClause.Append($"{UiText.ezh()}{tablePrefix}{UiText.ffb()}");
                parameters.Add(new SQLiteParameter(UiText.ffc(), UiText.exr() + filters.ImeiFilter.Trim() + UiText.exr()));
            }

            if (!string.IsNullOrWhiteSpace(filters.ContactSearch))
            {
                FilterSqlBuilder.AppendPartyFilter(whereClause, parameters, tablePrefix, filters.ContactSearch, UiText.ffd());
            }
        }

        /// <summary>
        /// Counts with the same filter BuildRecordFilter gives GetCallsForNumbers, so a count and
        /// its pages agree.
        /// </summary>
        public long CountRecords(int datasetId, List<int> firIds = null, List<string> destinations = null, DateTime? startDate = null, DateTime? endDate = null)
        {
            List<SQLiteParameter> parameters = new List<SQLiteParameter>();
            string filter = BuildRecordFilter(datasetId, firIds, destinations, startDate, endDate, parameters);
            using SQLiteConnection connection = OpenConnection();
            using SQLiteCommand command = connection.CreateCommand();
            command.CommandText = UiText.hwm() + filter;
            command.Parameters.AddRange(parameters.ToArray());
            return Convert.ToInt64(command.ExecuteScalar());
        }

        /// <summary>
        /// hwo() is used only after ReconcileCaseLinks succeeded and set UseTempSelectedDatasets; a
        /// null selection or an unset flag uses hwn().
        /// </summary>
        private static string GetSelectPrefix(AnalysisParameters selectedDatasets)
        {
            if (selectedDatasets == null || !selectedDatasets.UseTempSelectedDatasets)
            {
                return UiText.hwn();
            }
            return UiText.hwo();
        }

        /// <summary>
        /// Returns one page of calls for an analysis selection. Unlike CountFilteredRecords, no
        /// selection clause is added, only the id and analysis filters. The order passes through
        /// SanitizeOrderBy. take is bound to edv() and skip to edw(), so skip 100 with take 50
        /// returns the third page of 50. A null selection returns an empty list.
        /// </summary>
        public List<CallRecord2> GetFilteredCalls(AnalysisParameters selectedDatasets, int skip, int take, string orderBy = "r.CallDateTime DESC")
        {
            if (selectedDatasets == null)
            {
                return new List<CallRecord2>();
            }
            List<CallRecord2> list = new List<CallRecord2>();
            List<SQLiteParameter> parameters = new List<SQLiteParameter>();
            StringBuilder whereClause = new StringBuilder();
            FilterSqlBuilder.AppendFirIdFilter(whereClause, parameters, selectedDatasets, UiText.ebk());
            FilterSqlBuilder.AppendDatasetIdFilter(whereClause, parameters, selectedDatasets, UiText.ebk(), selectedDatasets.UseTempSelectedDatasets);
            AppendAnalysisFilters(whereClause, parameters, selectedDatasets, UiText.ebk());
            string order = SanitizeOrderBy(orderBy);
            using (SQLiteConnection connection = OpenConnection())
            {
                using SQLiteCommand command = connection.CreateCommand();
                command.CommandText = GetSelectPrefix(selectedDatasets) + whereClause + UiText.hwp() + order + UiText.hwq();
                command.Parameters.AddRange(parameters.ToArray());
                command.Parameters.AddWithValue(UiText.edv(), take);
                command.Parameters.AddWithValue(UiText.edw(), skip);
                using SQLiteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    list.Add(ReadCallRecord(reader));
                }
            }
            return list;
        }

        /// <summary>
        /// Pages the BuildRecordFilter result with the same sanitized ordering and paging
        /// parameters as GetFilteredCalls, always using the hwn() prefix.
        /// </summary>
        public List<CallRecord2> GetCallsForNumbers(int datasetId, List<int> firIds, List<string> destinations, DateTime? startDate, DateTime? endDate, int skip, int take, string orderBy = "r.CallDateTime DESC")
        {
            List<CallRecord2> list = new List<CallRecord2>();
            List<SQLiteParameter> parameters = new List<SQLiteParameter>();
            string filter = BuildRecordFilter(datasetId, firIds, destinations, startDate, endDate, parameters);
            string order = SanitizeOrderBy(orderBy);
            using (SQLiteConnection connection = OpenConnection())
            {
                using SQLiteCommand command = connection.CreateCommand();
                command.CommandText = UiText.hwn() + filter + UiText.hwp() + order + UiText.hwq();
                command.Parameters.AddRange(parameters.ToArray());
                command.Parameters.AddWithValue(UiText.edv(), take);
                command.Parameters.AddWithValue(UiText.edw(), skip);
                using SQLiteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    list.Add(ReadCallRecord(reader));
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the record only when both the dataset id and the record id match; otherwise
        /// null.
        /// </summary>
        public CallRecord2 GetCallRecord(int datasetId, long recordId)
        {
            using SQLiteConnection connection = OpenConnection();
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = UiText.hwr();
                command.Parameters.AddWithValue(UiText.ebj(), datasetId);
                command.Parameters.AddWithValue(UiText.hpm(), recordId);
                using SQLiteDataReader reader = command.ExecuteReader();
                if (reader.Read())
                {
                    return ReadCallRecord(reader);
                }
            }
            return null;
        }

        /// <summary>
        /// Runs caller-supplied SQL text unchanged on a fresh connection and fills a DataTable with
        /// the result. Values therefore reach the statement only through the optional parameter
        /// list.
        /// </summary>
        public DataTable RunQuery(string sql, List<SQLiteParameter> parameters)
        {
            DataTable dataTable = new DataTable();
            using (SQLiteConnection connection = OpenConnection())
            {
                using SQLiteCommand command = connection.CreateCommand();
                command.CommandText = sql;
                if (parameters != null)
                {
                    command.Parameters.AddRange(parameters.ToArray());
                }
                using SQLiteDataAdapter adapter = new SQLiteDataAdapter(command);
                adapter.Fill(dataTable);
            }
            return dataTable;
        }

        /// <summary>
        /// Returns the call dates of one case as date-only values, for a selection with a positive
        /// FirId; otherwise the list is empty. Values that are NULL, blank or unparseable are
        /// skipped. So are dates with a year before 1900, which keeps a default date parsed from a
        /// placeholder out of the results.
        /// </summary>
        public List<DateTime> GetCallDates(AnalysisParameters selectedDatasets)
        {
            List<DateTime> list = new List<DateTime>();
            if (selectedDatasets == null || selectedDatasets.FirId <= 0)
            {
                return list;
            }
            List<SQLiteParameter> parameters = new List<SQLiteParameter>();
            StringBuilder sql = new StringBuilder(UiText.hws());
            parameters.Add(new SQLiteParameter(UiText.ebj(), selectedDatasets.FirId));
            FilterSqlBuilder.AppendFilterClauses(sql, parameters, selectedDatasets, UiText.ebk(), false, true);
            sql.Append(UiText.hwt());
            using (SQLiteConnection connection = OpenConnection())
            {
                using SQLiteCommand command = connection.CreateCommand();
                command.CommandText = sql.ToString();
                command.Parameters.AddRange(parameters.ToArray());
                using SQLiteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    if (!reader.IsDBNull(0))
                    {
                        string text = reader.GetValue(0)?.ToString();
                        if (!string.IsNullOrWhiteSpace(text) && DateTime.TryParse(text, out var result) && result.Year >= 1900)
                        {
                            list.Add(result.Date);
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// When case ids are given, the dataset id is ignored and an in-list of ffg()-numbered
        /// parameters is used. Otherwise hwv() filters by the dataset id. A NULL first column
        /// becomes an empty string through DBNull.ToString.
        /// </summary>
        public List<string> GetMobileNumbers(int datasetId, List<int> firIds)
        {
            List<string> list = new List<string>();
            List<SQLiteParameter> parameters = new List<SQLiteParameter>();
            StringBuilder sql = new StringBuilder(UiText.hwu());
            if (firIds != null && firIds.Count > 0)
            {
                List<string> parameterNames = new List<string>();
                for (int i = 0; i < firIds.Count; i++)
                {
                    parameterNames.Add(UiText.ffg() + i);
                    parameters.Add(new SQLiteParameter(UiText.ffg() + i, firIds[i]));
                }
                sql.Append(UiText.hwe() + string.Join(UiText.efn(), parameterNames) + UiText.efo());
            }
            else
            {
                sql.Append(UiText.hwv());
                parameters.Add(new SQLiteParameter(UiText.ebj(), datasetId));
            }
            sql.Append(UiText.hww());
            using (SQLiteConnection connection = OpenConnection())
            {
                using SQLiteCommand command = connection.CreateCommand();
                command.CommandText = sql.ToString();
                command.Parameters.AddRange(parameters.ToArray());
                using SQLiteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    list.Add(reader[0].ToString());
                }
            }
            return list;
        }

        /// <summary>
        /// The number is wrapped with exr() on both sides; a null number still binds just the two
        /// exr() pieces. At most limit rows are returned, 500 by default.
        /// </summary>
        public List<CallRecord2> SearchCalls(int datasetId, string mobileNumber, int limit = 500)
        {
            List<CallRecord2> list = new List<CallRecord2>();
            using (SQLiteConnection connection = OpenConnection())
            {
                using SQLiteCommand command = connection.CreateCommand();
                command.CommandText = UiText.hwx();
                command.Parameters.AddWithValue(UiText.ebj(), datasetId);
                command.Parameters.AddWithValue(UiText.hwy(), UiText.exr() + mobileNumber + UiText.exr());
                command.Parameters.AddWithValue(UiText.edv(), limit);
                using SQLiteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    list.Add(ReadCallRecord(reader));
                }
            }
            return list;
        }

        /// <summary>
        /// Same page construction as GetFilteredCalls, plus an optional trimmed search term wrapped
        /// with exr(). A non-positive limit becomes 500 and a negative offset becomes 0, so bad
        /// paging input still returns the first page.
        /// </summary>
        public List<CallRecord2> SearchFilteredCalls(AnalysisParameters testData, string searchTerm, int offset, int limit, string orderBy = "r.CallDateTime DESC")
        {
            if (testData == null)
            {
                return new List<CallRecord2>();
            }
            if (limit <= 0)
            {
                limit = 500;
            }
            if (offset < 0)
            {
                offset = 0;
            }
            List<CallRecord2> list = new List<CallRecord2>();
            List<SQLiteParameter> parameters = new List<SQLiteParameter>();
            StringBuilder whereClause = new StringBuilder();
            FilterSqlBuilder.AppendFirIdFilter(whereClause, parameters, testData, UiText.ebk());
            FilterSqlBuilder.AppendDatasetIdFilter(whereClause, parameters, testData, UiText.ebk(), testData.UseTempSelectedDatasets);
            AppendAnalysisFilters(whereClause, parameters, testData, UiText.ebk());
            if (!string.IsNullOrWhiteSpace(searchTerm))
            {
                string term = searchTerm.Trim();
                whereClause.Append(UiText.hwz());
                parameters.Add(new SQLiteParameter(UiText.hxa(), UiText.exr() + term + UiText.exr()));
            }
            string order = SanitizeOrderBy(orderBy);
            using (SQLiteConnection connection = OpenConnection())
            {
                using SQLiteCommand command = connection.CreateCommand();
                command.CommandText = GetSelectPrefix(testData) + whereClause + UiText.hwp() + order + UiText.hwq();
                command.Parameters.AddRange(parameters.ToArray());
                command.Parameters.AddWithValue(UiText.edv(), limit);
                command.Parameters.AddWithValue(UiText.edw(), offset);
                using SQLiteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    list.Add(ReadCallRecord(reader));
                }
            }
            return list;
        }

        /// <summary>
        /// Builds a call query from explicit arguments. When options name datasets or use the saved
        /// selection, it starts from feo() and datasetId is not bound. Otherwise it starts from
        /// eis() with datasetId. The optional filters are appended in a fixed order, and paging
        /// comes from take and skip. Ordering is fixed by hxj() rather than passed through
        /// SanitizeOrderBy.
        /// </summary>
        public List<CallRecord2> QueryCalls(int datasetId, AnalysisParameters options, string phone = null, string msisdn = null, string psFilter = null, string firFilter = null, DateTime? from = null, DateTime? to = null, int skip = 0, int take = 500)
        {
            List<CallRecord2> list = new List<CallRecord2>();
            List<SQLiteParameter> parameters = new List<SQLiteParameter>();
            StringBuilder sql = new StringBuilder();
            if (options != null && ((options.DatasetIds != null && options.DatasetIds.Count > 0) || options.UseTempSelectedDatasets))
            {
                sql.Append(UiText.feo());
            }
            else
            {
                sql.Append(UiText.eis());
                parameters.Add(new SQLiteParameter(UiText.ebj(), datasetId));
            }
            AppendOptionFilters(sql, parameters, options);
            if (!string.IsNullOrEmpty(phone))
            {
                string trimmedPhone = phone.Trim();
                // NormalizeNullable is tried first and Normalize only when it returns null. For
                // example, if the trimmed phone ' 0123 ' becomes '0123' and normalizing yields a
                // different string, hxb() binds both forms so either stored spelling matches.
                string normalizedPhone = NumberNormalizer.NormalizeNullable(trimmedPhone) ?? NumberNormalizer.Normalize(trimmedPhone);
                if (!string.IsNullOrWhiteSpace(normalizedPhone) && !string.Equals(normalizedPhone, trimmedPhone, StringComparison.OrdinalIgnoreCase))
                {
                    sql.Append(UiText.hxb());
                    parameters.Add(new SQLiteParameter(UiText.hvj(), trimmedPhone));
                    parameters.Add(new SQLiteParameter(UiText.hxc(), normalizedPhone));
                }
                else
                {
                    sql.Append(UiText.hxd());
                    parameters.Add(new SQLiteParameter(UiText.hvj(), trimmedPhone));
                }
            }
            if (!string.IsNullOrEmpty(msisdn))
            {
                sql.Append(UiText.hxe());
                parameters.Add(new SQLiteParameter(UiText.exa(), msisdn));
            }
            if (!string.IsNullOrEmpty(psFilter))
            {
                sql.Append(UiText.hxf());
                parameters.Add(new SQLiteParameter(UiText.exb(), psFilter));
            }
            if (!string.IsNullOrEmpty(firFilter))
            {
                sql.Append(UiText.hxg());
                // The free-text filter is trimmed and wrapped with exr() on both sides; the msisdn
                // and station filters are bound exactly as given.
                parameters.Add(new SQLiteParameter(UiText.hvo(), UiText.exr() + firFilter.Trim() + UiText.exr()));
            }
            if (from.HasValue)
            {
                sql.Append(UiText.hxh());
                parameters.Add(new SQLiteParameter(UiText.ewt(), from.Value.ToString(UiText.dxy())));
            }
            if (to.HasValue)
            {
                sql.Append(UiText.hxi());
                parameters.Add(new SQLiteParameter(UiText.ewu(), to.Value.ToString(UiText.dxy())));
            }
            using (SQLiteConnection connection = OpenConnection())
            {
                using SQLiteCommand command = connection.CreateCommand();
                command.CommandText = GetSelectPrefix(options) + sql + UiText.hxj();
                command.Parameters.AddRange(parameters.ToArray());
                command.Parameters.AddWithValue(UiText.edv(), take);
                command.Parameters.AddWithValue(UiText.edw(), skip);
                using SQLiteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    list.Add(ReadCallRecord(reader));
                }
            }
            return list;
        }

        /// <summary>
        /// All option filters come from FilterSqlBuilder.AppendAllFilters with the ebk() table
        /// prefix.
        /// </summary>
        private static void AppendOptionFilters(StringBuilder whereClause, List<SQLiteParameter> parameters, AnalysisParameters filters)
        {
            FilterSqlBuilder.AppendAllFilters(whereClause, parameters, filters, UiText.ebk());
        }

        /// <summary>
        /// Maps a record row. RecordId, DatasetId and FirId must be non-null, and a NULL duration
        /// becomes 0. When a date column is non-null but does not parse, TryParse sets the out
        /// value to DateTime.MinValue and that is still assigned. Location is read only when the
        /// column exists. FirNo prefers the hxr() alias and falls back to dwv(), so the mapper
        /// works with or without the case join.
        /// </summary>
        private static CallRecord2 ReadCallRecord(SQLiteDataReader reader)
        {
            CallRecord2 record = new CallRecord2
            {
                RecordId = Convert.ToInt64(reader[UiText.eed()]),
                DatasetId = Convert.ToInt32(reader[UiText.dwt()]),
                FirId = Convert.ToInt32(reader[UiText.dwr()])
            };
            record.MobileNumber = reader[UiText.edy()]?.ToString() ?? UiText.dtb();
            record.Direction = reader[UiText.eea()]?.ToString();
            record.CallType = reader[UiText.edz()]?.ToString();
            record.Duration = (reader[UiText.eeb()] == DBNull.Value) ? 0 : Convert.ToInt32(reader[UiText.eeb()]);
            record.OtherParty = reader[UiText.eec()]?.ToString();
            record.CellId = reader[UiText.ecz()]?.ToString();
            record.SiteId = reader[UiText.eda()]?.ToString();
            record.Location = ReaderHasColumn(reader, UiText.edb()) ? reader[UiText.edb()]?.ToString() : null;
            record.Lac = reader[UiText.edc()]?.ToString();
            record.Latitude = (reader[UiText.edd()] != DBNull.Value) ? Convert.ToDouble(reader[UiText.edd()]) : (double?)null;
            record.Longitude = (reader[UiText.ede()] != DBNull.Value) ? Convert.ToDouble(reader[UiText.ede()]) : (double?)null;
            record.Imei = reader[UiText.ejb()]?.ToString();
            record.Imsi = reader[UiText.ejs()]?.ToString();
            record.Operator = reader[UiText.edn()]?.ToString();
            record.CdrNew1 = reader[UiText.hxk()]?.ToString();
            record.CdrNew2 = reader[UiText.hxl()]?.ToString();
            record.CdrNew3 = reader[UiText.hxm()]?.ToString();
            record.CdrNew4 = reader[UiText.hxn()]?.ToString();
            record.CdrNew5 = reader[UiText.hxo()]?.ToString();
            record.RawRecord = reader[UiText.gyp()]?.ToString();
            if (reader[UiText.edx()] != DBNull.Value)
            {
                DateTime.TryParse(reader[UiText.edx()].ToString(), out DateTime callDateTime);
                record.CallDateTime = callDateTime;
            }
            if (reader[UiText.hxp()] != DBNull.Value)
            {
                DateTime.TryParse(reader[UiText.hxp()].ToString(), out var importedAt);
                record.ImportedAt = importedAt;
            }
            if (reader[UiText.hxq()] != DBNull.Value)
            {
                // The blob is cast directly to a byte array, so the column must hold binary data
                // whenever it is not NULL.
                record.AccPic = (byte[])reader[UiText.hxq()];
            }
            if (ReaderHasColumn(reader, UiText.hxr()))
            {
                record.FirNo = reader[UiText.hxr()]?.ToString() ?? UiText.dtb();
            }
            else if (ReaderHasColumn(reader, UiText.dwv()))
            {
                record.FirNo = reader[UiText.dwv()]?.ToString() ?? UiText.dtb();
            }
            return record;
        }

        /// <summary>
        /// Scans every field name with a case-insensitive comparison, so each call costs one pass
        /// over the columns.
        /// </summary>
        private static bool ReaderHasColumn(SQLiteDataReader reader, string columnName)
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (string.Equals(reader.GetName(i), columnName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lets through only one of seven fixed columns, written alone or followed by eat() and
        /// then ASC, DESC or nothing. Direction matching ignores case, but the column part must
        /// match exactly. Any other input, including null, returns the fnz() default, and the
        /// result is inserted directly into the SQL text. For example, a column plus eat() and
        /// 'desc' passes, while any extra text after the direction falls back to the default.
        /// </summary>
        private static string SanitizeOrderBy(string orderBy)
        {
            string[] allowedColumns = new string[7]
            {
                UiText.hxs(),
                UiText.fak(),
                UiText.fam(),
                UiText.hxt(),
                UiText.hxu(),
                UiText.hxv(),
                UiText.hxw()
            };
            foreach (string column in allowedColumns)
            {
                if (orderBy == null)
                {
                    continue;
                }
                if (orderBy == column)
                {
                    return orderBy;
                }
                string prefix = column + UiText.eat();
                if (orderBy.StartsWith(prefix))
                {
                    string direction = orderBy.Substring(prefix.Length).Trim();
                    if (direction.Length == 0 || direction.Equals("ASC", StringComparison.OrdinalIgnoreCase) || direction.Equals("DESC", StringComparison.OrdinalIgnoreCase))
                    {
                        return orderBy;
                    }
                }
            }
            return UiText.fnz();
        }

        /// <summary>
        /// Returns every incident of the case bound to ebj(), in the order hxx() yields them.
        /// </summary>
        public List<IncidentEvent> GetIncidentEvents(int caseId)
        {
            List<IncidentEvent> list = new List<IncidentEvent>();
            using (SQLiteConnection connection = OpenConnection())
            {
                using SQLiteCommand command = connection.CreateCommand();
                command.CommandText = UiText.hxx();
                command.Parameters.AddWithValue(UiText.ebj(), caseId);
                using SQLiteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    list.Add(ReadIncidentEvent(reader));
                }
            }
            return list;
        }

        /// <summary>
        /// Requires both the case id and the incident id to match; otherwise it returns null.
        /// </summary>
        public IncidentEvent GetIncidentEvent(int caseId, int incidentId)
        {
            using SQLiteConnection connection = OpenConnection();
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = UiText.hxy();
                command.Parameters.AddWithValue(UiText.ebj(), caseId);
                command.Parameters.AddWithValue(UiText.hpm(), incidentId);
                using SQLiteDataReader reader = command.ExecuteReader();
                if (reader.Read())
                {
                    return ReadIncidentEvent(reader);
                }
            }
            return null;
        }

        /// <summary>
        /// Inserts when IncidentId is zero or less and returns the id from ExecuteScalar. Otherwise
        /// it updates the existing incident and returns its id. The creation time and creator are
        /// bound only on insert, so an update never changes them. The creator falls back to the
        /// AppEnvironment user, then to an empty string.
        /// </summary>
        public int SaveIncidentEvent(IncidentEvent incident)
        {
            using SQLiteConnection connection = OpenConnection();
            using (SQLiteCommand command = connection.CreateCommand())
            {
                if (incident.IncidentId <= 0)
                {
                    command.CommandText = UiText.hxz();
                    command.Parameters.AddWithValue(UiText.hqb(), incident.FirId);
                    command.Parameters.AddWithValue(UiText.hqu(), DateTime.Now.ToString(UiText.dxy()));
                    command.Parameters.AddWithValue(UiText.hya(), incident.CreatedBy ?? AppEnvironment.Username ?? UiText.dtb());
                }
                else
                {
                    command.CommandText = UiText.hyb();
                    command.Parameters.AddWithValue(UiText.hqb(), incident.FirId);
                    command.Parameters.AddWithValue(UiText.hpm(), incident.IncidentId);
                }
                command.Parameters.AddWithValue(UiText.hun(), incident.EventName ?? UiText.dtb());
                command.Parameters.AddWithValue(UiText.htm(), incident.EventDateTime.ToString(UiText.dxy()));
                command.Parameters.AddWithValue(UiText.hvk(), (object)incident.Location ?? DBNull.Value);
                command.Parameters.AddWithValue(UiText.hvm(), (object)incident.Latitude ?? DBNull.Value);
                command.Parameters.AddWithValue(UiText.hvn(), (object)incident.Longitude ?? DBNull.Value);
                command.Parameters.AddWithValue(UiText.hyc(), (object)incident.Description ?? DBNull.Value);
                command.Parameters.AddWithValue(UiText.hyd(), (object)incident.Notes ?? DBNull.Value);
                if (incident.IncidentId <= 0)
                {
                    return Convert.ToInt32(command.ExecuteScalar());
                }
                command.ExecuteNonQuery();
                return incident.IncidentId;
            }
        }

        public void DeleteIncidentEvent(int caseId, int incidentId)
        {
            using SQLiteConnection connection = OpenConnection();
            using SQLiteCommand command = connection.CreateCommand();
            command.CommandText = UiText.hye();
            command.Parameters.AddWithValue(UiText.ebj(), caseId);
            command.Parameters.AddWithValue(UiText.hpm(), incidentId);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Event and creation times are parsed first in the exact dxy() format and then with the
        /// invariant culture. If both fail, the out value left by TryParse, DateTime.MinValue, is
        /// stored. This differs from the other readers in this class, which parse with the current
        /// culture.
        /// </summary>
        private static IncidentEvent ReadIncidentEvent(SQLiteDataReader reader)
        {
            IncidentEvent incident = new IncidentEvent
            {
                IncidentId = Convert.ToInt32(reader[UiText.hyf()]),
                FirId = Convert.ToInt32(reader[UiText.dwr()])
            };
            incident.EventName = reader[UiText.hyg()]?.ToString() ?? UiText.dtb();
            incident.Location = reader[UiText.edb()]?.ToString();
            incident.Latitude = (reader[UiText.edd()] != DBNull.Value) ? Convert.ToDouble(reader[UiText.edd()]) : (double?)null;
            incident.Longitude = (reader[UiText.ede()] != DBNull.Value) ? Convert.ToDouble(reader[UiText.ede()]) : (double?)null;
            incident.Description = reader[UiText.hyh()]?.ToString();
            incident.Notes = reader[UiText.hyi()]?.ToString();
            incident.CreatedBy = reader[UiText.huc()]?.ToString();
            if (reader[UiText.hyj()] != DBNull.Value)
            {
                string eventDateText = reader[UiText.hyj()].ToString();
                if (!DateTime.TryParseExact(eventDateText, UiText.dxy(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var eventDateTime))
                {
                    DateTime.TryParse(eventDateText, CultureInfo.InvariantCulture, DateTimeStyles.None, out eventDateTime);
                }
                incident.EventDateTime = eventDateTime;
            }
            if (reader[UiText.hsv()] != DBNull.Value)
            {
                string createdText = reader[UiText.hsv()].ToString();
                if (!DateTime.TryParseExact(createdText, UiText.dxy(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var createdAt))
                {
                    DateTime.TryParse(createdText, CultureInfo.InvariantCulture, DateTimeStyles.None, out createdAt);
                }
                incident.CreatedAt = createdAt;
            }
            return incident;
        }

        /// <summary>
        /// Every exception is swallowed, so a failed audit write never breaks the operation being
        /// audited. The user comes from AppEnvironment.Username, then Environment.UserName, and the
        /// timestamp is local time.
        /// </summary>
        public void WriteAuditLog(int id, string column, string value)
        {
            try
            {
                using SQLiteConnection connection = OpenConnection();
                using SQLiteCommand command = connection.CreateCommand();
                command.CommandText = UiText.hyk();
                command.Parameters.AddWithValue(UiText.hqb(), id);
                object userName = AppEnvironment.Username ?? Environment.UserName;
                command.Parameters.AddWithValue(UiText.hyl(), userName ?? DBNull.Value);
                command.Parameters.AddWithValue(UiText.hym(), column ?? UiText.dtb());
                command.Parameters.AddWithValue(UiText.hyn(), (object)value ?? DBNull.Value);
                command.Parameters.AddWithValue(UiText.hyo(), DateTime.Now.ToString(UiText.dxy()));
                command.Parameters.AddWithValue(UiText.hyp(), UiText.dtb());
                command.ExecuteNonQuery();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fills a DataTable with at most limit rows, 200 by default, from hyq() for the dataset.
        /// </summary>
        public DataTable GetRecordPreview(int datasetId, int limit = 200)
        {
            DataTable dataTable = new DataTable();
            using (SQLiteConnection connection = OpenConnection())
            {
                using SQLiteCommand command = connection.CreateCommand();
                command.CommandText = UiText.hyq();
                command.Parameters.AddWithValue(UiText.ebj(), datasetId);
                command.Parameters.AddWithValue(UiText.edv(), limit);
                using SQLiteDataAdapter adapter = new SQLiteDataAdapter(command);
                adapter.Fill(dataTable);
            }
            return dataTable;
        }

        /// <summary>
        /// Sends one record through the batch insert, using the record's own DatasetId and FirId.
        /// </summary>
        public override void InsertCallRecord(CallRecord2 record)
        {
            InsertCallRecords(record.DatasetId, record.FirId, new CallRecord2[1] { record });
        }

        public List<CallRecord2> GetCallsForMobileNumbers(int datasetId, DateTime? startDate, DateTime? endDate, string[] timeRange, string conversationType, string contactFilter, int page, int pageSize)
        {
            // page counts from zero: page 2 with pageSize 50 skips 100 rows.
            return GetCallsForNumbers(datasetId, null, timeRange?.ToList(), startDate, endDate, page * pageSize, pageSize, UiText.fnz());
        }

        public int CountCalls(int datasetId, DateTime? startDate, DateTime? endDate, string[] timeRange, string conversationType, string contactFilter)
        {
            return (int)CountRecords(datasetId, null, timeRange?.ToList(), startDate, endDate);
        }

        public List<ContactSummary2> GetContactEntries(int datasetId, string[] mobiles, DateTime? startDate, DateTime? endDate)
        {
            return new List<ContactSummary2>();
        }

        public List<CellSummary> GetContactGroups(int datasetId, string[] mobiles, DateTime? startDate, DateTime? endDate)
        {
            return new List<CellSummary>();
        }

        public List<CallAnalysis.CallRecord> GetFrequentContacts(int datasetId, string[] mobile, DateTime? start, DateTime? end)
        {
            return new List<CallAnalysis.CallRecord>();
        }

        public NumberSummary GetRecordStatistics(int datasetId, string[] mobiles, DateTime? start, DateTime? end)
        {
            int total = (int)CountRecords(datasetId, null, mobiles?.ToList(), start, end);
            return new NumberSummary
            {
                TotalRecords = total,
                TotalCalls = total,
                IncomingCalls = 0,
                OutgoingCalls = 0,
                TotalDuration = 0L,
                UniqueContacts = 0
            };
        }

        /// <summary>
        /// Writes one audit row with the current local time and user. Unlike WriteAuditLog,
        /// failures propagate to the caller. Null owner mobile and file name are stored as NULL,
        /// and null names as empty strings.
        /// </summary>
        public void InsertAuditRecord(int firId, string accName, string ownerName, string ownerMobile, string fileName)
        {
            using SQLiteConnection connection = OpenConnection();
            using SQLiteCommand command = connection.CreateCommand();
            command.CommandText = UiText.hyr();
            command.Parameters.AddWithValue(UiText.hqb(), firId);
            command.Parameters.AddWithValue(UiText.hun(), accName ?? UiText.dtb());
            command.Parameters.AddWithValue(UiText.hwh(), ownerName ?? UiText.dtb());
            command.Parameters.AddWithValue(UiText.hys(), (object)ownerMobile ?? DBNull.Value);
            command.Parameters.AddWithValue(UiText.hyt(), (object)fileName ?? DBNull.Value);
            command.Parameters.AddWithValue(UiText.hqu(), DateTime.Now.ToString(UiText.dxy()));
            command.Parameters.AddWithValue(UiText.hya(), AppEnvironment.Username ?? UiText.dtb());
            command.ExecuteNonQuery();
        }
    }
}
