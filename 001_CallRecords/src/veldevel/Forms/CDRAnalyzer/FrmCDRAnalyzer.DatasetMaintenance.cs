/*
 * Part of the analyzer form's code that reloads the imported record sets, pages call records,
 * exports sets and runs long maintenance jobs. Heavy work such as loading sets, reprocessing and
 * compaction runs through Task.Run, while message boxes, combos, tree nodes and the status label
 * are updated on the calling thread after each await. The isLoading2 flag is raised around
 * programmatic changes to the tree, checkbox and combos. Reprocessing and compaction both ask for
 * confirmation with No as the default button, show a wait cursor and restore it in a finally
 * block.
 */
using CallAnalysis;
using CallRecords;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CallRecord = CallAnalysis.CallRecord;
using CallRecord2 = CallRecords.CallRecord2;

namespace veldevel.Forms.CDRAnalyzer
{
    public partial class FrmCDRAnalyzer
    {
        /// <summary>Consulta paginada de llamadas entre dos números del análisis actual.</summary>
        private sealed partial class CallerRecordQuery
        {
            /// <summary>
            /// Fills the caller and callee slots of QueryCalls, leaving the single-number slot and
            /// the last three filters null, with offset and limit paging through the current
            /// analysis id and filter.
            /// </summary>
            internal List<CallRecord2> QueryRecordsPage(int offset, int limit)
            {
                return Owner.datasetStore.QueryCalls(Owner.AnalysisFirId, Owner.analysisFilter, null, CallerNumber, CalleeNumber, null, null, null, offset, limit);
            }
        }

        /// <summary>Consulta paginada de llamadas del número de la fila seleccionada.</summary>
        private sealed class RowRecordQuery
        {
            /// <summary>
            /// Supplies the store, analysis id and filter the query reads; it and SelectedRow must
            /// be set before QueryRecordsForRow is called.
            /// </summary>
            public FrmCDRAnalyzer Owner;
            public DataGridViewRow SelectedRow;

            internal List<CallRecord2> QueryRecordsForRow(int offset, int limit)
            {
                // The number comes from the cell keyed by the faq() column name; a null cell value
                // gives a null number, which is passed on as it is.
                string number = SelectedRow.Cells[App.UiText.faq()].Value?.ToString();
                return Owner.datasetStore.QueryCalls(Owner.AnalysisFirId, Owner.analysisFilter, number, null, null, null, null, null, offset, limit);
            }
        }

        /// <summary>Filtro por fechas y celdas seleccionadas.</summary>
        private sealed class DateFilterState
        {
            /// <summary>
            /// Both sets must be assigned before either IsSelected overload is used.
            /// </summary>
            public HashSet<DateTime> SelectedDates;
            public HashSet<string> SelectedCellIds;

            internal bool IsSelected(CallRecord record)
            {
                // Only the date part is compared, so a record at 14:30 matches a set entry for the
                // same day at midnight.
                return SelectedDates.Contains(record.DateTime.Date);
            }

            internal bool IsSelected(CellSummary cell)
            {
                // A null CellId is replaced by the dtb() value before the lookup.
                return SelectedCellIds.Contains(cell.CellId ?? App.UiText.dtb());
            }
        }

