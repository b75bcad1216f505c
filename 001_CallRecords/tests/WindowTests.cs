/*
 * Tests drive the main analyzer window without a message loop, building it through a fixture and
 * reaching its private fields and methods by reflection. Each test gets its own fixture, which
 * points the data folder at a fresh temp directory and installs a WinForms synchronization context
 * before creating the form, then disposes the form afterwards. The tests call private methods by
 * name and read or set private fields. They check layout, progress clamping, the sidebar collapse
 * thresholds, time-window parsing, filter matching, the section combo's items and how tree check
 * marks spread.
 */
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using CallRecords;
using veldevel.Forms.CDRAnalyzer;
using Xunit;

namespace CdrAnalyzerTests
{
    /// <summary>The main window as Program.Main creates it, reached through its private members.</summary>
    public class WindowFixture : IDisposable
    {
        /// <summary>
        /// Covers instance and static members, public or not, so private helpers can be found by
        /// name.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        public WindowFixture()
        {
            // A random name under the temp path gives each fixture its own data folder instead of
            // a shared location.
            AppEnvironment.DataFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // Installed before the form is built, so anything reading
            // SynchronizationContext.Current during construction finds a WinForms context rather
            // than none.
            System.Threading.SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Form = new FrmCDRAnalyzer(1);
        }

        public FrmCDRAnalyzer Form { get; }

        /// <summary>
        /// GetField returns null for an unknown name, so a misspelled field fails with
        /// NullReferenceException, and a wrong T fails at the cast.
        /// </summary>
        public T Get<T>(string field) => (T)typeof(FrmCDRAnalyzer).GetField(field, Any).GetValue(Form);

        public void Set(string field, object value) => typeof(FrmCDRAnalyzer).GetField(field, Any).SetValue(Form, value);

        /// <summary>
        /// Picks the method by name, argument count and each non-null argument fitting its
        /// parameter type. Single throws if no overload fits, or if more than one does, which can
        /// happen when a null argument fits several. Returns the boxed result, or null for a void
        /// method.
        /// </summary>
        public object Call(string method, params object[] args) =>
            typeof(FrmCDRAnalyzer).GetMethods(Any).Single(m => m.Name == method && m.GetParameters().Length == args.Length
                && m.GetParameters().Zip(args, (p, a) => a == null || p.ParameterType.IsInstanceOfType(a)).All(ok => ok)).Invoke(Form, args);

        /// <summary>Shows the window as Application.Run would, answering the dialogs its start opens.</summary>
        public void Show()
        {
            // The answerer lives only around Show and the pumping, so it handles just the dialogs
            // opened while the window starts.
            using var dialogs = new DialogAnswerer();
            Form.Show();
            dialogs.Pump(1500);
        }

        /// <summary>Every control under the given one, depth first.</summary>
        public static IEnumerable<Control> Descendants(Control control) =>
            control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

        public void Dispose() => Form.Dispose();
    }

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh window, which Dispose
    /// closes afterwards.
    /// </summary>
    public sealed class WindowTests : IDisposable
    {
        private readonly WindowFixture window = new WindowFixture();

        public void Dispose() => window.Dispose();

        [Fact]
        public void The_window_opens_with_menu_result_tabs_side_panel_and_status_strip()
        {
            var form = window.Form;
            Assert.True(form.MainMenuStrip.Items.Count >= 6);
            var split = form.Controls.OfType<SplitContainer>().Single();
            Assert.Single(WindowFixture.Descendants(split.Panel1).OfType<TreeView>());
            var tabs = WindowFixture.Descendants(split.Panel2).OfType<TabControl>().First();
            Assert.True(tabs.TabPages.Count >= 13);
            Assert.Single(form.Controls.OfType<StatusStrip>());
            // The tab strip must carry a button whose text matches the first tab page's text.
            Assert.Contains(WindowFixture.Descendants(split.Panel2).OfType<TabStripPanel>().Single().Controls.OfType<Button>(), b => b.Text == tabs.TabPages[0].Text);
        }

        [Fact]
        public void Progress_is_clamped_to_the_bar_range()
        {
            // 130 must come out as 100 on the form's bar and -5 as 0 on the status-strip bar.
            window.Call("BeginProgress");
            window.Call("ReportProgress", new ProgressInfo { Percent = 130, Stage = "x" });
            Assert.Equal(100, window.Get<ProgressBar>("progressBar").Value);
            window.Call("ReportProgress", new ProgressInfo { Percent = -5, Stage = "x" });
            Assert.Equal(0, window.Get<ToolStripProgressBar>("progressBar2").Value);
        }

        [Fact]
        public void The_side_panel_collapses_below_1100_pixels_and_reopens_only_from_1280()
        {
            var form = window.Form;
            // Reading Handle forces the native window to be created before resizing.
            Assert.NotEqual(IntPtr.Zero, form.Handle);
            // Widths 1000, 1200 and 1300 show a gap: below 1100 it collapses, 1200 keeps it
            // collapsed, and only 1300 reopens it.
            form.ClientSize = new Size(1000, 700);
            Assert.True(window.Get<bool>("sidebarCollapsed"));
            form.ClientSize = new Size(1200, 700);
            Assert.True(window.Get<bool>("sidebarCollapsed"));
            form.ClientSize = new Size(1300, 700);
            Assert.False(window.Get<bool>("sidebarCollapsed"));

            // Toggling at 1300 collapses the panel, and widening to 1400 must not reopen it.
            window.Call("ToggleSidebar");
            form.ClientSize = new Size(1400, 700);
            Assert.True(window.Get<bool>("sidebarCollapsed"));
        }

