/*
 * Binds call-record analysis results into this form's grids, tab pages, key-figure tiles and chart
 * layout. BindAnalysisReport fills the single-dataset grids and then builds the insight tiles.
 * BindLinkAnalysis and BindLinkTabs push cross-dataset findings into two tab controls through
 * FillTab, which marks rows of favourite datasets using PrefixFlagged and the highlight colour.
 * RebuildCharts loads breakdown tables into chartCards, and LayoutChartCards arranges them one or
 * two per row; the resize handler reruns that layout only when the column count changes. Shared
 * state is analysisFilter, summary, chartCards and currentColumnCount, and RunWithAnalysis swaps
 * summary for the length of one drill-down call.
 */
using veldevel.Forms.CDRAnalyzer.Controls;
using System.Data;
using CallRecords;
using CallAnalysis;

namespace veldevel.Forms.CDRAnalyzer
{
    public partial class FrmCDRAnalyzer : Form
    {
        /// <summary>
        /// Cell-click handler for callGrid that opens a paged view of the records behind the
        /// clicked number.
        /// </summary>
        private void ShowNumberDetails(object sender, DataGridViewCellEventArgs e)
        {
            // RowIndex is -1 when the header row is clicked, so header clicks and rows with an
            // empty number cell do nothing.
            if (e.RowIndex < 0 || callGrid.Rows[e.RowIndex].Cells[App.UiText.ecm()].Value == null)
            {
                return;
            }

            string selectedNumber;
            selectedNumber = callGrid.Rows[e.RowIndex].Cells[App.UiText.ecm()].Value.ToString();
            // The loader receives (offset, count) from ShowSupportingRecords and queries the
            // number's calls. The number is held by the search context, so every page request
            // queries the same number even after the grid changes.
            ShowSupportingRecords(App.UiText.gme() + selectedNumber, new SearchContext { owner = this, searchText = selectedNumber }.SearchRecords);
        }

        private void HandleExportBatch(List<CellSummary> cells)
        {
            // Re-enables the export buttons once a batch has been handled; the cell list itself is
            // not read here.
            exportSelection?.SetButtonsEnabled(true);
        }

        /// <summary>
        /// Direct contacts only make sense between numbers, so the grid is cleared when the filter
        /// has fewer than two mobile numbers, including a null filter.
        /// </summary>
        private void RefreshDirectContacts()
        {
            if (analysisFilter?.MobileNumbers == null || analysisFilter.MobileNumbers.Count < 2)
            {
                cellsGrid.DataSource = null;
                return;
            }

            // Prefers the direct contacts already held in summary; a null summary counts the same
            // as an empty list.
            List<DirectContact> list = summary?.DirectContacts ?? new List<DirectContact>();
            if (list.Count == 0)
            {
                // When summary holds no contacts, the links are queried from the loader for the
                // current filter and shown as a raw DataTable instead.
                DataTable dataTable = callRecordLoader.GetNumberLinksTable(analysisFilter);
                cellsGrid.DataSource = dataTable;
            }
            else
                cellsGrid.DataSource = list;

            StyleGrid(cellsGrid);
        }
        
