/*
 * Two button handlers export the current case: one writes a PDF analysis report and offers to open
 * it, the other writes the filtered records to CSV. Both first check form state, then take a path
 * from a save dialog, call reportExporter, and log that path through datasetStore.WriteAuditLog. The
 * dialog is disposed in a finally block on every path.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using App;

namespace veldevel.Forms.CDRAnalyzer;

public partial class FrmCDRAnalyzer : Form 
{
    private void ExportFullReport(object sender, EventArgs e)
    {
        // When ValidateState fails it supplies the message shown to the user, and nothing is
        // exported.
        if (!ValidateState(out var message))
        {
            MessageBox.Show(message, UiText.gqp(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            return;
        }
        SaveFileDialog saveFileDialog = new SaveFileDialog();
        saveFileDialog.Filter = UiText.grg();
        // The yyyyMMdd_HHmmss stamp makes each default name unique to the second, so repeated
        // exports of the same case do not suggest the same file.
        saveFileDialog.FileName = $"{UiText.gqq()}{fallbackFirId}{UiText.erv()}{DateTime.Now:yyyyMMdd_HHmmss}{UiText.gqz()}";
        try
        {
            if (saveFileDialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            try
            {
                // Any exception from writing, logging or opening lands in the catch below, so a
                // failed write skips both lastExportPath and the audit entry.
                reportExporter.WriteAnalysisPdf(saveFileDialog.FileName, analysisFilter, currentResult, summary, alertSettings);
                lastExportPath = saveFileDialog.FileName;
                datasetStore.WriteAuditLog(fallbackFirId, UiText.grh(), saveFileDialog.FileName);
                if (MessageBox.Show(UiText.gri(), UiText.gqv(), MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
                {
                    // UseShellExecute hands the path to the Windows shell, which opens the file in
                    // its associated viewer rather than trying to run it as a program.
                    ProcessStartInfo startInfo = new ProcessStartInfo(saveFileDialog.FileName)
                    {
                        UseShellExecute = true
                    };
                    Process.Start(startInfo);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(UiText.grj() + ex.Message, UiText.duo(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }
        finally
        {
            // Cancelling returns inside the try, so this disposal still runs.
            if (saveFileDialog != null)
            {
                saveFileDialog.Dispose();
            }
        }
    }

    private void ExportCompactReport(object sender, EventArgs e)
    {
        if (!ValidateState(out var message))
        {
            MessageBox.Show(message, UiText.gqp(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            return;
        }
        SaveFileDialog saveFileDialog = new SaveFileDialog();
        saveFileDialog.Filter = UiText.grk();
        saveFileDialog.FileName = $"{UiText.grl()}{fallbackFirId}{UiText.grm()}";
        try
        {
            if (saveFileDialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            try
            {
                // Records are read from datasetStore, chosen by AnalysisFirId and analysisFilter.
                reportExporter.WriteRecordsCsv(saveFileDialog.FileName, datasetStore, AnalysisFirId, analysisFilter);
                datasetStore.WriteAuditLog(fallbackFirId, UiText.grn(), saveFileDialog.FileName);
                MessageBox.Show(UiText.gro(), UiText.dtw(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception ex)
            {
                MessageBox.Show(UiText.grj() + ex.Message, UiText.duo(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }
        finally
        {
            if (saveFileDialog != null)
            {
                saveFileDialog.Dispose();
            }
        }
    }

    /// <summary>
    /// Components are released only on explicit disposal (disposing true); the base Form then cleans up in
    /// either case.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }
}
