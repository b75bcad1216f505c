/*
 * Removes record sets and exports report tabs for the case-analysis form, and loads the open
 * case's details at startup. RemoveDatasetsAsync deduplicates the chosen sets and asks for
 * confirmation, naming any cases that datasetStore reports as affected. After deleting, it writes
 * one audit row per set, refreshes the tree and raises change notices. ExportCurrentTabAsync saves
 * the selected tab on a worker task and offers to open the file. LoadCaseDetails fills the case
 * fields from CaseDetails or from a tuple fallback, then refreshes the tree and date controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CallAnalysis;
using CallRecords;
using UiText = App.UiText;

namespace veldevel.Forms.CDRAnalyzer;

public partial class FrmCDRAnalyzer : Form
{
    private async Task RemoveDatasetsAsync(List<DatasetInfo> datasets)
    {
        if (datasets != null && datasets.Count > 0)
        {
            // Drops null entries and keeps the first entry per DatasetId, so ids [3, 3, 5] become
            // two entries.
            IEnumerable<DatasetInfo> source = from r in datasets
                where r != null
                group r by r.DatasetId into g
                select g.FirstOrDefault();
            datasets = source.ToList();
            // Reached when every entry was null, so no confirmation is shown.
            if (datasets.Count == 0)
            {
                return;
            }
            List<int> datasetIds = datasets.Select((DatasetInfo r) => r.DatasetId).ToList();
            List<string> staleFirNames = new List<string>();
            // The case key is CaseId when positive, otherwise FirId; an entry with CaseId 0 and
            // FirId 12 falls under key 12.
            foreach (IGrouping<int, DatasetInfo> gr in from r in datasets
                group r by (r.CaseId > 0 ? r.CaseId : r.FirId))
            {
                int caseKey = gr.Key;
                // A case is named in the warning only when it has a positive key and
                // AreCaseRecordsIn returns true for it against all the chosen ids.
                if (caseKey <= 0 || !datasetStore.AreCaseRecordsIn(caseKey, datasetIds))
                {
                    continue;
                }
                // The label comes from the group's first set: its FirNo, or the numeric key when
                // FirNo is blank, plus PsName when present.
                DatasetInfo repDr = gr.FirstOrDefault();
                string label = (string.IsNullOrWhiteSpace(repDr.FirNo) ? caseKey.ToString() : repDr.FirNo);
                if (!string.IsNullOrWhiteSpace(repDr.PsName))
                {
                    label = label + UiText.ftp() + repDr.PsName + UiText.efo();
                }
                staleFirNames.Add(label);
            }
            string msg;
            // One set gets a detailed message, falling back to FirId when FirNo is empty; several
            // sets get only their count.
            if (datasets.Count == 1)
            {
                DatasetInfo firInfo = datasets[0];
                string firLabel = (string.IsNullOrEmpty(firInfo.FirNo) ? firInfo.FirId.ToString() : firInfo.FirNo);
                msg = UiText.iar() + (string.IsNullOrWhiteSpace(firInfo.OwnerMobile) ? UiText.eiv() : firInfo.OwnerMobile) + UiText.gpa() + firInfo.CdrName + UiText.gpd() + firLabel + UiText.ias();
            }
            else
            {
                msg = UiText.iat() + datasets.Count + UiText.iau() + UiText.iav();
            }
            if (staleFirNames.Count > 0)
            {
                msg = msg + UiText.iaw() + string.Join(UiText.eqz(), staleFirNames) + UiText.iax();
            }
            else
            {
                msg += UiText.iay();
            }
            // Button2 is the default, so pressing Enter cancels; any answer except Yes leaves
            // everything untouched.
            if (MessageBox.Show(msg, UiText.gdu(), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }
            try
            {
                // Checked before the delete and the tree refresh; the result decides afterwards
                // whether the results view is reset.
                bool includesSelection = datasets.Any(IsInSelection);
                PurgeResult result = datasetStore.DeleteDatasetsByIds(datasets);
                foreach (DatasetInfo item in datasets)
                {
                    int caseId = (item.CaseId > 0 ? item.CaseId : item.FirId);
                    // Uses the same CaseId/FirId key as the grouping, and the audit text picks one
                    // of two suffixes by whether that case is in result.CasesRemoved.
                    datasetStore.WriteAuditLog(caseId, UiText.iaz(), $"{UiText.iba()}{item.DatasetId}{UiText.ibb()}{item.DisplayName}{UiText.ibc()}{((!result.CasesRemoved.Contains(caseId)) ? UiText.dtb() : UiText.ibd())}");
                }
                await ReloadTreeAsync(0);
                // Notifies each affected case key and each removed case once, skipping
                // non-positive keys.
                foreach (int item2 in datasets.Select((DatasetInfo r) => r.CaseId > 0 ? r.CaseId : r.FirId).Concat(result.CasesRemoved).Distinct())
                {
                    if (item2 > 0)
                    {
                        NotifyChanged(item2);
                    }
                }
                if (includesSelection)
                {
                    ResetResults(UiText.ibe());
                }
                // Exactly one deleted set gets a fixed line; any other count, including 0, is
                // shown as a number.
                string line = ((result.DatasetsDeleted != 1) ? (result.DatasetsDeleted + UiText.ibf()) : UiText.ibg());
                string text = line;
                if (result.CasesRemoved.Count > 0)
                {
                    string text2 = text;
                    text = text2 + UiText.fim() + result.CasesRemoved.Count + UiText.ibh();
                }
                MessageBox.Show(text, UiText.gdu(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception ex)
            {
                // Catches failures from every step, including logging, refresh and notification
                // after the delete has already run, and shows them without rethrowing.
                MessageBox.Show(UiText.ibi() + ex.Message, UiText.ibj(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }
    }

    private async Task ExportCurrentTabAsync()
    {
        TabPage selectedTab = mainTabs2.SelectedTab;
        if (selectedTab == null)
        {
            return;
        }
        // A blank tab title falls back to a fixed name; the sanitized form becomes the file-name
        // stem, followed by a timestamp.
        string reportName = (string.IsNullOrWhiteSpace(selectedTab.Text) ? UiText.ibk() : selectedTab.Text);
        string stem = _sanitize_filename(reportName);
        using SaveFileDialog saveDialog = new()
        {
            Filter = UiText.gqs(),
            FileName = $"{UiText.ibl()}{stem}{UiText.erv()}{DateTime.Now.ToString(UiText.ibm())}{UiText.evp()}",
            Title = UiText.ibn() + reportName
        };
        if (saveDialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // The wait cursor and the disabled chart are restored in finally, whether the save
        // succeeds or fails.
        Cursor = Cursors.WaitCursor;
        chartView?.SetButtonsEnabled(false);
        try
        {
            // The save runs on a thread-pool task; control returns to the UI context for the
            // status and prompt.
            await Task.Run(() => ExportTabToWorkbook(selectedTab, saveDialog.FileName));
            statusLabel2.Text = UiText.ibo() + Path.GetFileName(saveDialog.FileName);
            if (MessageBox.Show(this, UiText.ibp() + saveDialog.FileName + UiText.ibq(), UiText.hcu(), MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                try
                {
                    // Shell execution hands the file to its associated program; a failure to open
                    // it is ignored, since the file is already saved.
                    Process.Start(new ProcessStartInfo(saveDialog.FileName)
                    {
                        UseShellExecute = true
                    });
                }
                catch
                {
                }
            }
        }
        catch (Exception ex3)
        {
            MessageBox.Show(this, UiText.ibr() + ex3.Message, UiText.hcu(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
        finally
        {
            Cursor = Cursors.Default;
            chartView?.SetButtonsEnabled(true);
        }
    }

    /// <summary>
    /// Being async void, it cannot pass exceptions to a caller, so the try/catch here is the only
    /// handler.
    /// </summary>
    private async void LoadCaseDetails()
    {
        try
        {
            Text = UiText.hnu();
            statusLabel2.Text = UiText.ibs();
            // Without a positive case id, it clears the header, disables the action button and
            // still loads the tree.
            if (fallbackFirId <= 0)
            {
                SetTextPair(null, null);
                actionButton.Enabled = false;
                statusLabel2.Text = UiText.ibt();
                await ReloadTreeAsync(0);
                return;
            }
            await Task.Run(HasSelectedDataset);
            // A missing case only clears the header and sets a status; loading goes on.
            if (!datasetStore.CaseExists(fallbackFirId))
            {
                SetTextPair(null, null);
                statusLabel2.Text = UiText.ibu();
            }
            CaseDetails fIRInfo = await Task.Run(GetSelectedRecord);
            if (fIRInfo != null)
            {
                currentFirNo = fIRInfo.FirNo;
                defaultPsName = fIRInfo.PsName;
                underSection = fIRInfo.UnderSection ?? UiText.dtb();
                toDate = fIRInfo.FirDated;
                // fromDate is the date part of the incident time, or FirDated when there is none;
                // toDate is always FirDated.
                fromDate = (fIRInfo.IncidentDateTime.HasValue ? fIRInfo.IncidentDateTime.Value.Date : fIRInfo.FirDated);
                // Display order: incident date and time, else FIR date only, else a fixed text.
                incidentDateText = ((!fIRInfo.IncidentDateTime.HasValue) ? (fIRInfo.FirDated.HasValue ? DateFormatter.FormatDateOnly(fIRInfo.FirDated.Value) : UiText.dtb()) : DateFormatter.FormatDateTime(fIRInfo.IncidentDateTime.Value));
                defaultAccName = UiText.dtb();
            }
            else
            {
                (string, string, string, string, DateTime?) caseInfoFallback = await Task.Run(GetSelectedDetails);
                currentFirNo = caseInfoFallback.Item1;
                defaultPsName = caseInfoFallback.Item2;
                underSection = caseInfoFallback.Item3;
                defaultAccName = UiText.dtb();
                incidentDateText = caseInfoFallback.Item4 ?? UiText.dtb();
                fromDate = caseInfoFallback.Item5;
            }
            // The header and date controls update before the tree refresh; the picker sync and
            // count label run after it finishes.
            SetTextPair(currentFirNo, defaultPsName);
            SyncDatePickersToWindow();
            await ReloadTreeAsync(0);
            SyncDatePickerFromData();
            UpdateRecordCountLabel();
            statusLabel2.Text = UiText.ibv();
        }
        catch (Exception ex)
        {
            MessageBox.Show(UiText.ibw() + ex.Message, UiText.duo(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
    }
}
