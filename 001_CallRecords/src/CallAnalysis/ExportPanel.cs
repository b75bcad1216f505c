/*
 * Builds a scrollable help panel from white bordered cards stacked top to bottom inside one
 * auto-sizing content panel, and passes the two button clicks on to the host as events. The
 * constructor creates both buttons before building the cards, because the first card adds those
 * button fields to its controls. UpdateLayout then sizes the cards, wraps their labels and centres
 * their buttons, and it runs again on every resize and once the handle exists. The host reacts to
 * ExportKmlRequested and OpenGoogleEarthRequested and switches both buttons together with
 * SetButtonsEnabled.
 */
namespace CallAnalysis
{
    public sealed class ExportPanel : global::System.Windows.Forms.Panel
    {
        /// <summary>
        /// Only child of this scrolling panel; the cards are its children, and UpdateLayout walks
        /// exactly these two levels.
        /// </summary>
        private readonly global::System.Windows.Forms.FlowLayoutPanel contentPanel;

        /// <summary>
        /// Held in fields so SetButtonsEnabled and SetExportIcon can reach these buttons after they
        /// have been placed inside the export card.
        /// </summary>
        private readonly global::System.Windows.Forms.Button exportKmlButton;

        private readonly global::System.Windows.Forms.Button openGoogleEarthButton;

        /// <summary>
        /// Raised with this panel as sender and EventArgs.Empty; the panel does no exporting
        /// itself.
        /// </summary>
        public event global::System.EventHandler ExportKmlRequested;

        public event global::System.EventHandler OpenGoogleEarthRequested;

        public ExportPanel()
        {
            Dock = global::System.Windows.Forms.DockStyle.Fill;
            AutoScroll = true;
            BackColor = global::System.Drawing.Color.FromArgb(248, 250, 252);
            // Outer padding stays zero, so the inner panel's padding alone sets the margins around
            // the cards.
            base.Padding = new global::System.Windows.Forms.Padding(0);
            global::System.Windows.Forms.FlowLayoutPanel flowLayoutPanel = new global::System.Windows.Forms.FlowLayoutPanel();
            flowLayoutPanel.FlowDirection = global::System.Windows.Forms.FlowDirection.TopDown;
            flowLayoutPanel.WrapContents = false;
            flowLayoutPanel.AutoSize = true;
            // GrowAndShrink lets the panel's height follow its cards, so the outer AutoScroll
            // decides whether a vertical scroll bar appears.
            flowLayoutPanel.AutoSizeMode = global::System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flowLayoutPanel.Padding = new global::System.Windows.Forms.Padding(24, 20, 28, 28);
            flowLayoutPanel.BackColor = global::System.Drawing.Color.FromArgb(248, 250, 252);
            this.contentPanel = flowLayoutPanel;
            // Both buttons must be built before BuildSections runs, since CreateExportSection adds
            // these fields to the first card.
            global::System.Windows.Forms.Button exportButton = new global::System.Windows.Forms.Button();
            exportButton.Text = global::App.UiText.ExportKmlButtonText();
            exportButton.Width = 220;
            exportButton.Height = 42;
            exportButton.FlatStyle = global::System.Windows.Forms.FlatStyle.Flat;
            exportButton.BackColor = global::System.Drawing.Color.FromArgb(0, 120, 215);
            exportButton.ForeColor = global::System.Drawing.Color.White;
            exportButton.Font = new global::System.Drawing.Font(global::App.UiText.FontFamilyName(), 11f, global::System.Drawing.FontStyle.Bold);
            exportButton.Cursor = global::System.Windows.Forms.Cursors.Hand;
            exportButton.Margin = new global::System.Windows.Forms.Padding(0, 8, 0, 16);
            exportButton.TabStop = true;
            this.exportKmlButton = exportButton;
            // Removes the flat border; the hover and pressed colours below take its place as
            // feedback.
            this.exportKmlButton.FlatAppearance.BorderSize = 0;
            this.exportKmlButton.FlatAppearance.MouseOverBackColor = global::System.Drawing.Color.FromArgb(0, 102, 185);
            this.exportKmlButton.FlatAppearance.MouseDownBackColor = global::System.Drawing.Color.FromArgb(0, 90, 160);
            this.exportKmlButton.Click += new global::System.EventHandler(this.OnExportKmlClick);
            global::System.Windows.Forms.Button earthButton = new global::System.Windows.Forms.Button();
            earthButton.Text = global::App.UiText.OpenGoogleEarthButtonText();
            earthButton.Width = 260;
            earthButton.Height = 42;
            earthButton.FlatStyle = global::System.Windows.Forms.FlatStyle.Flat;
            earthButton.BackColor = global::System.Drawing.Color.FromArgb(0, 90, 160);
            earthButton.ForeColor = global::System.Drawing.Color.White;
            earthButton.Font = new global::System.Drawing.Font(global::App.UiText.FontFamilyName(), 11f, global::System.Drawing.FontStyle.Bold);
            earthButton.Cursor = global::System.Windows.Forms.Cursors.Hand;
            earthButton.Margin = new global::System.Windows.Forms.Padding(0, 0, 0, 16);
            earthButton.TabStop = true;
            this.openGoogleEarthButton = earthButton;
            this.openGoogleEarthButton.FlatAppearance.BorderSize = 0;
            this.openGoogleEarthButton.FlatAppearance.MouseOverBackColor = global::System.Drawing.Color.FromArgb(0, 76, 140);
            this.openGoogleEarthButton.FlatAppearance.MouseDownBackColor = global::System.Drawing.Color.FromArgb(0, 64, 120);
            this.openGoogleEarthButton.Click += new global::System.EventHandler(this.OnOpenGoogleEarthClick);
            // Cards go in top to bottom in the order BuildSections adds them.
            BuildSections();
            base.Controls.Add(this.contentPanel);
            // Both handlers call UpdateLayout; the call in the constructor uses the default client
            // size, and the handle-created call recomputes once the real size is known.
            base.Resize += new global::System.EventHandler(OnPanelResize);
            base.HandleCreated += new global::System.EventHandler(OnPanelHandleCreated);
            UpdateLayout();
        }

