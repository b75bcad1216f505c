/*
 * Shows a list of per-contact summaries in a grid, lets the user narrow and sort it, and writes
 * the shown rows to a spreadsheet or a PDF. LoadContacts stores the full list. Every filter
 * control and header click then calls ApplyFilters, which rebuilds the grid's rows, the summary
 * totals, the empty-state message and the sort markers from that stored list. The state shared
 * between these steps is the contact list, the sort column and direction, and the incident date.
 * Both exports read only the rows currently bound to the grid, so what is written always matches
 * the active filter and sort order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using App;
using CallRecords;
using ClosedXML.Excel;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace CallAnalysis
{
public class ContactActivityPanel : Panel
{
    private readonly Label titleLabel;
    private readonly Label incidentLabel;
    private readonly Label summaryLabel;
    private readonly Label emptyLabel;
    private readonly TextBox searchBox;
    private readonly DateTimePicker fromPicker;
    private readonly DateTimePicker toPicker;
    private readonly CheckBox fromCheck;
    private readonly CheckBox toCheck;
    private readonly ComboBox directionCombo;
    private readonly ComboBox typeCombo;
    private readonly DataGridView grid;
    private readonly Button exportExcelButton;
    private readonly Button exportPdfButton;

    /// <summary>
    /// The full, unfiltered input; ApplyFilters never changes it and always derives the visible
    /// rows from it.
    /// </summary>
    private List<ContactSummary> contacts = new();
    /// <summary>
    /// The rows currently bound to the grid, after filtering and sorting; exports read from this
    /// list.
    /// </summary>
    private BindingList<ContactRow> rows = new();
    /// <summary>
    /// Holds a grid column Name, compared case-insensitively; SortRows maps each name to a key and
    /// falls back to TotalActivity for any name it does not list.
    /// </summary>
    private string sortColumn = UiText.hcl();
    private bool sortAscending = true;
    private DateTime? incidentDate;

    public ContactActivityPanel()
    {
        Dock = DockStyle.Fill;
        Padding = new Padding(8);
        BackColor = Color.White;

        titleLabel = new Label { Text = UiText.hcm(), Dock = DockStyle.Top, Height = 28, Font = new Font(UiText.dso(), 11f, FontStyle.Bold), ForeColor = Color.FromArgb(44, 62, 80), Padding = new Padding(0, 4, 0, 0) };
        incidentLabel = new Label { Text = UiText.hcn(), Dock = DockStyle.Top, Height = 22, Font = new Font(UiText.dso(), 9f, FontStyle.Bold), ForeColor = Color.FromArgb(153, 51, 0) };
        summaryLabel = new Label { Text = UiText.hco(), Dock = DockStyle.Top, Height = 36, Font = new Font(UiText.dso(), 9f), ForeColor = Color.FromArgb(60, 60, 60) };

        var filterPanel = new Panel { Dock = DockStyle.Top, Height = 68 };
        searchBox = new TextBox { Location = new Point(0, 6), Width = 200 };
        searchBox.TextChanged += OnSearchTextChanged;
        fromCheck = new CheckBox { Text = UiText.ffi(), Location = new Point(210, 8), AutoSize = true };
        fromCheck.CheckedChanged += OnFromCheckedChanged;
        fromPicker = new DateTimePicker { Location = new Point(260, 5), Width = 150, Format = DateTimePickerFormat.Custom, CustomFormat = UiText.eit(), ShowUpDown = true };
        fromPicker.ValueChanged += OnFromValueChanged;
        toCheck = new CheckBox { Text = UiText.ffk(), Location = new Point(420, 8), AutoSize = true };
        toCheck.CheckedChanged += OnToCheckedChanged;
        toPicker = new DateTimePicker { Location = new Point(450, 5), Width = 150, Format = DateTimePickerFormat.Custom, CustomFormat = UiText.eit(), ShowUpDown = true };
        toPicker.ValueChanged += OnToValueChanged;
        directionCombo = new ComboBox { Location = new Point(0, 38), Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
        directionCombo.Items.AddRange(new object[] { UiText.hcq(), UiText.efd(), UiText.efe() });
        // SelectedIndex is set before the handler is attached, so ApplyFilters does not run here
        // while grid is still null.
        directionCombo.SelectedIndex = 0;
        directionCombo.SelectedIndexChanged += OnDirectionChanged;
        typeCombo = new ComboBox { Location = new Point(128, 38), Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
        typeCombo.Items.AddRange(new object[] { UiText.hcr(), UiText.hcs(), UiText.hct() });
        typeCombo.SelectedIndex = 0;
        typeCombo.SelectedIndexChanged += OnTypeChanged;
        exportExcelButton = new Button { Text = UiText.hcu(), Location = new Point(260, 36), Size = new Size(110, 28) };
        exportExcelButton.Click += OnExportExcelClick;
        exportPdfButton = new Button { Text = UiText.hcv(), Location = new Point(376, 36), Size = new Size(110, 28) };
        exportPdfButton.Click += OnExportPdfClick;
        filterPanel.Controls.AddRange(new Control[] { searchBox, fromCheck, fromPicker, toCheck, toPicker, directionCombo, typeCombo, exportExcelButton, exportPdfButton });

        emptyLabel = new Label { Text = UiText.hcw(), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(UiText.dso(), 10f), ForeColor = Color.Gray, Visible = false };

        grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false, AutoGenerateColumns = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, CellBorderStyle = DataGridViewCellBorderStyle.Single, GridColor = Color.FromArgb(220, 220, 220), EnableHeadersVisualStyles = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None, ScrollBars = ScrollBars.Both, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing, ColumnHeadersHeight = 28 };
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(240, 240, 240);
        grid.ColumnHeadersDefaultCellStyle.Font = new Font(UiText.dso(), 9f, FontStyle.Bold);
        grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        grid.DefaultCellStyle.Font = new Font(UiText.fdg(), 9.5f);
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(220, 230, 241);
        grid.DefaultCellStyle.SelectionForeColor = Color.Black;
        // The date columns carry no Format string, so every DateTime cell is turned into text
        // through DateFormatter here instead.
        grid.CellFormatting += (s, e) => { if (e.Value is DateTime dt) { e.Value = DateFormatter.FormatDateTime(dt); e.FormattingApplied = true; } };
        grid.ColumnHeaderMouseClick += OnColumnHeaderMouseClick;
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = UiText.ena(), DataPropertyName = UiText.ena(), HeaderText = UiText.ghi(), Width = 140, SortMode = DataGridViewColumnSortMode.Programmatic, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleLeft } });
        AddDateColumn(UiText.hcl(), UiText.ghj(), 175);
        AddDateColumn(UiText.hcx(), UiText.ghk(), 155);
        AddNumberColumn(UiText.hcy(), UiText.fiu(), 90);
        AddNumberColumn(UiText.hcz(), UiText.fix(), 90);
        AddNumberColumn(UiText.efd(), UiText.efd(), 85);
        AddNumberColumn(UiText.efe(), UiText.efe(), 85);
        AddNumberColumn(UiText.ejq(), UiText.fsi(), 105);

        // Docking is laid out in reverse order of adding, so the Fill controls go in first and
        // take whatever space the Top controls leave. grid and emptyLabel share that space, and
        // ApplyFilters shows only one of them at a time.
        Controls.Add(grid);
        Controls.Add(emptyLabel);
        Controls.Add(filterPanel);
        Controls.Add(summaryLabel);
        Controls.Add(incidentLabel);
        Controls.Add(titleLabel);
    }

    private void AddNumberColumn(string name, string header, int width)
    {
        // Counts use the same UiText.eij() format string as the summary label and the PDF, so all
        // three show the numbers the same way.
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, DataPropertyName = name, HeaderText = header, Width = width, MinimumWidth = 70, SortMode = DataGridViewColumnSortMode.Programmatic, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, Format = UiText.eij() } });
    }

    private void AddDateColumn(string name, string header, int width)
    {
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, DataPropertyName = name, HeaderText = header, Width = width, MinimumWidth = 120, SortMode = DataGridViewColumnSortMode.Programmatic, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleLeft } });
    }

    public void LoadContacts(List<ContactSummary> list, DateTime? incident)
    {
        // A null list is treated like an empty one, so the rest of the class never needs a null
        // check on contacts.
        contacts = list ?? new List<ContactSummary>();
        incidentDate = incident;
        // The sort state is reset before the controls are changed below, because each change can
        // fire ApplyFilters and those runs should already use the new sort.
        sortColumn = UiText.hcl();
        sortAscending = true;
        searchBox.Text = UiText.dtb();
        if (incidentDate.HasValue)
        {
            incidentLabel.Text = UiText.gpf() + DateFormatter.FormatDateTime(incidentDate.Value) + UiText.hda();
            fromPicker.Value = incidentDate.Value;
            // Sets the end of the day: for today's date at 00:00, adding one day and then
            // subtracting one second gives today at 23:59:59.
            toPicker.Value = DateTime.Now.Date.AddDays(1).AddSeconds(-1);
            // Both date filters start unchecked, so the pickers only hold suggested bounds until
            // the user turns a filter on.
            fromCheck.Checked = false;
            toCheck.Checked = false;
        }
        else
        {
            incidentLabel.Text = UiText.hcn();
        }
        // The control changes above fire ApplyFilters only if a value actually changed, so this
        // final call makes sure it runs at least once with all the state in place.
        ApplyFilters();
    }

    public void ClearResults()
    {
        // Clears the data and labels but keeps the sort column and direction; the next
        // LoadContacts resets those.
        contacts = new List<ContactSummary>();
        incidentDate = null;
        rows = new BindingList<ContactRow>();
        grid.DataSource = null;
        incidentLabel.Text = UiText.hcn();
        summaryLabel.Text = UiText.hco();
        emptyLabel.Visible = false;
        grid.Visible = true;
        UpdateSortGlyphs();
    }

    /// <summary>
    /// Builds the visible rows by applying the search, the date range, direction and type filters
    /// to contacts in turn, then sorting. It then rebinds the grid and refreshes the totals, the
    /// empty-state text and the header markers. Every control event calls this method, so it must
    /// stay cheap enough to run on each keystroke.
    /// </summary>
    private void ApplyFilters()
    {
        var search = searchBox?.Text?.Trim() ?? UiText.dtb();
        var query = contacts.AsEnumerable();

        if (!string.IsNullOrEmpty(search))
        {
            // A contact matches if the raw search text appears anywhere in its number (ignoring
            // case), or if both normalized forms are exactly equal. When normalization gives null
            // or empty, only the substring test applies, so an empty normalized form never matches
            // every contact.
            var normalized = NumberNormalizer.NormalizeNullable(search);
            query = query.Where(c => (c.ContactNumber ?? UiText.dtb()).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                               || (!string.IsNullOrEmpty(normalized) && string.Equals(NumberNormalizer.NormalizeNullable(c.ContactNumber ?? UiText.dtb()), normalized, StringComparison.Ordinal)));
        }

        // Together, the two bounds keep a contact whose span from first contact to last contact
        // overlaps the chosen range. For example, with a range of the 10th to the 12th, a contact
        // first seen on the 8th and last seen on the 11th passes both tests.
        if (fromCheck.Checked)
        {
            var from = fromPicker.Value;
            query = query.Where(p => p.LastContact >= from);
        }

        if (toCheck.Checked)
        {
            var to = toPicker.Value;
            query = query.Where(p => p.FirstContactAfterIncident <= to);
        }

        // The choice is made by comparing the selected item's text. The first item, or no
        // selection at all, applies no direction filter; the type combo below works the same way.
        string direction = directionCombo?.SelectedItem?.ToString() ?? UiText.hcq();
        if (direction == UiText.efd())
            query = query.Where(p => p.TotalIncoming > 0);
        else if (direction == UiText.efe())
            query = query.Where(p => p.TotalOutgoing > 0);

        string type = typeCombo?.SelectedItem?.ToString() ?? UiText.hcr();
        if (type == UiText.hcs())
            query = query.Where(p => p.TotalCalls > 0);
        else if (type == UiText.hct())
            query = query.Where(p => p.TotalSms > 0);

        // Copies each summary into a flat row for binding; a null number becomes UiText.dtb(), so
        // sorting and exports see no null numbers.
        var list = query.Select(p => new ContactRow
        {
            BParty = p.ContactNumber ?? UiText.dtb(),
            FirstContactAfterIncident = p.FirstContactAfterIncident,
            LastContact = p.LastContact,
            TotalCalls = p.TotalCalls,
            TotalSms = p.TotalSms,
            Incoming = p.TotalIncoming,
            Outgoing = p.TotalOutgoing,
            TotalActivity = p.TotalActivity,
            Source = p
        }).ToList();

        list = SortRows(list);

        rows = new BindingList<ContactRow>(list);
        grid.DataSource = rows;

        // The totals count only the filtered rows, not the whole contacts list.
        int totalCalls = list.Sum(p => p.TotalCalls);
        int totalSms = list.Sum(p => p.TotalSms);
        summaryLabel.Text = UiText.hdb() + list.Count.ToString(UiText.eij()) + UiText.hdc() + totalCalls.ToString(UiText.eij()) + UiText.hdd() + totalSms.ToString(UiText.eij()) + UiText.hde() + list.Sum(p => p.TotalActivity).ToString(UiText.eij());

        bool isEmpty = list.Count == 0;
        emptyLabel.Visible = isEmpty;
        grid.Visible = !isEmpty;
        // Chooses between three messages: nothing was loaded (with or without an incident date),
        // or data exists but every row was filtered out.
        if (isEmpty && contacts.Count == 0)
            emptyLabel.Text = incidentDate.HasValue ? UiText.hdg() : UiText.hdf();
        else if (isEmpty)
            emptyLabel.Text = UiText.hdh();

        UpdateSortGlyphs();
    }

    private List<ContactRow> SortRows(List<ContactRow> list)
    {
        // Each key is returned as IComparable, so ints and dates are boxed; only one key type is
        // used per sort, so the comparisons never mix types. OrderBy is stable, so rows with equal
        // keys keep the order they had in contacts.
        Func<ContactRow, IComparable> key = sortColumn switch
        {
            var k when k == UiText.ena() => p => p.BParty ?? UiText.dtb(),
            var k when k == UiText.hcl() => p => p.FirstContactAfterIncident,
            var k when k == UiText.hcx() => p => p.LastContact,
            var k when k == UiText.hcy() => p => p.TotalCalls,
            var k when k == UiText.hcz() => p => p.TotalSms,
            var k when k == UiText.efd() => p => p.Incoming,
            var k when k == UiText.efe() => p => p.Outgoing,
            _ => p => p.TotalActivity
        };
        return sortAscending ? list.OrderBy(key).ToList() : list.OrderByDescending(key).ToList();
    }

    private void OnColumnHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
    {
        // Clicks on the row-header area give a negative index and are ignored.
        if (e.ColumnIndex < 0) return;
        string name = grid.Columns[e.ColumnIndex].Name;
        if (string.Equals(sortColumn, name, StringComparison.OrdinalIgnoreCase))
            sortAscending = !sortAscending;
        else
        {
            sortColumn = name;
            // Clicking the same column flips the direction. A new column starts ascending only for
            // the UiText.ena() column and descending for all others, so the largest counts and
            // latest dates come first.
            sortAscending = string.Equals(name, UiText.ena(), StringComparison.OrdinalIgnoreCase);
        }
        ApplyFilters();
    }

    private void UpdateSortGlyphs()
    {
        foreach (DataGridViewColumn column in grid.Columns)
        {
            // Both markers are removed before the current one is added, so calling this repeatedly
            // never piles up markers. This relies on the header text not otherwise containing
            // either marker string.
            string header = column.HeaderText.Replace(UiText.hdi(), UiText.dtb()).Replace(UiText.hdj(), UiText.dtb());
            if (string.Equals(column.Name, sortColumn, StringComparison.OrdinalIgnoreCase))
                column.HeaderText = header + (sortAscending ? UiText.hdi() : UiText.hdj());
            else
                column.HeaderText = header;
        }
    }

    /// <summary>
    /// Returns a copy of the bound rows, so an export is not affected if filtering rebinds the grid
    /// during the save dialog.
    /// </summary>
    private List<ContactRow> GetVisibleRows() => rows?.ToList() ?? new List<ContactRow>();

    private void ExportToExcel()
    {
        var items = GetVisibleRows();
        // Stops with a message before any file dialog opens if the filter left no rows.
        if (items.Count == 0) { MessageBox.Show(UiText.hdk(), UiText.ghu(), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        using var dialog = new SaveFileDialog { Filter = UiText.gqs(), FileName = UiText.hdl() + DateTime.Now.ToString(UiText.eru()) + UiText.evp() };
        if (dialog.ShowDialog() != DialogResult.OK) return;
        try
        {
            using var workbook = new XLWorkbook();
            var sheet = workbook.Worksheets.Add(UiText.hdm());
            int row = 1;
            if (incidentDate.HasValue)
            {
                sheet.Cell(row, 1).Value = UiText.fqn();
                // Dates and numbers are written as already-formatted strings with the UiText.fbd()
                // number format, so they stay exactly as the grid shows them; the count columns
                // are written as numeric values.
                sheet.Cell(row, 2).SetValue(DateFormatter.FormatDateTime(incidentDate.Value));
                sheet.Cell(row, 2).Style.NumberFormat.Format = UiText.fbd();
                // Leaves an empty row between the incident line and the header row.
                row += 2;
            }
            string[] headers = { UiText.ghi(), UiText.ghj(), UiText.ghk(), UiText.fiu(), UiText.fix(), UiText.efd(), UiText.efe(), UiText.fsi() };
            for (int i = 0; i < headers.Length; i++) sheet.Cell(row, i + 1).Value = headers[i];
            sheet.Range(row, 1, row, headers.Length).Style.Font.Bold = true;
            row++;
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                sheet.Cell(row, 1).SetValue(item.BParty ?? UiText.dtb());
                sheet.Cell(row, 1).Style.NumberFormat.Format = UiText.fbd();
                sheet.Cell(row, 2).SetValue(DateFormatter.FormatDateTime(item.FirstContactAfterIncident));
                sheet.Cell(row, 2).Style.NumberFormat.Format = UiText.fbd();
                sheet.Cell(row, 3).SetValue(DateFormatter.FormatDateTime(item.LastContact));
                sheet.Cell(row, 3).Style.NumberFormat.Format = UiText.fbd();
                sheet.Cell(row, 4).Value = item.TotalCalls;
                sheet.Cell(row, 5).Value = item.TotalSms;
                sheet.Cell(row, 6).Value = item.Incoming;
                sheet.Cell(row, 7).Value = item.Outgoing;
                sheet.Cell(row, 8).Value = item.TotalActivity;
                row++;
            }
            sheet.Columns().AdjustToContents(1, 60);
            sheet.SheetView.FreezeRows(incidentDate.HasValue ? 3 : 1);
            workbook.SaveAs(dialog.FileName);
            MessageBox.Show(UiText.hdn(), UiText.gqv(), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { MessageBox.Show(UiText.hdo() + ex.Message, UiText.duo(), MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private void ExportToPdf()
    {
        var items = GetVisibleRows();
        if (items.Count == 0) { MessageBox.Show(UiText.hdk(), UiText.ghu(), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        using var dialog = new SaveFileDialog { Filter = UiText.grg(), FileName = UiText.hdl() + DateTime.Now.ToString(UiText.eru()) + UiText.gqz() };
        if (dialog.ShowDialog() != DialogResult.OK) return;
        try
        {
            // Runs before any XFont is created below.
            FontSetup.Initialize();
            var document = new PdfDocument(); document.Info.Title = UiText.hdm();
            var page = document.AddPage(); page.Orientation = PdfSharp.PageOrientation.Landscape;
            var gfx = XGraphics.FromPdfPage(page);
            var titleFont = new XFont(UiText.dso(), 13, XFontStyleEx.Bold);
            var headerFont = new XFont(UiText.dso(), 8, XFontStyleEx.Bold);
            var bodyFont = new XFont(UiText.fdg(), 7.5, XFontStyleEx.Regular);
            double y = 36, margin = 28;
            // The column widths add up to 635 points; each value is drawn in its own box of that
            // width, so over-long text is not wrapped to fit.
            double[] widths = { 110, 120, 120, 55, 55, 55, 55, 65 };
            string[] headers = { UiText.eli(), UiText.hdp(), UiText.ghk(), UiText.efc(), UiText.fdq(), UiText.gna(), UiText.gnc(), UiText.ftm() };

            // The local functions capture page, gfx and y by reference, so NewPage changes the
            // variables that the drawing loop and DrawHeaders go on to use.
            void NewPage()
            {
                page = document.AddPage();
                page.Orientation = PdfSharp.PageOrientation.Landscape;
                gfx = XGraphics.FromPdfPage(page);
                y = margin;
            }

            void DrawHeaders()
            {
                double hx = margin;
                for (int i = 0; i < headers.Length; i++) { gfx.DrawString(headers[i], headerFont, XBrushes.Black, new XRect(hx, y, widths[i], 14), XStringFormats.TopLeft); hx += widths[i]; }
                y += 16;
            }

            // The starting position is traced here: the title moves y from 36 to 58, the incident
            // line (if present) to 76, and the headers to 92.
            gfx.DrawString(UiText.hdm(), titleFont, XBrushes.Black, new XRect(margin, y, page.Width.Point - margin * 2, 20), XStringFormats.TopLeft);
            y += 22;
            if (incidentDate.HasValue) { gfx.DrawString(UiText.gpf() + DateFormatter.FormatDateTime(incidentDate.Value), bodyFont, XBrushes.DarkRed, new XRect(margin, y, page.Width.Point - margin * 2, 16), XStringFormats.TopLeft); y += 18; }
            DrawHeaders();
            foreach (var item in items)
            {
                // Breaks the page when the next row could cross the bottom margin. Each row then
                // takes 13 points, and every new page starts at the margin and repeats the header
                // row.
                if (y > page.Height.Point - margin - 14)
                {
                    NewPage();
                    DrawHeaders();
                }
                string[] values = { item.BParty ?? UiText.dtb(), DateFormatter.FormatDateTime(item.FirstContactAfterIncident), DateFormatter.FormatDateTime(item.LastContact), item.TotalCalls.ToString(UiText.eij()), item.TotalSms.ToString(UiText.eij()), item.Incoming.ToString(UiText.eij()), item.Outgoing.ToString(UiText.eij()), item.TotalActivity.ToString(UiText.eij()) };
                double x = margin;
                for (int i = 0; i < values.Length; i++) { gfx.DrawString(values[i], bodyFont, XBrushes.Black, new XRect(x, y, widths[i], 12), XStringFormats.TopLeft); x += widths[i]; }
                y += 13;
            }
            document.Save(dialog.FileName);
            MessageBox.Show(UiText.hdq(), UiText.gqv(), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { MessageBox.Show(UiText.hdr() + ex.Message, UiText.duo(), MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private void OnSearchTextChanged(object? sender, EventArgs e)
    {
        ApplyFilters();
    }

    private void OnFromCheckedChanged(object? sender, EventArgs e)
    {
        ApplyFilters();
    }

    private void OnFromValueChanged(object? sender, EventArgs e)
    {
        ApplyFilters();
    }

    private void OnToCheckedChanged(object? sender, EventArgs e)
    {
        ApplyFilters();
    }

    private void OnToValueChanged(object? sender, EventArgs e)
    {
        ApplyFilters();
    }

    private void OnDirectionChanged(object? sender, EventArgs e)
    {
        ApplyFilters();
    }

    private void OnTypeChanged(object? sender, EventArgs e)
    {
        ApplyFilters();
    }

    private void OnExportExcelClick(object? sender, EventArgs e)
    {
        ExportToExcel();
    }

    private void OnExportPdfClick(object? sender, EventArgs e)
    {
        ExportToPdf();
    }

    /// <summary>
    /// A flat copy of ContactSummary used for binding. The grid columns bind through
    /// DataPropertyName, so the name of each bound column must match a property here. Source keeps
    /// a link to the summary the row was built from.
    /// </summary>
    private sealed class ContactRow
    {
        public string? BParty { get; set; }
        public DateTime FirstContactAfterIncident { get; set; }
        public DateTime LastContact { get; set; }
        public int TotalCalls { get; set; }
        public int TotalSms { get; set; }
        public int Incoming { get; set; }
        public int Outgoing { get; set; }
        public int TotalActivity { get; set; }
        public ContactSummary? Source { get; set; }
    }
}
}
