/*
 * Fills the Excel export and the HTML report from the form's current analysis state, mainly
 * currentResult, callStatistics, summary, analysisFilter and analysisTask. Workbook methods each
 * add one worksheet, and the HTML builders each return a fragment from reportWriter or UiText.
 * Tower lists and new-contact lists are written in both forms from the same sources, so a change
 * to one usually needs the same change in the other. The rest of the code sets the from/to pickers
 * around an anchor date, shows the selected dataset's owner, and fills and reads the owner and
 * dataset combos. Those combos treat index 0 as "no filter".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ClosedXML.Excel;
using CallAnalysis;
using CallRecords;
using UiText = App.UiText;
using CallRecord2 = CallRecords.CallRecord2;

namespace veldevel.Forms.CDRAnalyzer
{
    public partial class FrmCDRAnalyzer : Form
    {
        #region Export to Excel Workbook

        private void AddTowerLocationListToWorkbook(ClosedXML.Excel.XLWorkbook workbook)
        {
            // Uses LocationWise only when it has rows and otherwise falls back to Towers, so a
            // present but empty LocationWise still exports the tower list. With no current result
            // the sheet gets headers only.
            var towers = (currentResult?.LocationWise?.Count > 0 ? currentResult.LocationWise : currentResult?.Towers) ?? new List<CellSummary>();

            var ws = workbook.Worksheets.Add(UiText.gbn());
            // Same eleven headers as BuildLocationTowersHtml, and the cells below must stay in
            // this column order.
            var headers = new[] { UiText.eqj(), UiText.eqg(), UiText.elj(), UiText.elk(), UiText.eqk(), UiText.eqn(), UiText.eqo(), UiText.eqp(), UiText.eqq(), UiText.eql(), UiText.eqm() };
            for (int i = 0; i < headers.Length; i++)
            {
                ws.Cell(1, i + 1).Value = headers[i];
            }

            int row = 2;
            int seq = 1;
            foreach (var t in towers)
            {
                // The sequence number counts exported rows from 1 and is not taken from the data.
                ws.Cell(row, 1).Value = seq++;
                ws.Cell(row, 2).Value = ResolveLocation(t.Location);
                ws.Cell(row, 3).Value = t.CellId ?? UiText.dtb();
                ws.Cell(row, 4).Value = t.SiteId ?? UiText.dtb();
                ws.Cell(row, 5).Value = t.ObservationCount;
                ws.Cell(row, 6).Value = t.IncomingCount;
                ws.Cell(row, 7).Value = t.OutgoingCount;
                ws.Cell(row, 8).Value = t.IncomingSmsCount;
                ws.Cell(row, 9).Value = t.OutgoingSmsCount;
                // Missing coordinates leave the cell empty rather than writing zero, so the
                // columns stay numeric where values exist.
                if (t.Latitude.HasValue) ws.Cell(row, 10).Value = t.Latitude.Value;
                if (t.Longitude.HasValue) ws.Cell(row, 11).Value = t.Longitude.Value;
                row++;
            }

            // Sized after every row is written, so the widths account for all the data.
            ws.Columns().AdjustToContents(1.0, 60.0);
        }

        /// <summary>
        /// After Incident New Contacts — reference date is shown once; rows are contact metrics only (exported in full, not capped).
        /// </summary>
        private void AddAfterIncidentNewContactsToWorkbook(ClosedXML.Excel.XLWorkbook workbook)
        {
            var rows = currentResult?.AfterIncidentNewContacts ?? new List<ContactSummary>();

            var ws = workbook.Worksheets.Add(UiText.gbo());
            int row = 1;

            // When a reference time exists it takes row 1, row 2 stays blank and the header moves
            // to row 3. Without one the header is row 1.
            if (currentResult?.AfterIncidentNewContactsReference != null)
            {
                ws.Cell(row, 1).Value = UiText.fqn();
                ws.Cell(row, 2).Value = DateFormatter.FormatDateTime(currentResult.AfterIncidentNewContactsReference.Value);
                row += 2;
            }

            var headers = new[]
            {
                UiText.ghi(),
                UiText.ghj(),
                UiText.ghk(),
                UiText.fiu(),
                UiText.fix(),
                UiText.efd(),
                UiText.efe(),
                UiText.fsi()
            };
            for (int i = 0; i < headers.Length; i++)
            {
                ws.Cell(row, i + 1).Value = headers[i];
            }
            ws.Range(row, 1, row, headers.Length).Style.Font.Bold = true;
            row++;

            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                // SetValue with the formatted string, plus the UiText.fbd() number format, stores
                // the contact number and both times as the given text.
                ws.Cell(row, 1).SetValue(r.ContactNumber ?? UiText.dtb());
                ws.Cell(row, 1).Style.NumberFormat.Format = UiText.fbd();
                ws.Cell(row, 2).SetValue(DateFormatter.FormatDateTime(r.FirstContactAfterIncident));
                ws.Cell(row, 2).Style.NumberFormat.Format = UiText.fbd();
                ws.Cell(row, 3).SetValue(DateFormatter.FormatDateTime(r.LastContact));
                ws.Cell(row, 3).Style.NumberFormat.Format = UiText.fbd();
                ws.Cell(row, 4).Value = r.TotalCalls;
                ws.Cell(row, 5).Value = r.TotalSms;
                ws.Cell(row, 6).Value = r.TotalIncoming;
                ws.Cell(row, 7).Value = r.TotalOutgoing;
                ws.Cell(row, 8).Value = r.TotalActivity;
                row++;
            }

            ws.Columns().AdjustToContents(1, 60);
        }

        private void AddAnalysisSheetsToWorkbook(ClosedXML.Excel.XLWorkbook workbook)
        {
            // The state is passed by ref through the four WriteWorksheet calls below, so whatever
            // one call records in it is seen by the next. Their order sets the sheet order.
            var state = new ExportState { host = this, workbook = workbook };
            if (analysisFilter == null)
            {
                // With no filter a single placeholder sheet is added instead of the four analysis
                // sheets.
                workbook.Worksheets.Add(UiText.gbj()).Cell(1, 1).Value = UiText.ghl();
                return;
            }

            WriteWorksheet(UiText.ghm(), UiText.eee(), ref state);
            WriteWorksheet(UiText.ghn(), UiText.eef(), ref state);
            WriteWorksheet(UiText.gho(), UiText.eei(), ref state);
            WriteWorksheet(UiText.ghp(), UiText.eeg(), ref state);
        }

        private static void AddDataGridViewWorksheet(ClosedXML.Excel.XLWorkbook workbook, string sheetName, DataGridView grid)
        {
            // The name is made valid before Add, because Excel rejects some characters and names
            // over 31 characters.
            var worksheet = workbook.Worksheets.Add(_get_safe_worksheet_name(sheetName));
            // A missing grid or one with no columns still leaves a sheet, with only the
            // UiText.ghq() note.
            if (grid == null || grid.Columns.Count == 0)
            {
                worksheet.Cell(1, 1).Value = UiText.ghq();
                return;
            }

            // Only visible columns are exported, in on-screen DisplayIndex order, so the sheet
            // matches what the user sees after reordering or hiding columns.
            var columns = grid.Columns.Cast<DataGridViewColumn>()
                .Where(column => column.Visible)
                .OrderBy(column => column.DisplayIndex)
                .ToList();

            for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                worksheet.Cell(1, columnIndex + 1).Value = columns[columnIndex].HeaderText;
            }

            int worksheetRow = 2;
            foreach (DataGridViewRow gridRow in grid.Rows)
            {
                // The grid's blank entry row for adding data is skipped.
                if (gridRow.IsNewRow)
                {
                    continue;
                }

                for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
                {
                    // Cells are found by the column's Index, not its sheet position, because
                    // DisplayIndex order differs from Index order once columns are moved. The
                    // formatted text is preferred so the sheet shows what the grid displays.
                    var cellValue = gridRow.Cells[columns[columnIndex].Index].FormattedValue ?? gridRow.Cells[columns[columnIndex].Index].Value;
                    worksheet.Cell(worksheetRow, columnIndex + 1).Value = cellValue?.ToString() ?? UiText.dtb();
                }

                worksheetRow++;
            }

            worksheet.Columns().AdjustToContents(1, 50);
        }

        private static void AddWorksheet<T>(ClosedXML.Excel.XLWorkbook workbook, string sheetName, IEnumerable<T> rows)
        {
            var worksheet = workbook.Worksheets.Add(_get_safe_worksheet_name(sheetName));
            try
            {
                // The rows are listed once, so a lazy query runs a single time. A null sequence
                // counts as empty.
                var items = rows?.ToList() ?? new List<T>();
                if (items.Count == 0)
                {
                    worksheet.Cell(1, 1).Value = UiText.ghr();
                    return;
                }

                // InsertTable builds a table with headers from the item type's public properties
                // at A1.
                worksheet.Cell(1, 1).InsertTable(items);
                worksheet.Columns().AdjustToContents(1, 50);
            }
            catch
            {
                // Any failure while listing or inserting is swallowed, and the already added sheet
                // is left holding the UiText.ghs() note, so one bad sheet does not stop the rest
                // of the export.
                worksheet.Cell(1, 1).Value = UiText.ghs();
            }
        }

        #endregion

        /// <summary>
        /// Returns a valid Excel worksheet name (max 31 chars, no invalid chars).
        /// </summary>
        private static string _get_safe_worksheet_name(string sheetName)
        {
            if (string.IsNullOrWhiteSpace(sheetName)) return UiText.ght();
            // File-name-invalid characters plus the characters Excel forbids in sheet names are
            // each replaced with a space. For example "Q1/Calls:Top" becomes "Q1 Calls Top".
            var invalid = System.IO.Path.GetInvalidFileNameChars().Concat(new[] { '[', ']', '*', '?', '/', '\\', ':' }).ToArray();
            foreach (var c in invalid) { sheetName = sheetName.Replace(c, ' '); }
            sheetName = sheetName.Trim();
            // Truncation happens after trimming, so a long name keeps its first 31 characters.
            if (sheetName.Length > 31) sheetName = sheetName.Substring(0, 31);
            // A name made only of invalid characters trims to empty and falls back to
            // UiText.ght().
            return string.IsNullOrWhiteSpace(sheetName) ? UiText.ght() : sheetName;
        }

        /// <summary>
        /// Sanitizes a filename by replacing invalid characters with underscores.
        /// </summary>
        private static string _sanitize_filename(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return UiText.ghu();
            // For example "a:b?.xlsx" becomes "a_b_.xlsx". Leading and trailing spaces are then
            // removed.
            foreach (var c in System.IO.Path.GetInvalidFileNameChars()) { fileName = fileName.Replace(c, '_'); }
            return fileName.Trim();
        }

        private static DataGridView FindDataGridView(Control control)
        {
            // Depth-first search that checks the control itself before its children, in Controls
            // order, and returns the first grid found or null.
            if (control == null)
            {
                return null;
            }

            if (control is DataGridView grid)
            {
                return grid;
            }

            foreach (Control child in control.Controls)
            {
                var found = FindDataGridView(child);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        #region HTML Report Sections

        private string BuildStatisticsCardsHtml()
        {
            // Without statistics every card shows the values of a new NumberSummary instead of
            // failing.
            var stats = callStatistics ?? new NumberSummary();
            return reportWriter.RenderCards(new (string, string)[]
            {
                (UiText.fit(), stats.TotalRecords.ToString(UiText.eij())),
                (UiText.fiu(), stats.TotalCalls.ToString(UiText.eij())),
                (UiText.fiv(), stats.IncomingCalls.ToString(UiText.eij())),
                (UiText.fiw(), stats.OutgoingCalls.ToString(UiText.eij())),
                (UiText.fdn(), stats.IncomingSmsCount.ToString(UiText.eij())),
                (UiText.fdo(), stats.OutgoingSmsCount.ToString(UiText.eij())),
                (UiText.fix(), stats.SmsCount.ToString(UiText.eij())),
                (UiText.ghv(), FormatDuration(TimeSpan.FromSeconds(stats.TotalDuration))),
                (UiText.fiy(), stats.UniqueContacts.ToString(UiText.eij())),
                (UiText.fiz(), stats.UniqueCellTowers.ToString(UiText.eij())),
                (UiText.ghw(), stats.UniqueCellSites.ToString(UiText.eij())),
                (UiText.fjc(), DescribeTopContact(stats)),
                (UiText.ghx(), stats.MostFrequentTower ?? UiText.eiv()),
                (UiText.ghh(), GetPrimaryTowerText()),
                (UiText.fja(), DateFormatter.FormatDateTimeOrEmpty(stats.FirstActivity)),
                (UiText.fjb(), DateFormatter.FormatDateTimeOrEmpty(stats.LastActivity))
            });
        }

        private string BuildCallsHtml(List<CallRecord2> calls, bool truncated)
        {
            // This method never shortens the list. The caller decides what to pass and whether
            // truncated is set, and the flag only appends a note naming 2000.
            var rows = calls ?? new List<CallRecord2>();
            string html = reportWriter.RenderGrid(
                UiText.gbb(),
                new[] { UiText.elf(), UiText.fqo(), UiText.ecm(), UiText.eea(), UiText.eoc(), UiText.eeb(), UiText.equ(), UiText.eqv(), UiText.ghy() },
                rows.Select(DelegateCache.Shared.CallToCells),
                rows.Count + 1);
            if (truncated)
            {
                html = html + UiText.ghz() + ReportWriter.DefaultRowLimit.ToString() + UiText.gia();
            }
            return html;
        }

        private string BuildNotesHtml()
        {
            var notes = new List<(string, string)>
            {
                (UiText.gib(), UiText.gic()),
                (UiText.gid(), UiText.gie()),
                (UiText.gif(), UiText.gig()),
                (UiText.gih(), UiText.gii())
            };
            // The four fixed note rows are wrapped between UiText.gij() and UiText.gil().
            return UiText.gij() + reportWriter.RenderRows(UiText.gik(), notes) + UiText.gil();
        }

        private string BuildNetworkHtml()
        {
            // Only nodes passing IsPrimaryNumber are shown, and only the first 20 in list order.
            // Each one adds two rows: its number and its edge count, with null Edges counting as
            // 0.
            var nodes = (analysisTask?.Network ?? new List<ContactNode>())
                .Where(DelegateCache.Shared.IsPrimaryNumber)
                .Take(20);
            var rows = new List<(string, string)>();
            foreach (var node in nodes)
            {
                rows.Add((UiText.gim(), node.Number ?? UiText.dtb()));
                rows.Add((UiText.gin(), (node.Edges?.Count ?? 0).ToString(UiText.eij())));
            }
            return reportWriter.RenderRows(UiText.gio(), rows) + UiText.gip();
        }

        private string BuildLinkAnalysisHtml()
        {
            if (summary == null)
            {
                return UiText.giq();
            }

            // Prefers the count of per-dataset summaries when there are any, otherwise the
            // filter's dataset ids, otherwise 0.
            int datasetCount = summary.PerDatasetSummaries?.Count > 0
                ? summary.PerDatasetSummaries.Count
                : analysisFilter?.DatasetIds?.Count ?? 0;
            var rows = new List<(string, string)>
            {
                (UiText.gir(), datasetCount.ToString()),
                (UiText.gis(), (summary.DirectContacts?.Count ?? 0).ToString(UiText.eij())),
                (UiText.ezx(), (summary.SharedImeis?.Count ?? 0).ToString(UiText.eij())),
                (UiText.git(), (summary.SharedContacts?.Count ?? 0).ToString(UiText.eij())),
                (UiText.giu(), (summary.SharedLocations?.Count ?? 0).ToString(UiText.eij()))
            };
            return reportWriter.RenderRows(UiText.gbg(), rows);
        }

        private string BuildTowersHtml()
        {
            var towers = currentResult?.Towers ?? new List<CellSummary>();
            // An empty tower list returns the UiText.giv() text instead of an empty grid.
            if (towers.Count == 0)
            {
                return UiText.giv();
            }

            // The row limit passed is the smaller of the count and 2000. For example, 2500 towers
            // pass 2000 and the note below is appended, while 1200 pass 1200 and no note is added.
            string html = reportWriter.RenderGrid(
                UiText.fnh(),
                new[] { UiText.eqj(), UiText.eqg(), UiText.elj(), UiText.elk(), UiText.ent(), UiText.eqk(), UiText.eqs(), UiText.eqt(), UiText.eeb(), UiText.eql(), UiText.eqm() },
                towers.Select(DelegateCache.Shared.CellToRow),
                Math.Min(towers.Count, ReportWriter.DefaultRowLimit));
            if (towers.Count > ReportWriter.DefaultRowLimit)
            {
                html = html + UiText.ghz() + ReportWriter.DefaultRowLimit.ToString() + UiText.giw();
            }
            return html;
        }

        private string BuildLocationTowersHtml()
        {
            // Same source choice as AddTowerLocationListToWorkbook: LocationWise when it has rows,
            // otherwise Towers.
            var towers = (currentResult?.LocationWise?.Count > 0 ? currentResult.LocationWise : currentResult?.Towers) ?? new List<CellSummary>();
            return reportWriter.RenderGrid(
                UiText.gbn(),
                new[] { UiText.eqj(), UiText.eqg(), UiText.elj(), UiText.elk(), UiText.eqk(), UiText.eqn(), UiText.eqo(), UiText.eqp(), UiText.eqq(), UiText.eql(), UiText.eqm() },
                towers.Select(DelegateCache.Shared.CellToStatsRow),
                ReportWriter.DefaultRowLimit);
        }

        private string BuildNewContactsHtml()
        {
            var contacts = currentResult?.AfterIncidentNewContacts ?? new List<ContactSummary>();
            var html = new StringBuilder();
            // The reference time is HTML-encoded before it is placed between UiText.gix() and
            // UiText.fhj().
            if (currentResult?.AfterIncidentNewContactsReference != null)
            {
                html.Append(UiText.gix())
                    .Append(ReportWriter.HtmlEncode(DateFormatter.FormatDateTime(currentResult.AfterIncidentNewContactsReference.Value)))
                    .AppendLine(UiText.fhj());
            }

            // This grid starts with a UiText.eqj() column that the workbook sheet does not have,
            // then the same eight contact columns.
            html.Append(reportWriter.RenderGrid(
                UiText.gbo(),
                new[] { UiText.eqj(), UiText.ghi(), UiText.ghj(), UiText.ghk(), UiText.fiu(), UiText.fix(), UiText.efd(), UiText.efe(), UiText.fsi() },
                contacts.Select(DelegateCache.Shared.ContactToRow),
                ReportWriter.DefaultRowLimit));
            return html.ToString();
        }

        private string BuildAnalysisSectionsHtml()
        {
            // The context is passed by ref through the four AppendTextReport calls, which match
            // the workbook's four sections in the same order. Its report builder is created only
            // after the filter check.
            var context = new ReportContext { host = this };
            if (analysisFilter == null)
            {
                return UiText.giy();
            }

            context.report = new StringBuilder();
            AppendTextReport(UiText.ghm(), UiText.eee(), ref context);
            AppendTextReport(UiText.ghn(), UiText.eef(), ref context);
            AppendTextReport(UiText.gho(), UiText.eei(), ref context);
            AppendTextReport(UiText.ghp(), UiText.eeg(), ref context);
            return context.report.ToString();
        }

        private string BuildStatisticsSectionHtml()
        {
            // With no statistics a placeholder is returned, so the cards are built only from real
            // values on this path.
            if (callStatistics == null)
            {
                return UiText.giz();
            }
            return BuildStatisticsCardsHtml();
        }

        #endregion

        /// <summary>
        /// Each += adds another subscription, so this must run once per form. Running it again
        /// would fire each handler twice per double-click.
        /// </summary>
        private void WireGridDoubleClicks()
        {
            callsGrid2.CellDoubleClick += OnCellActivated;
            callsGrid.CellDoubleClick += OnCellContentClick;
            contactsGrid.CellDoubleClick += OnCellEnter;
            cellsGrid.CellDoubleClick += OnCellLeave;
        }

        private void SyncDatePickersToWindow()
        {
            if (fromPicker == null || toPicker == null)
            {
                return;
            }

            // The anchor is the picker date when GetPickerDate returns one, otherwise fromDate.
            // With neither, the pickers are left as they are.
            DateTime? anchor = GetPickerDate() ?? fromDate;
            if (!anchor.HasValue)
            {
                return;
            }

            TimeSpan before = ParseTimeWindow(beforeWindowCombo?.SelectedItem?.ToString());
            TimeSpan after = ParseTimeWindow(afterWindowCombo?.SelectedItem?.ToString());
            // When either window is set, ApplyTimeRangeOffsets handles the offsets, and any side
            // with no window gets the one-day default. For example, with only an after window and
            // an anchor at 15:30 on day D, the from picker becomes D-1 at midnight.
            if (before > TimeSpan.Zero || after > TimeSpan.Zero)
            {
                ApplyTimeRangeOffsets();
                // isBusy stays true only while the pickers are written, and the finally block
                // clears it even if setting a value throws.
                isBusy = true;
                try
                {
                    if (before <= TimeSpan.Zero)
                    {
                        fromPicker.Value = anchor.Value.Date.AddDays(-1);
                        fromPicker.Checked = true;
                    }
                    if (after <= TimeSpan.Zero)
                    {
                        toPicker.Value = anchor.Value.Date.AddDays(1);
                        toPicker.Checked = true;
                    }
                }
                finally
                {
                    isBusy = false;
                }
                return;
            }

            // With no windows at all, the range is the whole day on each side of the anchor date:
            // from D-1 midnight to D+1 midnight, with both pickers checked.
            isBusy = true;
            try
            {
                fromPicker.Value = anchor.Value.Date.AddDays(-1);
                toPicker.Value = anchor.Value.Date.AddDays(1);
                fromPicker.Checked = true;
                toPicker.Checked = true;
            }
            finally
            {
                isBusy = false;
            }
        }

        private void ClearOwnerDisplay()
        {
            // Blanks both fields first, then refills them from the current selection. With nothing
            // selected both show UiText.eiv().
            SetTextPair(null, null);
            UpdateOwnerDisplay();
        }

        private void UpdateOwnerDisplay()
        {
            // A selected record's dataset takes priority over the dataset selection. Blank owner
            // fields fall back to UiText.eiv(), and name is passed before mobile.
            DatasetInfo dataset = GetSelectedRecords(true).FirstOrDefault() ?? GetSelectedDataset();
            string mobile = dataset != null && !string.IsNullOrWhiteSpace(dataset.OwnerMobile) ? dataset.OwnerMobile : UiText.eiv();
            string name = dataset != null && !string.IsNullOrWhiteSpace(dataset.CdrName) ? dataset.CdrName : UiText.eiv();
            SetTextPair(name, mobile);
        }

        private string GetSelectedOwnerFilter()
        {
            // Index 0 holds the UiText.gcz() entry added by PopulateOwnerCombo, so index 0 or no
            // selection means no owner filter (null).
            if (ownerCombo == null || ownerCombo.SelectedIndex <= 0)
            {
                return null;
            }

            string selected = ownerCombo.SelectedItem?.ToString();
            // The text is checked as well as the index, so the gcz entry gives no filter even if
            // it is not at position 0.
            if (string.IsNullOrWhiteSpace(selected) || selected == UiText.gcz())
            {
                return null;
            }
            return selected.Trim();
        }

        private string GetSelectedDatasetFilter()
        {
            // Same rule as the owner filter: no selection, index 0 or the UiText.gdb() entry all
            // give null.
            if (datasetComboBox == null || datasetComboBox.SelectedIndex <= 0)
            {
                return null;
            }

            string selected = datasetComboBox.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(selected) || selected == UiText.gdb())
            {
                return null;
            }
            return selected.Trim();
        }

        private static bool MatchesFilterValue(string value, string filter)
        {
            // A null or blank filter matches everything, which pairs with the getters above
            // returning null for "all".
            if (string.IsNullOrWhiteSpace(filter))
            {
                return true;
            }

            // The filter is compared as given and is not trimmed here. The getters already trim
            // it.
            string text = (value ?? UiText.dtb()).Trim();
            if (text.Length == 0)
            {
                return false;
            }

            if (string.Equals(text, filter, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // After a whole-value match fails, the value is split and each token is compared in
            // full and then by digits only. For example, value "A12, B-7" with filter "7": the
            // token "B-7" has digits "7", which equal the filter's digits, so it matches.
            char[] separators = { ',', '/', ';', '|', ' ' };
            foreach (string part in text.Split(separators, StringSplitOptions.RemoveEmptyEntries))
            {
                string token = part.Trim();
                if (token.Length == 0)
                {
                    continue;
                }

                if (string.Equals(token, filter, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                string tokenDigits = new string(token.Where(char.IsDigit).ToArray());
                string filterDigits = new string(filter.Where(char.IsDigit).ToArray());
                // A filter with no digits never matches on digits, so a letters-only filter cannot
                // match every token whose digits are also empty.
                if (filterDigits.Length > 0 && string.Equals(tokenDigits, filterDigits, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        private void PopulateOwnerCombo(List<DatasetInfo> datasets, string selectedOwner)
        {
            if (ownerCombo == null)
            {
                return;
            }

            // Owner names are trimmed, blanks dropped, and duplicates merged ignoring case, then
            // sorted ignoring case. Which spelling of a duplicate survives depends on list order.
            var owners = (datasets ?? new List<DatasetInfo>())
                .Select(DelegateCache.Shared.TrimmedPsName)
                .Where(DelegateCache.Shared.IsNonEmptyText)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(DelegateCache.Shared.PassThroughText, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // isLoading2 is true while the items are rebuilt and reselected, including when
            // setting SelectedIndex raises SelectedIndexChanged. The finally block clears it and
            // ends the update even on failure.
            isLoading2 = true;
            try
            {
                ownerCombo.BeginUpdate();
                ownerCombo.Items.Clear();
                // Index 0 is always the UiText.gcz() entry that the filter getter reads as "all".
                ownerCombo.Items.Add(UiText.gcz());
                foreach (var owner in owners)
                {
                    ownerCombo.Items.Add(owner);
                }

                int selectedIndex = 0;
                if (!string.IsNullOrWhiteSpace(selectedOwner))
                {
                    // The search starts at 1 so the "all" entry itself is never matched. If the
                    // previous owner is no longer listed, the selection falls back to index 0.
                    for (int i = 1; i < ownerCombo.Items.Count; i++)
                    {
                        if (string.Equals(ownerCombo.Items[i].ToString(), selectedOwner, StringComparison.OrdinalIgnoreCase))
                        {
                            selectedIndex = i;
                            break;
                        }
                    }
                }
                ownerCombo.SelectedIndex = selectedIndex;
            }
            finally
            {
                ownerCombo.EndUpdate();
                isLoading2 = false;
            }
        }
    }
}
