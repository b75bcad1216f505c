/*
 * Drives the dataset tree, the filter panel and the window's theme colouring. The tree has two
 * levels: top-level category nodes tagged with a FirRecord and child nodes tagged with a
 * DatasetInfo. Each node's StateImageIndex holds its check state: 0 is unchecked, 1 is checked and
 * 2 is partial. Check changes flow down from a category to its children, or up from a child to its
 * category; the Select-All box favoriteOnlyCheck is then synced and RefreshAll is queued.
 * Favourites are saved through datasetStore and copied into the node and records. SetLanguage
 * applies a ThemeCatalog theme, then RefreshAllUi repaints the menu, pickers, boxes, tree and
 * panels in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CallRecords;

namespace veldevel.Forms.CDRAnalyzer
{
    public partial class FrmCDRAnalyzer
    {
        // ---------- Dataset selection ----------

        private void ApplyCheckState(TreeNode parent)
        {
            // isLoading2 is set while the states below are written, so any ApplyCheckState call
            // raised during those writes returns here and does not recurse.
            if (parent == null || isLoading2) return;

            // Intentionally set the checked state (true if currently unchecked)
            bool check = parent.StateImageIndex == 1 ? false : true;
            if (parent.Tag is FirRecord)
            {
                // Propagate to all current children
                isLoading2 = true;
                // A category click overwrites every child, so the category ends fully checked or
                // fully unchecked and needs no recompute.
                SetNodeState(parent, check ? 1 : 0);

                // Only direct children are visited, which is enough because datasets sit one level
                // below their category.
                foreach (TreeNode child in parent.Nodes)
                    SetNodeState(child, check ? 1 : 0);
                isLoading2 = false;
            }
            else if (parent.Tag is DatasetInfo)
            {
                // Update the node, then recompute its parent category
                isLoading2 = true;
                // A dataset click changes that one node, and then its category's state is
                // recounted from all of its siblings.
                SetNodeState(parent, check ? 1 : 0);
                UpdateGroupState(parent.Parent);
                isLoading2 = false;
            }
            else
                return;
            // Reached only after one of the two branches above; a node with any other tag returned
            // earlier without syncing or refreshing.
            UpdateSelectAllState();

            // BeginInvoke queues RefreshAll to run after the current tree event finishes, instead
            // of running it inside the event.
            BeginInvoke(new Action(RefreshAll));
        }

        /// <summary>
        /// Unchecks the Select-All box with isLoading2 raised. The previous flag value is restored
        /// rather than false, so a caller that already holds the guard keeps it.
        /// </summary>
        private void ClearSelectAllCheck()
        {
            if (favoriteOnlyCheck == null) return;
            bool prev = isLoading2;
            isLoading2 = true;
            favoriteOnlyCheck.CheckState = CheckState.Unchecked;
            isLoading2 = prev;
        }

        /// <summary>
        /// Sync the Select-All checkbox state from the top-level tree nodes.
        /// </summary>
        private void UpdateSelectAllState()
        {
            // Only top-level category nodes are counted; their states already summarise their
            // children.
            if (favoriteOnlyCheck == null || cellTree == null) return;
            int total = cellTree.Nodes.Count;
            CheckState newState;
            if (total == 0)
                newState = CheckState.Unchecked;
            else
            {
                int full = 0, partial = 0;
                foreach (TreeNode n in cellTree.Nodes)
                {
                    if (n.StateImageIndex == 1) full++;
                    else if (n.StateImageIndex == 2) partial++;
                }
                // Example: three categories in states 1, 2 and 0 give full=1 and partial=1, so the
                // result is Indeterminate. All three at 1 give Checked. All three at 0 give
                // Unchecked.
                if (full == total) newState = CheckState.Checked;
                else if (full == 0 && partial == 0) newState = CheckState.Unchecked;
                else newState = CheckState.Indeterminate;
            }
            // Skipping an unchanged value avoids a needless write; the write that does happen is
            // wrapped in the same save-and-restore guard as ClearSelectAllCheck.
            if (favoriteOnlyCheck.CheckState == newState) return;
            bool prev = isLoading2;
            isLoading2 = true;
            favoriteOnlyCheck.CheckState = newState;
            isLoading2 = prev;
        }

        /// <summary>
        /// Null-tolerant so callers can pass a missing parent, such as the Parent of a top-level
        /// node.
        /// </summary>
        private static void SetNodeState(TreeNode node, int stateImageIndex)
        {
            if (node == null) return;
            node.StateImageIndex = stateImageIndex;
        }

        /// <summary>
        /// Recomputes a category from its children. Children are datasets that only take 0 or 1, so
        /// only state 1 is counted.
        /// </summary>
        private void UpdateGroupState(TreeNode node)
        {
            if (node == null || !(node.Tag is FirRecord)) return;

            int childCount = node.Nodes.Count;
            // An empty category is shown as unchecked rather than as fully checked.
            if (childCount == 0)
            {
                SetNodeState(node, 0);
                return;
            }

            int checkedCount = 0;
            foreach (TreeNode child in node.Nodes)
            {
                if (child.StateImageIndex == 1)
                    checkedCount++;
            }

            // Example: 2 of 5 children checked gives 2 (partial), 5 of 5 gives 1, and 0 of 5 gives
            // 0.
            if (checkedCount == 0)
                SetNodeState(node, 0);
            else if (checkedCount == childCount)
                SetNodeState(node, 1);
            else
                SetNodeState(node, 2);
        }

        /// <summary>
        /// Maps a dataset node to its DatasetInfo and a category node to a representative child
        /// dataset; any other node yields null.
        /// </summary>
        private static DatasetInfo GetDatasetOfNode(TreeNode node)
        {
            if (node == null) return null;
            if (node.Tag is DatasetInfo dataset) return dataset;
            if (node.Tag is FirRecord && node.Nodes.Count > 0)
            {
                // Category nodes have no dataset tag: prefer the first checked
                // child dataset, else the first child.
                foreach (TreeNode child in node.Nodes)
                {
                    if (child.StateImageIndex == 1 && child.Tag is DatasetInfo checkedDs)
                        return checkedDs;
                }
                // The Nodes.Count check above makes index 0 valid. The as cast gives null if that
                // child carries no DatasetInfo.
                return node.Nodes[0]?.Tag as DatasetInfo;
            }
            return null;
        }

        private DatasetInfo GetSelectedDataset()
        {
            // Returns null when the tree is missing or nothing is selected.
            return GetDatasetOfNode(cellTree?.SelectedNode);
        }

        // ---------- Right-click context menu ----------

        private void BuildContextMenu()
        {
            // Each call builds a fresh menu object and wires one handler per item.
            cellContextMenu = new ContextMenuStrip();

            var refreshItem = new ToolStripMenuItem(App.UiText.CmRefresh());
            refreshItem.Click += OnRefreshTick;

            var openItem = new ToolStripMenuItem(App.UiText.CmOpenDataset());
            openItem.Click += OnOpenDatasetClick;

            var favoriteItem = new ToolStripMenuItem(App.UiText.CmToggleFavorite());
            favoriteItem.Click += OnFavoriteToggleClick;

            var copyItem = new ToolStripMenuItem(App.UiText.CmCopy());
            copyItem.Click += OnCopyAsync;

            var previewItem = new ToolStripMenuItem(App.UiText.CmPreview());
            previewItem.Click += OnPreviewAsync;

            cellContextMenu.Items.AddRange(new ToolStripItem[]
            {
                refreshItem,
                openItem,
                favoriteItem,
                copyItem,
                new ToolStripSeparator(),
                previewItem,
            });
        }

        /// <summary>
        /// Searches only the second tree level, so a category node is never returned. The first
        /// match wins when ids repeat.
        /// </summary>
        private TreeNode FindNodeByDatasetId(int datasetId)
        {
            if (cellTree == null) return null;
            foreach (TreeNode parent in cellTree.Nodes)
            {
                foreach (TreeNode child in parent.Nodes)
                {
                    if (child.Tag is DatasetInfo ds && ds.DatasetId == datasetId)
                        return child;
                }
            }
            return null;
        }

        private void ToggleFavorite(TreeNode targetNode)
        {
            // The local named sender is just the node's Tag. Nothing happens for a null node, a
            // non-dataset tag or a dataset id of zero or below.
            object sender = targetNode?.Tag;
            if (sender is not DatasetInfo dataset || dataset.DatasetId <= 0)
                return;
            bool newState = !dataset.IsFavorite;
            // The new state is written to the store first, then to the node's DatasetInfo and to
            // the matching entry in records, so GetFavoriteDatasetIds agrees with the store.
            datasetStore.SetFavoriteFlag(dataset.DatasetId, newState);
            dataset.IsFavorite = newState;
            var fromRecord = records?.FirstOrDefault(d => d.DatasetId == dataset.DatasetId);
            if (fromRecord != null) fromRecord.IsFavorite = newState;
            // The caption is re-read after the flag flips, so the node shows the dataset's current
            // ListCaption.
            targetNode.Text = dataset.ListCaption;
            targetNode.ForeColor = newState
                ? GetFavoriteTextColor()
                : cellTree.ForeColor;
            // Marking a favourite uses the one bold Font made from the tree font for all
            // favourites; unmarking restores the tree's own font.
            targetNode.NodeFont = newState
                ? (favoriteNodeFont ??= new Font(cellTree.Font, FontStyle.Bold))
                : cellTree.Font;
            // Only the node's own rectangle is repainted before the summary views are rebuilt.
            cellTree.Invalidate(targetNode.Bounds);
            RefreshNodeStates();
        }

        /// <summary>
        /// Rebinds the summary and the link tabs only when each has already been produced, so this
        /// is harmless before the first analysis.
        /// </summary>
        private void RefreshNodeStates()
        {
            if (summary != null)
                BindLinkAnalysis(summary);
            if (overrideAnalysis != null)
                BindLinkTabs(overrideAnalysis);
        }

        /// <summary>
        /// The in-memory records are used when any are loaded. If records is non-empty but has no
        /// favourites, the result is empty and the store is not queried.
        /// </summary>
        private HashSet<int> GetFavoriteDatasetIds()
        {
            if (records != null && records.Count > 0)
                return new HashSet<int>(records.Where(d => d.IsFavorite == true).Select(d => d.DatasetId));

            // Falls back to the store when nothing is loaded. Any exception gives an empty set, so
            // callers treat the failure as having no favourites.
            try
            {
                var favs = datasetStore.GetDatasets().Where(d => d.IsFavorite).Select(d => d.DatasetId);
                return new HashSet<int>(favs);
            }
            catch { return new HashSet<int>(); }
        }

        /// <summary>
        /// Sets each node's colours by hand from its selection state. Empty tree colours fall back
        /// to the system window colours.
        /// </summary>
        private void ApplyTreeColors()
        {
            if (cellTree == null) return;

            var bgColor = cellTree.BackColor.IsEmpty ? SystemColors.Window : cellTree.BackColor;
            var highlightColor = GetSelectedBackColor();
            var fgColor = cellTree.ForeColor.IsEmpty ? SystemColors.WindowText : cellTree.ForeColor;
            var selectedTextColor = GetPlainTextColor();

            foreach (TreeNode category in cellTree.Nodes)
            {
                bool c = category.IsSelected;
                category.BackColor = c ? highlightColor : bgColor;
                category.ForeColor = c ? selectedTextColor : fgColor;

                foreach (TreeNode dataset in category.Nodes)
                {
                    bool s = dataset.IsSelected;
                    dataset.BackColor = s ? highlightColor : bgColor;
                    // The favourite colour is used only while the dataset is not selected; a
                    // selected favourite takes the selection colours like any other node.
                    if (dataset.Tag is DatasetInfo ds && ds.IsFavorite && !s)
                        dataset.ForeColor = GetFavoriteTextColor();
                    else
                        dataset.ForeColor = s ? selectedTextColor : fgColor;
                }
            }
        }

        /// <summary>
        /// Themes both combos, then matches the keyword box to the tree.
        /// </summary>
        private void ApplyThemeColors()
        {
            ApplyComboTheme(ownerCombo);
            ApplyComboTheme(datasetComboBox);

            if (keywordTextBox != null && cellTree != null)
            {
                // The keyword box copies the tree only when the tree has an explicit back colour;
                // an empty tree fore colour then becomes WhiteSmoke.
                if (!cellTree.BackColor.IsEmpty)
                {
                    keywordTextBox.BackColor = cellTree.BackColor;
                    keywordTextBox.ForeColor = cellTree.ForeColor.IsEmpty
                        ? Color.WhiteSmoke
                        : cellTree.ForeColor;
                }
            }
        }

        /// <summary>
        /// Builds the filter panel: a top flow of labelled inputs, an advanced flow with match-mode
        /// radios and the action button, and a summary strip. actionButton is restyled here but not
        /// created, so it must already exist before this runs.
        /// </summary>
        private void BuildFilterPanel()
        {
            var manualFilterPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 148,
                Padding = new Padding(6, 2, 6, 2),
            };
            filterPanel = manualFilterPanel;

            filterGroup = new GroupBox
            {
                Text = App.UiText.GbFiveFilters(),
                Dock = DockStyle.Fill,
                Font = new Font(App.UiText.UiFontFamily(), 9f, FontStyle.Bold),
                Padding = new Padding(6, 4, 6, 4)
            };

            resultsFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(2, 4, 2, 0),
                Margin = new Padding(0)
            };

            FlowLayoutPanel panel = resultsFlow;

            // The three pickers share one custom format. ShowCheckBox with Checked false starts
            // each one switched off, so a date applies only once its box is ticked.
            fromPicker = new DateTimePicker
            {
                Width = 145,
                Format = DateTimePickerFormat.Custom,
                CustomFormat = App.UiText.EditDateTimePickerCustom_MM_dd_yyyy_hh_mm_tt_(),
                ShowUpDown = true,
                ShowCheckBox = true,
                Checked = false,
            };
            fromPicker.ValueChanged += OnResultChanged;

            toPicker = new DateTimePicker
            {
                Width = 150,
                Format = DateTimePickerFormat.Custom,
                CustomFormat = App.UiText.EditDateTimePickerCustom_MM_dd_yyyy_hh_mm_tt_(),
                ShowUpDown = true,
                ShowCheckBox = true,
                Checked = false,
            };
            toPicker.ValueChanged += OnResultChanged;

            timePicker = new DateTimePicker
            {
                Width = 145,
                Format = DateTimePickerFormat.Custom,
                CustomFormat = App.UiText.EditDateTimePickerCustom_MM_dd_yyyy_hh_mm_tt_(),
                ShowUpDown = true,
                ShowCheckBox = true,
                Checked = false,
            };
            // Unlike the other two pickers, timePicker raises OnDateCheckedChanged.
            timePicker.ValueChanged += OnDateCheckedChanged;

            var cmbMinDur = new ComboBox { Width = 85, DropDownStyle = ComboBoxStyle.DropDownList, Enabled = true };
            var cmbMaxDur = new ComboBox { Width = 85, DropDownStyle = ComboBoxStyle.DropDownList, Enabled = true };
            beforeWindowCombo = cmbMinDur;
            afterWindowCombo = cmbMaxDur;
            // Both combos get the same ten captions, with index 0 being the any-duration caption.
            // Selection is tracked by index, so the order of this array is the order other code
            // sees.
            string[] dur = { App.UiText.CmbAny(), App.UiText.CmbDurSeconds(), App.UiText.CmbDur5s(), App.UiText.CmbDur10s(), App.UiText.CmbDur30s(), App.UiText.CmbDurMinute1(), App.UiText.CmbDur5min(), App.UiText.CmbDur10min(), App.UiText.CmbDur30min(), App.UiText.CmbDurHour1() };
            foreach (var d in dur) { cmbMinDur.Items.Add(d); cmbMaxDur.Items.Add(d); }
            // Both indices are set before the SelectedIndexChanged handlers are attached, so this
            // initial selection does not raise OnDateValueChanged.
            cmbMinDur.SelectedIndex = 0; cmbMaxDur.SelectedIndex = 0;
            cmbMinDur.SelectedIndexChanged += OnDateValueChanged;
            cmbMaxDur.SelectedIndexChanged += OnDateValueChanged;

            imeiTextBox = new TextBox { Width = 90 };
            imeiTextBox.TextChanged += OnResultChanged;

            contactSearchBox = new TextBox { Width = 80 };
            contactSearchBox.TextChanged += OnResultChanged;

            // hourLabel and dayLabel are kept as fields and passed to CreateLabeledRowFromLabel,
            // which restyles them like the generated labels.
            hourLabel = new Label { Text = App.UiText.LblTo(), AutoSize = true };
            dayLabel = new Label { Text = App.UiText.LblDur(), AutoSize = true };

            // The row width argument overrides each field's own Width; for example fromPicker is
            // created at 145 but ends at 155 inside a 159-wide row.
            panel.Controls.Add(CreateLabeledRow(App.UiText.LblStart(), fromPicker, 155));
            panel.Controls.Add(CreateLabeledRow(App.UiText.LblEnd(), toPicker, 155));
            panel.Controls.Add(CreateLabeledRow(App.UiText.LblFrom(), timePicker, 155));
            panel.Controls.Add(CreateLabeledRowFromLabel(hourLabel, cmbMinDur, 92));
            panel.Controls.Add(CreateLabeledRowFromLabel(dayLabel, cmbMaxDur, 92));
            panel.Controls.Add(CreateLabeledRow(App.UiText.LblCaller(), imeiTextBox, 110));
            panel.Controls.Add(CreateLabeledRow(App.UiText.LblCalled(), contactSearchBox, 110));

            // ------- Advance search panel -------
            bottomFlowPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Font = new Font(App.UiText.UiFontFamily(), 9.5f, FontStyle.Bold),
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(2, 2, 2, 2),
                Margin = new Padding(0)
            };
            FlowLayoutPanel advancePanel = bottomFlowPanel;

            Label advanceLabel = new Label
            {
                Text = App.UiText.LblFiveFilters(),
                AutoSize = true,
                Font = new Font(App.UiText.UiFontFamily(), 9.5f, FontStyle.Bold),
                Margin = new Padding(4, 10, 4, 4),
                TextAlign = ContentAlignment.MiddleLeft,
            };

            // Both radios share one container, so checking one unchecks the other. A switch raises
            // OnFullAnalysisToggled twice, once for the radio losing its check and once for the
            // one gaining it.
            summaryRadio = new RadioButton
            {
                Text = App.UiText.RbMatchAnyCondtion(),
                AutoSize = true,
                Checked = true,
                Font = new Font(App.UiText.UiFontFamily(), 9.5f),
                Margin = new Padding(4, 8, 4, 4),
            };
            detailRadio = new RadioButton
            {
                Text = App.UiText.RbMatchAllCondition(),
                AutoSize = true,
                Font = new Font(App.UiText.UiFontFamily(), 9.5f),
                Margin = new Padding(4, 8, 4, 4),
            };
            summaryRadio.CheckedChanged += OnFullAnalysisToggled;
            detailRadio.CheckedChanged += OnFullAnalysisToggled;

            actionButton.Text = App.UiText.BtnApplyNow();
            actionButton.Size = new System.Drawing.Size(130, 36);
            actionButton.Font = new Font(App.UiText.UiFontFamily(), 9.5f, FontStyle.Bold);
            actionButton.BackColor = System.Drawing.Color.FromArgb(0, 120, 215);
            actionButton.ForeColor = System.Drawing.Color.White;
            actionButton.FlatStyle = FlatStyle.Flat;
            actionButton.FlatAppearance.BorderSize = 0;
            actionButton.Margin = new Padding(12, 4, 4, 4);
            actionButton.Anchor = AnchorStyles.None;

            idleLabel = new Label
            {
                Text = App.UiText.BtnLabelShowCdrCount(),
                Size = new System.Drawing.Size(260, 28),
                MinimumSize = new System.Drawing.Size(140, 24),
                MaximumSize = new System.Drawing.Size(360, 40),
                ForeColor = System.Drawing.Color.DimGray,
                Font = new Font(App.UiText.UiFontFamily(), 7.5f),
                AutoEllipsis = true,
                Margin = new Padding(8, 8, 4, 4),
                TextAlign = ContentAlignment.MiddleLeft,
            };

            // Empty-result banner, hidden until a query yields no rows.
            countLabel = new Label
            {
                Text = App.UiText.BtnLabelNoResult(),
                Size = new System.Drawing.Size(280, 24),
                MinimumSize = new System.Drawing.Size(160, 24),
                MaximumSize = new System.Drawing.Size(420, 28),
                Visible = false,
                BackColor = System.Drawing.Color.FromArgb(255, 243, 205),
                ForeColor = System.Drawing.Color.FromArgb(133, 77, 14),
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font(App.UiText.UiFontFamily(), 8f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Margin = new Padding(8, 8, 4, 4),
            };

            // The flow panel lays these out left to right in the order they are added, so the
            // button comes last, after the hidden empty-result banner.
            advancePanel.Controls.Add(advanceLabel);
            advancePanel.Controls.Add(summaryRadio);
            advancePanel.Controls.Add(detailRadio);
            advancePanel.Controls.Add(idleLabel);
            advancePanel.Controls.Add(countLabel);
            advancePanel.Controls.Add(actionButton);

            statusLabel = new Label
            {
                Text = App.UiText.LblActiveFiltersCdr(),
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                Font = new Font(App.UiText.UiFontFamily(), 8f),
                ForeColor = System.Drawing.Color.FromArgb(40, 80, 120),
                TextAlign = ContentAlignment.TopCenter,
            };
            dateLabel = new Label
            {
                Text = App.UiText.LblFindByAdvanceFilter(),
                Dock = DockStyle.Left,
                Width = 280,
                MinimumSize = new System.Drawing.Size(140, 0),
                AutoEllipsis = true,
                Font = new Font(App.UiText.UiFontFamily(), 8.5f),
                ForeColor = System.Drawing.Color.DarkRed,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(4, 0, 8, 0),
            };

            // ------- Active-filter summary strip -------
            rightPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 28,
                Padding = new Padding(4, 2, 4, 2),
                BackColor = System.Drawing.Color.FromArgb(245, 248, 252),
            };
            // Docking is processed from the last-added control backwards, so dateLabel takes the
            // left 280 pixels first and statusLabel fills the rest.
            rightPanel.Controls.Add(statusLabel);
            rightPanel.Controls.Add(dateLabel);

            // Both flows dock Top; resultsFlow is added last, so it docks first and sits above the
            // advanced flow.
            filterGroup.Controls.Add(advancePanel);
            filterGroup.Controls.Add(resultsFlow);

            // These Resize subscriptions run their handlers every time each container changes
            // size, including during layout.
            filterGroup.Resize += OnClearFilterClick;
            resultsFlow.Resize += OnPageRefresh;
            advancePanel.Resize += OnPageSizeChanged;

            // Runs after both flows are inside filterGroup, so the banner is laid out against its
            // final parent.
            LayoutStaleBanner();

            filterPanel.Controls.Add(filterGroup);
            filterPanel.Dock = DockStyle.Top;
            filterPanel.AutoScroll = false;

            // Runs once the panel tree is complete so the header heights are computed from the
            // finished layout.
            ResizeHeaderPanels();
        }

        /// <summary>
        /// Builds a fresh 8.5-point caption label and hands it to CreateLabeledRowFromLabel, which
        /// sets its final size and docking.
        /// </summary>
        private static Panel CreateLabeledRow(string caption, Control field, int width)
        {
            return CreateLabeledRowFromLabel(new Label
            {
                Text = caption,
                AutoSize = true,
                Font = new Font(App.UiText.UiFontFamily(), 8.5f),
                Dock = DockStyle.Top,
                Margin = new Padding(0),
                Padding = new Padding(0, 0, 0, 2)
            }, field, width);
        }

        private static Panel CreateLabeledRowFromLabel(Label label, Control field, int width)
        {
            // Every label is forced to a fixed 16-pixel top strip; a font above 9 points is
            // replaced with 8.5 points so the text fits that height.
            label.AutoSize = false;
            label.Height = 16;
            label.Dock = DockStyle.Top;
            label.Margin = new Padding(0);
            label.Padding = new Padding(0);
            label.TextAlign = ContentAlignment.MiddleLeft;
            if (label.Font == null || label.Font.Size > 9f)
                label.Font = new Font(App.UiText.UiFontFamily(), 8.5f);

            // The field docks to the row's bottom at 23 pixels high. With the 16-pixel label at
            // the top, a 46-pixel row leaves a 7-pixel gap between them.
            field.Dock = DockStyle.Bottom;
            field.Height = 23;
            field.Width = width;
            field.Margin = new Padding(0);

            var row = new Panel
            {
                Width = width + 4,
                Height = 46,
                Margin = new Padding(4, 2, 8, 2),
                Padding = new Padding(0)
            };
            // The label is added last, so it docks first and claims the top 16 pixels before the
            // field takes the bottom.
            row.Controls.Add(field);
            row.Controls.Add(label);
            return row;
        }

        private void OnLanguageChange()
        {
            ReapplyCurrentLanguage();
        }

        /// <summary>
        /// A blank key is ignored. The key selects a ThemeCatalog theme, and every control is then
        /// repainted synchronously.
        /// </summary>
        private void SetLanguage(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return;

            ThemeCatalog.ApplyTheme(key, this);
            RefreshAllUi();
            // BeginInvoke needs a live window handle, so the deferred ScheduleUiRefresh is queued
            // only when the handle exists and the form is not disposed.
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke(new Action(ScheduleUiRefresh));
        }

        private void ReapplyCurrentLanguage()
        {
            SetLanguage(ThemeCatalog.CurrentKey);
        }

        /// <summary>
        /// The tree theme is refreshed before ApplyTreeColors so the per-node colours are painted
        /// over it and not replaced by it.
        /// </summary>
        private void RefreshAllUi()
        {
            ApplyButtonStyles();
            ResetToolButtons();
            RefreshTreeTheme();
            ApplyTreeColors();
            ApplyThemeColors();
            ApplyControlColors();
            ApplyPanelColors();
            UpdateLanguageMenuChecks();
            ApplyToolStripTheme();
        }

        /// <summary>
        /// Only menu items whose Tag is a string are treated as theme keys. The one matching the
        /// current key, ignoring case, is checked and the rest are unchecked.
        /// </summary>
        private void UpdateLanguageMenuChecks()
        {
            if (fileMenu == null) return;

            string current = ThemeCatalog.CurrentKey;
            foreach (ToolStripItem item in fileMenu.DropDownItems)
            {
                if (item is ToolStripMenuItem menuItem && menuItem.Tag is string key)
                    menuItem.Checked = string.Equals(key, current, StringComparison.OrdinalIgnoreCase);
            }
        }

        private void ApplyToolStripTheme()
        {
            if (mainMenu == null || mainMenu.IsDisposed) return;

            // The default theme key restores the system renderer and colours instead of a custom
            // colour table.
            if (string.Equals(ThemeCatalog.CurrentKey, App.UiText.DefaultThemeKey(), StringComparison.OrdinalIgnoreCase))
            {
                ResetToolStripTheme();
                return;
            }

            Color backColor = GetAccentColor();
            // The form's fore colour is used when set, otherwise the system control text colour.
            Color foreColor = ForeColor.IsEmpty ? SystemColors.ControlText : ForeColor;
            mainMenu.RenderMode = ToolStripRenderMode.Professional;
            // The professional renderer draws from MenuColorTable, and ApplyItemColors sets the
            // same pair on every item, including items in nested drop-downs.
            mainMenu.Renderer = new ToolStripProfessionalRenderer(new MenuColorTable(backColor, foreColor));
            mainMenu.BackColor = backColor;
            mainMenu.ForeColor = foreColor;
            ApplyItemColors(mainMenu.Items, backColor, foreColor);
            mainMenu.Invalidate(true);
        }

        private void ResetToolStripTheme()
        {
            if (mainMenu == null || mainMenu.IsDisposed) return;

            // The renderer is replaced before RenderMode is set. Both Invalidate and Refresh run
            // so that every item is redrawn immediately.
            mainMenu.Renderer = new ToolStripSystemRenderer();
            mainMenu.RenderMode = ToolStripRenderMode.System;
            mainMenu.BackColor = SystemColors.Control;
            mainMenu.ForeColor = SystemColors.ControlText;
            ResetItemColors(mainMenu.Items);
            mainMenu.Invalidate(true);
            mainMenu.Refresh();
        }

        private static void ApplyItemColors(ToolStripItemCollection items, Color backColor, Color foreColor)
        {
            if (items == null) return;

            foreach (ToolStripItem item in items)
            {
                // Separators keep their own colours here, but ResetItemColors does reset them.
                if (item is ToolStripSeparator) continue;

                item.BackColor = backColor;
                item.ForeColor = foreColor;
                if (item is ToolStripDropDownItem dropDown && dropDown.HasDropDownItems)
                    ApplyItemColors(dropDown.DropDownItems, backColor, foreColor);
            }
        }

        private static void ResetItemColors(ToolStripItemCollection items)
        {
            if (items == null) return;

            foreach (ToolStripItem item in items)
            {
                // An empty back colour lets each item take its colour from its menu again.
                item.BackColor = Color.Empty;
                item.ForeColor = SystemColors.ControlText;
                if (item is ToolStripDropDownItem dropDown && dropDown.HasDropDownItems)
                    ResetItemColors(dropDown.DropDownItems);
            }
        }

        /// <summary>
        /// All filter inputs, the search box and the keyword box get the same accent back colour.
        /// An empty form fore colour falls back to black here, not to ControlText as in the menu.
        /// </summary>
        private void ApplyControlColors()
        {
            Color backColor = GetAccentColor();
            Color foreColor = ForeColor.IsEmpty ? Color.Black : ForeColor;

            ApplyPickerColors(fromPicker, backColor, foreColor);
            ApplyPickerColors(toPicker, backColor, foreColor);
            ApplyPickerColors(timePicker, backColor, foreColor);
            ApplyComboColors(beforeWindowCombo, backColor, foreColor);
            ApplyComboColors(afterWindowCombo, backColor, foreColor);
            ApplyTextBoxColors(imeiTextBox, backColor, foreColor);
            ApplyTextBoxColors(contactSearchBox, backColor, foreColor);
            ApplyTextBoxColors(searchBox, backColor, foreColor);
            ApplyTextBoxColors(keywordTextBox, backColor, foreColor);
        }

        private static void ApplyPickerColors(DateTimePicker dtp, Color backColor, Color foreColor)
        {
            if (dtp == null || dtp.IsDisposed) return;

            // The window theme is applied before the colours are set on each picker and its
            // calendar.
            ThemeInterop.ApplyWindowTheme(dtp);
            dtp.CalendarMonthBackground = backColor;
            dtp.CalendarForeColor = foreColor;
            dtp.BackColor = backColor;
            dtp.ForeColor = foreColor;
        }

        /// <summary>
        /// Flat style is set first, before the colours are assigned.
        /// </summary>
        private static void ApplyComboColors(ComboBox cmb, Color backColor, Color foreColor)
        {
            if (cmb == null || cmb.IsDisposed) return;

            cmb.FlatStyle = FlatStyle.Flat;
            cmb.BackColor = backColor;
            cmb.ForeColor = foreColor;
        }

        private static void ApplyTextBoxColors(TextBox txt, Color backColor, Color foreColor)
        {
            if (txt == null || txt.IsDisposed) return;

            txt.BackColor = backColor;
            txt.ForeColor = foreColor;
        }

        private void ApplyPanelColors()
        {
            Color backColor = GetAccentColor();
            Color foreColor = ForeColor.IsEmpty ? Color.Black : ForeColor;

            if (bottomPanel != null)
                ApplyColors(bottomPanel, backColor, foreColor);

            if (mainTabs2 != null)
            {
                // mainTabs2 gets its own pass only when IsDescendantOf does not relate it to
                // bottomPanel, which has just been coloured.
                if (bottomPanel == null || !IsDescendantOf(bottomPanel, mainTabs2))
                    ApplyColors(mainTabs2, backColor, foreColor);
            }

            // Uses the first of filterGroup, sidePanel and the form that is not null; the cast
            // gives ?? one common type. Nothing happens when analysisView is null.
            Control target = (Control)filterGroup ?? sidePanel ?? this;
            analysisView?.ApplyTheme(target);
        }
    }
}