        /// <summary>
        /// Fills the IMEI summary, IMEI scan, burst and unresolved-contact grids from one report,
        /// then rebuilds the insight tiles. A null report leaves every grid as it was.
        /// </summary>
        private void BindAnalysisReport(AnalysisReport report)
        {
            if (report == null)
            {
                return;
            }
            // Null lists are replaced by empty ones so that a missing section clears its grid
            // instead of keeping the previous report's rows.
            BindGrid(imeiSummaryGrid, report.ImeiSummary ?? new List<DeviceSummary>(), new (string, string, int)[]
            {
                (App.UiText.ejb(), App.UiText.ell(), 140),
                (App.UiText.gmf(), App.UiText.gmg(), 150),
                (App.UiText.gmh(), App.UiText.gmi(), 150),
                (App.UiText.ebl(), App.UiText.fnk(), 70),
                (App.UiText.gmj(), App.UiText.fnj(), 150),
                (App.UiText.gmk(), App.UiText.elm(), 100),
                (App.UiText.gml(), App.UiText.gmm(), 120)
            });
            // Flattens each profile into a row whose RangeLabel joins the first and last sighting
            // with the gmn() prefix and the gmo() separator.
            var list = (report.ImeiScan ?? new List<ImeiProfile>()).Select(profile => new
            {
                profile.Imei,
                profile.TotalRecords,
                profile.Note,
                profile.FirstSeenFormatted,
                profile.LastSeenFormatted,
                RangeLabel = App.UiText.gmn() + profile.FirstSeenFormatted + App.UiText.gmo() + profile.LastSeenFormatted
            }).ToList();
            BindGrid(imeiScanGrid, list, new (string, string, int)[]
            {
                (App.UiText.ejb(), App.UiText.ell(), 140),
                (App.UiText.gmn(), App.UiText.gmo(), 200),
                (App.UiText.ebl(), App.UiText.fnk(), 70),
                (App.UiText.gmf(), App.UiText.gmg(), 150),
                (App.UiText.gmh(), App.UiText.gmi(), 150),
                (App.UiText.gmp(), App.UiText.gmp(), 200)
            });
            // When the form has an empty-state label, an empty scan list shows that label in place
            // of the grid; a non-empty list hides it again.
            if (emptyLabel != null)
            {
                bool isEmpty = list.Count == 0;
                emptyLabel.Visible = isEmpty;
                imeiScanGrid.Visible = !isEmpty;
            }

            BindGrid(burstGrid, report.BurstActivity ?? new List<ActivityWindow>(), new (string, string, int)[]
            {
                (App.UiText.gmq(), App.UiText.gmr(), 150),
                (App.UiText.gms(), App.UiText.gmt(), 150),
                (App.UiText.gmb(), App.UiText.eeb(), 80),
                (App.UiText.efc(), App.UiText.efc(), 60),
                (App.UiText.ebq(), App.UiText.fdq(), 60),
                (App.UiText.ejq(), App.UiText.ehw(), 70)
            });
            BindGrid(locationGrid, report.UnresolvedContacts ?? new List<NumberSummary2>(), new (string, string, int)[]
            {
                (App.UiText.gmu(), App.UiText.gmu(), 90),
                (App.UiText.gmv(), App.UiText.gmv(), 120),
                (App.UiText.ejj(), App.UiText.fnk(), 70),
                (App.UiText.ejk(), App.UiText.efc(), 60),
                (App.UiText.ebq(), App.UiText.fdq(), 60),
                (App.UiText.gmf(), App.UiText.gmg(), 150),
                (App.UiText.gmh(), App.UiText.gmi(), 150)
            });
            // Runs after the grids are bound and reads the same report, so its IMEI tile count
            // matches the ImeiSummary grid above.
            BuildInsights(report);
        }

