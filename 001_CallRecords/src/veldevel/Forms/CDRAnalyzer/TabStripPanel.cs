/*
 * The analyzer's own tab strip. The result TabControl hides its native headers (StyleTabStrip), so
 * this flow panel shows one button per tab page; a click selects that page and the selected page's
 * button is drawn highlighted.
 */
namespace veldevel.Forms.CDRAnalyzer
{
    public class TabStripPanel : FlowLayoutPanel
    {
        private TabControl tabs;

        public TabStripPanel()
        {
            Dock = DockStyle.Top;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            WrapContents = true;
            Padding = new Padding(2);
        }

        public void AttachTabControl(TabControl tabControl)
        {
            if (tabs != null)
                tabs.SelectedIndexChanged -= OnSelectedTabChanged;
            tabs = tabControl;
            tabs.SelectedIndexChanged += OnSelectedTabChanged;
            RebuildTabButtons();
        }

        /// <summary>One button per tab page, in page order, each tagged with its page.</summary>
        public void RebuildTabButtons()
        {
            if (tabs == null)
                return;
            SuspendLayout();
            Controls.Clear();
            foreach (TabPage page in tabs.TabPages)
            {
                var button = new Button { Text = page.Text, Tag = page, AutoSize = true, FlatStyle = FlatStyle.Flat, Margin = new Padding(2) };
                button.Click += OnTabButtonClick;
                Controls.Add(button);
            }
            ResumeLayout(true);
            RefreshAll();
        }

        /// <summary>Brings captions up to date and marks the selected page's button.</summary>
        public void RefreshAll()
        {
            foreach (Button button in Controls.OfType<Button>())
            {
                var page = (TabPage)button.Tag;
                bool selected = tabs != null && tabs.SelectedTab == page;
                button.Text = page.Text;
                button.BackColor = selected ? SystemColors.Highlight : BackColor;
                button.ForeColor = selected ? SystemColors.HighlightText : ForeColor;
                button.FlatAppearance.BorderSize = selected ? 2 : 1;
            }
        }

        /// <summary>Takes its colours from the given control and redraws the buttons with them.</summary>
        public void ApplyTheme(Control source)
        {
            BackColor = source.BackColor;
            ForeColor = source.ForeColor;
            RefreshAll();
        }

        private void OnTabButtonClick(object sender, EventArgs e) => tabs.SelectedTab = (TabPage)((Button)sender).Tag;

        private void OnSelectedTabChanged(object sender, EventArgs e) => RefreshAll();
    }
}
