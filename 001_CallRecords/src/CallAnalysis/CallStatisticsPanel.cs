/*
 * Shows a sortable, filterable table of per-contact call and SMS counts, with a summary line and
 * Excel and PDF export. LoadMostContacted supplies the contact list, and SetReport supplies
 * optional analysis details that appear only in the summary line. Every change to the filter, the
 * sort or the data runs GenerateMostContactedReport. That method filters, projects into CallRecord
 * rows, sorts, rebinds the grid, rebuilds the summary and refreshes the header arrows. Both
 * exports read _currentDisplayItems, so they write exactly the filtered, sorted rows on screen.
 */
using System.ComponentModel;
using CallRecords;
using ClosedXML.Excel;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using UiText = App.UiText;

namespace CallAnalysis;

public class CallStatisticsPanel : Panel
{
    private readonly Label _headerLabel;
    private readonly Label _subHeaderLabel;
    private readonly Label _emptyLabel;
    private readonly TextBox _filterBox;
    private readonly DataGridView _grid;
    private readonly Button _exportExcelButton;
    private readonly Button _exportPdfButton;

    /// <summary>
    /// Together with _currentSortColumn, this sets the default order: grand total, largest first.
    /// LoadMostContacted restores that default, while Clear leaves the current sort in place.
    /// </summary>
    private bool _sortAscending = false;
    private string _currentSortColumn = UiText.ColumnGrandTotal();
    /// <summary>
    /// Feeds only the extra summary fields (mode, record count, stale suffix); the table rows come
    /// from _currentTopContacts alone.
    /// </summary>
    private AnalysisResult? _currentAnalysis;
    private List<ContactSummary2> _currentTopContacts = new();
    /// <summary>
    /// Holds the rows bound to the grid after filtering and sorting; both exports read this list
    /// rather than the grid.
    /// </summary>
    private BindingList<CallRecord> _currentDisplayItems = new();

    public CallStatisticsPanel()
    {
        Dock = DockStyle.Fill;
        Padding = new Padding(8);

        _headerLabel = new Label
        {
            Text = UiText.MostContactedTitle(),
            Dock = DockStyle.Top,
            Height = 28,
            Font = new Font(UiText.UiFontFamily(), 11, FontStyle.Bold),
            ForeColor = Color.FromArgb(44, 62, 80),
            Padding = new Padding(0, 4, 0, 0)
        };

        _subHeaderLabel = new Label
        {
            Text = UiText.MostContactedSubtitle(),
            Dock = DockStyle.Top,
            Height = 40,
            Font = new Font(UiText.UiFontFamily(), 9),
            ForeColor = Color.FromArgb(60, 60, 60)
        };

        var toolbarPanel = new Panel { Dock = DockStyle.Top, Height = 36 };
        _filterBox = new TextBox { Location = new Point(0, 6), Width = 220 };
        // Runs on every keystroke, so filtering, sorting and totals are recomputed live against
        // the full _currentTopContacts list.
        _filterBox.TextChanged += (s, e) => GenerateMostContactedReport();

        _exportExcelButton = new Button { Text = UiText.ExportExcelButton(), Location = new Point(236, 4), Size = new Size(130, 28) };
        _exportExcelButton.Click += (s, e) => ExportToExcel();

        _exportPdfButton = new Button { Text = UiText.ExportPdfButton(), Location = new Point(372, 4), Size = new Size(120, 28) };
        _exportPdfButton.Click += (s, e) => ExportToPdf();

        toolbarPanel.Controls.AddRange(new Control[] { _filterBox, _exportExcelButton, _exportPdfButton });

        _emptyLabel = new Label
        {
            Text = UiText.EmptyStateText(),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font(UiText.UiFontFamily(), 10),
            ForeColor = Color.Gray,
            Visible = false
        };

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            AutoGenerateColumns = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            BackgroundColor = SystemColors.Control,
            BorderStyle = BorderStyle.None,
            CellBorderStyle = DataGridViewCellBorderStyle.Single,
            GridColor = Color.FromArgb(220, 220, 220),
            EnableHeadersVisualStyles = false
        };

