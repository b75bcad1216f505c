/*
 * Turns call-record analysis results into case reports in four forms: HTML strings, Excel
 * workbooks, PDF files and a paged CSV export. The HTML and PDF builders follow the same sequence.
 * First come the case details from AnalysisParameters, then summary counts, capped lists of
 * contacts, cell sites and IMEIs, data quality, incident results and cross-dataset findings. Each
 * optional section appears only when its source object or list is present and non-empty. Shared
 * private helpers keep the outputs consistent: Clean HTML-encodes text, NormalizeLocation rewrites
 * tower locations the same way everywhere, and WriteExcelRow and WriteTowersSheet lay out
 * worksheet rows. Each public method builds and writes one output on its own, so callers may use
 * them in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using ClosedXML.Excel;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using App;
using CallAnalysis;
using Cdr;

namespace CallRecords
{
    /// <summary>
    /// Holds only the repository passed to the constructor; every export method builds its output
    /// from its own arguments and keeps no state between calls.
    /// </summary>
    public class ReportExporter
    {
        private readonly CdrRepository _db;
        public ReportExporter(CdrRepository db) { _db = db; }

        /// <summary>
        /// Builds a single-number HTML report by appending fixed template fragments and data rows
        /// in document order, so moving any Append changes where that markup lands in the page; adv
        /// is optional and adds an incident-window section only when non-null.
        /// </summary>
        public string BuildCallReportHtml(AnalysisParameters c, NumberSummary s, List<ContactSummary2> topContacts, List<CellSummary> towers, NumberActivityWindow adv = null)
        {
            var sb = new StringBuilder();
            // The head, style and header fragments must come first and in this order, because
            // later fragments assume the markup they open is already in place.
            sb.Append(UiText.tmplHTMLHead);
            sb.Append(UiText.tmplRptCSS);
            sb.Append(UiText.tmplRptCSS2);
            sb.Append(UiText.tmplRptCSS3);
            sb.Append(UiText.tmplRptCSS4);
            sb.Append(UiText.tmplRptCSS5);
            sb.Append(UiText.tmplRptCSS6);
            sb.Append(UiText.tmplRptCSS7);
            sb.Append(UiText.tmplRptCSS8);
            sb.Append(UiText.tmplRptCSS9);
            sb.Append(UiText.tmplRptHeader);
            sb.Append(UiText.tmplRptTop);
            sb.Append(UiText.tmplRptStyleCommon);
            sb.Append(UiText.tmplRptMid1);
            // Case fields are HTML-encoded here and fall back to the dhcNA text when null, so a
            // missing FIR number or station still produces a table row.
            sb.Append($@"    <table>
<tr><th>FIR No</th><td>{System.Net.WebUtility.HtmlEncode(c.FirNo ?? UiText.dhcNA)}</td></tr>
<tr><th>Account</th><td>{System.Net.WebUtility.HtmlEncode(c.AccName ?? UiText.dhcNA)}</td></tr>
<tr><th>Police Station</th><td>{System.Net.WebUtility.HtmlEncode(c.PsName ?? UiText.dhcNA)}</td></tr>");
            // The dataset and mobile-number rows are added only for non-empty lists; a null or
            // empty list leaves the row out instead of showing an empty cell.
            if (c.DatasetNames != null && c.DatasetNames.Count > 0)
                sb.Append($"<tr><th>Dataset Group</th><td>{System.Net.WebUtility.HtmlEncode(string.Join(UiText.ccsSS, c.DatasetNames))}</td></tr>");
            if (c.MobileNumbers != null && c.MobileNumbers.Count > 0)
                sb.Append($"<tr><th>Mobile Number(s)</th><td>{System.Net.WebUtility.HtmlEncode(string.Join(UiText.ccsSS, c.MobileNumbers))}</td></tr>");
            // Each end of the range is formatted on its own, so a query with only a start date
            // shows the start followed by the dhcEMPTY text for the end.
            sb.Append($@"<tr><th>Date Range</th><td>{(c.StartDate.HasValue ? DateFormatter.FormatDateTime(c.StartDate.Value) : UiText.dhcEMPTY)} - {(c.EndDate.HasValue ? DateFormatter.FormatDateTime(c.EndDate.Value) : UiText.dhcEMPTY)}</td></tr>
<tr><th>Incident</th><td>{System.Net.WebUtility.HtmlEncode(c.Incident?.EventName ?? UiText.tmplRptIncNone)}</td></tr>
<tr><th>Generated On</th><td>{DateFormatter.FormatDateTime(DateTime.Now)}</td></tr>
    </table>
");
            sb.Append(UiText.tmplRptMid2);
            sb.Append(UiText.tmplRptSummaryHead);
            sb.Append(UiText.htmlDiv);
            sb.Append(UiText.tmplRptSummaryOpen);
            sb.Append(UiText.tmplRptStatsOpen);
            // Each count uses the frmtN0 format string, so the same number renders identically in
            // every stat box.
            sb.Append($"<div class='stat'><div class='stat-val'>{s.TotalRecords.ToString(UiText.frmtN0)}</div><div class='stat-lbl'>Total Records</div></div>");
            sb.Append($"<div class='stat'><div class='stat-val'>{s.TotalCalls.ToString(UiText.frmtN0)}</div><div class='stat-lbl'>Total Calls</div></div>");
            sb.Append($"<div class='stat'><div class='stat-val'>{s.IncomingCalls.ToString(UiText.frmtN0)}</div><div class='stat-lbl'>Incoming</div></div>");
            sb.Append($"<div class='stat'><div class='stat-val'>{s.OutgoingCalls.ToString(UiText.frmtN0)}</div><div class='stat-lbl'>Outgoing</div></div>");
            sb.Append($"<div class='stat'><div class='stat-val'>{s.IncomingSmsCount.ToString(UiText.frmtN0)}</div><div class='stat-lbl'>Incoming SMS</div></div>");
            sb.Append($"<div class='stat'><div class='stat-val'>{s.OutgoingSmsCount.ToString(UiText.frmtN0)}</div><div class='stat-lbl'>Outgoing SMS</div></div>");
            sb.Append($"<div class='stat'><div class='stat-val'>{s.UniqueContacts.ToString(UiText.frmtN0)}</div><div class='stat-lbl'>Unique Contacts</div></div>");
            sb.Append(UiText.htmlDiv);
            sb.Append(UiText.tmplRptTopContHead);
            sb.Append(UiText.tmplRptTopContTh);
            // Only the first 10 contacts are shown, in the order the caller supplied, so the
            // caller's sort decides which contacts make the cut.
            foreach (var t in topContacts.Take(10))
                sb.AppendFormat(UiText.tmplRptTopContTr,
                    Clean(t.ContactNumber), t.TotalInteractions, t.IncomingCount, t.OutgoingCount, Clean(t.TotalDurationFormatted),
                    t.FirstInteractionFormatted, t.LastInteractionFormatted);
            sb.Append(UiText.thrdTableClose);
            // The incident block reads adv.Incident directly, so any adv passed in must carry its
            // Incident.
            if (adv != null)
            {
                sb.Append(UiText.tmplRptAnalysisHead);
                sb.Append(UiText.tmplRptAnalysisTable);
                sb.Append(UiText.tmplRptAnalysisRow1);
                sb.Append(Clean(adv.Incident.EventName)).Append(UiText.tmplRptAnalysisSepGMT).Append(Clean(adv.Incident.EventDateTimeFormatted)).Append(UiText.tmplRptAnalysisGMT);
                sb.Append(UiText.tmplRptAnalysisRow2);
                // The text is encoded first and the replacement runs afterwards, so the
                // tmplRptAnalysisBr markup inserted by Replace is not itself escaped.
                sb.Append(Clean(IncidentAnalyzer.BuildReportText(adv)).Replace(UiText.tmplRptAnalysisNreg, UiText.tmplRptAnalysisBr)).Append(UiText.tmplRptAnalysisGMT);
                sb.Append(UiText.htmlDiv);
            }
            sb.Append(UiText.tmplRptTowerHead);
            sb.Append(UiText.tmplRptTowerTh);
            // Running 1-based row number for the tower table, counted only over the rows actually
            // written.
            int ic = 1;
            // At most 25 towers are listed; the Excel export writes all of them.
            foreach (var t in towers.Take(25))
            {
                sb.Append(UiText.tmplRptTowerTrS);
                // Every tower cell goes through the same one-placeholder template, so each value
                // is formatted into an identical cell wrapper.
                sb.AppendFormat(UiText.tmplRptTowerTdN, ic++);
                sb.AppendFormat(UiText.tmplRptTowerTdN, Clean(NormalizeLocation(t.Location)));
                sb.AppendFormat(UiText.tmplRptTowerTdN, Clean(t.CellId));
                sb.AppendFormat(UiText.tmplRptTowerTdN, Clean(t.SiteId));
                sb.AppendFormat(UiText.tmplRptTowerTdN, Clean(t.Lac));
                sb.AppendFormat(UiText.tmplRptTowerTdN, t.ObservationCount);
                sb.AppendFormat(UiText.tmplRptTowerTdN, t.FirstObservedFormatted);
                sb.AppendFormat(UiText.tmplRptTowerTdN, t.LastObservedFormatted);
                sb.AppendFormat(UiText.tmplRptTowerTdN, Clean(t.TotalDurationFormatted));
                // Coordinates are written with six decimals through frmtF6; a missing latitude or
                // longitude shows the dhcNA text instead.
                sb.AppendFormat(UiText.tmplRptTowerTdN, t.Latitude.HasValue ? t.Latitude.Value.ToString(UiText.frmtF6) : UiText.dhcNA);
                sb.AppendFormat(UiText.tmplRptTowerTdN, t.Longitude.HasValue ? t.Longitude.Value.ToString(UiText.frmtF6) : UiText.dhcNA);
                sb.Append(UiText.tmplRptTowerTrE);
            }
            sb.Append(UiText.thrdTableClose);
            sb.Append(UiText.tmplRptDRFoot);
            sb.Append(UiText.tmplHTMLFoot);
            return sb.ToString();
        }

        /// <summary>
        /// Writes a three-sheet workbook: a field/value summary, a table of every supplied contact
        /// and the tower sheet, saved to filePath once all sheets exist.
        /// </summary>
        public void WriteCallWorkbook(string filePath, NumberSummary s, List<ContactSummary2> topContacts, List<CellSummary> towers)
        {
            using (var wb = new XLWorkbook())
            {
                var ws = wb.Worksheets.Add(UiText.tmplRptSummStr);
                // Row 1 holds the two header labels, which is why the summary rows start at row 2.
                ws.Cell(1, 1).Value = UiText.tmplRptXlField; ws.Cell(1, 2).Value = UiText.tmplRptXlValue;
                int row = 2;
                // WriteExcelRow advances row by one after each call, so the order of these calls
                // is the order of the rows on the sheet.
                WriteExcelRow(UiText.tmplRptXlRow1, s.TotalRecords, ref row, ws);
                WriteExcelRow(UiText.tmplRptXlRow2, s.TotalCalls, ref row, ws);
                WriteExcelRow(UiText.tmplRptXlRow3, s.IncomingCalls, ref row, ws);
                WriteExcelRow(UiText.tmplRptXlRow4, s.OutgoingCalls, ref row, ws);
                WriteExcelRow(UiText.tmplRptXlRow5, s.IncomingSmsCount, ref row, ws);
                WriteExcelRow(UiText.tmplRptXlRow6, s.OutgoingSmsCount, ref row, ws);
                WriteExcelRow(UiText.tmplRptXlRow7, s.SmsCount, ref row, ws);
                WriteExcelRow(UiText.tmplRptXlRow8, s.UniqueContacts, ref row, ws);
                WriteExcelRow(UiText.tmplRptXlRow9, s.UniqueCellTowers, ref row, ws);
                WriteExcelRow(UiText.tmplRptXlRow10, s.FirstActivity, ref row, ws);
                WriteExcelRow(UiText.tmplRptXlRow11, s.LastActivity, ref row, ws);
                WriteExcelRow(UiText.tmplRptXlRow12, s.MostContactedNumber, ref row, ws);

                var ws2 = wb.Worksheets.Add(UiText.tmplRptRecdConttStr);
                // InsertTable takes its column headers from the anonymous type's property names,
                // so renaming a property here renames the column; unlike the HTML report, no
                // 10-row cap is applied.
                ws2.Cell(1, 1).InsertTable(topContacts.Select(t => new
                {
                    t.ContactNumber,
                    t.TotalInteractions,
                    t.IncomingCount,
                    t.OutgoingCount,
                    t.SmsCount,
                    t.TotalDurationFormatted,
                    t.FirstInteraction,
                    t.LastInteraction
                }));

                WriteTowersSheet(wb.Worksheets.Add(UiText.tmplRptTowersStr), towers);

                // Saving happens inside the using block, while the workbook object is still alive.
                wb.SaveAs(filePath);
            }
        }

        /// <summary>
        /// Writes an analysis workbook whose Overview sheet always exists; every other sheet is
        /// added only when its part of report is present and non-empty. c must be non-null, but
        /// report may be null.
        /// </summary>
        public void WriteAnalysisWorkbook(string filePath, AnalysisParameters c, AnalysisReport report)
        {
            using (var wb = new XLWorkbook())
            {
                // This sheet has no header row, so the case fields start at row 1.
                var ws = wb.Worksheets.Add(UiText.tmplRptOverviewStr);
                int row = 1;
                WriteExcelRow(UiText.tmplRptXlFirNo, c.FirNo, ref row, ws);
                WriteExcelRow(UiText.tmplRptXlPoliceStation, c.PsName, ref row, ws);
                WriteExcelRow(UiText.tmplRptXlDatasets, c.DatasetNames != null ? string.Join(UiText.ccsSS, c.DatasetNames) : UiText.dhcEMPTY, ref row, ws);
                WriteExcelRow(UiText.tmplRptXlMobileScope, c.MobileScopeLabel, ref row, ws);
                // In full-analysis mode the fixed tmplRptXlFullAnalysis label replaces both dates,
                // even when dates are set; otherwise a missing date shows dhcNA.
                WriteExcelRow(UiText.tmplRptXlStartDate, c.IsFullAnalysis ? UiText.tmplRptXlFullAnalysis : (c.StartDate.HasValue ? DateFormatter.FormatDateTime(c.StartDate.Value) : UiText.dhcNA), ref row, ws);
                WriteExcelRow(UiText.tmplRptXlEndDate, c.IsFullAnalysis ? UiText.tmplRptXlFullAnalysis : (c.EndDate.HasValue ? DateFormatter.FormatDateTime(c.EndDate.Value) : UiText.dhcNA), ref row, ws);
                WriteExcelRow(UiText.tmplRptXlAnalysisMode, c.AnalysisModeLabel, ref row, ws);
                WriteExcelRow(UiText.tmplRptXlIncident, c.Incident?.EventName ?? UiText.tmplRptIncNone, ref row, ws);
                // DateTime.Now goes through WriteExcelRow's ToString, so the cell holds text in
                // the current culture's date format, not an Excel date.
                WriteExcelRow(UiText.tmplRptXlGenerated, DateTime.Now, ref row, ws);
                // Skipping a row leaves one blank line between the case details and the counts.
                row++;
                if (report?.Summary != null)
                {
                    WriteExcelRow(UiText.tmplRptXlRow1, report.Summary.TotalRecords, ref row, ws);
                    WriteExcelRow(UiText.tmplRptXlRow2, report.Summary.TotalCalls, ref row, ws);
                    WriteExcelRow(UiText.tmplRptXlRow3, report.Summary.IncomingCalls, ref row, ws);
                    WriteExcelRow(UiText.tmplRptXlRow4, report.Summary.OutgoingCalls, ref row, ws);
                    WriteExcelRow(UiText.tmplRptXlRow5, report.Summary.IncomingSmsCount, ref row, ws);
                    WriteExcelRow(UiText.tmplRptXlRow6, report.Summary.OutgoingSmsCount, ref row, ws);
                    WriteExcelRow(UiText.tmplRptXlRow7, report.Summary.SmsCount, ref row, ws);
                    WriteExcelRow(UiText.tmplRptXlRow8, report.Summary.UniqueContacts, ref row, ws);
                    // The unique-IMEI figure is the number of ImeiSummary rows, not a field of
                    // Summary, and it is 0 when that list is null.
                    WriteExcelRow(UiText.tmplRptXlUniqueImeis, report.ImeiSummary?.Count ?? 0, ref row, ws);
                    WriteExcelRow(UiText.tmplRptXlUniqueCellSites, report.Summary.UniqueCellSites, ref row, ws);
                }
                // When report or Contacts is null, the null-lifted comparison is false, so no
                // sheet is created.
                if (report?.Contacts?.Count > 0)
                    wb.Worksheets.Add(UiText.tmplRptContactsStr).Cell(1, 1).InsertTable(report.Contacts.Select((t, i) => new
                    {
                        Index = i + 1,
                        t.ContactNumber,
                        t.IncomingCount,
                        t.OutgoingCount,
                        t.IncomingSmsCount,
                        t.OutgoingSmsCount,
                        t.GrandTotal,
                        t.TotalDurationFormatted,
                        t.FirstInteraction,
                        t.LastInteraction
                    }));
                if (report?.Towers?.Count > 0)
                    WriteTowersSheet(wb.Worksheets.Add(UiText.tmplRptCellSitesStr), report.Towers);
                if (report?.ImeiSummary?.Count > 0)
                    wb.Worksheets.Add(UiText.tmplRptImeiSummaryStr).Cell(1, 1).InsertTable(report.ImeiSummary);
                if (report?.ImeiScan?.Count > 0)
                    wb.Worksheets.Add(UiText.tmplRptImeiScanStr).Cell(1, 1).InsertTable(report.ImeiScan.Select(x => new
                    {
                        x.Imei,
                        MobileNumbers = string.Join(UiText.ccsSS, x.MobileNumbers),
                        x.TotalRecords,
                        x.FirstSeen,
                        x.LastSeen,
                        Remarks = UiText.tmplRptImeiScanNote
                    }));
                if (report?.UnresolvedContacts?.Count > 0)
                    wb.Worksheets.Add(UiText.tmplRptUnresolvedStr).Cell(1, 1).InsertTable(report.UnresolvedContacts);
                if (report?.BurstActivity?.Count > 0)
                    wb.Worksheets.Add(UiText.tmplRptBurstStr).Cell(1, 1).InsertTable(report.BurstActivity);
                if (report?.Insights?.TopContactsByScore?.Count > 0)
                    wb.Worksheets.Add(UiText.tmplRptScoredContactsStr).Cell(1, 1).InsertTable(report.Insights.TopContactsByScore);
                // Data quality gets its own sheet with its own row counter, starting at row 1 and
                // independent of the Overview sheet's row.
                if (report?.DataQuality != null)
                {
                    var wsq = wb.Worksheets.Add(UiText.tmplRptDataQualityStr);
                    int qRow = 1;
                    WriteExcelRow(UiText.tmplRptXlRow1, report.DataQuality.TotalRecords, ref qRow, wsq);
                    WriteExcelRow(UiText.tmplRptXlMissingCell, report.DataQuality.MissingCellIds, ref qRow, wsq);
                    WriteExcelRow(UiText.tmplRptXlMissingSite, report.DataQuality.MissingSiteIds, ref qRow, wsq);
                    WriteExcelRow(UiText.tmplRptXlMissingImei, report.DataQuality.MissingImei, ref qRow, wsq);
                    WriteExcelRow(UiText.tmplRptXlMissingImsi, report.DataQuality.MissingImsi, ref qRow, wsq);
                    WriteExcelRow(UiText.tmplRptXlDuplicates, report.DataQuality.DuplicateRecords, ref qRow, wsq);
                    WriteExcelRow(UiText.tmplRptXlUnresolved, report.DataQuality.UnresolvedContacts, ref qRow, wsq);
                }
                wb.SaveAs(filePath);
            }
        }

        /// <summary>
        /// Writes the cross-dataset findings workbook. r and each of its lists must be non-null,
        /// because Count is read without null checks; empty lists simply skip their sheet.
        /// </summary>
        public void WriteComparisonWorkbook(string filePath, CrossDatasetFindings r)
        {
            using (var wb = new XLWorkbook())
            {
                // The per-dataset overview sheet is always written first, even when it is empty.
                wb.Worksheets.Add(UiText.tmplRptOverviewStr).Cell(1, 1).InsertTable(r.PerDatasetSummaries);
                // A shared IMEI's subjects are listed by CdrName, while shared contacts and
                // locations list them by SubjectLabel.
                if (r.SharedImeis.Count > 0) wb.Worksheets.Add(UiText.tmplRptSharedImeiStr).Cell(1, 1).InsertTable(r.SharedImeis.Select(x => new { x.Imei, Subjects = string.Join(UiText.ccsSS, x.Subjects.Select(z => z.CdrName)) }));
                if (r.SharedContacts.Count > 0) wb.Worksheets.Add(UiText.tmplRptSharedContStr).Cell(1, 1).InsertTable(r.SharedContacts.Select(x => new { Contact = x.Contact, Subjects = string.Join(UiText.ccsSS, x.Subjects.Select(z => z.SubjectLabel)) }));
                if (r.DirectContacts.Count > 0) wb.Worksheets.Add(UiText.tmplRptDirContStr).Cell(1, 1).InsertTable(r.DirectContacts);
                // Each subject is written as its label followed by its activity count wrapped in
                // the tmplRptObsParen and tmplRptObsClose texts; several subjects are joined with
                // ccsSS.
                if (r.SharedLocations.Count > 0) wb.Worksheets.Add(UiText.tmplRptSharedLocStr).Cell(1, 1).InsertTable(r.SharedLocations.Select(tw => new { tw.SiteId, tw.CellId, tw.Latitude, tw.Longitude, Subjects = string.Join(UiText.ccsSS, tw.Subjects.Select(sub => $"{sub.SubjectLabel}{UiText.tmplRptObsParen}{sub.ActivityCount}{UiText.tmplRptObsClose}")), tw.FirstSeen, tw.LastSeen }));
                if (r.ComparisonTable.Count > 0) wb.Worksheets.Add(UiText.tmplRptCompStr).Cell(1, 1).InsertTable(r.ComparisonTable);
                // The interpretation warning always gets its own sheet, as a single value in cell
                // A1.
                wb.Worksheets.Add(UiText.tmplRptInterpStr).Cell(1, 1).Value = r.InterpretationWarning;
                wb.SaveAs(filePath);
            }
        }

        /// <summary>
        /// Builds the multi-section analysis HTML. Only c is required; report, findings and
        /// incident may each be null, and a null one drops its sections without leaving empty
        /// headings.
        /// </summary>
        public string BuildAnalysisHtml(AnalysisParameters c, AnalysisReport report, CrossDatasetFindings findings = null, IncidentAnalysis incident = null)
        {
            var sb = new StringBuilder();
            sb.Append(UiText.tmplHTMLHead);
            sb.Append(UiText.tmplCssStyle);
            sb.Append(UiText.tmplCssStyle2);
            sb.Append(UiText.tmplCssStyle3);
            sb.Append(UiText.tmplCssStyle4);
            sb.Append(UiText.tmplCssStyle5);
            sb.Append(UiText.tmplCssStyle6);
            sb.Append(UiText.tmplCssStyle7);
            sb.Append(UiText.tmplCssStyle8);
            sb.Append(UiText.tmplCssStyle9);
            sb.Append(UiText.tmplCssStyle10);
            sb.Append(UiText.tmplRptStyleCommon);
            sb.Append(UiText.tmplCssStyle11);
            sb.Append(UiText.tmplCssStyle12);
            sb.Append(UiText.tmplReportHeader);
            // The FIR line is always written; Clean turns a null FIR number into the dhcEMPTY
            // text.
            sb.Append($"<p><strong>FIR No:</strong> {Clean(c.FirNo)}</p>");
            // The police-station line is left out when the name is blank, while the other case
            // lines are always present.
            if (!string.IsNullOrWhiteSpace(c.PsName)) sb.Append($"<p><strong>Police Station:</strong> {Clean(c.PsName)}</p>");
            // A null dataset list is treated as empty, giving a Dataset Group line with no names
            // instead of an exception.
            sb.Append($"<p><strong>Dataset Group:</strong> {Clean(string.Join(UiText.ccsSS, c.DatasetNames ?? new List<string>()))}</p>");
            sb.Append($"<p><strong>Mobile Scope:</strong> {Clean(c.MobileScopeLabel)}</p>");
            sb.Append($"<p><strong>Date Scope:</strong> {Clean(c.DateScopeLabel)}</p>");
            sb.Append($"<p><strong>Analysis Mode:</strong> {Clean(c.AnalysisModeLabel)}</p>");
            sb.Append($"<p><strong>Incident:</strong> {Clean(c.Incident?.EventName ?? UiText.tmplRptIncNone)}</p>");
            sb.Append($"<p><strong>Generated On:</strong> {DateFormatter.FormatDateTime(DateTime.Now)}</p>");
            sb.Append(UiText.tmplReportSummaryCard);
            sb.Append(UiText.tmplReportSummaryBody);
            // The metric block is written only when a summary exists, and it is closed with the
            // same thrdTableClose fragment the tables use.
            if (report?.Summary != null)
            {
                var s = report.Summary;
                sb.Append(UiText.tmplRptSummaryBoxSpace);
                sb.Append($"<div class=\"metric-item\"><span>Total Records</span><strong>{s.TotalRecords.ToString(UiText.frmtN0)}</strong></div>");
                sb.Append($"<div class=\"metric-item\"><span>Total Calls</span><strong>{s.TotalCalls.ToString(UiText.frmtN0)}</strong></div>");
                sb.Append($"<div class=\"metric-item\"><span>Incoming Calls</span><strong>{s.IncomingCalls.ToString(UiText.frmtN0)}</strong></div>");
                sb.Append($"<div class=\"metric-item\"><span>Outgoing Calls</span><strong>{s.OutgoingCalls.ToString(UiText.frmtN0)}</strong></div>");
                sb.Append($"<div class=\"metric-item\"><span>Incoming SMS</span><strong>{s.IncomingSmsCount.ToString(UiText.frmtN0)}</strong></div>");
                sb.Append($"<div class=\"metric-item\"><span>Outgoing SMS</span><strong>{s.OutgoingSmsCount.ToString(UiText.frmtN0)}</strong></div>");
                // The opening markup for the SMS metric comes from tmplRptMetricSms, not an inline
                // literal, so only the count and the closing tags are written here.
                sb.Append($"{UiText.tmplRptMetricSms}{s.SmsCount.ToString(UiText.frmtN0)}</strong></div>");
                sb.Append($"<div class=\"metric-item\"><span>Unique Contacts</span><strong>{s.UniqueContacts.ToString(UiText.frmtN0)}</strong></div>");
                // As in the workbook, the IMEI count is the number of ImeiSummary rows, and it
                // falls back to 0 when that list is null.
                sb.Append($"<div class=\"metric-item\"><span>Unique IMEIs</span><strong>{(report.ImeiSummary?.Count ?? 0).ToString(UiText.frmtN0)}</strong></div>");
                sb.Append($"<div class=\"metric-item\"><span>Unique Cell Sites</span><strong>{s.UniqueCellSites.ToString(UiText.frmtN0)}</strong></div>");
                sb.Append(UiText.thrdTableClose);
            }
            if (report?.Contacts != null && report.Contacts.Any())
            {
                sb.Append(UiText.tmplRptTopContHead1);
                sb.Append(UiText.tmplRptTopContTh1);
                // The HTML lists up to 25 contacts, while the PDF lists 20 and the workbook lists
                // all of them.
                foreach (var t in report.Contacts.Take(25))
                    sb.Append($"<tr><td>{Clean(t.ContactNumber)}</td><td>{t.IncomingCount}</td><td>{t.OutgoingCount}</td><td>{t.IncomingSmsCount}</td><td>{t.OutgoingSmsCount}</td><td>{t.GrandTotal}</td></tr>");
                sb.Append(UiText.thrdTableClose);
            }
            if (report?.Towers != null && report.Towers.Any())
            {
                sb.Append(UiText.tmplRptTowerHead1);
                sb.Append(UiText.tmplRptTowerTh1);
                // Same 11 columns as the tower table in BuildCallReportHtml, built inline with the
                // same location normalisation and six-decimal coordinates.
                int i = 1; foreach (var t in report.Towers.Take(25)) sb.Append($"<tr><td>{i++}</td><td>{Clean(NormalizeLocation(t.Location))}</td><td>{Clean(t.CellId)}</td><td>{Clean(t.SiteId)}</td><td>{Clean(t.Lac)}</td><td>{t.ObservationCount.ToString(UiText.frmtN0)}</td><td>{t.FirstObservedFormatted}</td><td>{t.LastObservedFormatted}</td><td>{Clean(t.TotalDurationFormatted)}</td><td>{(t.Latitude.HasValue ? t.Latitude.Value.ToString(UiText.frmtF6) : UiText.dhcNA)}</td><td>{(t.Longitude.HasValue ? t.Longitude.Value.ToString(UiText.frmtF6) : UiText.dhcNA)}</td></tr>");
                sb.Append(UiText.thrdTableClose);
            }

            if (report?.ImeiScan != null && report.ImeiScan.Any())
            {
                sb.Append(UiText.tmplReportIMEISummaryH);
                sb.Append(UiText.tmplReportIMEISummaryTR);
                // The IMEI scan table is capped at 15 rows; multiple mobile numbers share one
                // cell, joined with ccsSS.
                foreach (var rw in report.ImeiScan.Take(15))
                    sb.Append($"<tr><td>{Clean(rw.Imei)}</td><td>{Clean(string.Join(UiText.ccsSS, rw.MobileNumbers))}</td><td>{rw.TotalRecords.ToString(UiText.frmtN0)}</td><td>{rw.FirstSeenFormatted}</td><td>{rw.LastSeenFormatted}</td></tr>");
                sb.Append(UiText.thrdTableClose);
            }

            // This HTML view shows five data-quality counts; missing IMSI appears in the workbook
            // but not here.
            if (report?.DataQuality != null)
            {
                sb.Append(UiText.tmplReportDataQualityH);
                sb.Append($"<div class=\"metric-item\"><span>Missing Cell ID</span><strong>{report.DataQuality.MissingCellIds.ToString(UiText.frmtN0)}</strong></div>");
                sb.Append($"<div class=\"metric-item\"><span>Missing Site ID</span><strong>{report.DataQuality.MissingSiteIds.ToString(UiText.frmtN0)}</strong></div>");
                sb.Append($"<div class=\"metric-item\"><span>Missing IMEI</span><strong>{report.DataQuality.MissingImei.ToString(UiText.frmtN0)}</strong></div>");
                sb.Append($"<div class=\"metric-item\"><span>Duplicate Records</span><strong>{report.DataQuality.DuplicateRecords.ToString(UiText.frmtN0)}</strong></div>");
                sb.Append($"<div class=\"metric-item\"><span>Unresolved Contacts</span><strong>{report.DataQuality.UnresolvedContacts.ToString(UiText.frmtN0)}</strong></div>");
                sb.Append(UiText.thrdTableClose);
            }
            // The incident section requires at least one per-number result; common towers are
            // shown only inside it.
            if (incident?.NumberResults?.Count > 0)
            {
                sb.Append(UiText.tmplRptIncidentHead);
                // A missing event time shows dhcNA, while a missing event name becomes the
                // dhcEMPTY text through Clean.
                sb.Append($"<p><strong>Incident:</strong> {Clean(incident.Incident?.EventName)}{UiText.tmplRptAnalysisSepGMT}{Clean(incident.Incident?.EventDateTimeFormatted ?? UiText.dhcNA)}</p>");
                foreach (var nr in incident.NumberResults)
                {
                    sb.Append(UiText.tmplRptIncidentItem);
                    // Each number's result is rendered as plain text by IncidentAnalyzer and
                    // encoded whole, so the text carries no markup of its own.
                    sb.Append(Clean(IncidentAnalyzer.BuildReportText(nr)));
                    sb.Append(UiText.htmlDiv);
                }
                if (incident.CommonTowers?.Count > 0)
                {
                    sb.Append(UiText.tmplReportCommonTowerH);
                    sb.Append(UiText.tmplReportCommonTowerTH);
                    // At most 20 common towers are listed, each with the mobile numbers seen on
                    // it.
                    foreach (var st in incident.CommonTowers.Take(20))
                        sb.Append($"<tr><td>{Clean(st.SiteId)}</td><td>{Clean(st.CellId)}</td><td>{Clean(string.Join(UiText.ccsSS, st.MobileNumbers))}</td><td>{st.TotalRecords.ToString(UiText.frmtN0)}</td></tr>");
                    sb.Append(UiText.thrdTableClose);
                }
            }
            // The interpretation warning is written before the comparison table, so a reader meets
            // the caveat first.
            if (findings != null)
            {
                sb.Append(UiText.tmplRptMid2).Append(Clean(findings.InterpretationWarning)).Append(UiText.htmlDiv);
                // AppendTable writes nothing for a null or empty comparison table, so no heading
                // appears without rows.
                AppendTable(sb, UiText.tmplRptCompTitle, findings.ComparisonTable,
                    cRow => $"<tr><td>{Clean(cRow.FindingType)}</td><td>{Clean(cRow.SubjectA)}</td><td>{Clean(cRow.SubjectB)}</td><td>{Clean(cRow.Evidence)}</td></tr>",
                    UiText.tmplRptCompHead);
            }
            sb.Append(UiText.tmplHTMLFoot);
            return sb.ToString();
        }

        /// <summary>
        /// Appends one titled table section: the title is encoded, headerHtml is inserted as-is,
        /// and each row's markup comes from the rowHtml callback, which must do its own encoding.
        /// </summary>
        private static void AppendTable<T>(StringBuilder sb, string title, IEnumerable<T> rows, Func<T, string> rowHtml, string headerHtml)
        {
            // An early return on null or empty input keeps an empty section and its heading out of
            // the page.
            if (rows == null || !rows.Any()) return;
            sb.Append($"{UiText.tmplRptSectionOpen}{Clean(title)}{UiText.tmplRptSectionTitleEnd}{headerHtml}");
            foreach (var row in rows) sb.Append(rowHtml(row));
            sb.Append(UiText.thrdTableClose);
        }

        /// <summary>
        /// Every text value inserted into the HTML reports goes through this helper, which maps
        /// null to the dhcEMPTY text and then HTML-encodes it.
        /// </summary>
        private static string Clean(string value)
        {
            return System.Net.WebUtility.HtmlEncode(value ?? UiText.dhcEMPTY);
        }

        /// <summary>
        /// Draws the analysis report top to bottom with a moving y cursor; the local functions at
        /// the end share y, page and gfx, and they start a new page whenever the next item would
        /// cross the bottom margin.
        /// </summary>
        public void WriteAnalysisPdf(string filePath, AnalysisParameters c, AnalysisReport report, CrossDatasetFindings findings = null, IncidentAnalysis incident = null)
        {
            // Runs before the first XFont below is created.
            FontSetup.Initialize();
            var doc = new PdfDocument();
            // The document title carries the FIR number only when one is set; otherwise the
            // generic tmplRptTitle is used.
            doc.Info.Title = string.IsNullOrWhiteSpace(c.FirNo) ? UiText.tmplRptTitle : UiText.tmplRptFIRTitle + c.FirNo;
            var page = doc.AddPage();
            var gfx = XGraphics.FromPdfPage(page);
            var fontTitle = new XFont(UiText.tmplRptFontName, 14, XFontStyleEx.Bold);
            var fontH = new XFont(UiText.tmplRptFontName, 11, XFontStyleEx.Bold);
            var fontBody = new XFont(UiText.tmplRptFontName, 9, XFontStyleEx.Regular);
            var fontSmall = new XFont(UiText.tmplRptFontName, 8, XFontStyleEx.Regular);
            // y is the vertical cursor in points, x is the left margin and is reused as the top
            // and bottom margin, and lh is the fixed line height that every text line advances.
            double y = 40, x = 40; const double lh = 14;
            // The usable width is the page width minus a 40-point margin on each side; row cells
            // and wrapped text are sized from it.
            double w = page.Width.Point - x * 2;

            PdfLine(UiText.tmplRptTitle, fontTitle);
            y += 6;
            PdfLine(UiText.tmplRptFIRLbl + c.FirNo, null);
            if (!string.IsNullOrWhiteSpace(c.PsName)) PdfLine(UiText.tmplRptPSLbl + c.PsName, null);
            PdfLine(UiText.tmplRptDsLbl + string.Join(UiText.ccsSS, c.DatasetNames ?? new List<string>()), null);
            PdfLine(UiText.tmplRptMobLbl + c.MobileScopeLabel, null);
            PdfLine(UiText.tmplRptDsLbl2 + c.DateScopeLabel, null);
            PdfLine(UiText.tmplRptAnscLbl + c.AnalysisModeLabel, null);
            PdfLine(UiText.tmplRptIncLbl + (c.Incident?.EventName ?? UiText.tmplRptIncNone), null);
            PdfLine(UiText.tmplRptGenLbl + DateFormatter.FormatDateTime(DateTime.Now), null);
            y += 4;
            // PdfCell wraps the executive-summary text to the page width in the small font.
            PdfCell(UiText.tmplRptExSumSec, fontSmall);
            if (report?.Summary != null)
            {
                var s = report.Summary;
                PdfSection(UiText.tmplRptSummStr);
                PdfLine(UiText.tmplRptTotRecPfx + s.TotalRecords.ToString(UiText.frmtN0), null);
                PdfLine(UiText.tmplRptTotCallPfx + s.TotalCalls.ToString(UiText.frmtN0), null);
                PdfLine($"{UiText.tmplRptInOutPfx}{s.IncomingCalls.ToString(UiText.frmtN0)}{UiText.tmplRptInOutDiv}{s.OutgoingCalls.ToString(UiText.frmtN0)}", null);
                PdfLine($"{UiText.tmplRptSMSPfx}{s.IncomingSmsCount.ToString(UiText.frmtN0)}{UiText.tmplRptSMSDiv}{s.OutgoingSmsCount.ToString(UiText.frmtN0)}{UiText.tmplRptSMSSfx}{s.SmsCount.ToString(UiText.frmtN0)}", null);
                PdfLine($"{UiText.tmplRptUniConPfx}{s.UniqueContacts.ToString(UiText.frmtN0)}{UiText.tmplRptUniConSfx}{(report.ImeiSummary?.Count ?? 0).ToString(UiText.frmtN0)}{UiText.tmplRptIMEISfx}{s.UniqueCellSites.ToString(UiText.frmtN0)}", null);
            }
            if (report?.Contacts?.Count > 0)
            {
                PdfSection(UiText.tmplRptTopContHead2);
                // PdfRow draws the header and a rule beneath it, and PdfDataRow then draws each
                // contact row in the same equal-width columns.
                PdfRow(new[] { UiText.tmplRptColNum, UiText.tmplRptColIn, UiText.tmplRptColOut, UiText.tmplRptColInS, UiText.tmplRptColOutS, UiText.tmplRptColTot });
                // Only the first 20 contacts are drawn in the PDF.
                foreach (var t in report.Contacts.Take(20)) PdfDataRow(new[] { t.ContactNumber, t.IncomingCount.ToString(UiText.frmtN0), t.OutgoingCount.ToString(UiText.frmtN0), t.IncomingSmsCount.ToString(UiText.frmtN0), t.OutgoingSmsCount.ToString(UiText.frmtN0), t.GrandTotal.ToString(UiText.frmtN0) });
            }
            if (report?.Towers?.Count > 0)
            {
                PdfSection(UiText.tmplRptTowerHead2);
                PdfRow(new[] { UiText.dhrIndex, UiText.dhrLocation, UiText.tmplRptColCell, UiText.tmplRptColSite, UiText.dhrObservation, UiText.dhrFirstOb, UiText.dhrLstOb });
                // The post-increment numbers the rows from 1, and null cell or site IDs show
                // dhcNA.
                int i = 1; foreach (var t in report.Towers.Take(20)) PdfDataRow(new[] { i++.ToString(), NormalizeLocation(t.Location), t.CellId ?? UiText.dhcNA, t.SiteId ?? UiText.dhcNA, t.ObservationCount.ToString(UiText.frmtN0), t.FirstObservedFormatted, t.LastObservedFormatted });
            }
            if (report?.ImeiScan?.Count > 0)
            {
                PdfSection(UiText.tmplRptImeiScanSec);
                PdfRow(new[] { UiText.tmplRptColImei, UiText.tmplRptColMobiles, UiText.tmplRptColRecords, UiText.dhrFirstOb, UiText.dhrLstOb });
                // The IMEI scan is capped at 12 rows in the PDF.
                foreach (var rw in report.ImeiScan.Take(12)) PdfDataRow(new[] { rw.Imei, string.Join(UiText.ccsSS, rw.MobileNumbers), rw.TotalRecords.ToString(UiText.frmtN0), rw.FirstSeenFormatted, rw.LastSeenFormatted });
            }
            if (report?.DataQuality != null)
            {
                PdfSection(UiText.tmplRptDataQualityStr);
                PdfLine(UiText.tmplRptMissCellPfx + report.DataQuality.MissingCellIds.ToString(UiText.frmtN0), null);
                PdfLine(UiText.tmplRptMissSitePfx + report.DataQuality.MissingSiteIds.ToString(UiText.frmtN0), null);
                PdfLine(UiText.tmplRptMissImeiPfx + report.DataQuality.MissingImei.ToString(UiText.frmtN0), null);
                PdfLine(UiText.tmplRptDupPfx + report.DataQuality.DuplicateRecords.ToString(UiText.frmtN0), null);
                PdfLine(UiText.tmplRptUnresPfx + report.DataQuality.UnresolvedContacts.ToString(UiText.frmtN0), null);
            }
            if (incident?.NumberResults?.Count > 0)
            {
                PdfSection(UiText.tmplRptIncidentSec);
                // String concatenation turns a null event name into nothing, while a null time
                // shows dhcNA.
                PdfLine(UiText.tmplRptIncLbl + incident.Incident?.EventName + UiText.tmplRptAnalysisSepGMT + (incident.Incident?.EventDateTimeFormatted ?? UiText.dhcNA), null);
                foreach (var nr in incident.NumberResults)
                {
                    // Adds 4 points of space before each number's wrapped text block, to separate
                    // one number from the next.
                    y += 4;
                    PdfCell(IncidentAnalyzer.BuildReportText(nr), fontSmall);
                }
                if (incident.CommonTowers?.Count > 0)
                {
                    PdfSection(UiText.tmplRptCommonTowerPdfH);
                    PdfRow(new[] { UiText.tmplRptColSiteIdHdr, UiText.tmplRptColCellIdHdr, UiText.tmplRptColNumbers, UiText.tmplRptColRecords });
                    foreach (var st in incident.CommonTowers.Take(15)) PdfDataRow(new[] { st.SiteId ?? UiText.dhcNA, st.CellId ?? UiText.dhcNA, string.Join(UiText.ccsSS, st.MobileNumbers), st.TotalRecords.ToString(UiText.frmtN0) });
                }
            }
            if (findings != null)
            {
                PdfSection(UiText.tmplRptInterpretHead);
                PdfCell(findings.InterpretationWarning, fontSmall);
                // The comparison table is drawn only when it has rows, but the interpretation
                // warning above it is always drawn when findings exist.
                if (findings.ComparisonTable.Count > 0)
                {
                    PdfSection(UiText.tmplRptCompTitle);
                    PdfRow(new[] { UiText.tmplRptColFind, UiText.tmplRptColSubA, UiText.tmplRptColSubB, UiText.tmplRptColEvi });
                    foreach (var cRow in findings.ComparisonTable.Take(25)) PdfDataRow(new[] { cRow.FindingType, cRow.SubjectA, cRow.SubjectB, cRow.Evidence });
                }
            }

            // The document is saved here, after all drawing; the local functions below can still
            // be called earlier in the method because C# local functions are visible throughout
            // the method.
            doc.Save(filePath);

            // Adds 8 points of space, then requires 24 points of room, so a heading is moved to a
            // new page instead of being drawn at the bottom edge.
            void PdfSection(string title) { y += 8; PdfEnsureSpace(24); PdfLine(title, fontH); y += 4; }
            // Draws a header row in equal-width columns, then a light-grey rule, advancing y by
            // lh+2 before the rule and 4 after it.
            void PdfRow(string[] cells)
            {
                PdfEnsureSpace(lh + 4);
                // Every column gets the same width whatever its content; with a w of 515 points
                // and six columns, each is about 85.8 points wide.
                double cellW = w / cells.Length;
                for (int i = 0; i < cells.Length; i++) gfx.DrawString(cells[i], fontSmall, XBrushes.Black, new XRect(x + i * cellW, y, cellW - 4, lh), XStringFormats.TopLeft);
                y += lh + 2; gfx.DrawLine(XPens.LightGray, x, y, x + w, y); y += 4;
            }
            // Draws one data row, shortening any cell text that does not fit its column.
            void PdfDataRow(string[] cells)
            {
                PdfEnsureSpace(lh);
                double cellW = w / cells.Length;
                for (int i = 0; i < cells.Length; i++)
                {
                    string text = cells[i] ?? UiText.dhcEMPTY;
                    // Text that overflows loses one character at a time until the text plus the
                    // ellipsis fits in cellW - 4, but it is never cut below three characters
                    // before the ellipsis is added.
                    if (gfx.MeasureString(text, fontSmall).Width > cellW - 4)
                    {
                        while (text.Length > 3 && gfx.MeasureString(text + UiText.tmplRptEllipsis, fontSmall).Width > cellW - 4) text = text.Substring(0, text.Length - 1);
                        text += UiText.tmplRptEllipsis;
                    }
                    gfx.DrawString(text, fontSmall, XBrushes.Black, new XRect(x + i * cellW, y, cellW - 4, lh), XStringFormats.TopLeft);
                }
                y += lh;
            }
            // When the next item would pass the bottom margin, this starts a page and a fresh gfx
            // and resets y to the top margin; because the variables are shared, every later draw
            // goes to the new page.
            void PdfEnsureSpace(double needed = 40) { if (y + needed > page.Height.Point - x) { page = doc.AddPage(); gfx = XGraphics.FromPdfPage(page); y = x; } }
            // Draws one line in the given font, or in the body font when none is given, after
            // checking for room, then moves y down by lh.
            void PdfLine(string text, XFont f = null) { PdfEnsureSpace(lh); gfx.DrawString(text ?? UiText.dhcEMPTY, f ?? fontBody, XBrushes.Black, new XRect(x, y, w, lh), XStringFormats.TopLeft); y += lh; }
            // Wraps free text to the page width and draws it line by line; null or empty text
            // draws nothing.
            void PdfCell(string text, XFont f)
            {
                if (string.IsNullOrEmpty(text)) return;
                f ??= fontBody;
                // The tmplRptCrLf sequence is removed and the text is split on newline characters,
                // so each source line starts a new drawn line.
                var lines = text.Replace(UiText.tmplRptCrLf, UiText.dhcEMPTY).Split('\n');
                foreach (var lt in lines)
                {
                    var words = lt.Split(' '); var sb = new StringBuilder();
                    // Words are added to the current line until adding the next would exceed w;
                    // the line is then drawn and the word starts the next line. A single word
                    // wider than w is still drawn alone on its own line.
                    foreach (var wd in words) { string next = sb.Length == 0 ? wd : sb + UiText.sddSpace + wd; if (gfx.MeasureString(next, f).Width > w && sb.Length > 0) { PdfLine(sb.ToString(), f); sb.Clear().Append(wd); } else sb.Clear().Append(next); }
                    if (sb.Length > 0) PdfLine(sb.ToString(), f);
                }
            }
        }

        /// <summary>
        /// Streams the filtered call records to a CSV in pages of 5000, so the whole result set is
        /// never held in memory at once.
        /// </summary>
        public void WriteRecordsCsv(string filePath, CdrRepository db, int datasetId, AnalysisParameters c)
        {
            // Overwrites any existing file and writes UTF-8 with a preamble through Encoding.UTF8,
            // using a 64 KB buffer.
            using (var sw = new StreamWriter(filePath, false, Encoding.UTF8, 65536))
            {
                // The header columns are listed in the same order as the values in each data row
                // below.
                sw.WriteLine($"{UiText.tmplRptFIRNo},{UiText.tmplRptRecID},{UiText.tmplRptTabNum},{UiText.tmplRptDateT},{UiText.tmplRptDir},{UiText.tmplRptType},{UiText.tmplRptDur},{UiText.tmplRptOthR},{UiText.tmplRptCellID},{UiText.tmplRptSiteID},{UiText.tmplRptLAC},{UiText.tmplRptLat},{UiText.tmplRptLon},{UiText.tmplRptIMEI},{UiText.tmplRptIMSI},{UiText.tmplRptOpr}");

                // Paging continues while a page comes back full. For example, 12,000 rows load as
                // 5000, 5000 and 2000 and then stop; 10,000 rows need one more query that returns
                // 0 rows.
                int offset = 0; const int pageSize = 5000;
                List<CallRecord2> list;
                // The case FIR number, or the dhcEMPTY text when c is null, is used for any record
                // that has no FIR number of its own.
                string fir = c?.FirNo ?? UiText.dhcEMPTY;
                do
                {
                    // A fixed sort key gives every page the same ordering, which offset-based
                    // paging needs so that rows are neither skipped nor repeated between pages.
                    list = db.GetFilteredCalls(c, offset, pageSize, UiText.tmplRptCsvSort);
                    foreach (var r in list)
                    {
                        // A record's own non-blank FIR number takes priority over the case-level
                        // one.
                        string rowFir = !string.IsNullOrWhiteSpace(r.FirNo) ? r.FirNo : fir;
                        // Text fields go through Esc while numeric fields are written as they are;
                        // string.Join writes any null element as an empty field.
                        sw.WriteLine(string.Join(UiText.sccSS, new object[]
                        {
                            Esc(rowFir), r.RecordId, Esc(r.MobileNumber), Esc(r.CallDateTimeFormatted), Esc(r.Direction), Esc(r.CallType),
                            r.Duration, Esc(r.OtherParty), Esc(r.CellId), Esc(r.SiteId), Esc(r.Lac), r.Latitude, r.Longitude, Esc(r.Imei), Esc(r.Imsi), Esc(r.Operator)
                        }));
                    }
                    // The offset moves by the page size, not by the number of rows returned, which
                    // is correct only because the loop ends on the first short page.
                    offset += pageSize;
                } while (list.Count == pageSize);
            }
        }

        /// <summary>
        /// Writes the shared tower sheet used by both workbooks: fixed headers in row 1, one
        /// numbered row per tower, then a table over the filled range.
        /// </summary>
        private static void WriteTowersSheet(IXLWorksheet ws, IList<CellSummary> towers)
        {
            var headers = new[]
            {
                UiText.dhrIndex,
                UiText.dhrLocation,
                UiText.tmplRptColCell,
                UiText.tmplRptColSite,
                UiText.dhrLac,
                UiText.dhrObservation,
                UiText.dhrFirstOb,
                UiText.dhrLstOb,
                UiText.dhrTotalDuration,
                UiText.dhrMapLat,
                UiText.dhrMapLon
            };
            // Header cells are written from the array, so the column count is always
            // headers.Length and the table range below depends on it.
            for (int i = 0; i < headers.Length; i++) ws.Cell(1, i + 1).Value = headers[i];

            // r is the next worksheet row and n is the 1-based tower number shown in column 1.
            int r = 2, n = 1;
            // A null list is treated as empty, leaving only the header row.
            foreach (var t in (towers ?? Array.Empty<CellSummary>()))
            {
                ws.Cell(r, 1).Value = n++;
                ws.Cell(r, 2).Value = NormalizeLocation(t.Location);
                ws.Cell(r, 3).Value = t.CellId ?? UiText.dhcEMPTY;
                ws.Cell(r, 4).Value = t.SiteId ?? UiText.dhcEMPTY;
                ws.Cell(r, 5).Value = t.Lac ?? UiText.dhcEMPTY;
                ws.Cell(r, 6).Value = t.ObservationCount;
                // The raw FirstObserved and LastObserved values are stored here, unlike the HTML
                // and PDF, which use the formatted strings.
                ws.Cell(r, 7).Value = t.FirstObserved;
                ws.Cell(r, 8).Value = t.LastObserved;
                ws.Cell(r, 9).Value = t.TotalDurationFormatted ?? UiText.dhcEMPTY;
                // A missing coordinate leaves its cell blank, not dhcNA as in the HTML.
                if (t.Latitude.HasValue) ws.Cell(r, 10).Value = t.Latitude.Value;
                if (t.Longitude.HasValue) ws.Cell(r, 11).Value = t.Longitude.Value;
                r++;
            }
            // The table is created only when at least one data row exists, because r stays at 2
            // when the list is empty.
            if (r > 2) ws.Range(1, 1, r - 1, headers.Length).CreateTable();
            // Column widths are then fitted to their contents.
            ws.Columns().AdjustToContents(1, 60);
        }

        /// <summary>
        /// Gives every output the same location text: blank input maps to the dhcEMPTY text, and
        /// anything else takes the Location produced by LocationParser.
        /// </summary>
        private static string NormalizeLocation(string loc)
        {
            if (string.IsNullOrWhiteSpace(loc)) return UiText.dhcEMPTY;
            // Only the location string is passed; the two null arguments are the other inputs
            // CreateLocation accepts.
            var coords = LocationParser.CreateLocation(loc, null, null);
            return coords.Location ?? UiText.dhcEMPTY;
        }

        /// <summary>
        /// Escapes one CSV field: a value containing the sccSS separator or the dqcDQ quote is
        /// wrapped in dqcDQ, with each inner dqcDQ doubled to dqcDQDQ; null or empty maps to the
        /// dhcEMPTY text.
        /// </summary>
        private static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return UiText.dhcEMPTY;
            // Values without the separator or the quote are written unchanged.
            if (s.Contains(UiText.sccSS) || s.Contains(UiText.dqcDQ))
            {
                return UiText.dqcDQ + s.Replace(UiText.dqcDQ, UiText.dqcDQDQ) + UiText.dqcDQ;
            }
            return s;
        }

        /// <summary>
        /// Writes a label in column 1 and the value as text in column 2, then advances the caller's
        /// row by one through the ref parameter.
        /// </summary>
        private static void WriteExcelRow(string field, object value, ref int row, IXLWorksheet ws)
        {
            // The value is stored as its ToString text, so numbers and dates land as strings, and
            // a null value becomes the dhcEMPTY text.
            ws.Cell(row, 1).Value = field; ws.Cell(row++, 2).Value = value?.ToString() ?? UiText.dhcEMPTY;
        }
    }
}
