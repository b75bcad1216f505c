/*
 * Lists one row per contact from a query the caller supplies. The rows are filtered by a trimmed
 * number search, and by From and To dates only while their checkboxes are ticked. Checkbox and
 * date-picker changes query at once, while search typing goes through a 400 ms Windows Forms timer
 * whose tick takes the same path. Every query ends in RunQueryAsync, which builds the filter on
 * the UI thread, runs the supplier on the thread pool, cancels the query before it and drops stale
 * results. The suppressEvents flag and currentParameters gate the handlers, so programmatic resets
 * and a cleared panel do not query.
 */
using System.Data;
using App;
using CallRecords;

namespace CallAnalysis;

/// <summary>
/// Contacts panel with free-text contact-number search, optional From/To date
/// filters (off by default), a status label, and a sortable DataGridView.
/// Shows one row per contact.
///
/// Threads a <see cref="RecordFilter"/> into the supplied query delegate and
/// debounces keystrokes so the underlying query doesn't run on every change.
/// </summary>
public class ContactsView : Panel
{
    private readonly Label statusLabel;
    private readonly Label emptyLabel;
    private readonly TextBox searchBox;
    private readonly DateTimePicker fromPicker;
    private readonly DateTimePicker toPicker;
    private readonly CheckBox fromCheckBox;
    private readonly CheckBox toCheckBox;
    private readonly Button applyButton;
    private readonly DataGridView grid;

    /// <summary>
    /// This is a Windows Forms timer, so its Tick fires on the UI thread and OnDebounceTick can
    /// read the filter controls directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer debounceTimer;

    /// <summary>
    /// Invoked inside Task.Run, so it runs on a thread-pool thread; a null result is treated as an
    /// empty list.
    /// </summary>
    private Func<RecordFilter, List<ContactSummary2>>? querySupplier;
    private AnalysisParameters? currentParameters;
    /// <summary>
    /// Holds the token source of the latest query only; each new query cancels it before replacing
    /// it, so an older query's results are discarded.
    /// </summary>
    private CancellationTokenSource? queryCts;
    private bool suppressEvents; // set during programmatic resets so we don't fire a query

    public ContactsView()
    {
        Dock = DockStyle.Fill;
        Padding = new Padding(4);

        // Top row: result-count + derived badges.
        statusLabel = new Label
        {
            Text = UiText.het(),
            Dock = DockStyle.Top,
            Height = 24,
            Font = new Font(UiText.dso(), 9f),
            ForeColor = Color.FromArgb(60, 60, 60),
        };

        // Filter strip: search box, From/To date pickers with their enable
        // checkboxes, apply button.
        var filterStrip = new Panel { Dock = DockStyle.Top, Height = 36 };
        searchBox = new TextBox { Location = new Point(0, 6), Width = 240 };
        searchBox.TextChanged += OnSearchTextChanged;
        fromCheckBox = new CheckBox { Text = UiText.ffi(), Location = new Point(252, 8), AutoSize = true };
        fromCheckBox.CheckedChanged += OnFromCheckedChanged;
        fromPicker = new DateTimePicker { Location = new Point(308, 5), Width = 145, Format = DateTimePickerFormat.Custom, CustomFormat = UiText.eit(), ShowUpDown = true };
        fromPicker.ValueChanged += OnFromValueChanged;
        toCheckBox = new CheckBox { Text = UiText.ffk(), Location = new Point(482, 8), AutoSize = true };
        toCheckBox.CheckedChanged += OnToCheckedChanged;
        toPicker = new DateTimePicker { Location = new Point(520, 5), Width = 145, Format = DateTimePickerFormat.Custom, CustomFormat = UiText.eit(), ShowUpDown = true };
        toPicker.ValueChanged += OnToValueChanged;
        applyButton = new Button { Text = UiText.heu(), Location = new Point(675, 4), Size = new Size(110, 28) };
        applyButton.Click += OnApplyClick;
        filterStrip.Controls.AddRange(new Control[] { searchBox, fromCheckBox, fromPicker, toCheckBox, toPicker, applyButton });

        // 400 ms debounce so a fast-typing operator doesn't trigger one
        // query per keystroke.
        debounceTimer = new System.Windows.Forms.Timer { Interval = 400 };
        debounceTimer.Tick += OnDebounceTick;

        emptyLabel = new Label
        {
            Text = UiText.hdh(),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font(UiText.dso(), 10f),
            ForeColor = Color.Gray,
            Visible = false,
        };

        grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            BackgroundColor = SystemColors.Control,
            BorderStyle = BorderStyle.None,
            CellBorderStyle = DataGridViewCellBorderStyle.Single,
            GridColor = Color.FromArgb(220, 220, 220),
            EnableHeadersVisualStyles = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            ScrollBars = ScrollBars.Both,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = 44,
        };
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(240, 240, 240);
        grid.ColumnHeadersDefaultCellStyle.Font = new Font(UiText.dso(), 8.5f, FontStyle.Bold);
        grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
        grid.DefaultCellStyle.Font = new Font(UiText.fdg(), 9.5f);
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(220, 230, 241);
        grid.DefaultCellStyle.SelectionForeColor = Color.Black;

