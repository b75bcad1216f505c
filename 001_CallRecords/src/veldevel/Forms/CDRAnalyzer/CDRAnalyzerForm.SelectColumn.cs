/*
 * Shows a small modal dialog for choosing which source column maps to one field. The caller passes
 * the column names, one sample record and the field currently being mapped. The constructor fills
 * the list and tries to preselect an entry. OK, double-click or the Enter key store the choice in
 * SelectedColumn and close with DialogResult.OK. Cancel or Escape leave SelectedColumn unset.
 */
using CallRecords;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using App;

namespace veldevel.Forms.CDRAnalyzer
{
    /// <summary>Koloon valitseva pieni dialogi. Sarakkeet tulevat kentästä; vaihtoehdoina myös ei-valintoja.</summary>
    public class FrmSelectColumn : Form
    {
        private string _selectedColumn;
        /// <summary>
        /// Null after OK means the "none" entry was picked. It also stays null when the dialog is
        /// cancelled, so callers must check DialogResult to tell the two cases apart.
        /// </summary>
        public string SelectedColumn
        {
            get { return _selectedColumn; }
            private set { _selectedColumn = value; }
        }

        private CallRecord _sampleRow;
        private string _currentMappedTo;

        private System.ComponentModel.IContainer components;
        private ListBox listBox1;
        private Button buttonOk;
        private Button buttonCancel;
        private Label label1;

        public FrmSelectColumn(List<string> availableColumns, CallRecord sampleRow, string currentMappedTo)
        {
            InitializeComponent();
            _sampleRow = sampleRow;
            _currentMappedTo = currentMappedTo;

            foreach (var col in availableColumns)
                listBox1.Items.Add(col);
            // Appended after the real columns so it is always the last item. buttonOk_Click
            // compares against the same UiText.hbt() string to turn this choice back into null.
            listBox1.Items.Add(UiText.hbt()); // Ei valittu / tyhjä

            // Tries to select the list item equal to the sample record's value for the current
            // field. If there is no value, it falls back to the "none" item.
            string preview = GetPreviewText();
            if (!string.IsNullOrEmpty(preview))
                listBox1.SelectedItem = preview;
            else
                listBox1.SelectedItem = UiText.hbt();
        }

        /// <summary>
        /// Returns the sample record's value for the field named by _currentMappedTo. Names in the
        /// fixed chain map to CallRecord properties, and two of the chain's checks each accept two
        /// alternative names. Any other name is looked up in the record's CustomFields, and null is
        /// returned when nothing matches.
        /// </summary>
        private string GetPreviewText()
        {
            string field = _currentMappedTo;
            if (field != null)
            {
                if (field == UiText.fyy()) return _sampleRow.CallDateTime;
                if (field == UiText.fyz()) return _sampleRow.CallEndDateTime;
                if (field == UiText.gvc() || field == UiText.fza()) return _sampleRow.AParty;
                if (field == UiText.fzd() || field == UiText.gvd()) return _sampleRow.BParty;
                if (field == UiText.elg()) return _sampleRow.CallType;
                if (field == UiText.eeb()) return _sampleRow.Duration;
                if (field == UiText.elm()) return _sampleRow.Imsi;
                if (field == UiText.ell()) return _sampleRow.Imei;
                if (field == UiText.elj()) return _sampleRow.CellId;
                if (field == UiText.elk()) return _sampleRow.SiteId;
                if (field == UiText.fzg()) return _sampleRow.Lac;
                if (field == UiText.edd()) return _sampleRow.Latitude;
                if (field == UiText.ede()) return _sampleRow.Longitude;
                if (field == UiText.edb()) return _sampleRow.Location;
                if (field == UiText.fzh()) return _sampleRow.NetworkVolume;
                if (field == UiText.eea()) return _sampleRow.Direction;
                if (field == UiText.edn()) return _sampleRow.Operator;
            }
            if (field != null && _sampleRow.CustomFields.ContainsKey(field))
                return _sampleRow.CustomFields[field];
            return null;
        }

        private void buttonOk_Click(object sender, EventArgs e)
        {
            // With nothing selected, the click does nothing and the dialog stays open.
            if (listBox1.SelectedItem != null)
            {
                string selected = listBox1.SelectedItem.ToString();
                SelectedColumn = (selected == UiText.hbt()) ? null : selected;
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Double-clicking an item reuses the OK path, so the "none" item is translated to null
        /// here too.
        /// </summary>
        private void listBox1_DoubleClick(object sender, EventArgs e)
        {
            if (listBox1.SelectedItem != null)
                buttonOk_Click(sender, e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            listBox1 = new ListBox();
            buttonOk = new Button();
            buttonCancel = new Button();
            label1 = new Label();
            SuspendLayout();

            listBox1.FormattingEnabled = true;
            listBox1.ItemHeight = 15;
            listBox1.Location = new Point(12, 35);
            listBox1.Name = UiText.hbu();
            listBox1.Size = new Size(260, 229);
            listBox1.TabIndex = 0;
            listBox1.DoubleClick += listBox1_DoubleClick;

            buttonOk.Location = new Point(116, 270);
            buttonOk.Name = UiText.hbv();
            buttonOk.Size = new Size(75, 23);
            buttonOk.TabIndex = 1;
            buttonOk.Text = UiText.gaa();
            buttonOk.UseVisualStyleBackColor = true;
            buttonOk.Click += buttonOk_Click;

            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new Point(197, 270);
            buttonCancel.Name = UiText.gxp();
            buttonCancel.Size = new Size(75, 23);
            buttonCancel.TabIndex = 2;
            buttonCancel.Text = UiText.gfx();
            buttonCancel.UseVisualStyleBackColor = true;
            buttonCancel.Click += buttonCancel_Click;

            label1.AutoSize = true;
            label1.Location = new Point(12, 9);
            label1.Name = UiText.gxa();
            label1.Size = new Size(170, 15);
            label1.TabIndex = 3;
            label1.Text = UiText.hbw();

            AcceptButton = buttonOk;
            AutoScaleDimensions = new SizeF(7f, 15f);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = buttonCancel;
            ClientSize = new Size(284, 305);
            Controls.Add(label1);
            Controls.Add(buttonCancel);
            Controls.Add(buttonOk);
            Controls.Add(listBox1);
            Font = new Font(UiText.dso(), 9f, FontStyle.Regular, GraphicsUnit.Point);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = UiText.hbx();
            StartPosition = FormStartPosition.CenterParent;
            Text = UiText.hby();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
