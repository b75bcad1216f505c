using System.Drawing;
using System.IO;
using System.Windows.Forms;
using CallAnalysis;
using CallRecords;
using ClosedXML.Excel;
using veldevel.Forms.CDRAnalyzer;
using Xunit;
using CallRecord = CallAnalysis.CallRecord;
using CallRecord2 = CallRecords.CallRecord2;

namespace CdrAnalyzerTests
{
    /// <summary>One test a job of the window, each ending where it can end here.</summary>
    public sealed class JobTests : IDisposable
    {
        private readonly WindowFixture window = new WindowFixture();

        public JobTests() => window.Show();

        public void Dispose() => window.Dispose();

        private static readonly DateTime Day = new DateTime(2025, 3, 5, 14, 0, 0);

        private static AnalysisReport Report() => new AnalysisReport
        {
            Summary = new NumberSummary { TotalRecords = 1234, TotalCalls = 1000 },
            Towers = new List<CellSummary> { new CellSummary { CellId = "C1", SiteId = "S1", ObservationCount = 7, Latitude = 28.6, Longitude = 77.2, FirstObserved = Day, LastObserved = Day } },
            ImeiSummary = new List<DeviceSummary> { new DeviceSummary { Imei = "111", FirstSeen = Day, LastSeen = Day }, new DeviceSummary { Imei = "222", FirstSeen = Day, LastSeen = Day } },
            BurstActivity = new List<ActivityWindow> { new ActivityWindow { Calls = 20, Start = Day, End = Day } },
            UnresolvedContacts = new List<NumberSummary2> { new NumberSummary2 { Number = "999", FirstSeen = Day, LastSeen = Day } },
        };

        private static CrossDatasetFindings Findings() => new CrossDatasetFindings
        {
            PerDatasetSummaries = { new DatasetSummary { DatasetId = 1, MobileNumber = "9000000001", CdrName = "A" }, new DatasetSummary { DatasetId = 2, MobileNumber = "9000000002", CdrName = "B" } },
            SharedImeis = { new ImeiSharing { Imei = "35000", Subjects = { new DatasetSummary { DatasetId = 1, CdrName = "A", FirNo = "F1" }, new DatasetSummary { DatasetId = 2, CdrName = "B" } } } },
            DirectContacts = { new DirectContact { SubjectA = "A", MobileA = "9000000001", SubjectB = "B", MobileB = "9000000002", CallCount = 3, FirstContact = Day, LastContact = Day } },
        };

        [Fact]
        public void Import_is_refused_with_the_licence_diagnostics_when_there_is_no_licence()
        {
            using var dialogs = new DialogAnswerer();
            window.Call("OnLoadAsync2", window.Form, EventArgs.Empty);
            dialogs.Pump(300);
            Assert.Contains(dialogs.Seen, s => s.Contains("REASON: LICENSE_FILE_MISSING"));
            Assert.DoesNotContain(dialogs.Seen, s => s.EndsWith("FrmCdrImport"));
        }

        [Fact]
        public void Analysis_process_data_and_comparison_stop_at_the_licence_check()
        {
            using var dialogs = new DialogAnswerer();
            dialogs.Wait((Task)window.Call("RunAnalysisAsync"));
            window.Call("OnMenuCommandAsync", window.Form, EventArgs.Empty);
            dialogs.Wait((Task)window.Call("LoadDataAsync2"));
            Assert.Equal(3, dialogs.Seen.Count(s => s.Contains("LICENSE_FILE_MISSING")));
            Assert.False(window.Get<bool>("isFiltering"));
            Assert.False(window.Get<Panel>("progressPanel").Visible);
        }

        [Fact]
        public void A_theme_from_the_menu_recolours_the_window_and_is_kept_as_the_current_theme()
        {
            var item = window.Get<ToolStripMenuItem>("fileMenu").DropDownItems.OfType<ToolStripMenuItem>().Last();
            item.PerformClick();
            Assert.Equal(Color.FromArgb(45, 45, 48), window.Form.BackColor);
            Assert.Equal(window.Form.BackColor, window.Get<GroupBox>("filterGroup").BackColor);
            Assert.True(item.Checked);
        }

        [Fact]
        public void The_dataset_info_box_shows_the_focused_dataset()
        {
            window.Set("records", new List<DatasetInfo> { new DatasetInfo { DatasetId = 4, FirId = 1, OwnerMobile = "9876543210", FileName = "cdr.csv" } });
            window.Call("RebuildTree", (object)null);
            var tree = window.Get<TreeView>("cellTree");
            tree.SelectedNode = tree.Nodes[0].Nodes[0];
            using var dialogs = new DialogAnswerer();
            window.Call("OnOpenSelectedClick", window.Form, EventArgs.Empty);
            Assert.Contains(dialogs.Seen, s => s.Contains("9876543210") && s.Contains("cdr.csv"));
        }

