/*
 * Drives the analyser window's progress display, status-strip labels, incident date pickers,
 * result tabs, contacts search toolbar, page navigation bar and per-tab Excel export. A load
 * starts with BeginProgress, sends ProgressInfo updates to ReportProgress, and ends with
 * EndProgress. The record-count label is copied into the status-strip labels by SyncStatusLabels.
 * The incident picker drives the from/to pickers through ApplyTimeRangeOffsets, and the isLoading
 * and isBusy flags keep programmatic picker changes from re-running that work. ExportTabToWorkbook
 * picks the sheet writers by matching the page against known tab fields and saves a workbook with
 * at least one sheet, unless the report writer handles the export tab.
 */
using CallAnalysis;
using CallRecords;
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace veldevel.Forms.CDRAnalyzer
{
    public partial class FrmCDRAnalyzer : Form
    {
        // Show progress bars
        private void BeginProgress()
        {
            // Every control is null-checked, so this can run before the progress controls exist
            // without throwing.
            if (progressPanel != null)
                progressPanel.Visible = true;
            if (cancelButton != null)
            {
                cancelButton.Enabled = true;
                // Each run starts with the cancel button enabled and showing its standard caption.
                cancelButton.Text = App.UiText.gfx();
            }
            if (progressBar != null)
                progressBar.Value = 0;
            if (progressLabel != null)
                progressLabel.Text = App.UiText.gfy();
            if (progressBar2 != null)
            {
                // The second bar gets a fixed continuous 0–100 range, so ReportProgress can assign
                // its clamped percentage directly.
                progressBar2.Visible = true;
                progressBar2.Style = ProgressBarStyle.Continuous;
                progressBar2.Minimum = 0;
                progressBar2.Maximum = 100;
                progressBar2.Value = 0;
            }
        }

        // Hide progress bars
        private void EndProgress()
        {
            // Hides the panel and the status-strip bar but leaves the first bar's value alone;
            // BeginProgress resets it to zero on the next run.
            if (progressPanel != null)
                progressPanel.Visible = false;
            if (cancelButton != null)
            {
                cancelButton.Enabled = true;
                cancelButton.Text = App.UiText.gfx();
            }
            if (progressBar2 != null)
                progressBar2.Visible = false;
        }

        // Progress shown in the progress bar + status labels
        private void ReportProgress(ProgressInfo info)
        {
            // Ignores null updates and updates that arrive after the form is disposed, so no
            // control of a closed form is touched.
            if (info == null || IsDisposed)
                return;

            // Clamps the percentage because ProgressBar.Value throws ArgumentOutOfRangeException
            // outside Minimum to Maximum. For example, 130 becomes 100 and -5 becomes 0.
            int pctInt = Math.Max(0, Math.Min(100, info.Percent));

            if (progressBar != null)
                progressBar.Value = pctInt;
            if (progressBar2 != null)
            {
                // Makes the second bar visible again in case EndProgress hid it earlier.
                progressBar2.Visible = true;
                progressBar2.Value = pctInt;
            }

            // Falls back to a default stage caption when the stage is null, empty or whitespace.
            var stage = string.IsNullOrWhiteSpace(info.Stage) ? App.UiText.gfz() : info.Stage;
            string text;
            // With a known total, the text holds the stage, the done and total counts (both using
            // the same format string) and the percentage. For example, Done 250, Total 1000 and
            // Percent 25 shows both counts and then 25. With no total, only the stage and
            // percentage appear.
            if (info.Total > 0)
            {
                text = $"{stage}{App.UiText.ggc()}{info.Done.ToString(App.UiText.eij())}{App.UiText.fzs()}{info.Total.ToString(App.UiText.eij())}{App.UiText.gga()}{pctInt}{App.UiText.ggb()}";
            }
            else
            {
                text = $"{stage}{App.UiText.gga()}{pctInt}{App.UiText.ggb()}";
            }

            // The same text goes to the progress panel's label and to the status-strip label.
            if (progressLabel != null)
                progressLabel.Text = text;
            if (statusLabel2 != null)
                statusLabel2.Text = text;
        }

        // Adds the two status labels to the StatusStrip, left of the progress bar.
        private void AddStatusLabels()
        {
            // Returns when there is no status strip or the labels were already created, so
            // repeated calls never add duplicates.
            if (statusStrip == null || statusText != null)
                return;

            // statusText starts with the same text and dark red colour that UpdateRecordCountLabel
            // uses for an empty selection, until SyncStatusLabels copies the current values.
            statusText = new ToolStripStatusLabel
            {
                Name = App.UiText.ggd(),
                Text = App.UiText.geu(),
                ForeColor = Color.DarkRed,
                Font = new Font(App.UiText.dso(), 8.5f, FontStyle.Bold),
                BorderSides = ToolStripStatusLabelBorderSides.Right,
                BorderStyle = Border3DStyle.Etched
            };

            // Spring makes statusCount take up the remaining strip width.
            statusCount = new ToolStripStatusLabel
            {
                Name = App.UiText.gge(),
                Text = App.UiText.ges(),
                ForeColor = Color.FromArgb(40, 80, 120),
                Font = new Font(App.UiText.dso(), 8.5f),
                Spring = true,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoToolTip = false
            };

            // Insert near the end, before the progress bar (so it sits just left of the bar).
            int insertIndex = statusStrip.Items.Count;
            // When the second progress bar is on the strip, the labels go just before it;
            // otherwise they are appended at the end.
            if (progressBar2 != null)
            {
                int idx = statusStrip.Items.IndexOf(progressBar2);
                if (idx >= 0)
                    insertIndex = idx;
            }
            // Both inserts use the same index. Inserting statusCount first and then statusText
            // leaves statusText on the left with statusCount after it.
            statusStrip.Items.Insert(insertIndex, statusCount);
            statusStrip.Items.Insert(insertIndex, statusText);
            // Copies the current dateLabel and statusLabel values at once, so the new labels don't
            // keep their initial text.
            SyncStatusLabels();
        }

        /// <summary>
        /// Mirrors dateLabel into statusText and statusLabel into statusCount, both text and
        /// colour; each pair is skipped unless both of its controls exist.
        /// </summary>
        private void SyncStatusLabels()
        {
            if (statusText != null && dateLabel != null)
            {
                statusText.Text = dateLabel.Text;
                statusText.ForeColor = dateLabel.ForeColor;
            }
            if (statusCount != null && statusLabel != null)
            {
                statusCount.Text = statusLabel.Text;
                statusCount.ForeColor = statusLabel.ForeColor;
            }
        }

        /// <summary>
        /// Rebuilds dateLabel from the current selection and then mirrors it onto the status strip.
        /// </summary>
        private void UpdateRecordCountLabel()
        {
            if (dateLabel == null)
                return;

            // An empty result from GetSelectedRecords(true) shows the empty-selection text in dark
            // red and stops here.
            var cReport = GetSelectedRecords(true);
            if (cReport.Count == 0)
            {
                dateLabel.Text = App.UiText.geu();
                dateLabel.ForeColor = Color.DarkRed;
                SyncStatusLabels();
                return;
            }
            // Counts distinct FirId values among the records. A single FirId shows only the record
            // count. Several show the FirId count and the record count; for example, 12 records
            // across 3 FirIds shows 3 and 12.
            var distinctFiles = cReport.Select(p => p.FirId).Distinct().Count();
            dateLabel.Text = distinctFiles <= 1
                ? $"{App.UiText.ggf()}{cReport.Count}"
                : $"{App.UiText.ggg()}{distinctFiles}{App.UiText.ggh()}{cReport.Count}{App.UiText.ggi()}";
            dateLabel.ForeColor = Color.FromArgb(40, 80, 120);
            SyncStatusLabels();
        }

        // The incident time counts only when the user checked the picker.
        private DateTime? GetPickerDate()
        {
            // Returns null when the picker is missing or unchecked, which the callers treat as
            // having no incident time.
            if (timePicker != null && timePicker.Checked)
                return timePicker.Value;
            return null;
        }

        /// <summary>
        /// Returns early while isLoading is set, so Checked changes made by SetPickerDate and
        /// ResetDatePicker don't recurse into offsets and result refresh.
        /// </summary>
        private void OnDateCheckedChanged(object sender, EventArgs e)
        {
            if (isLoading)
                return;
            ApplyTimeRangeOffsets();
            OnResultChanged(sender, e);
        }

        /// <summary>
        /// Ignored while filtering, while isLoading2 is set, or while isBusy is set by
        /// ApplyTimeRangeOffsets, so those programmatic changes don't start another recalculation.
        /// </summary>
        private void OnDateValueChanged(object sender, EventArgs e)
        {
            if (isFiltering || isLoading2 || isBusy)
                return;
            ApplyTimeRangeOffsets();
            OnResultChanged(sender, e);
        }

        // Moves the from/to pickers to the incident time minus/plus the chosen windows.
        private void ApplyTimeRangeOffsets()
        {
            if (fromPicker == null || toPicker == null)
                return;

            // In full-analysis mode, the from/to pickers are left as the user set them.
            if (IsFullAnalysisChecked())
                return;

            var pick = GetPickerDate();
            if (!pick.HasValue)
                return;

            // Null-conditional access passes null to ParseTimeWindow when a combo or its selection
            // is missing.
            var before = ParseTimeWindow(beforeWindowCombo?.SelectedItem?.ToString());
            var after = ParseTimeWindow(afterWindowCombo?.SelectedItem?.ToString());

            // isBusy makes OnDateValueChanged return while the pickers move; the finally clears it
            // even if assigning a value throws.
            isBusy = true;
            try
            {
                // A zero or negative window leaves that bound unchanged. For example, an incident
                // at 14:00 with a two-hour before window and a zero after window moves only the
                // from picker, to 12:00.
                if (before > TimeSpan.Zero)
                {
                    fromPicker.Value = pick.Value - before;
                    // Checking the picker makes the computed bound active.
                    fromPicker.Checked = true;
                }
                if (after > TimeSpan.Zero)
                {
                    toPicker.Value = pick.Value + after;
                    toPicker.Checked = true;
                }
            }
            finally { isBusy = false; }
        }

        /// <summary>
        /// Sets the incident picker from the incident times on the records, widening the set of
        /// candidates until some are found.
        /// </summary>
        private void SyncDatePickerFromData()
        {
            if (timePicker == null)
                return;

            // Starts with GetSelectedRecords(true); if that is empty it tries
            // GetSelectedRecords(false).
            var candidates = GetSelectedRecords(true);
            List<DateTime> dates;
            if (candidates.Count == 0)
            {
                // Nothing selected — consider everything loaded.
                candidates = GetSelectedRecords(false);
                if (candidates.Count == 0)
                {
                    // As a last resort, uses the single dataset returned by GetSelectedDataset.
                    var primary = GetSelectedDataset();
                    if (primary != null)
                        candidates = new List<DatasetInfo> { primary };
                }
            }
            if (candidates.Count == 0)
            {
                ResetDatePicker();
                return;
            }

            // Collects distinct non-null incident times; candidates without one are ignored.
            dates = candidates.Where(p => p.IncidentDateTime.HasValue)
                .Select(p => p.IncidentDateTime.Value)
                .Distinct()
                .ToList();

            // A single shared time is applied and the picker is checked even at midnight, because
            // checkIfMidnight is true and keepChecked is null; SetPickerDate then recomputes the
            // from/to range.
            if (dates.Count == 1)
            {
                SetPickerDate(dates[0], null, true);
                return;
            }
            // When the candidates hold several different times, the picker is left as it is.
            if (dates.Count > 1)
            {
                return;
            }

            // When no candidate has an incident time, the picker falls back through
            // ResetDatePicker.
            ResetDatePicker();
        }

        // Falls back to the start date, keeping a checked picker time on the same day.
        private void ResetDatePicker()
        {
            if (timePicker == null)
                return;
            // With fromDate known, the picker moves to it, unless a checked picker already holds a
            // time on the same day, in which case that time is kept. For example, fromDate 5 March
            // 00:00 with a checked picker at 5 March 09:30 keeps 09:30. Either way the picker ends
            // unchecked.
            if (fromDate.HasValue)
            {
                DateTime? current = timePicker.Checked ? timePicker.Value : (DateTime?)null;
                DateTime target = fromDate.Value;
                if (current.HasValue && current.Value.Date == target.Date)
                    target = current.Value;
                SetPickerDate(target, false, false);
                return;
            }
            // Without fromDate, a checked picker is unchecked, and Checked is set under
            // isLoading so OnDateCheckedChanged returns early.
            if (timePicker.Checked)
            {
                isLoading = true;
                timePicker.Checked = false;
                isLoading = false;
            }
        }

        // Update value + Checked without firing the value-changed handler.
        private void SetPickerDate(DateTime value, bool? keepChecked = null, bool checkIfMidnight = false)
        {
            if (timePicker == null)
                return;

            // isLoading covers only the two assignments, so OnDateCheckedChanged returns early;
            // ApplyTimeRangeOffsets is then called directly, exactly once.
            isLoading = true;
            timePicker.Value = value;
            // An explicit keepChecked wins. Otherwise the picker is checked when checkIfMidnight
            // is set or the time isn't exactly midnight, so a bare date such as 5 March 00:00
            // stays unchecked by default.
            timePicker.Checked = keepChecked ?? (checkIfMidnight || value.TimeOfDay != TimeSpan.Zero);
            isLoading = false;

            // Recomputes the from/to range; this does nothing when the picker ended unchecked.
            ApplyTimeRangeOffsets();
        }

        /// <summary>
        /// Passes incidentDate to datasetStore for the given datasets and copies it onto the
        /// matching in-memory records.
        /// </summary>
        private void AssignIncidentDates(IEnumerable<DatasetInfo> datasets, DateTime incidentDate)
        {
            var filter = new DatasetFilterContext();
            if (datasets == null)
                return;

            // Keeps only positive ids with duplicates removed; if none are left, nothing is passed
            // on or changed.
            filter.DatasetIds = datasets.Select(p => p.DatasetId).Where(id => id > 0).Distinct().ToList();
            if (filter.DatasetIds.Count == 0)
                return;

            // The FirId comes from the first dataset when it is positive, otherwise from
            // fallbackFirId.
            int target = datasets.First().FirId > 0 ? datasets.First().FirId : fallbackFirId;
            datasetStore.SetRecordTimestamps(target, filter.DatasetIds, incidentDate);

            // Every record the filter matches gets the same incident time, so the loaded records
            // carry the date passed to datasetStore.
            foreach (var record in records.Where(filter.ContainsDataset))
            {
                record.IncidentDateTime = incidentDate;
            }
        }

        // Checks that the incident date picker is set and holds a sensible year.
        private bool ValidateDatePicker(out string error, bool forExport = false)
        {
            // error stays null when validation succeeds.
            error = null;
            var picker = timePicker;
            // A missing or unchecked picker fails with an export-specific or general message;
            // focus moves to the picker when one exists.
            if (picker == null || !picker.Checked)
            {
                error = forExport ? App.UiText.ggk() : App.UiText.ggj();
                picker?.Focus();
                return false;
            }

            // Years outside 1990 to 2100 are rejected, with both ends allowed: 1990 passes and
            // 1989 fails.
            if (picker.Value.Year < 1990 || picker.Value.Year > 2100)
            {
                error = App.UiText.ggl();
                picker.Focus();
                return false;
            }

            return true;
        }

        private void SetTextPair(string first = null, string second = null)
        {
        }

        /// <summary>
        /// Creates a new four-page tab control, with a read-only number grid on its first page and
        /// a report text box under it, replacing whatever bottomBarPanel held.
        /// </summary>
        private void BuildResultTabs()
        {
            mainTabs = new TabControl
            {
                Dock = DockStyle.Fill
            };
            mainTabs.TabPages.Add(App.UiText.fjf());
            mainTabs.TabPages.Add(App.UiText.ggm());
            mainTabs.TabPages.Add(App.UiText.ggn());
            mainTabs.TabPages.Add(App.UiText.ggo());

            numberGrid = new DataGridView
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
            StyleGrid(numberGrid);

            // Only the first page gets a control here; the other three pages start empty.
            mainTabs.TabPages[0].Controls.Add(numberGrid);

            reportText = new TextBox
            {
                Dock = DockStyle.Bottom,
                Height = 120,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Font = new Font(App.UiText.dso(), 9F)
            };

            // Clearing first drops any previous tab control. With Fill and Bottom docking, the
            // text box becomes a 120-pixel strip along the bottom and the tabs fill the rest.
            bottomBarPanel.Controls.Clear();
            bottomBarPanel.Controls.Add(mainTabs);
            bottomBarPanel.Controls.Add(reportText);
        }

        // Puts a search toolbar above the contacts grid.
        private void BuildSearchBar()
        {
            // The state object holds the toolbar panel, the action button and the debounce timer,
            // and receives their events.
            var state = new SearchBarState();
            state.Owner = this;
            // Returns when the tab or grid is missing, or when searchBox already exists, so the
            // toolbar is built only once.
            if (sectionsTab == null || contactsGrid == null)
                return;
            if (searchBox != null)
                return;

            state.ToolbarPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 36,
                Padding = new Padding(6, 4, 6, 4)
            };

            var caption = new Label
            {
                Text = App.UiText.ggp(),
                AutoSize = true,
                Location = new Point(8, 8),
                Font = new Font(App.UiText.dso(), 9F)
            };

            // Anchored left and right, the box stretches as the toolbar panel widens.
            searchBox = new TextBox
            {
                Location = new Point(64, 5),
                Width = 280,
                Height = 24,
                Font = new Font(App.UiText.dso(), 9F),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            new ToolTip().SetToolTip(searchBox, App.UiText.ggq());

            state.ActionButton = new Button
            {
                Text = App.UiText.ggr(),
                Width = 60,
                Height = 24,
                Location = new Point(352, 5),
                FlatStyle = FlatStyle.Flat,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };

            // Text changes go to the state's RestartDebounceTimer, the 350 ms timer's Tick goes to
            // OnFilterCommitted, button clicks go to OnFilterCleared, and toolbar resizes go to
            // OnLayoutResized.
            state.ToolbarPanel.Resize += state.OnLayoutResized;
            state.DebounceTimer = new Timer { Interval = 350 };
            state.DebounceTimer.Tick += state.OnFilterCommitted;
            searchBox.TextChanged += state.RestartDebounceTimer;
            state.ActionButton.Click += state.OnFilterCleared;

            state.ToolbarPanel.Controls.Add(caption);
            state.ToolbarPanel.Controls.Add(searchBox);
            state.ToolbarPanel.Controls.Add(state.ActionButton);

            // Layout is suspended while the grid is moved out of the tab into a host panel and
            // restyled, and resumed once the host is in place.
            sectionsTab.SuspendLayout();
            sectionsTab.Controls.Remove(contactsGrid);
            contactsGrid.Dock = DockStyle.Fill;
            contactsGrid.ColumnHeadersVisible = true;
            contactsGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            contactsGrid.ColumnHeadersHeight = 28;
            contactsGrid.ScrollBars = ScrollBars.Both;
            contactsGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;

            // The grid is added before the toolbar, so the top-docked toolbar is laid out first
            // and the filled grid takes the space below it.
            var host = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0)
            };
            host.Controls.Add(contactsGrid);
            host.Controls.Add(state.ToolbarPanel);
            sectionsTab.Controls.Add(host);
            sectionsTab.ResumeLayout(true);
            // Positions the action button once the resumed layout has set the final sizes.
            state.LayoutActionButton();
        }

        /// <summary>
        /// Replaces any navigation bars on the tab pages or the bottom panel with one new bar wired
        /// to the print, export and paging handlers.
        /// </summary>
        private void BuildNavigationBar()
        {
            if (bottomPanel == null)
                return;

            // Remove existing controls from tab pages and the panel
            foreach (TabPage page in mainTabs2.TabPages)
            {
                // ToList takes a snapshot before removal so the live control collection isn't
                // changed while it is enumerated; each removed bar is disposed.
                foreach (var ctrl in page.Controls.OfType<PageNavigationBar>().ToList())
                {
                    page.Controls.Remove(ctrl);
                    ctrl.Dispose();
                }
            }

            foreach (var ctrl in bottomPanel.Controls.OfType<PageNavigationBar>().ToList())
            {
                bottomPanel.Controls.Remove(ctrl);
                ctrl.Dispose();
            }

            var navBar = new PageNavigationBar();
            navBar.PrintClicked += OnPrintClick;
            navBar.ExportExcelClicked += OnExportAsync;
            navBar.PrevClicked += OnPreviousPageClick;
            navBar.NextClicked += OnNextPageClick;
            navBar.SetPageText(App.UiText.ggs());
            // Starts with a default page text and the Previous/Next buttons hidden until
            // UpdateNavigationState decides.
            navBar.SetNavVisible(false);
            bottomPanel.Controls.Add(navBar);
            // The z-order calls set the stacking of the bar and mainTabs2, which also decides
            // their docking order.
            navBar.SendToBack();
            mainTabs2.BringToFront();
            // The same bar instance is kept as both chartView and chartOverlay.
            chartView = navBar;
            chartOverlay = navBar;
            // Removing the handler before adding it keeps it attached only once, however often
            // this method runs.
            mainTabs2.SelectedIndexChanged -= OnFilterChanged;
            mainTabs2.SelectedIndexChanged += OnFilterChanged;
            UpdateNavigationState();
            analysisView?.RebuildTabButtons();
            ApplyPanelColors();
        }

        // Previous/Next follow the selected tab.
        private void UpdateNavigationState()
        {
            // Previous/Next show only for sectionsTab, callTab and alertsTab; every other tab gets
            // the default page text.
            if (chartView == null)
                return;
            bool isAnalysis = mainTabs2.SelectedTab == sectionsTab;
            bool isFir = mainTabs2.SelectedTab == callTab;
            bool isIdentified = mainTabs2.SelectedTab == alertsTab;
            chartView.SetNavVisible(isAnalysis | isFir | isIdentified);
            // sectionsTab keeps whatever page text it already has.
            if (isAnalysis)
                return;

            if (isFir)
            {
                // For callTab, the pager follows the count of analysisTask's timeline when there
                // is one.
                if (analysisTask?.Timeline != null)
                {
                    UpdatePagerState(analysisTask.Timeline.Count);
                    return;
                }
                chartView.SetPageText(App.UiText.dtb());
                return;
            }

            if (isIdentified)
            {
                // For alertsTab, RefreshPage updates the page when analysisFilter is set.
                if (analysisFilter != null)
                {
                    RefreshPage();
                    return;
                }
                chartView.SetPageText(App.UiText.dtb());
                return;
            }

            chartView.SetPageText(App.UiText.dtb());
        }

        // Writes the contents of the given tab to an Excel workbook at the given path.
        private void ExportTabToWorkbook(TabPage page, string path)
        {
            // The using disposes the workbook on every path, including the early return for the
            // export tab.
            using (var workbook = new XLWorkbook())
            {
                // Tabs are compared by reference in this order, and the first match decides which
                // sheets are written.
                if (page == overviewTab)
                {
                    WriteSummarySheet(workbook);
                }
                else if (page == sectionsTab)
                {
                    AddDataGridViewWorksheet(workbook, App.UiText.gbb(), contactsGrid);
                }
                else if (page == contactsTab)
                {
                    AddDataGridViewWorksheet(workbook, App.UiText.ggt(), ContactsMfcGrid);
                }
                else if (page == callTab)
                {
                    AddDataGridViewWorksheet(workbook, App.UiText.gbd(), callsGrid);
                    // callTab gets a second sheet of burst activity windows only when the result
                    // has at least one.
                    if (currentResult?.BurstActivity?.Count > 0)
                        AddWorksheet<ActivityWindow>(workbook, App.UiText.ggu(), currentResult.BurstActivity);
                }
                else if (page == historyTab)
                {
                    WriteTowersSheet(workbook);
                }
                else if (page == mapTab)
                {
                    AddTowerLocationListToWorkbook(workbook);
                }
                else if (page == cellDetailTab)
                {
                    // Writes three heading cells, then the tower table with its header on row 5,
                    // leaving row 4 empty.
                    var sheet = workbook.Worksheets.Add(App.UiText.ggv());
                    sheet.Cell(1, 1).Value = App.UiText.ggw();
                    sheet.Cell(2, 1).Value = App.UiText.ggx();
                    sheet.Cell(3, 1).Value = App.UiText.ggy();
                    if (currentResult?.Towers != null)
                        WriteTowerRows(sheet, 5, currentResult.Towers);
                }
                else if (page == routesTab)
                {
                    AddDataGridViewWorksheet(workbook, App.UiText.ggz(), callGrid);
                }
                else if (page == locationsTab)
                {
                    AddDataGridViewWorksheet(workbook, App.UiText.gbg(), cellsGrid);
                }
                else if (page == tabExtra)
                {
                    AddDataGridViewWorksheet(workbook, App.UiText.gbi(), numberGrid);
                }
                else if (page == towerListTab)
                {
                    AddAfterIncidentNewContactsToWorkbook(workbook);
                }
                else if (page == chartsTab)
                {
                    AddAnalysisSheetsToWorkbook(workbook);
                }
                else if (page == alertsTab)
                {
                    var wsNotes = workbook.Worksheets.Add(App.UiText.gha());
                    // A missing text box falls back to the default text.
                    wsNotes.Cell(1, 1).Value = fromBox?.Text ?? App.UiText.dtb();
                    wsNotes.Column(1).Width = 100;
                }
                else if (page == notesTab)
                {
                    var wsCell = workbook.Worksheets.Add(App.UiText.fjy());
                    wsCell.Cell(1, 1).Value = textBoxB?.Text ?? App.UiText.dtb();
                    wsCell.Column(1).Width = 80;
                }
                else if (page == searchTab)
                {
                    // The contacts sheet is added only when the result has contacts; the grid
                    // sheet follows in either case.
                    if (currentResult?.Contacts != null)
                        AddWorksheet<ContactSummary2>(workbook, App.UiText.fjr(), currentResult.Contacts);
                    AddDataGridViewWorksheet(workbook, App.UiText.ghb(), FindDataGridView(page));
                }
                else if (page == summaryTab)
                {
                    WriteSummarySheet(workbook);
                    AddDataGridViewWorksheet(workbook, App.UiText.fjx(), FindDataGridView(page));
                }
                else if (page == analysisTab)
                {
                    AddDataGridViewWorksheet(workbook, App.UiText.fjt(), imeiSummaryGrid);
                    AddDataGridViewWorksheet(workbook, App.UiText.fju(), imeiScanGrid);
                }
                else if (page == towerTab)
                {
                    AddDataGridViewWorksheet(workbook, App.UiText.fjw(), burstGrid);
                }
                else if (page == locationTab)
                {
                    AddDataGridViewWorksheet(workbook, App.UiText.ghc(), locationGrid);
                }
                else if (page == exportTab)
                {
                    // When summary exists, reportExporter writes the file and the method returns
                    // before SaveAs, so the workbook built here is never saved.
                    if (summary != null)
                    {
                        reportExporter.WriteComparisonWorkbook(path, summary);
                        return;
                    }
                    AddDataGridViewWorksheet(workbook, App.UiText.ghd(), FindDataGridView(page));
                }
                else
                {
                    // Any other tab exports its grid under a sheet name derived from the tab text,
                    // or gets a placeholder sheet when FindGrid returns null.
                    DataGridView grid = FindDataGridView(page);
                    if (grid != null)
                        AddDataGridViewWorksheet(workbook, _get_safe_worksheet_name(page.Text), grid);
                    else
                        workbook.Worksheets.Add(App.UiText.ghe()).Cell(1, 1).Value = App.UiText.ghf();
                }

                // Ensure we have at least one worksheet
                if (workbook.Worksheets.Count == 0)
                {
                    // ClosedXML refuses to save a workbook without worksheets, so a placeholder
                    // sheet is added.
                    workbook.Worksheets.Add(App.UiText.ghe()).Cell(1, 1).Value = App.UiText.ghg();
                }

                workbook.SaveAs(path);
            }
        }

        /// <summary>
        /// Writes a two-column label/value sheet of call statistics; when callStatistics is null, a
        /// new NumberSummary is used so the sheet still appears.
        /// </summary>
        private void WriteSummarySheet(XLWorkbook workbook)
        {
            SheetWriterState state = default;
            NumberSummary stats = callStatistics ?? new NumberSummary();
            state.worksheet = workbook.Worksheets.Add(App.UiText.fir());
            state.worksheet.Cell(1, 1).Value = App.UiText.fis();
            state.worksheet.Cell(1, 2).Value = App.UiText.eqx();
            // Rows start at 2 under the header row. state is passed by ref, so any change
            // WriteCell makes to rowNumber carries over to the next call.
            state.rowNumber = 2;
            WriteCell(App.UiText.fit(), stats.TotalRecords, ref state);
            WriteCell(App.UiText.fiu(), stats.TotalCalls, ref state);
            WriteCell(App.UiText.fiv(), stats.IncomingCalls, ref state);
            WriteCell(App.UiText.fiw(), stats.OutgoingCalls, ref state);
            WriteCell(App.UiText.fdn(), stats.IncomingSmsCount, ref state);
            WriteCell(App.UiText.fdo(), stats.OutgoingSmsCount, ref state);
            WriteCell(App.UiText.fiy(), stats.UniqueContacts, ref state);
            WriteCell(App.UiText.fiz(), stats.UniqueCellTowers, ref state);
            WriteCell(App.UiText.fjc(), DescribeTopContact(stats), ref state);
            WriteCell(App.UiText.ghh(), GetPrimaryTowerText(), ref state);
            state.worksheet.Columns().AdjustToContents();
        }

        private void WriteTowersSheet(XLWorkbook workbook)
        {
            // With no result, an empty list is used and the sheet holds only the header row.
            var towers = currentResult?.Towers ?? new List<CellSummary>();
            WriteTowerRows(workbook.Worksheets.Add(App.UiText.fjs()), 1, towers);
        }

        /// <summary>
        /// Writes 11 header cells on headerRow and one numbered row per tower beneath it.
        /// </summary>
        private static void WriteTowerRows(IXLWorksheet sheet, int headerRow, IList<CellSummary> towers)
        {
            string[] headers =
            {
                App.UiText.eqj(), App.UiText.eqg(), App.UiText.elj(), App.UiText.elk(), App.UiText.ent(), App.UiText.eqk(),
                App.UiText.eqs(), App.UiText.eqt(), App.UiText.eeb(), App.UiText.eql(), App.UiText.eqm()
            };
            for (int i = 0; i < headers.Length; i++)
            {
                sheet.Cell(headerRow, i + 1).Value = headers[i];
            }

            int row = headerRow + 1;
            int index = 1;
            // A null list is treated as empty.
            foreach (var tower in towers ?? Array.Empty<CellSummary>())
            {
                // index numbers the towers from 1, whatever headerRow is.
                sheet.Cell(row, 1).Value = index++;
                sheet.Cell(row, 2).Value = ResolveLocation(tower.Location);
                sheet.Cell(row, 3).Value = tower.CellId ?? App.UiText.dtb();
                sheet.Cell(row, 4).Value = tower.SiteId ?? App.UiText.dtb();
                sheet.Cell(row, 5).Value = tower.Lac ?? App.UiText.dtb();
                sheet.Cell(row, 6).Value = tower.ObservationCount;
                // The first and last observation columns get a date number format on top of the
                // value set.
                sheet.Cell(row, 7).SetValue(tower.FirstObservedFormatted);
                sheet.Cell(row, 7).Style.NumberFormat.Format = App.UiText.fbd();
                sheet.Cell(row, 8).SetValue(tower.LastObservedFormatted);
                sheet.Cell(row, 8).Style.NumberFormat.Format = App.UiText.fbd();
                sheet.Cell(row, 9).Value = tower.TotalDurationFormatted ?? App.UiText.dtb();
                // Latitude and longitude cells are left blank when the value is missing, rather
                // than holding zero.
                if (tower.Latitude.HasValue)
                    sheet.Cell(row, 10).Value = tower.Latitude.Value;
                if (tower.Longitude.HasValue)
                    sheet.Cell(row, 11).Value = tower.Longitude.Value;
                row++;
            }
            // Column widths are fitted to the contents, measuring only rows 1 to 60.
            sheet.Columns().AdjustToContents(1, 60);
        }
    }
}
