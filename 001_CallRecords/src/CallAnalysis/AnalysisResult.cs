/*
 * Bundles the parameters of one analysis run with its report, cross-dataset and incident findings,
 * contact network and call timeline. It also keeps the run's timing and record count. HasResult
 * depends only on the report being present.
 */
using System;
using System.Collections.Generic;

namespace CallAnalysis
{
    public class AnalysisResult
    {
        public AnalysisParameters Parameters { get; set; }
        public AnalysisReport Result { get; set; }
        public CrossDatasetFindings MultiCdrComparison { get; set; }
        public IncidentAnalysis IncidentCorrelation { get; set; }
        public List<ContactNode> Network { get; set; } = new List<ContactNode>();
        public List<CallRecord> Timeline { get; set; } = new List<CallRecord>();
        public DateTime AnalysisTimestamp { get; set; }
        public long RecordCount { get; set; }
        public TimeSpan AnalysisDuration { get; set; }
        public bool HasResult => Result != null;

        /// <summary>
        /// A null Parameters gives the targeted label, not the full one.
        /// </summary>
        public string AnalysisModeLabel => Parameters?.IsFullAnalysis == true ? App.UiText.AnalysisModeFull : App.UiText.AnalysisModeTargeted;
        public bool IsStale { get; set; }
    }
}
