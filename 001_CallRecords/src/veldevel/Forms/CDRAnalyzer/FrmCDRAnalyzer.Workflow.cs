/*
 * Drives the case workflow for call records: importing a record file, running either single-set
 * analysis or a multi-set comparison, and exporting a report. btnProcessData_Click checks the
 * license, the case and the inputs, and resets results and paging. It then calls LoadDataAsync2
 * when the selected records span more than one positive FirId, and RunAnalysisAsync otherwise.
 * LoadDataAsync2 runs a range query and then the comparison on the thread pool. It reports back
 * through a UI-bound Progress, keeps its cancellation source in cancelSource, and restores
 * isFiltering, progress and button state in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Windows.Forms;

using CallAnalysis;
using CallRecords;
using ClosedXML.Excel;
using veldevel.Forms.CDRAnalyzer;

namespace veldevel.Forms.CDRAnalyzer;

public partial class FrmCDRAnalyzer : Form
{
    private struct ReportContext
    {
        public FrmCDRAnalyzer host;
        public StringBuilder report;
    }

    private struct SheetWriterState
    {
        public IXLWorksheet worksheet;
        public int rowNumber;
    }

    private struct ExportState
    {
        public FrmCDRAnalyzer host;
        public XLWorkbook workbook;
    }

    /// <summary>
    /// Compares two or more selected datasets. The license check and the dataset-count check both
    /// return before the try block, so the finally cleanup never runs for them. Only the license
    /// path resets isFiltering and calls EndProgress itself.
    /// </summary>
    private async Task LoadDataAsync2()
    {
        var reporter = new ProgressReporter();
        reporter.owner = this;

        var enabled = LicenseGuard.ValidateLicense("Call Diagram Analyzer");
        if (!enabled.Ok)
        {
            isFiltering = false;
            EndProgress();
            ShowWarning(enabled.Code);
            return;
        }

        if (analysisFilter == null)
            analysisFilter = BuildParameters();

        reporter.records = GetSelectedRecords(true);
        if (reporter.records.Count < 2)
        {
            MessageBox.Show("At least two CDR datasets are required for comparison analysis.", "CDR Analyzer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Kept in cancelSource so the source can be reached outside this method. The finally block
        // disposes it and clears the field.
        var cancellation = new CancellationTokenSource();
        cancelSource = cancellation;
        reporter.cancellationToken = cancellation.Token;

        isFiltering = true;
        var analysisWatch = Stopwatch.StartNew();
        // Progress<T> captures the synchronization context of the thread that creates it, so
        // ReportProgress runs on the UI thread even when called from the worker tasks.
        reporter.progress = new Progress<ProgressInfo>(ReportProgress);
        SetActionEnabled(false);
        BeginProgress();

        try
        {
            var processing = new ProcessingTaskContext();
            processing.reporter = reporter;
            processing.reporter.ReportStage(5, "Preparing comparison run...", 0L, 0L);

            processing.ranges = processing.reporter.records
                .Select(source => (source.FirId, source.DatasetId));
            // The token passed to Task.Run only stops the task if it is canceled before it starts.
            // Once the delegate is running, cancellation takes effect only if the work inside
            // observes the token.
            await Task.Run(() =>
            {
                processing.RunRangeQuery();
            }, processing.reporter.cancellationToken);

            processing.reporter.ReportStage(8, "Comparing CDR datasets...", 0L, 0L);
            processing.tupleProgress = new Progress<(int, int, string)>(processing.reporter.ReportTupleStage);
            // After this await the method resumes on the UI thread, which the field and control
            // updates below depend on.
            var comparison = await Task.Run(() => processing.RunProcessing(), processing.reporter.cancellationToken);

            analysisWatch.Stop();
            overrideAnalysis = comparison;
            summary = comparison;
            if (analysisTask != null)
            {
                analysisTask.MultiCdrComparison = comparison;
                analysisTask.AnalysisDuration = analysisWatch.Elapsed;
                analysisTask.AnalysisTimestamp = DateTime.Now;
                // Sums the per-dataset counts, so summaries of 1200 and 800 give 2000. A null
                // comparison or null summary list gives 0.
                analysisTask.RecordCount = comparison?.PerDatasetSummaries?.Sum(s => s.RecordCount) ?? 0;
            }

            BindLinkAnalysis(comparison);
            BindLinkTabs(comparison);
            UpdateStatusText(analysisTask?.RecordCount ?? 0L);
            ClearStale();
            processing.reporter.ReportStage(100, "Comparison analysis complete.", 0L, 0L);

            if (statusLabel2 != null)
            {
                // Counts distinct FirIds. Three datasets spread over two case ids show "3
                // dataset(s), 2 pair(s)".
                var uniquePairs = processing.reporter.records.Select(p => p.FirId).Distinct().Count();
                statusLabel2.Text = $"Comparison analysis - {processing.reporter.records.Count} dataset(s), {uniquePairs} pair(s), {analysisWatch.Elapsed.TotalSeconds:F2}s";
            }

            // Selects the export tab first, then the timeline tab, but only one that is currently
            // in mainTabs2.
            if (exportTab != null && mainTabs2.TabPages.Contains(exportTab))
                mainTabs2.SelectedTab = exportTab;
            else if (timelineTab != null && mainTabs2.TabPages.Contains(timelineTab))
                mainTabs2.SelectedTab = timelineTab;
        }
        catch (OperationCanceledException)
        {
            // On cancel, drops the temporary dataset selection and turns off
            // UseTempSelectedDatasets. Any error in this cleanup is swallowed, so the status text
            // is still set.
            try
            {
                datasetStore.ClearCaseLinks();
                if (analysisFilter != null)
                    analysisFilter.UseTempSelectedDatasets = false;
            }
            catch { }

            if (statusLabel2 != null)
                statusLabel2.Text = "Analysis canceled.";
        }
        catch (Exception ex)
        {
            MessageBox.Show("Analysis failed: " + ex.Message, "CDR Analyzer", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Runs after success, cancellation or failure alike, re-enabling actions so the form
            // never stays locked once the try block has been entered.
            isFiltering = false;
            cancelSource?.Dispose();
            cancelSource = null;
            EndProgress();
            SetActionEnabled(true);
            ReapplyCurrentLanguage();
        }
    }

    /// <summary>
    /// Loads section names for the selected datasets into mobileNumbers. No selection gives an
    /// empty list without starting a task.
    /// </summary>
    private async Task LoadMobileNumbersAsync()
    {
        var sectionList = new SectionListContext();
        sectionList.owner = this;

        var cdrSources = GetSelectedRecords(true);
        UpdateRecordCountLabel();
        if (cdrSources.Count == 0)
        {
            mobileNumbers = new List<string>();
            return;
        }

        sectionList.idList = cdrSources.Select(source => source.DatasetId).ToList();
        // One selected dataset uses its own FirId. Several use the form's current case id.
        sectionList.overrideId = cdrSources.Count == 1 ? cdrSources[0].FirId : fallbackFirId;
        mobileNumbers = await Task.Run(() => sectionList.LoadSectionNames());
    }

    private async void btnProcessData_Click(object? sender, EventArgs e)
    {
        // Returns while isFiltering is set, which LoadDataAsync2 holds for the whole comparison
        // run, so repeated clicks cannot start a second run.
        if (isFiltering)
            return;

        var enabled = LicenseGuard.ValidateLicense("Call Diagram Analyzer");
        if (!enabled.Ok)
        {
            ShowWarning(enabled.Code);
            return;
        }

        var cdrSources = GetSelectedRecords(true);
        // With no case chosen, tries to take one from the selected records, then checks again.
        if (fallbackFirId <= 0 && cdrSources.Count > 0)
            ApplySubscriberRecords(cdrSources);
        if (fallbackFirId <= 0)
        {
            MessageBox.Show("Select or save a case before processing CDR data.", "CDR Analyzer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (!ValidateInputs(out var recordsFilterError))
        {
            MessageBox.Show(recordsFilterError, "CDR Analyzer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (!ConfirmLargeRecordCount(cdrSources.Count))
            return;

        // Only positive ids count. More than one distinct id sends the run to the comparison path.
        var distinctFirIds = cdrSources
            .Select(source => source.FirId)
            .Where(id => id > 0)
            .Distinct()
            .ToList();
        if (distinctFirIds.Count > 1 && cdrSources.Count < 2)
        {
            MessageBox.Show("CDR-2 exists, but this case still points to the uploaded phone. Import CDR-2 for the other phone and then analyze.", "CDR Analyzer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        ApplySubscriberRecords(cdrSources);

        var parameters = BuildParameters();
        ResetResults(null);
        SetParameters(parameters);
        firstPageIndex = 0;
        secondPageIndex = 0;
        currentPage = 0;

        // Re-reads the selection after ApplySubscriberRecords. Incident dates are written only
        // when the time picker is checked.
        var selectedRecords = GetSelectedRecords(true);
        if ((timePicker?.Checked ?? false) && selectedRecords.Count > 0)
            AssignIncidentDates(selectedRecords, timePicker.Value);

        if (distinctFirIds.Count > 1)
            await LoadDataAsync2();
        else
            await RunAnalysisAsync();
    }

    private async void btnExport_Click(object? sender, EventArgs e)
    {
        // ValidateState supplies the message shown when export is not possible.
        if (!ValidateState(out var reason))
        {
            MessageBox.Show(reason, "CDR Analyzer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            statusLabel2.Text = "Loading case details...";
            // LoadLastSearch runs off the UI thread. lastSearchText is then used as a file path.
            await Task.Run(() => LoadLastSearch());

            // Stores the file name and the file's full text as a case entry. A missing file makes
            // File.ReadAllText throw, which the catch reports as an export failure.
            datasetStore.InsertAuditRecord(fallbackFirId, Path.GetFileName(lastSearchText), App.UiText.idy(), lastSearchText, File.ReadAllText(lastSearchText));
            datasetStore.WriteAuditLog(fallbackFirId, App.UiText.idz(), App.UiText.iea() + Path.GetFileName(lastSearchText));

            if (openResultButton != null)
                openResultButton.Enabled = true;

            OpenFileIfExists(lastSearchText);
            statusLabel2.Text = "Report exported";

            MessageBox.Show("Report exported successfully:\n" + lastSearchText + App.UiText.ied() + exportedFilePath + App.UiText.iee() + lastExportPath + App.UiText.ief(), "CDR Analyzer", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Export failed: " + ex.Message, "CDR Analyzer", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Opens the import dialog for the current case, then reloads case details and the summary.
    /// </summary>
    private async void btnImportCdr_Click(object? sender, EventArgs e)
    {
        if (!LicenseChecker.ValidateWithDialog(this))
            return;

        // The incident date comes from the time picker when it is checked, else from fromDate,
        // else stays null.
        DateTime? incidentDate = null;
        if (timePicker != null && timePicker.Checked)
            incidentDate = timePicker.Value;
        else if (fromDate.HasValue)
            incidentDate = fromDate;

        // Passes 0 as the case id when no case is set yet.
        using var importDialog = new FrmCdrImport(callRecordImporter, fallbackFirId > 0 ? fallbackFirId : 0, null, currentFirNo, incidentDate);

        var dialogResult = importDialog.ShowDialog(this);
        var importedDatasetId = importDialog.ImportedDatasetId;
        var importedCaseId = importDialog.ImportedCaseId;
        // Continues when the dialog returned OK, or when a dataset was imported even without OK.
        if (dialogResult != DialogResult.OK && importedDatasetId <= 0)
            return;

        // Adopts the case the dialog imported into, so the lookup below reads that case.
        if (importedCaseId > 0 && importedCaseId != fallbackFirId)
            fallbackFirId = importedCaseId;

        var caseDetails = datasetStore.GetCaseById(fallbackFirId);
        if (caseDetails != null)
        {
            currentFirNo = caseDetails.FirNo;
            defaultPsName = caseDetails.PsName;
            underSection = caseDetails.UnderSection ?? App.UiText.dtb();
            toDate = caseDetails.FirDated;
            // Uses the date part of the incident time, and falls back to the FIR date when there
            // is none.
            fromDate = caseDetails.IncidentDateTime?.Date ?? caseDetails.FirDated;
            incidentDateText = caseDetails.IncidentDateTime.HasValue
                ? DateFormatter.FormatDateTime(caseDetails.IncidentDateTime.Value)
                : App.UiText.dtb();
            SetTextPair(currentFirNo, defaultPsName);
        }

        // importedDatasetId can be 0 or less here when the dialog returned OK without importing.
        await ReloadTreeAsync(importedDatasetId);
    }
}
