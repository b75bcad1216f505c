/*
 * Drives the analyzer from chosen inputs to shown results. The dataset tree and section dropdown
 * are rebuilt from the loaded dataset records. Ticked datasets, the dates, the incident window and
 * the filters are validated and gathered into one AnalysisParameters set. A finished
 * AnalysisResult kept in analysisTask is rendered across the summary, contacts, towers, timeline
 * and link views. Each input change runs OnResultChanged, which rebuilds parameters from the live
 * controls and compares them with the cached set to mark results stale or current. isLoading2
 * silences that check while lists are refilled, and isBusy2 doubles as the stale marker that the
 * summary line reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CallAnalysis;
using CallRecords;
using UiText = App.UiText;
using CallRecord = CallAnalysis.CallRecord;

namespace veldevel.Forms.CDRAnalyzer
{
    /// <summary>
    /// Dataset sidebar selection, parameter assembly, analysis execution, rendering, status bar, and the
    /// toolbar layout of the analyzer form.
    /// </summary>
    public partial class FrmCDRAnalyzer
    {
        private Font? favoriteNodeFont;
        /// <summary>Fills the section filter dropdown with the sections of the given datasets and restores the requested selection.</summary>
        private void PopulateDatasetCombo(List<DatasetInfo> datasets, string? selectedSection)
        {
            if (datasetComboBox == null) { return; }

            // The set ignores case, so "ipc 302" and "IPC 302" end up as one dropdown entry. A
            // null dataset list gives a dropdown holding only the all-sections item.
            var sections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var dataset in datasets ?? new List<DatasetInfo>())
            {
                var section = (dataset.UnderSection ?? UiText.Empty()).Trim();
                if (section.Length == 0) { continue; }
                sections.Add(section);
                // Each section is offered whole, as each part split on comma, slash, semicolon or
                // pipe, and as that part's digits alone. For example, "IPC 302/34" adds "IPC
                // 302/34", "IPC 302", "302" and "34", and the repeated "34" is dropped by the set.
                foreach (var part in section.Split(new[] { ',', '/', ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var trimmed = part.Trim();
                    if (trimmed.Length == 0) { continue; }
                    sections.Add(trimmed);
                    var digits = new string(trimmed.Where(Char.IsDigit).ToArray());
                    if (digits.Length > 0) { sections.Add(digits); }
                }
            }

            var ordered = sections.OrderBy(text => text, StringComparer.OrdinalIgnoreCase).ToList();
            // Raised so that OnResultChanged and other handlers that check isLoading2 ignore the
            // SelectedIndex change below. The finally block clears it even if filling the list
            // throws.
            isLoading2 = true;

            try
            {
                datasetComboBox.BeginUpdate();
                datasetComboBox.Items.Clear();
                datasetComboBox.Items.Add(UiText.AllSectionsItem());
                foreach (var item in ordered) { datasetComboBox.Items.Add(item); }
                var selectedIndex = 0;
                if (!string.IsNullOrWhiteSpace(selectedSection))
                {
                    // The search starts at 1 because index 0 is always the all-sections item. A
                    // blank or unmatched selectedSection leaves index 0 selected.
                    for (var index = 1; index < datasetComboBox.Items.Count; index++)
                    {
                        if (string.Equals(datasetComboBox.Items[index].ToString(), selectedSection, StringComparison.OrdinalIgnoreCase))
                        {
                            selectedIndex = index;
                            break;
                        }
                    }
                }
                datasetComboBox.SelectedIndex = selectedIndex;
            }
            finally
            {
                datasetComboBox.EndUpdate();
                isLoading2 = false;
            }
        }

        /// <summary>
        /// Builds the left dataset list grouped by FIR, one entry per dataset. A pending or default dataset id
        /// is checked; otherwise, when <paramref name="checkedIds" /> is supplied, those dataset ids are restored as checked.
        /// </summary>
        private void RebuildTree(HashSet<int>? checkedIds = null)
        {
            if (cellTree == null) { return; }

            // Keeps change handlers quiet while nodes are cleared and re-added, and is cleared
            // again before the follow-up refresh calls at the end.
            isLoading2 = true;
            cellTree.BeginUpdate();
            cellTree.Nodes.Clear();

            // A pending id wins over the default id. When either has a value, only that one
            // dataset is ticked and checkedIds is ignored entirely.
            var focusId = pendingDatasetId ?? defaultDatasetId;

            // FIR groups are ordered newest first by their latest import date. Ties fall to the
            // highest dataset id in the group, then to the highest FIR id.
            foreach (IGrouping<int, DatasetInfo> firGroup in records.GroupBy(record => record.FirId).OrderByDescending(grp => grp.Max(record => record.ImportDate)).ThenByDescending(grp => grp.Max(record => record.DatasetId)).ThenByDescending(grp => grp.Key))
            {
                // The group caption and the FIR tag come from the most recently imported dataset,
                // chosen by the same ordering used for the child nodes.
                var latest = firGroup.OrderByDescending(record => record.ImportDate).ThenByDescending(record => record.DatasetId).First();
                var caption = String.IsNullOrWhiteSpace(latest.FirNo) ? UiText.FirIdCaption() + latest.FirId : UiText.FirNoCaption() + latest.FirNo.Trim();
                if (!String.IsNullOrWhiteSpace(latest.PsName)) { caption += UiText.PsNameSeparator() + latest.PsName.Trim(); }
                if (!String.IsNullOrWhiteSpace(latest.UnderSection)) { caption += UiText.SectionSeparator() + latest.UnderSection.Trim(); }

                var firNode = new TreeNode(caption) { Tag = new FirRecord() { FirId = latest.FirId, FirNo = latest.FirNo, PsName = latest.PsName }, ToolTipText = caption };
                foreach (var dataset in firGroup.OrderByDescending(record => record.ImportDate).ThenByDescending(record => record.DatasetId))
                {
                    var datasetNode = new TreeNode(dataset.ListCaption)
                    {
                        Tag = dataset,
                        ForeColor = dataset.IsFavorite ? Color.DarkGoldenrod : cellTree.ForeColor,
                        NodeFont = dataset.IsFavorite ? (favoriteNodeFont ??= new Font(cellTree.Font, FontStyle.Bold)) : null,
                        ToolTipText = dataset.ListCaption + UiText.CaptionSeparator() + dataset.FavoriteGlyph + UiText.LineSeparator() + (dataset.IsFavorite ? UiText.FavoriteMark() : UiText.Empty()) + UiText.ProfileCaption() + (String.IsNullOrWhiteSpace(dataset.ProfileName) ? UiText.NotAvailable() : dataset.ProfileName) + UiText.LineSeparator() + UiText.FirNoLine() + dataset.FirNo + UiText.RecordCountCaption() + dataset.RecordCount.ToString(UiText.CountFormat()) + UiText.ImportedCaption() + DateFormatter.FormatDateTime(dataset.ImportDate) + UiText.LineSeparator() + UiText.TickHint()
                    };
                    // State image 1 marks a ticked node, and GetSelectedRecords reads that same
                    // index. Without a focus id, a null or empty checkedIds leaves every node
                    // unticked.
                    var isChecked = focusId.HasValue ? dataset.DatasetId == focusId.Value : checkedIds != null && checkedIds.Count > 0 && checkedIds.Contains(dataset.DatasetId);
                    SetNodeState(datasetNode, isChecked ? 1 : 0);
                    firNode.Nodes.Add(datasetNode);
                }

                // Called after all children are added, so the FIR node's state can reflect its
                // finished child list.
                UpdateGroupState(firNode);
                firNode.Expand();
                cellTree.Nodes.Add(firNode);
            }

            cellTree.ShowNodeToolTips = true;
            cellTree.EndUpdate();
            isLoading2 = false;

            // The pending id is used once: clearing it means the next rebuild falls back to the
            // default id or to checkedIds.
            if (focusId.HasValue) { pendingDatasetId = null; }

            UpdateSelectAllState();
            ApplyTreeColors();
            ClearOwnerDisplay();
            UpdateRecordCountLabel();
        }

        /// <summary>Collects the analyzable dataset entries the user has ticked, falling back to the focused one.</summary>
        private List<DatasetInfo> GetSelectedRecords(bool checkedOnly = false)
        {
            var selected = new List<DatasetInfo>();
            if (cellTree == null) { return selected; }

            // Only second-level nodes count, and only when their Tag is a DatasetInfo. FIR nodes
            // are never returned themselves.
            foreach (TreeNode firNode in cellTree.Nodes)
            {
                foreach (TreeNode datasetNode in firNode.Nodes)
                {
                    if (datasetNode.StateImageIndex == 1 && datasetNode.Tag is DatasetInfo dataset) { selected.Add(dataset); }
                }
            }

            // When nothing is ticked and checkedOnly is false, the dataset of the highlighted node
            // is returned instead. Validation and parameter building pass true, so they see ticked
            // nodes only.
            if (!checkedOnly && selected.Count == 0 && GetDatasetOfNode(cellTree?.SelectedNode) is { } focused) { selected.Add(focused); }
            return selected;
        }

        // ------------------------------------------------------------------
        // Mobile scope
        // ------------------------------------------------------------------

        /// <summary>Loads the mobile numbers of the selected datasets.</summary>
        private void LoadMobileNumbers(List<DatasetInfo> datasets)
        {
            // Empty or null input resets the field to an empty list, which ValidateInputs then
            // reports as having no mobile numbers.
            if (datasets == null || datasets.Count == 0) { mobileNumbers = new List<string>(); return; }
            var datasetIds = datasets.Select(item => item.DatasetId).ToList();
            // A single dataset supplies its own FIR id. Several datasets, or an id of zero or
            // less, fall back to fallbackFirId.
            var firId = datasets.Count == 1 ? datasets[0].FirId : fallbackFirId;
            // The result is kept in the mobileNumbers field, and BuildParameters copies whatever
            // was stored here last.
            mobileNumbers = datasetStore.GetMobileNumbers(firId > 0 ? firId : fallbackFirId, datasetIds);
        }

        /// <summary>Validates the dataset selection, the mobile numbers and the date range before an analysis.</summary>
        private bool ValidateInputs(out string? error)
        {
            error = null;

            var selected = GetSelectedRecords(true);
            if (selected.Count == 0) { error = UiText.NoDatasetSelected(); return false; }

            // Loads the numbers as a side effect, so a validated selection leaves mobileNumbers in
            // step with the ticked datasets.
            LoadMobileNumbers(selected);
            if (mobileNumbers == null || mobileNumbers.Count == 0) { error = UiText.NoMobileNumbers(); return false; }

            // Both date pickers must be checked unless full analysis is on. The order check below
            // only runs when both are checked.
            if (!fromPicker.Checked || !toPicker.Checked)
            {
                if (!IsFullAnalysisChecked()) { error = UiText.DatesRequired(); return false; }
            }
            if (fromPicker.Checked && toPicker.Checked)
            {
                // Compares calendar dates only, so a From later on the same day as To still
                // passes.
                if (fromPicker.Value.Date > toPicker.Value.Date) { error = UiText.FromAfterTo(); return false; }
            }

            if (!ValidateDatePicker(out var pickerError, false))
            {
                error = pickerError;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns <see langword="true" /> when the count is below 500, or when the user confirms they want to
        /// continue with the larger set.
        /// </summary>
        private bool ConfirmLargeRecordCount(int count)
        {
            // Counts below 500 pass without a prompt, for example 499. A count of 500 or more asks
            // the user, and any answer other than Yes returns false.
            if (count < 500) { return true; }
            var message = UiText.LargeResultPrefix() + count.ToString(UiText.CountFormat()) + UiText.LargeResultSuffix();
            return MessageBox.Show(
                message + UiText.LargeResultQuestion(),
                UiText.ConfirmTitle(),
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        /// <summary>
        /// Builds the parameter set off the checked dataset entries and this form's own mobile scope, dates,
        /// incident window and filters.
        /// </summary>
        private AnalysisParameters BuildParameters()
        {
            var selected = GetSelectedRecords(true);
            // Distinct FIR ids decide the metadata. With one FIR, the first ticked dataset
            // supplies the FIR number, ACC name and PS name. With several, the distinct non-blank
            // FIR numbers are joined. With none, the defaults stay.
            var firIds = selected.Select(item => item.FirId).Distinct().ToList();

            var firId = fallbackFirId;
            var firNo = currentFirNo;
            var accName = defaultAccName;
            var psName = defaultPsName;
            if (firIds.Count == 1)
            {
                firId = firIds[0];
                var first = selected[0];
                firNo = first.FirNo ?? currentFirNo;
                accName = String.IsNullOrWhiteSpace(first.AccName) ? defaultAccName : first.AccName;
                psName = first.PsName ?? defaultPsName;
            }
            else if (firIds.Count > 1)
            {
                firNo = String.Join(UiText.ListSeparator(), selected.Select(item => item.FirNo).Where(text => !String.IsNullOrWhiteSpace(text)).Distinct());
            }

            var parameters = new AnalysisParameters { FirId = firId, FirNo = firNo, AccName = accName, PsName = psName };

            // Ids and names follow the tree order of ticked nodes, and IsSameAsCurrent compares
            // these lists in that order.
            foreach (var dataset in selected)
            {
                parameters.DatasetIds.Add(dataset.DatasetId);
                parameters.DatasetNames.Add(string.IsNullOrWhiteSpace(dataset.CdrName) ? dataset.DisplayName : dataset.CdrName);
            }
            if (mobileNumbers != null) { parameters.MobileNumbers.AddRange(mobileNumbers); }

            parameters.StartDate = fromPicker.Value;
            var endDate = toPicker.Value;
            // A To value at exactly midnight is pushed to 23:59:59 of that same day, so the whole
            // chosen day is included. Any other time is kept as picked.
            if (endDate.TimeOfDay == TimeSpan.Zero) { endDate = endDate.Date.AddDays(1).AddSeconds(-1); }
            parameters.EndDate = endDate;

            var incidentDate = GetPickerDate();
            // The incident and its before and after windows are set only when the incident picker
            // yields a date. Otherwise Incident keeps whatever default the parameter type gives
            // it.
            if (incidentDate.HasValue)
            {
                parameters.Incident = new IncidentEvent { FirId = firId, EventName = UiText.IncidentName(), EventDateTime = incidentDate.Value };
                parameters.IncidentWindowBefore = ParseTimeWindow(beforeWindowCombo.SelectedItem?.ToString());
                parameters.IncidentWindowAfter = ParseTimeWindow(afterWindowCombo.SelectedItem?.ToString());
            }

            if (imeiTextBox is { } imeiBox && !String.IsNullOrWhiteSpace(imeiBox.Text)) { parameters.ImeiFilter = imeiBox.Text.Trim(); }
            if (contactSearchBox is { } contactBox && !String.IsNullOrWhiteSpace(contactBox.Text)) { parameters.ContactSearch = contactBox.Text.Trim(); }

            parameters.IsFullAnalysis = IsFullAnalysisChecked();
            // Full analysis drops the date range and both text filters but keeps the dataset,
            // mobile and incident settings.
            if (parameters.IsFullAnalysis)
            {
                parameters.StartDate = null;
                parameters.EndDate = null;
                parameters.ImeiFilter = null;
                parameters.ContactSearch = null;
            }
            return parameters;
        }

        private bool IsFullAnalysisChecked()
        {
            // Returns false when the radio button has not been created yet.
            return detailRadio?.Checked ?? false;
        }

        private void OnFullAnalysisToggled(object? sender, EventArgs e)
        {
            var fullAnalysis = IsFullAnalysisChecked();
            // Every range and filter control is disabled in full analysis, because BuildParameters
            // discards their values in that mode anyway.
            if (fromPicker is { } from) { from.Enabled = !fullAnalysis; }
            if (toPicker is { } to) { to.Enabled = !fullAnalysis; }
            if (imeiTextBox is { }) { imeiTextBox.Enabled = !fullAnalysis; }
            if (contactSearchBox is { }) { contactSearchBox.Enabled = !fullAnalysis; }
            if (beforeWindowCombo is { }) { beforeWindowCombo.Enabled = !fullAnalysis; }
            if (afterWindowCombo is { }) { afterWindowCombo.Enabled = !fullAnalysis; }

            if (!fullAnalysis) { ApplyTimeRangeOffsets(); }
            // Switching modes changes the parameters, so the result is checked for staleness right
            // away.
            OnResultChanged(sender, e);
        }

        private void OnResultChanged(object? sender, EventArgs e)
        {
            // Skipped during filtering, reloads or a running analysis, so that filling controls
            // does not mark results stale part way through. Nothing happens when no result exists
            // yet.
            if (isFiltering || isLoading2 || isBusy) { return; }
            if (analysisTask?.Result != null && !IsSameAsCurrent()) { ShowStale(); }
            else if (analysisTask?.Result != null) { ClearStale(); }
        }

        private void ShowStale()
        {
            // isBusy2 records that the stale state is already shown, so repeated change events do
            // the work only once.
            if (isBusy2) { return; }

            // Set before UpdateSummaryLabel runs below, so the summary line picks up the stale
            // notice and its background.
            isBusy2 = true;
            if (analysisTask != null) { analysisTask.IsStale = true; }
            if (countLabel is { }) { countLabel.Visible = true; }
            if (actionButton is { }) { actionButton.Text = UiText.ReanalyzeText(); ApplyButtonStyles(); }
            LayoutStaleBanner();
            if (statusLabel2 is { }) { statusLabel2.Text = UiText.SettingsChangedStatus(); }

            if (analysisTask?.Result != null)
            {
                // Re-renders the status, the summary and the contacts panel from the existing
                // result, so they show the stale marking without running a new analysis.
                UpdateStatusText(analysisTask.RecordCount);
                UpdateSummaryLabel(analysisTask);
                contactsPanel?.SetReport(analysisTask);
            }
        }

        private void ClearStale()
        {
            // Clears the stale marker that ShowStale and UpdateSummaryLabel read, and restores the
            // normal button text and styling.
            isBusy2 = false;
            if (analysisTask != null) { analysisTask.IsStale = false; }
            if (countLabel is { }) { countLabel.Visible = false; }
            if (actionButton is { }) { actionButton.Text = UiText.AnalyzeText(); ApplyButtonStyles(); }
            LayoutStaleBanner();
        }

        /// <summary>Keeps the action button last in its row and sizes the stale notice or the idle label beside it.</summary>
        private void LayoutStaleBanner()
        {
            if (filterGroup is null || actionButton is null) { return; }
            ResizeHeaderPanels();
            if (bottomFlowPanel is null) { return; }
            // Moves the action button to the last index in the flow panel.
            if (bottomFlowPanel.Controls.Contains(actionButton)) { bottomFlowPanel.Controls.SetChildIndex(actionButton, bottomFlowPanel.Controls.Count - 1); }
            // The count label acts as the stale notice. The idle label is shown only while that
            // notice is hidden.
            var staleVisible = countLabel is { } && countLabel.Visible;
            if (idleLabel is { }) { idleLabel.Visible = !staleVisible; }
            switch (staleVisible)
            {
                case true when countLabel is { }:
                {
                    // Both labels get about a third of the row width left after reserving 160
                    // pixels, with a floor of 160 for the stale notice and 140 for the idle label.
                    // For example, a 760-pixel row leaves 600, so the label is 200 pixels wide,
                    // capped by its MaximumSize width.
                    var available = Math.Max(160, bottomFlowPanel.ClientSize.Width - 160);
                    countLabel.Width = Math.Min(countLabel.MaximumSize.Width, Math.Max(160, available / 3));
                    countLabel.BringToFront();
                    break;
                }
                case false when idleLabel is { } && idleLabel.Visible:
                {
                    var available = Math.Max(140, bottomFlowPanel.ClientSize.Width - 160);
                    idleLabel.Width = Math.Min(idleLabel.MaximumSize.Width, Math.Max(140, available / 3));
                    break;
                }
            }
            actionButton.BringToFront();
        }

        /// <summary>
        /// Sizes both toolbar rows to their content and reserves enough height for them in the filter panel.
        /// </summary>
        private void ResizeHeaderPanels()
        {
            // isLayouting blocks re-entry, since the size changes made below can trigger layout
            // events that call this method again.
            if (isLayouting || filterPanel is null || filterGroup is null) { return; }

            isLayouting = true;
            try
            {
                // The rows may be no wider than the group, less 8 pixels, and never narrower than
                // 200.
                var width = Math.Max(200, filterGroup.ClientSize.Width - 8);

                if (resultsFlow is { })
                {
                    // A height of 0 in MaximumSize leaves height open, so PreferredSize after
                    // PerformLayout gives the wrapped height of the row.
                    resultsFlow.MaximumSize = new Size(width, 0);
                    resultsFlow.PerformLayout();
                    var preferred = Math.Max(48, resultsFlow.PreferredSize.Height);
                    if (resultsFlow.Height != preferred) { resultsFlow.Height = preferred; }
                }
                if (bottomFlowPanel is { })
                {
                    bottomFlowPanel.MaximumSize = new Size(width, 0);
                    bottomFlowPanel.PerformLayout();
                    var preferred = Math.Max(40, bottomFlowPanel.PreferredSize.Height);
                    if (bottomFlowPanel.Height != preferred) { bottomFlowPanel.Height = preferred; }
                }

                var resultsHeight = resultsFlow?.Height ?? 52;
                var bottomHeight = bottomFlowPanel?.Height ?? 44;
                const int extraRowHeight = 0;

                // Both rows plus padding and fixed margins of 12 and 14, clamped to 120 through
                // 300. For example, rows of 48 and 40 with 6 of vertical padding give
                // 12+48+40+6+14 = 120.
                var panelHeight = 12 + resultsHeight + bottomHeight + extraRowHeight + filterPanel.Padding.Vertical + 14;
                var clampedHeight = Math.Max(120, Math.Min(300, panelHeight));
                if (filterPanel.Height != clampedHeight) { filterPanel.Height = clampedHeight; }
            }
            finally
            {
                isLayouting = false;
            }
        }

        // ------------------------------------------------------------------
        // Analysis execution
        // ------------------------------------------------------------------

        private void ResetResults(string? status = null)
        {
            // Runs first, so the stale banner and the button text reset while analysisTask still
            // exists to have its flag cleared.
            ClearStale();
            analysisTask = null;
            analysisFilter = null;
            ResetView2();
            UpdateSummaryLabel(null);
            if (statusLabel is { }) { statusLabel.Text = status ?? UiText.ResultsClearedStatus(); }
            SyncStatusLabels();
        }

        /// <summary>Compares the cached analysis parameters against the live selection and controls.</summary>
        private bool IsSameAsCurrent()
        {
            // Returns false when no finished result exists, which callers treat as nothing to mark
            // stale or current.
            if (analysisTask?.Result is null || analysisTask.Parameters is null) { return false; }
            // Rebuilds parameters from the live controls and the current mobileNumbers field, then
            // compares them field by field with the parameters the result was built from.
            var current = BuildParameters();
            var previous = analysisTask.Parameters;

            if (previous.FirId != current.FirId) { return false; }
            if (previous.IsFullAnalysis != current.IsFullAnalysis) { return false; }
            if (!ListsEqual(previous.DatasetIds, current.DatasetIds)) { return false; }
            // Mobile numbers, dates and filters are compared only outside full analysis, because
            // in that mode BuildParameters nulls the dates and filters.
            if (!previous.IsFullAnalysis)
            {
                if (!ListsEqual(previous.MobileNumbers, current.MobileNumbers)) { return false; }
                if (previous.StartDate != current.StartDate || previous.EndDate != current.EndDate) { return false; }
                if ((previous.ImeiFilter ?? UiText.Empty()) != (current.ImeiFilter ?? UiText.Empty())) { return false; }
                if ((previous.ContactSearch ?? UiText.Empty()) != (current.ContactSearch ?? UiText.Empty())) { return false; }
            }

            // When either side has a non-zero incident id, the ids alone decide. Only when both
            // ids are 0 are the incident times compared, and a missing incident on both sides
            // counts as equal.
            var previousIncidentId = previous.Incident?.IncidentId ?? 0;
            var currentIncidentId = current.Incident?.IncidentId ?? 0;
            if (previousIncidentId != 0 || currentIncidentId != 0)
            {
                if (previousIncidentId != currentIncidentId) { return false; }
            }
            else if (previous.Incident?.EventDateTime != current.Incident?.EventDateTime)
            {
                return false;
            }

            if (previous.IncidentWindowBefore != current.IncidentWindowBefore) { return false; }
            if (previous.IncidentWindowAfter != current.IncidentWindowAfter) { return false; }

            return true;
        }

        private static bool ListsEqual<T>(List<T>? first, List<T>? second)
        {
            // Two null lists count as equal, and exactly one null as different. Otherwise the
            // elements are compared in order, so the same ids in another order count as different.
            if (first is null && second is null) { return true; }
            if (first is null || second is null) { return false; }
            return first.SequenceEqual(second);
        }

        private void SetParameters(AnalysisParameters parameters)
        {
            // Starts a fresh result that has no Result yet, so IsSameAsCurrent returns false and
            // OnResultChanged does nothing until the analysis fills it in.
            analysisTask = new AnalysisResult { Parameters = parameters, AnalysisTimestamp = DateTime.Now };
            analysisFilter = parameters;
        }

        /// <summary>
        /// Renders the KPI cards, generic result grids and every dedicated tab from one completed analysis result.
        /// </summary>
        private void ApplyResult()
        {
            // With no finished result, the views are reset instead of rendered.
            if (analysisTask?.Result is not { } report)
            {
                ResetView();
                return;
            }

            // Shared fields are set from the result before any view is drawn, because the Show and
            // Bind calls below may read them.
            callStatistics = report.Summary ?? new NumberSummary();
            currentResult = report;
            summary = analysisTask.MultiCdrComparison;
            alertSettings = analysisTask.IncidentCorrelation;
            ShowSummary(callStatistics);
            LoadMobileNumbers(report.Contacts ?? new List<ContactSummary2>());
            var towers = report.Towers ?? new List<CellSummary>();
            LoadMobileNumbers(towers);
            HandleExportBatch(towers);
            ApplySubscriberRecords(report.LocationWise);
            ShowCellActivity(report.AfterIncidentNewContacts, report.AfterIncidentNewContactsReference);
            LoadMobileNumbers(analysisTask.Timeline ?? new List<CallRecord>());
            LoadActivityPage();
            LoadMobileNumbers(analysisTask.Network ?? new List<ContactNode>());
            RefreshDirectContacts();
            BindAnalysisReport(report);
            BindLinkAnalysis(summary);
            if (overrideAnalysis is null) { BindLinkTabs(null); } else { BindLinkTabs(overrideAnalysis); }
            RebuildCharts();
            // A second ShowSummary call passes the data-quality part of the report, while the
            // earlier call passed the call statistics.
            ShowSummary(report.DataQuality);
            RefreshPage();
            // Incident correlation results are shown only when the cached filter has an incident
            // and the result carries correlation data.
            if (analysisFilter?.Incident is { } && alertSettings is not null) { ShowAnalysisResults(alertSettings); }
            UpdateStatusText(analysisTask.RecordCount);
            UpdateSummaryLabel(analysisTask);
            // Runs last, so the contacts panel and the summary line see the fully rendered result.
            NotifyDetails();
        }

        private void ShowResultsTab()
        {
            if (mainTabs2 is null || mainTabs2.IsDisposed || notesTab is null) { return; }
            // Does nothing when the tab has been removed from the tab control, rather than
            // re-adding it.
            if (!mainTabs2.TabPages.Contains(notesTab)) { return; }

            mainTabs2.SelectedTab = notesTab;
            analysisView?.RebuildTabButtons();
        }

        private void NotifyDetails()
        {
            // Without a finished result, the contacts panel is cleared so it does not keep showing
            // contacts from an earlier run.
            if (analysisTask?.Result is not { } report)
            {
                contactsPanel?.Clear();
                return;
            }

            var contacts = report.Contacts ?? new List<ContactSummary2>();
            contactsPanel?.SetReport(analysisTask);
            contactsPanel?.LoadMostContacted(contacts);
            UpdateSummaryLabel(analysisTask);
        }

        private void UpdateSummaryLabel(AnalysisResult? result)
        {
            if (infoLabel is null) { return; }

            if (result?.Parameters is null || result.Result is null)
            {
                infoLabel.Text = UiText.NoAnalysisInfo();
                return;
            }

            var parameters = result.Parameters;
            var datasetNames = parameters.DatasetNames != null && parameters.DatasetNames.Count > 0 ? String.Join(UiText.ListSeparator(), parameters.DatasetNames) : UiText.NotAvailable();
            var mobileScope = parameters.MobileScopeLabel;
            // When the date label contains the range separator, the text before the first en dash
            // is used as From and the text after it as To. Otherwise both show the whole label.
            var fromText = parameters.DateScopeLabel.Contains(UiText.RangeSeparator()) ? parameters.DateScopeLabel.Split('–')[0].Trim() : parameters.DateScopeLabel;
            var toText = parameters.DateScopeLabel.Contains(UiText.RangeSeparator()) ? parameters.DateScopeLabel.Split('–')[1].Trim() : parameters.DateScopeLabel;
            var incidentText = parameters.Incident is { } ? DateFormatter.FormatDateTime(parameters.Incident.EventDateTime) : UiText.NotAvailable();
            var imeiText = String.IsNullOrWhiteSpace(parameters.ImeiFilter) ? UiText.NotAvailable() : parameters.ImeiFilter;
            var contactText = String.IsNullOrWhiteSpace(parameters.ContactSearch) ? UiText.NotAvailable() : parameters.ContactSearch;
            // Runs shorter than one second are shown in milliseconds and longer ones in seconds.
            // For example, 0.35 s is shown through the milliseconds format as 350, and 2.5 s
            // through the seconds format.
            var durationText = result.AnalysisDuration.TotalSeconds < 1
                ? result.AnalysisDuration.TotalMilliseconds.ToString(UiText.MillisecondsFormat()) + UiText.MillisecondsUnit()
                : result.AnalysisDuration.TotalSeconds.ToString(UiText.SecondsFormat()) + UiText.SecondsUnit();
            var staleText = isBusy2 ? UiText.StaleNotice() : UiText.Empty();

            infoLabel.Text = staleText +
                UiText.FirCaption() + (parameters.FirNo ?? UiText.NotAvailable()) + UiText.DatasetsCaption() + datasetNames + UiText.InfoLineEnd() +
                UiText.MobileCaption() + mobileScope + UiText.FromCaption() + fromText + UiText.ToCaption() + toText + UiText.IncidentCaption() + incidentText + UiText.InfoLineEnd() +
                UiText.ImeiCaption() + imeiText + UiText.ContactCaption() + contactText + UiText.RecordsCaption() + result.RecordCount.ToString(UiText.CountFormat()) + UiText.RecordsLineEnd() +
                UiText.ModeCaption() + result.AnalysisModeLabel + UiText.AnalyzedAtCaption() + DateFormatter.FormatDateTime(result.AnalysisTimestamp) + UiText.DurationCaption() + durationText + UiText.InfoEnd();
            // The background differs while isBusy2 marks the results as stale, matching the stale
            // notice placed at the front of the text.
            infoLabel.BackColor = isBusy2 ? Color.FromArgb(255, 243, 205) : Color.FromArgb(245, 248, 252);
        }

        private void ResetView()
        {
            ResetView2();
        }
    }
}