        /// <summary>
        /// Rebuilds the insights panel from scratch on every call: key-figure tiles, then a note
        /// label, then the top-contacts grid. Nothing happens when the panel has not been created.
        /// </summary>
        private void BuildInsights(AnalysisReport report)
        {
            if (insightsPanel == null)
            {
                return;
            }
            // Clearing first stops tiles from an earlier report from piling up, because the panel
            // adds controls in flow order.
            Control[] oldInsightControls = insightsPanel.Controls.Cast<Control>().ToArray();
            insightsPanel.Controls.Clear();
            foreach (Control oldControl in oldInsightControls)
            {
                // Each tile and note label has its own font, which disposing the label leaves open.
                List<Font> oldFonts = oldControl.Controls.Cast<Control>().Append(oldControl).OfType<Label>().Select(label => label.Font).ToList();
                oldControl.Dispose();
                oldFonts.ForEach(font => font.Dispose());
            }
            ContactScoreReport insights = report.Insights;
            // Tiles are added only when an overview exists, always in this fixed order, each
            // number formatted with the same format string.
            if (insights?.Overview != null)
            {
                AddInsightTile(insightsPanel, App.UiText.fit(), insights.Overview.TotalRecords.ToString(App.UiText.eij()));
                AddInsightTile(insightsPanel, App.UiText.fiu(), insights.Overview.TotalCalls.ToString(App.UiText.eij()));
                AddInsightTile(insightsPanel, App.UiText.fiv(), insights.Overview.IncomingCalls.ToString(App.UiText.eij()));
                AddInsightTile(insightsPanel, App.UiText.fiw(), insights.Overview.OutgoingCalls.ToString(App.UiText.eij()));
                AddInsightTile(insightsPanel, App.UiText.fdn(), insights.Overview.IncomingSmsCount.ToString(App.UiText.eij()));
                AddInsightTile(insightsPanel, App.UiText.fdo(), insights.Overview.OutgoingSmsCount.ToString(App.UiText.eij()));
                AddInsightTile(insightsPanel, App.UiText.fix(), insights.Overview.SmsCount.ToString(App.UiText.eij()));
                AddInsightTile(insightsPanel, App.UiText.fiy(), insights.Overview.UniqueContacts.ToString(App.UiText.eij()));
                // This tile counts the report's ImeiSummary rows and not an overview field; a null
                // list shows 0.
                AddInsightTile(insightsPanel, App.UiText.fjp(), (report.ImeiSummary?.Count ?? 0).ToString(App.UiText.eij()));
                AddInsightTile(insightsPanel, App.UiText.fjq(), insights.Overview.UniqueCellSites.ToString(App.UiText.eij()));
            }
            // The note is always added, falling back to the dtb() text when the report has no
            // insights.
            Label item = new Label
            {
                Text = insights?.InterpretationNote ?? App.UiText.dtb(),
                AutoSize = false,
                Width = 700,
                Height = 40,
                ForeColor = Color.DimGray,
                Font = new Font(App.UiText.dso(), 8.5f)
            };
            insightsPanel.Controls.Add(item);
            // The scored-contacts grid is added only when that list is non-null; an empty list
            // still adds an empty grid.
            if (insights?.TopContactsByScore != null)
            {
                DataGridView dataGridView = CreateRecordGrid();
                dataGridView.Height = 220;
                dataGridView.Width = 700;
                BindGrid(dataGridView, insights.TopContactsByScore, new (string, string, int)[]
                {
                    (App.UiText.gmw(), App.UiText.ecm(), 120),
                    (App.UiText.gmx(), App.UiText.gmy(), 90),
                    (App.UiText.ejq(), App.UiText.ehw(), 60),
                    (App.UiText.gmz(), App.UiText.gna(), 50),
                    (App.UiText.gnb(), App.UiText.gnc(), 50),
                    (App.UiText.ebq(), App.UiText.fdq(), 50),
                    (App.UiText.gnd(), App.UiText.ghk(), 150)
                });
                insightsPanel.Controls.Add(dataGridView);
            }
        }
        /// <summary>
        /// Adds one fixed-size card of 160 by 70 pixels to the host, with a small title strip over
        /// a bold value.
        /// </summary>
        private void AddInsightTile(FlowLayoutPanel panelHost, string title, string value)
        {
            Color cardBackColor = GetAccentColor();
            // An unset form ForeColor falls back to a dark slate so that the text stays readable
            // on the accent background.
            Color cardForeColor = ForeColor.IsEmpty ? Color.FromArgb(30, 40, 50) : ForeColor;
            Panel panel = new Panel
            {
                Size = new Size(160, 70),
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(6),
                BackColor = cardBackColor
            };
            panel.Controls.Add(new Label
            {
                Text = title,
                Dock = DockStyle.Top,
                Height = 22,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font(App.UiText.dso(), 8f),
                BackColor = cardBackColor,
                ForeColor = cardForeColor
            });
            panel.Controls.Add(new Label
            {
                Text = value,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font(App.UiText.dso(), 10f, FontStyle.Bold),
                BackColor = cardBackColor,
                ForeColor = cardForeColor
            });
            panelHost.Controls.Add(panel);
        }

