/*
 * Nested helper classes of the analyzer form capture the state that lambdas, background tasks and
 * event handlers need. Almost all of them reach the store and loaders through a shared owner
 * reference and read owner.analysisFilter only when they run, so a change to the filter before the
 * call takes effect. The background-load contexts check their CancellationToken before every store
 * call, which lets a run of steps stop between stages, and they report progress in bands: 10 to 95
 * while processing, 90 to 95 while saving. The other classes build grid rows, flag subjects whose
 * dataset is in a chosen set, page results 500 rows at a time, and route clicks back to the form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CallAnalysis;
using CallRecords;
using Cdr;
using veldevel.Forms.CDRAnalyzer.Controls;
using CallRecord = CallAnalysis.CallRecord;
using CallRecord2 = CallRecords.CallRecord2;

namespace veldevel.Forms.CDRAnalyzer
{
    public partial class FrmCDRAnalyzer : Form
    {
        /// <summary>
        /// Holds a tab and the save dialog used for it, so that a deferred action can write that
        /// tab to a workbook. SavePageToFile reads saveDialog.FileName when it is called, so it
        /// must run after the dialog has produced a path.
        /// </summary>
        private sealed class PageExportState
        {
            public FrmCDRAnalyzer owner;
            public TabPage tabPage;
            public SaveFileDialog saveDialog;

            internal void SavePageToFile()
            {
                owner.ExportTabToWorkbook(tabPage, saveDialog.FileName);
            }
        }

        /// <summary>
        /// Captures a page number and a subject number for later queries. LoadAnalysisRecords
        /// passes 0 as the second argument and pageNumber as the third to GetFilteredCalls,
        /// together with the owner's current filter.
        /// </summary>
        private sealed class AnalysisQueryContext
        {
            public int pageNumber;
            public string subjectNumber;
            public FrmCDRAnalyzer owner;

            internal List<CallRecord2> LoadAnalysisRecords()
            {
                return owner.datasetStore.GetFilteredCalls(owner.analysisFilter, 0, pageNumber, App.UiText.fnz());
            }

            internal string ResolveSubjectName()
            {
                // Returns whatever ReportWriter.SaveTempFile gives for subjectNumber, unchanged.
                return ReportWriter.SaveTempFile(subjectNumber);
            }
        }

        /// <summary>
        /// Captures a section name and two filter strings so that its methods can be handed to LINQ
        /// as a loader and as predicates over DatasetInfo.
        /// </summary>
        private sealed class FilterContext
        {
            public FrmCDRAnalyzer owner;
            public string sectionName;
            public string psNameFilter;
            public string underSectionFilter;

            internal List<DatasetInfo> LoadSectionRecords()
            {
                return owner.datasetStore.GetDatasets(sectionName);
            }

            internal bool MatchesPsName(DatasetInfo dataset)
            {
                // A null PsName is replaced by App.UiText.dtb() before Trim, so Trim never runs on
                // null. Only the dataset side is trimmed. psNameFilter is compared as given,
                // ignoring case.
                return string.Equals((dataset.PsName ?? App.UiText.dtb()).Trim(), psNameFilter, StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesUnderSection(DatasetInfo dataset)
            {
                // The under-section comparison is left entirely to the outer static bsb.
                return MatchesFilterValue(dataset.UnderSection, underSectionFilter);
            }
        }

        /// <summary>
        /// Supplies the FIR id and id list for GetMobileNumbers. The captured overrideId wins only
        /// when it is greater than zero.
        /// </summary>
        private sealed class SectionListContext
        {
            public FrmCDRAnalyzer owner;
            public int overrideId;
            public List<int> idList;

            internal List<string> LoadSectionNames()
            {
                // Zero or a negative overrideId falls back to owner.fallbackFirId. For example,
                // overrideId 0 uses fallbackFirId, while overrideId 12 uses 12.
                return owner.datasetStore.GetMobileNumbers(overrideId > 0 ? overrideId : owner.fallbackFirId, idList);
            }
        }

        private sealed class FirIdFilter
        {
            public int firId;

            /// <summary>
            /// Exact integer equality. Only datasets whose FirId equals the captured firId pass.
            /// </summary>
            internal bool MatchesFirId(DatasetInfo dataset)
            {
                return dataset.FirId == firId;
            }
        }

        /// <summary>
        /// Turns processing steps into ProgressInfo reports for one run. It shares its token and
        /// owner with ProcessingTaskContext, which reads both through its reporter field.
        /// </summary>
        private sealed class ProgressReporter
        {
            public Progress<ProgressInfo> progress;
            public CancellationToken cancellationToken;
            public FrmCDRAnalyzer owner;
            public List<DatasetInfo> records;

            /// <summary>
            /// Report is reached through the IProgress interface because Progress&lt;T&gt;
            /// implements it explicitly. Progress&lt;T&gt; invokes its handler on the
            /// SynchronizationContext captured when it was constructed.
            /// </summary>
            internal void ReportStage(int percent, string stage, long done = 0L, long total = 0L)
            {
                ((IProgress<ProgressInfo>)progress).Report(new ProgressInfo { Percent = percent, Stage = stage, Done = done, Total = total });
            }

            internal void ReportTupleStage((int, int, string) step)
            {
                // Maps step Item1 of Item2 into the range 10 to 90. The 80d makes the division
                // floating point, and the cast truncates afterwards. For example, step 3 of 4
                // gives 10 + 60 = 70, and step 1 of 3 gives 10 + 26 = 36. Math.Max(1, …) keeps a
                // total of 0 from dividing by zero.
                int percent = 10 + (int)(80d * step.Item1 / Math.Max(1, step.Item2));
                // A step count above the total, such as 5 of 4, would give 110. The cap holds it
                // at 95.
                int capped = Math.Min(95, percent);
                // The stage text joins the current step, the total and the step label, with UiText
                // pieces between them.
                string stage = $"{App.UiText.hze()}{step.Item1}{App.UiText.fzs()}{step.Item2}{App.UiText.dvp()}{step.Item3}";
                // Done and Total carry the raw step counts rather than the percentage.
                ReportStage(capped, stage, step.Item1, step.Item2);
            }
        }

        /// <summary>
        /// Runs the two store-side stages of processing on the reporter's token and owner. The
        /// ranges and tupleProgress fields must be set before either method is called.
        /// </summary>
        private sealed class ProcessingTaskContext
        {
            public IEnumerable<(int, int)> ranges;
            public Progress<(int, int, string)> tupleProgress;
            public ProgressReporter reporter;

            internal void RunRangeQuery()
            {
                // Checks cancellation before the call so that a run cancelled earlier does not
                // start reconciling. The token is also passed in, so the store can observe it
                // during the work.
                reporter.cancellationToken.ThrowIfCancellationRequested();
                reporter.owner.datasetStore.ReconcileCaseLinks(reporter.owner.analysisFilter, ranges, reporter.cancellationToken);
            }

            internal CrossDatasetFindings RunProcessing()
            {
                reporter.cancellationToken.ThrowIfCancellationRequested();
                // Passes the reporter's record list and the owner's filter to aef. The tuple
                // progress is handed over through its IProgress interface.
                return reporter.owner.linkAnalyzer.BuildLinkReportCore(reporter.records, reporter.owner.analysisFilter, (IProgress<(int, int, string)>)tupleProgress, reporter.cancellationToken);
            }
        }

        /// <summary>
        /// Wraps one background load. Each Load method first throws if cancellation was requested
        /// and then makes a single call with owner.analysisFilter. A caller can chain these calls,
        /// and a cancel stops the chain at the next step.
        /// </summary>
        private sealed class DataLoadContext
        {
            public Progress<ProgressInfo> progress;
            public CancellationToken cancellationToken;
            public FrmCDRAnalyzer owner;

            /// <summary>
            /// Reports through the explicit IProgress interface, the same way
            /// ProgressReporter.ReportStage does.
            /// </summary>
            internal void ReportLoadStage(int percent, string stage, long done = 0L, long total = 0L)
            {
                ((IProgress<ProgressInfo>)progress).Report(new ProgressInfo { Percent = percent, Stage = stage, Done = done, Total = total });
            }

            internal long GetRecordCount()
            {
                cancellationToken.ThrowIfCancellationRequested();
                return owner.datasetStore.CountFilteredRecords(owner.analysisFilter);
            }

            internal NumberSummary LoadSummary()
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The loader's xv is overloaded. The argument list (filter, token) decides which
                // one runs here.
                return owner.callRecordLoader.GetSummary(owner.analysisFilter, cancellationToken);
            }

            internal List<ContactSummary2> LoadSubjectList()
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The cast gives the null argument a definite parameter type for overload
                // resolution among the xv overloads.
                return owner.callRecordLoader.GetContacts(owner.analysisFilter, 0, (RecordFilter)null, cancellationToken);
            }

            internal List<CellSummary> LoadFlaggedList()
            {
                cancellationToken.ThrowIfCancellationRequested();
                return owner.callRecordLoader.GetTowerUsage(owner.analysisFilter, false, cancellationToken);
            }

            internal List<CellSummary> LoadDetailList()
            {
                cancellationToken.ThrowIfCancellationRequested();
                return owner.callRecordLoader.GetSiteUsage(owner.analysisFilter, cancellationToken);
            }

            internal List<ContactSummary> LoadCallList()
            {
                cancellationToken.ThrowIfCancellationRequested();
                return owner.callRecordLoader.GetContactsAfterIncident(owner.analysisFilter, cancellationToken);
            }

            internal List<CallRecord> LoadTopCalls()
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The literals 500 and 0 are passed through to xv exactly as written.
                return owner.callRecordLoader.GetCallRecords(owner.analysisFilter, 500, cancellationToken, 0);
            }

            internal List<ContactNode> LoadFirstCalls()
            {
                cancellationToken.ThrowIfCancellationRequested();
                // This xv overload takes 1, 0L and two true flags as well as the filter and token.
                return owner.callRecordLoader.GetNumberSummaries(owner.analysisFilter, 1, 0L, true, true, cancellationToken);
            }

            internal List<DeviceSummary> LoadTowerList()
            {
                cancellationToken.ThrowIfCancellationRequested();
                return owner.reportBuilder.LoadImeiRecords(owner.analysisFilter, cancellationToken);
            }

            internal List<ImeiProfile> LoadSiteList()
            {
                cancellationToken.ThrowIfCancellationRequested();
                return owner.reportBuilder.BuildImeiGroups(owner.analysisFilter, cancellationToken);
            }

            internal List<NumberSummary2> LoadCellList()
            {
                cancellationToken.ThrowIfCancellationRequested();
                return owner.reportBuilder.LoadUnresolvedContacts(owner.analysisFilter, cancellationToken);
            }

            internal List<ActivityWindow> LoadTopTowers()
            {
                cancellationToken.ThrowIfCancellationRequested();
                // This yu overload takes the count 15 between the filter and the token.
                return owner.reportBuilder.LoadBurstActivity(owner.analysisFilter, 15, cancellationToken);
            }

            internal DatasetQualityReport LoadIncident()
            {
                cancellationToken.ThrowIfCancellationRequested();
                // ym is given no token, so this step can be cancelled only before it starts, not
                // while it runs.
                return owner.qualityReporter.BuildReport(owner.analysisFilter);
            }

            internal List<ColumnValidationResult> LoadPersistenceList()
            {
                cancellationToken.ThrowIfCancellationRequested();
                return owner.reportBuilder.LoadColumnValidation(owner.analysisFilter, cancellationToken);
            }

            internal IncidentAnalysis LoadIncidentSummary()
            {
                cancellationToken.ThrowIfCancellationRequested();
                // This adn overload takes the filter and token. PagingState calls a different adn
                // overload with dates and paging.
                return owner.incidentAnalyzer.AnalyzeIncident(owner.analysisFilter, cancellationToken);
            }

            /// <summary>
            /// Any exception from RunCleanupScript is caught and dropped, so CloseSession never
            /// throws to its caller.
            /// </summary>
            internal void CloseSession()
            {
                try
                {
                    owner.datasetStore.RunCleanupScript();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Carries the inputs gathered by earlier load steps into the save and bundle stages.
        /// incident and subjects must be filled before BuildExportBundle runs, and dataContext must
        /// be set before any method runs.
        /// </summary>
        private sealed class AnalysisRun
        {
            public IEnumerable<(int, int)> ranges;
            public NumberSummary incident;
            public List<ContactSummary2> subjects;
            public long windowHours;
            public List<DatasetInfo> records;
            public DataLoadContext dataContext;

            internal void SaveCdrRecords()
            {
                dataContext.cancellationToken.ThrowIfCancellationRequested();
                // Follows the same check-then-reconcile order as
                // ProcessingTaskContext.RunRangeQuery, reached through dataContext.
                dataContext.owner.datasetStore.ReconcileCaseLinks(dataContext.owner.analysisFilter, ranges, dataContext.cancellationToken);
            }

            internal ContactScoreReport BuildExportBundle()
            {
                dataContext.cancellationToken.ThrowIfCancellationRequested();
                // This yu overload combines the filter with the incident and subject list loaded
                // earlier.
                return dataContext.owner.reportBuilder.BuildContactInsights(dataContext.owner.analysisFilter, incident, subjects, dataContext.cancellationToken);
            }

            internal void ReportSaveStage((int, int, string) step)
            {
                // Maps save steps into the range 90 to 95. For example, step 1 of 2 gives 90 +
                // (int)2.5 = 92, and step 2 of 2 gives 95. A zero total is guarded by Math.Max as
                // in ReportTupleStage.
                int percent = 90 + (int)(5d * step.Item1 / Math.Max(1, step.Item2));
                // The label suffix is added only when Item3 has visible text. Otherwise only the
                // step and total are shown.
                string stage = !string.IsNullOrWhiteSpace(step.Item3)
                    ? $"{App.UiText.hzf()}{step.Item1}{App.UiText.fzs()}{step.Item2}{App.UiText.dvp()}{step.Item3}"
                    : $"{App.UiText.hzf()}{step.Item1}{App.UiText.fzs()}{step.Item2}";
                // Done and Total are both set to windowHours, not to the step counts, so every
                // report sent from here has Done equal to Total.
                dataContext.ReportLoadStage(Math.Min(95, percent), stage, windowHours, windowHours);
            }
        }

        /// <summary>
        /// Runs the same aef call as ProcessingTaskContext.RunProcessing, but reaches the owner,
        /// token and records through the AnalysisRun held in exportContext.
        /// </summary>
        private sealed class ExportProgressContext
        {
            public Progress<(int, int, string)> tupleProgress;
            public AnalysisRun exportContext;

            internal CrossDatasetFindings BuildExportBundleWithProgress()
            {
                exportContext.dataContext.cancellationToken.ThrowIfCancellationRequested();
                return exportContext.dataContext.owner.linkAnalyzer.BuildLinkReportCore(exportContext.records, exportContext.dataContext.owner.analysisFilter, (IProgress<(int, int, string)>)tupleProgress, exportContext.dataContext.cancellationToken);
            }
        }

        /// <summary>
        /// Builds call-summary rows for one selected node. flag.Number fills the first column of
        /// every row, and each CallPairSummary supplies the rest.
        /// </summary>
        private sealed class EdgeSelectionContext
        {
            public ContactNode flag;

            internal CallSummary2<string, string, int, string, int, int, string, string> MapCallSummaryRow(CallPairSummary pair)
            {
                // Both dates go through DateFormatter.FormatDateTimeOrEmpty. The counts and the
                // formatted duration are copied as they are.
                return new CallSummary2<string, string, int, string, int, int, string, string>(flag.Number, pair.TargetNumber, pair.CallCount, pair.TotalDurationFormatted, pair.IncomingToSource, pair.OutgoingFromSource, DateFormatter.FormatDateTimeOrEmpty(pair.FirstCall), DateFormatter.FormatDateTimeOrEmpty(pair.LastCall));
            }
        }

        /// <summary>
        /// Supplies an (offset, limit) page query that puts searchText in the third argument of
        /// QueryCalls and leaves the other optional arguments null.
        /// </summary>
        private sealed class SearchContext
        {
            public FrmCDRAnalyzer owner;
            public string searchText;

            internal List<CallRecord2> SearchRecords(int offset, int limit)
            {
                return owner.datasetStore.QueryCalls(owner.AnalysisFirId, owner.analysisFilter, searchText, null, null, null, null, null, offset, limit);
            }
        }

        /// <summary>
        /// Builds grid rows for shared devices, contacts and locations. A row's first column is
        /// App.UiText.fzl() when any of its subjects belongs to a dataset in datasetIds, and
        /// App.UiText.dtb() otherwise. Each predicate and selector is created on first use and
        /// stored in its field, so later rows reuse the same delegate. The DelegateCache fields are
        /// static and shared by all instances.
        /// </summary>
        private sealed class SubjectGroupingContext
        {
            public HashSet<int> datasetIds;
            public CrossDatasetFindings analysisContext;
            public Func<DatasetSummary, bool> anySubjectMatch;
            public Func<DatasetSummary, string> subjectNameSelector;
            public Func<SubjectActivity, bool> anyCallerMatch;
            public Func<SubjectActivity, string> callerNameSelector;
            public Func<LocationSubject, bool> anyTowerMatch;
            public Func<LocationSubject, string> towerNameSelector;

            internal bool IsRowInDatasets(DataGridViewRow row)
            {
                // Leaves the row decision to the outer static IsFlaggedRow, using this instance's
                // dataset set and findings.
                return IsFlaggedRow(row, datasetIds, analysisContext);
            }

            internal DeviceSubjectLink<string, string, string, string> BuildDeviceRow(ImeiSharing sharing)
            {
                // Converting the IsInDatasets and LabelOf method groups to Func<DatasetSummary, …>
                // selects the DatasetSummary overloads. Subject names and mobile numbers are each
                // joined with App.UiText.eqz().
                return new DeviceSubjectLink<string, string, string, string>(
                    sharing.Subjects.Any(anySubjectMatch ?? (anySubjectMatch = new Func<DatasetSummary, bool>(IsInDatasets))) ? App.UiText.fzl() : App.UiText.dtb(),
                    sharing.Imei,
                    string.Join(App.UiText.eqz(), sharing.Subjects.Select(subjectNameSelector ?? (subjectNameSelector = new Func<DatasetSummary, string>(LabelOf)))),
                    string.Join(App.UiText.eqz(), sharing.Subjects.Select(DelegateCache.MobileNumberSelector ?? (DelegateCache.MobileNumberSelector = new Func<DatasetSummary, string>(DelegateCache.Shared.MobileNumberOfUsage)))));
            }

            internal bool IsInDatasets(DatasetSummary subject)
            {
                return datasetIds.Contains(subject.DatasetId);
            }

            internal string LabelOf(DatasetSummary subject)
            {
                // PrefixFlagged receives the CDR name, the subject's dataset id and the set, so
                // any marking follows the same dataset-membership rule as the flag column.
                return PrefixFlagged(subject.CdrName, subject.DatasetId, datasetIds);
            }

            internal ContactActivityRecord<string, string, string, int> BuildContactRow(SharedContact contact)
            {
                // The last column sums TotalActivityOf over the contact's subjects. For example,
                // two subjects with activity 3 and 4 give 7.
                return new ContactActivityRecord<string, string, string, int>(
                    contact.Subjects.Any(anyCallerMatch ?? (anyCallerMatch = new Func<SubjectActivity, bool>(IsInDatasets))) ? App.UiText.fzl() : App.UiText.dtb(),
                    contact.Contact,
                    string.Join(App.UiText.eqz(), contact.Subjects.Select(callerNameSelector ?? (callerNameSelector = new Func<SubjectActivity, string>(LabelOf)))),
                    contact.Subjects.Sum(DelegateCache.cap ?? (DelegateCache.cap = new Func<SubjectActivity, int>(DelegateCache.Shared.TotalActivityOf))));
            }

            internal bool IsInDatasets(SubjectActivity subject)
            {
                return datasetIds.Contains(subject.DatasetId);
            }

            internal string LabelOf(SubjectActivity subject)
            {
                return PrefixFlagged(subject.SubjectLabel, subject.DatasetId, datasetIds);
            }

            internal CellSiteRecord<string, string, string, double?, double?, string, DateTime, DateTime> BuildLocationRow(SharedLocation location)
            {
                return new CellSiteRecord<string, string, string, double?, double?, string, DateTime, DateTime>(
                    location.Subjects.Any(anyTowerMatch ?? (anyTowerMatch = new Func<LocationSubject, bool>(IsInDatasets))) ? App.UiText.fzl() : App.UiText.dtb(),
                    location.SiteId,
                    location.CellId,
                    location.Latitude,
                    location.Longitude,
                    string.Join(App.UiText.eqz(), location.Subjects.Select(towerNameSelector ?? (towerNameSelector = new Func<LocationSubject, string>(LabelOf)))),
                    location.FirstSeen,
                    location.LastSeen);
            }

            internal bool IsInDatasets(LocationSubject subject)
            {
                return datasetIds.Contains(subject.DatasetId);
            }

            internal string LabelOf(LocationSubject subject)
            {
                // Adds the subject's activity count, wrapped in UiText pieces, to its label before
                // the flag prefix is applied.
                string label = $"{subject.SubjectLabel}{App.UiText.ftp()}{subject.ActivityCount}{App.UiText.efo()}";
                return PrefixFlagged(label, subject.DatasetId, datasetIds);
            }
        }

        /// <summary>
        /// Builds the same three row kinds as SubjectGroupingContext, plus case-number columns.
        /// Those columns apply Distinct before joining, so subjects from one case give a single
        /// entry; for example, FIR values A, A and B are joined as A and B. Distinct uses default
        /// string equality, which is case-sensitive.
        /// </summary>
        private sealed class SubjectGroupingWithDistinct
        {
            public HashSet<int> datasetIds;
            public CrossDatasetFindings analysisContext;
            /// <summary>
            /// ResolveFirNumber uses this map to fill in a case number when the subject has none. A
            /// dataset missing from the map yields App.UiText.eiv().
            /// </summary>
            public Dictionary<int, DatasetInfo> recordsById;
            public Func<DatasetSummary, bool> anySubjectMatch;
            public Func<DatasetSummary, string> subjectNameSelector;
            public Func<DatasetSummary, string> firNumberSelector;
            public Func<SubjectActivity, bool> anyCallerMatch;
            public Func<SubjectActivity, string> callerNameSelector;
            public Func<LocationSubject, bool> anyTowerMatch;
            public Func<LocationSubject, string> towerNameSelector;

            internal bool IsRowInDatasetsDistinct(DataGridViewRow row)
            {
                return IsFlaggedRow(row, datasetIds, analysisContext);
            }

            internal CaseDeviceRecord<string, string, string, string, string> BuildDeviceRow(ImeiSharing sharing)
            {
                return new CaseDeviceRecord<string, string, string, string, string>(
                    sharing.Subjects.Any(anySubjectMatch ?? (anySubjectMatch = new Func<DatasetSummary, bool>(IsInDatasets))) ? App.UiText.fzl() : App.UiText.dtb(),
                    sharing.Imei,
                    string.Join(App.UiText.eqz(), sharing.Subjects.Select(subjectNameSelector ?? (subjectNameSelector = new Func<DatasetSummary, string>(LabelOf)))),
                    string.Join(App.UiText.eqz(), sharing.Subjects.Select(DelegateCache.MobileNumberKey ?? (DelegateCache.MobileNumberKey = new Func<DatasetSummary, string>(DelegateCache.Shared.MobileNumberKeyOf)))),
                    string.Join(App.UiText.eqz(), sharing.Subjects.Select(firNumberSelector ?? (firNumberSelector = new Func<DatasetSummary, string>(ResolveFirNumber))).Distinct()));
            }

            internal bool IsInDatasets(DatasetSummary subject)
            {
                return datasetIds.Contains(subject.DatasetId);
            }

            internal string LabelOf(DatasetSummary subject)
            {
                return PrefixFlagged(subject.CdrName, subject.DatasetId, datasetIds);
            }

            /// <summary>
            /// Falls back in this order: the subject's own FirNo, then App.UiText.eiv() if the
            /// dataset id is not in recordsById, then the dataset's FirNo, then App.UiText.hzg()
            /// followed by the dataset's FirId. Null and empty are treated alike at each step. For
            /// example, an empty subject FirNo with a found dataset that has an empty FirNo and
            /// FirId 42 gives hzg() followed by "42".
            /// </summary>
            internal string ResolveFirNumber(DatasetSummary subject)
            {
                if (!string.IsNullOrEmpty(subject.FirNo))
                {
                    return subject.FirNo;
                }
                DatasetInfo dataset;
                if (!recordsById.TryGetValue(subject.DatasetId, out dataset))
                {
                    return App.UiText.eiv();
                }
                if (!string.IsNullOrEmpty(dataset.FirNo))
                {
                    return dataset.FirNo;
                }
                return App.UiText.hzg() + dataset.FirId.ToString();
            }

            internal CaseContactRecord<string, string, string, string, int> BuildContactRow(SharedContact contact)
            {
                return new CaseContactRecord<string, string, string, string, int>(
                    contact.Subjects.Any(anyCallerMatch ?? (anyCallerMatch = new Func<SubjectActivity, bool>(IsInDatasets))) ? App.UiText.fzl() : App.UiText.dtb(),
                    contact.Contact,
                    string.Join(App.UiText.eqz(), contact.Subjects.Select(callerNameSelector ?? (callerNameSelector = new Func<SubjectActivity, string>(LabelOf)))),
                    string.Join(App.UiText.eqz(), contact.Subjects.Select(DelegateCache.FirNoKeySelector ?? (DelegateCache.FirNoKeySelector = new Func<SubjectActivity, string>(DelegateCache.Shared.FirNoOrDefault))).Distinct()),
                    contact.Subjects.Sum(DelegateCache.TotalActivityKey ?? (DelegateCache.TotalActivityKey = new Func<SubjectActivity, int>(DelegateCache.Shared.TotalActivityKeyOf))));
            }

            internal bool IsInDatasets(SubjectActivity subject)
            {
                return datasetIds.Contains(subject.DatasetId);
            }

            internal string LabelOf(SubjectActivity subject)
            {
                return PrefixFlagged(subject.SubjectLabel, subject.DatasetId, datasetIds);
            }

            internal SiteSighting<string, string, string, double?, double?, string, string, DateTime, DateTime> BuildLocationRow(SharedLocation location)
            {
                // Location rows add a distinct case-number column between the subject names and
                // the first and last sightings.
                return new SiteSighting<string, string, string, double?, double?, string, string, DateTime, DateTime>(
                    location.Subjects.Any(anyTowerMatch ?? (anyTowerMatch = new Func<LocationSubject, bool>(IsInDatasets))) ? App.UiText.fzl() : App.UiText.dtb(),
                    location.SiteId,
                    location.CellId,
                    location.Latitude,
                    location.Longitude,
                    string.Join(App.UiText.eqz(), location.Subjects.Select(towerNameSelector ?? (towerNameSelector = new Func<LocationSubject, string>(LabelOf)))),
                    string.Join(App.UiText.eqz(), location.Subjects.Select(DelegateCache.FirSummaryNoSelector ?? (DelegateCache.FirSummaryNoSelector = new Func<LocationSubject, string>(DelegateCache.Shared.FirNoOrDefaultSummary))).Distinct()),
                    location.FirstSeen,
                    location.LastSeen);
            }

            internal bool IsInDatasets(LocationSubject subject)
            {
                return datasetIds.Contains(subject.DatasetId);
            }

            internal string LabelOf(LocationSubject subject)
            {
                string label = $"{subject.SubjectLabel}{App.UiText.ftp()}{subject.ActivityCount}{App.UiText.efo()}";
                return PrefixFlagged(label, subject.DatasetId, datasetIds);
            }
        }

        /// <summary>
        /// A subject passes only if its dataset is in datasetIds and either its CDR name matches
        /// SubjectA or SubjectB, or its mobile number matches MobileA or MobileB, ignoring case.
        /// string.Equals treats two nulls as equal, so a subject with a null name matches a contact
        /// whose SubjectA is null.
        /// </summary>
        private sealed class FlaggedSubjectFilter
        {
            public HashSet<int> datasetIds;
            public DirectContact subjectInfo;

            internal bool MatchesSubjectOrMobile(DatasetSummary subject)
            {
                return datasetIds.Contains(subject.DatasetId)
                    && (string.Equals(subject.CdrName, subjectInfo.SubjectA, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(subject.CdrName, subjectInfo.SubjectB, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(subject.MobileNumber, subjectInfo.MobileA, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(subject.MobileNumber, subjectInfo.MobileB, StringComparison.OrdinalIgnoreCase));
            }
        }

        private sealed class TabNameMatcher
        {
            public string tabName;

            internal bool MatchesTabName(TabPage page)
            {
                // The == operator on strings is ordinal and case-sensitive.
                return page.Name == tabName;
            }
        }

        /// <summary>
        /// Binds a chart mode to two click handlers. Enable calls ShowChartViewer with false and
        /// Disable calls it with true, both using the captured mode.
        /// </summary>
        private sealed class ToggleHandlers
        {
            public int mode;
            public FrmCDRAnalyzer owner;

            internal void OnEnableClicked(object sender, EventArgs e)
            {
                owner.ShowChartViewer(mode, false);
            }

            internal void OnDisableClicked(object sender, EventArgs e)
            {
                owner.ShowChartViewer(mode, true);
            }
        }

        private sealed class ChartRefreshHandler
        {
            public FrmCDRAnalyzer owner;
            public FrmCdrChartViewer chartViewer;

            internal void OnChartRefresh(object sender, EventArgs e)
            {
                // BeginInvoke queues Print to run on the thread that owns the form's handle and
                // returns at once. Print therefore runs after the current handler finishes, and
                // the form needs a created handle for the call to work.
                owner.BeginInvoke(new Action(chartViewer.Print));
            }
        }

        private sealed class IncidentSummaryBuilder
        {
            public IncidentAnalysis incident;

            /// <summary>
            /// Builds one summary row per number, pairing the captured incident's name and time
            /// with that number's before, during and after counts.
            /// </summary>
            internal IncidentSummary<string, string, DateTime, string, int, int, int, int, int, int, int, int, int, string, string, string, string, string> BuildIncidentSummary(NumberActivityWindow window)
            {
                string mobileNumber = window.MobileNumber;
                string eventName = incident.Incident.EventName;
                DateTime eventTime = incident.Incident.EventDateTime;
                // The window text formats the before and after spans in total hours with the
                // format App.UiText.gjw(). For example, spans of 2 hours and 1.5 hours contribute
                // 2 and 1.5 in that format.
                string windowText = $"{window.AnalysisWindowBefore.TotalHours.ToString(App.UiText.gjw())}{App.UiText.hzh()}{window.AnalysisWindowAfter.TotalHours.ToString(App.UiText.gjw())}{App.UiText.hzi()}";
                return new IncidentSummary<string, string, DateTime, string, int, int, int, int, int, int, int, int, int, string, string, string, string, string>(
                    mobileNumber, eventName, eventTime, windowText,
                    window.BeforeRecords, window.DuringRecords, window.AfterRecords,
                    window.BeforeCalls, window.DuringCalls, window.AfterCalls,
                    window.BeforeSms, window.DuringSms, window.AfterSms,
                    window.BeforeTower?.CellId ?? App.UiText.eiv(),
                    window.DuringTower?.CellId ?? App.UiText.eiv(),
                    window.AfterTower?.CellId ?? App.UiText.eiv(),
                    window.DuringDurationFormatted,
                    window.PersistenceSummary);
            }
        }

        /// <summary>
        /// Pages a date-bounded record list 500 rows at a time into one grid. pageIndex is
        /// zero-based and changes only through the Previous and Next handlers, each of which
        /// refreshes the page.
        /// </summary>
        private sealed class PagingState
        {
            public FrmCDRAnalyzer owner;
            public DateTime fromDate;
            public DateTime toDate;
            public int pageIndex;
            public DataGridView grid;
            public Button previousButton;
            public Button nextButton;
            public int totalPages;
            public Label pageLabel;
            public string title;

            internal void RefreshPage()
            {
                // The offset is pageIndex * 500; for example, index 2 starts at row 1000. A null
                // result becomes an empty list, so the binding and Count below always see a list.
                List<CallRecord2> page = owner.incidentAnalyzer.FindCallRecords(owner.analysisFilter, fromDate, toDate, pageIndex * 500, 500) ?? new List<CallRecord2>();
                grid.DataSource = null;
                grid.DataSource = page;
                // Styling runs after the new list is bound, so it applies to the grid as rebound
                // with this page.
                owner.StyleGrid(grid);
                previousButton.Enabled = pageIndex > 0;
                // Next stays enabled whenever the page is full. If the data ends exactly on a
                // 500-row boundary, the following request returns zero rows.
                nextButton.Enabled = page.Count >= 500;
                // When totalPages is zero or less, the page total is left out of the label.
                string totalText = totalPages <= 0
                    ? App.UiText.dtb()
                    : $"{App.UiText.ern()}{totalPages.ToString(App.UiText.eij())}";
                // The label shows a one-based page number, so index 0 is displayed as 1.
                pageLabel.Text = $"{title}{App.UiText.hzj()}{pageIndex + 1}{App.UiText.fsq()}{page.Count.ToString(App.UiText.eij())}{totalText}{App.UiText.hzk()}";
            }

            internal void OnPreviousPageClicked(object sender, EventArgs e)
            {
                if (pageIndex > 0)
                {
                    pageIndex--;
                    RefreshPage();
                }
            }

            internal void OnNextPageClicked(object sender, EventArgs e)
            {
                // No upper bound is checked here. Moving forward depends on nextButton.Enabled,
                // which RefreshPage sets.
                pageIndex++;
                RefreshPage();
            }

            internal void OnRecordCellClicked(object sender, DataGridViewCellEventArgs e)
            {
                owner.OpenRecordDetail(e, grid);
            }
        }

        private sealed class CellClickHandler
        {
            public FrmCDRAnalyzer owner;
            public DataGridView grid;

            internal void OnCellClicked(object sender, DataGridViewCellEventArgs e)
            {
                owner.OpenRecordDetail(e, grid);
            }
        }

        /// <summary>
        /// Supplies (offset, limit) page queries keyed on the selected node's Value. The methods
        /// differ only in which QueryCalls argument receives that value. CloneFilterBase is called
        /// on every page request rather than once.
        /// </summary>
        private sealed class FilterQueryFactory
        {
            public FrmCDRAnalyzer owner;
            public ContactGraphPanel.NodeSelectedArgs filterControl;

            internal List<CallRecord2> QueryByFilter(int offset, int limit)
            {
                return owner.datasetStore.QueryCalls(owner.AnalysisFirId, owner.CloneFilterBase(), null, null, null, filterControl.Value, null, null, offset, limit);
            }

            internal List<CallRecord2> QueryByFilterValue(int offset, int limit)
            {
                return owner.datasetStore.QueryCalls(owner.AnalysisFirId, owner.CloneFilterBase(), filterControl.Value, null, null, null, null, null, offset, limit);
            }

            internal bool MatchesSiteFilter(SharedLocation location)
            {
                // A blank SiteId falls back to CellId, so a location with no site still matches on
                // its cell id.
                return string.Equals(location.SiteOrCellId, filterControl.Value, StringComparison.OrdinalIgnoreCase);
            }

            internal List<CallRecord2> QueryBySiteFilter(int offset, int limit)
            {
                return owner.datasetStore.QueryCalls(owner.AnalysisFirId, owner.CloneFilterBase(), null, null, filterControl.Value, null, null, null, offset, limit);
            }
        }

        /// <summary>
        /// Reaches the owner through filterFactory, so filterFactory must be set before either
        /// query runs. datasetId is used both as a predicate value and for CloneFilterForDataset.
        /// </summary>
        private sealed class CellQueryContext
        {
            public int datasetId;
            public SharedLocation cellInfo;
            public FilterQueryFactory filterFactory;

            internal bool MatchesDataset(DatasetSummary subject)
            {
                return subject.DatasetId == datasetId;
            }

            internal List<CallRecord2> QueryDatasetRecords(int offset, int limit)
            {
                FrmCDRAnalyzer owner = filterFactory.owner;
                return owner.datasetStore.QueryCalls(owner.AnalysisFirId, owner.CloneFilterForDataset(datasetId), null, null, null, null, null, null, offset, limit);
            }

            internal List<CallRecord2> QueryByCellAndSite(int offset, int limit)
            {
                FrmCDRAnalyzer owner = filterFactory.owner;
                // Both the cell id and the site id of the captured location are passed, in
                // separate argument positions.
                return owner.datasetStore.QueryCalls(owner.AnalysisFirId, owner.CloneFilterBase(), null, cellInfo.CellId, cellInfo.SiteId, null, null, null, offset, limit);
            }
        }

        private sealed class DateRangeQuery
        {
            public FrmCDRAnalyzer owner;
            public string datasetKey;
            public DateTime? fromDate;
            public DateTime? toDate;

            internal List<CallRecord2> QueryDateRange(int offset, int limit)
            {
                // Uses owner.analysisFilter directly rather than a cloned filter. Null dates are
                // passed through as null.
                return owner.datasetStore.QueryCalls(owner.AnalysisFirId, owner.analysisFilter, datasetKey, null, null, null, fromDate, toDate, offset, limit);
            }
        }

        private sealed partial class CallerRecordQuery
        {
            public FrmCDRAnalyzer Owner;
            public string CallerNumber;
            public string CalleeNumber;
        }
    }
}
