/*
 * Creates the analyzer window for one case: the services it uses, the designer controls, then the
 * builders in the order their comments need (result tabs and side panel before the split layout,
 * the progress panel before the split reorders the docked controls, the paging bar once the host
 * panel exists). The side panel holds the dataset tree with its filters. The nested helpers below
 * carry the state that the form's handlers, queries and LINQ selectors capture.
 */
using System.Threading;
using System.Threading.Tasks;
using CallAnalysis;
using CallRecords;
using Cdr;
using UiText = App.UiText;
using CallRecord2 = CallRecords.CallRecord2;
using Timer = System.Windows.Forms.Timer;

namespace veldevel.Forms.CDRAnalyzer
{
    public partial class FrmCDRAnalyzer : Form
    {
        /// <summary>
        /// The services are created before any control because they depend on each other.
        /// CallRecordStore wraps the one CdrRepository, ReportBuilder takes that store, and
        /// CdrLinkAnalyzer takes both. Every service handed datasetStore therefore works on the
        /// same repository instance. firId is kept as fallbackFirId, which later names the export
        /// file, goes to the incident editor and tags the audit log.
        /// </summary>
        public FrmCDRAnalyzer(int firId, int? defaultDatasetId = null)
        {
            fallbackFirId = firId;
            this.defaultDatasetId = defaultDatasetId;
            datasetStore = new CdrRepository();
            callRecordLoader = new CallRecordStore(datasetStore);
            reportBuilder = new ReportBuilder(callRecordLoader);
            qualityReporter = new DataQualityReporter();
            incidentAnalyzer = new IncidentAnalyzer(datasetStore);
            linkAnalyzer = new CdrLinkAnalyzer(datasetStore, callRecordLoader);
            reportWriter = new ReportWriter();
            reportExporter = new ReportExporter(datasetStore);
            kmlExporter = new KmlExporter();

            // The designer controls must exist before the builders run, because the builders add
            // to mainTabs2, resultsFlow and bottomBarPanel.
            InitializeComponent();
            BuildResultTabs();
            // BuildContextMenu comes before BuildSidePanel, which attaches cellContextMenu to the
            // tree and appends items to it.
            BuildContextMenu();
            BuildSidePanel();
            BuildFilterPanel();
            BuildMenuStrip();
            CreateProgressPanel();
            SwitchToSplitView();
            BuildSearchBar();
            BuildNavigationBar();
            WireGridDoubleClicks();
            var incidentButton = new Button { Text = UiText.gxw(), AutoSize = true, Margin = new Padding(4, 18, 4, 2) };
            incidentButton.Click += OnIncidentEditorClick;
            resultsFlow.Controls.Add(incidentButton);
            bottomBarPanel.Resize += OnRefreshClick;
            InputLanguageChanged += (s, e) => OnLanguageChange();
            // ChangeNotifier is static, so its event keeps a reference to this form. Removing the
            // handler on FormClosed stops a closed window from being kept alive and from
            // reloading.
            ChangeNotifier.Changed += OnDatasetsChanged;
            FormClosed += (s, e) => ChangeNotifier.Changed -= OnDatasetsChanged;
            // Runs last so that the controls created by all the builders above receive their
            // texts.
            ReapplyCurrentLanguage();
        }

        /// <summary>
        /// An event handler must return void, hence async void. The await resumes on the UI thread.
        /// </summary>
        private async void OnCompactClick(object sender, EventArgs e) => await CompactDatabaseAsync();

        /// <summary>A new incident for the case; once saved, its time becomes the incident picker's time.</summary>
        private void OnIncidentEditorClick(object sender, EventArgs e)
        {
            // The using disposes the dialog once ShowDialog returns. SavedIncident is read only
            // when the dialog ends with OK.
            using var editor = new FrmCdrIncidentEditor(datasetStore, fallbackFirId);
            if (editor.ShowDialog(this) == DialogResult.OK)
                SetPickerDate(editor.SavedIncident.EventDateTime, true);
        }

        /// <summary>Tells other windows that this case changed, without reloading this one again.</summary>
        private void NotifyChanged(int caseId)
        {
            // This form is itself subscribed to ChangeNotifier, so the flag makes
            // OnDatasetsChanged skip the reload that its own RaiseChanged would trigger. The
            // finally clears the flag even if a handler throws; otherwise every later change would
            // be ignored.
            raisingChange = true;
            try
            {
                ChangeNotifier.RaiseChanged(caseId);
            }
            finally
            {
                raisingChange = false;
            }
        }