        [Fact]
        public void Incident_windows_move_the_range_pickers_around_the_incident_time()
        {
            // "Last N Hours" parses to N hours, and "disabled" parses to zero.
            Assert.Equal(TimeSpan.FromHours(12), window.Call("ParseTimeWindow", "Last 12 Hours"));
            Assert.Equal(TimeSpan.FromHours(2), window.Call("ParseTimeWindow", "Last 2 Hours"));
            Assert.Equal(TimeSpan.Zero, window.Call("ParseTimeWindow", "disabled"));

            var before = window.Get<ComboBox>("beforeWindowCombo");
            // Items.Add returns the new index, so the entry is added and selected in one step.
            before.SelectedIndex = before.Items.Add("Last 2 Hours");
            var time = window.Get<DateTimePicker>("timePicker");
            var from = window.Get<DateTimePicker>("fromPicker");
            var to = window.Get<DateTimePicker>("toPicker");
            // With a two-hour before-window and an incident at 14:00, From must become 12:00 and
            // be checked, while To keeps its earlier value.
            to.Value = new DateTime(2025, 1, 1);
            time.Value = new DateTime(2025, 3, 5, 14, 0, 0);
            time.Checked = true;
            window.Call("ApplyTimeRangeOffsets");

            Assert.Equal(new DateTime(2025, 3, 5, 12, 0, 0), from.Value);
            Assert.True(from.Checked);
            Assert.Equal(new DateTime(2025, 1, 1), to.Value);

            // Clearing fromDate before the reset must leave the incident picker unchecked.
            window.Set("fromDate", null);
            window.Call("ResetDatePicker");
            Assert.False(time.Checked);
        }

        [Fact]
        public void Filter_values_match_whole_tokens_or_their_digits()
        {
            // "B-7" matches "7" through its digits, case is ignored for whole tokens, "30" must
            // not match inside "302", and a blank filter matches even a null value.
            Assert.Equal(true, window.Call("MatchesFilterValue", "A12, B-7", "7"));
            Assert.Equal(true, window.Call("MatchesFilterValue", "IPC 302", "ipc 302"));
            Assert.Equal(false, window.Call("MatchesFilterValue", "IPC 302", "30"));
            Assert.Equal(false, window.Call("MatchesFilterValue", "abc def", "x"));
            Assert.Equal(true, window.Call("MatchesFilterValue", null, " "));
        }

        [Fact]
        public void Section_filter_offers_each_section_its_parts_and_their_digits()
        {
            // "IPC 302" and "ipc 302" differ only in case and must give a single entry. The parts
            // and digits of "IPC 302/34" are added, sorted after the first item, and the passed
            // "34" is preselected.
            window.Call("PopulateDatasetCombo", new List<DatasetInfo> { new DatasetInfo { UnderSection = "IPC 302/34" }, new DatasetInfo { UnderSection = "ipc 302" } }, "34");
            var combo = window.Get<ComboBox>("datasetComboBox");
            Assert.Equal(new[] { "302", "34", "IPC 302", "IPC 302/34" }, combo.Items.Cast<string>().Skip(1));
            Assert.Equal("34", combo.SelectedItem);
        }

        [Fact]
        public void Ticking_the_tree_flows_down_to_datasets_and_up_to_their_case()
        {
            Assert.NotEqual(IntPtr.Zero, window.Form.Handle);
            // Datasets 1 and 2 share FirId 10 and dataset 3 has FirId 20, so exactly one case node
            // has two children.
            window.Set("records", new List<DatasetInfo>
            {
                new DatasetInfo { DatasetId = 1, FirId = 10 },
                new DatasetInfo { DatasetId = 2, FirId = 10 },
                new DatasetInfo { DatasetId = 3, FirId = 20 },
            });
            // Casting null to object passes one null argument; a bare null would make the params
            // array itself null.
            window.Call("RebuildTree", (object)null);
            var tree = window.Get<TreeView>("cellTree");
            var select = window.Get<CheckBox>("favoriteOnlyCheck");
            var firstCase = tree.Nodes.Cast<TreeNode>().Single(n => n.Nodes.Count == 2);

            // Ticking one of two children must put the case in state image 2 and leave the select
            // box indeterminate.
            window.Call("ApplyCheckState", firstCase.Nodes[0]);
            Assert.Equal(2, firstCase.StateImageIndex);
            Assert.Equal(CheckState.Indeterminate, select.CheckState);

            window.Call("ApplyCheckState", firstCase);
            Assert.All(firstCase.Nodes.Cast<TreeNode>(), n => Assert.Equal(1, n.StateImageIndex));
            Assert.Equal(new[] { 1, 2 }, ((List<DatasetInfo>)window.Call("GetSelectedRecords", true)).Select(d => d.DatasetId).OrderBy(i => i));

            // Unticking the case clears every tick, so GetSelectedRecords(true) returns nothing.
            // With false, it falls back to the selected node's dataset, number 3.
            window.Call("ApplyCheckState", firstCase);
            tree.SelectedNode = tree.Nodes.Cast<TreeNode>().Single(n => n != firstCase).Nodes[0];
            Assert.Empty((List<DatasetInfo>)window.Call("GetSelectedRecords", true));
            Assert.Equal(3, ((List<DatasetInfo>)window.Call("GetSelectedRecords", false)).Single().DatasetId);
        }
    }
}
