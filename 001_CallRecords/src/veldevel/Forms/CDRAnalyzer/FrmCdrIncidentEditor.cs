/*
 * Edits one incident for a case and writes it back only when Save is pressed. The constructor
 * either takes the caller's incident or starts a new one for the case id stamped with the current
 * time, then fills the inputs from it. BtnSave_Click checks the name, copies every input onto that
 * same incident object and stores it through the repository. It then records the returned id,
 * exposes the incident as SavedIncident, writes an audit entry and closes with OK; the Close
 * button returns Cancel and leaves SavedIncident null.
 */
using App;
using CallAnalysis;
using CallRecords;
using Cdr;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace veldevel.Forms.CDRAnalyzer
{
    public class FrmCdrIncidentEditor : Form
    {
        private readonly CdrRepository _db;
        private readonly int _firId;
        /// <summary>
        /// When editing, this is the caller's own object rather than a copy, so a save changes the
        /// caller's incident in place.
        /// </summary>
        private IncidentEvent _incident;
        private TextBox _txtName;
        private DateTimePicker _dtpDateTime;
        private TextBox _txtLocation;
        private TextBox _txtLat, _txtLon;
        private TextBox _txtDesc;
        private TextBox _txtNotes;

        /// <summary>
        /// Stays null until a save succeeds, so callers should read it only after DialogResult.OK.
        /// </summary>
        public IncidentEvent SavedIncident { get; private set; }

        public FrmCdrIncidentEditor(CdrRepository db, int firId, IncidentEvent existing = null)
        {
            _db = db;
            _firId = firId;
            _incident = existing ?? new IncidentEvent { FirId = firId, EventDateTime = DateTime.Now };
            Text = existing == null ? UiText.gxw() : UiText.gxv();
            Size = new Size(480, 420);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            // Running top edge for each row: single-line rows advance 32, the 60-high description
            // advances 68 and the 50-high notes advance 60; inputs sit 2 pixels above their labels
            // so the text lines up.
            int y = 12;
            Controls.Add(new Label { Text = UiText.gxx(), Location = new Point(12, y), AutoSize = true });
            _txtName = new TextBox { Location = new Point(120, y - 2), Width = 320, Text = _incident.EventName };
            Controls.Add(_txtName);
            y += 32;
            Controls.Add(new Label { Text = UiText.gxy(), Location = new Point(12, y), AutoSize = true });
            _dtpDateTime = new DateTimePicker { Location = new Point(120, y - 2), Width = 200, Format = DateTimePickerFormat.Custom, CustomFormat = UiText.eit(), ShowUpDown = true };
            // A default (MinValue) date falls back to now, since DateTimePicker throws when Value
            // is set below its MinDate.
            _dtpDateTime.Value = _incident.EventDateTime > DateTime.MinValue ? _incident.EventDateTime : DateTime.Now;
            Controls.Add(_dtpDateTime);
            y += 32;
            Controls.Add(new Label { Text = UiText.gxz(), Location = new Point(12, y), AutoSize = true });
            _txtLocation = new TextBox { Location = new Point(120, y - 2), Width = 320, Text = _incident.Location ?? UiText.dtb() };
            Controls.Add(_txtLocation);
            y += 32;
            Controls.Add(new Label { Text = UiText.gya(), Location = new Point(12, y), AutoSize = true });
            // A null coordinate shows the fallback text; a present one is formatted with the
            // current culture, which is the same culture TryParse reads back on save.
            _txtLat = new TextBox { Location = new Point(120, y - 2), Width = 100, Text = _incident.Latitude?.ToString() ?? UiText.dtb() };
            Controls.Add(_txtLat);
            Controls.Add(new Label { Text = UiText.gyb(), Location = new Point(240, y), AutoSize = true });
            _txtLon = new TextBox { Location = new Point(320, y - 2), Width = 120, Text = _incident.Longitude?.ToString() ?? UiText.dtb() };
            Controls.Add(_txtLon);
            y += 32;
            Controls.Add(new Label { Text = UiText.gyc(), Location = new Point(12, y), AutoSize = true });
            _txtDesc = new TextBox { Location = new Point(120, y - 2), Width = 320, Height = 60, Multiline = true, Text = _incident.Description ?? UiText.dtb() };
            Controls.Add(_txtDesc);
            y += 68;
            Controls.Add(new Label { Text = UiText.gyd(), Location = new Point(12, y), AutoSize = true });
            _txtNotes = new TextBox { Location = new Point(120, y - 2), Width = 320, Height = 50, Multiline = true, Text = _incident.Notes ?? UiText.dtb() };
            Controls.Add(_txtNotes);
            y += 60;

            // DialogResult.None keeps a click from closing the dialog before validation runs; the
            // handler sets OK itself.
            var btnSave = new Button { Text = UiText.gye(), Location = new Point(120, y), Width = 90, DialogResult = DialogResult.None };
            var btnClose = new Button { Text = UiText.gfx(), Location = new Point(220, y), Width = 90, DialogResult = DialogResult.Cancel };
            btnSave.Click += BtnSave_Click;
            Controls.Add(btnSave);
            Controls.Add(btnClose);
            // Enter runs the save handler and Esc closes through the Cancel button.
            AcceptButton = btnSave;
            CancelButton = btnClose;
        }

        private void BtnSave_Click(object s, EventArgs e)
        {
            // A blank or whitespace-only name blocks the save and leaves the dialog open with the
            // user's input intact.
            if (string.IsNullOrWhiteSpace(_txtName.Text))
            {
                MessageBox.Show(UiText.gyf(), UiText.gyg(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            _incident.EventName = _txtName.Text.Trim();
            _incident.EventDateTime = _dtpDateTime.Value;
            _incident.Location = _txtLocation.Text.Trim();
            _incident.Description = _txtDesc.Text.Trim();
            _incident.Notes = _txtNotes.Text.Trim();
            // Unparseable or blank coordinates become null instead of blocking the save, e.g.
            // "12.5" gives 12.5 and "abc" clears the latitude.
            if (double.TryParse(_txtLat.Text, out var lat)) _incident.Latitude = lat; else _incident.Latitude = null;
            if (double.TryParse(_txtLon.Text, out var lon)) _incident.Longitude = lon; else _incident.Longitude = null;
            // Overwritten on every save, so an edited incident takes the current user as its
            // creator.
            _incident.CreatedBy = AppEnvironment.Username;
            // Whatever id the repository returns is stored on the incident, for edits as well as
            // new records.
            int newId = _db.SaveIncidentEvent(_incident);
            _incident.IncidentId = newId;
            SavedIncident = _incident;
            // Written only after the save has returned; the detail text joins the event name and
            // the returned id.
            _db.WriteAuditLog(_firId, UiText.gyh(), string.Concat(UiText.gyi(), _incident.EventName, UiText.gyj(), newId.ToString()));
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