        [Fact]
        public void Overview_cards_show_the_call_statistics()
        {
            window.Call("ShowSummary", new NumberSummary { TotalRecords = 1234, TotalCalls = 1000 });
            var cards = window.Get<FlowLayoutPanel>("flowOverview").Controls.Cast<Control>().ToList();
            Assert.Equal(18, cards.Count);
            Assert.Equal(1234.ToString("N0"), cards[0].Controls[0].Text);
            Assert.Contains("os-card-name\">fit<", (string)window.Call("BuildStatisticsCardsHtml"));
        }

        [Fact]
        public void Timeline_towers_and_network_fill_their_views()
        {
            window.Call("LoadMobileNumbers", new List<CallRecord> { new CallRecord { RecordId = 1 }, new CallRecord { RecordId = 2 } });
            window.Call("LoadMobileNumbers", Report().Towers);
            var primary = new ContactNode { Number = "1", IsPrimary = true, Edges = { new CallPairSummary { TargetNumber = "5", CallCount = 2 }, new CallPairSummary { TargetNumber = "6" } } };
            window.Call("LoadMobileNumbers", new List<ContactNode> { primary, new ContactNode { Number = "5", Edges = { new CallPairSummary() } } });

            Assert.Equal(2, window.Get<DataGridView>("callsGrid").Rows.Count);
            Assert.Equal(1, window.Get<DataGridView>("callsGrid2").Rows.Count);
            var edges = window.Get<DataGridView>("callGrid");
            Assert.Equal(2, edges.Rows.Count);
            Assert.Equal("5", ((CallSummary2<string, string, int, string, int, int, string, string>)edges.Rows[0].DataBoundItem).TargetNumber);
        }

        [Fact]
        public void Device_burst_unresolved_and_insight_views_show_the_report()
        {
            var report = Report();
            report.Insights = new ContactScoreReport { Overview = new NumberSummary() };
            window.Get<TabControl>("mainTabs2").SelectedTab = window.Get<TabPage>("analysisTab");
            window.Call("BindAnalysisReport", report);
            Assert.Equal(2, window.Get<DataGridView>("imeiSummaryGrid").Rows.Count);
            Assert.True(window.Get<Label>("emptyLabel").Visible);
            Assert.Equal(1, window.Get<DataGridView>("burstGrid").Rows.Count);
            Assert.Equal(1, window.Get<DataGridView>("locationGrid").Rows.Count);
            Assert.Equal(12, window.Get<FlowLayoutPanel>("insightsPanel").Controls.Count);
        }

        [Fact]
        public void Cross_dataset_links_list_shared_devices_and_flag_favourite_datasets()
        {
            window.Set("records", new List<DatasetInfo> { new DatasetInfo { DatasetId = 1, IsFavorite = true } });
            window.Get<TabControl>("mainTabs2").SelectedTab = window.Get<TabPage>("exportTab");
            window.Call("BindLinkAnalysis", Findings());
            var devices = WindowFixture.Descendants(window.Get<TabControl>("box").TabPages[0]).OfType<DataGridView>().Single();
            var row = (DeviceSubjectLink<string, string, string, string>)devices.Rows[0].DataBoundItem;
            Assert.Equal("35000", row.Imei);
            Assert.NotEqual(App.UiText.dtb(), row.Flag);
            Assert.Single(window.Get<DataGridView>("cellsGrid").Rows.Cast<DataGridViewRow>(), r => r.DefaultCellStyle.Font?.Bold == true);
        }

        [Fact]
        public void Incident_correlation_lists_each_number_and_its_report()
        {
            var incident = new IncidentEvent { EventName = "E", EventDateTime = new DateTime(2025, 3, 5, 14, 0, 0) };
            var window1 = new NumberActivityWindow { MobileNumber = "9000000001", Incident = incident, BeforeCalls = 2, DuringSms = 1 };
            window.Call("ShowAnalysisResults", new IncidentAnalysis { Incident = incident, NumberResults = { window1 } });
            var grid = window.Get<DataGridView>("numberGrid");
            Assert.Equal(1, grid.Rows.Count);
            Assert.Contains("9000000001", window.Get<TextBox>("reportText").Text);
        }

        [Fact]
        public void Data_quality_text_lists_only_the_problems_found()
        {
            window.Call("ShowSummary", new DatasetQualityReport { TotalRecords = 10 });
            var clean = window.Get<TextBox>("textBoxB").Lines.Length;
            window.Call("ShowSummary", new DatasetQualityReport { TotalRecords = 10, DuplicateRecords = 3, MissingImei = 1 });
            Assert.Equal(clean + 2, window.Get<TextBox>("textBoxB").Lines.Length);
        }

        [Fact]
        public void Charts_are_laid_out_two_a_row_on_a_wide_tab()
        {
            window.Call("PrepareChartHost");
            var layout = window.Get<TableLayoutPanel>("chartLayout");
            layout.Size = new Size(1000, 600);
            window.Get<List<ChartSeries>>("chartCards").AddRange(Enumerable.Range(0, 3).Select(i => new ChartSeries()));
            window.Call("LayoutChartCards");
            Assert.Equal(3, layout.Controls.OfType<ChartPanel>().Count());
            Assert.Equal(2, layout.ColumnCount);
        }