        // Docking is laid out starting from the last-added control, so statusLabel takes the top
        // edge and filterStrip docks under it. Grid and emptyLabel fill the rest, and only one of
        // those two is visible at a time.
        Controls.Add(grid);
        Controls.Add(emptyLabel);
        Controls.Add(filterStrip);
        Controls.Add(statusLabel);
    }

    /// <summary>Exposes the contacts grid.</summary>
    public DataGridView ContactsGrid => grid;

    /// <summary>Raised when a contact row is double-clicked; the arg
    /// carries that contact's number.</summary>
    public event EventHandler<ContactSummary2>? ContactDoubleClicked;

    /// <summary>Set the supplier of an open case's <see cref="ContactSummary2"/> rows.</summary>
    public void SetQuerySupplier(Func<RecordFilter, List<ContactSummary2>>? supplier) => querySupplier = supplier;

    /// <summary>Point the panel at an open case's analysis parameters and run the query.</summary>
    public void SetAnalysis(AnalysisParameters? parameters)
    {
        currentParameters = parameters;
        // ResetFilters raises control events while suppressEvents is true, so the only query here
        // is the explicit one after it; that call is not awaited, and RunQueryAsync catches its
        // own errors.
        ResetFilters(parameters);

        // Re-run the query when the open case changes.
        RunQueryAsync();
    }

    public void Clear()
    {
        currentParameters = null;
        // Cancelling the in-flight query stops its results from refilling the grid after it is
        // cleared; with currentParameters null, later filter changes and RunQueryAsync return
        // early.
        queryCts?.Cancel();
        grid.DataSource = null;
        statusLabel.Text = UiText.het();
        emptyLabel.Visible = false;
        grid.Visible = true;

        // Only the search text and date toggles are reset, with events suppressed; the picker
        // values are left as they are.
        suppressEvents = true;
        searchBox.Text = UiText.dtb();
        fromCheckBox.Checked = false;
        toCheckBox.Checked = false;
        suppressEvents = false;
    }

    public RecordFilter CurrentFilter() => BuildFilter();

    public void GetEffectiveRange(out DateTime? from, out DateTime? to)
    {
        // The analysis parameters and the panel's current filter go to
        // FilterSqlBuilder.ResolveEffectiveRange, and its last out value is discarded.
        FilterSqlBuilder.ResolveEffectiveRange(currentParameters, BuildFilter(), out from, out to, out _);
    }

    private void ResetFilters(AnalysisParameters? parameters)
    {
        // Setting Text, Checked and Value below raises their change events; suppressEvents makes
        // OnFilterChanged ignore them.
        suppressEvents = true;
        searchBox.Text = UiText.dtb();
        fromCheckBox.Checked = false;
        toCheckBox.Checked = false;
        // For a case limited to a date range, each picker starts at its StartDate or EndDate when
        // present. Otherwise they default to one month before today through the end of today.
        if (parameters != null && !parameters.IsFullAnalysis)
        {
            if (parameters.StartDate.HasValue)
                fromPicker.Value = parameters.StartDate.Value;
            if (parameters.EndDate.HasValue)
                toPicker.Value = parameters.EndDate.Value;
        }
        else
        {
            fromPicker.Value = DateTime.Today.AddMonths(-1);
            // For example, today at midnight plus one day minus one second gives 23:59:59 today,
            // so the To picker covers the whole current day.
            toPicker.Value = DateTime.Today.AddDays(1).AddSeconds(-1);
        }

        suppressEvents = false;
    }

    /// <summary>Resets the search and date toggles, then re-runs the query.</summary>
    private void ResetFiltersAndQuery()
    {
        // Unlike ResetFilters, the picker values stay as they are; they have no effect anyway
        // while their checkboxes are cleared.
        suppressEvents = true;
        searchBox.Text = UiText.dtb();
        fromCheckBox.Checked = false;
        toCheckBox.Checked = false;
        suppressEvents = false;
        RunQueryAsync();
    }

    private RecordFilter BuildFilter()
    {
        var filter = new RecordFilter();
        // Whitespace-only text adds no search, and other text is trimmed, so "  0300 " searches
        // for "0300".
        if (!string.IsNullOrWhiteSpace(searchBox.Text))
        {
            filter.ContactSearch = searchBox.Text.Trim();
        }

        // A picker's value is used only while its checkbox is ticked, so with both boxes clear the
        // filter carries no date bounds.
        if (fromCheckBox.Checked)
        {
            filter.RecordFrom = fromPicker.Value;
        }

        if (toCheckBox.Checked)
        {
            filter.RecordTo = toPicker.Value;
        }

        return filter;
    }

    private void OnFilterChanged()
    {
        // Ignores changes made during programmatic resets, and any change while no case is open.
        if (suppressEvents || currentParameters == null)
        {
            return;
        }

        RunQueryAsync();
    }

    private async Task RunQueryAsync()
    {
        if (querySupplier == null || currentParameters == null)
        {
            return;
        }

        // Cancelling the previous query before starting this one makes its result get thrown away
        // when it finishes.
        queryCts?.Cancel();
        queryCts = new CancellationTokenSource();
        var ct = queryCts.Token;
        // The filter is read from the controls here, on the UI thread, because the thread-pool
        // lambda below must not touch controls.
        var capturedFilter = BuildFilter();
        try
        {
            UseWaitCursor = true;
            // Task.Run given an already-cancelled token throws OperationCanceledException without
            // running the lambda. The lambda checks again in case cancellation came before it
            // started.
            var rows = await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                return querySupplier!(capturedFilter) ?? new List<ContactSummary2>();
            }, ct);
            // After the await the method resumes on the UI thread. A query superseded, or a panel
            // disposed while it ran, leaves the grid untouched.
            if (ct.IsCancellationRequested || IsDisposed)
            {
                return;
            }

            ShowResults(rows, capturedFilter);
        }
        catch (OperationCanceledException)
        {
            // User typed again before we finished — discard.
        }
        catch (Exception ex)
        {
            // Any supplier error is shown in the status label after a fixed prefix, and the grid
            // keeps its previous rows.
            statusLabel.Text = UiText.ifp() + ex.Message;
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    private void ShowResults(List<ContactSummary2> rows, RecordFilter filter)
    {
        // Columns must exist with AutoGenerateColumns off before binding, so the grid maps each
        // anonymous property to the column whose DataPropertyName matches it.
        EnsureColumns();
        // Sr numbers the rows from 1 in the order the supplier returned them. The grid's automatic
        // column sorting can later reorder rows, and each keeps its Sr value.
        var dataset = rows
            .Select((c, i) => new
            {
                Sr = i + 1,
                c.ContactNumber,
                Incoming = c.IncomingCount,
                Outgoing = c.OutgoingCount,
                SmsReceived = c.IncomingSmsCount,
                SmsSent = c.OutgoingSmsCount,
                Total = c.GrandTotal,
                CallDuration = c.TotalDurationFormatted,
                AverageCallDuration = c.AverageDurationFormatted,
                First = c.FirstInteractionFormatted,
                Last = c.LastInteractionFormatted,
            })
            .ToList();
        grid.DataSource = ToTable(dataset);

        // Contact count plus the per-event-type totals.
        int totalPeople = rows.Count;
        // Totals are summed over all returned rows: IncomingCount values of 2 and 5 give totalIn
        // 7, and an empty list gives zeros.
        int totalIn = rows.Sum(c => c.IncomingCount);
        int totalOut = rows.Sum(c => c.OutgoingCount);
        int totalSIn = rows.Sum(c => c.IncomingSmsCount);
        int totalSOut = rows.Sum(c => c.OutgoingSmsCount);
        int totalEvent = rows.Sum(c => c.GrandTotal);

        // The scope text and the empty-label text both depend on filter.HasFilters, that is, on
        // whether the filter has search or date criteria.
        string scope = filter.HasFilters ? UiText.gmd() : UiText.dtb();
        string numberFormat = UiText.eij();
        statusLabel.Text = $"{UiText.hev()}{totalPeople.ToString(numberFormat)}{scope}{UiText.hew()}{totalIn.ToString(numberFormat)}{UiText.hex()}{totalOut.ToString(numberFormat)}{UiText.gkf()}{UiText.fmy()}{totalSIn.ToString(numberFormat)}{UiText.hey()}{totalSOut.ToString(numberFormat)}{UiText.hez()}{totalEvent.ToString(numberFormat)}";
        // With no rows the grid is hidden and the empty label shown in its place, both filling the
        // same area.
        bool empty = dataset.Count == 0;
        emptyLabel.Visible = empty;
        grid.Visible = !empty;
        emptyLabel.Text = filter.HasFilters ? UiText.hfb() : UiText.hfa();
    }

    private void EnsureColumns()
    {
        // Columns are created once, on the first result set; later calls return here.
        if (grid.Columns.Count > 0)
        {
            return;
        }

        grid.AutoGenerateColumns = false;

        AddColumn(UiText.glp(), UiText.eqj(), 36);
        AddColumn(UiText.gmw(), UiText.fnf(), 120);
        AddColumn(UiText.eck(), UiText.fiv(), 72);
        AddColumn(UiText.ecl(), UiText.fiw(), 72);
        AddColumn(UiText.ebo(), UiText.fdn(), 68);
        AddColumn(UiText.ebp(), UiText.fdo(), 68);
        AddColumn(UiText.hfc(), UiText.fng(), 70);
        AddColumn(UiText.glt(), UiText.eeb(), 72);
        AddColumn(UiText.hfd(), UiText.hfe(), 64);
        AddColumn(UiText.eco(), UiText.hff(), 165);
        AddColumn(UiText.ecp(), UiText.ghk(), 165);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        grid.CellDoubleClick -= OnGridCellDoubleClick;
        grid.CellDoubleClick += OnGridCellDoubleClick;
    }

    private void OnGridCellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        // A negative RowIndex means the column header was double-clicked, which carries no
        // contact.
        if (e.RowIndex < 0)
            return;
        // Reads the number from the cell in the column named by UiText.gmw(); a missing or empty
        // value raises nothing.
        string? num = grid.Rows[e.RowIndex].Cells[UiText.gmw()]?.Value?.ToString();
        if (string.IsNullOrEmpty(num))
            return;
        // Only ContactNumber is set on the object raised; its counts and times keep their
        // defaults.
        ContactDoubleClicked?.Invoke(this, new ContactSummary2 { ContactNumber = num });
    }

    /// <summary>
    /// Text changes start the timer rather than querying; the query runs when it ticks.
    /// </summary>
    private void OnSearchTextChanged(object? sender, EventArgs e)
        => debounceTimer.Start();

    private void OnFromCheckedChanged(object? sender, EventArgs e)
        => OnFilterChanged();

    private void OnFromValueChanged(object? sender, EventArgs e)
        => OnFilterChanged();

    private void OnToCheckedChanged(object? sender, EventArgs e)
        => OnFilterChanged();

    private void OnToValueChanged(object? sender, EventArgs e)
        => OnFilterChanged();

    /// <summary>
    /// The button clears the search and date toggles and re-queries, so the picker values no longer
    /// filter.
    /// </summary>
    private void OnApplyClick(object? sender, EventArgs e)
        => ResetFiltersAndQuery();

    private void OnDebounceTick(object? sender, EventArgs e)
    {
        // Stopping first makes each tick one-shot; the next keystroke starts the timer again.
        debounceTimer.Stop();
        OnFilterChanged();
    }

    private static DataTable ToTable<T>(List<T> items)
    {
        var table = new DataTable();
        var props = typeof(T).GetProperties();
        foreach (var p in props)
            table.Columns.Add(p.Name, p.PropertyType);
        foreach (var item in items)
            table.Rows.Add(props.Select(p => p.GetValue(item) ?? DBNull.Value).ToArray());
        return table;
    }

    private void AddColumn(string name, string header, int width)
    {
        // Name doubles as DataPropertyName, so each name must match a property of the anonymous
        // rows built in ShowResults for the column to fill. The double-click lookup uses the same
        // name.
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = name,
            DataPropertyName = name,
            HeaderText = header,
            Width = width,
            SortMode = DataGridViewColumnSortMode.Automatic,
        });
    }
}
