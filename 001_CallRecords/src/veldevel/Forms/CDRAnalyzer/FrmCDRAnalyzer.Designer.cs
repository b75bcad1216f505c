using System.Threading;
using CallAnalysis;
using CallRecords;
using Cdr;
using veldevel.Forms.CDRAnalyzer.Controls;

namespace veldevel.Forms.CDRAnalyzer
{
    partial class FrmCDRAnalyzer
    {
        private System.ComponentModel.IContainer components = null;

        // Controls created by InitializeComponent.
        private TabControl mainTabs2;
        private TabPage overviewTab, sectionsTab, contactsTab, callTab, historyTab, cellDetailTab, routesTab, locationsTab, tabExtra, chartsTab, alertsTab, notesTab, searchTab;
        private FlowLayoutPanel flowOverview, buttonFlow2;
        private DataGridView contactsGrid, contactsGrid2, callsGrid, callsGrid2, cellsGrid;
        private Panel mapPanel, contentPanel, bottomBarPanel, hiddenPanel;
        private Label noteLabel, footerLabel, filterLabel2;
        private TextBox fromBox, textBoxB;
        private Button buttonOne, buttonTwo, actionButton2, actionButton;
        private ComboBox firComboBox;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel statusLabel2;
        private ToolStripProgressBar progressBar2;

        // Layout built by the Build* methods.
        private MenuStrip mainMenu;
        private ToolStripMenuItem fileMenu;
        private SplitContainer mainSplit;
        private Panel bottomPanel, filterPanel, rightPanel, progressPanel;
        private GroupBox filterGroup;
        private FlowLayoutPanel resultsFlow, bottomFlowPanel;
        private TabStripPanel analysisView;
        private Button collapseButton, cancelButton, applyButton;
        private ProgressBar progressBar;
        private Label progressLabel, statusLabel, dateLabel, countLabel, idleLabel, hourLabel, dayLabel;
        private ToolStripStatusLabel statusText, statusCount;
        private ToolTip hintToolTip, helpToolTip;
        private DateTimePicker fromPicker, toPicker, timePicker;
        private ComboBox beforeWindowCombo, afterWindowCombo;
        private TextBox imeiTextBox, contactSearchBox, searchBox, reportText;
        private RadioButton summaryRadio, detailRadio;
        private TabControl mainTabs;
        private DataGridView numberGrid;
        private ContextMenuStrip cellContextMenu;
        private TableLayoutPanel chartLayout;

        // Side panel with the dataset tree.
        private Control sidePanel;
        private TreeView cellTree;
        private CheckBox favoriteOnlyCheck;
        private TextBox keywordTextBox;
        private ComboBox ownerCombo, datasetComboBox;
        private Label infoLabel, filterLabel;
        private Button openResultButton;

        // Result tabs and the panels they hold.
        private TabPage mapTab, towerListTab, summaryTab, analysisTab, towerTab, locationTab, exportTab, timelineTab;
        private DataGridView callGrid, imeiSummaryGrid, imeiScanGrid, burstGrid, locationGrid, linkContactsGrid;
        private Label emptyLabel;
        private FlowLayoutPanel insightsPanel;
        private TabControl box, linkTabs;
        private PageNavigationBar chartView, chartOverlay;
        private ContactGraphPanel chartFilter, linkFilter;
        private SummaryPanel exportPanel;
        private ExportPanel exportSelection;
        private CallStatisticsPanel contactsPanel;
        private ContactsView contactsView;
        private ContactGraphPanel2 contactList;
        private TimelineControl entryList;
        private TowerMap mapView;
        private ContactActivityPanel towerListView;

        // Services.
        private CdrRepository datasetStore;
        private CallRecordStore callRecordLoader;
        private ReportBuilder reportBuilder;
        private DataQualityReporter qualityReporter;
        private IncidentAnalyzer incidentAnalyzer;
        private CdrLinkAnalyzer linkAnalyzer;
        private ReportWriter reportWriter;
        private ReportExporter reportExporter;
        private KmlExporter kmlExporter;
        private CallRecordImporter importer;

        /// <summary>Made on first use: its formats are read from UiText when the type is first touched.</summary>
        private CallRecordImporter callRecordImporter => importer ??= new CallRecordImporter(new CallRecordParser(), datasetStore);

        // Case, selection and analysis state.
        private int fallbackFirId;
        private int? defaultDatasetId, pendingDatasetId;
        private string currentFirNo, defaultPsName, defaultAccName, underSection, incidentDateText;
        private DateTime? fromDate, toDate;
        private List<DatasetInfo> records = new List<DatasetInfo>();
        private DatasetInfo contextRecord;
        private List<string> mobileNumbers = new List<string>();
        private AnalysisParameters analysisFilter;
        private AnalysisResult analysisTask;
        private AnalysisReport currentResult;
        private NumberSummary callStatistics;
        private CrossDatasetFindings summary, overrideAnalysis;
        private IncidentAnalysis alertSettings;
        private List<ChartSeries> chartCards = new List<ChartSeries>();
        private CancellationTokenSource cancelSource;
        private string lastSearchText, exportedFilePath, lastExportPath, activityFilterText;
        private int currentPage, firstPageIndex, secondPageIndex, currentColumnCount = -1, savedSplitterDistance;
        private bool raisingChange, isLoading, isLoading2, isBusy, isBusy2, isFiltering, isLayouting, sidebarCollapsed, collapsedByWidth;
        private Color normalAccent = Color.FromArgb(0, 120, 215), activeAccent = Color.FromArgb(200, 120, 0);

        /// <summary>The case the analysis runs for: the filter's when it names one, else the case the form was opened for.</summary>
        private int AnalysisFirId => analysisFilter != null && analysisFilter.FirId > 0 ? analysisFilter.FirId : fallbackFirId;

        /// <summary>The contacts tab's grid, which the contacts view owns.</summary>
        private DataGridView ContactsMfcGrid => contactsView?.ContactsGrid;
    }
}
