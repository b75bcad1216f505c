/*
 * Fills an investigator screen with text summaries and record grids, and opens modal windows
 * listing the call records behind a selected item. ShowSummary writes a data-quality report, plus
 * the current result's column checks, into a text box. ShowAnalysisResults fills the per-number
 * grid and report text, then rebuilds three time-window tabs, each with its own paging.
 * RefreshPage shows filtered calls 50 at a time as text. The drill-down handlers each build a
 * paging query closure over datasetStore and AnalysisFirId and pass it to ShowSupportingRecords,
 * whose dialog calls it for each page. analysisFilter must be assigned first: several methods
 * return early or fall back to empty output when it is null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using CallAnalysis;
using CallRecords;
using Cdr;
using UiText = App.UiText;
using CallRecord2 = CallRecords.CallRecord2;
using CallRecord = CallAnalysis.CallRecord;

namespace veldevel.Forms.CDRAnalyzer
{
    public partial class FrmCDRAnalyzer : Form
    {
        /// <summary>
        /// Builds the whole summary in one StringBuilder and replaces textBoxB's text at the end. A
        /// null report leaves the box as it was.
        /// </summary>
        private void ShowSummary(DatasetQualityReport report)
        {
            if (report == null)
            {
                return;
            }
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(UiText.gni());
            builder.AppendLine(UiText.fmu() + report.TotalRecords.ToString(UiText.eij()));
            builder.AppendLine();
            builder.AppendLine(UiText.gnj() + report.TotalRecords.ToString(UiText.eij()));
            // Each problem count below is written only when it is above zero, so a dataset with no
            // duplicates or gaps gets no line for those counts.
            bool flag = report.DuplicateRecords > 0;
            if (flag)
            {
                builder.AppendLine(UiText.gnk() + report.DuplicateRecords.ToString(UiText.eij()));
            }
            bool flag2 = report.MissingCellIds > 0;
            if (flag2)
            {
                builder.AppendLine(UiText.gnl() + report.MissingCellIds.ToString(UiText.eij()));
            }
            bool flag3 = report.MissingSiteIds > 0;
            if (flag3)
            {
                builder.AppendLine(UiText.gnm() + report.MissingSiteIds.ToString(UiText.eij()));
            }
            bool flag4 = report.MissingImei > 0;
            if (flag4)
            {
                builder.AppendLine(UiText.gnn() + report.MissingImei.ToString(UiText.eij()));
            }
            bool flag5 = report.MissingImsi > 0;
            if (flag5)
            {
                builder.AppendLine(UiText.gno() + report.MissingImsi.ToString(UiText.eij()));
            }
            bool flag6 = report.UnresolvedContacts > 0;
            if (flag6)
            {
                builder.AppendLine(UiText.gnp() + report.UnresolvedContacts.ToString(UiText.eij()));
            }
            bool flag7 = report.InvalidMobileNumbers > 0;
            if (flag7)
            {
                builder.AppendLine(UiText.gnq() + report.InvalidMobileNumbers.ToString(UiText.eij()));
            }
            builder.AppendLine();
            builder.AppendLine(UiText.gnr() + report.CompletenessScore.ToString(UiText.gjw()) + UiText.exr());
            builder.AppendLine();
            // If currentResult or its ColumnValidation list is null, the null-conditional Count
            // gives null, the comparison with 0 is false, and the column section is skipped.
            bool flag8 = ((currentResult != null) ? currentResult.ColumnValidation : null)?.Count > 0;
            if (flag8)
            {
                builder.AppendLine(UiText.gns());
                foreach (ColumnValidationResult item in currentResult.ColumnValidation)
                {
                    // One line per checked column: its status symbol, field name, status text and
                    // populated count out of total records, for example 90 of 100.
                    builder.AppendLine(string.Concat(new object[]
                    {
                        UiText.gnt(),
                        item.StatusSymbol,
                        UiText.eat(),
                        item.FieldName,
                        UiText.fsq(),
                        item.StatusText,
                        UiText.ftp(),
                        item.PopulatedCount.ToString(UiText.eij()),
                        UiText.fzs(),
                        item.TotalRecords.ToString(UiText.eij()),
                        UiText.efo()
                    }));
                }
                builder.AppendLine();
            }
            // The warning and error headers are always written, even when their lists are empty.
            builder.AppendLine(UiText.gnu());
            foreach (string text in report.Warnings)
            {
                builder.AppendLine(UiText.fvt() + text);
            }
            builder.AppendLine();
            builder.AppendLine(UiText.gnv());
            foreach (string text2 in report.Errors)
            {
                builder.AppendLine(UiText.fvt() + text2);
            }
            textBoxB.Text = builder.ToString();
        }
        /// <summary>
        /// Loads page currentPage as offset currentPage*50 and limit 50, so page 2 covers rows 100
        /// to 149. A null result from the store is treated as an empty list.
        /// </summary>
        private void RefreshPage()
        {
            if (analysisFilter == null)
            {
                return;
            }
            // A negative page number is clamped to the first page before the offset is computed.
            bool flag = currentPage < 0;
            if (flag)
            {
                currentPage = 0;
            }
            List<CallRecord2> list = datasetStore.GetFilteredCalls(analysisFilter, currentPage * 50, 50, UiText.fnz()) ?? new List<CallRecord2>();
            // When a page past the end comes back empty, the page steps back by one and is fetched
            // again, so a Next click beyond the last page shows the final page. Only one step back
            // is taken, and page 0 is never stepped back from.
            bool flag2 = list.Count == 0 && currentPage > 0;
            if (flag2)
            {
                currentPage--;
                list = (datasetStore.GetFilteredCalls(analysisFilter, currentPage * 50, 50, UiText.fnz()) ?? new List<CallRecord2>());
            }
            // Each record becomes one CSV line carrying its source dataset name (an empty string
            // when null), and the lines are joined with a separator. An empty page shows a fixed
            // placeholder text instead.
            fromBox.Text = ((list.Count == 0) ? UiText.gnx() : string.Join(UiText.gnw(), from rec in list select rec.RawRecord));
            bool flag3 = chartView != null;
            if (flag3)
            {
                // The pager label and buttons are updated only while alertsTab is selected in
                // mainTabs2. The label shows a 1-based page number and the row count.
                bool flag4 = ((mainTabs2 != null) ? mainTabs2.SelectedTab : null) == alertsTab;
                if (flag4)
                {
                    chartView.SetPageText(UiText.gly() + (currentPage + 1) + UiText.gga() + list.Count + UiText.glz());
                    chartView.BtnPrev.Enabled = (currentPage > 0);
                    // Next is enabled whenever a full page came back. If exactly 50 rows remain,
                    // the next click gets an empty page, which the step-back above turns back into
                    // the last page.
                    chartView.BtnNext.Enabled = (list.Count >= 50);
                }
            }
        }
        private void ShowAnalysisResults(IncidentAnalysis analysis)
        {
            // The grid builds its columns from the summary row's property names in their order, so
            // renaming or reordering a property changes the column headers and their positions.
            var list = analysis.NumberResults.Select(new IncidentSummaryBuilder { incident = analysis }.BuildIncidentSummary).ToList();
            numberGrid.DataSource = list;
            StyleGrid(numberGrid);
            // Auto-sizing is switched off first so the widths set here stick. Only columns
            // narrower than 70 are widened, to header length times 8 clamped to 70–160. For
            // example, a 12-character header gives 96, a 25-character header gives 160, and a null
            // header counts as 10 characters, giving 80.
            bool flag = numberGrid.Columns.Count > 0;
            if (flag)
            {
                numberGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                foreach (DataGridViewColumn dataGridViewColumn in numberGrid.Columns)
                {
                    dataGridViewColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                    bool flag2 = dataGridViewColumn.Width < 70;
                    if (flag2)
                    {
                        dataGridViewColumn.Width = Math.Max(70, Math.Min(160, (dataGridViewColumn.HeaderText?.Length ?? 10) * 8));
                    }
                }
            }
            StringBuilder stringBuilder = new StringBuilder();
            // Appends one report block per number window, each built by
            // IncidentAnalyzer.BuildReportText.
            foreach (NumberActivityWindow window in analysis.NumberResults)
            {
                stringBuilder.AppendLine(IncidentAnalyzer.BuildReportText(window));
            }
            bool flag3 = analysis.CommonTowers.Count > 0;
            if (flag3)
            {
                stringBuilder.AppendLine(UiText.gny());
                foreach (IncidentAnalysis.SharedTower commonTower in analysis.CommonTowers)
                {
                    // Each shared tower becomes one line: site and cell, the mobile numbers seen
                    // on it joined by a separator, and its record total.
                    stringBuilder.AppendLine(UiText.fbm() + commonTower.SiteId + UiText.fzs() + commonTower.CellId + UiText.gnz() + string.Join(UiText.eqz(), commonTower.MobileNumbers) + UiText.goa() + commonTower.TotalRecords + UiText.gob());
                }
            }
            // When the SMS and call counts across all numbers add up to zero, which also holds
            // when NumberResults is empty, an explanatory block is added. It gives the incident
            // time and the before and after window lengths in hours.
            bool flag4 = analysis.NumberResults.Sum((NumberActivityWindow r) => r.BeforeSms + r.DuringSms + r.AfterSms + r.BeforeCalls + r.DuringCalls + r.AfterCalls) == 0;
            if (flag4)
            {
                stringBuilder.AppendLine();
                stringBuilder.AppendLine(UiText.goc());
                stringBuilder.AppendLine(UiText.god() + DateFormatter.FormatDateTime(analysis.Incident.EventDateTime));
                stringBuilder.AppendLine(UiText.goe() + analysis.WindowBefore.TotalHours.ToString(UiText.gjw()) + UiText.gof() + analysis.WindowAfter.TotalHours.ToString(UiText.gjw()) + UiText.gog());
                stringBuilder.AppendLine();
                stringBuilder.AppendLine(UiText.goh());
                stringBuilder.AppendLine(UiText.goi());
                stringBuilder.AppendLine(UiText.goj());
                stringBuilder.AppendLine(UiText.gok());
                stringBuilder.AppendLine(UiText.gol());
            }
            reportText.Text = stringBuilder.ToString();
            // The window bounds come from the first number's result only, so all three tabs use
            // that number's before, during and after ranges.
            NumberActivityWindow numberRecord = analysis.NumberResults.FirstOrDefault<NumberActivityWindow>();
            // Each tab's label shows the records of its own window, summed over all numbers.
            int num = analysis.NumberResults.Sum((NumberActivityWindow r) => r.BeforeRecords);
            int num2 = analysis.NumberResults.Sum((NumberActivityWindow r) => r.DuringRecords);
            int num3 = analysis.NumberResults.Sum((NumberActivityWindow r) => r.AfterRecords);
            // Without a number result or a filter, the tabs are reset to empty grids. Passing -1
            // as the total means no count note is shown.
            bool flag5 = numberRecord != null && analysisFilter != null;
            if (flag5)
            {
                BuildWindowTab(mainTabs.TabPages[1], UiText.ggm(), numberRecord.BeforeWindowStart, numberRecord.BeforeWindowEnd, num);
                BuildWindowTab(mainTabs.TabPages[2], UiText.ggn(), numberRecord.DuringWindowStart, numberRecord.DuringWindowEnd, num2);
                BuildWindowTab(mainTabs.TabPages[3], UiText.ggo(), numberRecord.AfterWindowStart, numberRecord.AfterWindowEnd, num3);
            }
            else
            {
                BuildRecordTab(mainTabs.TabPages[1], new List<CallRecord2>(), -1);
                BuildRecordTab(mainTabs.TabPages[2], new List<CallRecord2>(), -1);
                BuildRecordTab(mainTabs.TabPages[3], new List<CallRecord2>(), -1);
            }
        }
        /// <summary>
        /// Replaces the page's controls with a read-only grid and a bottom bar holding Previous and
        /// Next buttons and a label. The grid pages 100 rows at a time. currentOffset is a local
        /// captured by the button handlers and loadWindow, so each tab keeps its own offset, and a
        /// rebuild starts again at 0.
        /// </summary>
        private void BuildWindowTab(TabPage page, string title, DateTime fromDate, DateTime toDate, int totalCount)
        {
            DisposeChildControls(page);
            Panel panel = new Panel
            {
                Dock = DockStyle.Fill
            };
            DataGridView dataGridView = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                ScrollBars = ScrollBars.Both,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 28
            };
            Panel panel2 = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 36
            };
            Button button = new Button
            {
                Text = UiText.gom(),
                Width = 100,
                Left = 8,
                Top = 6
            };
            Button button2 = new Button
            {
                Text = UiText.gon(),
                Width = 100,
                Left = 116,
                Top = 6
            };
            Label label = new Label
            {
                AutoSize = false,
                Left = 230,
                Top = 8,
                Width = Math.Max(200, page.Width - 250),
                Height = 22,
                Font = new Font(UiText.dso(), 8.5f),
                ForeColor = Color.FromArgb(70, 80, 95)
            };
            panel2.Controls.Add(button);
            panel2.Controls.Add(button2);
            panel2.Controls.Add(label);
            label.Disposed += delegate { label.Font.Dispose(); };
            // The Fill grid is added before the bottom bar, so the bar docks first and the grid
            // takes the remaining space.
            panel.Controls.Add(dataGridView);
            panel.Controls.Add(panel2);
            page.Controls.Add(panel);
            int currentOffset = 0;
            button.Click += delegate (object? _, EventArgs _)
            {
                // Previous steps back 100 rows but never below offset 0.
                currentOffset = Math.Max(0, currentOffset - 100);
                loadWindow();
            };
            button2.Click += delegate (object? _, EventArgs _)
            {
                // Next has no upper bound of its own; it is enabled only when the last load
                // returned a full 100 rows.
                currentOffset += 100;
                loadWindow();
            };
            dataGridView.CellDoubleClick += delegate (object? _, DataGridViewCellEventArgs e)
            {
                OpenRecordDetail(e, dataGridView);
            };
            // loadWindow is a local function, so it can be called here before its declaration to
            // show the first page.
            loadWindow();
            void loadWindow()
            {
                // Without a positive AnalysisFirId nothing is queried: the grid stays empty, the
                // label stays blank and both buttons keep their default enabled state.
                if (this.AnalysisFirId <= 0)
                {
                    return;
                }
                // Queries this window's fromDate to toDate range under the current filter, with
                // the four null arguments left unspecified, taking 100 rows from currentOffset.
                var gridData = datasetStore.QueryCalls(this.AnalysisFirId, analysisFilter, null, null, null, null, fromDate, toDate, currentOffset, 100);
                dataGridView.DataSource = gridData;
                // The row range in the label is computed from the offset, not from the rows
                // returned. Offset 200 shows 201 to 300 even when fewer rows came back.
                label.Text = title + UiText.dwb() + fromDate.ToString(UiText.dwc()) + UiText.dwe() + toDate.ToString(UiText.dwj()) + UiText.dwl() + gridData.Count + UiText.dwq() + (currentOffset + 1) + UiText.ept() + (currentOffset + 100) + UiText.dws() + totalCount;
                button.Enabled = currentOffset > 0;
                button2.Enabled = gridData.Count >= 100;
            }
        }
        /// <summary>
        /// Shows a fixed list in a grid with no paging. Double-clicking a row opens that record's
        /// detail dialog.
        /// </summary>
        private void BuildRecordTab(TabPage page, List<CallRecord2> records, int totalCount = -1)
        {
            DisposeChildControls(page);
            Panel panel = new Panel
            {
                Dock = DockStyle.Fill
            };
            // The note appears only when totalCount exceeds the rows shown and at least one row is
            // shown, for example 500 of 1200. The default of -1 never shows it.
            bool flag = totalCount > records.Count && records.Count > 0;
            if (flag)
            {
                Label value = new Label
                {
                    Dock = DockStyle.Top,
                    Height = 22,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Padding = new Padding(6, 0, 0, 0),
                    Font = new Font(UiText.dso(), 8.5f, FontStyle.Italic),
                    ForeColor = Color.FromArgb(70, 80, 95),
                    Text = UiText.goo() + records.Count.ToString(UiText.eij()) + UiText.ern() + totalCount.ToString(UiText.eij()) + UiText.gop()
                };
                panel.Controls.Add(value);
                value.Disposed += delegate { value.Font.Dispose(); };
            }
            DataGridView dataGridView = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                ScrollBars = ScrollBars.Both,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                DataSource = records
            };
            StyleGrid(dataGridView);
            dataGridView.CellDoubleClick += delegate (object? _, DataGridViewCellEventArgs e)
            {
                // A row index of -1 is the header row, so header double-clicks are ignored. Rows
                // whose bound item is not a CallRecord2 are ignored too.
                if (e.RowIndex >= 0)
                {
                    CallRecord2 callRecord = dataGridView.Rows[e.RowIndex].DataBoundItem as CallRecord2;
                    if (callRecord != null)
                    {
                        using (FrmCdrRecordDetail frmCdrRecordDetail = new FrmCdrRecordDetail(callRecord, null))
                        {
                            frmCdrRecordDetail.ShowDialog(this);
                        }
                    }
                }
            };
            panel.Controls.Add(dataGridView);
            // BringToFront puts the Fill grid ahead of the optional top label in docking order, so
            // the grid fills the space below the label rather than lying under it.
            dataGridView.BringToFront();
            page.Controls.Add(panel);
        }
        private static void DisposeChildControls(Control parent)
        {
            foreach (Control control in parent.Controls.Cast<Control>().ToList())
            {
                control.Dispose();
            }
            parent.Controls.Clear();
        }
        /// <summary>
        /// Returns a copy of the main filter narrowed to one dataset. It clears dataset names,
        /// mobile numbers, the temp-selection flag, the IMEI filter and contact search, so other
        /// criteria from the main view do not hide that dataset's records. The lists are replaced,
        /// not changed in place, so the main filter's lists stay as they were.
        /// </summary>
        private AnalysisParameters CloneFilterForDataset(int datasetId)
        {
            AnalysisParameters parameters = (AnalysisParameters)analysisFilter.Clone();
            parameters.DatasetIds = new List<int> { datasetId };
            parameters.DatasetNames = new List<string>();
            parameters.MobileNumbers = new List<string>();
            parameters.UseTempSelectedDatasets = false;
            parameters.ImeiFilter = null;
            parameters.ContactSearch = null;
            return parameters;
        }
        /// <summary>
        /// Like CloneFilterForDataset but keeps the dataset selection, dropping only the number,
        /// IMEI and contact-search criteria. Both expect analysisFilter to be set. The drill-down
        /// closures call them on every page request, so they use the filter as it is at that
        /// moment.
        /// </summary>
        private AnalysisParameters CloneFilterBase()
        {
            AnalysisParameters parameters = (AnalysisParameters)analysisFilter.Clone();
            parameters.MobileNumbers = new List<string>();
            parameters.ImeiFilter = null;
            parameters.ContactSearch = null;
            return parameters;
        }
        private void OnDrillDownRequested(object? sender, ContactGraphPanel.NodeSelectedArgs? args)
        {
            bool flag = analysisFilter == null || args == null;
            if (flag)
            {
                return;
            }
            switch (args.Kind)
            {
                case 'I':
                    ShowSupportingRecords(UiText.gos() + args.Value, (int offset, int limit) => datasetStore.SearchFilteredCalls(CloneFilterBase(), args.Value, offset, limit, UiText.fnz()));
                    return;
                case 'C':
                    ShowSupportingRecords(UiText.got() + args.Value, (int offset, int limit) => datasetStore.SearchFilteredCalls(CloneFilterBase(), args.Value, offset, limit, UiText.fnz()));
                    return;
                case 'L':
                    {
                        // A location node's value is matched against "SiteId|CellId", so site "A1"
                        // with cell "7" matches "A1|7". When it matches, the query asks for that
                        // site and cell with null dates and no numbers. Otherwise it falls back to
                        // a text search for the raw value.
                        SharedLocation location = summary?.SharedLocations?.FirstOrDefault((SharedLocation r) => r.SiteId + "|" + r.CellId == args.Value);
                        if (location != null)
                        {
                            // The title uses the site id, or the cell id when the site id is blank.
                            ShowSupportingRecords(UiText.gou() + location.SiteOrCellId, (int offset, int limit) => datasetStore.GetCallsForMobileNumbers(AnalysisFirId, null, null, Array.Empty<string>(), location.SiteId, location.CellId, offset, limit));
                        }
                        else
                        {
                            ShowSupportingRecords(UiText.gou() + args.Value, (int offset, int limit) => datasetStore.SearchFilteredCalls(CloneFilterBase(), args.Value, offset, limit, UiText.fnz()));
                        }
                        return;
                    }
                case 'S':
                    {
                        int datasetId;
                        // A dataset node must carry a positive integer id; anything else is
                        // ignored.
                        bool flag2 = !int.TryParse(args.Value, out datasetId) || datasetId <= 0;
                        if (flag2)
                        {
                            return;
                        }
                        DatasetSummary source = summary?.PerDatasetSummaries?.FirstOrDefault((DatasetSummary r) => r.DatasetId == datasetId);
                        // The title names the dataset and its mobile number when the summary lists
                        // it, and falls back to the bare id otherwise.
                        string title = (source == null) ? UiText.goq() + datasetId : UiText.gor() + source.CdrName + UiText.ftp() + source.MobileNumber + UiText.efo();
                        ShowSupportingRecords(title, (int offset, int limit) => datasetStore.GetFilteredCalls(CloneFilterForDataset(datasetId), offset, limit, UiText.fnz()));
                        return;
                    }
            }
        }
        /// <summary>
        /// Opens a modal dialog that calls query with its own offset and limit to fetch each page.
        /// The dialog is disposed when it closes.
        /// </summary>
        private void ShowSupportingRecords(string title, Func<int, int, List<CallRecord2>> query)
        {
            using (FrmCdrSupportingRecords frmCdrSupportingRecords = new FrmCdrSupportingRecords(datasetStore, AnalysisFirId, analysisFilter, title, query))
            {
                frmCdrSupportingRecords.ShowDialog(this);
            }
        }
        /// <summary>
        /// Reads the contact from the clicked row and ignores empty cells. The date range is taken
        /// from contactsView when it exists and stays null otherwise. It is captured once at click
        /// time, so every page in the dialog uses the same range.
        /// </summary>
        private void OpenContactRecords(DataGridViewCellEventArgs e)
        {
            bool flag = e.RowIndex < 0;
            if (!flag)
            {
                DataGridViewRow dataGridViewRow = ContactsMfcGrid.Rows[e.RowIndex];
                string contact = dataGridViewRow.Cells[UiText.gmw()]?.Value?.ToString();
                bool flag2 = string.IsNullOrEmpty(contact);
                if (!flag2)
                {
                    DateTime? fromDate = default(DateTime?);
                    DateTime? toDate = default(DateTime?);
                    contactsView?.GetEffectiveRange(out fromDate, out toDate);
                    ShowSupportingRecords(UiText.gcc() + contact, (int offset, int limit) => datasetStore.GetCallsForMobileNumbers(AnalysisFirId, fromDate, toDate, new[] { contact }, null, null, offset, limit));
                }
            }
        }
        /// <summary>
        /// Reads the caller and callee cells from the clicked row and asks for records matching
        /// that caller list and callee list within AnalysisFirId.
        /// </summary>
        private void OpenTowerRecords(DataGridViewCellEventArgs e)
        {
            bool flag = e.RowIndex < 0;
            if (!flag)
            {
                DataGridViewRow dataGridViewRow = callsGrid2.Rows[e.RowIndex];
                string caller = dataGridViewRow.Cells[UiText.ecz()]?.Value?.ToString();
                string callee = dataGridViewRow.Cells[UiText.eda()]?.Value?.ToString();
                ShowSupportingRecords(UiText.gov() + callee + UiText.fzs() + caller, (int offset, int limit) => datasetStore.QueryCalls(AnalysisFirId, CloneFilterBase(), null, caller, callee, null, null, null, offset, limit));
            }
        }
        /// <summary>
        /// Rows in callsGrid are bound to CallRecord. The full CallRecord2 is loaded again by
        /// RecordId, and nothing opens when the store returns null.
        /// </summary>
        private void OpenRecordSummary(DataGridViewCellEventArgs e)
        {
            bool flag = e.RowIndex < 0;
            if (!flag)
            {
                CallRecord callRecord = callsGrid.Rows[e.RowIndex].DataBoundItem as CallRecord;
                bool flag2 = callRecord != null;
                if (flag2)
                {
                    CallRecord2 detail = datasetStore.GetCallRecord(AnalysisFirId, callRecord.RecordId);
                    bool flag3 = detail != null;
                    if (flag3)
                    {
                        using (FrmCdrRecordDetail frmCdrRecordDetail = new FrmCdrRecordDetail(detail, null))
                        {
                            frmCdrRecordDetail.ShowDialog(this);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// grid defaults to contactsGrid; the window tabs pass their own grid so the same handler
        /// serves them.
        /// </summary>
        private void OpenRecordDetail(DataGridViewCellEventArgs e, DataGridView? grid = null)
        {
            grid = (grid ?? contactsGrid);
            DataGridViewRow row;
            bool flag = e.RowIndex >= 0 && (row = grid.Rows[e.RowIndex]) != null;
            if (flag)
            {
                CallRecord2 callRecord = grid.Rows[e.RowIndex].DataBoundItem as CallRecord2;
                bool flag2 = callRecord != null;
                if (flag2)
                {
                    using (FrmCdrRecordDetail frmCdrRecordDetail = new FrmCdrRecordDetail(callRecord, null))
                    {
                        frmCdrRecordDetail.ShowDialog(this);
                    }
                }
            }
        }
        /// <summary>
        /// The query closure reads the row's cell again on every page request, so it searches the
        /// row's value at that time. It uses analysisFilter directly rather than a clone.
        /// </summary>
        private void OpenRelatedRecords(DataGridViewCellEventArgs e)
        {
            bool flag = e.RowIndex < 0;
            if (!flag)
            {
                DataGridViewRow dataGridViewRow = cellsGrid.Rows[e.RowIndex];
                object value = dataGridViewRow.Cells[UiText.faq()]?.Value;
                if (value != null)
                {
                    ShowSupportingRecords(UiText.gow() + dataGridViewRow.Cells[UiText.faq()].Value, (int offset, int limit) => datasetStore.SearchFilteredCalls(analysisFilter, dataGridViewRow.Cells[UiText.faq()].Value?.ToString(), offset, limit, UiText.fnz()));
                }
            }
        }

        /// <summary>
        /// Uses the first record from GetSelectedRecords(false) and falls back to
        /// GetSelectedDataset. When neither gives a dataset, an information message is shown
        /// instead of the summary.
        /// </summary>
        private void AnalyzeSelection()
        {
            DatasetInfo datasetInfo = (from fir in this.GetSelectedRecords(false)
                                       select fir).FirstOrDefault<DatasetInfo>() ?? this.GetSelectedDataset();
            bool flag = datasetInfo == null;
            if (flag)
            {
                MessageBox.Show(UiText.gox(), UiText.goy(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                this.ShowRecordSummary(datasetInfo);
            }
        }
    }
}
