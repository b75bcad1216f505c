/*
 * Turns operator call-record files into string-only DataTables and then into stored call records
 * for one case. The Excel, JSON and CSV readers build the table; a mapping comes from the parser
 * plus any saved import profile; and SaveToDatabase converts each row through routing, date,
 * duration, location and sector helpers before inserting rows in batches. ParseCallRecords runs
 * the same mapping and owner detection without saving, to list the numbers found. The profile
 * methods keep the repository's profiles and the parser's format list matched, so header matching
 * sees the current saved formats.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CallAnalysis;
using Cdr;
using CsvHelper;
using CsvHelper.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using UiText = App.UiText;

namespace CallRecords
{
    /// <summary>
    /// Imports CDR Excel/JSON/CSV into the case database.
    /// </summary>
    public class CallRecordImporter
    {
        /// <summary>
        /// Matches headers to fields and holds the list of profile formats. The profile methods
        /// below push the repository's profiles into it, so later ParseRecord calls see them.
        /// </summary>
        private readonly CallRecordParser parser;
        /// <summary>
        /// Case, dataset, profile and bulk-insert storage. When it is null, GetRules and the case
        /// lookups return an empty list or null, and SaveToDatabase skips the case check, dataset
        /// creation and post-processing.
        /// </summary>
        private readonly CdrRepository repository;
        /// <summary>
        /// Set from the same constructor argument as repository. FlushCdrBatch uses it for
        /// one-at-a-time inserts, and only when repository is null, so without a repository the
        /// rows are only counted.
        /// </summary>
        private readonly RepositoryBase baseRepository;

        /// <summary>Message shown when the user opens or imports a legacy .xls workbook (EPPlus cannot read BIFF8).</summary>
        public const string LegacyExcelMessage =
            "Legacy .xls files (Excel 97–2003) are not supported.\n\n" +
            "Please open the file in Excel (or LibreOffice) and use \"Save As\" to save it as .xlsx (Excel Workbook), then import the .xlsx file.";

        /// <summary>
        /// Resolved once when the type is initialised. ParseDateTime tries this culture after the
        /// exact formats fail and before the current and invariant cultures.
        /// </summary>
        static readonly CultureInfo parseCulture = CultureInfo.GetCultureInfo(UiText.ParseCultureName());

        /// <summary>Exact date/time formats tried before culture-based parsing.</summary>
        static readonly string[] dateFormats = new string[]
        {
            UiText.DateTimeFormat(), UiText.DateFormat2(), UiText.DateFormat3(), UiText.DateFormat4(),
            UiText.DateFormat5(), UiText.DateFormat6(), UiText.DateFormat7(), UiText.DateFormat8(),
            UiText.DateFormat9(), UiText.DateFormat10(), UiText.DateFormat11(), UiText.DateFormat12(),
            UiText.DateFormat13(), UiText.DateFormat14(), UiText.DateFormat15(), UiText.DateFormat16(),
            UiText.DateFormat17(), UiText.DateFormat18(), UiText.DateFormat19(), UiText.DateFormat20(),
            UiText.DateFormat21(), UiText.DateFormat22(), UiText.DateFormat23(), UiText.DateFormat24(),
            UiText.DateFormat25(), UiText.DateFormat26(), UiText.DateFormat27(), UiText.DateFormat28(),
            UiText.DateFormat29(), UiText.DateFormat30(), UiText.DateFormat31(), UiText.DateFormat32(),
            UiText.DateFormat33(), UiText.DateFormat34(), UiText.DateFormat35(), UiText.DateFormat36(),
            UiText.DateFormat37(), UiText.DateFormat38(), UiText.DateFormat39(), UiText.DateFormat40(),
            UiText.DateFormat41(), UiText.DateFormat42(), UiText.DateFormat43(), UiText.DateFormat44(),
            UiText.DateFormat45(), UiText.DateFormat46(), UiText.DateFormat47(), UiText.DateFormat48(),
            UiText.DateFormat49(), UiText.DateFormat50(), UiText.DateFormat51(), UiText.DateFormat52(),
            UiText.DateFormat53(), UiText.DateFormat54(), UiText.DateFormat55(), UiText.DateFormat56(),
            UiText.DateFormat57(), UiText.DateFormat58(), UiText.DateFormat59(), UiText.DateFormat60(),
            UiText.DateFormat61(), UiText.DateFormat62(), UiText.DateFormat63(), UiText.DateFormat64(),
            UiText.DateFormat65(), UiText.DateFormat66(), UiText.DateFormat67(), UiText.DateFormat68(),
            UiText.DateFormat69(), UiText.DateFormat70(), UiText.DateFormat71(), UiText.DateFormat72(),
            UiText.DateFormat73(), UiText.DateFormat74(), UiText.DateFormat75(), UiText.DateFormat76(),
            UiText.DateFormat77(), UiText.DateFormat78()
        };

        public CallRecordImporter(CallRecordParser parser, CdrRepository repository)
        {
            this.parser = parser;
            // Both repository fields receive the same object.
            baseRepository = repository;
            this.repository = repository;
        }

        /// <summary>
        /// EPPlus only reads Open XML (.xlsx); legacy .xls workbooks are rejected.
        /// </summary>
        private static void RejectXlsBinaryWorkbook(string filePath)
        {
            // A blank path is not refused here; the caller's next step deals with it.
            if (string.IsNullOrWhiteSpace(filePath)) return;
            // Only the extension is checked, and the check ignores case. A file named .xls fails
            // before it is opened, while a binary workbook renamed to another extension still
            // reaches EPPlus.
            if (string.Equals(Path.GetExtension(filePath), UiText.XlsExtension(), StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException(UiText.LegacyXlsNotSupported());
        }

        /// <summary>
        /// Read Excel file into DataTable
        /// </summary>
        public DataTable ReadExcelTable(string filePath, int sheetIndex = 0)
        {
            // The extension check runs first. ReadTable and PreviewFile send .xls here, so for
            // them a .xls file ends in NotSupportedException.
            RejectXlsBinaryWorkbook(filePath);
            DataTable dt = new DataTable();

            using (ExcelPackage package = new ExcelPackage(new FileInfo(filePath)))
            {
                if (package.Workbook.Worksheets.Count == 0)
                {
                    throw new InvalidOperationException(UiText.NoWorksheets());
                }

                // sheetIndex goes straight to the Worksheets indexer; ReadTable and PreviewFile
                // always pass 0.
                ExcelWorksheet worksheet = package.Workbook.Worksheets[sheetIndex];
                // Dimension is null for a sheet with no used cells. This is reported as an error
                // instead of returning an empty table.
                if (worksheet.Dimension == null)
                {
                    throw new InvalidOperationException(UiText.EmptyWorksheet());
                }

                // Both bounds come from the end of the used range. The header row is taken to be
                // row 1, and the data runs to the last used row and column.
                int colCount = worksheet.Dimension.End.Column;
                int scanSr = worksheet.Dimension.End.Row;

                // First pass: ensure every column has a unique header name
                for (int col = 1; col <= colCount; col++)
                {
                    // Every column from 1 to colCount becomes a table column, even when its header
                    // is blank, so data cells keep their positions.
                    string colName = GetExcelCellValue(worksheet, 1, col);
                    // A blank header becomes the column prefix plus the 1-based column number, so
                    // column 4 with no header gets the prefix followed by 4.
                    if (string.IsNullOrWhiteSpace(colName))
                        colName = UiText.ColumnPrefix() + col;
                    
                    string uniqueCheckName = colName;
                    int uniqueCounter = 1;
                    // Repeated names get the separator and a counter that starts at 2. Three
                    // headers "X" become "X", "X" plus separator plus "2", and "X" plus separator
                    // plus "3".
                    while (dt.Columns.Contains(uniqueCheckName))
                    {
                        uniqueCheckName = colName + UiText.DuplicateSeparator() + (++uniqueCounter).ToString();
                    }
                    
                    dt.Columns.Add(uniqueCheckName, typeof(string));
                }

                // Data pass: read row data directly from worksheet cells
                for (int row = 2; row <= scanSr; row++)
                {
                    // A row is kept only when at least one converted cell is non-blank. Blank rows
                    // in the middle of the sheet are dropped, so table row numbers can differ from
                    // sheet row numbers.
                    bool rowEmpty = true;
                    for (int col = 1; col <= colCount; col++)
                    {
                        string cellValue = GetExcelCellValue(worksheet, row, col);
                        if (!string.IsNullOrWhiteSpace(cellValue))
                        {
                            rowEmpty = false;
                            break;
                        }
                    }

                    if (!rowEmpty)
                    {
                        DataRow dr = dt.NewRow();
                        for (int col = 1; col <= colCount; col++)
                        {
                            // DataRow columns count from 0 while worksheet columns count from 1,
                            // hence col - 1.
                            dr[col - 1] = GetExcelCellValue(worksheet, row, col) ?? string.Empty;
                        }
                        dt.Rows.Add(dr);
                    }
                }
            }

            return dt;
        }

        /// <summary>
        /// Get sheet names from Excel file
        /// </summary>
        public List<string> GetWorksheetNames(string filePath)
        {
            RejectXlsBinaryWorkbook(filePath);
            using (ExcelPackage package = new ExcelPackage(new FileInfo(filePath)))
            {
                // Names come back in workbook order. The list is built before the package is
                // disposed.
                return package.Workbook.Worksheets.Select(w => w.Name).ToList();
            }
        }

        /// <summary>
        /// Read JSON file into DataTable
        /// </summary>
        public DataTable ReadJsonTable(string filePath)
        {
            // The whole file is read as text before parsing. Read errors sit outside the try
            // blocks and reach the caller.
            string json = File.ReadAllText(filePath);
            DataTable dt = new DataTable();

            try
            {
                // The expected shape is an array of objects; text that is not an array jumps to
                // the single-object attempt in the catch.
                JArray records = JArray.Parse(json);

                // An empty array returns a table with no columns and no rows.
                if (records.Count == 0)
                    return dt;

                // Get columns from first record
                JObject firstRecord = records[0] as JObject;
                // If the first item is not an object, the table stays empty even when later items
                // are objects.
                if (firstRecord == null)
                    return dt;

                // The first record alone fixes the column set. Property names that appear only in
                // later records are dropped.
                foreach (var property in firstRecord.Properties())
                {
                    dt.Columns.Add(property.Name, typeof(string));
                }

                // Add all rows
                foreach (JObject record in records.OfType<JObject>())
                {
                    // OfType skips items that are not objects. A property that a record lacks
                    // leaves that cell as DBNull.
                    DataRow dr = dt.NewRow();
                    foreach (var property in record.Properties())
                    {
                        if (dt.Columns.Contains(property.Name))
                        {
                            // Values are stored as their ToString text, so nested objects and
                            // arrays keep their JSON form.
                            dr[property.Name] = property.Value?.ToString() ?? string.Empty;
                        }
                    }
                    dt.Rows.Add(dr);
                }
            }
            catch
            {
                // Try reading as single JSON object
                // Second attempt: the whole file as one object, which gives a single-row
                // table.
                JObject obj = JObject.Parse(json);
                foreach (var property in obj.Properties())
                {
                    dt.Columns.Add(property.Name, typeof(string));
                }

                DataRow dr = dt.NewRow();
                foreach (var property in obj.Properties())
                {
                    dr[property.Name] = property.Value?.ToString() ?? string.Empty;
                }
                dt.Rows.Add(dr);
            }

            // When neither shape parses, the single-object parse error reaches the caller.
            return dt;
        }

        // Read CSV file into DataTable
        public DataTable ReadCsvTable(string filePath, char delimiter)
        {
            DataTable dt = new DataTable();
            
            // With these three callbacks nulled, CsvHelper does not raise errors for short rows,
            // unexpected headers or bad quoting. The delimiter comes from the caller; ReadTable
            // and PreviewFile pass a comma.
            var config = new CsvHelper.Configuration.CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
            {
                Delimiter = delimiter.ToString(),
                MissingFieldFound = null,
                HeaderValidated = null,
                BadDataFound = null
            };

            // A byte order mark selects UTF-8, UTF-16 or UTF-32. Without one, the StreamReader
            // default of UTF-8 is used.
            using (var reader = new StreamReader(filePath, detectEncodingFromByteOrderMarks: true))
            using (var csv = new CsvReader(reader, config))
            {
                // The first record is taken as the header row. ReadHeader needs the Read call
                // before it.
                csv.Read();
                csv.ReadHeader();
                
                // Add columns
                foreach (var header in csv.HeaderRecord)
                {
                    // Headers are used exactly as written. A repeated name makes Columns.Add
                    // throw, whereas the Excel reader renames repeats.
                    dt.Columns.Add(header, typeof(string));
                }

                // Read rows
                while (csv.Read())
                {
                    // Every table column is filled for every record, so each DataRow has a cell
                    // for each header.
                    DataRow dr = dt.NewRow();
                    foreach (DataColumn col in dt.Columns)
                    {
                        try
                        {
                            // A field the record lacks lands in the catch and becomes an empty
                            // string, so short rows still produce a full row.
                            dr[col.ColumnName] = csv.GetField(col.ColumnName) ?? string.Empty;
                        }
                        catch
                        {
                            dr[col.ColumnName] = string.Empty;
                        }
                    }
                    dt.Rows.Add(dr);
                }
            }

            return dt;
        }

        /// <summary>
        /// Builds a mapping from the columns of an already loaded table.
        /// </summary>
        public CallRecord CreateMappingFromTable(DataTable dt)
        {
            // The table's own column names are used, in column order. For Excel input the parser
            // therefore sees the renamed duplicates and the placeholders for blank headers.
            List<string> headers = dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            CallRecord mapping = parser.ParseRecord(headers);
            // Keeping the headers on the mapping lets ApplyProfileMapping and ResolveMapping later
            // match profile columns against this file.
            mapping.SourceHeaders = headers;
            return mapping;
        }

        public int ImportRows(DataTable dt, CallRecord customMapping, int firId, string[] selectedNumbers, Action<int,int>? progressCallback = null)
        {
            // Uses the default account label and a blank file label, with no profile, incident
            // time, IProgress or overrides. Progress goes only through progressCallback. Returns
            // the new dataset id, or the imported row count when no dataset is created.
            return SaveToDatabase(dt, customMapping, firId, UiText.UnknownAccount(), UiText.Blank(), progressCallback, null, null, null, null, default, null);
        }

        /// <summary>Reads an Excel, JSON or CSV file chosen by its extension.</summary>
        public DataTable ReadTable(string filePath)
        {
            // Null, empty and blank paths are refused before the extension is read.
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException(UiText.FilePathRequired(), UiText.FilePathParam());

            // Lowercasing makes the comparison ignore case. A missing or unknown extension falls
            // through to the comma-delimited CSV reader.
            string ext = Path.GetExtension(filePath).ToLowerInvariant();
            if (ext == UiText.XlsxExtension() || ext == UiText.XlsExtension())
            {
                // .xls also lands here and is then refused by RejectXlsBinaryWorkbook.
                return ReadExcelTable(filePath, 0);
            }
            else if (ext == UiText.JsonExtension())
            {
                return ReadJsonTable(filePath);
            }
            else
            {
                return ReadCsvTable(filePath, ',');
            }
        }

        /// <summary>
        /// Groups the owner and other-party numbers found in the file.
        /// </summary>
        public List<CorrectionCluster> ParseCallRecords(string filePath, CallRecord customMapping, System.Nullable<int> profileId = null, System.Threading.CancellationToken cancellationToken = default)
        {
            // Cancellation is checked once before the read; ReadTable itself does not observe the
            // token.
            cancellationToken.ThrowIfCancellationRequested();
            var dt = ReadTable(filePath);
            return ParseCallRecords(dt, customMapping, profileId, cancellationToken);
        }

        public List<CorrectionCluster> ParseCallRecords(DataTable dt, CallRecord customMapping, System.Nullable<int> profileId = null, System.Threading.CancellationToken cancellationToken = default)
        {
            // A null or empty table gives an empty list without resolving a mapping.
            if (dt == null || dt.Rows.Count == 0)
                return new List<CorrectionCluster>();

            // Mapping resolution and owner detection are the same as in SaveToDatabase, but no
            // column overrides are applied here.
            var mappingUsed = ResolveMapping(customMapping, profileId, dt);
            var ownerNumber = DetectOwnerNumber(dt, mappingUsed);

            // Each row adds at most two entries, so twice the row count covers the worst case
            // without regrowing the list.
            var pairs = new List<(string Number, string Direction)>(dt.Rows.Count * 2);
            foreach (System.Data.DataRow dr in dt.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A row that throws during routing adds nothing and does not stop the scan.
                try
                {
                    // Routing decides which number is the owner's and which is the other party's
                    // for this row, with the detected ownerNumber as the reference.
                    var res = CallRouter.ResolveRouting(dr, mappingUsed, mappingUsed?.Normalization, ownerNumber);
                    if (!string.IsNullOrWhiteSpace(res.OwnerMobile))
                        pairs.Add((res.OwnerMobile, UiText.OwnerLabel()));
                    
                    if (!string.IsNullOrWhiteSpace(res.BParty))
                        pairs.Add((res.BParty, UiText.OtherPartyLabel()));
                }
                catch { }
            }

            // NumberNormalizer.GroupSamples does the grouping. A number seen both as owner and as
            // other party is in pairs once under each label.
            return NumberNormalizer.GroupSamples(pairs);
        }

        /// <summary>Reads the CDR file and imports it.</summary>
        public int ImportFile(
            string filePath,
            CallRecord customMapping,
            int firId,
            string fileLabel,
            string[] selectedNumbers = null,
            System.Nullable<int> profileId = null,
            System.DateTime? incidentDateTime = null,
            System.IProgress<ProgressInfo> progress = null,
            System.Threading.CancellationToken cancellationToken = default,
            System.Collections.Generic.IReadOnlyDictionary<string, string> columnOverrides = null)
        {
            // The import licence is checked before the file is touched; a failure throws
            // LicenseGuardException with the returned code. SaveToDatabase checks a second module
            // before writing.
            var lic = LicenseGuard.ValidateLicense(UiText.ImportLicenseModule());
            if (!lic.Ok)
            {
                throw new LicenseGuardException(lic.Code);
            }

            // Tell the UI we are starting work.
            progress?.Report(new ProgressInfo { Percent = 2, Stage = UiText.StageReading() });
            // Cancellation is checked before the read and again after it, because ReadTable cannot
            // be interrupted.
            cancellationToken.ThrowIfCancellationRequested();

            var dt = ReadTable(filePath);
            cancellationToken.ThrowIfCancellationRequested();
            // Total is the table's row count before conversion, so rows that later fail conversion
            // still count in it.
            progress?.Report(new ProgressInfo { Percent = 10, Stage = UiText.StageRead(), Done = 0, Total = dt?.Rows.Count ?? 0 });
            // The arguments shift position here. fileLabel becomes the account name, and the
            // file's own name without its folder becomes the dataset's file label.
            // progressCallback is null, so progress flows only through IProgress.
            return SaveToDatabase(
                dt,
                customMapping,
                firId,
                fileLabel,
                Path.GetFileName(filePath),
                null,
                profileId,
                incidentDateTime,
                selectedNumbers,
                progress,
                cancellationToken,
                columnOverrides);
        }

        private int SaveToDatabase(DataTable dt, CallRecord customMapping, int firId, string accName, string fileLabel, Action<int,int>? progressCallback, System.Nullable<int> profileId = null, System.DateTime? incidentDateTime = null, string[] selectedNumbers = null, System.IProgress<ProgressInfo> progress = null, System.Threading.CancellationToken cancellationToken = default, System.Collections.Generic.IReadOnlyDictionary<string, string> columnOverrides = null)
        {
            // Zero or negative case ids are refused before any licence or database work.
            if (firId <= 0) throw new InvalidOperationException(UiText.InvalidCaseId());

            // With a repository, the case must already exist; without one this check is skipped.
            if (repository != null && !repository.CaseExists(firId)) throw new InvalidOperationException(UiText.CaseNotFound());

            // Saving has its own licence gate, so ImportRows, which does not go through
            // ImportFile, is still checked.
            var saveLic = LicenseGuard.ValidateLicense(UiText.SaveLicenseModule());
            if (!saveLic.Ok)
            {
                throw new LicenseGuardException(saveLic.Code);
            }

            // ResolveMapping always returns a non-null clone, so the row loop can read mapping
            // fields directly.
            var mapping = ResolveMapping(customMapping, profileId, dt);
            // Most frequent owner number in the file.
            var ownerNumber = DetectOwnerNumber(dt, mapping);
            // If the override map holds an entry keyed by the detected owner number, that entry
            // replaces it. Routing and the dataset-label fallback at the end then use the replaced
            // value.
            ownerNumber = ApplyOverride(ownerNumber, columnOverrides);

            int datasetId = 0;
            if (repository != null)
            {
                // 12 percent sits between the read stage (10) and the conversion stage (15).
                progress?.Report(new ProgressInfo { Percent = 12, Stage = UiText.StageCreatingDataset(), Total = dt?.Rows.Count ?? 0 });
                cancellationToken.ThrowIfCancellationRequested();
                // The dataset row is created first, with RecordCount 0, so its id can be stamped
                // on every call record. A blank account name becomes the unknown-account label for
                // both AccName and OwnerName. A non-positive profile id is stored as null.
                var dataset = new DatasetInfo { FirId = firId, CaseId = firId, AccName = string.IsNullOrWhiteSpace(accName) ? UiText.UnknownAccount() : accName, OwnerName = string.IsNullOrWhiteSpace(accName) ? UiText.UnknownAccount() : accName, FileName = fileLabel ?? string.Empty, ImportDate = DateTime.Now, RecordCount = 0, ProfileId = (profileId.HasValue && profileId.Value > 0) ? (int?)profileId.Value : null, IncidentDateTime = incidentDateTime };
                datasetId = repository.SaveDataset(dataset);
                if (profileId.HasValue && profileId.Value > 0)
                {
                    // Only a positive profile id is marked as used.
                    repository.MarkProfileUsed(profileId.Value);
                }
            }

            // Only table rows are counted; blank Excel rows were already dropped by the reader.
            int total = dt.Rows.Count;
            progressCallback?.Invoke(0, total);
            progress?.Report(new ProgressInfo { Percent = 15, Stage = UiText.StageConverting(), Done = 0, Total = total });
            // Records are flushed in batches of 5000.
            var batch = new List<CallRecord2>(5000);
            int imported = 0;
            // Counts rows whose conversion threw; those rows are left out of the dataset.
            int errorCount = 0;

            try
            {
                foreach (DataRow dr in dt.Rows)
                {
                    // Checked once per row, so cancellation takes effect between rows and leads to
                    // the cleanup in the outer catch.
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        // The routing result gives the row's owner number, other party, direction
                        // and call type.
                        var normalizedRes = CallRouter.ResolveRouting(
                            dr,
                            mapping,
                            mapping?.Normalization,
                            ownerNumber);
                        // LocationParser combines the location text (the mapped column or its
                        // fallback headers) with the mapped latitude and longitude. Coordinates
                        // that cannot be parsed arrive from GetDouble as null.
                        var location = LocationParser.CreateLocation(GetLocation(dr, mapping), GetDouble(dr, mapping.Latitude), GetDouble(dr, mapping.Longitude));
                        // Each value falls back on its own. The call time tries the mapped column,
                        // then three alias columns, and ends at DateTime.MinValue. Both numbers
                        // pass through ApplyOverride. Cell, site and LAC ids take the first
                        // non-blank value among the mapped column and their aliases. RawRecord
                        // keeps every source column as text.
                        var mappedCdr = new CallRecord2
                        {
                            DatasetId = datasetId,
                            FirId = firId,
                            MobileNumber = ApplyOverride(normalizedRes.OwnerMobile ?? string.Empty, columnOverrides) ?? string.Empty,
                            CallDateTime = GetDateTime(dr, mapping.CallDateTime) ?? GetDateTime(dr, UiText.CallDateTimeAlias1()) ?? GetDateTime(dr, UiText.CallDateTimeAlias2()) ?? GetDateTime(dr, UiText.CallDateTimeAlias3()) ?? DateTime.MinValue,
                            OtherParty = ApplyOverride(normalizedRes.BParty, columnOverrides),
                            Direction = normalizedRes.Direction,
                            CallType = normalizedRes.CallType,
                            Duration = ComputeDuration(dr, mapping),
                            CellId = GetCellText(dr, mapping.CellId, UiText.CellIdAlias1(), UiText.FieldCellId(), UiText.CellIdAlias2(), UiText.CellIdAlias3()),
                            SiteId = GetCellText(dr, mapping.SiteId, UiText.FieldSiteId(), UiText.SiteIdAlias1(), UiText.SiteIdAlias2()),
                            Lac = GetCellText(dr, mapping.Lac, UiText.FieldLac(), UiText.LacAlias1(), UiText.LacAlias2(), UiText.LacAlias3()),
                            Latitude = location.Latitude,
                            Longitude = location.Longitude,
                            Imei = GetCellText(dr, mapping.Imei),
                            Imsi = GetCellText(dr, mapping.Imsi),
                            Operator = GetCellText(dr, mapping.Operator),
                            Azimuth = GetDouble(dr, mapping.Azimuth),
                            BeamWidth = GetDouble(dr, mapping.BeamWidth),
                            Location = location.Location,
                            RawRecord = BuildRawRecord(dr),
                            ImportedAt = DateTime.Now
                        };
                        // The sector source is picked from the profile's format name, the detected
                        // operator and the row's operator value. SectorParser then derives the
                        // sector fields from the cell id.
                        var normalizedSector = SectorParser.ParseSector(SectorParser.PickSectorSource(mapping?.FormatName, mapping?.DetectedOperator, mappedCdr.Operator), mappedCdr.CellId);
                        mappedCdr.SectorId = normalizedSector.SectorId;
                        mappedCdr.SectorDigit = normalizedSector.SectorDigit;
                        mappedCdr.SectorSource = normalizedSector.SectorSource;
                        batch.Add(mappedCdr);
                        // imported counts rows added to batches. It drives progress, the stored
                        // record count and the return value when there is no dataset.
                        imported++;
                    }
                    catch
                    {
                        // Any exception during conversion, including one from a helper, only
                        // raises the error count. The row is dropped and the loop goes on.
                        errorCount++;
                    }

                    // A flush at 5000 rows keeps memory bounded for large files. Between flushes,
                    // only IProgress is updated, each time imported is a multiple of 500. Failed
                    // rows leave imported unchanged, so a run of failures at such a value repeats
                    // the same report, and failures before the first success report 0.
                    if (batch.Count >= 5000)
                    {
                        FlushCdrBatch(batch, datasetId, firId);

                        progressCallback?.Invoke(imported, total);

                        // After each flush both progress channels are updated with the rows
                        // converted so far.
                        ReportConversionProgress(progress, imported, total);
                    }
                    else if (imported % 500 == 0)
                    {
                        // periodic progress update only
                        ReportConversionProgress(progress, imported, total);
                    }
                }

                // Rows left after the last full batch are written here. Cancellation is checked
                // once more before that write.
                if (batch.Count > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    FlushCdrBatch(batch, datasetId, firId);
                }

                // The final callback and the 92 percent report fire only after all rows are
                // stored.
                progressCallback?.Invoke(imported, total);
                progress?.Report(new ProgressInfo { Percent = 92, Stage = UiText.StageSaved(), Done = imported, Total = total });

                // Post-processing needs a stored dataset. Without one the method goes straight to
                // compaction.
                if (repository != null && datasetId > 0)
                {
                    // SetRecordCaseId receives the dataset id and the final imported count.
                    repository.SetRecordCaseId(datasetId, imported);
                    // A label the dataset already holds wins. The detected owner number, possibly
                    // overridden, is used only when that label is blank. Either value is
                    // normalized before it is written.
                    var datasetMobile = repository.GetDatasetLabel(datasetId);
                    if (string.IsNullOrWhiteSpace(datasetMobile))
                    {
                        datasetMobile = ownerNumber;
                    }
                    if (!string.IsNullOrWhiteSpace(datasetMobile))
                    {
                        repository.SetRecordMobileNumber(datasetId, NumberNormalizer.Normalize(datasetMobile));
                    }
                    try
                    {
                        progress?.Report(new ProgressInfo { Percent = 95, Stage = UiText.StageAnalyzing(), Done = imported, Total = total });
                        // Only cancellation escapes the reprocessing step. Any other failure is
                        // ignored, so the imported rows stay stored even if analysis fails.
                        repository.ReprocessDataset(datasetId, cancellationToken);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { }
                }

                // Compaction runs only after more than 1000 imported rows, on its own connection.
                // Any error in it is ignored, and it does not observe the cancellation token.
                if (imported > 1000)
                {
                    try
                    {
                        using (var conn = CdrRepository.OpenConnection())
                        {
                            using (var vacCmd = conn.CreateCommand())
                            {
                                vacCmd.CommandText = UiText.CompactCommand();
                                vacCmd.ExecuteNonQuery();
                            }
                        }
                    }
                    catch { }
                }

                progress?.Report(new ProgressInfo { Percent = 100, Stage = UiText.StageComplete(), Done = imported, Total = total });
                // The dataset id is returned when one was created. Without a repository, datasetId
                // stays 0 and the imported row count is returned instead.
                return datasetId > 0 ? datasetId : imported;
            }
            catch (OperationCanceledException)
            {
                try
                {
                    // On cancellation, the partly imported dataset is removed with DeleteRecord
                    // and the exception is rethrown; failures during removal are swallowed so the
                    // cancellation still reaches the caller. Only OperationCanceledException is
                    // handled here, so other errors propagate with whatever was already written.
                    if (repository != null && datasetId > 0) repository.DeleteRecord(firId, datasetId);
                }
                catch { /* best-effort cleanup */ }
                throw;
            }
        }

        /// <summary>
        /// Looks up the value's ExtractDigits key in the override map and returns the trimmed
        /// replacement. The value is returned unchanged when there is no map, when it is blank,
        /// when its key is empty, or when the key is absent or maps to a blank entry. Map keys must
        /// therefore have the form ExtractDigits produces.
        /// </summary>
        private static string ApplyOverride(string value, System.Collections.Generic.IReadOnlyDictionary<string, string> overrides)
        {
            if (overrides == null || overrides.Count == 0) return value;
            if (string.IsNullOrWhiteSpace(value)) return value;
            var key = NumberNormalizer.ExtractDigits(value);
            if (string.IsNullOrEmpty(key)) return value;
            return overrides.TryGetValue(key, out var mapped) && !string.IsNullOrWhiteSpace(mapped)
                ? mapped.Trim()
                : value;
        }

        /// <summary>
        /// The conversion stage spans 15 to 90 percent, with pct = 15 + floor(75 × done / total).
        /// For 2,500 of 10,000 rows: 75 × 0.25 = 18.75, truncated to 18, giving 33. An empty table
        /// reports 15, and Math.Min keeps the value at or below 90.
        /// </summary>
        private static void ReportConversionProgress(System.IProgress<ProgressInfo> progress, int rowDone, int rowTotal)
        {
            if (progress == null) return;
            // Conversion-stage row progress
            var pct = rowTotal <= 0 ? 15 : 15 + (int)(75.0 * rowDone / rowTotal);
            progress.Report(new ProgressInfo { Percent = Math.Min(90, pct), Stage = UiText.StageConverting(), Done = rowDone, Total = rowTotal });
        }

        /// <summary>Writes the CDR batch to the repository and clears it.</summary>
        private void FlushCdrBatch(List<CallRecord2> batch, int datasetId, int firId)
        {
            // With a repository, the whole batch goes in one InsertCallRecords call; otherwise
            // each record goes through baseRepository.InsertCallRecord, when there is one.
            if (repository != null)
            {
                repository.InsertCallRecords(datasetId, firId, batch, null);
            }
            else
            {
                foreach (var cdr in batch)
                    baseRepository?.InsertCallRecord(cdr);
            }
            // Clearing after the write lets SaveToDatabase reuse the same list. If the insert
            // throws, the batch is left as it was.
            batch.Clear();
        }

        /// <summary>
        /// Uses the same extension dispatch as ReadTable, but without the blank-path check, and
        /// ToLower follows the current culture.
        /// </summary>
        public List<string> GetHeaders(string filePath)
        {
            string ext = Path.GetExtension(filePath).ToLower();
            if (ext == UiText.XlsxExtension() || ext == UiText.XlsExtension())
            {
                return GetExcelHeaders(filePath);
            }
            else if (ext == UiText.JsonExtension())
            {
                return GetJsonHeaders(filePath);
            }
            else
            {
                return GetCsvHeaders(filePath);
            }
        }

        /// <summary>
        /// Extracts headers only from CSV without parsing the whole file.
        /// </summary>
        private List<string> GetCsvHeaders(string filePath)
        {
            // Uses CsvHelper's default invariant-culture configuration, whose delimiter is a
            // comma. Only the header record is read.
            using (var reader = new StreamReader(filePath, detectEncodingFromByteOrderMarks: true))
            using (var csv = new CsvHelper.CsvReader(reader, System.Globalization.CultureInfo.InvariantCulture))
            {
                csv.Read();
                csv.ReadHeader();
                // Names come back as written, with no renaming of blanks or repeats.
                return csv.HeaderRecord.ToList();
            }
        }

        /// <summary>
        /// Extracts headers from first row of Excel file.
        /// </summary>
        private List<string> GetExcelHeaders(string filePath)
        {
            // Unlike ReadExcelTable, a workbook with no sheets or an empty first sheet gives an
            // empty list instead of an exception.
            RejectXlsBinaryWorkbook(filePath);
            using (ExcelPackage package = new ExcelPackage(new FileInfo(filePath)))
            {
                if (package.Workbook.Worksheets.Count == 0)
                    return new List<string>();

                ExcelWorksheet worksheet = package.Workbook.Worksheets[0];
                if (worksheet.Dimension == null)
                    return new List<string>();

                List<string> headers = new List<string>();
                int colCount = worksheet.Dimension.End.Column;
                for (int col = 1; col <= colCount; col++)
                {
                    // Blank headers come back as empty strings and repeats are kept. This list can
                    // therefore differ from the column names ReadExcelTable builds for the same
                    // sheet.
                    headers.Add(GetExcelCellValue(worksheet, 1, col));
                }
                return headers;
            }
        }

        /// <summary>
        /// Extracts headers from first JSON object or array item.
        /// </summary>
        private List<string> GetJsonHeaders(string filePath)
        {
            string json = File.ReadAllText(filePath);
            try
            {
                // For an array, only the first item's properties are used, matching the column
                // rule in ReadJsonTable.
                var tokens = JArray.Parse(json);
                if (tokens.Count > 0 && tokens[0] is JObject obj)
                {
                    return obj.Properties().Select(p => p.Name).ToList();
                }
            }
            catch
            {
                // Try as single JSON object
                try
                {
                    // Text that is not an array is tried as a single object. A valid array whose
                    // first item is not an object skips this attempt and gives an empty list.
                    var obj = JObject.Parse(json);
                    return obj.Properties().Select(p => p.Name).ToList();
                }
                catch { }
            }
            // Any shape that yields no headers ends here with an empty list.
            return new List<string>();
        }

        /// <summary>
        /// Builds a mapping from the file's header row.
        /// </summary>
        public CallRecord LoadMappingForFile(string filePath)
        {
            // Profiles are reloaded into the parser first, so ParseRecord matches against the
            // current saved formats.
            SyncProfiles();
            List<string> headers = GetHeaders(filePath);
            
            // For Excel files the headers can include empty strings from blank header cells, as
            // GetExcelHeaders returns them.
            CallRecord mapping = parser.ParseRecord(headers);
            mapping.SourceHeaders = headers;
            return mapping;
        }

        public List<ColumnValidationResult> GetFieldDescriptors(CallRecord mapping)
        {
            // Hands the mapping to the parser, which builds the field coverage list.
            return parser.BuildFieldCoverage(mapping);
        }

        public DataTable PreviewFile(string filePath, CallRecord mapping, int maxRows = 10)
        {
            DataTable dt;
            // The whole file is read before the first maxRows rows are taken.
            string ext = Path.GetExtension(filePath).ToLower();
            if (ext == UiText.XlsxExtension() || ext == UiText.XlsExtension())
            {
                dt = ReadExcelTable(filePath, 0);
            }
            else if (ext == UiText.JsonExtension())
            {
                dt = ReadJsonTable(filePath);
            }
            else
            {
                dt = ReadCsvTable(filePath, ',');
            }

            // The preview columns are the standard field names plus the mapping's custom field
            // keys, not the file's own headers.
            DataTable preview = CreatePreviewTable(mapping);

            int count = 0;
            foreach (DataRow row in dt.Rows)
            {
                // count++ compares before it increments, so exactly maxRows rows are copied. With
                // maxRows 10 the eleventh row breaks the loop; a maxRows of 0 or less copies none.
                if (count++ >= maxRows) break;

                DataRow newRow = preview.NewRow();
                // Values go through the same duration and location normalization as on import.
                CopyPreviewRow(row, newRow, mapping);
                preview.Rows.Add(newRow);
            }

            return preview;
        }

        public List<ImportProfile> RefreshProfiles()
        {
            // The repository syncs its profile mappings before they are read. Each profile is then
            // hydrated, and the whole list replaces the parser's formats.
            repository.SyncProfileMappings();
            var profiles = repository.GetImportProfiles();
            foreach (var profile in profiles)
            {
                HydrateProfile(profile);
            }
            parser.SetFormats(profiles);
            return profiles;
        }

        public ImportProfile GetActiveProfile()
        {
            // Null when no profile has been used; otherwise the profile is hydrated before it is
            // returned.
            var mapping = repository.GetLastUsedProfile();
            if (mapping != null)
            {
                HydrateProfile(mapping);
            }
            return mapping;
        }

        public void MarkProfileUsed(int id)
        {
            repository.MarkProfileUsed(id);
        }

        public List<CaseDetails> GetRules()
        {
            // Without a repository this returns an empty list, and the two lookups below return
            // null.
            return repository?.GetAllCases() ?? new List<CaseDetails>();
        }

        public CaseDetails FindRuleByName(string firNo)
        {
            return repository?.GetCaseByFirNo(firNo);
        }

        public CaseDetails FindRule(string firNo, string policeStation)
        {
            return repository?.GetCaseByFirNoAndPs(firNo, policeStation);
        }

        public int SaveRule(CaseDetails details)
        {
            return repository.SaveCase(details);
        }

        public ImportProfile GetProfile(int id)
        {
            // Hydrated so Mapping, FieldMappings and normalization rules are filled before callers
            // use them.
            var profile = repository.GetProfileById(id);
            if (profile != null)
            {
                HydrateProfile(profile);
            }
            return profile;
        }

        public int SaveProfile(ImportProfile mapping)
        {
            // A null profile is refused. The typed Mapping and MappingJson are then reconciled one
            // way each: JSON is written from the typed mapping when the JSON is blank, and the
            // typed mapping is read from JSON when it is missing. When both are set, neither
            // changes.
            if (mapping == null) throw new ArgumentNullException(UiText.ProfileParam());

            // Sync legacy MappingJson when only the typed object was set by the UI.
            if (mapping.Mapping != null && string.IsNullOrWhiteSpace(mapping.MappingJson))
                mapping.MappingJson = SerializeMapping(mapping.Mapping);

            // Hydrate typed mapping from JSON.
            if (mapping.Mapping == null && !string.IsNullOrWhiteSpace(mapping.MappingJson))
                mapping.Mapping = DeserializeMapping(mapping.MappingJson);

            // FieldMappings is rebuilt only when it is empty, so an existing alias list is kept
            // even if Mapping has changed.
            if (mapping.FieldMappings == null || mapping.FieldMappings.Count == 0)
                mapping.FieldMappings = BuildFieldMappings(mapping.Mapping);

            // The id the repository returns is written back before the parser gets the profile, so
            // the parser's entry carries the saved id.
            var profileId = repository.SaveProfile(mapping);
            mapping.ProfileId = profileId;

            // The parser's format list is updated in place, not reloaded.
            parser.AddOrReplaceFormat(mapping);
            return profileId;
        }

        public void RemoveProfile(int id)
        {
            // The profile is fetched before the delete so the parser is reloaded only if the id
            // existed. The reloaded list goes to the parser without hydration.
            var existing = repository.GetProfileById(id);
            repository.DeleteProfile(id);

            if (existing != null)
            {
                var updatedFormats = repository.GetImportProfiles();
                parser.SetFormats(updatedFormats);
            }
        }

        public ImportProfile CreateProfile(string name, CallRecord mapping)
        {
            // The caller's mapping is cloned, so the renaming and normalization below do not touch
            // it. A null mapping starts from a new CallRecord.
            mapping = mapping?.Clone() ?? new CallRecord();
            mapping.FormatName = name;

            // Catalog rules are used only when the mapping has none. A null from the catalog
            // leaves the existing value in place.
            if (mapping.Normalization == null || !mapping.Normalization.HasRules)
            {
                var built = ProfileCatalog.GetNormalization(name);
                if (built != null)
                    mapping.Normalization = built;
            }
            // The profile is returned unsaved, with its JSON and reverse field map built from the
            // same mapping.
            return new ImportProfile { Name = name, Mapping = mapping, MappingJson = SerializeMapping(mapping), FieldMappings = BuildFieldMappings(mapping) };
        }

        /// <summary>
        /// Maps the profile's columns onto the file's headers. Returns the labels of profile columns not found in the file.
        /// </summary>
        public List<string> ApplyProfileMapping(CallRecord mapping, ImportProfile format)
        {
            // The list starts empty, so null arguments report nothing missing.
            var missing = new List<string>();
            if (mapping == null || format == null) return missing;

            // Hydration comes first so that format.Mapping and FieldMappings are filled from JSON
            // before matching.
            HydrateProfile(format);

            var formatMapping = format.Mapping ?? new CallRecord();
            var sourceHeaders = mapping.SourceHeaders ?? new List<string>();
            // Earlier field assignments are cleared, so only columns found through this profile
            // remain. sourceHeaders was captured above, so matching still uses the file's headers.
            mapping.ClearFields();
            mapping.FormatName = format.Name;

            // Each standard field's profile column is matched against the file headers, exactly or
            // after NormalizeHeader, and aliases are tried when that fails. A field the profile
            // leaves empty gets an alias lookup only if it is one of the core fields listed below,
            // and it is never reported missing.
            foreach (var (propName, telecomLabel) in CallRecord.fieldPairs)
            {
                var selectedHeader = formatMapping.GetFieldValue(propName);
                string match = null;

                if (!string.IsNullOrWhiteSpace(selectedHeader))
                {
                    match = FindHeader(sourceHeaders, selectedHeader);
                }

                if (match == null && !string.IsNullOrWhiteSpace(selectedHeader))
                {
                    match = FindHeaderByAlias(sourceHeaders, propName, format);
                }

                if (match == null && string.IsNullOrWhiteSpace(selectedHeader))
                {
                    if (propName == UiText.FieldAParty() || propName == UiText.FieldBParty() || propName == UiText.FieldDirection()
                        || propName == UiText.FieldCallType() || propName == UiText.FieldLocation() || propName == UiText.FieldImei()
                        || propName == UiText.FieldImsi() || propName == UiText.FieldCellId() || propName == UiText.FieldCallDateTime())
                    {
                        match = FindHeaderByAlias(sourceHeaders, propName, format);
                    }
                }

                if (match != null)
                {
                    mapping.SetFieldValue(propName, match);
                }
                else if (!string.IsNullOrWhiteSpace(selectedHeader))
                {
                    // Only a column the profile names but the file lacks is reported, under the
                    // field's display label.
                    missing.Add(telecomLabel);
                }
            }

            // When no direction column was found but a call type column was, the call type column
            // also serves as the direction source.
            if (string.IsNullOrWhiteSpace(mapping.Direction) && !string.IsNullOrWhiteSpace(mapping.CallType))
            {
                mapping.Direction = mapping.CallType;
            }

            // The profile's rules are taken through CopyWithSources. When it has none,
            // ProfileCatalog supplies rules by profile name.
            mapping.Normalization = formatMapping.Normalization?.CopyWithSources() ?? ProfileCatalog.GetNormalization(format.Name);
            mapping.DetectedOperator = format.Name;

            // Custom fields from the profile
            if (formatMapping.CustomFields != null)
            {
                foreach (var kv in formatMapping.CustomFields)
                {
                    if (!string.IsNullOrWhiteSpace(kv.Value))
                    {
                        // Custom field columns are matched only exactly or by normalized name,
                        // with no alias lookup. A miss is reported under the field's key, or under
                        // its column name when the key is blank.
                        var match = FindHeader(sourceHeaders, kv.Value);
                        if (match != null)
                        {
                            mapping.CustomFields[kv.Key] = match;
                        }
                        else
                        {
                            missing.Add(string.IsNullOrWhiteSpace(kv.Key) ? kv.Value : kv.Key);
                        }
                    }
                }
            }

            return missing;
        }

        private static string FindHeaderByAlias(List<string> sourceHeaders, string propName, ImportProfile format)
        {
            if (sourceHeaders == null || sourceHeaders.Count == 0 || string.IsNullOrWhiteSpace(propName))
                return null;

            // Aliases are tried in this order: the column names the profile recorded for this
            // field, then the built-in names for the field. Fields with no built-in list rely on
            // the profile's names alone.
            var aliases = new List<string>();
            if (format?.FieldMappings != null && format.FieldMappings.TryGetValue(propName, out var fms) && fms != null)
            {
                aliases.AddRange(fms);
            }

            if (propName != null)
            {
                if (propName == UiText.FieldAParty())
                    aliases.AddRange(new[] { UiText.APartyAlias1(), UiText.APartyAlias2(), UiText.FieldAParty(), UiText.OwnerLabel() });
                else if (propName == UiText.FieldBParty())
                    aliases.AddRange(new[] { UiText.BPartyAlias1(), UiText.FieldBParty(), UiText.BPartyAlias2(), UiText.OtherPartyLabel() });
                else if (propName == UiText.FieldSubscriber())
                    aliases.AddRange(new[] { UiText.SubscriberAlias1(), UiText.SubscriberAlias2(), UiText.SubscriberAlias3() });
                else if (propName == UiText.FieldOtherParty())
                    aliases.AddRange(new[] { UiText.BPartyAlias1(), UiText.FieldBParty(), UiText.BPartyAlias2() });
                else if (propName == UiText.FieldCallDateTime())
                    aliases.AddRange(new[] { UiText.CallDateTimeAlias1(), UiText.CallDateTimeAlias2(), UiText.CallDateTimeAlias3() });
                else if (propName == UiText.FieldCallType())
                    aliases.AddRange(new[] { UiText.FieldCallType(), UiText.CallTypeAlias() });
                else if (propName == UiText.FieldDirection())
                    aliases.AddRange(new[] { UiText.FieldDirection(), UiText.DirectionAlias(), UiText.FieldCallType() });
                else if (propName == UiText.FieldCellId())
                    aliases.AddRange(new[] { UiText.CellIdAlias1(), UiText.FieldCellId(), UiText.CellIdAlias2() });
                else if (propName == UiText.FieldLocation())
                    aliases.AddRange(new[] { UiText.LocationAlias1(), UiText.LocationAlias2() });
                else if (propName == UiText.FieldImei())
                    aliases.AddRange(new[] { UiText.FieldImei(), UiText.ImeiAlias() });
                else if (propName == UiText.FieldImsi())
                    aliases.AddRange(new[] { UiText.FieldImsi(), UiText.ImsiAlias() });
                else if (propName == UiText.FieldDuration())
                    aliases.AddRange(new[] { UiText.FieldDuration() });
                else if (propName == UiText.FieldDurationMinutes())
                    aliases.AddRange(new[] { UiText.DurationMinutesAlias1(), UiText.DurationMinutesAlias2(), UiText.DurationMinutesAlias3(), UiText.FieldDurationMinutes(), UiText.DurationMinutesAlias4() });
                else if (propName == UiText.FieldDurationSeconds())
                    aliases.AddRange(new[] { UiText.DurationSecondsAlias1(), UiText.DurationSecondsAlias2(), UiText.DurationSecondsAlias3(), UiText.FieldDurationSeconds(), UiText.DurationSecondsAlias4() });
            }

            // The outer loop runs over the file's headers, so the first header in file order that
            // matches any alias wins, not the first alias in the list. Both sides go through
            // NormalizeHeader and are then compared ignoring case.
            foreach (var header in sourceHeaders)
            {
                var normalizedHeader = NormalizeHeader(header);
                foreach (var alias in aliases)
                {
                    if (string.IsNullOrWhiteSpace(alias))
                        continue;

                    if (string.Equals(normalizedHeader, NormalizeHeader(alias), StringComparison.OrdinalIgnoreCase))
                        return header;
                }
            }

            return null;
        }

        public void RefreshProfile(ImportProfile formatMapping)
        {
            // Same as SaveProfile, including the parser update.
            SaveProfile(formatMapping);
        }

        public List<ImportProfile> ListProfiles()
        {
            // Same as RefreshProfiles, including the parser update.
            return RefreshProfiles();
        }

        private void SyncProfiles()
        {
            // Same steps as RefreshProfiles, without returning the list. LoadMappingForFile calls
            // it before building a mapping.
            repository.SyncProfileMappings();
            var profiles = repository.GetImportProfiles();
            foreach (var profile in profiles)
            {
                HydrateProfile(profile);
            }
            parser.SetFormats(profiles);
        }

        /// <summary>
        /// Fills a profile in place: the typed mapping from JSON when it is missing, the reverse
        /// field map when it is empty, and catalog normalization by profile name when the mapping
        /// has no rules. Each step runs only when its target is empty.
        /// </summary>
        private void HydrateProfile(ImportProfile mapping)
        {
            if (mapping == null)
                return;

            if (mapping.Mapping == null && !string.IsNullOrWhiteSpace(mapping.MappingJson))
            {
                mapping.Mapping = DeserializeMapping(mapping.MappingJson);
            }

            if (mapping.FieldMappings == null || mapping.FieldMappings.Count == 0)
            {
                if (mapping.Mapping != null)
                {
                    mapping.FieldMappings = BuildFieldMappings(mapping.Mapping);
                }
            }

            if (mapping.Mapping != null && (mapping.Mapping.Normalization == null || !mapping.Mapping.Normalization.HasRules))
            {
                var built = ProfileCatalog.GetNormalization(mapping.Name);
                if (built != null)
                    mapping.Mapping.Normalization = built;
            }
        }

        /// <summary>
        /// Builds the mapping used for parsing and import. The caller's mapping gets the table's
        /// headers if it has none, and the caller sees that change. All later changes apply only to
        /// the clone. Normalization comes from the mapping's own rules, else a copy of the
        /// profile's rules, else ProfileCatalog by profile or format name.
        /// </summary>
        private CallRecord ResolveMapping(CallRecord mapping, System.Nullable<int> profileId, DataTable sourceTable = null)
        {
            if (mapping != null)
            {
                if (mapping.SourceHeaders == null || mapping.SourceHeaders.Count == 0)
                {
                    if (sourceTable != null)
                    {
                        mapping.SourceHeaders = sourceTable.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
                    }
                }
            }

            var formatMapping = mapping?.Clone() ?? new CallRecord();
            ImportProfile resolvedProfile = null;

            if (profileId.HasValue && profileId.Value > 0)
            {
                // GetProfile hydrates, so the profile's Mapping is filled from JSON when needed.
                // An unknown id gives null, and the profile steps below are skipped.
                resolvedProfile = GetProfile(profileId.Value);
            }

            if (formatMapping.Normalization == null || !formatMapping.Normalization.HasRules)
            {
                formatMapping.Normalization = (resolvedProfile?.Mapping?.Normalization?.CopyWithSources()) ?? ProfileCatalog.GetNormalization(resolvedProfile?.Name ?? formatMapping.FormatName);
            }

            // A resolved profile's name replaces both the format name and the detected operator.
            if (!string.IsNullOrWhiteSpace(resolvedProfile?.Name))
            {
                formatMapping.FormatName = resolvedProfile.Name;
                formatMapping.DetectedOperator = resolvedProfile.Name;
            }

            if (resolvedProfile != null)
            {
                FillMissingFromProfile(formatMapping, resolvedProfile);
            }

            // Same direction fallback as in ApplyProfileMapping: an unmapped direction reuses the
            // call type column.
            if (string.IsNullOrWhiteSpace(formatMapping.Direction) && !string.IsNullOrWhiteSpace(formatMapping.CallType))
            {
                formatMapping.Direction = formatMapping.CallType;
            }

            return formatMapping;
        }
        
        /// <summary>
        /// Fills only fields that are empty in the mapping, trying the profile's column name first
        /// and then aliases. Unlike ApplyProfileMapping, aliases are tried for every field. Nothing
        /// is filled when the mapping has no source headers.
        /// </summary>
        private void FillMissingFromProfile(CallRecord profileMapping, ImportProfile format)
        {
            if (profileMapping == null || format?.Mapping == null)
                return;

            var sourceHeaders = profileMapping.SourceHeaders;
            var formatMapping = format.Mapping;

            foreach (var (propName, telecomLabel) in CallRecord.fieldPairs)
            {
                var current = profileMapping.GetFieldValue(propName);
                if (string.IsNullOrWhiteSpace(current))
                {
                    var selectedHeader = formatMapping.GetFieldValue(propName);
                    string match = null;

                    if (sourceHeaders != null && sourceHeaders.Count > 0)
                    {
                        if (!string.IsNullOrWhiteSpace(selectedHeader))
                        {
                            match = FindHeader(sourceHeaders, selectedHeader);
                        }

                        if (match == null)
                        {
                            match = FindHeaderByAlias(sourceHeaders, propName, format);
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(match))
                    {
                        profileMapping.SetFieldValue(propName, match);
                    }
                }
            }
        }
        
        /// <summary>
        /// Picks the owner number by vote. For each row, the first non-blank value among the mapped
        /// A-party column and a fixed list of header names is normalized and counted. The highest
        /// count wins, and a tie goes to the smallest value in default string order: "111" and
        /// "222" seen three times each give "111". The result is null for an empty table or when no
        /// row yields a number.
        /// </summary>
        private static string DetectOwnerNumber(DataTable dt, CallRecord mapping)
        {
            if (dt == null || dt.Rows.Count == 0)
                return null;

            var candidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(mapping?.AParty))
                candidates.Add(mapping.AParty);
            candidates.AddRange(new[] { UiText.APartyAlias1(), UiText.APartyAlias3(), UiText.APartyAlias2(), UiText.FieldAParty(), UiText.OwnerLabel() });

            var scores = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (DataRow row in dt.Rows)
            {
                string candidate = null;
                foreach (var header in candidates)
                {
                    if (string.IsNullOrWhiteSpace(header)) continue;
                    if (!row.Table.Columns.Contains(header)) continue;

                    var value = row[header];
                    if (value == null || value == DBNull.Value) continue;

                    var text = value.ToString();
                    if (string.IsNullOrWhiteSpace(text)) continue;

                    // Stopping at the first usable header gives each row exactly one vote, taken
                    // from the mapped column when it has a value.
                    candidate = text.Trim();
                    break;
                }

                if (string.IsNullOrWhiteSpace(candidate))
                    continue;

                // Normalizing before counting lets different spellings of one number vote
                // together, to the extent NumberNormalizer.Normalize makes them equal.
                var normalizedCandidate = NumberNormalizer.Normalize(candidate);
                if (string.IsNullOrWhiteSpace(normalizedCandidate))
                    continue;

                scores[normalizedCandidate] = scores.TryGetValue(normalizedCandidate, out var count) ? count + 1 : 1;
            }

            if (scores.Count == 0)
                return null;
            
            var best = scores
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key)
                .First();
            return best.Key;
        }

        private static string SerializeMapping(CallRecord mapping)
        {
            // Null properties are left out and the JSON is indented. A null mapping is serialized
            // as a new CallRecord.
            return JsonConvert.SerializeObject(mapping ?? new CallRecord(),
                new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    Formatting = Formatting.Indented
                });
        }

        private static CallRecord DeserializeMapping(string json)
        {
            // Blank text, or JSON that is a literal null, gives a new CallRecord. Both collections
            // are made non-null so callers can use CustomFields and SourceHeaders without checks.
            // Malformed JSON is not caught, so JsonConvert's exception reaches the caller.
            if (string.IsNullOrWhiteSpace(json))
                return new CallRecord();

            var mapping = JsonConvert.DeserializeObject<CallRecord>(json) ?? new CallRecord();
            if (mapping.CustomFields == null)
            {
                mapping.CustomFields = new Dictionary<string, string>();
            }
            if (mapping.SourceHeaders == null)
            {
                mapping.SourceHeaders = new List<string>();
            }
            return mapping;
        }

        /// <summary>Reverse mapping: canonical field -> source column names.</summary>
        private static Dictionary<string, List<string>> BuildFieldMappings(CallRecord mapping)
        {
            // Standard field names and custom field keys share one dictionary, so a custom key
            // equal to a field name adds to that field's list. Blank columns are skipped, so a
            // mapping with nothing set gives an empty dictionary.
            var reverse = new Dictionary<string, List<string>>();
            if (mapping == null)
                return reverse;

            foreach (var (prop, _) in CallRecord.fieldPairs)
            {
                Add(prop, mapping.GetFieldValue(prop));
            }

            if (mapping.CustomFields != null)
            {
                foreach (var kv in mapping.CustomFields)
                {
                    Add(kv.Key, kv.Value);
                }
            }

            return reverse;

            // Creates the list on first use and ignores blank and repeated values. Contains
            // compares case-sensitively, so "Cell" and "CELL" are both kept.
            void Add(string key, string val)
            {
                if (string.IsNullOrWhiteSpace(val)) return;
                if (!reverse.ContainsKey(key))
                {
                    reverse[key] = new List<string>();
                }
                if (!reverse[key].Contains(val))
                {
                    reverse[key].Add(val);
                }
            }
        }

        /// <summary>
        /// Tries an exact match ignoring case, then a match after NormalizeHeader on both sides.
        /// The header is returned as the file spells it, so it can be used to index the row.
        /// </summary>
        private static string FindHeader(IList<string> headers, string sourceColumn)
        {
            if (headers == null || string.IsNullOrWhiteSpace(sourceColumn))
                return null;

            var exact = headers.FirstOrDefault(h => string.Equals(h, sourceColumn, StringComparison.OrdinalIgnoreCase));
            if (exact != null)
                return exact;

            var normKey = NormalizeHeader(sourceColumn);
            // A name that normalizes to nothing is refused, so it cannot match every header that
            // also normalizes to nothing.
            if (string.IsNullOrEmpty(normKey))
                return null;

            return headers.FirstOrDefault(h => NormalizeHeader(h) == normKey);
        }

        private static string NormalizeHeader(string header)
        {
            // Removes every match of the cleanup pattern and lowercases with invariant rules. Null
            // is treated as UiText.Blank().
            return Regex.Replace(header ?? UiText.Blank(), UiText.HeaderCleanupPattern(), UiText.Blank()).ToLowerInvariant();
        }

        private static DataTable CreatePreviewTable(CallRecord mapping)
        {
            var dt = new DataTable();
            // The fixed columns are added in this order, and CopyPreviewRow fills them by the same
            // names.
            dt.Columns.Add(UiText.FieldCallDateTime(), typeof(string));
            dt.Columns.Add(UiText.FieldCallEndDateTime(), typeof(string));
            dt.Columns.Add(UiText.FieldAParty(), typeof(string));
            dt.Columns.Add(UiText.FieldBParty(), typeof(string));
            dt.Columns.Add(UiText.FieldCallType(), typeof(string));
            dt.Columns.Add(UiText.FieldDuration(), typeof(string));
            dt.Columns.Add(UiText.FieldImsi(), typeof(string));
            dt.Columns.Add(UiText.FieldImei(), typeof(string));
            dt.Columns.Add(UiText.FieldCellId(), typeof(string));
            dt.Columns.Add(UiText.FieldSiteId(), typeof(string));
            dt.Columns.Add(UiText.FieldLac(), typeof(string));
            dt.Columns.Add(UiText.FieldLatitude(), typeof(string));
            dt.Columns.Add(UiText.FieldLongitude(), typeof(string));
            dt.Columns.Add(UiText.FieldLocation(), typeof(string));
            dt.Columns.Add(UiText.FieldNetworkVolume(), typeof(string));
            dt.Columns.Add(UiText.FieldDirection(), typeof(string));
            dt.Columns.Add(UiText.FieldOperator(), typeof(string));
            dt.Columns.Add(UiText.FieldAzimuth(), typeof(string));
            dt.Columns.Add(UiText.FieldBeamWidth(), typeof(string));

            // Custom keys that clash with a standard column are not added twice. The mapping's
            // CustomFields must not be null here.
            foreach (var kvp in mapping.CustomFields)
            {
                if (!dt.Columns.Contains(kvp.Key))
                {
                    dt.Columns.Add(kvp.Key, typeof(string));
                }
            }

            return dt;
        }

        private static void CopyPreviewRow(DataRow source, DataRow target, CallRecord mapping)
        {
            // Copies raw text for each mapped column. A field with no mapping, or whose column is
            // missing from the source, stays DBNull in the preview row.
            Copy(UiText.FieldCallDateTime(), mapping.CallDateTime);
            Copy(UiText.FieldCallEndDateTime(), mapping.CallEndDateTime);
            Copy(UiText.FieldAParty(), mapping.AParty);
            Copy(UiText.FieldBParty(), mapping.BParty);
            Copy(UiText.FieldCallType(), mapping.CallType);
            Copy(UiText.FieldDuration(), mapping.Duration);
            Copy(UiText.FieldImsi(), mapping.Imsi);
            Copy(UiText.FieldImei(), mapping.Imei);
            Copy(UiText.FieldCellId(), mapping.CellId);
            Copy(UiText.FieldSiteId(), mapping.SiteId);
            Copy(UiText.FieldLac(), mapping.Lac);
            Copy(UiText.FieldLatitude(), mapping.Latitude);
            Copy(UiText.FieldLongitude(), mapping.Longitude);
            Copy(UiText.FieldLocation(), mapping.Location);
            Copy(UiText.FieldNetworkVolume(), mapping.NetworkVolume);
            Copy(UiText.FieldDirection(), mapping.Direction);
            Copy(UiText.FieldOperator(), mapping.Operator);
            Copy(UiText.FieldAzimuth(), mapping.Azimuth);
            Copy(UiText.FieldBeamWidth(), mapping.BeamWidth);

            foreach (var kvp in mapping.CustomFields)
            {
                if (target.Table.Columns.Contains(kvp.Key))
                {
                    Copy(kvp.Key, kvp.Value);
                }
            }

            // The raw duration text is replaced by the computed seconds as an invariant integer
            // string; minutes 2 and seconds 30 show as "150".
            if (target.Table.Columns.Contains(UiText.FieldDuration()))
            {
                target[UiText.FieldDuration()] = ComputeDuration(source, mapping).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            // The copied location text and coordinates are normalized together, as on import. A
            // coordinate is kept only when it parses with the invariant culture and passes
            // LocationParser's range check.
            string locDesc = target.Table.Columns.Contains(UiText.FieldLocation()) ? target[UiText.FieldLocation()]?.ToString() : null;
            double? lat = null, lon = null;
            if (target.Table.Columns.Contains(UiText.FieldLatitude()))
            {
                if (double.TryParse(target[UiText.FieldLatitude()]?.ToString(),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double parsedLat)
                    && LocationParser.IsValidLatitude(parsedLat))
                    lat = parsedLat;
            }
            if (target.Table.Columns.Contains(UiText.FieldLongitude()))
            {
                if (double.TryParse(target[UiText.FieldLongitude()]?.ToString(),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double parsedLon)
                    && LocationParser.IsValidLongitude(parsedLon))
                    lon = parsedLon;
            }

            // The normalized values are written back, with empty strings for nulls, so the preview
            // shows what import would store.
            var normalized = LocationParser.CreateLocation(locDesc, lat, lon);
            if (target.Table.Columns.Contains(UiText.FieldLocation()))
            {
                target[UiText.FieldLocation()] = normalized.Location ?? string.Empty;
            }
            if (target.Table.Columns.Contains(UiText.FieldLatitude()))
            {
                target[UiText.FieldLatitude()] = normalized.Latitude?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            }
            if (target.Table.Columns.Contains(UiText.FieldLongitude()))
            {
                target[UiText.FieldLongitude()] = normalized.Longitude?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            }

            void Copy(string targetColName, string sourceColName)
            {
                // Skips unmapped fields and source columns that do not exist. A DBNull source
                // value is copied as an empty string because DBNull.ToString returns one.
                if (string.IsNullOrEmpty(sourceColName)) return;
                if (!source.Table.Columns.Contains(sourceColName)) return;
                target[targetColName] = source[sourceColName]?.ToString() ?? string.Empty;
            }
        }

        private static string GetLocation(DataRow row, CallRecord mapping)
        {
            // Tries the mapped location column first, then five fallback headers, and returns the
            // first non-blank value or null.
            string loc = GetCellText(row, mapping?.Location);
            if (!string.IsNullOrWhiteSpace(loc)) return loc;

            string[] fallbackHeaders = new[] { UiText.LocationAlias1(), UiText.LocationAlias2(), UiText.LocationAlias3(), UiText.LocationAlias4(), UiText.LocationAlias5() };
            foreach (var header in fallbackHeaders)
            {
                loc = GetCellText(row, header);
                if (!string.IsNullOrWhiteSpace(loc)) return loc;
            }

            return null;
        }

        private static string BuildRawRecord(DataRow row)
        {
            // Joins every column as name=value with UiText.RawSeparator between pairs, in table
            // order. Columns A and B holding 1 and 2 give "A=1", the separator, then "B=2". DBNull
            // values print as empty.
            var rawSb = new System.Text.StringBuilder();
            foreach (DataColumn col in row.Table.Columns)
            {
                if (rawSb.Length > 0) rawSb.Append(UiText.RawSeparator());
                rawSb.Append(col.ColumnName).Append('=').Append(row[col]?.ToString() ?? UiText.Blank());
            }
            return rawSb.ToString();
        }

        private static string GetCellText(DataRow row, string colName)
        {
            // Returns trimmed text, or null for an unset name, a missing column or DBNull.
            if (string.IsNullOrEmpty(colName) || row?.Table == null || !row.Table.Columns.Contains(colName))
                return null;

            var val = row[colName];
            if (val == null || val == DBNull.Value)
                return null;

            // DateTime values from Excel: return normalized format
            if (val is DateTime dt)
            {
                return FormatDateTime(dt);
            }

            return val.ToString()?.Trim();
        }

        /// <summary>Returns the first non-empty value among the given column names for the row.</summary>
        private static string GetCellText(DataRow row, params string[] columns)
        {
            // A null array gives null. Calls elsewhere with one column name bind to the string
            // overload above, not this one.
            if (columns == null) return null;
            foreach (var name in columns)
            {
                var value = GetCellText(row, name);
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return null;
        }

        private static System.Nullable<DateTime> GetDateTime(DataRow row, string colName)
        {
            // A missing column or DBNull gives null, as in GetCellText.
            if (string.IsNullOrEmpty(colName) || row?.Table == null || !row.Table.Columns.Contains(colName))
                return null;

            var val = row[colName];
            if (val == null || val == DBNull.Value)
                return null;

            // Fast-path: native DateTime from EPPlus
            if (val is DateTime dt)
            {
                // A DateTime from 1990 on is returned directly. Earlier DateTime values, and all
                // other types, are turned into text and parsed by ParseDateTime, so they can still
                // come back as a date.
                if (dt.Year >= 1990) return (DateTime?)dt;
            }

            var valText = val.ToString();
            return ParseDateTime(valText?.Trim());
        }

        /// <summary>
        /// Parses known date/time formats, culture formats and Excel OADate serial numbers.
        /// </summary>
        public static DateTime? ParseDateTime(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            string text = value.Trim();
            // AssumeLocal reads text without an offset as local time, and AllowWhiteSpaces
            // tolerates extra spaces.
            const DateTimeStyles styles = DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal;

            // Attempts run in a fixed order: the main format, the exact format list, the parse
            // culture, the current culture, the invariant culture, then an OA serial number. The
            // first success wins, so ambiguous text is read by the earliest pattern that accepts
            // it.
            if (DateTime.TryParseExact(text, UiText.DateTimeFormat(), CultureInfo.InvariantCulture, styles, out DateTime parsed))
                return parsed;
            if (DateTime.TryParseExact(text, dateFormats, CultureInfo.InvariantCulture, styles, out parsed))
                return parsed;
            if (DateTime.TryParse(text, parseCulture, styles, out parsed))
                return parsed;
            if (DateTime.TryParse(text, CultureInfo.CurrentCulture, styles, out parsed))
                return parsed;
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, styles, out parsed))
                return parsed;

            // Plain numbers strictly between 20000 and 80000 are read as Excel serial days, with
            // the fraction as the time of day: 45000.5 is noon of day 45000. Smaller and larger
            // numbers, such as short ids or durations, are not read as dates.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double serial)
                && serial > 20000 && serial < 80000)
            {
                try { return DateTime.FromOADate(serial); }
                catch { /* not a valid OA-date */ }
            }

            return null;
        }

        public static string FormatDateTime(DateTime value)
        {
            // The invariant culture keeps the output independent of the machine's settings.
            // ParseDateTime tries this same format first.
            return value.ToString(UiText.DateTimeFormat(), System.Globalization.CultureInfo.InvariantCulture);
        }

        public static int GetDuration(DataRow row, CallRecord mapping)
        {
            // Public entry point to the duration rules, which ComputeDuration sets out.
            return ComputeDuration(row, mapping);
        }

        private static int ComputeDuration(DataRow row, CallRecord mapping)
        {
            // Seconds are taken, in priority order, from the minutes and seconds columns, the
            // mapped duration column, fixed alias columns, and finally end time minus start time.
            if (!string.IsNullOrWhiteSpace(mapping?.DurationMinutes) || !string.IsNullOrWhiteSpace(mapping?.DurationSeconds))
            {
                // Blank or unparsable parts count as 0, so minutes "2" and seconds "30" give 2 ×
                // 60 + 30 = 150.
                var mins = GetInt(row, mapping.DurationMinutes) ?? 0;
                var secs = GetInt(row, mapping.DurationSeconds) ?? 0;
                var totalSeconds = mins * 60 + secs;
                // The split result is returned whenever either mapped column exists in the table,
                // even if both cells are blank, which gives 0. The search goes on only when
                // neither column exists and both parts are 0.
                if (totalSeconds > 0 || mins > 0 || secs > 0 || HasColumn(row, mapping.DurationMinutes) || HasColumn(row, mapping.DurationSeconds))
                {
                    return Math.Max(0, totalSeconds);
                }
            }

            // A zero or negative mapped duration is passed over for the later sources.
            int? dur = GetInt(row, mapping?.Duration);
            if (dur.HasValue && dur.Value > 0)
                return dur.Value;

            // Each alias column is read only when it is present, and its value is used only when
            // positive. The last value parsed stays in dur.
            foreach (string durCol in new[] { UiText.DurationAlias1(), UiText.DurationAlias2(), UiText.FieldNetworkVolume() })
            {
                if (row.Table.Columns.Contains(durCol))
                {
                    dur = GetInt(row, durCol);
                    if (dur.HasValue && dur.Value > 0)
                        return dur.Value;
                }
            }

            var start = GetDateTime(row, mapping?.CallDateTime);
            var end = GetDateTime(row, mapping?.CallEndDateTime);
            // The difference is used only when both times parse and end is later than start.
            // Fractional seconds are truncated, so 10:00:00 to 10:02:05.7 gives 125.
            if (start.HasValue && end.HasValue && end.Value > start.Value)
                return Math.Max(0, (int)(end.Value - start.Value).TotalSeconds);

            // When nothing positive was found, the last duration value read is returned, or 0 when
            // none parsed.
            return dur ?? 0;
        }

        private static bool HasColumn(DataRow row, string col)
        {
            return row?.Table != null && !string.IsNullOrWhiteSpace(col) && row.Table.Columns.Contains(col);
        }

        private static int? GetInt(DataRow row, string columnName)
        {
            // Blank or missing cells give null, which callers treat as absent.
            var text = GetCellText(row, columnName);
            if (string.IsNullOrEmpty(text))
                return null;

            // Duration values commonly arrive as seconds "60" or decimal seconds "60.0";
            // decimal seconds are truncated.
            if (double.TryParse(text, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double val))
            {
                // NaN, infinity and values beyond the int range give null, so the cast never sees
                // them.
                if (double.IsNaN(val) || double.IsInfinity(val))
                    return null;
                // Values outside the int range are ignored.
                if (val < int.MinValue || val > int.MaxValue)
                    return null;
                return (int)val;
            }
            
            return null;
        }

        private static double? GetDouble(DataRow row, string columnName)
        {
            var text = GetCellText(row, columnName);
            if (string.IsNullOrEmpty(text))
                return null;
                
            // Parsing is as lenient as in GetInt but without truncation. Commas count as group
            // separators, so "1,234.5" reads as 1234.5. Blank or unparsable text gives null.
            if (!double.TryParse(text, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double val))
                return null;

            return val;
        }

        // Helper method to read Excel cell with date/time conversion
        private static string GetExcelCellValue(ExcelWorksheet worksheet, int row, int col)
        {
            // Converts one cell to the text stored in the table. An empty cell gives "" rather
            // than null.
            var cell = worksheet.Cells[row, col];
            
            if (cell.Value == null)
                return string.Empty;
            
            // If it's a DateTime object, normalize it
            if (cell.Value is DateTime dateTime)
            {
                // Native date cells use the shared date format.
                return FormatDateTime(dateTime);
            }
            
            // Numeric cells: date-formatted serials become dates, whole numbers lose the decimal part
            if (cell.Value is double numValue)
            {
                if (double.IsNaN(numValue) || double.IsInfinity(numValue))
                    return string.Empty;

                // A numeric cell becomes a date only when its number format contains the tokens
                // tested here and its value lies in the 20000–80000 serial range. All other
                // numbers stay numbers.
                string format = cell.Style?.Numberformat?.Format ?? string.Empty;
                bool excelDateLike = format.IndexOf(UiText.NumberFormatToken1(), StringComparison.OrdinalIgnoreCase) >= 0
                    || format.IndexOf(UiText.NumberFormatToken2(), StringComparison.OrdinalIgnoreCase) >= 0
                    || (format.IndexOf(UiText.NumberFormatToken3(), StringComparison.OrdinalIgnoreCase) >= 0
                        && format.IndexOf(UiText.NumberFormatToken4(), StringComparison.OrdinalIgnoreCase) >= 0);

                if (excelDateLike && numValue > 20000 && numValue < 80000)
                {
                    try { return FormatDateTime(DateTime.FromOADate(numValue)); }
                    catch { /* not a valid OA-date; fall through to plain number */ }
                }

                // Whole values are printed through long, so 60.0 becomes "60" and large whole
                // values avoid exponent notation.
                if (numValue == Math.Floor(numValue)
                    && numValue >= long.MinValue
                    && numValue <= long.MaxValue)
                {
                    return ((long)numValue).ToString(System.Globalization.CultureInfo.InvariantCulture);
                }

                // Fractional values print with the invariant culture, so 12.5 becomes "12.5"
                // whatever the machine's culture.
                return numValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            // If it's a string, try to parse date formats
            if (cell.Value is string textStr)
            {
                string trimmed = textStr.Trim();
                // Text that ParseDateTime accepts, other than a plain number in the serial range,
                // is rewritten in the shared date format, so dates written in different ways
                // reach the mapping in one form. Other text is only trimmed.
                var result = ParseDateTime(trimmed);
                bool serialLike = double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out double textNum)
                    && textNum > 20000 && textNum < 80000;
                if (result != null && !serialLike)
                {
                    return FormatDateTime(result.Value);
                }
                return trimmed;
            }
            
            // Booleans and other cell types fall back to invariant-culture conversion, with "" if
            // that gives null.
            return System.Convert.ToString(cell.Value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }
}