        _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(240, 240, 240);
        _grid.ColumnHeadersDefaultCellStyle.Font = new Font(UiText.UiFontFamily(), 9, FontStyle.Bold);
        _grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

        _grid.DefaultCellStyle.Font = new Font(UiText.DataGridFontFamily(), 9.5f);
        _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(220, 230, 241);
        _grid.DefaultCellStyle.SelectionForeColor = Color.Black;

        _grid.ColumnHeaderMouseClick += GridHeader_OnClick;

        // Each column's Name doubles as its DataPropertyName, so the name must match a CallRecord
        // property for values to appear; the sort and header-arrow code also compare against this
        // Name. Programmatic sort mode lets GridHeader_OnClick own all sorting.
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = UiText.ColumnBParty(),
            DataPropertyName = UiText.ColumnBParty(),
            HeaderText = UiText.BPartyColumn(),
            Width = 140,
            SortMode = DataGridViewColumnSortMode.Programmatic,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleLeft, Format = UiText.EmptyString(), NullValue = UiText.EmptyString() }
        });

        AddIntegerColumn(UiText.ColumnIncomingCall(), UiText.IncomingCallColumn(), 110);
        AddIntegerColumn(UiText.ColumnOutgoingCall(), UiText.OutgoingCallColumn(), 110);
        AddIntegerColumn(UiText.ColumnIncomingSms(), UiText.IncomingSmsColumn(), 110);
        AddIntegerColumn(UiText.ColumnOutgoingSms(), UiText.OutgoingSmsColumn(), 110);
        AddIntegerColumn(UiText.ColumnGrandTotal(), UiText.TotalCountColumn(), 100);

        // Docking is laid out in reverse of the add order, so the header, subheader and toolbar
        // stack at the top and the grid and empty label fill the rest. The grid and empty label
        // share that space, and GenerateMostContactedReport shows only one of them.
        Controls.Add(_grid);
        Controls.Add(_emptyLabel);
        Controls.Add(toolbarPanel);
        Controls.Add(_subHeaderLabel);
        Controls.Add(_headerLabel);
    }

    /// <summary>
    /// Adds a right-aligned numeric column that formats with UiText.IntegerFormat(); the same
    /// format is used for the PDF cells.
    /// </summary>
    private void AddIntegerColumn(string name, string header, int width)
    {
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = name,
            DataPropertyName = name,
            HeaderText = header,
            Width = width,
            SortMode = DataGridViewColumnSortMode.Programmatic,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, Format = UiText.IntegerFormat() }
        });
    }

    /// <summary>
    /// Keeps the analysis even when it has no contacts, but redraws only when contacts are present;
    /// in that case the summary picks up the new analysis on the next redraw.
    /// </summary>
    public void SetReport(AnalysisResult? analysisGroup)
    {
        _currentAnalysis = analysisGroup;
        if (_currentAnalysis?.Result?.Contacts != null)
        {
            GenerateMostContactedReport();
        }
    }

    /// <summary>
    /// A null list becomes an empty one, which later shows the empty-state text. The call also
    /// resets the sort to grand total, largest first.
    /// </summary>
    public void LoadMostContacted(List<ContactSummary2> topContacts)
    {
        _currentTopContacts = topContacts ?? new List<ContactSummary2>();
        _currentSortColumn = UiText.ColumnGrandTotal();
        _sortAscending = false;
        // Setting the text raises TextChanged, which already redraws if the filter was non-empty;
        // the explicit call below covers the case where the text does not change.
        _filterBox.Text = UiText.EmptyString();
        GenerateMostContactedReport();
    }

    /// <summary>
    /// Drops the data and analysis and unbinds the grid, leaving the grid visible and empty; the
    /// filter text and sort choice are kept.
    /// </summary>
    public void Clear()
    {
        _currentAnalysis = null;
        _currentTopContacts = new List<ContactSummary2>();
        _currentDisplayItems = new BindingList<CallRecord>();
        _grid.DataSource = null;
        _subHeaderLabel.Text = UiText.MostContactedSubtitle();
        _emptyLabel.Visible = false;
        _grid.Visible = true;
        UpdateHeaderGlyphs();
    }

    /// <summary>
    /// The pipeline is filter, project, sort, bind, summarise, then set the empty state and refresh
    /// the arrows. Each step uses the output of the one before it.
    /// </summary>
    private void GenerateMostContactedReport()
    {
        var filterValue = _filterBox?.Text?.Trim() ?? UiText.EmptyString();
        IEnumerable<ContactSummary2> rawQuery = _currentTopContacts;
        if (!string.IsNullOrEmpty(filterValue))
        {
            // This is a trimmed, case-insensitive substring match, so "55" matches any number
            // containing 55. A null number is compared as UiText.EmptyString().
            rawQuery = rawQuery.Where(x => (x.ContactNumber ?? UiText.EmptyString()).IndexOf(filterValue, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        var projected = rawQuery.Select(x => new CallRecord
        {
            BParty = x.ContactNumber ?? UiText.EmptyString(),
            IncomingCall = x.IncomingCount,
            OutgoingCall = x.OutgoingCount,
            IncomingSms = x.IncomingSmsCount,
            OutgoingSms = x.OutgoingSmsCount,
            GrandTotal = x.GrandTotal
        }).ToList();

        projected = ApplySortingLogic(projected);

        // A new BindingList is built on every pass rather than edited in place, so the grid always
        // rebinds to the latest filtered and sorted rows.
        _currentDisplayItems = new BindingList<CallRecord>(projected);
        _grid.DataSource = _currentDisplayItems;

        // The totals are taken over the filtered rows, so the summary line describes what is
        // shown, not the whole contact list.
        int totalContacts = projected.Count;
        int totalIncomingCall = projected.Sum(x => x.IncomingCall);
        int totalOutgoingCall = projected.Sum(x => x.OutgoingCall);
        int totalIncomingSms = projected.Sum(x => x.IncomingSms);
        int totalOutgoingSms = projected.Sum(x => x.OutgoingSms);
        int totalGrandTotal = projected.Sum(x => x.GrandTotal);

        // The analysis part is added only when SetReport has supplied an analysis, and the stale
        // suffix only when that analysis is marked stale.
        _subHeaderLabel.Text = $"{UiText.TotalContactsText()}: {totalContacts:N0} | {UiText.IncomingCallsText()}: {totalIncomingCall:N0} | " +
                               $"{UiText.OutgoingCallsText()}: {totalOutgoingCall:N0} | {UiText.IncomingSmsText()}: {totalIncomingSms:N0} | " +
                               $"{UiText.OutgoingSmsText()}: {totalOutgoingSms:N0} | {UiText.GrandTotalText()}: {totalGrandTotal:N0}" +
                               (_currentAnalysis == null ? UiText.EmptyString() : $" | {UiText.AnalysisModeText()}: {_currentAnalysis.AnalysisModeLabel} | {UiText.RecordsText()}: {_currentAnalysis.RecordCount:N0}" + (_currentAnalysis.IsStale ? UiText.RecalculatePendingSuffix() : UiText.EmptyString()));

        bool isEmpty = projected.Count == 0;
        _emptyLabel.Visible = isEmpty;
        _grid.Visible = !isEmpty;

        // The two empty cases differ: no contacts loaded at all shows the empty-state text, while
        // contacts that all fail the filter show the no-results text.
        if (isEmpty && _currentTopContacts.Count == 0)
        {
            _emptyLabel.Text = UiText.EmptyStateText();
        }
        else if (isEmpty)
        {
            _emptyLabel.Text = UiText.NoResultsText();
        }

        UpdateHeaderGlyphs();
    }

    /// <summary>
    /// Picks a key from _currentSortColumn and falls back to grand total for any unknown name. The
    /// LINQ ordering is stable, so ties keep their order from the contact list. Boxed values only
    /// ever meet values of the same column type, so the comparisons match.
    /// </summary>
    private List<CallRecord> ApplySortingLogic(List<CallRecord> source)
    {
        Func<CallRecord, IComparable> sortSelector = _currentSortColumn switch
        {
            _ when _currentSortColumn == UiText.ColumnBParty() => item => item.BParty ?? UiText.EmptyString(),
            _ when _currentSortColumn == UiText.ColumnIncomingCall() => item => item.IncomingCall,
            _ when _currentSortColumn == UiText.ColumnOutgoingCall() => item => item.OutgoingCall,
            _ when _currentSortColumn == UiText.ColumnIncomingSms() => item => item.IncomingSms,
            _ when _currentSortColumn == UiText.ColumnOutgoingSms() => item => item.OutgoingSms,
            _ => item => item.GrandTotal
        };

        return _sortAscending 
            ? source.OrderBy(sortSelector).ToList() 
            : source.OrderByDescending(sortSelector).ToList();
    }

    /// <summary>
    /// The check below ignores clicks outside a real column.
    /// </summary>
    private void GridHeader_OnClick(object? sender, DataGridViewCellMouseEventArgs e)
    {
        if (e.ColumnIndex < 0)
            return;

        string clickedColumn = _grid.Columns[e.ColumnIndex].Name;

        // Clicking the active column reverses the direction. Switching columns starts BParty in
        // ascending order and the count columns in descending order. For example, clicking
        // Incoming Call while sorted by grand total sorts by incoming calls, largest first, and a
        // second click sorts smallest first.
        if (string.Equals(_currentSortColumn, clickedColumn, StringComparison.OrdinalIgnoreCase))
        {
            _sortAscending = !_sortAscending;
        }
        else
        {
            _currentSortColumn = clickedColumn;
            _sortAscending = string.Equals(clickedColumn, UiText.ColumnBParty(), StringComparison.OrdinalIgnoreCase);
        }

        GenerateMostContactedReport();
    }

    /// <summary>
    /// Rebuilds every header from its base text on each pass, so arrows never pile up, and then
    /// adds the ascending or descending marker to the active column only.
    /// </summary>
    private void UpdateHeaderGlyphs()
    {
        foreach (DataGridViewColumn column in _grid.Columns)
        {
            string baseHeader = column.Name switch
            {
                var name when name == UiText.ColumnBParty() => UiText.BPartyColumn(),
                var name when name == UiText.ColumnIncomingCall() => UiText.IncomingCallColumn(),
                var name when name == UiText.ColumnOutgoingCall() => UiText.OutgoingCallColumn(),
                var name when name == UiText.ColumnIncomingSms() => UiText.IncomingSmsColumn(),
                var name when name == UiText.ColumnOutgoingSms() => UiText.OutgoingSmsColumn(),
                var name when name == UiText.ColumnGrandTotal() => UiText.TotalCountColumn(),
                _ => column.HeaderText.Replace(UiText.SortAscending(), UiText.EmptyString()).Replace(UiText.SortDescending(), UiText.EmptyString())
            };

            if (string.Equals(column.Name, _currentSortColumn, StringComparison.OrdinalIgnoreCase))
            {
                column.HeaderText = baseHeader + (_sortAscending ? UiText.SortAscending() : UiText.SortDescending());
            }
            else
            {
                column.HeaderText = baseHeader;
            }
        }
    }

    private List<CallRecord> GetCurrentVisibleItems()
    {
        return _currentDisplayItems?.ToList() ?? new List<CallRecord>();
    }

    /// <summary>
    /// Exports the on-screen rows only. It stops with a notice when there are none or the dialog is
    /// cancelled, and any failure while building or saving is shown as an error message.
    /// </summary>
    private void ExportToExcel()
    {
        var items = GetCurrentVisibleItems();
        if (items.Count == 0)
        {
            MessageBox.Show(UiText.ExportNoDataMessage(), UiText.ExportNoDataTitle(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var sfd = new SaveFileDialog
        {
            Filter = UiText.ExcelFilter(),
            FileName = $"MostContacted_Report_{DateTime.Now:yyyy-MM-dd_HH-mm}.xlsx"
        };

        if (sfd.ShowDialog() != DialogResult.OK)
            return;

        try
        {
            using var workbook = new XLWorkbook();
            var ws = workbook.Worksheets.Add(UiText.ReportWorksheetName());

            ws.Cell(1, 1).Value = UiText.BPartyColumn();
            ws.Cell(1, 2).Value = UiText.IncomingCallColumn();
            ws.Cell(1, 3).Value = UiText.OutgoingCallColumn();
            ws.Cell(1, 4).Value = UiText.IncomingSmsColumn();
            ws.Cell(1, 5).Value = UiText.OutgoingSmsColumn();
            ws.Cell(1, 6).Value = UiText.TotalCountColumn();
            // Row 1 holds the bold headers, and data starts at row 2, so item i goes to row i + 2.
            ws.Range(1, 1, 1, 6).Style.Font.Bold = true;

            for (int i = 0; i < items.Count; i++)
            {
                int rowIdx = i + 2;
                var bCell = ws.Cell(rowIdx, 1);
                // The BParty cell gets UiText.TextFormat() before its value is written, while the
                // five count columns are written as plain integers.
                bCell.Style.NumberFormat.Format = UiText.TextFormat();
                bCell.SetValue(items[i].BParty ?? UiText.EmptyString());
                ws.Cell(rowIdx, 2).Value = items[i].IncomingCall;
                ws.Cell(rowIdx, 3).Value = items[i].OutgoingCall;
                ws.Cell(rowIdx, 4).Value = items[i].IncomingSms;
                ws.Cell(rowIdx, 5).Value = items[i].OutgoingSms;
                ws.Cell(rowIdx, 6).Value = items[i].GrandTotal;
            }

            ws.Columns().AdjustToContents();
            workbook.SaveAs(sfd.FileName);
            MessageBox.Show(UiText.ExportExcelSuccessMessage(), UiText.ExportReportCategory(), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(UiText.ExcelExportFailedPrefix() + ex.Message, UiText.ErrorCategory(), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Draws a landscape PDF by hand, in points, with a fixed margin of 36 used for the left edge,
    /// the top and the page-break threshold. On the first page, the title is at y 36, the summary
    /// at 58, the headers at 76, the rule at 90 and the first row at 96. Each later row sits 13
    /// below the one before.
    /// </summary>
    private void ExportToPdf()
    {
        var items = GetCurrentVisibleItems();
        if (items.Count == 0)
        {
            MessageBox.Show(UiText.ExportNoDataMessage(), UiText.ExportNoDataTitle(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var sfd = new SaveFileDialog
        {
            Filter = UiText.PdfFilter(),
            FileName = $"MostContacted_Report_{DateTime.Now:yyyy-MM-dd_HH-mm}.pdf"
        };

        if (sfd.ShowDialog() != DialogResult.OK)
            return;

        try
        {
            // Runs before any XFont below is created.
            FontSetup.Initialize();
            var document = new PdfDocument();
            document.Info.Title = UiText.PdfReportTitle();

            PdfPage page = document.AddPage();
            page.Orientation = PdfSharp.PageOrientation.Landscape;
            XGraphics gfx = XGraphics.FromPdfPage(page);

            XFont titleFont = new XFont(UiText.UiFontFamily(), 13, XFontStyleEx.Bold);
            XFont headerFont = new XFont(UiText.UiFontFamily(), 8, XFontStyleEx.Bold);
            XFont cellFont = new XFont(UiText.DataGridFontFamily(), 8, XFontStyleEx.Regular);

            double yPoint = 36.0, leftX = 36.0;
            // The six widths add up to 570, which is also the length of the rule under the
            // headers.
            double[] colWidths = { 120.0, 90.0, 90.0, 90.0, 90.0, 90.0 };
            string[] headers = { UiText.BPartyColumn(), UiText.IncomingCallColumn(), UiText.OutgoingCallColumn(), UiText.IncomingSmsColumn(), UiText.OutgoingSmsColumn(), UiText.TotalCountColumn() };

            gfx.DrawString(UiText.MostContactedTitle(), titleFont, XBrushes.Black, leftX, yPoint);
            yPoint += 22;

            // Copies the live summary text, so the PDF shows the same filtered totals and analysis
            // details as the panel.
            gfx.DrawString(_subHeaderLabel.Text, cellFont, XBrushes.DimGray, leftX, yPoint);
            yPoint += 18;

            double xPoint = leftX;
            for (int i = 0; i < headers.Length; i++)
            {
                gfx.DrawString(headers[i], headerFont, XBrushes.Black, xPoint, yPoint);
                xPoint += colWidths[i];
            }

            yPoint += 14;
            gfx.DrawLine(XPens.Gray, leftX, yPoint, leftX + colWidths.Sum(), yPoint);
            yPoint += 6;

            foreach (var item in items)
            {
                // Starts a new page once the next row would fall below page height minus the
                // margin. Each new page repeats the column headers at the top margin, and its
                // first row starts 20 below them.
                if (yPoint > page.Height - leftX)
                {
                    AddNewPdfPage(ref page, ref gfx, ref yPoint, leftX);
                    
                    xPoint = leftX;
                    for (int i = 0; i < headers.Length; i++)
                    {
                        gfx.DrawString(headers[i], headerFont, XBrushes.Black, xPoint, yPoint);
                        xPoint += colWidths[i];
                    }
                    yPoint += 20;
                }

                string[] rowValues = {
                    item.BParty,
                    item.IncomingCall.ToString(UiText.IntegerFormat()),
                    item.OutgoingCall.ToString(UiText.IntegerFormat()),
                    item.IncomingSms.ToString(UiText.IntegerFormat()),
                    item.OutgoingSms.ToString(UiText.IntegerFormat()),
                    item.GrandTotal.ToString(UiText.IntegerFormat())
                };

                xPoint = leftX;
                for (int i = 0; i < rowValues.Length; i++)
                {
                    gfx.DrawString(rowValues[i], cellFont, XBrushes.Black, xPoint, yPoint);
                    xPoint += colWidths[i];
                }
                yPoint += 13;
            }

            document.Save(sfd.FileName);
            MessageBox.Show(UiText.ExportPdfSuccessMessage(), UiText.ExportReportCategory(), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(UiText.PdfExportFailedPrefix() + ex.Message, UiText.ErrorCategory(), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Uses ref so the caller keeps drawing on the new page. It adds the page through page.Owner,
    /// sets it to landscape to match the first page, makes a fresh XGraphics for it and moves y
    /// back to the top margin.
    /// </summary>
    private static void AddNewPdfPage(ref PdfPage page, ref XGraphics gfx, ref double yPoint, double leftX)
    {
        page = page.Owner.AddPage();
        page.Orientation = PdfSharp.PageOrientation.Landscape;
        gfx = XGraphics.FromPdfPage(page);
        yPoint = leftX;
    }

    /// <summary>
    /// Serves as the grid's row model; its property names are the bind targets for the column
    /// DataPropertyName values. Rows are built only by projection in GenerateMostContactedReport.
    /// </summary>
    private sealed class CallRecord
    {
        public string? BParty { get; set; }
        public int IncomingCall { get; set; }
        public int OutgoingCall { get; set; }
        public int IncomingSms { get; set; }
        public int OutgoingSms { get; set; }
        public int GrandTotal { get; set; }
    }
}