        /// <summary>
        /// Switches both buttons together; neither is ever enabled or disabled alone.
        /// </summary>
        public void SetButtonsEnabled(bool enabled)
        {
            exportKmlButton.Enabled = enabled;
            openGoogleEarthButton.Enabled = enabled;
        }

        /// <summary>
        /// A null icon returns at once and leaves the button unchanged.
        /// </summary>
        public void SetExportIcon(global::System.Drawing.Image icon)
        {
            if (icon == null)
            {
                return;
            }
            exportKmlButton.Image = icon;
            exportKmlButton.ImageAlign = global::System.Drawing.ContentAlignment.MiddleLeft;
            exportKmlButton.TextAlign = global::System.Drawing.ContentAlignment.MiddleRight;
            exportKmlButton.TextImageRelation = global::System.Windows.Forms.TextImageRelation.ImageBeforeText;
            exportKmlButton.Padding = new global::System.Windows.Forms.Padding(10, 0, 14, 0);
            // Widens from 220 to 240 to fit the image; calling it again never shrinks the button,
            // and the centring margin is only recomputed at the next resize or handle creation.
            exportKmlButton.Width = global::System.Math.Max(exportKmlButton.Width, 240);
        }

        /// <summary>
        /// Sizes content from the outside in: first the content width, then each card from it, then
        /// each card's labels and buttons from the card's client width.
        /// </summary>
        private void UpdateLayout()
        {
            int minWidth = 520;
            // Keeps room for a vertical scroll bar and a 12 px gap, never below 520; for example,
            // a client width of 900 with a 17 px scroll bar gives 871, while the default size at
            // construction falls back to 520.
            int width = global::System.Math.Max(minWidth, base.ClientSize.Width - global::System.Windows.Forms.SystemInformation.VerticalScrollBarWidth - 12);
            contentPanel.Width = width;
            global::System.Windows.Forms.Control.ControlCollection controls = contentPanel.Controls;
            foreach (global::System.Windows.Forms.Control item in controls)
            {
                // Subtracts the content padding (24 + 28 = 52) and 4 more, never below 480; a
                // width of 871 gives 815 for each card.
                int cardWidth = global::System.Math.Max(480, width - contentPanel.Padding.Horizontal - 4);
                // An auto-sized card takes its preferred width, so both limits pin it to this
                // width while a zero height leaves its height free.
                item.MaximumSize = new global::System.Drawing.Size(cardWidth, 0);
                item.MinimumSize = new global::System.Drawing.Size(cardWidth, 0);
                item.Width = cardWidth;
                // Only cards are walked further; any other direct child just gets its width.
                if (!(item is global::System.Windows.Forms.FlowLayoutPanel flowLayoutPanel))
                {
                    continue;
                }
                foreach (global::System.Windows.Forms.Control child in flowLayoutPanel.Controls)
                {
                    if (child is global::System.Windows.Forms.Label label)
                    {
                        // Card client width minus its 18 + 18 padding, never below 400; a client
                        // width of 813 gives 777.
                        int labelWidth = global::System.Math.Max(400, flowLayoutPanel.ClientSize.Width - flowLayoutPanel.Padding.Horizontal);
                        // A zero height in MaximumSize leaves height free, so the auto-sized label
                        // wraps at this width and grows downward.
                        label.MaximumSize = new global::System.Drawing.Size(labelWidth, 0);
                        label.Width = labelWidth;
                    }
                    else if (child is global::System.Windows.Forms.Button)
                    {
                        int minLeft = 0;
                        // The flow already places a child at Padding.Left, so that amount is taken
                        // off the centred offset; with a client width of 813 and the 220 px
                        // button, (813 - 220) / 2 - 18 = 278.
                        int centeredLeft = (flowLayoutPanel.ClientSize.Width - child.Width) / 2 - flowLayoutPanel.Padding.Left;
                        int left = global::System.Math.Max(minLeft, centeredLeft);
                        // Keeps the button's own top and bottom spacing and clears the right
                        // margin; on a narrow card the left margin is clamped to zero, so the
                        // button sits flush left.
                        child.Margin = new global::System.Windows.Forms.Padding(left, child.Margin.Top, 0, child.Margin.Bottom);
                    }
                }
            }
        }