        /// <summary>Another window changed datasets: the tree is loaded again on this window's thread.</summary>
        private void OnDatasetsChanged(int caseId)
        {
            // BeginInvoke needs a window handle and a live form, hence the checks. It queues the
            // reload on this form's UI thread whichever thread raised the event. The flag only
            // suppresses calls that arrive while this form's own RaiseChanged is running.
            if (!raisingChange && IsHandleCreated && !IsDisposed)
                BeginInvoke(new Action(async () => await ReloadAsync(true)));
        }

        /// <summary>Brings the schema up to date, then loads the case; either failure is shown and the window stays open.</summary>
        private void OnFormLoad(object sender, EventArgs e)
        {
            try
            {
                // A repair failure is reported but does not stop the load below.
                datasetStore.RepairDatabase();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, UiText.duo(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            LoadCaseDetails();
        }

        /// <summary>
        /// The dataset tree with its keyword box, owner and section filters and select-all box on
        /// top, and the analysis summary and the open-report button below it. Tree nodes carry
        /// their check state in StateImageIndex (0 unchecked, 1 checked, 2 partial).
        /// </summary>
        private void BuildSidePanel()
        {
            var panel = new Panel { Padding = new Padding(4) };
            keywordTextBox = new TextBox { Dock = DockStyle.Top };
            keywordTextBox.KeyDown += OnSearchKeyDown;
            ownerCombo = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
            ownerCombo.SelectedIndexChanged += OnFilterChanged2;
            datasetComboBox = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
            datasetComboBox.SelectedIndexChanged += OnSortChanged;
            // ThreeState lets the box show the indeterminate state as well as checked and
            // unchecked.
            favoriteOnlyCheck = new CheckBox { Dock = DockStyle.Top, Text = UiText.SelectAllText(), ThreeState = true };
            favoriteOnlyCheck.CheckStateChanged += OnFavoriteOnlyChanged;
            filterLabel = new Label { Dock = DockStyle.Top, Height = 18, AutoEllipsis = true };
            // HideSelection false keeps the selected node highlighted while focus is in another
            // control.
            cellTree = new TreeView { Dock = DockStyle.Fill, HideSelection = false, StateImageList = CreateCheckImages(), ContextMenuStrip = cellContextMenu };
            cellTree.AfterSelect += OnTreeAfterSelect;
            cellTree.NodeMouseClick += OnTreeMouseClick;
            cellTree.DoubleClick += OnDatasetDoubleClick;
            cellTree.Resize += OnTreeRepaint;
            infoLabel = new Label { Dock = DockStyle.Bottom, Height = 140, AutoEllipsis = true, Text = UiText.NoAnalysisInfo() };
            openResultButton = new Button { Dock = DockStyle.Bottom, Height = 30, Text = UiText.gfl(), Enabled = false };
            openResultButton.Click += OnGenerateAndOpenClick;
            cellContextMenu.Items.Add(new ToolStripSeparator());
            // The handler reads contextRecord when the item is clicked, not when the menu is
            // built. A right click sets it in OnTreeMouseClick just before the menu opens.
            cellContextMenu.Items.Add(UiText.goy(), null, async (s, e) => await ProcessDatasetAsync(contextRecord));
            // The selection is read at click time, so the removal acts on whatever is ticked or
            // focused then.
            cellContextMenu.Items.Add(UiText.gdu(), null, async (s, e) => await RemoveDatasetsAsync(GetSelectedRecords(false)));
            // WinForms docks the last-added control first. The Fill tree, added first, is
            // therefore docked last and takes what is left. The Top controls stack so that the
            // keyword box ends up at the very top, and the button lands below the info label at
            // the very bottom.
            panel.Controls.Add(cellTree);
            panel.Controls.Add(filterLabel);
            panel.Controls.Add(favoriteOnlyCheck);
            panel.Controls.Add(datasetComboBox);
            panel.Controls.Add(ownerCombo);
            panel.Controls.Add(keywordTextBox);
            panel.Controls.Add(infoLabel);
            panel.Controls.Add(openResultButton);
            // The panel is not placed here. It is kept in sidePanel for the split layout that the
            // constructor builds afterwards.
            sidePanel = panel;
        }

        /// <summary>Unchecked, checked and partial boxes, in the order of the node states.</summary>
        private static ImageList CreateCheckImages()
        {
            var images = new ImageList { ImageSize = new Size(16, 16) };
            // Each state here maps to an image index: Normal to 0, Checked to 1, and Checked with
            // Inactive, a greyed tick, to 2. Flat is added to each.
            foreach (var state in new[] { ButtonState.Normal, ButtonState.Checked, ButtonState.Checked | ButtonState.Inactive })
            {
                var bitmap = new Bitmap(16, 16);
                using (var g = Graphics.FromImage(bitmap))
                    ControlPaint.DrawCheckBox(g, 1, 1, 14, 14, state | ButtonState.Flat);
                images.Images.Add(bitmap);
            }
            return images;
        }

        /// <summary>A right click picks the dataset for the context menu, a click on the box ticks it, any other click is a node click.</summary>
        private void OnTreeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                // Selecting the node makes the right click act on it. The early return keeps a
                // right click from ticking the box or running the node click.
                cellTree.SelectedNode = e.Node;
                contextRecord = GetDatasetOfNode(e.Node);
                return;
            }
            // HitTest reports which part of the node was clicked. Only a click on the state image,
            // the check box, toggles the tick.
            if (cellTree.HitTest(e.Location).Location == TreeViewHitTestLocations.StateImage)
                ApplyCheckState(e.Node);
            else
                OnTreeNodeClick(sender, e);
        }