        /// <summary>
        /// Pushes cross-dataset findings into the chart filter, export panel, direct-contacts grid
        /// and the main tab control. It does nothing only when both box and exportPanel are
        /// missing.
        /// </summary>
        private void BindLinkAnalysis(CrossDatasetFindings findings)
        {
            if (box == null && exportPanel == null)
            {
                return;
            }
            HashSet<int> set = GetFavoriteDatasetIds();
            // Dataset count: the per-dataset summary count when there is at least one, 0 when
            // findings is null, otherwise the number of selected records. For example, 3 summaries
            // gives 3, while findings with no summaries and 2 selected datasets gives 2.
            int datasetCount = ((findings?.PerDatasetSummaries?.Count > 0) ? findings.PerDatasetSummaries.Count : ((findings == null) ? 0 : GetSelectedRecords(true).Count));
            chartFilter?.SetReport(findings, set);
            exportPanel?.ShowResult(findings, datasetCount);
            var rows = new SubjectGroupingContext { datasetIds = set, analysisContext = findings };
            if (findings != null)
            {
                cellsGrid.DataSource = findings.DirectContacts;
                // Rows whose contact matches a favourite dataset's summary are shaded and set in
                // bold.
                HighlightRows(cellsGrid, rows.IsRowInDatasets);
            }
            else
            {
                cellsGrid.DataSource = null;
            }
            // The first three tabs prefix the dataset label of favourite datasets and are filled
            // with highlighting on; a null findings object empties each tab's grid.
            FillTab(box, App.UiText.gch(), findings?.SharedImeis?.Select(rows.BuildDeviceRow).ToList(), true);
            FillTab(box, App.UiText.gci(), findings?.SharedContacts?.Select(rows.BuildContactRow).ToList(), true);
            FillTab(box, App.UiText.gcj(), findings?.SharedLocations?.Select(rows.BuildLocationRow).ToList(), true);
            // The comparison table is shown as it comes, without label prefixes or highlighting.
            FillTab(box, App.UiText.gck(), findings?.ComparisonTable);
        }

        /// <summary>
        /// Fills the separate link tab control and its contacts grid with the same findings, using
        /// that control's own tab names. It returns at once when that tab control has not been
        /// built.
        /// </summary>
        private void BindLinkTabs(CrossDatasetFindings findings)
        {
            if (linkTabs == null)
            {
                return;
            }
            HashSet<int> set = GetFavoriteDatasetIds();
            linkFilter?.SetReport(findings, set);
            Dictionary<int, DatasetInfo> dictionary = GetSelectedRecords(true).ToDictionary((DatasetInfo info) => info.DatasetId, (DatasetInfo info) => info);
            var rows = new SubjectGroupingWithDistinct { datasetIds = set, analysisContext = findings, recordsById = dictionary };
            if (linkContactsGrid != null)
            {
                // A null findings object unbinds the grid, and StyleGrid and the highlight pass
                // still run on the empty grid.
                linkContactsGrid.DataSource = findings?.DirectContacts;
                StyleGrid(linkContactsGrid);
                HighlightRows(linkContactsGrid, rows.IsRowInDatasetsDistinct);
            }
            // Same rows as the main tab, with the case numbers of the subjects added.
            FillTab(linkTabs, App.UiText.gcp(), findings?.SharedImeis?.Select(rows.BuildDeviceRow).ToList(), true);
            FillTab(linkTabs, App.UiText.gcq(), findings?.SharedContacts?.Select(rows.BuildContactRow).ToList(), true);
            FillTab(linkTabs, App.UiText.gcr(), findings?.SharedLocations?.Select(rows.BuildLocationRow).ToList(), true);
            FillTab(linkTabs, App.UiText.gcs(), findings?.ComparisonTable);
        }

        /// <summary>
        /// Returns the label unchanged unless it has text and its dataset index is in the flagged
        /// set; otherwise the gne() text is put in front. For example, index 4 with a set of {4}
        /// gets the prefix, and index 5 does not.
        /// </summary>
        private static string PrefixFlagged(string? label, int datasetIndex, HashSet<int>? flaggedIds)
        {
            if (string.IsNullOrWhiteSpace(label))
            {
                return label;
            }
            if (flaggedIds == null || !flaggedIds.Contains(datasetIndex))
            {
                return label;
            }
            return App.UiText.gne() + label;
        }