        /// <summary>
        /// Each Create method returns a finished card, so the card order here is the on-screen
        /// order.
        /// </summary>
        private void BuildSections()
        {
            global::System.Windows.Forms.Control.ControlCollection controls = contentPanel.Controls;
            controls.Add(CreateExportSection());
            controls.Add(CreateStepsSection());
            controls.Add(CreateInfoSection());
            controls.Add(CreateNotesSection());
        }

        private global::System.Windows.Forms.FlowLayoutPanel CreateExportSection()
        {
            global::System.Windows.Forms.FlowLayoutPanel flowLayoutPanel = CreateCard();
            global::System.Windows.Forms.Control.ControlCollection controls = flowLayoutPanel.Controls;
            controls.Add(CreateHeading(global::App.UiText.ExportHeading(), 18f, bold: true));
            controls.Add(CreateSubheading(global::App.UiText.ExportSubheading()));
            controls.Add(CreateText(global::App.UiText.ExportDescription()));
            controls.Add(CreateText(global::App.UiText.ExportDetails()));
            // The shared button fields are placed here, between the descriptive text and the
            // footnote.
            controls.Add(exportKmlButton);
            controls.Add(openGoogleEarthButton);
            controls.Add(CreateText(global::App.UiText.ExportFootnote()));
            return flowLayoutPanel;
        }

        private global::System.Windows.Forms.FlowLayoutPanel CreateStepsSection()
        {
            global::System.Windows.Forms.FlowLayoutPanel flowLayoutPanel = CreateCard();
            global::System.Windows.Forms.Control.ControlCollection controls = flowLayoutPanel.Controls;
            controls.Add(CreateHeading(global::App.UiText.StepsHeading(), 13f, bold: true));
            controls.Add(CreateText(global::App.UiText.StepsIntro()));
            // Five steps become one multi-line label, not five separate controls.
            controls.Add(CreateNumberedList(global::App.UiText.Step1(), global::App.UiText.Step2(), global::App.UiText.Step3(), global::App.UiText.Step4(), global::App.UiText.Step5()));
            return flowLayoutPanel;
        }

        private global::System.Windows.Forms.FlowLayoutPanel CreateInfoSection()
        {
            global::System.Windows.Forms.FlowLayoutPanel flowLayoutPanel = CreateCard();
            global::System.Windows.Forms.Control.ControlCollection controls = flowLayoutPanel.Controls;
            controls.Add(CreateHeading(global::App.UiText.InfoHeading(), 12f, bold: true));
            controls.Add(CreateText(global::App.UiText.InfoText()));
            return flowLayoutPanel;
        }

        private global::System.Windows.Forms.FlowLayoutPanel CreateNotesSection()
        {
            global::System.Windows.Forms.FlowLayoutPanel flowLayoutPanel = CreateCard();
            global::System.Windows.Forms.Control.ControlCollection controls = flowLayoutPanel.Controls;
            controls.Add(CreateHeading(global::App.UiText.NotesHeading(), 12f, bold: true));
            controls.Add(CreateText(global::App.UiText.NotesText()));
            return flowLayoutPanel;
        }

