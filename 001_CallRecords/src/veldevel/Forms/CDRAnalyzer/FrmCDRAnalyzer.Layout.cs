/*
 * Builds the main window's layout and look: a menu strip, a vertical SplitContainer with the side
 * panel on the left and a host panel on the right holding the tab control, filter panel and a
 * narrow collapse strip, plus a hidden progress panel with a cancel button. RebuildLayout creates
 * the split once. HandleCreated, Shown and Resize then go through UpdateSidebarForWidth and
 * ApplySplitterLayout, which share sidebarCollapsed, collapsedByWidth and savedSplitterDistance to
 * decide whether the left panel shows and how wide it is. Colour helpers derive grid shades from
 * one base colour and push colours down the control tree recursively.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using System.Runtime;

using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Reflection;
using CallAnalysis;
using CallRecords;
using UiText = App.UiText;

namespace veldevel.Forms.CDRAnalyzer
{
    public partial class FrmCDRAnalyzer : Form
    {
        /// <summary>
        /// Walks the Parent chain starting at ctrl itself, so a control counts as its own
        /// descendant; a null ctrl returns false at once.
        /// </summary>
        private static bool IsDescendantOf(Control MyForm, Control ctrl)
        {
            for (Control p = ctrl; p != null; p = p.Parent)
                if (p == MyForm)
                    return true;
            return false;
        }

        /// <summary>
        /// Picks the first colour that looks deliberately set, checking filterGroup, then
        /// sidePanel, then the form. White, SystemColors.Control (for the filter group only) and
        /// Color.Empty are treated as unset, and SystemColors.Control is the final fallback.
        /// </summary>
        private Color GetAccentColor()
        {
            if (filterGroup != null)
            {
                if (!filterGroup.BackColor.IsEmpty &&
                    filterGroup.BackColor != SystemColors.Control &&
                    filterGroup.BackColor != Color.White)
                    return filterGroup.BackColor;
            }

            if (sidePanel != null)
            {
                if (!sidePanel.BackColor.IsEmpty &&
                    sidePanel.BackColor != Color.White)
                    return sidePanel.BackColor;
            }

            if (!this.BackColor.IsEmpty && this.BackColor != Color.White)
                return this.BackColor;

            return SystemColors.Control;
        }

        /// <summary>
        /// Inputs and buttons are never recoloured, but the loop below still recurses into their
        /// children. Only tab pages, grids and the listed container and label types take the new
        /// colours.
        /// </summary>
        private static void ApplyColors(Control container, Color bg, Color fg)
        {
            if (container == null || container.IsDisposed)
                return;

            if (!(container is Button
                || container is TextBox
                || container is RichTextBox
                || container is ComboBox
                || container is DateTimePicker
                || container is NumericUpDown
                || container is ProgressBar
                || container is TreeView
                || container is CheckBox
                || container is RadioButton
                || container is LinkLabel))
            {
                if (container is TabPage tp)
                {
                    // A tab page drawn with visual styles ignores BackColor, so that mode is
                    // switched off before the colour is assigned.
                    tp.UseVisualStyleBackColor = false;
                    tp.BackColor = bg;
                    tp.ForeColor = fg;
                }
                else if (container is DataGridView dgv)
                {
                    ApplyGridColors(dgv, bg, fg);
                }
                else if (container is TabControl || container is Panel || container is SplitContainer
                      || container is UserControl || container is GroupBox || container is Label)
                {
                    container.BackColor = bg;
                    container.ForeColor = fg;
                }
            }

            // Recursion covers the whole subtree, so calling this on the form recolours every
            // nested panel and grid.
            foreach (Control c in container.Controls)
                ApplyColors(c, bg, fg);
        }


        private void RefreshView()
        {
            ApplyPanelColors();
        }

        /// <summary>
        /// Both row colours come from the surface colour. For a white bg, NormalizeColor gives
        /// (226,236,248), Lighten 0.72 gives (246,249,253) for normal rows, and Lighten 0.38 gives
        /// (237,243,250) for alternating rows.
        /// </summary>
        private static void ApplyGridColors(DataGridView dgv, Color bg, Color fg)
        {
            if (dgv == null || dgv.IsDisposed)
                return;

            Color surface = NormalizeColor(bg);
            Color alternate = Lighten(surface, 0.72f);
            Color header = Lighten(surface, 0.38f);
            Color selection = Lighten(surface, 0.15f);

            // Lightening a dark colour toward white would lose the dark theme. Below brightness
            // 0.45 the rows keep bg itself and the other shades are only slightly lightened with
            // ControlPaint.Light.
            if (bg.GetBrightness() < 0.45f)
            {
                alternate = bg;
                header = ControlPaint.Light(bg, 0.10f);
                selection = ControlPaint.Light(bg, 0.18f);
            }

            dgv.BackgroundColor = alternate;
            dgv.GridColor = ControlPaint.Dark(surface, 0.12f);

            dgv.DefaultCellStyle.BackColor = alternate;
            dgv.DefaultCellStyle.ForeColor = fg;
            dgv.DefaultCellStyle.SelectionBackColor = selection;
            dgv.DefaultCellStyle.SelectionForeColor = fg;

            // The alternating style is built as a copy of the default style, so fonts and
            // alignment carry over and only the colours differ.
            dgv.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle(dgv.DefaultCellStyle)
            {
                BackColor = header,
                ForeColor = fg,
                SelectionBackColor = selection,
                SelectionForeColor = fg
            };
        }

        private static Color NormalizeColor(Color color)
        {
            // A near-white, almost grey colour would make every derived shade white. Such colours
            // are replaced with a fixed light blue before shading, and all other colours pass
            // through unchanged.
            if (color.GetSaturation() < 0.08f && color.GetBrightness() > 0.82f)
            {
                return Color.FromArgb(226, 236, 248);
            }
            return color;
        }


        /// <summary>
        /// Blend colour toward white.
        /// هر RGB به‌تناسب شدت روشن می‌شود و آلفا باقی می‌ماند.
        /// 0 = بدون تغییر، 1 = سفید کامل
        /// </summary>
        private static Color Lighten(Color color, float amount)
        {
            // The amount is clamped to 0..1 and each channel is truncated, not rounded: R=100 with
            // amount 0.5 gives 100+155*0.5=177.5, which becomes 177.
            amount = Math.Max(0f, Math.Min(1f, amount));
            return Color.FromArgb(
                color.A,
                (int)(color.R + (255 - color.R) * amount),
                (int)(color.G + (255 - color.G) * amount),
                (int)(color.B + (255 - color.B) * amount)
            );
        }


        private void ApplyButtonStyles()
        {
            if (actionButton == null)
                return;

            actionButton.UseVisualStyleBackColor = false;
            actionButton.FlatStyle = FlatStyle.Flat;
            actionButton.FlatAppearance.BorderSize = 0;
            actionButton.ForeColor = Color.White;
            // isBusy2 picks between the two accent fields, so this method has to be called again
            // whenever that flag changes.
            actionButton.BackColor = isBusy2 ? activeAccent : normalAccent;

            if (applyButton != null)
            {
                applyButton.UseVisualStyleBackColor = false;
                applyButton.FlatStyle = FlatStyle.Flat;
                applyButton.ForeColor = Color.White;
                applyButton.BackColor = actionButton.BackColor;
            }
        }

        private void BuildMenuStrip()
        {
            // Building is one-time: a live menu strip short-circuits, so repeated calls never add
            // a second menu.
            if (mainMenu != null && !mainMenu.IsDisposed)
                return;

            var form = this;
            var menu = new MenuStrip
            {
                Name = UiText.gev(),
                Dock = DockStyle.Top,
                Font = new Font(UiText.dso(), 9f),
                GripStyle = ToolStripGripStyle.Hidden,
                Padding = new Padding(4, 2, 0, 2)
            };
            menu.RenderMode = ToolStripRenderMode.Professional;
            form.mainMenu = menu;

            var cdrTool = new ToolStripMenuItem(UiText.gew());
            var openItem = new ToolStripMenuItem(
                UiText.gex(),
                null, new EventHandler(OnLoadAsync2)) 
            { ShortcutKeys = Keys.Control | Keys.I, ShowShortcutKeys = true };
            var reloadItem = new ToolStripMenuItem(
                UiText.gey(), 
                null, new EventHandler(OnReloadAsync));
            var rebuildItem = new ToolStripMenuItem(
                UiText.gez(),
                null, new EventHandler(OnRebuildAsync));
            var closeItem = new ToolStripMenuItem(
                UiText.gfa(),
                null, new EventHandler(OnCloseClick));
            cdrTool.DropDownItems.AddRange(new ToolStripItem[] {
                openItem,
                new ToolStripSeparator(),
                reloadItem,
                rebuildItem,
                new ToolStripMenuItem(UiText.iac(), null, new EventHandler(OnCompactClick)),
                new ToolStripSeparator(),
                closeItem
            });

            var excelTool = new ToolStripMenuItem(UiText.gfb());
            var submenuItem = new ToolStripMenuItem(
                UiText.gfc(),
                null, new EventHandler(OnSubmenuClick));
            var commandItem = new ToolStripMenuItem(
                UiText.gfd(),
                null, new EventHandler(OnMenuCommandAsync))
            {
                ShortcutKeys = Keys.F5,
                ShowShortcutKeys = true
            };
            excelTool.DropDownItems.AddRange(new ToolStripItem[] { submenuItem, commandItem });

            // ---- Theme card ----
            fileMenu = new ToolStripMenuItem(UiText.gfe());
            // Each theme item keeps its catalogue key in Tag for the shared click handler. The
            // check mark is set by a case-insensitive key match, and CheckOnClick is off, so
            // clicking never toggles the mark by itself.
            string currentThemeKey = ThemeCatalog.CurrentKey;
            foreach (var themeOption in ThemeCatalog.Items)
            {
                var themeItem = new ToolStripMenuItem(themeOption.DisplayName)
                {
                    Tag = themeOption.Key,
                    Checked = string.Equals(themeOption.Key, currentThemeKey, StringComparison.OrdinalIgnoreCase),
                    CheckOnClick = false
                };
                themeItem.Click += new EventHandler(OnMenuItemClick);
                fileMenu.DropDownItems.Add(themeItem);
            }

            var settingsTool = new ToolStripMenuItem(UiText.gff());
            var analyzeItem = new ToolStripMenuItem(
                UiText.gdn(), 
                null, new EventHandler(OnAnalyzeClick));
            var openSelectedItem = new ToolStripMenuItem(
                UiText.gdp(),
                null,
                new EventHandler(OnOpenSelectedClick));
            var rebuildRequestItem = new ToolStripMenuItem(
                UiText.gfg(),
                null, new EventHandler(OnRebuildRequested));
            var searchItem = new ToolStripMenuItem(
                UiText.gfh(), 
                null, new EventHandler(this.OnSearchAsync));
            settingsTool.DropDownItems.AddRange(new ToolStripItem[] {
                analyzeItem,
                openSelectedItem,
                rebuildRequestItem,
                new ToolStripSeparator(),
                searchItem
            });

            var toolsCard = new ToolStripMenuItem(UiText.gfi());
            toolsCard.DropDownItems.AddRange(new ToolStripItem[] {
                new ToolStripMenuItem(
                    UiText.gay(),null, new EventHandler(OnLoadClick)),
                new ToolStripMenuItem(
                    UiText.gbq(), null, new EventHandler(OnGenerateAndOpenClick)),
                new ToolStripMenuItem(
                    UiText.gbr(), null, new EventHandler(OnSaveAndOpenClick)),
                new ToolStripMenuItem(
                    UiText.gbs(),null, new EventHandler(ExportFullReport)),
                new ToolStripMenuItem(
                    UiText.gbt(), null, new EventHandler(OnExportKmlClick)),
                new ToolStripMenuItem(
                    UiText.gbu(),null, new EventHandler(OnExportFilteredClick)),
                new ToolStripMenuItem(
                    UiText.gbv(),null, new EventHandler(ExportCompactReport)),
                new ToolStripMenuItem(
                    UiText.gbw(),null, new EventHandler(OnSaveLayerClick)),
                new ToolStripMenuItem(
                    UiText.idz(), null, new EventHandler(btnExport_Click)),
                new ToolStripMenuItem(
                    UiText.goy(), null, new EventHandler(OnExportSelectedClick)),
                new ToolStripSeparator(),
                new ToolStripMenuItem(
                    UiText.gfj(),null, new EventHandler(OnHelpAsync))
            });
            var helpCard = new ToolStripMenuItem(UiText.gfk());
            var linkItem = new ToolStripMenuItem(
                UiText.gfl(), 
                null, new EventHandler(OnOpenLinkClick));
            var aboutItem = new ToolStripMenuItem(
                UiText.gfm(), 
                null, new EventHandler(OnAboutClick));
            helpCard.DropDownItems.AddRange(new ToolStripItem[] {
                linkItem,
                new ToolStripSeparator(),
                aboutItem
            });

            // The label aligns to the right edge of the strip and shows the text from
            // GetVersionLabel after a fixed prefix.
            var versionLabel = new ToolStripLabel(UiText.gfn() + GetVersionLabel())
            {
                Name = UiText.gfo(),
                Alignment = ToolStripItemAlignment.Right,
                Padding = new Padding(12, 0, 8, 0),
                Font = new Font(UiText.dso(), 9f, FontStyle.Regular)
            };

            mainMenu.Items.AddRange(new ToolStripItem[] {
                cdrTool, excelTool, fileMenu, settingsTool,
                toolsCard, helpCard, versionLabel
            });

            this.MainMenuStrip = mainMenu;
            this.Controls.Add(mainMenu);
            // Docking is laid out from the back of the z-order first, so sending the menu to the
            // back makes it claim the top edge before any other docked control.
            mainMenu.SendToBack();
            ApplyToolStripTheme();
        }

        /// <summary>
        /// Prefers the informational version and cuts any '+' suffix, so "2.3.1+abc" becomes
        /// "2.3.1". Failing that it joins Major and Minor with UiText.dva(). Any exception, or no
        /// usable value, falls through to UiText.gfp().
        /// </summary>
        private static string GetVersionLabel()
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                var info = asm.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                if (!string.IsNullOrWhiteSpace(info))
                {
                    var plusIdx = info.IndexOf('+');
                    if (plusIdx >= 0) info = info.Substring(0, plusIdx);
                    info = info.Trim();
                    if (!string.IsNullOrWhiteSpace(info)) return info;
                }

                var v = asm.GetName().Version;
                if (v != null) return v.Major + UiText.dva() + v.Minor;
            }
            catch { }
            return UiText.gfp();
        }

        // ============================================================
        // Menu handlers
        // ============================================================
        private void ToggleFavorite()
        {
            // With no selected dataset it only shows a message. When a tree node exists, the node
            // overload handles everything; otherwise the flag is written to datasetStore before
            // the in-memory object changes, so a throwing store call leaves the object unchanged.
            var dataset = GetSelectedDataset();
            if (dataset == null) { MessageBox.Show(this, UiText.gfq(), UiText.gfr(), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            var treeNode = FindNodeByDatasetId(dataset.DatasetId);
            if (treeNode != null) { ToggleFavorite(treeNode); return; }
            bool newState = !dataset.IsFavorite;
            datasetStore.SetFavoriteFlag(dataset.DatasetId, newState);
            dataset.IsFavorite = newState;
            RefreshNodeStates();
        }

        /// <summary>
        /// Reorders z-order after the layout exists: the status strip and progress panel are
        /// brought forward in turn, and mainSplit comes last so the Fill control takes only the
        /// space left by the menu, status strip and progress panel.
        /// </summary>
        private void SwitchToSplitView()
        {
            RebuildLayout();

            statusStrip.Dock = DockStyle.Bottom;
            AddStatusLabels();
            if (progressPanel != null) progressPanel.Dock = DockStyle.Bottom;
            if (mainMenu != null) mainMenu.SendToBack();
            statusStrip.BringToFront();
            if (progressPanel != null) progressPanel.BringToFront();
            if (mainSplit != null) mainSplit.BringToFront();

            ApplySplitterLayout();
            PerformLayout();
            analysisView?.RebuildTabButtons();
        }

        private void RebuildLayout()
        {
            // Once the split exists, a repeat call only refreshes the tab buttons and splitter
            // width instead of rebuilding containers.
            if (mainSplit != null && !this.IsDisposed)
            {
                analysisView?.RebuildTabButtons();
                ApplySplitterLayout();
                return;
            }

            // Clean up containers from old design
            if (sidePanel != null && this.Controls.Contains(sidePanel))
                this.Controls.Remove(sidePanel);
            if (this.Controls.Contains(hiddenPanel))
                this.Controls.Remove(hiddenPanel);
            if (filterPanel != null && this.Controls.Contains(filterPanel))
                this.Controls.Remove(filterPanel);
            if (this.Controls.Contains(mainTabs2))
                this.Controls.Remove(mainTabs2);
            if (bottomPanel != null && this.Controls.Contains(bottomPanel))
                this.Controls.Remove(bottomPanel);

            // ToList snapshots the matching panels first, because removing controls while
            // enumerating this.Controls would break the enumeration. The tab control is detached
            // before each panel is disposed so it survives for reuse.
            foreach (var oldPanel in this.Controls.OfType<Panel>().Where(DelegateCache.Shared.IsSearchPanel).ToList())
            {
                if (oldPanel.Controls.Contains(mainTabs2))
                    oldPanel.Controls.Remove(mainTabs2);
                this.Controls.Remove(oldPanel);
                oldPanel.Dispose();
            }

            FrmCDRAnalyzer frm = this;
            Panel dockHost = new Panel();
            dockHost.Name = UiText.gfs();
            dockHost.Dock = DockStyle.Fill;
            dockHost.Padding = new Padding(6, 0, 4, 0);
            dockHost.BackColor = SystemColors.Control;
            // From here on, bottomPanel refers to the new host panel, not any earlier one removed
            // above.
            frm.bottomPanel = dockHost;

            if (hiddenPanel != null)
            {
                hiddenPanel.Visible = false;
                // The panel stays referenced but is hidden with zero height so it takes no room in
                // any layout.
                hiddenPanel.Height = 0;
                if (bottomPanel.Controls.Contains(hiddenPanel))
                    bottomPanel.Controls.Remove(hiddenPanel);
            }

            if (filterPanel != null)
            {
                filterPanel.Dock = DockStyle.Top;
                filterPanel.Visible = true;
                filterPanel.AutoScroll = false;
                ResizeHeaderPanels();
            }

            StyleTabStrip(mainTabs2);
            mainTabs2.Dock = DockStyle.Fill;
            mainTabs2.Visible = true;
            // Removing the handler before adding it keeps exactly one subscription, so each tab
            // change refreshes once.
            mainTabs2.SelectedIndexChanged -= new EventHandler(OnTabChanged);
            mainTabs2.SelectedIndexChanged += new EventHandler(OnTabChanged);
            analysisView = new TabStripPanel();
            analysisView.AttachTabControl(mainTabs2);
            CreateCollapseButton();

            // The last control added docks first. The collapse strip therefore takes the full left
            // edge, the filter panel takes the top of what remains, and mainTabs2, added first
            // with Fill, gets the leftover area.
            bottomPanel.Controls.Add(mainTabs2);
            bottomPanel.Controls.Add(analysisView);
            if (filterPanel != null) bottomPanel.Controls.Add(filterPanel);
            if (collapseButton != null) bottomPanel.Controls.Add(collapseButton);

            if (sidePanel != null) { sidePanel.Dock = DockStyle.Fill; sidePanel.MinimumSize = new Size(200, 0); }

            // FixedPanel.Panel1 keeps the side panel's width when the form resizes, so only the
            // right-hand area grows or shrinks.
            mainSplit = new SplitContainer { Name = UiText.gft(), Dock = DockStyle.Fill, Orientation = Orientation.Vertical, FixedPanel = FixedPanel.Panel1, SplitterWidth = 5, BackColor =Color.FromArgb(200, 205, 210) };
            mainSplit.Panel1.Controls.Add(sidePanel);
            mainSplit.Panel2.Controls.Add(bottomPanel);
            mainSplit.SplitterMoved += new SplitterEventHandler(OnSplitterMoved);

            this.Controls.Add(mainSplit);

            // Each form event handler is removed before it is added so it stays subscribed once.
            this.HandleCreated -= new EventHandler(OnHandleCreated);
            this.HandleCreated += new EventHandler(OnHandleCreated);
            this.Shown -= new EventHandler(OnShown);
            this.Shown += new EventHandler(OnShown);
            this.Resize -= new EventHandler(OnResize);
            this.Resize += new EventHandler(OnResize);
        }

        private void CreateCollapseButton()
        {
            // Returns early while a live button exists, so the button and its Click subscription
            // are created only once.
            if (collapseButton != null && !collapseButton.IsDisposed) return;

            FrmCDRAnalyzer frm = this;
            // دکمه جمع‌/باز کردن — نواری عمودی با متن
            Button button = new Button();
            button.Name = UiText.gfu();
            button.Text = UiText.fvg();
            button.Dock = DockStyle.Left;
            // At 12 pixels wide, the button is a thin strip along the left edge of the host panel.
            // The tooltip created here is shared with UpdateCollapseButton.
            button.Width = 12;
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = Color.FromArgb(0, 120, 170);
            button.ForeColor = Color.FromArgb(50, 60, 75);
            button.Font = new Font(UiText.dso(), 9f, FontStyle.Bold);
            button.Cursor = Cursors.Hand;
            button.TabStop = false;
            button.Margin = new Padding(0);
            button.Padding = new Padding(0);
            frm.collapseButton = button;
            collapseButton.FlatAppearance.BorderSize = 0;
            collapseButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(210, 220, 235);
            collapseButton.Click += new EventHandler(OnExitClick);
            if (hintToolTip == null)
                hintToolTip = new ToolTip();
            UpdateCollapseButton();
        }

        private void ToggleSidebar()
        {
            if (mainSplit == null || mainSplit.IsDisposed) return;
            // A manual toggle clears collapsedByWidth, so UpdateSidebarForWidth never auto-reopens
            // a panel the user collapsed or expanded by hand.
            collapsedByWidth = false;
            if (!sidebarCollapsed)
            {
                try
                {
                    // Only widths above 40 are saved, so a nearly closed splitter is never
                    // restored as the width. The try/catch guards reading SplitterDistance on a
                    // split that is not laid out yet.
                    if (!mainSplit.Panel1Collapsed && mainSplit.SplitterDistance > 40)
                        savedSplitterDistance = mainSplit.SplitterDistance;
                }
                catch { }
                sidebarCollapsed = true;
                mainSplit.Panel1Collapsed = true;
            }
            else
            {
                sidebarCollapsed = false;
                mainSplit.Panel1Collapsed = false;
                // Expanding recomputes the width from savedSplitterDistance, clamped to the
                // current window.
                ApplySplitterLayout();
            }
            UpdateCollapseButton();
            bottomPanel?.PerformLayout();
            ResizeHeaderPanels();
            analysisView?.RefreshAll();
        }

        private void UpdateCollapseButton()
        {
            if (collapseButton == null || collapseButton.IsDisposed) return;
            if (hintToolTip == null) hintToolTip = new ToolTip();
            // The button text and tooltip follow sidebarCollapsed, so this must run after every
            // change to that flag.
            if (sidebarCollapsed)
            {
                collapseButton.Text = UiText.fvi();
                hintToolTip.SetToolTip(collapseButton, UiText.gfv());
            }
            else
            {
                collapseButton.Text = UiText.fvg();
                hintToolTip.SetToolTip(collapseButton, UiText.gfw());
            }
        }

        private void OnHandleCreated(object sender, EventArgs e)
        {
            // Splitter sizes only mean something once the window handle exists, so the layout is
            // applied again here.
            ApplySplitterLayout();
        }

        private void OnShown(object sender, EventArgs e)
        {
            // Shown runs after the form has its real size. The width-based collapse and all tab
            // refreshes run here, even though InitializeViews may have done some of them at load.
            UpdateSidebarForWidth();
            ApplySplitterLayout();
            ResizeHeaderPanels();
            AdjustBottomPanelHeight();
            ApplyFilterState();
            ShowMapTabAndRefresh();
            RefreshLocationTab();
            this.ApplyAnalysisTab();
            analysisView?.RefreshAll();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            InitializeViews();
        }

        private void InitializeViews()
        {
            // Does nothing until RebuildLayout has created analysisView, so calling it before the
            // split layout exists is harmless.
            if (analysisView == null || analysisView.IsDisposed)
                return;

            ApplyFilterState();
            ShowMapTabAndRefresh();
            RefreshLocationTab();
            this.ApplyTabTitles();
            this.ApplyAnalysisTab();
            ApplySplitterLayout();
            bottomPanel?.PerformLayout();
            PerformLayout();
            analysisView.RefreshAll();
        }

        private void ApplyFilterState()
        {
            this.EnsureTowerTab();
            analysisView?.RebuildTabButtons();
        }

        private void OnResize(object sender, EventArgs e)
        {
            UpdateSidebarForWidth();
            ApplySplitterLayout();
            ResizeHeaderPanels();
            AdjustBottomPanelHeight();
        }

        /// <summary>
        /// Uses hysteresis: a window narrower than 1100 collapses the panel, and only a width of
        /// 1280 or more reopens it, and only if the width caused the collapse. Widths from 1100 to
        /// 1279 change nothing, so resizing near one value does not flicker.
        /// </summary>
        private void UpdateSidebarForWidth()
        {
            if (mainSplit == null || mainSplit.IsDisposed || !IsHandleCreated)
                return;

            int clientWidth = this.ClientSize.Width;

            if (clientWidth < 1100 && !sidebarCollapsed)
            {
                try
                {
                    if (!mainSplit.Panel1Collapsed && mainSplit.SplitterDistance > 40)
                        savedSplitterDistance = mainSplit.SplitterDistance;
                }
                catch { }
                sidebarCollapsed = true;
                collapsedByWidth = true;
                mainSplit.Panel1Collapsed = true;
                UpdateCollapseButton();
            }
            else if (clientWidth >= 1280 && collapsedByWidth && sidebarCollapsed)
            {
                sidebarCollapsed = false;
                collapsedByWidth = false;
                mainSplit.Panel1Collapsed = false;
                UpdateCollapseButton();
            }

            if (dateLabel != null && rightPanel != null)
            {
                int panelWidth = rightPanel.ClientSize.Width;
                // The date label width follows rightPanel's width: 400 gives max(120,200)=200, 900
                // gives 900/3=300, and 1200 gives 400, which is capped to 320.
                dateLabel.Width = panelWidth < 520
                    ? Math.Max(120, panelWidth / 2)
                    : Math.Min(320, Math.Max(180, panelWidth / 3));
            }
        }

        private void ApplySplitterLayout()
        {
            if (mainSplit == null || mainSplit.IsDisposed)
                return;

            // Either the flag or the split's own state counts as collapsed, and both are synced to
            // collapsed so they cannot disagree.
            if (sidebarCollapsed || mainSplit.Panel1Collapsed)
            {
                sidebarCollapsed = true;
                if (!mainSplit.Panel1Collapsed)
                    mainSplit.Panel1Collapsed = true;
                UpdateCollapseButton();
                return;
            }

            int clientWidth = mainSplit.ClientSize.Width;
            // Widths under 120 mean the split is not laid out yet, so the stored width is left
            // alone rather than being overwritten with a tiny value.
            if (clientWidth < 120)
                return;

            try
            {
                int splitterWidth = Math.Max(1, mainSplit.SplitterWidth);
                int availableWidth = clientWidth - splitterWidth;
                if (availableWidth < 80)
                    return;

                // Setting SplitterDistance is checked against the current minimum sizes, so they
                // are lowered to 25 first. The real minimums are applied only after the new
                // distance is accepted.
                mainSplit.Panel1MinSize = 25;
                mainSplit.Panel2MinSize = 25;

                // Example with availableWidth 1000 and nothing saved: preferred is 240, the filter
                // minimum is min(200,200)=200, and the panel-2 minimum is min(480,550)=480. The
                // maximum is 1000-480=520, so the distance becomes max(200, min(240,520))=240.
                int formNaturalWidth = availableWidth < 1200 ? 240 : 330;
                int preferredFilterWidth = savedSplitterDistance > 40 ? savedSplitterDistance : formNaturalWidth;
                // Below 1200 pixels, a saved width is capped at 28% of the space, but never below
                // 200.
                if (availableWidth < 1200)
                    preferredFilterWidth = Math.Min(preferredFilterWidth, Math.Max(200, availableWidth * 28 / 100));

                int requestedFilterMin = Math.Min(200, Math.Max(25, availableWidth / 5));
                int requestedPanel2Min = Math.Min(480, Math.Max(25, availableWidth * 55 / 100));

                if (requestedFilterMin + requestedPanel2Min > availableWidth)
                {
                    requestedFilterMin = Math.Max(25, availableWidth * 28 / 100);
                    requestedPanel2Min = Math.Max(25, availableWidth - requestedFilterMin);
                }

                int minPanelWidth = requestedFilterMin;
                int maxPanelWidth = Math.Max(minPanelWidth, availableWidth - requestedPanel2Min);
                int safeWidth = Math.Max(minPanelWidth, Math.Min(preferredFilterWidth, maxPanelWidth));

                mainSplit.SplitterDistance = safeWidth;
                mainSplit.Panel1MinSize = requestedFilterMin;
                mainSplit.Panel2MinSize = requestedPanel2Min;
                // The final width is stored back, so later calls and expanding after a collapse
                // start from it.
                savedSplitterDistance = safeWidth;
            }
            catch (InvalidOperationException) { }
            catch (ArgumentOutOfRangeException) { }
        }

        private static void StyleTabStrip(TabControl tab)
        {
            if (tab == null) return;
            tab.Appearance = TabAppearance.FlatButtons; // hides native tab strip
            tab.SizeMode = TabSizeMode.Fixed;
            // With Fixed size mode and ItemSize height 1, the tab headers shrink to one pixel, so
            // switching pages relies on something other than the native headers.
            tab.ItemSize = new Size(0, 1);
            tab.Multiline = true;
            tab.Padding = new Point(0, 0);
            tab.Margin = new Padding(0);
        }

        private void OnTabChanged(object sender, EventArgs e)
        {
            TabPage page = mainTabs2.SelectedTab;
            if (page != null)
            {
                // The selected page is made visible before the panels are recoloured for the new
                // view. It is not brought forward: that would move it in the tab order.
                page.Visible = true;
            }
            RefreshView();
        }

        private void OnFilterChanged(object sender, EventArgs e)
        {
            // Navigation state is updated first so the recolour afterwards sees the current
            // controls.
            UpdateNavigationState();
            RefreshView();
        }

        private void CreateProgressPanel()
        {
            FrmCDRAnalyzer frm = this;
            Panel bPanel = new Panel();
            bPanel.Dock = DockStyle.Bottom;
            bPanel.Height = 36;
            // The panel starts hidden. Its children are added label first, so the cancel button
            // docks right, the bar docks left, and the label fills the space between them.
            bPanel.Visible = false;
            bPanel.Padding = new Padding(8, 6, 8, 6);
            bPanel.BackColor = Color.FromArgb(240, 244, 248);
            frm.progressPanel = bPanel;
            FrmCDRAnalyzer frmb = this;
            Button cancel = new Button { Text = UiText.gfx(), Width = 80, Dock = DockStyle.Right, FlatStyle = FlatStyle.Flat };
            cancel.BackColor = Color.FromArgb(200, 70, 70);
            cancel.ForeColor = Color.White;
            cancel.Font = new Font(UiText.dso(), 8.5f);
            frmb.cancelButton = cancel;
            cancelButton.FlatAppearance.BorderSize = 0;
            cancelButton.Click += new EventHandler(OnCancelClick);
            progressBar = new ProgressBar { Width = 200, Dock = DockStyle.Left, Style = ProgressBarStyle.Continuous, Minimum = 0, Maximum = 100 };
            progressLabel = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 8, 0), AutoEllipsis = true, Font = new Font(UiText.dso(), 8.5f) };
            progressPanel.Controls.Add(progressLabel);
            progressPanel.Controls.Add(progressBar);
            progressPanel.Controls.Add(cancelButton);
            this.Controls.Add(progressPanel);
            // Bringing the status strip forward changes the docking order of the two bottom-docked
            // controls: the progress panel, now further back, docks nearer the bottom edge.
            if (statusStrip != null)
                statusStrip.BringToFront();
        }

        private void SetActionEnabled(bool value)
        {
            // Either button may be absent, and each is toggled only when it exists.
            if (actionButton != null) actionButton.Enabled = value;
            if (applyButton != null) applyButton.Enabled = value;
        }
    }
}