        /// <summary>
        /// A row counts as flagged only when a favourite set exists, the findings carry per-dataset
        /// summaries, and the row is bound to a DirectContact. It is flagged when some summary of a
        /// favourite dataset names either side of the contact.
        /// </summary>
        private static bool IsFlaggedRow(DataGridViewRow? row, HashSet<int>? datasetIds, CrossDatasetFindings? findings)
        {
            if (datasetIds == null || datasetIds.Count == 0 || findings?.PerDatasetSummaries == null)
            {
                return false;
            }
            // Rows bound to anything other than a DirectContact, such as DataTable rows or
            // projected rows, are never flagged.
            DirectContact? contact = row?.DataBoundItem as DirectContact;
            if (contact == null)
            {
                return false;
            }
            return findings.PerDatasetSummaries.Any(new FlaggedSubjectFilter { datasetIds = datasetIds, subjectInfo = contact }.MatchesSubjectOrMobile);
        }

        /// <summary>
        /// Shades and bolds every real row that passes the predicate; rows that fail keep their
        /// current style and are never reset.
        /// </summary>
        private static void HighlightRows(DataGridView? grid, Func<DataGridViewRow, bool> predicate)
        {
            if (grid == null || predicate == null)
            {
                return;
            }
            Color color = Color.FromArgb(255, 248, 220);
            foreach (DataGridViewRow row in grid.Rows)
            {
                // The placeholder new-row is skipped because it has no bound item.
                if (!row.IsNewRow && predicate(row))
                {
                    row.DefaultCellStyle.BackColor = color;
                    row.DefaultCellStyle.Font = new Font(grid.Font, FontStyle.Bold);
                }
            }
        }

        /// <summary>
        /// Replaces the content of the tab whose text exactly matches tabName with a freshly styled
        /// grid. When no tab has that text, for example under a different UI language, nothing
        /// changes.
        /// </summary>
        private void FillTab(TabControl? tabs, string tabName, object? dataSource, bool highlightFlagged = false)
        {
            if (tabs == null)
            {
                return;
            }
            TabPage tabPage = tabs.TabPages.Cast<TabPage>().FirstOrDefault((TabPage page) => string.Equals(page.Text, tabName, StringComparison.Ordinal));
            if (tabPage == null)
            {
                return;
            }
            // Clearing drops the tab's previous grid so that only one grid is shown per tab.
            DisposeChildControls(tabPage);
            DataGridView dataGridView = CreateRecordGrid();
            dataGridView.DataSource = dataSource;
            StyleGrid(dataGridView);
            // Highlighting needs a column named by gnf(); that column is narrowed to 36 pixels
            // with a short header, and any row with a non-blank value in it is shaded and bolded.
            if (highlightFlagged && dataGridView.Columns.Contains(App.UiText.gnf()))
            {
                dataGridView.Columns[App.UiText.gnf()].HeaderText = App.UiText.fzl();
                dataGridView.Columns[App.UiText.gnf()].Width = 36;
                Color color = Color.FromArgb(255, 248, 220);
                foreach (DataGridViewRow row in dataGridView.Rows)
                {
                    if (!row.IsNewRow)
                    {
                        string marker = row.Cells[App.UiText.gnf()]?.Value?.ToString();
                        if (!string.IsNullOrWhiteSpace(marker))
                        {
                            row.DefaultCellStyle.BackColor = color;
                            row.DefaultCellStyle.Font = new Font(dataGridView.Font, FontStyle.Bold);
                        }
                    }
                }
            }
            tabPage.Controls.Add(dataGridView);
        }

        /// <summary>
        /// Shortcut that fills a tab of the main tab control without highlighting.
        /// </summary>
        private void FillMainTab(string tabName, object dataSource)
        {
            FillTab(box, tabName, dataSource);
        }

