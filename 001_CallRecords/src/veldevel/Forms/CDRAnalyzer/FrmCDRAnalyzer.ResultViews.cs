/*
 * Drives the analyser form's results side: it turns the current analysis filter into status and
 * summary text, fills summary cards and the call, contact, cell and link grids, and clears all of
 * it when the view resets. Most grid loaders go through BindGrid, which builds explicit columns,
 * binds the list and then calls StyleGrid. The form's shared state (analysisFilter, currentResult,
 * analysisTask and the two page indexes) is read by these methods, so it must be set before any
 * grid or text is refreshed. ResetView2 returns every view and result field to empty, and later
 * loads fill them again. Paged tables fetch 500 rows at a time and enable the Next button only
 * when a full page came back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using App;
using CallRecords;
using CallAnalysis;
using CallRecord = CallAnalysis.CallRecord;
using CallRecord2 = CallRecords.CallRecord2;

namespace veldevel.Forms.CDRAnalyzer
{
    public partial class FrmCDRAnalyzer : Form
    {
        /// <summary>
        /// Maps a duration label to a TimeSpan by substring matching; null, empty, "Disabled" (any
        /// case) or unrecognised text all give TimeSpan.Zero, so callers can treat zero as no
        /// window.
        /// </summary>
        private static TimeSpan ParseTimeWindow(string? duration)
        {
            if (string.IsNullOrEmpty(duration) || duration.Equals("Disabled", StringComparison.OrdinalIgnoreCase))
                return TimeSpan.Zero;

            // Parse strings like "Last 15 Minutes", "Last 30 Minutes", "Last 7 Days", etc.
            if (duration.Contains("15 Minutes"))
                return TimeSpan.FromMinutes(15);
            // Contains is ordinal and case-sensitive, so only labels written in exactly this form
            // match.
            if (duration.Contains("30 Minutes"))
                return TimeSpan.FromMinutes(30);
            if (duration.Contains("7 Days"))
                return TimeSpan.FromDays(7);
            if (duration.Contains("48 Hours"))
                return TimeSpan.FromDays(2);
            if (duration.Contains("24 Hours"))
                return TimeSpan.FromHours(24);
            // "12 Hours" must be tested before "2 Hours" because "Last 12 Hours" also contains "2
            // Hours" and would otherwise return 2 hours.
            if (duration.Contains("12 Hours"))
                return TimeSpan.FromHours(12);
            if (duration.Contains("6 Hours"))
                return TimeSpan.FromHours(6);
            if (duration.Contains("2 Hours"))
                return TimeSpan.FromHours(2);
            // Reached only after the longer hour labels, so "1 Hour" catches labels such as "Last
            // 1 Hour".
            if (duration.Contains("1 Hour"))
                return TimeSpan.FromHours(1);

            return TimeSpan.Zero;
        }
        /// <summary>
        /// The handler awaits the analysis, so the UI thread is released while it runs rather than
        /// blocked.
        /// </summary>
        private async void OnAnalyzeClick(object? sender, EventArgs e) => await RunAnalysisAsync();

        /// <summary>
        /// Adopts subscriber details only when every positive AccountID in the list is the same;
        /// zero or negative IDs are ignored, so IDs {5, 5, 0} apply account 5 while {5, 7} or {0}
        /// change nothing.
        /// </summary>
        private void ApplySubscriberRecords(List<DatasetInfo> sameUser)
        {
            if (sameUser == null || sameUser.Count == 0) return;

            var distinctAccounts = sameUser
                .Select(x => x.FirId)
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            if (distinctAccounts.Count != 1) return;

            // Blank FirNo, PsName or AccName values do not overwrite what is already held, so an
            // earlier value survives a record that lacks it.
            var picked = sameUser.FirstOrDefault(x => x.FirId == distinctAccounts[0]) ?? sameUser[0];

            fallbackFirId = distinctAccounts[0];
            if (!string.IsNullOrWhiteSpace(picked.FirNo))  currentFirNo  = picked.FirNo;
            if (!string.IsNullOrWhiteSpace(picked.PsName)) defaultPsName = picked.PsName;
            if (!string.IsNullOrWhiteSpace(picked.AccName)) defaultAccName = picked.AccName;

            SetTextPair(null, null);
        }

        /// <summary>
        /// Builds the one-line scope description; count is formatted with thousands separators, so
        /// 12345 shows as "12,345" in an English culture.
        /// </summary>
        private void UpdateStatusText(long count)
        {
            if (analysisFilter == null || statusLabel == null) return;
            string users = analysisFilter.DatasetNames != null && analysisFilter.DatasetNames.Count > 0
                ? string.Join(", ", analysisFilter.DatasetNames)
                : UiText.eiv();
            // In full-analysis mode the mobile, from and to parts are replaced by fixed text,
            // because no mobile or date filter applies then.
            string mob = analysisFilter.IsFullAnalysis
                ? "FULL ANALYSIS - all imported datasets (no mobile / date filter)"
                : analysisFilter.MobileNumbers != null && analysisFilter.MobileNumbers.Count > 0
                    ? string.Join(", ", analysisFilter.MobileNumbers)
                    : UiText.eiv();
            string from = analysisFilter.IsFullAnalysis
                ? UiText.fjk()
                : analysisFilter.StartDate.HasValue ? DateFormatter.FormatDateTime(analysisFilter.StartDate.Value) : UiText.eiv();
            // A checked toPicker takes precedence over the filter's EndDate, so the shown end is
            // the picker's current value even if the filter holds a different one.
            string to = analysisFilter.IsFullAnalysis
                ? UiText.fjk()
                : toPicker.Checked
                    ? DateFormatter.FormatDateTime(toPicker.Value)
                    : (analysisFilter.EndDate.HasValue ? DateFormatter.FormatDateTime(analysisFilter.EndDate.Value) : UiText.eiv());
            string evt = analysisFilter.Incident != null
                ? analysisFilter.Incident.EventName + UiText.ftp() + DateFormatter.FormatDateTime(analysisFilter.Incident.EventDateTime) + UiText.efo()
                : "(none set)";

            string mode = analysisFilter.IsFullAnalysis ? "FULL ANALYSIS" : "Imported CDR record";
            // While isBusy2 is set, a scope suffix is appended and the text turns orange-brown
            // (180, 90, 0) instead of the idle blue-grey (40, 80, 120).
            string scope = isBusy2 ? UiText.gkp() : "";

            statusLabel.Text = $"{UiText.gkq()}{analysisFilter.FirNo}{UiText.gkr()}{UiText.gaj()}{mode}{UiText.gks()}{users}{UiText.gkt()}{mob}{UiText.gku()}{from}{UiText.gkv()}{to}{UiText.gkw()}{evt}{UiText.gkx()}{count:N0}{scope}";
            statusLabel.ForeColor = isBusy2
                ? System.Drawing.Color.FromArgb(180, 90, 0)
                : System.Drawing.Color.FromArgb(40, 80, 120);

            // Runs only after statusLabel's text and colour are set.
            SyncStatusLabels();
        }

        /// <summary>
        /// Every read is null-conditional, so the dialog still appears with the UiText.eiv()
        /// fallbacks when no filter exists.
        /// </summary>
        private void ShowAnalysisSummary()
        {
            bool wholeFile = analysisFilter?.IsFullAnalysis ?? false;
            string what = wholeFile ? "the ENTIRE imported CDR file" : "this search";
            var startStr = analysisFilter?.StartDate.HasValue == true
                ? DateFormatter.FormatDateTime(analysisFilter.StartDate.Value) : UiText.eiv();
            // The end date follows the same rule as the status line: a checked toPicker wins over
            // the filter's EndDate.
            var endStr = (toPicker?.Checked ?? false) ? DateFormatter.FormatDateTime(toPicker.Value)
                : (analysisFilter?.EndDate.HasValue == true
                    ? DateFormatter.FormatDateTime(analysisFilter.EndDate.Value) : UiText.eiv());
            string mobLabel = analysisFilter?.MobileScopeLabel ?? UiText.eiv();
            MessageBox.Show(
                UiText.gla() + what + UiText.glb() +
                (wholeFile ? "" : $"{UiText.gan()}{startStr}{UiText.glc()}{endStr}{UiText.gld()}{mobLabel}{UiText.dsi()}") +
                UiText.gle() +
                (wholeFile ? UiText.dva() : UiText.glf()),
                wholeFile ? UiText.glh() : UiText.glg(),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Clears every cached result and bound view so nothing from the previous analysis stays on
        /// screen; analysisTask itself is kept but its result fields are emptied and RecordCount
        /// reset to 0.
        /// </summary>
        private void ResetView2()
        {
            callStatistics = new NumberSummary();
            currentResult = null;
            summary = null;
            overrideAnalysis = null;
            alertSettings = null;
            if (analysisTask != null)
            {
                analysisTask.Result = null;
                analysisTask.Network = null;
                analysisTask.Timeline = null;
                analysisTask.MultiCdrComparison = null;
                analysisTask.IncidentCorrelation = null;
                analysisTask.RecordCount = 0;
            }
            flowOverview.Controls.Clear();
            contactsView?.Clear();
            contactsGrid2.DataSource = null;
            callsGrid2.DataSource = null;
            callsGrid.DataSource = null;
            contactsGrid.DataSource = null;
            cellsGrid.DataSource = null;
            chartCards.Clear();
            currentColumnCount = -1;
            if (chartLayout != null && !chartLayout.IsDisposed)
                chartLayout.Controls.Clear();
            fromBox.Text = "";
            currentPage = 0;
            reportText.Text = "Ready (select FIR to begin)";
            numberGrid.DataSource = null;
            if (mainTabs != null)
            {
                // Rebuilds tab pages 1 to 3 with empty record lists, so mainTabs must hold at
                // least four pages here or the index throws.
                BuildRecordTab(mainTabs.TabPages[1], new List<CallRecord2>(), -1);
                BuildRecordTab(mainTabs.TabPages[2], new List<CallRecord2>(), -1);
                BuildRecordTab(mainTabs.TabPages[3], new List<CallRecord2>(), -1);
            }
            contactList?.SetData(null, null);
            if (callGrid != null)
                callGrid.DataSource = null;
            entryList?.SetData(null, null);
            exportSelection?.SetButtonsEnabled(true);
            chartFilter?.SetReport(null, null);
            linkFilter?.SetReport(null, null);
            exportPanel?.ShowResult(null, 0);
            insightsPanel?.Controls.Clear();
            if (imeiSummaryGrid != null)
                imeiSummaryGrid.DataSource = null;
            if (imeiScanGrid != null)
            {
                imeiScanGrid.DataSource = null;
                // The scan grid is made visible and emptyLabel hidden again, returning that area
                // to its default layout before the next result.
                imeiScanGrid.Visible = true;
            }
            if (emptyLabel != null)
                emptyLabel.Visible = false;
            if (burstGrid != null)
                burstGrid.DataSource = null;
            if (locationGrid != null)
                locationGrid.DataSource = null;
            BindLinkAnalysis(null);
            BindLinkTabs(null);
            contactsPanel?.Clear();
            mapView?.SetTowers(null);
            towerListView?.ClearResults();
            lastSearchText = null;
            exportedFilePath = null;
            lastExportPath = null;
            // The open button stays disabled until a new export sets a path, since both stored
            // export paths were just cleared.
            if (openResultButton != null)
                openResultButton.Enabled = false;
            // Resets the activity pager to a single page with both buttons off; currentPage is
            // zeroed above.
            chartOverlay?.SetPageText("Page 1 of 1");
            if (chartOverlay != null)
            {
                chartOverlay.BtnPrev.Enabled = false;
                chartOverlay.BtnNext.Enabled = false;
            }
        }

        private void ShowWarning(string message)
        {
            // Passing this as owner keeps the warning modal over the form.
            MessageBox.Show(this, UiText.glj() + message, UiText.glk(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Rebuilds the card strip from scratch in a fixed order; durations arrive in seconds and
        /// are converted before formatting.
        /// </summary>
        private void ShowSummary(NumberSummary stats)
        {
            foreach (Control card in flowOverview.Controls.Cast<Control>().ToList())
            {
                foreach (Control child in card.Controls.Cast<Control>().ToList())
                {
                    helpToolTip?.SetToolTip(child, null);
                    Font childFont = child.Font;
                    bool ownFont = !ReferenceEquals(childFont, card.Font);
                    child.Dispose();
                    if (ownFont)
                        childFont.Dispose();
                }
                card.Dispose();
            }
            flowOverview.Controls.Clear();
            AddSummaryCard(UiText.fit(), stats.TotalRecords.ToString("N0"));
            AddSummaryCard(UiText.fiu(), stats.TotalCalls.ToString("N0"));
            AddSummaryCard(UiText.fiv(), stats.IncomingCalls.ToString("N0"));
            AddSummaryCard(UiText.fiw(), stats.OutgoingCalls.ToString("N0"));
            AddSummaryCard(UiText.fdn(), stats.IncomingSmsCount.ToString("N0"));
            AddSummaryCard(UiText.fdo(), stats.OutgoingSmsCount.ToString("N0"));
            AddSummaryCard(UiText.fix(), stats.SmsCount.ToString("N0"));
            AddSummaryCard(UiText.ghv(), FormatDuration(TimeSpan.FromSeconds(stats.TotalDuration)));
            AddSummaryCard(UiText.gll(), FormatDuration(TimeSpan.FromSeconds(stats.AverageDuration)));
            AddSummaryCard(UiText.fiy(), stats.UniqueContacts.ToString("N0"));
            AddSummaryCard(UiText.fiz(), stats.UniqueCellTowers.ToString("N0"));
            AddSummaryCard(UiText.ghw(), stats.UniqueCellSites.ToString("N0"));
            AddSummaryCard(UiText.fja(), DateFormatter.FormatDateTimeOrEmpty(stats.FirstActivity));
            AddSummaryCard(UiText.fjb(), DateFormatter.FormatDateTimeOrEmpty(stats.LastActivity));
            AddSummaryCard(UiText.fjc(), DescribeTopContact(stats));
            AddSummaryCard(UiText.ghx(), stats.MostFrequentTower ?? UiText.eiv());
            AddSummaryCard(UiText.glm(), stats.MostFrequentTowerCount.ToString("N0"));
            AddSummaryCard(UiText.ghh(), GetPrimaryTowerText());
        }

        /// <summary>
        /// Builds one fixed-size card (170 x 76) coloured with the accent colour; the form's
        /// ForeColor is used unless it is empty, in which case dark slate (30, 40, 50) is used.
        /// </summary>
        private void AddSummaryCard(string title, string value)
        {
            Color accent = GetAccentColor();
            Color fore = ForeColor.IsEmpty ? Color.FromArgb(30, 40, 50) : ForeColor;
            var card = new Panel
            {
                Size = new Size(170, 76),
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(8),
                BackColor = accent
            };
            var valueLabel = new Label
            {
                Text = value,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font(UiText.dso(), 11f, FontStyle.Bold),
                ForeColor = fore,
                BackColor = accent,
                AutoEllipsis = true
            };
            // A single tooltip is created lazily and shared by every card, so the full value stays
            // readable when AutoEllipsis truncates it.
            if (helpToolTip == null)
                helpToolTip = new ToolTip { AutoPopDelay = 15000, InitialDelay = 400, ReshowDelay = 100 };
            helpToolTip.SetToolTip(valueLabel, value);
            var titleLabel = new Label
            {
                Text = title,
                Dock = DockStyle.Top,
                Height = 24,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font(UiText.dso(), 8.5f),
                ForeColor = fore,
                BackColor = accent
            };
            // The Fill label must be added before the Top label: Windows Forms docks from the
            // last-added control backwards, so the title takes its 24-pixel strip first and the
            // value fills what remains.
            card.Controls.Add(valueLabel);
            card.Controls.Add(titleLabel);
            flowOverview.Controls.Add(card);
        }

        /// <summary>
        /// Picks the largest unit that reaches 1: 5400 s gives TotalHours 1.5 and the hours branch,
        /// 90 s gives 1.5 minutes, and 45 s stays in seconds.
        /// </summary>
        private string FormatDuration(TimeSpan span)
        {
            if (span.TotalHours >= 1d)
                return span.TotalHours.ToString(UiText.gjw()) + UiText.gln();
            if (span.TotalMinutes >= 1d)
                return span.TotalMinutes.ToString(UiText.gjw()) + UiText.fyd();
            return span.TotalSeconds.ToString(UiText.gju()) + UiText.glo();
        }

        /// <summary>
        /// Binds rows through explicit text columns only; each column's Name equals its property
        /// name, so later code can find a column by the property it shows.
        /// </summary>
        private void BindGrid<T>(DataGridView grid, List<T> rows, params (string Property, string Header, int Width)[] cols)
        {
            // DataSource is cleared before the columns are removed so the old binding is detached
            // first.
            grid.DataSource = null;
            grid.Columns.Clear();
            grid.AutoGenerateColumns = false;
            foreach (var col in cols)
            {
                var column = new DataGridViewTextBoxColumn
                {
                    DataPropertyName = col.Property,
                    HeaderText = col.Header,
                    Width = col.Width,
                    Name = col.Property,
                    SortMode = DataGridViewColumnSortMode.Automatic
                };
                grid.Columns.Add(column);
            }
            // Binding happens before StyleGrid, so styling applies to the final column set.
            grid.DataSource = rows;
            StyleGrid(grid);
        }

        /// <summary>
        /// The contacts list itself is not bound here; the contacts view reloads using the current
        /// filter, or with no filter when none is set.
        /// </summary>
        private void LoadMobileNumbers(List<ContactSummary2> contacts)
        {
            EnsureContactsTab();
            if (analysisFilter != null)
            {
                contactsView?.SetAnalysis(analysisFilter);
                return;
            }
            contactsView?.Clear();
        }

        /// <summary>
        /// A null cell list binds as an empty grid, and each cell becomes a row through the shared
        /// CellToObservationRow delegate.
        /// </summary>
        private void LoadMobileNumbers(List<CellSummary> cells)
        {
            var rows = (cells ?? new List<CellSummary>())
                .Select(DelegateCache.Shared.CellToObservationRow)
                .ToList();
            BindGrid(callsGrid2, rows,
                (UiText.glp(), UiText.eqj(), 40),
                (UiText.glq(), UiText.eqg(), 160),
                (UiText.ecz(), UiText.elj(), 90),
                (UiText.eda(), UiText.elk(), 110),
                (UiText.edc(), UiText.ent(), 70),
                (UiText.edf(), UiText.eqk(), 60),
                (UiText.glr(), UiText.eqs(), 130),
                (UiText.gls(), UiText.eqt(), 130),
                (UiText.glt(), UiText.eeb(), 80),
                (UiText.edd(), UiText.eql(), 70),
                (UiText.ede(), UiText.eqm(), 70));
            // Must run after BindGrid, because StyleGrid resets Fill sizing to None; this puts
            // Fill back so one column absorbs spare width.
            if (callsGrid2.Columns.Count > 0)
            {
                callsGrid2.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
                foreach (DataGridViewColumn column in callsGrid2.Columns)
                {
                    // Matches by name because BindGrid set each column's Name to the same
                    // UiText.glq() value passed as the property.
                    if (string.Equals(column.Name, UiText.glq(), StringComparison.OrdinalIgnoreCase))
                    {
                        column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                        column.FillWeight = 35f;
                        column.MinimumWidth = 100;
                    }
                    else
                    {
                        column.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                        column.MinimumWidth = 40;
                    }
                }
            }
        }

        /// <summary>
        /// Blank input and a null parsed Location both give an empty string, so callers can test
        /// the result with IsNullOrWhiteSpace.
        /// </summary>
        private static string ResolveLocation(string location)
        {
            if (string.IsNullOrWhiteSpace(location))
                return "";
            return LocationParser.CreateLocation(location, null, null).Location ?? "";
        }

        /// <summary>
        /// Joins the number and its count with UiText.ftp() and UiText.efo(); a count of 1234
        /// appears as "1,234" in an English culture.
        /// </summary>
        private static string DescribeTopContact(NumberSummary stats)
        {
            if (stats == null || string.IsNullOrWhiteSpace(stats.MostContactedNumber))
                return UiText.eiv();
            return stats.MostContactedNumber + UiText.ftp() + stats.MostContactedCount.ToString("N0") + UiText.efo();
        }

        /// <summary>
        /// Uses the first tower in currentResult.Towers, so whatever order that list has decides
        /// the primary tower.
        /// </summary>
        private string GetPrimaryTowerText()
        {
            CellSummary? tower = currentResult?.Towers?.FirstOrDefault();
            if (tower == null)
                return UiText.eiv();
            string place = ResolveLocation(tower.Location);
            // Falls back from parsed location to SiteId, then CellId, then UiText.eiv(); ?? only
            // skips nulls, so an empty SiteId is still used.
            if (string.IsNullOrWhiteSpace(place))
                place = tower.SiteId ?? tower.CellId ?? UiText.eiv();
            return place + UiText.ftp() + tower.ObservationCount.ToString("N0") + UiText.efo();
        }

        private void ApplySubscriberRecords(List<CellSummary> cells)
        {
            // A null list is passed on as an empty list so the map view always gets a collection.
            mapView?.SetTowers(cells ?? new List<CellSummary>());
        }

        private void ShowCellActivity(List<ContactSummary> contacts, DateTime? at)
        {
            towerListView?.LoadContacts(contacts ?? new List<ContactSummary>(), at);
        }

        /// <summary>
        /// Binds one page of call records, passes them with the burst activity to entryList, then
        /// updates the pager from the row count, with 0 for a null list.
        /// </summary>
        private void LoadMobileNumbers(List<CallRecord> records)
        {
            BindGrid(callsGrid, records,
                (UiText.glu(), UiText.elf(), 140),
                (UiText.edy(), UiText.fqo(), 100),
                (UiText.edz(), UiText.eoc(), 70),
                (UiText.eea(), UiText.glv(), 70),
                (UiText.eec(), UiText.ecm(), 100),
                (UiText.ecz(), UiText.equ(), 80),
                (UiText.eda(), UiText.eqv(), 100),
                (UiText.eed(), UiText.glw(), 70));
            entryList?.SetData(records, currentResult?.BurstActivity);
            UpdatePagerState(records?.Count ?? 0);
        }

        /// <summary>
        /// Pulls the next 500-row slice from the analytics engine and replaces
        /// the displayed rows with it.
        /// </summary>
        private void LoadTimelinePage()
        {
            // Does nothing without a filter, since the loader query is built from it.
            if (analysisFilter == null) return;
            try
            {
                // The offset is secondPageIndex * 500, so page index 2 fetches rows 1000 to 1499;
                // a null result is treated as an empty page.
                var page1 = callRecordLoader.GetCallRecords(analysisFilter, 500, default, secondPageIndex * 500) ?? new List<CallRecord>();
                if (analysisTask != null)
                    analysisTask.Timeline = page1;
                LoadMobileNumbers(page1);
            }
            catch (Exception ex)
            {
                // On failure the grid keeps its previous rows and only the message goes to
                // statusLabel2.
                if (statusLabel2 != null)
                    statusLabel2.Text = "Load failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Updates only while callTab is selected; the page text is 1-based and Next is enabled for
        /// a full page of 500, so an exact multiple of 500 leads to one final empty page.
        /// </summary>
        private void UpdatePagerState(int count)
        {
            if (chartView == null || mainTabs2?.SelectedTab != callTab) return;
            chartView.SetPageText(UiText.gly() + (secondPageIndex + 1) + UiText.gga() + count + UiText.glz());
            chartView.BtnPrev.Enabled = secondPageIndex > 0;
            chartView.BtnNext.Enabled = count >= 500;
        }

        /// <summary>
        /// Chooses the filtered or unfiltered akf overload by whether activityFilterText is blank;
        /// both take offset firstPageIndex * 500 and a limit of 500.
        /// </summary>
        private void LoadActivityPage()
        {
            if (analysisFilter == null) return;
            List<CallRecord2> records;
            if (!string.IsNullOrWhiteSpace(activityFilterText))
                records = datasetStore.SearchFilteredCalls(analysisFilter, activityFilterText, firstPageIndex * 500, 500, UiText.fnz());
            else
                records = datasetStore.GetFilteredCalls(analysisFilter, firstPageIndex * 500, 500, UiText.fnz());
            BindGrid(contactsGrid, records,
                (UiText.gma(), UiText.elf(), 150),
                (UiText.edy(), UiText.fqo(), 100),
                (UiText.eec(), UiText.ecm(), 100),
                (UiText.eea(), UiText.glv(), 70),
                (UiText.edz(), UiText.eoc(), 70),
                (UiText.gmb(), UiText.gmc(), 70),
                (UiText.ecz(), UiText.equ(), 80),
                (UiText.eda(), UiText.eqv(), 100),
                (UiText.eed(), UiText.ghy(), 60));
            if (chartOverlay != null)
            {
                // A suffix is added to the page text only while a text filter is active.
                string suffix = string.IsNullOrWhiteSpace(activityFilterText) ? "" : UiText.gmd();
                chartOverlay.SetPageText(UiText.gly() + (firstPageIndex + 1) + UiText.gga() + records.Count + UiText.glz() + suffix);
                chartOverlay.BtnPrev.Enabled = firstPageIndex > 0;
                // As with the call pager, a full page of 500 is the only signal that another page
                // may exist.
                chartOverlay.BtnNext.Enabled = records.Count >= 500;
            }
        }

        /// <summary>
        /// Applies the common look, read-only mode and full-row selection to any grid; a null grid
        /// is ignored, and the form's ForeColor is used unless empty, when black is used.
        /// </summary>
        private void StyleGrid(DataGridView grid)
        {
            if (grid == null) return;
            Color accent = GetAccentColor();
            Color fore = ForeColor.IsEmpty ? Color.Black : ForeColor;
            ApplyGridColors(grid, accent, fore);
            grid.ColumnHeadersDefaultCellStyle.Font = new Font(UiText.dso(), 9f, FontStyle.Bold);
            grid.ColumnHeadersVisible = true;
            // Header height is forced to 28 only when it is under 24, with resizing disabled so it
            // stays there.
            if (grid.ColumnHeadersHeight < 24)
            {
                grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
                grid.ColumnHeadersHeight = 28;
            }
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.ReadOnly = true;
            grid.RowHeadersVisible = false;
            // Fill sizing is switched off here, so callers that need Fill must set it again after
            // styling.
            if (grid.AutoSizeColumnsMode == DataGridViewAutoSizeColumnsMode.Fill)
                grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.ScrollBars = ScrollBars.Both;
            // Removing before adding keeps exactly one FormatDateCell subscription however often a
            // grid is restyled; removing an unsubscribed handler does nothing.
            grid.CellFormatting -= FormatDateCell;
            grid.CellFormatting += FormatDateCell;
            AppEnvironment.ConfigureGridColumns(grid);
        }

        /// <summary>
        /// Only DateTime cell values are rewritten; FormattingApplied tells the grid the value is
        /// final, and other types keep default formatting.
        /// </summary>
        private static void FormatDateCell(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.Value is DateTime dt)
            {
                e.Value = DateFormatter.FormatDateTimeOrEmpty(dt);
                e.FormattingApplied = true;
            }
        }

        /// <summary>
        /// nodes must not be null, since the edge query enumerates it directly even though
        /// contactList accepts the list first.
        /// </summary>
        private void LoadMobileNumbers(List<ContactNode> nodes)
        {
            contactList?.SetData(nodes, currentResult?.ImeiScan);
            // Only nodes passing IsPrimaryEdge contribute, and each can expand into several edge
            // rows through EdgesToRows.
            var edges = nodes
                .Where(DelegateCache.Shared.IsPrimaryEdge)
                .SelectMany(DelegateCache.Shared.EdgesToRows)
                .ToList();
            if (callGrid != null)
            {
                callGrid.DataSource = edges;
                StyleGrid(callGrid);
                // Removing the handler before adding it stops repeated loads from opening the
                // details view several times on one double-click.
                callGrid.CellDoubleClick -= ShowNumberDetails;
                callGrid.CellDoubleClick += ShowNumberDetails;
            }
        }
    }
}