        [Fact]
        public void The_paging_bar_allows_next_only_after_a_full_page()
        {
            window.Get<TabControl>("mainTabs2").SelectedTab = window.Get<TabPage>("callTab");
            var bar = window.Get<PageNavigationBar>("chartView");
            window.Call("UpdatePagerState", 500);
            Assert.True(bar.BtnNext.Enabled);
            Assert.False(bar.BtnPrev.Enabled);
            window.Call("UpdatePagerState", 499);
            Assert.False(bar.BtnNext.Enabled);
        }

        [Fact]
        public void Supporting_records_page_through_the_query_500_at_a_time()
        {
            var asked = new List<(int, int)>();
            using var dialogs = new DialogAnswerer();
            window.Call("ShowSupportingRecords", "t", (Func<int, int, List<CallRecord2>>)((offset, limit) =>
            {
                asked.Add((offset, limit));
                return new List<CallRecord2> { new CallRecord2 { MobileNumber = "1" } };
            }));
            Assert.Equal((0, 500), asked.Single());
            Assert.Contains(dialogs.Seen, s => s.EndsWith("|1|FrmCdrSupportingRecords"));
        }

        [Fact]
        public void The_current_tab_exports_to_a_workbook()
        {
            window.Set("callStatistics", new NumberSummary { TotalRecords = 42 });
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xlsx");
            window.Call("ExportTabToWorkbook", window.Get<TabPage>("overviewTab"), path);
            using var workbook = new XLWorkbook(path);
            Assert.Equal("42", workbook.Worksheet(1).Cell(2, 2).GetString());
        }

        [Fact]
        public void The_analysis_report_is_written_as_html_workbook_and_pdf()
        {
            var filter = new AnalysisParameters { FirId = 1, FirNo = "FIR-1" };
            var writer = window.Get<ReportExporter>("reportExporter");
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Assert.Contains("FIR-1", writer.BuildAnalysisHtml(filter, Report()));
            writer.WriteAnalysisWorkbook(path + ".xlsx", filter, Report());
            using (var workbook = new XLWorkbook(path + ".xlsx"))
                Assert.Contains(workbook.Worksheets, ws => ws.CellsUsed().Any(c => c.GetString() == "C1"));
            writer.WriteAnalysisPdf(path + ".pdf", filter, Report());
            Assert.StartsWith("%PDF", File.ReadAllText(path + ".pdf"));
        }

        [Fact]
        public void The_comparison_workbook_is_written_from_the_findings()
        {
            window.Set("summary", Findings());
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xlsx");
            window.Call("ExportTabToWorkbook", window.Get<TabPage>("exportTab"), path);
            using var workbook = new XLWorkbook(path);
            Assert.Contains(workbook.Worksheets, ws => ws.CellsUsed().Any(c => c.GetString() == "35000"));
        }

        [Fact]
        public void Kml_export_places_the_towers_of_the_current_filter()
        {
            var options = (IncidentAnalysisOptions)window.Call("BuildKmlOptions", new AnalysisParameters { FirId = 1 });
            var kml = window.Get<KmlExporter>("kmlExporter").ExportDocument(options, Report().Towers, new List<CallRecord>());
            Assert.Contains("<Placemark", kml);
            Assert.Contains("77.2", kml);
        }

        [Fact]
        public void The_incident_editor_shows_its_inputs_and_keeps_open_when_the_name_is_blank()
        {
            var inputs = new List<Type>();
            bool editorOpenAfterSave = false;
            using var warnings = new DialogAnswerer(answers: f => !(f is FrmCdrIncidentEditor));
            using var editorTimer = new System.Windows.Forms.Timer { Interval = 50 };
            editorTimer.Tick += (s, e) =>
            {
                var editor = Application.OpenForms.OfType<FrmCdrIncidentEditor>().FirstOrDefault();
                if (editor == null)
                    return;
                editorTimer.Stop();
                inputs.AddRange(editor.Controls.Cast<Control>().Where(c => c is TextBox || c is DateTimePicker).Select(c => c.GetType()));
                ((Button)editor.AcceptButton).PerformClick();
                editorOpenAfterSave = editor.Visible && editor.DialogResult == DialogResult.None;
                editor.DialogResult = DialogResult.Cancel;
            };
            editorTimer.Start();

            WindowFixture.Descendants(window.Form).OfType<Button>().Single(b => b.Text == "gxw").PerformClick();

            Assert.Equal(6, inputs.Count(t => t == typeof(TextBox)));
            Assert.Single(inputs, typeof(DateTimePicker));
            Assert.Equal("gyf", Assert.Single(warnings.Seen).Split('|')[1]);
            Assert.True(editorOpenAfterSave);
        }

        [Fact]
        public void Help_opens_in_its_own_window()
        {
            using var dialogs = new DialogAnswerer();
            dialogs.Wait((Task)window.Call("ShowHelpAsync"));
            Assert.Single(dialogs.Seen);
        }
    }
}