        /// <summary>
        /// Every section starts from this card; UpdateLayout sets its width later, so no width is
        /// given here.
        /// </summary>
        private static global::System.Windows.Forms.FlowLayoutPanel CreateCard()
        {
            global::System.Windows.Forms.FlowLayoutPanel flowLayoutPanel = new global::System.Windows.Forms.FlowLayoutPanel();
            flowLayoutPanel.FlowDirection = global::System.Windows.Forms.FlowDirection.TopDown;
            flowLayoutPanel.WrapContents = false;
            flowLayoutPanel.AutoSize = true;
            flowLayoutPanel.AutoSizeMode = global::System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            // Its horizontal padding (18 + 18) is the amount UpdateLayout subtracts when sizing
            // the labels.
            flowLayoutPanel.Padding = new global::System.Windows.Forms.Padding(18, 14, 18, 18);
            flowLayoutPanel.Margin = new global::System.Windows.Forms.Padding(0, 0, 0, 12);
            flowLayoutPanel.BackColor = global::System.Drawing.Color.White;
            flowLayoutPanel.BorderStyle = global::System.Windows.Forms.BorderStyle.FixedSingle;
            return flowLayoutPanel;
        }

        /// <summary>
        /// The 860 px maximum is only a first wrap limit; UpdateLayout replaces it with the card's
        /// own width.
        /// </summary>
        private static global::System.Windows.Forms.Label CreateHeading(string text, float size, bool bold)
        {
            return new global::System.Windows.Forms.Label
            {
                Text = text,
                AutoSize = true,
                Font = new global::System.Drawing.Font(global::App.UiText.FontFamilyName(), size, bold ? global::System.Drawing.FontStyle.Bold : global::System.Drawing.FontStyle.Regular),
                ForeColor = global::System.Drawing.Color.FromArgb(30, 50, 70),
                Margin = new global::System.Windows.Forms.Padding(0, 2, 0, 8),
                MaximumSize = new global::System.Drawing.Size(860, 0)
            };
        }

        private static global::System.Windows.Forms.Label CreateSubheading(string text)
        {
            return new global::System.Windows.Forms.Label
            {
                Text = text,
                AutoSize = true,
                Font = new global::System.Drawing.Font(global::App.UiText.FontFamilyName(), 10.5f, global::System.Drawing.FontStyle.Bold),
                ForeColor = global::System.Drawing.Color.FromArgb(0, 90, 160),
                Margin = new global::System.Windows.Forms.Padding(0, 2, 0, 10),
                MaximumSize = new global::System.Drawing.Size(860, 0)
            };
        }

        private static global::System.Windows.Forms.Label CreateText(string text)
        {
            return new global::System.Windows.Forms.Label
            {
                Text = text,
                AutoSize = true,
                Font = new global::System.Drawing.Font(global::App.UiText.FontFamilyName(), 9.5f),
                ForeColor = global::System.Drawing.Color.FromArgb(50, 60, 70),
                Margin = new global::System.Windows.Forms.Padding(0, 0, 0, 8),
                MaximumSize = new global::System.Drawing.Size(860, 0)
            };
        }

        /// <summary>
        /// Needs at least one item, because items[0] is read without a check and an empty call
        /// would throw.
        /// </summary>
        private static global::System.Windows.Forms.Label CreateNumberedList(params string[] items)
        {
            // Only the first line takes FirstListItemPrefix; every later line is numbered by the
            // loop.
            string text = global::App.UiText.FirstListItemPrefix() + items[0];
            for (int i = 1; i < items.Length; i++)
            {
                // Numbers count from one, so i = 1 gives "2" plus the separator before items[1],
                // and five steps end with "5".
                text = text + global::System.Environment.NewLine + (i + 1).ToString() + global::App.UiText.ListNumberSeparator() + items[i];
            }
            return new global::System.Windows.Forms.Label
            {
                Text = text,
                AutoSize = true,
                Font = new global::System.Drawing.Font(global::App.UiText.FontFamilyName(), 9.5f),
                ForeColor = global::System.Drawing.Color.FromArgb(50, 60, 70),
                Margin = new global::System.Windows.Forms.Padding(8, 0, 0, 8),
                MaximumSize = new global::System.Drawing.Size(860, 0)
            };
        }

        /// <summary>
        /// The null-conditional call does nothing when no handler is attached, so a click with no
        /// subscriber is ignored.
        /// </summary>
        private void OnExportKmlClick(object sender, global::System.EventArgs e)
        {
            ExportKmlRequested?.Invoke(this, global::System.EventArgs.Empty);
        }

        private void OnOpenGoogleEarthClick(object sender, global::System.EventArgs e)
        {
            OpenGoogleEarthRequested?.Invoke(this, global::System.EventArgs.Empty);
        }

        /// <summary>
        /// Keeps card widths, label wrapping and button centring in step with the panel's current
        /// client width.
        /// </summary>
        private void OnPanelResize(object sender, global::System.EventArgs e)
        {
            UpdateLayout();
        }

        /// <summary>
        /// The constructor's layout pass used the pre-handle client size, so layout is computed
        /// again once the handle exists.
        /// </summary>
        private void OnPanelHandleCreated(object sender, global::System.EventArgs e)
        {
            UpdateLayout();
        }
    }
}
