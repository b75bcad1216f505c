/*
 * Runs one analysis pass over the call records of the selected datasets when the user asks for it.
 * It first checks the licence and the selections, then marks a run as active, creates a fresh
 * cancellation source and starts progress reporting. Records load once, and each analysis engine
 * processes that same list on a worker thread. The results are collected into one report, stored
 * on analysisTask, applied to the UI, and optionally correlated with the incident. A finally block
 * always clears the running flag, the cancellation source and the progress display, whether the
 * run finishes, is cancelled or fails.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CallAnalysis;
using CallRecords;
using CsvHelper;
using ClosedXML.Excel;
using Newtonsoft.Json;
using CallRecord = CallAnalysis.CallRecord;
using CallRecord2 = CallRecords.CallRecord2;

namespace veldevel.Forms.CDRAnalyzer
{
    public partial class FrmCDRAnalyzer : Form
    {
        // ═══════════════════════════════════════════════════════════
        //  MAIN ANALYSIS FLOW
        // ═══════════════════════════════════════════════════════════

        private async Task RunAnalysisAsync()
        {
            // This check runs before the try block, so the finally cleanup will not run; the flag
            // and progress bar are reset here by hand before returning.
            var loginCheck = LicenseGuard.ValidateLicense(App.UiText.icm());
            if (!loginCheck.Ok)
            {
                isFiltering = false;
                EndProgress();
                ShowWarning(loginCheck.Code);
                return;
            }

            // The filter is built from the panels only on the first run and is reused on later
            // runs.
            if (analysisFilter == null)
            {
                analysisFilter = BuildParameters();
            }
            // Each validation failure returns before isFiltering is set and before the try block,
            // so there is no run state to undo.
            if (analysisFilter.FirId <= 0)
            {
                MessageBox.Show(
                    "Please select an FIR eFIR from the Storage Setup panel before running analysis.",
                    "eFIR Not Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (analysisFilter.DatasetIds == null || analysisFilter.DatasetIds.Count == 0)
            {
                MessageBox.Show(
                    "Please select at least one data set in the Storage Setup panel.",
                    "Data Set Not Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Target numbers and a full date range are required only for a filtered run; a full
            // analysis skips both checks.
            if (!analysisFilter.IsFullAnalysis)
            {
                if (analysisFilter.MobileNumbers == null || analysisFilter.MobileNumbers.Count == 0)
                {
                    MessageBox.Show(
                        "Please enter at least one mobile number in the Filter panel.",
                        "Target Numbers Missing", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (!analysisFilter.StartDate.HasValue || !analysisFilter.EndDate.HasValue)
                {
                    MessageBox.Show(
                        "Please select both start and end dates in the Filter panel.",
                        "Date Range Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // SetParameters runs only while analysisTask is still null, so an existing task object
            // keeps its settings across runs.
            if (analysisTask == null)
            {
                SetParameters(analysisFilter);
            }

            // This guard ignores a second request while a run is active; the flag is set just
            // below and cleared only in the finally block.
            if (isFiltering) return;

            var sw = Stopwatch.StartNew();
            isFiltering = true;

            // Any earlier source is disposed before a new one is made, so each run has its own
            // token.
            cancelSource?.Dispose();
            cancelSource = new CancellationTokenSource();
            var ct = cancelSource.Token;

            // Progress<T> captures the synchronization context at creation; because this runs on
            // the UI thread, ReportProgress is posted back to the UI thread even when it is called
            // from worker code.
            var data = new DataLoadContext { progress = new Progress<ProgressInfo>(ReportProgress), cancellationToken = ct, owner = this };
            SetActionEnabled(false);
            BeginProgress();

            try
            {
                ReportLoadStage(2, "Preparing query…", 0L, 0L);
                var allDatasets = GetSelectedRecords(true);
                var run = new AnalysisRun
                {
                    dataContext = data,
                    records = allDatasets,
                    ranges = allDatasets.Select(d => (d.FirId, d.DatasetId)).ToList()
                };

                // The token passed to Task.Run only prevents a task from starting if it is already
                // cancelled; it does not stop a running query, so cancellation takes effect at the
                // next await or the explicit ThrowIfCancellationRequested calls.
                await Task.Run(run.SaveCdrRecords, ct);

                ReportLoadStage(3, "Counting records…", 0L, 0L);
                long totalRecords = await Task.Run(data.GetRecordCount, ct);

                // With no records, the method shows an empty result and returns from inside the
                // try block, so the finally block still restores the controls.
                if (totalRecords == 0)
                {
                    ShowAnalysisSummary();
                    ResetResults(null);
                    UpdateStatusText(0L);
                    if (statusLabel2 != null)
                        statusLabel2.Text = App.UiText.icx();
                    return;
                }

                ReportLoadStage(8,
                    $"Loading {totalRecords:N0} records…", 0L, totalRecords);

                ct.ThrowIfCancellationRequested();

                // The processed values are rough fractions of the total that only move the bar;
                // for example, 1,000 records report 100 processed at this stage.
                ReportLoadStage(20, "Analysing CDR records…", totalRecords / 10L, totalRecords);

                var summary = await Task.Run(data.LoadSummary, ct);

                ReportLoadStage(35,
                    $"Loaded {totalRecords:N0} records — analysing…", totalRecords / 4L, totalRecords);

                var contacts = await Task.Run(data.LoadSubjectList, ct);

                ReportLoadStage(48, "Computing towers & location density…", totalRecords / 3L, totalRecords);

                var towers = await Task.Run(data.LoadFlaggedList, ct);

                ReportLoadStage(55, "Computing unique-location analysis…", totalRecords / 2L, totalRecords);

                var locationWise = await Task.Run(data.LoadDetailList, ct);

                // ── Calls After Incident Time & New Numbers ──────────────────
                var newContacts = new List<ContactSummary>();
                DateTime? incidentRef = null;

                // Post-incident contacts are computed only when an incident is set; otherwise the
                // list stays empty and incidentRef stays null.
                if (analysisFilter.Incident != null)
                {
                    ReportLoadStage(58, "Analysing calls after incident & detecting new numbers…", totalRecords / 2L, totalRecords);

                    var afterIncidentRecords = await Task.Run(data.LoadCallList, ct);

                    newContacts = afterIncidentRecords ?? new List<ContactSummary>();
                    incidentRef = analysisFilter.Incident.EventDateTime;
                }

                // Multiplying before dividing keeps integer precision; 1,000 records give 1,000 ×
                // 55 / 100 = 550.
                ReportLoadStage(62, "Building timeline and network...", totalRecords * 55L / 100L, totalRecords);

                // TIMELINE ANALYSIS
                secondPageIndex = 0;

                var timeline = await Task.Run(data.LoadTopCalls, ct) ?? new List<CallRecord>();

                ReportLoadStage(70, "Analyzing call patterns...", totalRecords * 65L / 100L, totalRecords);

                var network = await Task.Run(data.LoadFirstCalls, ct) ?? new List<ContactNode>();

                ReportLoadStage(78, "Scanning IMEIs...", totalRecords * 75L / 100L, totalRecords);

                // IMEI ANALYSIS
                var imeiSummary = await Task.Run(data.LoadTowerList, ct);

                var imeiScan = await Task.Run(data.LoadSiteList, ct);

                ReportLoadStage(84, "Analyzing unresolved contacts...", totalRecords * 82L / 100L, totalRecords);

                var unresolvedContacts = await Task.Run(data.LoadCellList, ct);

                var burstActivity = await Task.Run(data.LoadTopTowers, ct);

                // Insights combine the summary and contacts loaded above.
                run.incident = summary;
                run.subjects = contacts;
                var insights = await Task.Run(run.BuildExportBundle, ct);

                var dataQuality = await Task.Run(data.LoadIncident, ct);

                // Column-level validation: detect mismatched field types across rows
                var columnValidation = await Task.Run(data.LoadPersistenceList, ct);

                CrossDatasetFindings multiCdrComparison = null;

                // A cross-dataset comparison needs at least two datasets; with fewer,
                // multiCdrComparison stays null and clears any earlier comparison below.
                var selectedDatasetReferences = GetSelectedRecords(true);
                if (selectedDatasetReferences.Count >= 2)
                {
                    ReportLoadStage(90,
                        "Comparing selected CDR profiles for common contacts...", totalRecords * 88L / 100L, totalRecords);

                    run.records = selectedDatasetReferences;
                    var comparison = new ExportProgressContext
                    {
                        exportContext = run,
                        tupleProgress = new Progress<(int Done, int Total, string Label)>(p =>
                            {
                                // Sub-progress maps into the 90–98 band; Max(1, Total) avoids
                                // dividing by zero and Min caps overshoot. For example, Done 3 of
                                // Total 6 gives 50 × 0.08 = 4, so 94 percent.
                                ReportLoadStage(
                                    90 + (int)(Math.Min(100, p.Done * 100.0 / Math.Max(1, p.Total)) * 0.08),
                                    $"Checking number in each CDR… {p.Done}/{p.Total}",
                                    p.Done, p.Total);
                            })
                    };
                    multiCdrComparison = await Task.Run(comparison.BuildExportBundleWithProgress, ct);
                }

                ReportLoadStage(96, "Rendering results…", totalRecords, totalRecords);

                // This is the last cancellation point; after it, results are committed and the run
                // is no longer treated as cancelled.
                ct.ThrowIfCancellationRequested();

                sw.Stop();

                // Null collection results are replaced with empty lists so grids and tabs can bind
                // without null checks; Summary, Insights and DataQuality are stored as returned.
                currentResult = new AnalysisReport
                {
                    Summary = summary,
                    Contacts = contacts ?? new List<ContactSummary2>(),
                    Towers = towers ?? new List<CellSummary>(),
                    LocationWise = locationWise ?? new List<CellSummary>(),

                    AfterIncidentNewContacts = newContacts ?? new List<ContactSummary>(),
                    AfterIncidentNewContactsReference = incidentRef,

                    ImeiSummary = imeiSummary ?? new List<DeviceSummary>(),
                    ImeiScan = imeiScan ?? new List<ImeiProfile>(),
                    UnresolvedContacts = unresolvedContacts ?? new List<NumberSummary2>(),
                    BurstActivity = burstActivity ?? new List<ActivityWindow>(),
                    Insights = insights,
                    DataQuality = dataQuality,
                    ColumnValidation = columnValidation ?? new List<ColumnValidationResult>()
                };

                // This field keeps a non-null summary for later status and label updates;
                // overrideAnalysis is cleared so this run's result is the one shown.
                callStatistics = summary ?? new NumberSummary();
                this.summary = multiCdrComparison;
                overrideAnalysis = null;

                analysisTask.Result = currentResult;
                analysisTask.Network = network;
                analysisTask.Timeline = timeline;
                analysisTask.MultiCdrComparison = this.summary;
                // The summary's own record total is preferred when it is positive; otherwise the
                // count query's total is used.
                analysisTask.RecordCount = callStatistics.TotalRecords > 0 ? callStatistics.TotalRecords : totalRecords;
                analysisTask.AnalysisDuration = sw.Elapsed;
                analysisTask.AnalysisTimestamp = System.DateTime.Now;

                // 1. UI از تحلیل فعلی ساخته شود
                ApplyResult();

                // 2. همبستگی رخداد روی همان تحلیل فعلی اجرا شود
                if (analysisFilter.Incident != null)
                {
                    // Correlation runs only after ApplyResult has built the UI from this run, and
                    // its result is stored on the task and displayed.
                    ReportLoadStage(98, "Running incident correlation...", totalRecords, totalRecords);

                    alertSettings = await Task.Run(data.LoadIncidentSummary, ct);

                    analysisTask.IncidentCorrelation = alertSettings;
                    ShowAnalysisResults(alertSettings);
                }
                else
                {
                    // Without an incident, the previous correlation is dropped and record tabs 1
                    // to 3 are rebuilt empty, so they do not show stale data.
                    alertSettings = null;
                    analysisTask.IncidentCorrelation = null;
                    reportText.Text = "Incident Correlation";
                    numberGrid.DataSource = null;

                    BuildRecordTab(mainTabs.TabPages[1], new List<CallRecord2>(), -1);
                    BuildRecordTab(mainTabs.TabPages[2], new List<CallRecord2>(), -1);
                    BuildRecordTab(mainTabs.TabPages[3], new List<CallRecord2>(), -1);
                }

                UpdateStatusText(analysisTask.RecordCount);
                UpdateSummaryLabel(analysisTask);
                ClearStale();

                // The final 100 percent report comes after the status and summary labels are
                // updated, so the bar completes last.
                ReportLoadStage(100, App.UiText.ewc(), totalRecords, totalRecords);

                if (statusLabel2 != null)
                    statusLabel2.Text =
                        $"✅  Analysis complete — {analysisTask.RecordCount:N0} records in {analysisTask.AnalysisDuration.TotalSeconds:F1}s";

                   // بعد از ساخت UI و load کردن گریدها
   ShowResultsTab();
            }
            catch (OperationCanceledException)
            {
                // On cancellation, temporary dataset state is cleaned up and the temp-selection
                // flag is cleared; any error here is swallowed so the status message still
                // appears.
                sw.Stop();
                try
                {
                    datasetStore.RunCleanupScript();
                    if (analysisFilter != null)
                        analysisFilter.UseTempSelectedDatasets = false;
                }
                catch { }
                if (statusLabel2 != null)
                    statusLabel2.Text = "⏹️  Analysis cancelled.";
            }
            catch (Exception ex)
            {
                // Any other failure is reported only through the status label, and the finally
                // block still re-enables the controls.
                sw.Stop();
                // Don't show MessageBox directly (can cause BeginInvoke race conditions).
                // Just update the status bar label.
                if (statusLabel2 != null)
                    statusLabel2.Text = $"❌  Analysis error: {ex.Message}";
            }
            finally
            {
                // This cleanup runs after completion, cancellation, error or the zero-record
                // return, so a new run can always start afterwards.
                isFiltering = false;
                cancelSource?.Dispose();
                cancelSource = null;
                EndProgress();
                SetActionEnabled(true);
                ReapplyCurrentLanguage();
            }

            // The local helper captures the load context created above, so every stage
            // report, including those from the comparison callback, goes through the same UI-bound
            // reporter.
            void ReportLoadStage(int percent, string message, long processed, long total)
            {
                data.ReportLoadStage(percent, message, processed, total);
            }
        }
    }
}
