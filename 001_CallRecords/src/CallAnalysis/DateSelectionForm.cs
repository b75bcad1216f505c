/*
 * Asks whether an export covers every record or only chosen calendar days. The constructor lists
 * each distinct day from the given timestamps once, oldest first. UpdateControlState keeps the
 * list, its select-all and clear buttons, and the export button enabled only when they apply. The
 * export click either reports the full choice with an empty day list or collects the checked days,
 * then closes with OK; callers read ExportFullCdr and SelectedDates afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using App;
using CallRecords;

namespace CallAnalysis
{
    public sealed class DateSelectionForm : Form
    {
        private readonly RadioButton rbFullCdr;
        private readonly RadioButton rbSelectedDates;
        private readonly CheckedListBox lstDates;
        private readonly Button btnSelectAll;
        private readonly Button btnClear;
        private readonly Button btnExport;
        private readonly Button btnCancel;

        /// <summary>
        /// Both results keep these defaults (full export, no days) unless the export click
        /// succeeds.
        /// </summary>
        public bool ExportFullCdr { get; private set; } = true;

        public List<DateTime> SelectedDates { get; private set; } = new List<DateTime>();

        public DateSelectionForm(IList<DateTime> dates)
        {
            Text = UiText.ExportCdrTitle();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(420, 430);
            Font = new Font(UiText.UiFontName(), 9f);

            Label promptLabel = new Label { Text = UiText.ExportScopePrompt(), Location = new Point(16, 14), AutoSize = true };
            rbFullCdr = new RadioButton { Text = UiText.FullCdrOption(), Location = new Point(20, 42), AutoSize = true, Checked = true };
            rbSelectedDates = new RadioButton { Text = UiText.SelectedDatesOption(), Location = new Point(20, 68), AutoSize = true };
            lstDates = new CheckedListBox { Location = new Point(20, 98), Size = new Size(376, 230), CheckOnClick = true, Enabled = false };
            if (dates != null)
            {
                // Times are cut to the day before Distinct, so two calls on the same day give one
                // item. A null or empty list leaves the list empty, and then only the full option
                // can export.
                foreach (DateTime day in dates.Select(d => d.Date).Distinct().OrderBy(d => d))
                {
                    lstDates.Items.Add(new DayItem(day), false);
                }
            }

            btnSelectAll = new Button { Text = UiText.SelectAllText(), Location = new Point(20, 336), Size = new Size(90, 28), Enabled = false };
            btnClear = new Button { Text = UiText.ClearText(), Location = new Point(116, 336), Size = new Size(80, 28), Enabled = false };
            // DialogResult.None keeps the form open so the click handler can refuse an empty day
            // choice.
            btnExport = new Button { Text = UiText.ExportCdrTitle(), Location = new Point(164, 380), Size = new Size(150, 32), DialogResult = DialogResult.None };
            btnCancel = new Button { Text = UiText.CancelText(), Location = new Point(320, 380), Size = new Size(76, 32), DialogResult = DialogResult.Cancel };

            rbFullCdr.CheckedChanged += FullCdrOption_CheckedChanged;
            rbSelectedDates.CheckedChanged += SelectedDatesOption_CheckedChanged;
            lstDates.ItemCheck += DateList_ItemCheck;
            btnSelectAll.Click += SelectAllButton_Click;
            btnClear.Click += ClearButton_Click;
            btnExport.Click += ExportButton_Click;
            AcceptButton = btnExport;
            CancelButton = btnCancel;
            Controls.AddRange(new Control[] { promptLabel, rbFullCdr, rbSelectedDates, lstDates, btnSelectAll, btnClear, btnExport, btnCancel });
            // This runs once here so that the controls start matching the default full option.
            UpdateControlState();
        }

        /// <summary>
        /// SetItemChecked raises ItemCheck for each item, which queues deferred updates, and the
        /// direct call at the end refreshes the state at once.
        /// </summary>
        private void SetAllChecked(bool isChecked)
        {
            for (int i = 0; i < lstDates.Items.Count; i++)
            {
                lstDates.SetItemChecked(i, isChecked);
            }
            UpdateControlState();
        }

        private void UpdateControlState()
        {
            bool selectDates = rbSelectedDates.Checked;
            lstDates.Enabled = selectDates;
            btnSelectAll.Enabled = selectDates && lstDates.Items.Count > 0;
            btnClear.Enabled = selectDates && lstDates.Items.Count > 0;
            // Export needs either the full option or at least one checked day.
            btnExport.Enabled = rbFullCdr.Checked || lstDates.CheckedItems.Count > 0;
        }

        private void ExportButton_Click(object sender, EventArgs e)
        {
            if (rbFullCdr.Checked)
            {
                ExportFullCdr = true;
                SelectedDates = new List<DateTime>();
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            // Items keep the list's order, oldest first, and each Day is already cut to midnight
            // by DayItem.
            List<DateTime> chosen = lstDates.CheckedItems.Cast<DayItem>().Select(item => item.Day).ToList();
            // This guards the selected-days path against an empty choice by keeping the dialog
            // open.
            if (chosen.Count == 0)
            {
                MessageBox.Show(this, UiText.NoDateSelectedMessage(), UiText.ExportCdrTitle(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            ExportFullCdr = false;
            SelectedDates = chosen;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void FullCdrOption_CheckedChanged(object sender, EventArgs e)
        {
            UpdateControlState();
        }

        private void SelectedDatesOption_CheckedChanged(object sender, EventArgs e)
        {
            UpdateControlState();
        }

        /// <summary>
        /// ItemCheck fires before the item's new state is stored, so CheckedItems still shows the
        /// old set here. BeginInvoke runs the update after the change has landed.
        /// </summary>
        private void DateList_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            BeginInvoke(new Action(UpdateControlState));
        }

        private void SelectAllButton_Click(object sender, EventArgs e)
        {
            SetAllChecked(true);
        }

        private void ClearButton_Click(object sender, EventArgs e)
        {
            SetAllChecked(false);
        }

        /// <summary>
        /// Wraps a day so the list shows it through DateFormatter while keeping the DateTime for
        /// the export.
        /// </summary>
        private sealed class DayItem
        {
            public DateTime Day { get; }

            public DayItem(DateTime day)
            {
                Day = day.Date;
            }

            public override string ToString()
            {
                return DateFormatter.FormatDateOnly(Day);
            }
        }
    }
}