        /// <summary>Exports the records of the given datasets to one CSV file.</summary>
        private async Task HandleExportBatch(List<DatasetInfo> datasets)
        {
            // The suggested file name puts the case id between two UiText parts. A cancelled
            // dialog returns before anything is written.
            using var dialog = new SaveFileDialog { Filter = UiText.grk(), FileName = $"{UiText.grl()}{fallbackFirId}{UiText.grm()}" };
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;
            // The case id is taken from the first dataset, so the list must not be empty; an empty
            // list throws ArgumentOutOfRangeException here.
            var selection = new AnalysisParameters { FirId = datasets[0].FirId, IsFullAnalysis = true };
            selection.DatasetIds.AddRange(datasets.Select(d => d.DatasetId));
            try
            {
                // Task.Run keeps the window responsive while the file is written. After the await,
                // the audit log and the message box run back on the UI thread.
                await Task.Run(() => reportExporter.WriteRecordsCsv(dialog.FileName, datasetStore, AnalysisFirId, selection));
                // The audit entry is written only after the file was written. A failure while
                // logging is caught and shown like a failed export.
                datasetStore.WriteAuditLog(fallbackFirId, UiText.grn(), dialog.FileName);
                MessageBox.Show(this, UiText.gro(), UiText.dtw(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, UiText.grj() + ex.Message, UiText.duo(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Divides by 1024 × 1024 and formats with two decimals in the current culture. For
        /// example, 5,242,880 bytes gives "5.00 MB" and 1,572,864,000 bytes gives "1,500.00 MB" in
        /// en-US.
        /// </summary>
        private static string FormatMegabytes(long bytes) => (bytes / 1048576d).ToString("N2") + " MB";

        /// <summary>
        /// Every call returns a new grid, so each tab gets its own read-only grid without the empty
        /// new-row line.
        /// </summary>
        private static DataGridView CreateRecordGrid() => new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            RowHeadersVisible = false,
            ScrollBars = ScrollBars.Both
        };

        private static Color GetFavoriteTextColor() => Color.DarkGoldenrod;

        private static Color GetSelectedBackColor() => SystemColors.Highlight;

        private static Color GetPlainTextColor() => SystemColors.HighlightText;

        /// <summary>
        /// GetBrightness is the HSL lightness, from 0 to 1. Pure white gives 1.0 and is light,
        /// while RGB 128,128,128 gives about 0.502 and is still light. Only backgrounds below 0.45
        /// count as dark.
        /// </summary>
        private bool IsDarkBackground() => BackColor.GetBrightness() < 0.45f;

        /// <summary>The tree takes the theme's colours; ApplyTreeColors then paints the nodes over them.</summary>
        private void RefreshTreeTheme()
        {
            // Returns without change until BuildSidePanel has created the tree.
            if (cellTree == null)
                return;
            cellTree.BackColor = BackColor;
            cellTree.ForeColor = ForeColor;
        }

        /// <summary>The side panel's button takes the accent colour like the filter panel's buttons.</summary>
        private void ResetToolButtons()
        {
            // Returns without change until BuildSidePanel has created the button.
            if (openResultButton == null)
                return;
            openResultButton.FlatStyle = FlatStyle.Flat;
            openResultButton.BackColor = GetAccentColor();
            openResultButton.ForeColor = ForeColor;
        }

        /// <summary>Analysis can start only while none runs and a dataset is ticked or focused.</summary>
        private void UpdateActionStates() => SetActionEnabled(!isFiltering && GetSelectedRecords(false).Count > 0);

        /// <summary>The incident report under the record tabs keeps a third of their height, at least 120 pixels.</summary>
        private void AdjustBottomPanelHeight()
        {
            // With a client height of 450 pixels the report gets 150. With 300 pixels a third
            // would be 100, so the minimum of 120 applies.
            if (reportText != null && bottomBarPanel != null)
                reportText.Height = Math.Max(120, bottomBarPanel.ClientSize.Height / 3);
        }

        private Task ShowHelpAsync()
        {
            // The using disposes the help form once the modal dialog closes.
            using var help = new Form { Text = UiText.gfj(), Size = new Size(900, 650), StartPosition = FormStartPosition.CenterParent };
            help.Controls.Add(new HelpPanel { Dock = DockStyle.Fill });
            help.ShowDialog(this);
            // ShowDialog blocks until the window is closed, so the task is already complete. It is
            // returned only so callers can await help like the other actions.
            return Task.CompletedTask;
        }

        /// <summary>Adds a result tab holding the given controls, the first of them filling what the others leave.</summary>
        private TabPage AddResultTab(string title, params Control[] controls)
        {
            var page = new TabPage(title);
            // Later entries in the collection are docked first. So the first control, when docked
            // Fill, fills the area the controls after it leave free.
            page.Controls.AddRange(controls);
            mainTabs2.TabPages.Add(page);
            return page;
        }

        /// <summary>The contacts view and the most-contacted panel go into the contacts tab on first use.</summary>
        private void EnsureContactsTab()
        {
            // contactsView doubles as the marker that the tab was already rebuilt, so later calls
            // do nothing.
            if (contactsView != null)
                return;
            contactsView = new ContactsView { Dock = DockStyle.Fill };
            // The view pulls its records through the form's FetchRecords rather than receiving
            // them directly.
            contactsView.SetQuerySupplier(FetchRecords);
            contactsView.ContactsGrid.CellDoubleClick += (s, e) => OpenContactRecords(e);
            contactsPanel = new CallStatisticsPanel { Dock = DockStyle.Bottom, Height = 280 };
            // The plain contacts grid is replaced. The bottom panel is added after the view, so it
            // is docked first and the view fills the rest.
            contactsTab.Controls.Remove(contactsGrid2);
            contactsTab.Controls.Add(contactsView);
            contactsTab.Controls.Add(contactsPanel);
        }

        /// <summary>The IMEI, burst, unresolved-contact and insight tabs.</summary>
        private void EnsureTowerTab()
        {
            // towerTab is assigned only in this method, so once it is set, all four tabs exist and
            // the method returns.
            if (towerTab != null)
                return;
            imeiSummaryGrid = CreateRecordGrid();
            // The summary grid sits at the top, 220 pixels high, above the scan grid.
            imeiSummaryGrid.Dock = DockStyle.Top;
            imeiSummaryGrid.Height = 220;
            imeiScanGrid = CreateRecordGrid();
            // The label starts hidden and fills the same area as the scan grid.
            emptyLabel = new Label { Dock = DockStyle.Fill, Text = UiText.ghr(), TextAlign = ContentAlignment.MiddleCenter, Visible = false };
            // The scan grid comes first so it fills. The summary grid comes last so it is docked
            // first, at the top.
            analysisTab = AddResultTab(UiText.fjt(), imeiScanGrid, emptyLabel, imeiSummaryGrid);
            burstGrid = CreateRecordGrid();
            towerTab = AddResultTab(UiText.fjw(), burstGrid);
            locationGrid = CreateRecordGrid();
            locationTab = AddResultTab(UiText.ghc(), locationGrid);
            insightsPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
            summaryTab = AddResultTab(UiText.fjx(), insightsPanel);
        }

        /// <summary>The tower map with its KML buttons, showing the current location-wise towers.</summary>
        private void ShowMapTabAndRefresh()
        {
            // The tab and its event wiring are created on the first call only, so later calls
            // never attach the handlers twice; they only reload the towers.
            if (mapTab == null)
            {
                mapView = new TowerMap { Dock = DockStyle.Fill };
                exportSelection = new ExportPanel { Dock = DockStyle.Top };
                exportSelection.ExportKmlRequested += OnRefreshClicked;
                exportSelection.OpenGoogleEarthRequested += OnSearchButtonClick;
                mapTab = AddResultTab(UiText.gbn(), mapView, exportSelection);
            }
            // Before any analysis has run, currentResult is null and null is passed to the map.
            mapView.SetTowers(currentResult?.LocationWise);
        }

        /// <summary>The contacts first seen after the incident.</summary>
        private void RefreshLocationTab()
        {
            // The tab is built once; each call reloads the contacts.
            if (towerListTab == null)
            {
                towerListView = new ContactActivityPanel { Dock = DockStyle.Fill };
                towerListTab = AddResultTab(UiText.gbo(), towerListView);
            }
            // Without a result the panel gets an empty list, and the reference is passed on as it
            // is, possibly null.
            towerListView.LoadContacts(currentResult?.AfterIncidentNewContacts ?? new List<ContactSummary>(), currentResult?.AfterIncidentNewContactsReference);
        }

        /// <summary>
        /// The analysis views: the timeline above the calls grid, the call network above its edge
        /// grid, and the two cross-dataset link tabs with their graphs and finding tabs.
        /// </summary>
        private void ApplyAnalysisTab()
        {
            // exportTab is set only in this method, so its presence shows that all the analysis
            // views were built.
            if (exportTab != null)
                return;
            entryList = new TimelineControl { Dock = DockStyle.Top, Height = 220 };
            entryList.EntrySelected += OpenRecordDetail;
            // The timeline is added to the existing calls tab, docked at the top and 220 pixels
            // high.
            callTab.Controls.Add(entryList);
            contactList = new ContactGraphPanel2 { Dock = DockStyle.Fill };
            contactList.ContactSelected += RefreshByNumber;
            contactList.ImeiSelected += RefreshByText;
            callGrid = CreateRecordGrid();
            callGrid.Dock = DockStyle.Bottom;
            callGrid.Height = 200;
            // The graph is added before the grid, so the grid takes the bottom 200 pixels and the
            // graph fills the rest.
            contentPanel.Controls.Add(contactList);
            contentPanel.Controls.Add(callGrid);

            exportPanel = new SummaryPanel { Dock = DockStyle.Top };
            exportPanel.ExportRequested += OnLoadRequested;
            chartFilter = new ContactGraphPanel { Dock = DockStyle.Fill };
            chartFilter.NodeSelected += OnDrillDownRequested;
            box = new TabControl { Dock = DockStyle.Bottom, Height = 240 };
            box.TabPages.AddRange(new[] { new TabPage(UiText.gch()), new TabPage(UiText.gci()), new TabPage(UiText.gcj()), new TabPage(UiText.gck()) });
            // The graph fills, the finding tabs take the bottom 240 pixels and the summary panel
            // sits at the top.
            exportTab = AddResultTab(UiText.ghd(), chartFilter, box, exportPanel);

            linkFilter = new ContactGraphPanel { Dock = DockStyle.Fill };
            linkFilter.NodeSelected += RunWithAnalysis;
            linkContactsGrid = CreateRecordGrid();
            linkTabs = new TabControl { Dock = DockStyle.Bottom, Height = 240 };
            linkTabs.TabPages.AddRange(new[] { new TabPage(UiText.gcp()), new TabPage(UiText.gcq()), new TabPage(UiText.gcr()), new TabPage(UiText.gcs()), new TabPage(UiText.gis()) });
            // Only the fifth finding tab, at index 4, gets a grid here.
            linkTabs.TabPages[4].Controls.Add(linkContactsGrid);
            timelineTab = AddResultTab(UiText.gbg(), linkFilter, linkTabs);
            // The tab strip is rebuilt so that the new tabs appear. If analysisView is null,
            // nothing happens.
            ApplyTabTitles();
        }

        /// <summary>The tab strip shows the current tab titles.</summary>
        private void ApplyTabTitles() => analysisView?.RebuildTabButtons();

        /// <summary>
        /// The nested contexts hold the state that a handler or query needs as fields. Being
        /// nested, they can reach the form's private members through Owner, so Owner must be set
        /// before any method runs.
        /// </summary>
        private sealed class ImportProgressContext
        {
            public FrmCDRAnalyzer Owner;
            /// <summary>
            /// Progress&lt;T&gt; captures the SynchronizationContext at construction. If it is
            /// created on the UI thread, its reports run there while the reprocessing runs
            /// elsewhere.
            /// </summary>
            public Progress<(int, int, string)> Progress;

            internal int RunImportWithProgress() => Owner.datasetStore.ReprocessAllDatasets(Progress);
        }

        private sealed class NumberRefreshContext
        {
            public FrmCDRAnalyzer Owner;
            public ContactNode Node;

            /// <summary>
            /// Node.Number is read when the query runs, not when the context is made. offset and
            /// limit pass straight to the search for paging.
            /// </summary>
            internal List<CallRecord2> QueryPrimaryNumberCalls(int offset, int limit) =>
                new SearchContext { owner = Owner, searchText = Node.Number }.SearchRecords(offset, limit);
        }

        private sealed class NumberQueryContext
        {
            public FrmCDRAnalyzer Owner;
            public string Number;

            /// <summary>
            /// Searches for a fixed number string with the same paging as the node-based query
            /// above.
            /// </summary>
            internal List<CallRecord2> QueryNumberCalls(int offset, int limit) =>
                new SearchContext { owner = Owner, searchText = Number }.SearchRecords(offset, limit);
        }

        private sealed class DatasetFilterContext
        {
            public List<int> DatasetIds;

            /// <summary>
            /// A linear search of DatasetIds, which must be set before the context is used as a
            /// filter.
            /// </summary>
            internal bool ContainsDataset(DatasetInfo dataset) => DatasetIds.Contains(dataset.DatasetId);
        }

        /// <summary>
        /// The search toolbar over the records grid: typing restarts a short timer, and when it
        /// fires the text becomes the records filter and the first page is loaded again.
        /// </summary>
        private sealed class SearchBarState
        {
            public FrmCDRAnalyzer Owner;
            public Panel ToolbarPanel;
            public Button ActionButton;
            public Timer DebounceTimer;

            /// <summary>
            /// Stopping and restarting resets the countdown, so the filter is committed only after
            /// the typing has paused for one full interval.
            /// </summary>
            internal void RestartDebounceTimer(object sender, EventArgs e)
            {
                DebounceTimer.Stop();
                DebounceTimer.Start();
            }

            internal void OnFilterCommitted(object sender, EventArgs e)
            {
                // Stopping the timer cancels any pending tick, so an explicit commit does not run
                // a second load when the timer fires. Going back to page 0 makes the new filter
                // start from the first page.
                DebounceTimer.Stop();
                Owner.activityFilterText = Owner.searchBox.Text.Trim();
                Owner.firstPageIndex = 0;
                Owner.LoadActivityPage();
            }

            internal void OnFilterCleared(object sender, EventArgs e)
            {
                Owner.searchBox.Clear();
                // Commits the emptied text at once instead of waiting for the timer.
                OnFilterCommitted(sender, e);
            }

            internal void OnLayoutResized(object sender, EventArgs e) => LayoutActionButton();

            internal void LayoutActionButton()
            {
                // The button is right-aligned inside the panel's padding, and the search box
                // stretches to 8 pixels short of it, but never below 80 pixels. For example, a
                // width of 600, right padding of 4 and a 75-pixel button give Left 521, and a box
                // at Left 10 becomes 503 wide.
                ActionButton.Left = ToolbarPanel.ClientSize.Width - ToolbarPanel.Padding.Right - ActionButton.Width;
                Owner.searchBox.Width = Math.Max(80, ActionButton.Left - Owner.searchBox.Left - 8);
            }
        }

        /// <summary>The selectors and row builders that the form hands to LINQ, created once and shared.</summary>
        private sealed class DelegateCache
        {
            /// <summary>
            /// A single instance is shared. The static Func fields match the signatures of the
            /// instance methods below, so each can hold a delegate bound to Shared.
            /// </summary>
            public static readonly DelegateCache Shared = new DelegateCache();
            public static Func<DatasetSummary, string> MobileNumberSelector;
            public static Func<DatasetSummary, string> MobileNumberKey;
            public static Func<SubjectActivity, int> cap;
            public static Func<SubjectActivity, int> TotalActivityKey;
            public static Func<SubjectActivity, string> FirNoKeySelector;
            public static Func<LocationSubject, string> FirSummaryNoSelector;

            internal string MobileNumberOfUsage(DatasetSummary subject) => subject.MobileNumber;

            internal string MobileNumberKeyOf(DatasetSummary subject) => subject.MobileNumber;

            internal int TotalActivityOf(SubjectActivity subject) => subject.TotalActivity;

            internal int TotalActivityKeyOf(SubjectActivity subject) => subject.TotalActivity;

            /// <summary>
            /// Null and empty FirNo both map to the same UiText value, so they group under one key.
            /// A FirNo of only spaces is kept as it is.
            /// </summary>
            internal string FirNoOrDefault(SubjectActivity subject) => string.IsNullOrEmpty(subject.FirNo) ? UiText.eiv() : subject.FirNo;

            internal string FirNoOrDefaultSummary(LocationSubject subject) => string.IsNullOrEmpty(subject.FirNo) ? UiText.eiv() : subject.FirNo;

            internal int DatasetIdOf(DatasetInfo dataset) => dataset.DatasetId;

            /// <summary>
            /// A missing PsName takes a default text. Trimming makes " X " and "X" compare equal.
            /// </summary>
            internal string TrimmedPsName(DatasetInfo dataset) => (dataset.PsName ?? UiText.dtb()).Trim();

            internal bool IsNonEmptyText(string text) => !string.IsNullOrWhiteSpace(text);

            internal string PassThroughText(string text) => text;

            internal bool IsPrimaryNumber(ContactNode node) => node.IsPrimary;

            /// <summary>
            /// Used as a filter before EdgesToRows, which calls Select on node.Edges and would
            /// throw if it were null.
            /// </summary>
            internal bool IsPrimaryEdge(ContactNode node) => node.IsPrimary && node.Edges != null;

            internal IEnumerable<CallSummary2<string, string, int, string, int, int, string, string>> EdgesToRows(ContactNode node) =>
                node.Edges.Select(new EdgeSelectionContext { flag = node }.MapCallSummaryRow);

            /// <summary>A panel left from an earlier layout is one that hosts a tab control.</summary>
            internal bool IsSearchPanel(Panel panel) => panel.Controls.OfType<TabControl>().Any();

            /// <summary>
            /// Nine cells in a fixed order that the grid's columns must follow.
            /// </summary>
            internal IReadOnlyList<string> CallToCells(CallRecord2 call) => new[]
            {
                call.CallDateTimeFormatted, call.MobileNumber, call.OtherParty, call.CallType, call.Direction,
                call.DurationFormatted, call.CellId, call.SiteId, call.Imei
            };

            internal IReadOnlyList<string> CellToRow(CellSummary tower, int index) => new[]
            {
                (index + 1).ToString(), ResolveLocation(tower.Location), tower.CellId, tower.SiteId, tower.Lac,
                tower.ObservationCount.ToString(), tower.FirstObservedFormatted, tower.LastObservedFormatted,
                tower.TotalDurationFormatted, tower.Latitude?.ToString(), tower.Longitude?.ToString()
            };

            internal IReadOnlyList<string> CellToStatsRow(CellSummary tower, int index) => new[]
            {
                (index + 1).ToString(), ResolveLocation(tower.Location), tower.CellId, tower.SiteId,
                tower.ObservationCount.ToString(), tower.IncomingCount.ToString(), tower.OutgoingCount.ToString(),
                tower.IncomingSmsCount.ToString(), tower.OutgoingSmsCount.ToString(), tower.Latitude?.ToString(), tower.Longitude?.ToString()
            };

            internal IReadOnlyList<string> ContactToRow(ContactSummary contact, int index) => new[]
            {
                (index + 1).ToString(), contact.ContactNumber, contact.FirstContactAfterIncidentFormatted, contact.LastContactFormatted,
                contact.TotalCalls.ToString(), contact.TotalSms.ToString(), contact.TotalIncoming.ToString(),
                contact.TotalOutgoing.ToString(), contact.TotalActivity.ToString()
            };

            internal object CellToObservationRow(CellSummary tower, int index) => new
            {
                Index = index + 1,
                Location = ResolveLocation(tower.Location),
                tower.CellId,
                tower.SiteId,
                tower.Lac,
                tower.ObservationCount,
                tower.FirstObservedFormatted,
                tower.LastObservedFormatted,
                tower.TotalDurationFormatted,
                tower.Latitude,
                tower.Longitude
            };
        }
    }
}
