/*
 * Handles the export and report actions of the call-record analysis form. Map exports turn the
 * current selection into AnalysisParameters through BuildRequest, load towers and call records
 * from callRecordLoader, fill an IncidentAnalysisOptions through BuildKmlOptions and
 * ApplyFilterToOptions, and hand everything to kmlExporter. The resulting text is written as
 * UTF-8 without a byte order mark, either to a path the user picks or to the temp folder, where it
 * is then launched. The report actions must first pass ValidateState, which requires a finished
 * analysis that still matches the inputs; reportExporter then writes HTML, workbook, PDF or
 * comparison output. fallbackFirId is used in every file name and audit entry, and datasetStore
 * logs each successful export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using App;
using CallAnalysis;
using CallRecords;
using CallRecord = CallAnalysis.CallRecord;

namespace veldevel.Forms.CDRAnalyzer
{
    public partial class FrmCDRAnalyzer : Form
    {
        #region Private members

        /// <summary>
        /// Does nothing for a null dataset. Otherwise it builds one information message from UiText
        /// pieces and the dataset's fields. A blank profile name or an empty FIR number is shown as
        /// UiText.eiv(). The closing part depends on whether dataset.FirId equals fallbackFirId; if
        /// it does not, the dataset's FIR number is shown beside currentFirNo.
        /// </summary>
        private void ShowRecordSummary(DatasetInfo dataset)
        {
            if (dataset == null)
            {
                return;
            }

            MessageBox.Show(
                UiText.goz() + dataset.OwnerMobile + UiText.gpa() + dataset.CdrName
                    + UiText.gpb() + (string.IsNullOrWhiteSpace(dataset.ProfileName) ? UiText.eiv() : dataset.ProfileName) + UiText.fim() + dataset.ListCaption
                    + UiText.gpc() + dataset.FileName + UiText.gpd() + (string.IsNullOrEmpty(dataset.FirNo) ? UiText.eiv() : dataset.FirNo)
                    + UiText.gpe() + dataset.PsName + UiText.fim() + $"{UiText.gaw()}{dataset.RecordCount.ToString(UiText.eij())}{UiText.fim()}{UiText.gpf()}"
                    + DateFormatter.FormatNullableDateTimeOrEmpty(dataset.IncidentDateTime) + UiText.gjh() + DateFormatter.FormatDateTimeOrEmpty(dataset.ImportDate) + UiText.gpg() + dataset.CreatedBy + UiText.dsi()
                    + ((dataset.FirId == fallbackFirId) ? UiText.gph() : UiText.gpi() + (string.IsNullOrEmpty(dataset.FirNo) ? UiText.eiv() : dataset.FirNo) + UiText.gpj() + (string.IsNullOrEmpty(currentFirNo) ? UiText.eiv() : currentFirNo) + UiText.dva()),
                UiText.gdp(),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Mobile numbers of the selected records (the argument is true) are loaded before
        /// BuildParameters runs, so the parameters reflect the current selection.
        /// </summary>
        private CdrSearchRequest BuildRequest()
        {
            LoadMobileNumbers(GetSelectedRecords(true));
            return CdrSearchRequest.FromParameters(BuildParameters());
        }

        private void StoreExportTimestamp(CdrSearchRequest request, long? recordCount = null)
        {
        }

        /// <summary>
        /// Returns false with the message from ValidateInputs when validation fails. Callers read
        /// the message only when false comes back. On success it also loads the selected records'
        /// mobile numbers.
        /// </summary>
        private bool TryPrepareExport(out string message)
        {
            message = null;

            if (!ValidateInputs(out message))
            {
                return false;
            }

            LoadMobileNumbers(GetSelectedRecords(true));
            return true;
        }

        /// <summary>
        /// Exports towers and located calls for the current filters to a file the user chooses. The
        /// flow is validation, options dialog, save dialog, data load, writing the file, a summary
        /// message and an audit entry. Declining either dialog ends the export silently.
        /// </summary>
        private void OnExportKmlClick(object sender, EventArgs e)
        {
            if (!TryPrepareExport(out var message))
            {
                MessageBox.Show(message, UiText.gpk(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // The first request seeds the options dialog with defaults that match the current
                // filters.
                var request = BuildRequest();
                var parameters = request.ToParameters();
                var recordCount = datasetStore.CountFilteredRecords(parameters);
                StoreExportTimestamp(request, recordCount);
                using (var optionsForm = new FrmKmlExportOptions(BuildKmlOptions(parameters)))
                {
                    if (optionsForm.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }

                    // The request and record count are rebuilt after the dialog closes. The export
                    // and its summary therefore use the parameters as they stand at that point,
                    // not as they were before the dialog opened.
                    request = BuildRequest();
                    parameters = request.ToParameters();
                    recordCount = datasetStore.CountFilteredRecords(parameters);
                    StoreExportTimestamp(request, recordCount);
                    using var saveDialog = new SaveFileDialog();
                    saveDialog.Filter = UiText.gpl();
                    // The suggested name joins UiText parts, fallbackFirId and the current time
                    // formatted with UiText.gpn().
                    saveDialog.FileName = $"{UiText.gpm()}{fallbackFirId}{UiText.erv()}{DateTime.Now.ToString(UiText.gpn())}{UiText.gpo()}";
                    if (saveDialog.ShowDialog() != DialogResult.OK)
                    {
                        return;
                    }

                    // A null or empty tower list stops the export with a message. Records are not
                    // checked the same way; a null record list just gives zero counts below.
                    var towers = callRecordLoader.GetTowerUsage(parameters, true, default(CancellationToken));
                    if (towers == null || towers.Count == 0)
                    {
                        MessageBox.Show(UiText.gpp(), UiText.gpq(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // Uses the same loader arguments as the date-filtered export.
                    var records = callRecordLoader.GetCallRecords(parameters, 20000, default(CancellationToken), 0);
                    // pointCount counts records that carry coordinates. dayCount counts distinct
                    // calendar dates among the records. For example, calls at 09:00 and 18:00 on
                    // one day plus one call the next day give 2.
                    var pointCount = records?.Count(fc => fc.HasCoordinates) ?? 0;
                    var dayCount = records?.Select(fc => fc.DateTime.Date).Distinct().Count() ?? 0;
                    // Any filter and incident values left in the dialog's options are overwritten
                    // from parameters. IncludeBeforeDuringAfter ends up true only when an incident
                    // is set.
                    var options = optionsForm.Options;
                    ApplyFilterToOptions(options, parameters);
                    options.Incident = parameters.Incident;
                    options.AnalyticalRadiusMeters = parameters.AnalyticalRadiusMeters;
                    options.IncludeBeforeDuringAfter = parameters.Incident != null;
                    options.WindowBefore = parameters.IncidentWindowBefore;
                    options.WindowAfter = parameters.IncidentWindowAfter;
                    var kml = kmlExporter.ExportDocument(options, towers, records);
                    // Passing UTF8Encoding(false) writes the file without a byte order mark.
                    File.WriteAllText(saveDialog.FileName, kml, new UTF8Encoding(false));
                    MessageBox.Show(UiText.gpr() + request.BuildSummary(recordCount) + UiText.dsi() + UiText.gps() + towers.Count.ToString(UiText.eij()) + UiText.gpt() + pointCount.ToString(UiText.eij()) + UiText.gpu() + dayCount.ToString(UiText.eij()) + UiText.gpv() + UiText.gpw() + saveDialog.FileName, UiText.dtw(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Before logging, one UiText piece in the summary is replaced with another,
                    // and the saved path is included in the entry.
                    datasetStore.WriteAuditLog(fallbackFirId, UiText.gpx(), UiText.gpy() + saveDialog.FileName + UiText.ewl() + request.BuildSummary(recordCount).Replace(UiText.gjz(), UiText.eat()));
                }
            }
            catch (Exception ex)
            {
                // Any failure during loading, export or writing is shown as an error message, and
                // no audit entry is written.
                MessageBox.Show(UiText.gpz() + ex.Message, UiText.duo(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Exports either the whole dataset or only chosen days. The result goes to a temp file
        /// that is opened straight away instead of through a save dialog. Days are filtered in
        /// memory after loading, not in the query.
        /// </summary>
        private void OnExportFilteredClick(object sender, EventArgs e)
        {
            if (!TryPrepareExport(out var message))
            {
                MessageBox.Show(message, UiText.gbu(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                var baseParameters = BuildRequest().ToParameters();
                // If Clone does not return AnalysisParameters, the original instance is used.
                // Clearing its dates then changes baseParameters as well.
                var parameters = (baseParameters.Clone() as AnalysisParameters) ?? baseParameters;
                // Clearing both dates makes every call date available for selection and loads
                // records across the full range.
                parameters.StartDate = null;
                parameters.EndDate = null;
                var availableDates = datasetStore.GetCallDates(parameters);
                if (availableDates == null || availableDates.Count == 0)
                {
                    MessageBox.Show(UiText.gpp(), UiText.gpq(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                bool exportFull;
                List<DateTime> selectedDates;
                using (var dateForm = new DateSelectionForm(availableDates))
                {
                    if (dateForm.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }

                    exportFull = dateForm.ExportFullCdr;
                    // A null SelectedDates is treated as an empty list. With no full export and no
                    // dates chosen, the method returns without a message.
                    selectedDates = dateForm.SelectedDates ?? new List<DateTime>();
                }

                if (!exportFull && selectedDates.Count == 0)
                {
                    return;
                }

                // Null results from the loader become empty lists, so the filtering below never
                // sees null.
                var towers = callRecordLoader.GetTowerUsage(parameters, true, default(CancellationToken)) ?? new List<CellSummary>();
                var records = callRecordLoader.GetCallRecords(parameters, 20000, default(CancellationToken), 0) ?? new List<CallRecord>();
                if (!exportFull)
                {
                    // Matching uses only the date part. For example, selecting the 5th at 10:00
                    // keeps every call made on the 5th.
                    var dayFilter = new DateFilterState { SelectedDates = new HashSet<DateTime>(selectedDates.Select(d => d.Date)) };
                    records = records.Where(dayFilter.IsSelected).ToList();
                    // Only towers whose CellId appears in the remaining records are kept, compared
                    // case-insensitively. So a record with "ab1" keeps a tower listed as "AB1".
                    dayFilter.SelectedCellIds = new HashSet<string>(records.Select(fc => fc.CellId ?? UiText.dtb()), StringComparer.OrdinalIgnoreCase);
                    towers = towers.Where(dayFilter.IsSelected).ToList();
                }

                // Reached when the loader found no towers or the chosen days used none of them.
                if (towers.Count == 0)
                {
                    MessageBox.Show(UiText.gqa(), UiText.gpq(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // These counts come after day filtering, so they describe only what is exported.
                var pointCount = records.Count(fc => fc.HasCoordinates);
                var dayCount = records.Select(fc => fc.DateTime.Date).Distinct().Count();
                // Options are seeded from the date-cleared parameters, so their start and end
                // dates are null.
                var options = BuildKmlOptions(parameters);
                using (var optionsForm = new FrmKmlExportOptions(options))
                {
                    if (optionsForm.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }

                    options = optionsForm.Options;
                }

                // ApplyFilterToOptions sets IsFilteredExport from IsFullAnalysis. For a day subset
                // it is then forced to true, and the chosen dates, sorted ascending, are added to
                // the description.
                ApplyFilterToOptions(options, parameters);
                if (!exportFull)
                {
                    options.IsFilteredExport = true;
                    var dateList = string.Join(UiText.eqz(), selectedDates.OrderBy(d => d).Select(d => DateFormatter.FormatDateOnly(d)));
                    options.FilterDescription += UiText.gqb() + dateList;
                }

                options.Incident = parameters.Incident;
                options.AnalyticalRadiusMeters = parameters.AnalyticalRadiusMeters;
                options.IncludeBeforeDuringAfter = parameters.Incident != null;
                options.WindowBefore = parameters.IncidentWindowBefore;
                options.WindowAfter = parameters.IncidentWindowAfter;
                var kml = kmlExporter.ExportDocument(options, towers, records);
                // This name uses the UiText.gqc() time format, unlike the UiText.gpn() format in
                // the save dialogs.
                var fileName = $"{UiText.gpm()}{fallbackFirId}{UiText.erv()}{DateTime.Now.ToString(UiText.gqc())}{UiText.gpo()}";
                var tempPath = Path.Combine(Path.GetTempPath(), fileName);
                File.WriteAllText(tempPath, kml, new UTF8Encoding(false));
                // If the file cannot be launched, the error (or UiText.fpq() when it is null) is
                // shown and no audit entry is written. The temp file stays on disk.
                if (!ExecutableLocator.TryStartExecutable(tempPath, out var error))
                {
                    MessageBox.Show(this, error ?? UiText.fpq(), UiText.gbu(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The scope text is UiText.gqe() for a full export, the single date when one day
                // is chosen, or the count followed by UiText.gqd() for several days.
                var scope = exportFull ? UiText.gqe() : (selectedDates.Count == 1 ? DateFormatter.FormatDateOnly(selectedDates[0]) : selectedDates.Count.ToString(UiText.eij()) + UiText.gqd());
                datasetStore.WriteAuditLog(fallbackFirId, UiText.gqf(), UiText.gqg() + scope + UiText.gqh() + towers.Count.ToString(UiText.eij()) + UiText.gqi() + pointCount.ToString(UiText.eij()) + UiText.gqj() + dayCount.ToString(UiText.eij()));
            }
            catch (Exception ex)
            {
                MessageBox.Show(UiText.gqk() + ex.Message, UiText.duo(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Fixed display defaults are a 12 percent sector fill, 120-degree sector width and
        /// 2000-metre sector length. Analytical circles, cell IDs and sector labels are off. FirId
        /// starts as AnalysisFirId and is replaced by ApplyFilterToOptions when parameters.FirId is
        /// positive.
        /// </summary>
        private IncidentAnalysisOptions BuildKmlOptions(AnalysisParameters parameters)
        {
            var options = new IncidentAnalysisOptions
            {
                FirId = AnalysisFirId,
                IncludeAnalyticalCircles = false,
                IncludeBeforeDuringAfter = parameters.Incident != null,
                IncludeIncidentLocation = true,
                IncludeDataGprsActivity = false,
                ShowTowerLocations = true,
                ShowSectorAreas = true,
                ShowSectorBoundaries = true,
                ShowCellIds = false,
                ShowSiteIds = true,
                ShowSectorLabels = false,
                SectorFillOpacityPercent = 12,
                SectorWidthDegrees = 120,
                SectorLengthMeters = 2000,
                AnalyticalRadiusMeters = parameters.AnalyticalRadiusMeters,
                Incident = parameters.Incident,
                WindowBefore = parameters.IncidentWindowBefore,
                WindowAfter = parameters.IncidentWindowAfter
            };
            ApplyFilterToOptions(options, parameters);
            return options;
        }

        /// <summary>
        /// Leaves options unchanged if either argument is null. The ID and number lists are copied
        /// into new lists, so later changes to the parameters' lists do not reach the options. A
        /// full analysis clears the date, IMEI and contact filters in options.
        /// </summary>
        private void ApplyFilterToOptions(IncidentAnalysisOptions options, AnalysisParameters parameters)
        {
            if (options == null || parameters == null)
            {
                return;
            }

            options.FirId = parameters.FirId > 0 ? parameters.FirId : AnalysisFirId;
            options.FirNo = parameters.FirNo;
            options.PsName = parameters.PsName;
            options.MobileScopeLabel = parameters.MobileScopeLabel;
            options.DatasetIds = parameters.DatasetIds != null ? new List<int>(parameters.DatasetIds) : new List<int>();
            options.MobileNumbers = parameters.MobileNumbers != null ? new List<string>(parameters.MobileNumbers) : new List<string>();
            options.StartDate = parameters.IsFullAnalysis ? (DateTime?)null : parameters.StartDate;
            options.EndDate = parameters.IsFullAnalysis ? (DateTime?)null : parameters.EndDate;
            options.ImeiFilter = parameters.IsFullAnalysis ? null : parameters.ImeiFilter;
            options.ContactSearch = parameters.IsFullAnalysis ? null : parameters.ContactSearch;
            options.IsFilteredExport = !parameters.IsFullAnalysis;
            var mode = parameters.IsFullAnalysis ? UiText.gak() : UiText.gaf();
            // A period range is shown only for a filtered analysis with at least one date;
            // otherwise UiText.gql() is used. A missing end is formatted by
            // FormatNullableDateTimeOrEmpty.
            var period = !parameters.IsFullAnalysis && (parameters.StartDate.HasValue || parameters.EndDate.HasValue) ? DateFormatter.FormatNullableDateTimeOrEmpty(parameters.StartDate) + UiText.fho() + DateFormatter.FormatNullableDateTimeOrEmpty(parameters.EndDate) : UiText.gql();
            // At most eight numbers are listed. With 11 numbers, the first eight are joined, then
            // UiText.gar(), then 3, then UiText.gas().
            var numbers = !parameters.IsFullAnalysis && parameters.MobileNumbers != null && parameters.MobileNumbers.Count > 0
                ? string.Join(UiText.eqz(), parameters.MobileNumbers.Take(8)) + (parameters.MobileNumbers.Count > 8 ? UiText.gar() + (parameters.MobileNumbers.Count - 8) + UiText.gas() : UiText.dtb())
                : UiText.gah();
            var datasets = parameters.DatasetNames != null && parameters.DatasetNames.Count > 0 ? string.Join(UiText.eqz(), parameters.DatasetNames) : UiText.eiv();
            // The IMEI and contact parts are appended from parameters whenever they are not blank.
            // This holds even for a full analysis, which cleared them from options above.
            options.FilterDescription = $"{UiText.gaj()}{mode}{UiText.fim()}{UiText.fmm()}{(string.IsNullOrWhiteSpace(options.FirNo) ? UiText.eiv() : options.FirNo)}{UiText.fim()}{UiText.fmo()}{datasets}{UiText.fim()}{UiText.gqm()}{period}{UiText.fim()}{UiText.gat()}{numbers}" +
                (!string.IsNullOrWhiteSpace(parameters.ImeiFilter) ? UiText.gqn() + parameters.ImeiFilter : UiText.dtb()) +
                (!string.IsNullOrWhiteSpace(parameters.ContactSearch) ? UiText.gqo() + parameters.ContactSearch : UiText.dtb());
        }

        /// <summary>
        /// If an HTML report from an earlier click still exists, it is reopened without validating
        /// or regenerating. Otherwise a new one is built in the temp folder, and its path is kept
        /// in lastSearchText for later clicks.
        /// </summary>
        private void OnGenerateAndOpenClick(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(lastSearchText) && File.Exists(lastSearchText))
            {
                OpenFileIfExists(lastSearchText);
                return;
            }

            if (!ValidateState(out var message))
            {
                MessageBox.Show(message, UiText.gqp(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                var html = reportExporter.BuildAnalysisHtml(analysisFilter, currentResult, summary, alertSettings);
                lastSearchText = Path.Combine(Path.GetTempPath(), $"{UiText.gqq()}{fallbackFirId}{UiText.erv()}{DateTime.Now.ToString(UiText.gqc())}{UiText.erx()}");
                File.WriteAllText(lastSearchText, html);
                // The open button is enabled only after the file has been written successfully.
                openResultButton.Enabled = true;
                OpenFileIfExists(lastSearchText);
            }
            catch (Exception ex)
            {
                MessageBox.Show(UiText.gqr() + ex.Message, UiText.duo(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Validation happens before the save dialog, so no file name is offered for a stale or
        /// missing analysis. On success it records exportedFilePath, logs the export and offers to
        /// open the workbook.
        /// </summary>
        private void OnSaveAndOpenClick(object sender, EventArgs e)
        {
            if (!ValidateState(out var message))
            {
                MessageBox.Show(message, UiText.gqp(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var saveDialog = new SaveFileDialog
            {
                Filter = UiText.gqs(),
                FileName = $"{UiText.gqq()}{fallbackFirId}{UiText.erv()}{DateTime.Now.ToString(UiText.gpn())}{UiText.evp()}"
            };
            if (saveDialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            try
            {
                reportExporter.WriteAnalysisWorkbook(saveDialog.FileName, analysisFilter, currentResult);
                exportedFilePath = saveDialog.FileName;
                datasetStore.WriteAuditLog(fallbackFirId, UiText.gqt(), saveDialog.FileName);
                if (MessageBox.Show(UiText.gqu(), UiText.gqv(), MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    // Shell execute opens the workbook with whichever program the system
                    // associates with its extension.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(saveDialog.FileName) { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(UiText.gqw() + ex.Message, UiText.duo(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Fails with UiText.gqx() when there is no analysis result, filter or current result.
        /// Fails with UiText.gqy() when isBusy2 is set or IsSameAsCurrent reports that the inputs
        /// changed since the analysis.
        /// </summary>
        private bool ValidateState(out string message)
        {
            message = null;

            if (analysisTask?.Result == null || analysisFilter == null || currentResult == null)
            {
                message = UiText.gqx();
                return false;
            }

            if (isBusy2 || !IsSameAsCurrent())
            {
                message = UiText.gqy();
                return false;
            }

            return true;
        }

        /// <summary>
        /// All three files share one temp base path and differ only by extension. They are written
        /// in the order HTML, workbook, PDF. An exception from any writer propagates to the caller
        /// and leaves the earlier files in place.
        /// </summary>
        private void WriteReportFiles(out string htmlPath, out string workbookPath, out string pdfPath)
        {
            var tempFolder = Path.GetTempPath();
            var basePath = Path.Combine(tempFolder, $"{UiText.gqq()}{fallbackFirId}{UiText.erv()}{DateTime.Now.ToString(UiText.gqc())}");
            htmlPath = basePath + UiText.erx();
            workbookPath = basePath + UiText.evp();
            pdfPath = basePath + UiText.gqz();
            var html = reportExporter.BuildAnalysisHtml(analysisFilter, currentResult, summary, alertSettings);
            File.WriteAllText(htmlPath, html);
            reportExporter.WriteAnalysisWorkbook(workbookPath, analysisFilter, currentResult);
            reportExporter.WriteAnalysisPdf(pdfPath, analysisFilter, currentResult, summary, alertSettings);
        }

        /// <summary>
        /// Ignores a null, empty or missing path. Otherwise it opens the file through the shell
        /// with its associated program.
        /// </summary>
        private static void OpenFileIfExists(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
            {
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Besides passing ValidateState, this action needs a non-null summary, because the
        /// comparison workbook is built from summary alone.
        /// </summary>
        private void OnSaveLayerClick(object sender, EventArgs e)
        {
            if (!ValidateState(out var message))
            {
                MessageBox.Show(message, UiText.gqp(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (summary == null)
            {
                MessageBox.Show(UiText.gra(), UiText.grb(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var saveDialog = new SaveFileDialog
            {
                Filter = UiText.gqs(),
                FileName = $"{UiText.grc()}{fallbackFirId}{UiText.erv()}{DateTime.Now.ToString(UiText.gpn())}{UiText.evp()}"
            };
            if (saveDialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            try
            {
                reportExporter.WriteComparisonWorkbook(saveDialog.FileName, summary);
                // The audit entry is written only after the workbook has been saved successfully.
                datasetStore.WriteAuditLog(fallbackFirId, UiText.grd(), saveDialog.FileName);
                MessageBox.Show(UiText.gre(), UiText.dtw(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(UiText.grf() + ex.Message, UiText.duo(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        #endregion
    }
}
