/*
 * Exports the selected result tab as a report and keeps the case tree and its filters in step with
 * the loaded data. PrintAsync chooses a grid, several grids or an HTML fragment for the
 * selected tab. It passes them to the report formatter, then opens the file named through an
 * AnalysisQueryContext. ReloadTreeAsync clears the filter inputs, reloads the tree and checks a
 * single dataset. ApplyFilterAsync loads section records on a worker thread, narrows them by the
 * two combo filters and rebuilds the tree. Both reload paths finish with LoadMobileNumbersAsync.
 */
using App;

using CallRecords;

using CallAnalysis;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace veldevel.Forms.CDRAnalyzer
{
    public partial class FrmCDRAnalyzer : Form
    {
        /// <summary>
        /// The selected tab decides what goes into the report: html, grid or grids, whichever are
        /// set. Unset values stay null when BuildDocument is called.
        /// </summary>
        private async Task PrintAsync()
        {
            TabPage? tab = mainTabs2.SelectedTab;
            if (tab is null)
                return;

            string title = ((Control)tab).Text ?? UiText.UntitledReport();

            bool exportAll = false;
            // The prompt is shown only on the sections tab while an analysis filter is set. Cancel
            // stops the export before the wait cursor is set. No sets exportAll, and Yes exports
            // the contacts grid.
            if (ReferenceEquals(tab, sectionsTab) && analysisFilter is not null)
            {
                var answer = MessageBox.Show(this,
                    UiText.ExportAllRecordsPrompt(),
                    UiText.ExportCaption(),
                    MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);

                if (answer == DialogResult.Cancel)
                    return;

                exportAll = answer is DialogResult.No;
            }

            // The chart is made non-interactive while the export runs. The finally block restores
            // it and the cursor, whether the export succeeds or fails.
            Cursor = Cursors.WaitCursor;
            chartView?.SetButtonsEnabled(false);

            try
            {
                var context = new AnalysisQueryContext();
                context.owner = this;
                string html = null!;
                DataGridView grid = null!;
                var grids = new List<DataGridView>();
                // The same 2000 is the threshold passed to BuildCallsHtml and the limit passed
                // to BuildDocument and RenderGrid below.
                context.pageNumber = ReportWriter.DefaultRowLimit;
                if (ReferenceEquals(tab, overviewTab))
                    html = BuildStatisticsCardsHtml();
                else if (ReferenceEquals(tab, sectionsTab))
                    if (exportAll && analysisFilter is not null)
                    {
                        // Records load on a worker thread. If exactly 2000 rows come back,
                        // BuildCallsHtml receives true; if 1999 come back, it receives false.
                        var rows = await Task.Run(context.LoadAnalysisRecords);
                        html = BuildCallsHtml(rows, rows.Count >= context.pageNumber);
                    }
                    else
                        grid = contactsGrid;
                else if (ReferenceEquals(tab, contactsTab))
                    grid = ContactsMfcGrid;
                else if (ReferenceEquals(tab, callTab))
                {
                    grid = callsGrid;
                    // The call tab exports callsGrid, and also an HTML table when burst activity
                    // exists. The table holds at most the first 50 bursts, in the order the list
                    // holds them.
                    if (currentResult?.BurstActivity is not null && currentResult.BurstActivity.Count > 0)
                        html = reportWriter.RenderGrid(UiText.BurstActivityTitle(),
                            new[] { UiText.StartTimeHeader(), UiText.EndTimeHeader(), UiText.efc(), UiText.fdq(), UiText.ehw() },
                            currentResult.BurstActivity.Take(50).Select(i => new List<string
                            >
                                { i.StartFormatted, i.EndFormatted, i.Calls.ToString(), i.SmsCount.ToString(), i.TotalActivity.ToString() }),
                            ReportWriter.DefaultRowLimit);
                }
                else if (ReferenceEquals(tab, historyTab))
                    html = BuildTowersHtml();
                else if (ReferenceEquals(tab, mapTab))
                    html = BuildLocationTowersHtml();
                else if (ReferenceEquals(tab, cellDetailTab))
                    html = BuildTowersHtml();
                else if (ReferenceEquals(tab, routesTab))
                {
                    // Routes and locations export both a grid and an HTML section.
                    grid = callGrid;
                    html = BuildNetworkHtml();
                }
                else if (ReferenceEquals(tab, locationsTab))
                {
                    grid = cellsGrid;
                    html = BuildLinkAnalysisHtml();
                }
                else if (ReferenceEquals(tab, tabExtra))
                {
                    grid = numberGrid;
                    // The note text is HTML-encoded and added only when it has visible characters.
                    // Otherwise only numberGrid is exported.
                    if (!string.IsNullOrWhiteSpace(reportText?.Text))
                        html = $"{UiText.ReportTextPrefix()}{ReportWriter.HtmlEncode(reportText.Text)}{UiText.PreSuffix()}";
                }
                else if (ReferenceEquals(tab, towerListTab))
                    html = BuildNewContactsHtml();
                else if (ReferenceEquals(tab, chartsTab))
                    html = await Task.Run(GetExportFileName);
                else if (ReferenceEquals(tab, alertsTab))
                    html = $"{UiText.AlertsPrefix()}{ReportWriter.HtmlEncode(fromBox?.Text ?? UiText.EmptyText())}{UiText.PreSuffix()}";
                else if (ReferenceEquals(tab, notesTab))
                    html = $"{UiText.NotesPrefix()}{ReportWriter.HtmlEncode(textBoxB?.Text ?? UiText.EmptyText())}{UiText.PreSuffix()}";
                else if (ReferenceEquals(tab, searchTab))
                {
                    grid = FindDataGridView(tab);
                    html = UiText.SearchReportNote();
                }
                else if (ReferenceEquals(tab, summaryTab))
                {
                    html = BuildStatisticsSectionHtml();
                    grid = FindDataGridView(tab);
                }
                else if (ReferenceEquals(tab, analysisTab))
                {
                    // The analysis tab exports two grids through the grids list instead of the
                    // single grid.
                    grids.Add(imeiSummaryGrid);
                    grids.Add(imeiScanGrid);
                }
                else if (ReferenceEquals(tab, towerTab))
                {
                    grid = burstGrid;
                }
                else if (ReferenceEquals(tab, locationTab))
                {
                    grid = locationGrid;
                }
                else if (ReferenceEquals(tab, exportTab))
                {
                    html = UiText.ExportReportNote();
                    grid = FindDataGridView(tab);
                }
                else
                {
                    // Nothing in this branch sets html, so the no-content message is used whenever
                    // FindDataGridView finds no grid.
                    grid = FindDataGridView(tab);
                    if (grid is null && string.IsNullOrEmpty(html))
                        html = UiText.NoContentMessage();
                }

                // BuildDocument's result is stored in context.subjectNumber before
                // ResolveSubjectName runs. ResolveSubjectName then supplies the path that is
                // opened.
                context.subjectNumber = reportWriter.BuildDocument(title, analysisTask, grid, html, grids.Count > 0 ? grids : null, context.pageNumber, false);
                ReportWriter.OpenFile(await Task.Run(context.ResolveSubjectName));
                statusLabel2.Text = $"{UiText.ExportedStatusPrefix()}{title}";
            }
            catch (Exception ex)
            {
                // Any failure while building, resolving or opening the report is shown as a
                // warning. The status label keeps its previous text.
                MessageBox.Show(this, $"{UiText.ExportFailedPrefix()}{ex.Message}", UiText.ErrorCaption(),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                Cursor = Cursors.Default;
                chartView?.SetButtonsEnabled(true);
            }
        }

        /// <summary>
        /// A datasetId of zero or below reloads the tree without checking any dataset or refreshing
        /// results. The summary, count, colours and reset still run.
        /// </summary>
        private async Task ReloadTreeAsync(int datasetId)
        {
            if ((keywordTextBox is not null) && !string.IsNullOrWhiteSpace(keywordTextBox.Text))
                keywordTextBox.Text = UiText.EmptyText();

            if ((ownerCombo is not null) && (ownerCombo.Items.Count > 0))
            {
                // isLoading2 is cleared in finally, so the flag drops even if setting
                // SelectedIndex throws.
                isLoading2 = true;
                try
                {
                    ownerCombo.SelectedIndex = 0;
                }
                finally
                {
                    isLoading2 = false;
                }
            }

            // The id is stored before ReloadAsync runs, and only when it is positive.
            if (datasetId > 0)
                pendingDatasetId = datasetId;

            await ReloadAsync(true);
            if (datasetId > 0 && cellTree is not null)
            {
                TreeNode? selected = null;
                isLoading2 = true;
                // Only the second-level nodes tagged with a DatasetInfo are visited. The matching
                // node is checked, and every other dataset node is unchecked. If two nodes share
                // the id, the last one found becomes the selection.
                foreach (TreeNode group in cellTree.Nodes)
                {
                    foreach (TreeNode node in group.Nodes)
                        if (node.Tag is DatasetInfo dataset)
                        {
                            bool isMatch = (dataset.DatasetId == datasetId);
                            SetNodeState(node, isMatch ? 1 : 0);
                            if (isMatch)
                                selected = node;
                        }

                    // The group state is recomputed after all of its children have been set, so it
                    // reflects their final states.
                    UpdateGroupState(group);
                }

                // The select-all state is updated after every group has been set.
                UpdateSelectAllState();
                isLoading2 = false;
                if (selected is not null)
                {
                    cellTree.SelectedNode = selected;
                    selected.EnsureVisible();
                }

                // The date picker is synced before LoadMobileNumbersAsync, and only when a dataset was
                // requested.
                SyncDatePickerFromData();
                await LoadMobileNumbersAsync();
            }

            UpdateSelectAllState();
            UpdateRecordCountLabel();
            ApplyTreeColors();
            cellTree?.Invalidate();
            // Listeners are notified and the results are reset after every reload, with or without
            // a dataset id.
            NotifyChanged(fallbackFirId);
            ResetResults(UiText.ReadyText());

            if (statusLabel2 is not null)
                statusLabel2.Text = UiText.TreeReloadedStatus();
        }

        private async Task ApplyFilterAsync()
        {
            var context = new FilterContext();
            context.owner = this;
            // A keyword that is empty or only whitespace becomes null after trimming.
            context.sectionName = keywordTextBox?.Text?.Trim();
            if (string.IsNullOrEmpty(context.sectionName))
                context.sectionName = null;
            // The checked dataset ids are taken before the records are replaced. RebuildTree uses
            // them to restore the checks.
            var datasetIds = new HashSet<int>(GetSelectedRecords(true).Select(i => i.DatasetId));

            // The current filter values are read before the combos are repopulated and are passed
            // in as the selections to keep.
            string psName = GetSelectedOwnerFilter();
            string underSection = GetSelectedDatasetFilter();

            if (filterLabel is not null)
                filterLabel.Text = UiText.LoadingText();
            var loaded = await Task.Run(context.LoadSectionRecords);
            PopulateOwnerCombo(loaded, psName);
            PopulateDatasetCombo(loaded, underSection);

            IEnumerable<DatasetInfo> filtered = loaded;
            // Both filters are read again after repopulating, because the combos may no longer
            // hold the earlier values.
            context.psNameFilter = GetSelectedOwnerFilter();
            // An empty filter is skipped, so it leaves the loaded records unfiltered. The Where
            // clauses run only when ToList materialises the list.
            if (!string.IsNullOrEmpty(context.psNameFilter))
                filtered = filtered.Where(context.MatchesPsName);

            context.underSectionFilter = GetSelectedDatasetFilter();
            if (!string.IsNullOrEmpty(context.underSectionFilter))
                filtered = filtered.Where(context.MatchesUnderSection);

            records = filtered.ToList();
            RebuildTree(datasetIds);
            await LoadMobileNumbersAsync();
        }
    }
}