        /// <summary>Recarga los datasets y el árbol; con <paramref name="skipClear"/> limpia búsqueda y combos antes de recargar.</summary>
        private async Task ReloadAsync(bool skipClear)
        {
            // Does nothing when the tree control is not there.
            if (cellTree == null) return;

            // When skipClear is false the method only resets the tree and checkbox and refreshes,
            // without reloading the sets.
            if (!skipClear)
            {
                // The previous flag value is saved and restored rather than forced to false, so an
                // outer load already in progress stays marked.
                bool wasLoading = isLoading2;
                isLoading2 = true;
                foreach (TreeNode node in cellTree.Nodes)
                {
                    SetNodeState(node, 0);
                    foreach (TreeNode child in node.Nodes)
                        SetNodeState(child, 0);
                }
                favoriteOnlyCheck.CheckState = CheckState.Unchecked;
                isLoading2 = wasLoading;
                UpdateRecordCountLabel();
                SyncDatePickerFromData();
                await LoadMobileNumbersAsync();
                OnResultChanged(this, EventArgs.Empty);
                return;
            }

            if (keywordTextBox != null && !string.IsNullOrWhiteSpace(keywordTextBox.Text))
                keywordTextBox.Text = App.UiText.dtb();

            // Index 0 is selected under isLoading2; the finally block sets the flag to false even
            // if the assignment throws.
            if (ownerCombo != null && ownerCombo.Items.Count > 0 && ownerCombo.SelectedIndex != 0)
            {
                isLoading2 = true;
                try { ownerCombo.SelectedIndex = 0; }
                finally { isLoading2 = false; }
            }

            if (datasetComboBox != null && datasetComboBox.Items.Count > 0 && datasetComboBox.SelectedIndex != 0)
            {
                isLoading2 = true;
                try { datasetComboBox.SelectedIndex = 0; }
                finally { isLoading2 = false; }
            }

            List<DatasetInfo> datasets;
            try
            {
                // Sets are loaded off the UI thread; any failure is shown as a warning and the
                // select-all check is cleared.
                datasets = await Task.Run(() => LoadDatasets());
            }
            catch (Exception ex)
            {
                MessageBox.Show(App.UiText.hzl() + ex.Message, App.UiText.hzm(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                ClearSelectAllCheck();
                return;
            }

            // A null result is treated as empty, so it leads to the no-data message.
            if (datasets == null) datasets = new List<DatasetInfo>();

            if (datasets.Count == 0)
            {
                MessageBox.Show(App.UiText.hzn(), App.UiText.hzm(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                ClearSelectAllCheck();
                return;
            }

            // Large loads need confirmation: 750 sets prompts, 499 does not; declining leaves the
            // previous records untouched.
            if (datasets.Count >= 500)
            {
                string question = App.UiText.hzo() + datasets.Count.ToString(App.UiText.eij()) + App.UiText.hzp() + App.UiText.hzq();
                if (MessageBox.Show(question, App.UiText.gjq(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    ClearSelectAllCheck();
                    return;
                }
            }

            // The loaded list replaces records before the combos and tree are rebuilt from it; the
            // id set drops duplicate dataset ids.
            records = datasets;
            PopulateOwnerCombo(datasets, null);
            PopulateDatasetCombo(datasets, null);
            var ids = new HashSet<int>(datasets.Select(DelegateCache.Shared.DatasetIdOf));
            RebuildTree(ids);

            bool previous = isLoading2;
            isLoading2 = true;
            // Unlike the reset path, a successful reload leaves the favorite-only box checked.
            favoriteOnlyCheck.CheckState = CheckState.Checked;
            isLoading2 = previous;
            UpdateRecordCountLabel();
            SyncDatePickerFromData();
            await LoadMobileNumbersAsync();
            OnResultChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Async void event handler: exceptions that escape LoadDataAsync2 are not caught here.
        /// </summary>
        private async void OnLoadClick(object sender, EventArgs e)
        {
            await LoadDataAsync2();
        }

        private async void OnPrintClick(object sender, EventArgs e)
        {
            await PrintAsync();
        }

        /// <summary>Exporta los datasets marcados o, si no hay ninguno, el seleccionado.</summary>
        private async void OnExportSelectedClick(object sender, EventArgs e)
        {
            // Checked sets win; the combo's current set is used only when nothing is checked, and
            // the notice is shown only when both are empty.
            List<DatasetInfo> selected = GetSelectedRecords(true);
            if (selected.Count == 0)
            {
                DatasetInfo current = GetSelectedDataset();
                if (current != null)
                    selected = new List<DatasetInfo> { current };
            }
            if (selected.Count == 0)
            {
                MessageBox.Show(App.UiText.hzr(), App.UiText.goy(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            await HandleExportBatch(selected);
        }

        /// <summary>Reprocesa los registros guardados mostrando el progreso en la barra de estado.</summary>
        private async Task ReprocessAllDatasetsAsync()
        {
            // Button2 is the default, so pressing Enter cancels.
            if (MessageBox.Show(App.UiText.hzs(), App.UiText.gdg(), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            UseWaitCursor = true;
            Cursor = Cursors.WaitCursor;
            if (statusLabel2 != null) statusLabel2.Text = App.UiText.hzt();
            try
            {
                var context = new ImportProgressContext();
                context.Owner = this;
                // The Progress instance is created on the UI thread, so ShowStatus reports from
                // the background import are posted back to it.
                context.Progress = new Progress<(int, int, string)>(ShowStatus);
                // The background run returns the number of records processed, which is used in
                // both the message and the status label.
                int count = await Task.Run(() => context.RunImportWithProgress());
                MessageBox.Show(App.UiText.hzu() + count.ToString(App.UiText.eij()) + App.UiText.hzv(), App.UiText.gdg(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (statusLabel2 != null)
                    statusLabel2.Text = App.UiText.hzw() + count.ToString(App.UiText.eij()) + App.UiText.hzx();
            }
            catch (Exception ex)
            {
                MessageBox.Show(App.UiText.hzy() + ex.Message, App.UiText.hzz(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                if (statusLabel2 != null) statusLabel2.Text = App.UiText.iaa();
            }
            finally
            {
                // Runs on success and on failure, so the wait cursor is never left on.
                UseWaitCursor = false;
                Cursor = Cursors.Default;
            }
        }

        /// <summary>Compacta la base de datos local e informa el espacio liberado.</summary>
        private async Task CompactDatabaseAsync()
        {
            // The confirmation includes the database path so the user sees which file will be
            // compacted.
            if (MessageBox.Show(App.UiText.iab() + AppEnvironment.CdrDatabasePath, App.UiText.iac(), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            UseWaitCursor = true;
            Cursor = Cursors.WaitCursor;
            if (statusLabel2 != null) statusLabel2.Text = App.UiText.iad();
            try
            {
                // The report carries journal mode, freelist page counts and main, WAL and total
                // byte sizes before and after.
                DatabaseCompactionReport report = await Task.Run(() => GetDatasetInfo());
                // Freed space is clamped at zero: before 10,485,760 and after 8,388,608 gives
                // 2,097,152 bytes, while a file that grew shows 0.
                string message = string.Concat(new string[]
                {
                    App.UiText.iae(),
                    report.JournalModeBefore,
                    App.UiText.fim(),
                    App.UiText.iaf() + report.FreelistPagesBefore.ToString(App.UiText.eij()) + App.UiText.fim(),
                    App.UiText.iag() + report.FreelistPagesAfter.ToString(App.UiText.eij()) + App.UiText.dsi(),
                    App.UiText.iah() + FormatMegabytes(report.BytesBeforeMain) + App.UiText.fts() + FormatMegabytes(report.BytesAfterMain) + App.UiText.fim(),
                    App.UiText.iai() + FormatMegabytes(report.BytesBeforeWal) + App.UiText.fts() + FormatMegabytes(report.BytesAfterWal) + App.UiText.fim(),
                    App.UiText.iaj() + FormatMegabytes(report.BytesBeforeTotal) + App.UiText.fts() + FormatMegabytes(report.BytesAfterTotal) + App.UiText.fim(),
                    App.UiText.iak(),
                    FormatMegabytes(Math.Max(0L, report.BytesBeforeTotal - report.BytesAfterTotal)),
                });
                // The extra note is added only when there were no free pages and the total shrank
                // by at most 4096 bytes, e.g. 1,000,000 to 997,000; with 3 free pages it is
                // skipped.
                if (report.FreelistPagesBefore == 0L && report.BytesBeforeTotal <= report.BytesAfterTotal + 4096L)
                    message += App.UiText.ial();
                MessageBox.Show(message, App.UiText.iac(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (statusLabel2 != null)
                    statusLabel2.Text = App.UiText.iam() + FormatMegabytes(report.BytesBeforeTotal) + App.UiText.fts() + FormatMegabytes(report.BytesAfterTotal) + App.UiText.efo();
            }
            catch (Exception ex)
            {
                MessageBox.Show(App.UiText.ian() + ex.Message + App.UiText.iao(), App.UiText.iap(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                if (statusLabel2 != null) statusLabel2.Text = App.UiText.iaq();
            }
            finally
            {
                UseWaitCursor = false;
                Cursor = Cursors.Default;
            }
        }

        private async Task ProcessDatasetAsync(DatasetInfo dataset)
        {
            // A null set is ignored; otherwise the single set goes through the same batch export
            // as a selection.
            if (dataset == null) return;
            await HandleExportBatch(new List<DatasetInfo> { dataset });
        }
    }
}
