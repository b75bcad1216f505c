/*
 * Docked panel that shows a hint banner, a summary line, two read-only grids in a horizontal
 * split, and an export button that only raises ExportRequested. ShowResult fills everything from a
 * findings object. Null resets the panel to a placeholder and disables export. Otherwise each grid
 * is bound to projected anonymous rows, and export is enabled when either list has rows.
 * ApplyWorkspaceSplit rebalances the split to about half after results load, when the handle is
 * created, and on every resize.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using UiText = App.UiText;

namespace CallAnalysis;

/// <summary>
/// Read-only multi-file summary and comparison grids.
/// </summary>
public class SummaryPanel : Panel
{
    private readonly Label hintLabel;
    private readonly Label summaryLabel;
    private readonly DataGridView datasetGrid;
    private readonly DataGridView comparisonGrid;
    private readonly Button exportButton;
    private SplitContainer mainSplit;

    /// <summary>
    /// Raised only by the export button's click; the panel does no exporting itself.
    /// </summary>
    public event EventHandler ExportRequested;

    public SummaryPanel()
    {
        Dock = DockStyle.Fill;
        Padding = new Padding(8);

        hintLabel = new Label
        {
            Dock = DockStyle.Top,
            Height = 48,
            ForeColor = Color.FromArgb(120, 80, 0),
            BackColor = Color.FromArgb(255, 248, 225),
            Font = new Font(UiText.PreferredUiFontFamily(), 8.5f),
            Padding = new Padding(8, 6, 8, 6),
            Text = UiText.RecommendationsFallback()
        };
        summaryLabel = new Label
        {
            Dock = DockStyle.Top,
            Height = 24,
            Font = new Font(UiText.PreferredUiFontFamily(), 9f, FontStyle.Bold),
            Text = UiText.ComparisonWorkspaceHint()
        };
        exportButton = new Button
        {
            Text = UiText.ExportComparisonWorkspace(),
            Dock = DockStyle.Bottom,
            Height = 36,
            Enabled = false
        };
        exportButton.Click += (_, _) => ExportRequested?.Invoke(this, EventArgs.Empty);

        mainSplit = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            Panel1MinSize = 80,
            Panel2MinSize = 80
        };
        datasetGrid = CreateGrid();
        comparisonGrid = CreateGrid();

        mainSplit.Panel1.Controls.Add(WrapPanelGrid(UiText.DatasetOverviewSummary(), datasetGrid));
        mainSplit.Panel2.Controls.Add(WrapPanelGrid(UiText.ComparisonTableSummary(), comparisonGrid));

        // The add order decides docking: the last-added control is docked first. So hintLabel sits
        // topmost, summaryLabel goes below it, the button goes to the bottom, and mainSplit fills
        // what remains.
        Controls.Add(mainSplit);
        Controls.Add(exportButton);
        Controls.Add(summaryLabel);
        Controls.Add(hintLabel);
        HandleCreated += SummaryPanel_HandleCreated;
        SizeChanged += SummaryPanel_SizeChanged;
    }

    /// <summary>
    /// Does nothing until the split has a live handle and at least 200 px of client height, so
    /// early layout passes leave the default distance alone.
    /// </summary>
    private void ApplyWorkspaceSplit()
    {
        if (mainSplit == null || mainSplit.IsDisposed || !mainSplit.IsHandleCreated)
        {
            return;
        }

        try
        {
            int usable = mainSplit.ClientSize.Height;
            if (usable < 200)
            {
                return;
            }

            // The target is half the height, limited so Panel2 keeps its minimum and Panel1 is
            // never below its own; with 500 px and a 4 px splitter, min(250, 416) = 250 and
            // max(80, 250) = 250.
            int desired = Math.Max(mainSplit.Panel1MinSize, Math.Min(usable / 2, usable - mainSplit.Panel2MinSize - mainSplit.SplitterWidth));
            // Moves the splitter only when it is off by more than 8 px, so small resizes do not
            // keep nudging it.
            if (desired > 0 && Math.Abs(mainSplit.SplitterDistance - desired) > 8)
            {
                // If this assignment throws InvalidOperationException or
                // ArgumentOutOfRangeException during layout, the exception is caught and the
                // current distance is kept.
                mainSplit.SplitterDistance = desired;
            }
        }
        catch (InvalidOperationException)
        {
        }
        catch (ArgumentOutOfRangeException)
        {
        }
    }

    /// <param name="dataset">Findings to show; null shows a placeholder message.</param>
    public void ShowResult(CrossDatasetFindings dataset, int successfulFileCount)
    {
        if (dataset == null)
        {
            // Fewer than two successful files shows the workspace hint, otherwise the no-results
            // text; the hint banner keeps its previous text.
            summaryLabel.Text = successfulFileCount < 2 ? UiText.ComparisonWorkspaceHint() : UiText.ComparisonNoResultsFallback();
            datasetGrid.DataSource = null;
            comparisonGrid.DataSource = null;
            exportButton.Enabled = false;
            return;
        }

        List<DatasetSummary> perDataset = dataset.PerDatasetSummaries ?? new List<DatasetSummary>();
        List<ComparisonRow> comparisons = dataset.ComparisonTable ?? new List<ComparisonRow>();

        // Prefers the number of summaries; with none, it falls back to the successful file count,
        // clamped at 0.
        int displayCount = perDataset.Count > 0 ? perDataset.Count : Math.Max(successfulFileCount, 0);
        summaryLabel.Text = $"{displayCount} {UiText.DataSourceWord()} · {comparisons.Count} {UiText.MultiCdrComparisonGridTitle()}";
        hintLabel.Text = dataset.InterpretationWarning ?? UiText.RecommendationsFallback();

        datasetGrid.AutoGenerateColumns = true;
        datasetGrid.DataSource = null;
        // The anonymous property names become the column headers, and a missing FirNo shows the
        // not-available text.
        datasetGrid.DataSource = perDataset.Select(s => new
        {
            FirNo = s.FirNo ?? UiText.NotAvailableShort(),
            Cdr = s.CdrName,
            Number = s.MobileNumber,
            Profile = s.ProfileName,
            Records = s.RecordCount,
            Contacts = s.ContactCount,
            IMEIs = s.ImeiCount,
            CellSites = s.CellSiteCount
        }).ToList();

        comparisonGrid.AutoGenerateColumns = true;
        comparisonGrid.DataSource = null;
        // With no comparison rows the grid is unbound and shows no columns.
        comparisonGrid.DataSource = comparisons.Count > 0
            ? comparisons.Select(c => new
            {
                Type = c.FindingType,
                Subject = c.SubjectA,
                With = c.SubjectB,
                Evidence = c.Evidence
            }).ToList()
            : null;

        exportButton.Enabled = perDataset.Count > 0 || comparisons.Count > 0;
        ConfigureGrid(datasetGrid);
        ConfigureGrid(comparisonGrid);
        ApplyWorkspaceSplit();
    }

    /// <summary>
    /// Every grid shares these read-only, full-row-select and fill-width settings.
    /// </summary>
    private static DataGridView CreateGrid()
    {
        return new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            RowHeadersVisible = false,
            AutoGenerateColumns = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            ScrollBars = ScrollBars.Both,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = 28
        };
    }

    private static Panel WrapPanelGrid(string title, Control grid)
    {
        Panel panel = new Panel { Dock = DockStyle.Fill };
        Label lbl = new Label
        {
            Text = title,
            Dock = DockStyle.Top,
            Height = 22,
            Font = new Font(UiText.PreferredUiFontFamily(), 9f, FontStyle.Bold)
        };
        // The grid is added before the label, so the label docks to the top first and the grid
        // fills the space below it.
        panel.Controls.Add(grid);
        panel.Controls.Add(lbl);
        return panel;
    }

    private static void ConfigureGrid(DataGridView grid)
    {
        if (grid == null)
        {
            return;
        }

        grid.BackgroundColor = Color.White;
        if (grid.ColumnHeadersDefaultCellStyle.Font?.Bold != true)
        {
            grid.ColumnHeadersDefaultCellStyle.Font = new Font(UiText.PreferredUiFontFamily(), 9f, FontStyle.Bold);
        }
        grid.ColumnHeadersVisible = true;
        foreach (DataGridViewColumn column in grid.Columns)
        {
            column.SortMode = DataGridViewColumnSortMode.Automatic;
        }
    }

    private void SummaryPanel_HandleCreated(object sender, EventArgs e)
    {
        ApplyWorkspaceSplit();
    }

    private void SummaryPanel_SizeChanged(object sender, EventArgs e)
    {
        ApplyWorkspaceSplit();
    }
}
