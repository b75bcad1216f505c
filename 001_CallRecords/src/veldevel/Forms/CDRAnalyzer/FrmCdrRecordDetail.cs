/*
 * Shows every field of one call record as read-only multiline text, built once in the constructor.
 * The case number comes from the record itself, then from the firNo argument, then from a fallback
 * text.
 */
using App;
using CallRecords;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace veldevel.Forms.CDRAnalyzer
{
    public class FrmCdrRecordDetail : Form
    {
        public FrmCdrRecordDetail(CallRecord2 r, string firNo = null)
        {
            Text = UiText.gyz() + r.RecordId;
            Size = new Size(700, 520);
            StartPosition = FormStartPosition.CenterParent;

            // Both sources are trimmed; if the result is empty, the placeholder text below is used
            // instead.
            var f = string.IsNullOrWhiteSpace(r.FirNo) ? (firNo ?? UiText.dtb()).Trim() : r.FirNo.Trim();
            if (string.IsNullOrEmpty(f)) f = UiText.eiv();
            // Null fields add nothing to the text. The raw record goes last, and a fixed text
            // stands in when it is empty.
            var txt = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Both,
                Dock = DockStyle.Fill,
                Font = new Font(UiText.fdg(), 9),
                Text = UiText.gza() + r.RecordId + UiText.gjz() + UiText.gzb() + f + UiText.gjz() + UiText.gzc() + r.MobileNumber + UiText.gjz() + UiText.gzd() + r.CallDateTimeFormatted + UiText.gjz() + UiText.gze() + r.Direction + UiText.gjz() + UiText.gzf() + r.CallType + UiText.gjz() + UiText.gzg() + r.DurationFormatted + UiText.gjz() + UiText.gzh() + r.OtherParty + UiText.gjz() + UiText.gzi() + r.CellId + UiText.gjz() + UiText.gzj() + r.SiteId + UiText.gjz() + UiText.gzk() + r.Lac + UiText.gjz() + UiText.gzl() + r.Latitude + UiText.gjz() + UiText.gzm() + r.Longitude + UiText.gjz() + UiText.gzn() + r.Imei + UiText.gjz() + UiText.gzo() + r.Imsi + UiText.gjz() + UiText.gzp() + r.Operator + UiText.gjz() + UiText.gzq() + DateFormatter.FormatDateTime(r.ImportedAt) + UiText.gnw() + UiText.gzr() + (string.IsNullOrEmpty(r.RawRecord) ? UiText.gzs() : r.RawRecord)
            };
            Controls.Add(txt);
        }
    }
}
