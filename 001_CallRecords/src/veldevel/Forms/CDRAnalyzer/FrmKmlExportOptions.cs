/*
 * Lets an analyst edit a copy of the incident analysis options that control map export. Eight
 * checkboxes pick which layers appear, and three preset lists with optional free-text fields set
 * the sector width in degrees, the length in meters and the fill opacity in percent. The
 * constructor clones the passed options, seeds every control from that copy, and maps each stored
 * number back to a matching preset or to the custom field. On OK, the three TryGet methods turn
 * the selected item or the custom text into a checked number. Only when all three succeed are the
 * checkbox states and numbers written into Options and the dialog closed with OK, so Cancel leaves
 * Options as the untouched copy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using App;
using CallAnalysis;

namespace veldevel.Forms.CDRAnalyzer
{
    public class FrmKmlExportOptions : Form
    {
        private readonly CheckBox chkTowerLocations;
        private readonly CheckBox chkSectorAreas;
        private readonly CheckBox chkSectorBoundaries;
        private readonly CheckBox chkCellIds;
        private readonly CheckBox chkSiteIds;
        private readonly CheckBox chkSectorLabels;
        private readonly CheckBox chkAnalyticalCircles;
        private readonly CheckBox chkDataGprsActivity;
        private readonly ComboBox cmbSectorWidth;
        private readonly ComboBox cmbSectorLength;
        private readonly ComboBox cmbFillOpacity;
        /// <summary>
        /// The custom-value boxes are read only while their list shows the custom item; otherwise
        /// they stay hidden but keep their text.
        /// </summary>
        private readonly TextBox txtCustomWidth;
        private readonly TextBox txtCustomLength;
        private readonly TextBox txtCustomOpacity;
        private readonly Label lblCustomWidth;
        private readonly Label lblCustomLength;
        private readonly Label lblCustomOpacity;

        /// <summary>
        /// Holds the dialog's own copy of the options, which callers read after an OK result; it is
        /// written from the controls only in OkButton_Click.
        /// </summary>
        public IncidentAnalysisOptions Options { get; private set; }

        /// <summary>
        /// A null argument gives fresh default options; otherwise the caller's object is cloned, so
        /// edits here never reach it directly.
        /// </summary>
        public FrmKmlExportOptions(IncidentAnalysisOptions options = null)
        {
            Options = options != null ? CloneOptions(options) : new IncidentAnalysisOptions();
            Text = UiText.KmlOptionsTitle();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 520);
            Font = new Font(UiText.UiFontName(), 9f);

            GroupBox layersGroup = new GroupBox { Text = UiText.KmlLayersGroup(), Location = new Point(12, 12), Size = new Size(396, 220) };
            chkTowerLocations = new CheckBox { Text = UiText.KmlShowTowerLocations(), Location = new Point(16, 28), AutoSize = true, Checked = Options.ShowTowerLocations };
            chkSectorAreas = new CheckBox { Text = UiText.KmlShowSectorAreas(), Location = new Point(16, 52), AutoSize = true, Checked = Options.ShowSectorAreas };
            chkSectorBoundaries = new CheckBox { Text = UiText.KmlShowSectorBoundaries(), Location = new Point(16, 76), AutoSize = true, Checked = Options.ShowSectorBoundaries };
            chkCellIds = new CheckBox { Text = UiText.KmlShowCellIds(), Location = new Point(16, 100), AutoSize = true, Checked = Options.ShowCellIds };
            chkSiteIds = new CheckBox { Text = UiText.KmlShowSiteIds(), Location = new Point(16, 124), AutoSize = true, Checked = Options.ShowSiteIds };
            chkSectorLabels = new CheckBox { Text = UiText.KmlShowSectorLabels(), Location = new Point(220, 28), AutoSize = true, Checked = Options.ShowSectorLabels };
            chkAnalyticalCircles = new CheckBox { Text = UiText.KmlIncludeAnalyticalCircles(), Location = new Point(220, 52), AutoSize = true, Checked = Options.IncludeAnalyticalCircles };
            chkDataGprsActivity = new CheckBox { Text = UiText.KmlIncludeDataGprsActivity(), Location = new Point(16, 152), AutoSize = true, Checked = Options.IncludeDataGprsActivity };
            Label dataActivityNote = new Label { Text = UiText.KmlDataGprsActivityNote(), Location = new Point(34, 176), Size = new Size(350, 32), ForeColor = Color.DimGray };
            layersGroup.Controls.AddRange(new Control[] { chkTowerLocations, chkSectorAreas, chkSectorBoundaries, chkCellIds, chkSiteIds, chkSectorLabels, chkAnalyticalCircles, chkDataGprsActivity, dataActivityNote });

            GroupBox sectorGroup = new GroupBox { Text = UiText.KmlSectorGroup(), Location = new Point(12, 240), Size = new Size(396, 200) };

            Label widthLabel = new Label { Text = UiText.KmlSectorWidthLabel(), Location = new Point(16, 32), AutoSize = true };
            cmbSectorWidth = new ComboBox { Location = new Point(140, 28), Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbSectorWidth.Items.AddRange(new object[] { UiText.SectorWidth30(), UiText.SectorWidth45(), UiText.SectorWidth60(), UiText.SectorWidth65(), UiText.SectorWidth90(), UiText.SectorWidth120(), UiText.CustomOption() });
            lblCustomWidth = new Label { Text = UiText.KmlCustomDegreesLabel(), Location = new Point(270, 32), AutoSize = true, Visible = false };
            // The box starts with the stored width even when a preset will match, so picking the
            // custom item later shows the current value.
            txtCustomWidth = new TextBox { Location = new Point(340, 28), Width = 40, Text = Options.SectorWidthDegrees.ToString(UiText.WidthFormat()), Visible = false };
            // Runs before the SelectedIndexChanged handlers are attached, so for a value with no
            // matching preset it makes the custom label and box visible itself.
            SelectWidthPreset(Options.SectorWidthDegrees);

            Label lengthLabel = new Label { Text = UiText.KmlSectorLengthLabel(), Location = new Point(16, 68), AutoSize = true };
            cmbSectorLength = new ComboBox { Location = new Point(140, 64), Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbSectorLength.Items.AddRange(new object[] { UiText.SectorLength100(), UiText.SectorLength250(), UiText.SectorLength500(), UiText.SectorLength1000(), UiText.SectorLength2000(), UiText.SectorLength5000(), UiText.CustomOption() });
            lblCustomLength = new Label { Text = UiText.KmlCustomMetersLabel(), Location = new Point(270, 68), AutoSize = true, Visible = false };
            txtCustomLength = new TextBox { Location = new Point(340, 64), Width = 40, Text = Options.SectorLengthMeters.ToString(UiText.IntegerFormat()), Visible = false };
            SelectLengthPreset(Options.SectorLengthMeters);

            Label opacityLabel = new Label { Text = UiText.KmlFillOpacityLabel(), Location = new Point(16, 104), AutoSize = true };
            cmbFillOpacity = new ComboBox { Location = new Point(140, 100), Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbFillOpacity.Items.AddRange(new object[] { UiText.FillOpacity12(), UiText.FillOpacity15(), UiText.FillOpacity20(), UiText.FillOpacity22(), UiText.FillOpacity25(), UiText.FillOpacity30(), UiText.CustomOption() });
            lblCustomOpacity = new Label { Text = UiText.KmlCustomPercentLabel(), Location = new Point(270, 104), AutoSize = true, Visible = false };
            txtCustomOpacity = new TextBox { Location = new Point(340, 100), Width = 40, Text = Options.SectorFillOpacityPercent.ToString(UiText.IntegerFormat()), Visible = false };
            SelectOpacityPreset(Options.SectorFillOpacityPercent);

            Label sectorNote = new Label { Text = UiText.KmlSectorNote(), Location = new Point(16, 136), Size = new Size(360, 44), ForeColor = Color.DimGray };

            // Handlers are wired only after the starting presets are chosen, so those initial
            // selections do not run them.
            cmbSectorWidth.SelectedIndexChanged += SectorWidth_SelectedIndexChanged;
            cmbSectorLength.SelectedIndexChanged += SectorLength_SelectedIndexChanged;
            cmbFillOpacity.SelectedIndexChanged += FillOpacity_SelectedIndexChanged;
            // Each current index is reassigned after wiring; the visibility for the starting state
            // was already set by the preset-selection calls above.
            cmbSectorWidth.SelectedIndex = cmbSectorWidth.SelectedIndex;
            cmbSectorLength.SelectedIndex = cmbSectorLength.SelectedIndex;
            cmbFillOpacity.SelectedIndex = cmbFillOpacity.SelectedIndex;
            sectorGroup.Controls.AddRange(new Control[] { widthLabel, cmbSectorWidth, lblCustomWidth, txtCustomWidth, lengthLabel, cmbSectorLength, lblCustomLength, txtCustomLength, opacityLabel, cmbFillOpacity, lblCustomOpacity, txtCustomOpacity, sectorNote });

            // DialogResult.None keeps the form open on click so OkButton_Click can reject bad
            // custom values and set OK itself; as AcceptButton, Enter runs the same checks.
            Button okButton = new Button { Text = UiText.OkText(), DialogResult = DialogResult.None, Location = new Point(210, 460), Width = 100, Height = 32 };
            Button cancelButton = new Button { Text = UiText.CancelText(), DialogResult = DialogResult.Cancel, Location = new Point(318, 460), Width = 90, Height = 32 };
            okButton.Click += OkButton_Click;

            Controls.Add(layersGroup);
            Controls.Add(sectorGroup);
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            CancelButton = cancelButton;
            AcceptButton = okButton;
        }

        /// <summary>
        /// Checks the width, then the length, then the opacity, warning and stopping at the first
        /// failure; nothing is written into Options until all three pass, so a rejected click
        /// leaves the copy unchanged.
        /// </summary>
        private void OkButton_Click(object sender, EventArgs e)
        {
            if (!TryGetSectorWidth(out double widthDegrees))
            {
                MessageBox.Show(UiText.InvalidSectorWidthMessage(), UiText.InvalidSectorWidthTitle(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!TryGetSectorLength(out double lengthMeters))
            {
                MessageBox.Show(UiText.InvalidSectorLengthMessage(), UiText.InvalidSectorLengthTitle(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!TryGetFillOpacity(out int opacityPercent))
            {
                MessageBox.Show(UiText.InvalidFillOpacityMessage(), UiText.InvalidFillOpacityTitle(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Options.ShowTowerLocations = chkTowerLocations.Checked;
            Options.ShowSectorAreas = chkSectorAreas.Checked;
            Options.ShowSectorBoundaries = chkSectorBoundaries.Checked;
            Options.ShowCellIds = chkCellIds.Checked;
            Options.ShowSiteIds = chkSiteIds.Checked;
            Options.ShowSectorLabels = chkSectorLabels.Checked;
            Options.IncludeAnalyticalCircles = chkAnalyticalCircles.Checked;
            Options.IncludeDataGprsActivity = chkDataGprsActivity.Checked;
            Options.SectorWidthDegrees = widthDegrees;
            Options.SectorLengthMeters = lengthMeters;
            Options.SectorFillOpacityPercent = opacityPercent;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Presets always succeed, while the custom item needs text that parses as a double from 1
        /// to 360 inclusive; for example "45.5" gives 45.5, and "0" or "400" give false.
        /// </summary>
        private bool TryGetSectorWidth(out double degrees)
        {
            // This is the starting value; with no selection the item text falls back to the 120
            // preset label, so the result is 120.
            degrees = 120d;
            string selected = cmbSectorWidth.SelectedItem?.ToString() ?? UiText.SectorWidth120();
            if (selected == UiText.CustomOption())
                return double.TryParse(txtCustomWidth.Text.Trim(), out degrees) && degrees >= 1d && degrees <= 360d;

            int preset;
            if (selected == UiText.SectorWidth30())
                preset = 30;
            else if (selected == UiText.SectorWidth45())
                preset = 45;
            else if (selected == UiText.SectorWidth60())
                preset = 60;
            else if (selected == UiText.SectorWidth65())
                preset = 65;
            else if (selected == UiText.SectorWidth90())
                preset = 90;
            else
                preset = 120;

            degrees = preset;
            return true;
        }

        /// <summary>
        /// Uses the same scheme as the width: custom text must parse as a double from 10 to 50000
        /// inclusive, so "750" gives 750 and "5" gives false. Because 2000 is both the start value
        /// and the fallthrough, its label needs no branch of its own.
        /// </summary>
        private bool TryGetSectorLength(out double meters)
        {
            meters = 2000d;
            string selected = cmbSectorLength.SelectedItem?.ToString() ?? UiText.SectorLength2000();
            if (selected == UiText.CustomOption())
                return double.TryParse(txtCustomLength.Text.Trim(), out meters) && meters >= 10d && meters <= 50000d;

            int preset;
            if (selected == UiText.SectorLength100())
                preset = 100;
            else if (selected == UiText.SectorLength250())
                preset = 250;
            else if (selected == UiText.SectorLength500())
                preset = 500;
            else if (selected == UiText.SectorLength1000())
                preset = 1000;
            else if (selected == UiText.SectorLength5000())
                preset = 5000;
            else
                preset = 2000;

            meters = preset;
            return true;
        }

        /// <summary>
        /// Opacity uses whole percents: custom text must parse as an int from 5 to 80 inclusive, so
        /// "12.5" fails the parse and "90" fails the range. The value 12 is both the default and
        /// the fallthrough.
        /// </summary>
        private bool TryGetFillOpacity(out int percent)
        {
            percent = 12;
            string selected = cmbFillOpacity.SelectedItem?.ToString() ?? UiText.FillOpacity12();
            if (selected == UiText.CustomOption())
                return int.TryParse(txtCustomOpacity.Text.Trim(), out percent) && percent >= 5 && percent <= 80;

            int preset;
            if (selected == UiText.FillOpacity15())
                preset = 15;
            else if (selected == UiText.FillOpacity20())
                preset = 20;
            else if (selected == UiText.FillOpacity22())
                preset = 22;
            else if (selected == UiText.FillOpacity25())
                preset = 25;
            else if (selected == UiText.FillOpacity30())
                preset = 30;
            else
                preset = 12;

            percent = preset;
            return true;
        }

        /// <summary>
        /// Compares the stored width with each preset number using a 0.1 tolerance, so 45.05
        /// selects the 45 item. With no match it selects the custom item and shows its field with
        /// the exact value.
        /// </summary>
        private void SelectWidthPreset(double degrees)
        {
            // Each candidate goes through double.Parse, so every candidate string must be numeric
            // in the current culture for the constructor to finish.
            string preset = new[] { UiText.Number30(), UiText.Number45(), UiText.Number60(), UiText.Number65(), UiText.Number90(), UiText.Number120() }
                .FirstOrDefault(value => Math.Abs(double.Parse(value) - degrees) < 0.1);
            if (preset != null)
            {
                // The item is selected by text, so the number joined with the suffix must equal
                // one of the strings added to the list.
                cmbSectorWidth.SelectedItem = preset + UiText.DegreeSuffix();
                return;
            }

            cmbSectorWidth.SelectedItem = UiText.CustomOption();
            txtCustomWidth.Text = degrees.ToString(UiText.WidthFormat());
            lblCustomWidth.Visible = true;
            txtCustomWidth.Visible = true;
        }

        /// <summary>
        /// Array.Find returns the default tuple when nothing lies within 0.1 m, and that tuple's
        /// Label is null. The null check that follows is how the no-match case is detected, for
        /// example 300 m falls to the custom item.
        /// </summary>
        private void SelectLengthPreset(double meters)
        {
            (string Label, double Meters) preset = Array.Find(new (string Label, double Meters)[]
            {
                (UiText.SectorLength100(), 100d),
                (UiText.SectorLength250(), 250d),
                (UiText.SectorLength500(), 500d),
                (UiText.SectorLength1000(), 1000d),
                (UiText.SectorLength2000(), 2000d),
                (UiText.SectorLength5000(), 5000d),
            }, item => Math.Abs(item.Meters - meters) < 0.1);
            if (preset.Label != null)
            {
                cmbSectorLength.SelectedItem = preset.Label;
                return;
            }

            cmbSectorLength.SelectedItem = UiText.CustomOption();
            // The custom field gets the stored value, and both field and label are shown because
            // the handlers are not wired yet.
            txtCustomLength.Text = meters.ToString(UiText.IntegerFormat());
            lblCustomLength.Visible = true;
            txtCustomLength.Visible = true;
        }

        /// <summary>
        /// Opacity is an int, so matching is exact rather than within a tolerance; for example 18
        /// selects the custom item and shows 18 in its field.
        /// </summary>
        private void SelectOpacityPreset(int percent)
        {
            (string Label, int Percent) preset = Array.Find(new (string Label, int Percent)[]
            {
                (UiText.FillOpacity12(), 12),
                (UiText.FillOpacity15(), 15),
                (UiText.FillOpacity20(), 20),
                (UiText.FillOpacity22(), 22),
                (UiText.FillOpacity25(), 25),
                (UiText.FillOpacity30(), 30),
            }, item => item.Percent == percent);
            if (preset.Label != null)
            {
                cmbFillOpacity.SelectedItem = preset.Label;
                return;
            }

            cmbFillOpacity.SelectedItem = UiText.CustomOption();
            txtCustomOpacity.Text = percent.ToString(UiText.IntegerFormat());
            lblCustomOpacity.Visible = true;
            txtCustomOpacity.Visible = true;
        }

        /// <summary>
        /// Copies every option field into a new object, so the dialog's edits stay off the caller's
        /// instance. Both lists are copied into new lists, and a null list becomes an empty one.
        /// </summary>
        private static IncidentAnalysisOptions CloneOptions(IncidentAnalysisOptions source)
        {
            return new IncidentAnalysisOptions
            {
                FirId = source.FirId,
                FirNo = source.FirNo,
                PsName = source.PsName,
                MobileScopeLabel = source.MobileScopeLabel,
                DatasetIds = source.DatasetIds != null ? new List<int>(source.DatasetIds) : new List<int>(),
                MobileNumbers = source.MobileNumbers != null ? new List<string>(source.MobileNumbers) : new List<string>(),
                StartDate = source.StartDate,
                EndDate = source.EndDate,
                ImeiFilter = source.ImeiFilter,
                ContactSearch = source.ContactSearch,
                IsFilteredExport = source.IsFilteredExport,
                FilterDescription = source.FilterDescription,
                Incident = source.Incident,
                AnalyticalRadiusMeters = source.AnalyticalRadiusMeters,
                IncludeAnalyticalCircles = source.IncludeAnalyticalCircles,
                IncludeBeforeDuringAfter = source.IncludeBeforeDuringAfter,
                IncludeIncidentLocation = source.IncludeIncidentLocation,
                IncludeDataGprsActivity = source.IncludeDataGprsActivity,
                WindowBefore = source.WindowBefore,
                WindowAfter = source.WindowAfter,
                OutputPath = source.OutputPath,
                ShowTowerLocations = source.ShowTowerLocations,
                ShowSectorAreas = source.ShowSectorAreas,
                ShowSectorBoundaries = source.ShowSectorBoundaries,
                ShowCellIds = source.ShowCellIds,
                ShowSiteIds = source.ShowSiteIds,
                ShowSectorLabels = source.ShowSectorLabels,
                SectorFillOpacityPercent = source.SectorFillOpacityPercent,
                SectorWidthDegrees = source.SectorWidthDegrees,
                SectorLengthMeters = source.SectorLengthMeters,
            };
        }

        /// <summary>
        /// Shows the custom label and box only while the custom item is selected. Hiding them keeps
        /// their text, which the TryGet methods ignore unless the custom item is chosen.
        /// </summary>
        private void SectorWidth_SelectedIndexChanged(object sender, EventArgs e)
        {
            bool custom = cmbSectorWidth.SelectedItem?.ToString() == UiText.CustomOption();
            lblCustomWidth.Visible = custom;
            txtCustomWidth.Visible = custom;
        }

        private void SectorLength_SelectedIndexChanged(object sender, EventArgs e)
        {
            bool custom = cmbSectorLength.SelectedItem?.ToString() == UiText.CustomOption();
            lblCustomLength.Visible = custom;
            txtCustomLength.Visible = custom;
        }

        private void FillOpacity_SelectedIndexChanged(object sender, EventArgs e)
        {
            bool custom = cmbFillOpacity.SelectedItem?.ToString() == UiText.CustomOption();
            lblCustomOpacity.Visible = custom;
            txtCustomOpacity.Visible = custom;
        }
    }
}
