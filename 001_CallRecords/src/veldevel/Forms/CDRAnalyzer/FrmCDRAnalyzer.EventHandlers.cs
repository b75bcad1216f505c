/*
 * Connects the call-record analysis form's controls to its loading, filtering, paging, favourite
 * and export routines, and adds a few theming and export helpers. Most event handlers only pass
 * the event on to a routine elsewhere in the form, so a handler's name can differ from what it
 * runs. A shared isLoading2 flag mutes filter, sort and favourite events while controls are filled
 * in code. Context-menu actions all read the shared contextRecord, and each result tab keeps its
 * own page index. The export helpers write breakdown tables from callRecordLoader into a worksheet
 * or a text grid, carrying their position in state passed by ref.
 */
using CallAnalysis;
using CallRecords;
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using UiText = App.UiText;

namespace veldevel.Forms.CDRAnalyzer
{
    public partial class FrmCDRAnalyzer : Form
    {
        private void OnSearchButtonClick(object s, EventArgs g) => OnExportFilteredClick(s, g);
        /// <summary>
        /// The isLoading2 check keeps controls that are filled in code from starting a new query.
        /// ApplyFilterAsync is started here without being awaited.
        /// </summary>
        private void OnFilterChanged2(object s, EventArgs g) { if (!isLoading2) { ApplyFilterAsync(); } }
        private void OnSortChanged(object s, EventArgs g) { if (!isLoading2) { ApplyFilterAsync(); } }
        /// <summary>
        /// SuppressKeyPress stops the Return key from reaching the text box as a key press, so it
        /// only starts the filter.
        /// </summary>
        private void OnSearchKeyDown(object s, KeyEventArgs g) { if (g.KeyCode == Keys.Return) { g.SuppressKeyPress = true; ApplyFilterAsync(); } }
        private async void OnSearchAsync(object s, EventArgs g) => await ApplyFilterAsync();
        private void OnLoadAsync2(object s, EventArgs g) => btnImportCdr_Click(s, g);
        /// <summary>
        /// The check box has three states. Indeterminate does nothing, Checked reloads favourites
        /// only, and Unchecked reloads everything.
        /// </summary>
        private void OnFavoriteOnlyChanged(object s, EventArgs g)
        {
            if (isLoading2)
                return;

            if (favoriteOnlyCheck.CheckState == CheckState.Indeterminate)
                return;

            ReloadAsync(favoriteOnlyCheck.CheckState == CheckState.Checked);
        }
        private void OnTreeRepaint(object s, EventArgs g) => cellTree.Invalidate();
        /// <summary>
        /// Tree colours are applied first, then command availability, then the date picker is
        /// synced to the data of the new selection.
        /// </summary>
        private void OnTreeAfterSelect(object s, TreeViewEventArgs g) { ApplyTreeColors(); UpdateActionStates(); SyncDatePickerFromData(); }
        /// <summary>
        /// Only nodes tagged with a DatasetInfo start analysis on click. Any other node gets only
        /// the usual selection handling.
        /// </summary>
        private void OnTreeNodeClick(object s, TreeNodeMouseClickEventArgs g) { if (g.Node?.Tag is DatasetInfo) AnalyzeSelection(); }
        private async void OnExportAsync(object s, EventArgs g) => await ExportCurrentTabAsync();
        private void OnDatasetDoubleClick(object s, EventArgs g) => AnalyzeSelection();
        private void OnRefreshClick(object s, EventArgs g) => AdjustBottomPanelHeight();
        private DatabaseCompactionReport GetDatasetInfo()
        {
            return datasetStore.CompactDatabase();
        }
        /// <summary>
        /// When Total is positive, the label shows Percent and Total formatted with UiText.eij,
        /// with UiText pieces around them. Otherwise a non-blank Report replaces the text. With
        /// neither, the label keeps its current text.
        /// </summary>
        private void ShowStatus((int Percent, int Total, string Report) report)
        {
            if (statusLabel2 == null)
                return;

            if (report.Total > 0)
                statusLabel2.Text = UiText.gtm() + report.Percent.ToString(UiText.eij()) + UiText.fzs() + report.Total.ToString(UiText.eij());
            else if (!string.IsNullOrWhiteSpace(report.Report))
                statusLabel2.Text = report.Report;
        }