        /// <summary>
        /// Runs the drill-down handler with overrideAnalysis standing in for summary. The finally
        /// block puts the previous summary back even when the handler throws, so the override never
        /// outlives the call.
        /// </summary>
        private void RunWithAnalysis(object sender, ContactGraphPanel.NodeSelectedArgs e)
        {
            CrossDatasetFindings previous = summary;
            summary = overrideAnalysis;
            try
            {
                OnDrillDownRequested(sender, e);
            }
            finally
            {
                summary = previous;
            }
        }

        /// <summary>
        /// Rebuilds the chart tab: the card list is emptied and currentColumnCount reset to -1, so
        /// any stored column count is treated as stale.
        /// </summary>
        private void RebuildCharts()
        {
            PrepareChartHost();
            chartCards.Clear();
            currentColumnCount = -1;
            // With no filter, the layout is reset to one full-size cell holding a centred message,
            // and no queries are run.
            if (analysisFilter == null)
            {
                chartLayout.SuspendLayout();
                chartLayout.Controls.Clear();
                chartLayout.ColumnStyles.Clear();
                chartLayout.RowStyles.Clear();
                chartLayout.ColumnCount = 1;
                chartLayout.RowCount = 1;
                chartLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                chartLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                chartLayout.Controls.Add(new Label
                {
                    Text = App.UiText.gng(),
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = Color.DimGray,
                    Font = new Font(App.UiText.dso(), 10f)
                }, 0, 0);
                chartLayout.ResumeLayout(performLayout: true);
                return;
            }
            // Four breakdown tables are queried with the same filter, each under its own key, and
            // wrapped as chart series in this order; the order sets the card positions in
            // LayoutChartCards.
            chartCards.Add(ChartSeries.FromDataTable(App.UiText.ghm(), App.UiText.eee(), callRecordLoader.GetBreakdownTable(analysisFilter, App.UiText.eee())));
            chartCards.Add(ChartSeries.FromDataTable(App.UiText.ghn(), App.UiText.eef(), callRecordLoader.GetBreakdownTable(analysisFilter, App.UiText.eef())));
            chartCards.Add(ChartSeries.FromDataTable(App.UiText.gho(), App.UiText.eei(), callRecordLoader.GetBreakdownTable(analysisFilter, App.UiText.eei())));
            chartCards.Add(ChartSeries.FromDataTable(App.UiText.ghp(), App.UiText.eeg(), callRecordLoader.GetBreakdownTable(analysisFilter, App.UiText.eeg())));
            LayoutChartCards();
        }

        /// <summary>
        /// Makes sure chartLayout exists and is hosted in the charts tab, and hides and removes the
        /// old button flow panel.
        /// </summary>
        private void PrepareChartHost()
        {
            if (buttonFlow2 != null)
            {
                buttonFlow2.Visible = false;
                if (chartsTab.Controls.Contains(buttonFlow2))
                {
                    chartsTab.Controls.Remove(buttonFlow2);
                }
            }
            // A disposed layout cannot be reused, so a new one is created and docked in front of
            // the tab's other controls.
            if (chartLayout == null || chartLayout.IsDisposed)
            {
                chartLayout = new TableLayoutPanel
                {
                    Name = App.UiText.gnh(),
                    Dock = DockStyle.Fill,
                    Margin = new Padding(0),
                    Padding = new Padding(8),
                    BackColor = Color.FromArgb(248, 250, 252)
                };
                chartsTab.Controls.Add(chartLayout);
                chartLayout.BringToFront();
                // Removing before adding keeps a single resize subscription, so the handler never
                // runs twice per resize.
                chartLayout.Resize -= OnChartLayoutResize;
                chartLayout.Resize += OnChartLayoutResize;
                return;
            }
            // An existing layout that has been detached is docked and added back to the tab.
            if (!chartsTab.Controls.Contains(chartLayout))
            {
                chartLayout.Dock = DockStyle.Fill;
                chartsTab.Controls.Add(chartLayout);
                chartLayout.BringToFront();
            }
        }