        /// <summary>
        /// Command states and the date picker are brought up to date before the async refresh and
        /// the result-changed notification run.
        /// </summary>
        private void RefreshAll()
        {
            UpdateActionStates();
            SyncDatePickerFromData();
            LoadMobileNumbersAsync();
            OnResultChanged(this, EventArgs.Empty);
        }

        private List<DatasetInfo> LoadDatasets()
        {
            return datasetStore.GetDatasets(null);
        }

        private void OnRefreshTick(object s, EventArgs g) => OnAnalyzeClick(s, g);
        private void OnOpenDatasetClick(object s, EventArgs g) { if (contextRecord != null) ShowRecordSummary(contextRecord); }
        /// <summary>
        /// If the dataset is a tree node, ToggleFavorite handles the flip so the node is updated
        /// too. Otherwise the store is written first, then the in-memory record, and then node
        /// states are redrawn.
        /// </summary>
        private void OnFavoriteToggleClick(object s, EventArgs g)
        {
            if (contextRecord == null)
                return;

            var node = FindNodeByDatasetId(contextRecord.DatasetId);
            if (node != null)
            {
                ToggleFavorite(node);
                return;
            }

            var n = !contextRecord.IsFavorite;
            datasetStore.SetFavoriteFlag(contextRecord.DatasetId, n);
            contextRecord.IsFavorite = n;
            RefreshNodeStates();
        }
        private async void OnCopyAsync(object s, EventArgs g) => await ApplyFilterAsync();
        private async void OnPreviewAsync(object s, EventArgs g) { if (contextRecord != null) await ReloadTreeAsync(contextRecord.DatasetId); }
        /// <summary>
        /// Colours come from the tree when it has an explicit back colour, with WhiteSmoke text if
        /// its fore colour is empty. Failing that, a dark grey (48,48,48) is used when the form is
        /// dark or the side panel's brightness is below 0.45. Since &amp;&amp; binds tighter than
        /// ||, the side-panel test only applies when sidePanel is not null. In any other case only
        /// the flat style changes.
        /// </summary>
        private void ApplyComboTheme(ComboBox g)
        {
            if (g == null)
                return;

            g.FlatStyle = FlatStyle.Flat;

            if (cellTree != null && !cellTree.BackColor.IsEmpty)
            {
                g.BackColor = cellTree.BackColor;
                g.ForeColor = cellTree.ForeColor.IsEmpty ? Color.WhiteSmoke : cellTree.ForeColor;
                return;
            }

            if (IsDarkBackground() || sidePanel != null && sidePanel.BackColor.GetBrightness() < 0.45f)
            {
                g.BackColor = Color.FromArgb(48, 48, 48);
                g.ForeColor = Color.WhiteSmoke;
            }
        }
        private void OnClearFilterClick(object s, EventArgs g) => LayoutStaleBanner();
        private void OnPageRefresh(object s, EventArgs g) => ResizeHeaderPanels();
        private void OnPageSizeChanged(object s, EventArgs g) => ResizeHeaderPanels();

        /// <summary>
        /// The full refresh runs at once. The tool-strip theme is queued with BeginInvoke, so it
        /// runs after the current message has been handled.
        /// </summary>
        private void ScheduleUiRefresh()
        {
            if (base.IsDisposed)
                return;

            RefreshAllUi();
            BeginInvoke(new Action(RefreshUiIfAlive));
        }

        /// <summary>
        /// The form can close between queuing and running, so disposal is checked again here.
        /// </summary>
        private void RefreshUiIfAlive()
        {
            if (!base.IsDisposed)
                ApplyToolStripTheme();
        }