        /// <summary>
        /// Reruns the full layout only when the width crosses the two-column threshold; otherwise
        /// it just repaints the existing cards.
        /// </summary>
        private void OnChartLayoutResize(object? sender, EventArgs e)
        {
            if (chartCards.Count == 0 || chartLayout == null)
            {
                return;
            }
            // Same rule as LayoutChartCards: 860 pixels or more gives two columns. Widths under
            // 400 are raised to 400, which still gives one column.
            int columns = ((Math.Max(400, chartLayout.ClientSize.Width) >= 860) ? 2 : 1);
            if (columns != currentColumnCount)
            {
                LayoutChartCards();
            }
            else
            {
                foreach (Control item in chartLayout.Controls)
                {
                    item.Invalidate(invalidateChildren: true);
                }
            }
        }

        /// <summary>
        /// Builds a grid of equal cells and fills it with one new ChartPanel per series, left to
        /// right and then top to bottom.
        /// </summary>
        private void LayoutChartCards()
        {
            if (chartLayout == null || chartCards.Count == 0)
            {
                return;
            }
            bool twoColumns = Math.Max(400, chartLayout.ClientSize.Width) >= 860;
            int columns = (twoColumns ? 2 : 1);
            currentColumnCount = columns;
            // For example, 4 cards at 1000 pixels give 2 columns and 2 rows, with card 3 at column
            // 1, row 1. At 700 pixels they give 1 column and 4 rows.
            int rows = (int)Math.Ceiling((double)chartCards.Count / (double)columns);
            // Layout is suspended while all controls and styles are replaced, so the panel is laid
            // out once at the end.
            chartLayout.SuspendLayout();
            DisposeChildControls(chartLayout);
            chartLayout.ColumnStyles.Clear();
            chartLayout.RowStyles.Clear();
            chartLayout.ColumnCount = columns;
            chartLayout.RowCount = rows;
            for (int i = 0; i < columns; i++)
            {
                chartLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / (float)columns));
            }
            for (int j = 0; j < rows; j++)
            {
                chartLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / (float)rows));
            }
            for (int k = 0; k < chartCards.Count; k++)
            {
                int column = (twoColumns ? (k % 2) : 0);
                int row = (twoColumns ? (k / 2) : k);
                ChartPanel chartPanel = new ChartPanel
                {
                    Dock = DockStyle.Fill,
                    Margin = new Padding(6)
                };
                chartPanel.SetSeries(chartCards[k]);
                // A C# for-loop variable is shared by all iterations, so each handler captures its
                // own copy; capturing k directly would open the viewer at index 4 from every card.
                int idx = k;
                chartPanel.MaximizeRequested += delegate
                {
                    ShowChartViewer(idx);
                };
                chartPanel.PrintRequested += delegate
                {
                    ShowChartViewer(idx, printOnShow: true);
                };
                chartLayout.Controls.Add(chartPanel, column, row);
            }
            chartLayout.ResumeLayout(performLayout: true);
            chartLayout.PerformLayout();
        }

        /// <summary>
        /// Opens the chart viewer as a modal dialog over all cards, starting at the chosen one. It
        /// does nothing when no charts have been built.
        /// </summary>
        private void ShowChartViewer(int startIndex, bool printOnShow = false)
        {
            if (chartCards.Count != 0)
            {
                // The title combines the filter's FirNo and date-scope label, or uses the dtb()
                // text when no filter is set.
                string text = ((analysisFilter != null) ? (App.UiText.gja() + analysisFilter.FirNo + App.UiText.gkr() + analysisFilter.DateScopeLabel) : App.UiText.dtb());
                FrmCdrChartViewer frmCdrChartViewer = new(chartCards, startIndex, text);
                try
                {
                    if (printOnShow)
                    {
                        // Printing is attached to the Shown event, so it starts only after the
                        // viewer is on screen.
                        frmCdrChartViewer.Shown += delegate
                        {
                            frmCdrChartViewer.Print();
                        };
                    }
                    frmCdrChartViewer.ShowDialog(this);
                }
                finally
                {
                    // ShowDialog does not dispose the form when it closes, so it is disposed here,
                    // including when showing or printing throws.
                    frmCdrChartViewer?.Dispose();
                }
            }
        }
    }
}