        private async void OnReloadAsync(object s, EventArgs g) => await ReloadAsync(true);
        private async void OnRebuildAsync(object s, EventArgs g) => await ReprocessAllDatasetsAsync();
        private void OnCloseClick(object s, EventArgs g) { Close(); }
        private void OnSubmenuClick(object s, EventArgs g) => ToggleSidebar();
        private void OnMenuCommandAsync(object s, EventArgs g) => btnProcessData_Click(s, g);
        /// <summary>
        /// Only menu items whose Tag is a string change the language, and that string is passed on
        /// as given.
        /// </summary>
        private void OnMenuItemClick(object s, EventArgs g) { if (s is ToolStripMenuItem k && k.Tag is string t) SetLanguage(t); }
        private void OnOpenSelectedClick(object s, EventArgs g) => AnalyzeSelection();
        private void OnRebuildRequested(object s, EventArgs g) => ToggleFavorite();
        private async void OnHelpAsync(object s, EventArgs g) => await ShowHelpAsync();
        /// <summary>
        /// The target from UiText.gtn is opened through the shell. Any failure is reported as a
        /// warning that includes the exception message.
        /// </summary>
        private void OnOpenLinkClick(object s, EventArgs g)
        {
            try
            {
                Process.Start(new ProcessStartInfo(UiText.gtn()) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, UiText.gto() + ex.Message, UiText.gtp(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        private void OnAboutClick(object s, EventArgs g)
        {
            MessageBox.Show(this, UiText.gtq() + GetVersionLabel() + UiText.gtr(), UiText.gts(), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        /// <summary>
        /// The splitter position is stored for later restore only while the sidebar is shown and
        /// the distance is above 40. Exceptions from reading SplitterDistance are ignored.
        /// </summary>
        private void OnSplitterMoved(object s, SplitterEventArgs g) { if (sidebarCollapsed || mainSplit.Panel1Collapsed) return; try { if (mainSplit.SplitterDistance > 40) savedSplitterDistance = mainSplit.SplitterDistance; } catch { } }
        private void OnExitClick(object s, EventArgs g) => ToggleSidebar();
        /// <summary>
        /// The button is disabled and relabelled before cancelling so it cannot be pressed twice.
        /// Any exception from Cancel, such as on a disposed source, is ignored.
        /// </summary>
        private void OnCancelClick(object s, EventArgs g)
        {
            cancelButton.Enabled = false;
            cancelButton.Text = UiText.gtt();
            try
            {
                cancelSource?.Cancel();
            }
            catch { }
        }
        /// <summary>
        /// Each tab has its own page index, and it is lowered only when above zero. On page 0 a
        /// click does nothing.
        /// </summary>
        private void OnPreviousPageClick(object s, EventArgs g){if (mainTabs2.SelectedTab == sectionsTab){if (firstPageIndex > 0){firstPageIndex--;LoadActivityPage();return;}}else if (mainTabs2.SelectedTab == callTab)
            {
                if (secondPageIndex > 0){secondPageIndex--;LoadTimelinePage();return;}}else if (mainTabs2.SelectedTab == alertsTab)
            {
                if (currentPage > 0){currentPage--;RefreshPage();}}}
        /// <summary>
        /// Unlike the previous-page handler, the index is raised with no check here, and the page
        /// loader gets the new value.
        /// </summary>
        private void OnNextPageClick(object s, EventArgs g){if (mainTabs2.SelectedTab == sectionsTab){firstPageIndex++;LoadActivityPage();return;}
            if (mainTabs2.SelectedTab == callTab)
            {
                secondPageIndex++;LoadTimelinePage();return;}if (mainTabs2.SelectedTab == alertsTab)
            {
                currentPage++;RefreshPage();}}

        /// <summary>
        /// Writes the label in column 1 and the value in column 2 of the current row, with
        /// UiText.dtb replacing a null value. The row number goes up through the ref state, so
        /// repeated calls fill rows one after another.
        /// </summary>
        private static void WriteCell(string label, object value, ref SheetWriterState state)
        {
            state.worksheet.Cell(state.rowNumber, 1).Value = label;
            state.worksheet.Cell(state.rowNumber, 2).Value = value?.ToString() ?? UiText.dtb();
            state.rowNumber++;
        }

        /// <summary>
        /// Adds one sheet for breakdownKey, named from sheetName after _get_safe_worksheet_name. Row 1
        /// holds the headers and data starts at row 2. A null table gives a sheet with headers only.
        /// </summary>
        private void WriteWorksheet(string sheetName, string breakdownKey, ref ExportState state)
        {
            var table = callRecordLoader.GetBreakdownTable(analysisFilter, breakdownKey);
            var ws = state.workbook.Worksheets.Add(_get_safe_worksheet_name(sheetName));
            ws.Cell(1, 1).Value = UiText.eqw();
            ws.Cell(1, 2).Value = UiText.eqx();

            int row = 2;
            if (table != null)
            {
                foreach (DataRow r in table.Rows)
                {
                    // Labels are normalised for the breakdown key. Convert.ToInt32 throws on a
                    // DBNull or non-numeric count.
                    ws.Cell(row, 1).Value = ChartSeries.NormalizeLabel(breakdownKey, r[UiText.eqw()]?.ToString());
                    ws.Cell(row, 2).Value = Convert.ToInt32(r[UiText.eqx()]);
                    row++;
                }
            }

            // Column widths are fitted only after all rows are written, so they cover the widest
            // value.
            ws.Columns().AdjustToContents();
        }

        private string GetExportFileName()
        {
            return BuildAnalysisSectionsHtml();
        }

        /// <summary>
        /// Builds the text form of the same breakdown, but keeps labels raw instead of normalised.
        /// Null cells become the UiText.dtb and UiText.fbo placeholders, and the grid is appended
        /// to the report held in the shared context.
        /// </summary>
        private void AppendTextReport(string title, string breakdownKey, ref ReportContext context)
        {
            var t = callRecordLoader.GetBreakdownTable(analysisFilter, breakdownKey);
            var rows = new List<IReadOnlyList<string>>();
            if (t != null)
            {
                foreach (DataRow r in t.Rows)
                {
                    rows.Add(new[] {
                        r[UiText.eqw()]?.ToString() ?? UiText.dtb(),
                        r[UiText.eqx()]?.ToString() ?? UiText.fbo() });
                }
            }
            context.report.Append(reportWriter.RenderGrid(title, new[] { UiText.eqw(), UiText.eqx() }, rows, ReportWriter.DefaultRowLimit));
        }
        private void OnCellActivated(object s, DataGridViewCellEventArgs g) => OpenTowerRecords(g);
        private void OnCellContentClick(object s, DataGridViewCellEventArgs g) => OpenRecordSummary(g);
        private void OnCellEnter(object s, DataGridViewCellEventArgs g) => OpenRecordDetail(g, null);
        private void OnCellLeave(object s, DataGridViewCellEventArgs g) => OpenRelatedRecords(g);
        /// <summary>
        /// Each of these three lookups uses fallbackFirId, not a user-selected dataset.
        /// </summary>
        private bool HasSelectedDataset() => datasetStore.EnsureCaseExists(fallbackFirId);
        private CaseDetails GetSelectedRecord() => datasetStore.GetCaseById(fallbackFirId);
        private (string, string, string, string, DateTime?) GetSelectedDetails() => datasetStore.GetCaseSummary(fallbackFirId);
        /// <summary>
        /// A null filter or a null id list counts as not selected.
        /// </summary>
        private bool IsInSelection(DatasetInfo g) => analysisFilter?.DatasetIds?.Contains(g.DatasetId) ?? false;
        /// <summary>
        /// The three fields are filled only through WriteReportFiles' out parameters.
        /// </summary>
        private void LoadLastSearch() => WriteReportFiles(out lastSearchText, out exportedFilePath, out lastExportPath);

        private sealed class FirRecord
        {
            public int FirId { get; set; }
            public string FirNo { get; set; }
            public string PsName { get; set; }
        }

        /// <summary>
        /// Supplies flat menu colours: every gradient begins and ends on menuColor, so menus show
        /// no gradient. borderColor is used only for the border of a highlighted item.
        /// </summary>
        private sealed class MenuColorTable : ProfessionalColorTable
        {
            private readonly Color menuColor;
            private readonly Color borderColor;

            public MenuColorTable(Color menuColor, Color borderColor)
            {
                this.menuColor = menuColor;
                this.borderColor = borderColor;
            }

            public override Color MenuStripGradientBegin => menuColor;
            public override Color MenuStripGradientEnd => menuColor;
            /// <summary>
            /// The hover colour raises each channel by 28 and caps it at 255. For example,
            /// (40,40,40) becomes (68,68,68) and (240,235,250) becomes (255,255,255).
            /// </summary>
            public override Color MenuItemSelected => Color.FromArgb(Math.Min(255, menuColor.R + 28), Math.Min(255, menuColor.G + 28), Math.Min(255, menuColor.B + 28));
            public override Color MenuItemSelectedGradientBegin => MenuItemSelected;
            public override Color MenuItemSelectedGradientEnd => MenuItemSelected;
            public override Color MenuItemBorder => borderColor;
            public override Color MenuBorder => menuColor;
            public override Color ImageMarginGradientBegin => menuColor;
            public override Color ImageMarginGradientMiddle => menuColor;
            public override Color ImageMarginGradientEnd => menuColor;
            public override Color ToolStripDropDownBackground => menuColor;
            public override Color MenuItemPressedGradientBegin => menuColor;
            public override Color MenuItemPressedGradientEnd => menuColor;
            public override Color MenuItemPressedGradientMiddle => menuColor;
        }
    }
}
