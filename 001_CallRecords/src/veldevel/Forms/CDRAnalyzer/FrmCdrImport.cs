/*
 * Runs the import dialog: the user enters case details, picks a file, reviews and corrects the
 * detected column mapping, then starts a two-phase background import. Choosing a file asks the
 * importer for a mapping and applies any selected profile to it. The field list and the preview
 * grid are then refilled from that one shared mapping, and later column edits and profile switches
 * change the same mapping and refresh both views. The import first parses for header corrections
 * and shows a correction dialog when needed, then imports with progress shown on the UI thread and
 * a cancellation token shared with the cancel buttons and form closing. Two suppress flags stop
 * code-driven combo changes from re-running the case lookup or the profile handler.
 */
using CallAnalysis;
using CallRecords;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using CallRecord = CallRecords.CallRecord;
using ImportProfile = CallRecords.ImportProfile;

namespace veldevel.Forms.CDRAnalyzer
{
    public partial class FrmCdrImport : Form
{

/// <summary>
/// Maps preview column names, ignoring case, to the header texts shown in the grid. LoadPreview
/// falls back to the raw column name when a name has no entry here.
/// </summary>
private static readonly Dictionary<string, string> DetectedFieldLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
{
    [App.UiText.edx()] = App.UiText.fyy(),
    [App.UiText.enh()] = App.UiText.gxs(),
    [App.UiText.emx()] = App.UiText.emz(),
    [App.UiText.ena()] = App.UiText.eli(),
    [App.UiText.edz()] = App.UiText.eoc(),
    [App.UiText.eeb()] = App.UiText.eeb(),
    [App.UiText.ejs()] = App.UiText.elm(),
    [App.UiText.ejb()] = App.UiText.ell(),
    [App.UiText.ecz()] = App.UiText.elj(),
    [App.UiText.eda()] = App.UiText.elk(),
    [App.UiText.edc()] = App.UiText.ent(),
    [App.UiText.edd()] = App.UiText.eql(),
    [App.UiText.ede()] = App.UiText.eqm(),
    [App.UiText.edb()] = App.UiText.edb(),
    [App.UiText.env()] = App.UiText.gxt(),
    [App.UiText.eea()] = App.UiText.eea(),
    [App.UiText.edn()] = App.UiText.edn(),
    [App.UiText.esg()] = App.UiText.esg(),
    [App.UiText.esh()] = App.UiText.gxu()
};

/// <summary>
/// Every lookup and write in this dialog goes through this service: cases, profiles, mapping
/// detection, preview and the import itself. It is passed in, not created here.
/// </summary>
private readonly CallRecordImporter importer;
        private string filePath;
        /// <summary>
        /// The mapping detected for the current file. It is null until a file is analysed and again
        /// after ResetForNextImport, and the Import button stays disabled while it is null.
        /// </summary>
        private CallRecord detectedMapping;
        private readonly int sourceId;
        private readonly string initialFirNo;
        private readonly string[] selectedColumns;
        /// <summary>
        /// Set while LoadProfiles or the reset button change the profile combo, so
        /// cmbProfileSelection_SelectedIndexChanged ignores those changes instead of re-applying a
        /// profile.
        /// </summary>
        private bool suppressProfileEvents;
        /// <summary>
        /// When given, the FIR and incident pickers start checked and filled with this value.
        /// Otherwise they start unchecked, and the import then asks for an incident date-time.
        /// </summary>
        private readonly DateTime? defaultIncidentDate;
        /// <summary>
        /// Set while code writes the FIR combo, the PS box or the case fields, so the
        /// SelectedIndexChanged and Leave handlers do not re-enter ApplySelectedCase.
        /// </summary>
        private bool suppressCaseEvents;

        /// <summary>
        /// These case-detail controls are built in code by BuildCaseDetailsGroup, not by the
        /// designer, so they stay null until the constructor has called it.
        /// </summary>
        private ComboBox cmbFirNo;
        private DateTimePicker dtpFirDate;
        private DateTimePicker dtpIncidentDateTime;
        private TextBox txtUnderSection;
        private TextBox txtPsName;
        private Label lblFirNo;
        private Label lblFirDate;
        private Label lblIncidentDateTime;
        private Label lblUnderSection;
        private Label lblPsName;
        private GroupBox grpCaseDetails;
        /// <summary>
        /// Id returned by SaveRule for the case of the last import attempt that passed validation.
        /// It is set even when the user declines the import afterwards.
        /// </summary>
        public int ImportedCaseId
        {
            get { return importedCaseId; }
            private set { importedCaseId = value; }
        }

        /// <summary>
        /// Id of the last dataset imported in this dialog session. A value above zero makes both
        /// Cancel and closing the window report DialogResult.OK.
        /// </summary>
        public int ImportedDatasetId
        {
            get { return importedDatasetId; }
            private set { importedDatasetId = value; }
        }
        /// <summary>
        /// Taken from the last progress report: Done when it is above zero, otherwise Total.
        /// </summary>
        public int ImportedRecordCount
        {
            get { return importedRecordCount; }
            private set { importedRecordCount = value; }
        }
        private int importedCaseId;
        /// <summary>
        /// True between SetImporting(true) and SetImporting(false). It blocks a second import from
        /// starting, and it turns Cancel and form closing into cancellation requests.
        /// </summary>
        private bool isImporting = false;
        private System.Threading.CancellationTokenSource importCts = null;          // lets the user cancel a running import
        private System.Windows.Forms.Panel pnlProgress;
        private System.Windows.Forms.ProgressBar prgImport;
        private System.Windows.Forms.Label lblProgress;
        private System.Windows.Forms.Button btnCancelImport;
        private System.Windows.Forms.Label lblStatus;
        private int importedDatasetId = 0;
        private int importedRecordCount = 0;
        /// <summary>
        /// Last Done and Total seen by OnImportProgress, capped at int.MaxValue. They keep their
        /// values from an earlier run until a new report overwrites them.
        /// </summary>
        private int lastDone = 0;
        private int lastTotal = 0;
        /// <summary>
        /// Number of records the preview asks the importer for.
        /// </summary>
        private const int PreviewRecordCount = 10;

        /// <summary>
        /// Field labels whose detected column disagrees with the selected profile; AddFieldItem
        /// paints those rows orange. The list is replaced on each profile check, never appended to.
        /// </summary>
        private System.Collections.Generic.List<string> mismatchedFields = new System.Collections.Generic.List<string>();

        /// <summary>
        /// The order of these calls matters. The designer controls must exist before the grid, the
        /// profile list and the code-built case group are set up. The progress panel is built last
        /// because its position comes from the profile group and buttons that LayoutControls has
        /// just placed.
        /// </summary>
        public FrmCdrImport(CallRecordImporter importer, int sourceId, string[] selectedColumns, string initialFirNo = null, DateTime? defaultIncidentDate = null)
        {
            this.InitializeComponent();
            this.importer = importer;
            this.sourceId = sourceId;
            this.initialFirNo = initialFirNo;
            this.selectedColumns = null;
            this.defaultIncidentDate = defaultIncidentDate;

            this.ConfigurePreviewGrid();
            // No id is passed, so the importer's active profile, if any, is preselected before a
            // file is chosen. suppressProfileEvents keeps that selection from analysing anything.
            this.LoadProfiles(null);

            this.BuildCaseDetailsGroup();

            this.BuildProgressPanel();
        }

        /// <summary>
        /// Builds the case group and wires its events, lays out the whole dialog, fills the FIR
        /// list and, when an initial FIR number was given, looks up the matching saved case.
        /// </summary>
        private void BuildCaseDetailsGroup()
        {
            this.grpCaseDetails = new GroupBox
            {
                Text = App.UiText.gtu(),
                Size = new Size(420, 90)
            };

            this.lblFirNo = new Label { Text = App.UiText.gtv(), AutoSize = true };
            // The combo holds CaseListItem objects, and their ToString text is what the list shows
            // and autocompletes.
            this.cmbFirNo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDown,          // editable; the user can type a new FIR number
                AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = AutoCompleteSource.ListItems
            };
            // Picking an item, leaving the FIR box and leaving the PS box all call
            // ApplySelectedCase, so a case is found whether it is picked or typed.
            this.cmbFirNo.SelectedIndexChanged += this.cmbFirNo_SelectedIndexChanged;
            this.cmbFirNo.Leave += this.cmbFirNo_Leave;

            this.lblFirDate = new Label { Text = App.UiText.gtw(), AutoSize = true };
            this.dtpFirDate = new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = App.UiText.eiw(),
                ShowCheckBox = true,
                Checked = this.defaultIncidentDate.HasValue
            };
            if (this.defaultIncidentDate.HasValue)
            {
                this.dtpFirDate.Value = this.defaultIncidentDate.Value.Date;
            }

            // The FIR date picker is created but kept hidden. TryBuildCaseDetails takes the FIR
            // date from the incident picker instead.
            this.lblFirDate.Visible = false;
            this.dtpFirDate.Visible = false;

            this.lblIncidentDateTime = new Label { Text = App.UiText.gtx(), AutoSize = true };
            this.dtpIncidentDateTime = new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = App.UiText.eit(),
                ShowCheckBox = true,
                Checked = this.defaultIncidentDate.HasValue
            };
            if (this.defaultIncidentDate.HasValue)
            {
                this.dtpIncidentDateTime.Value = this.defaultIncidentDate.Value;
            }

            this.lblUnderSection = new Label { Text = App.UiText.gty(), AutoSize = true };
            this.txtUnderSection = new TextBox();

            this.lblPsName = new Label { Text = App.UiText.gtz(), AutoSize = true };
            this.txtPsName = new TextBox();
            this.txtPsName.Leave += this.txtPsName_Leave;

            this.grpCaseDetails.Controls.AddRange(new Control[] { this.lblFirNo, this.cmbFirNo, this.lblFirDate, this.dtpFirDate, this.lblIncidentDateTime, this.dtpIncidentDateTime, this.lblUnderSection, this.txtUnderSection, this.lblPsName, this.txtPsName });
            this.Controls.Add(this.grpCaseDetails);

            this.LayoutControls();
            this.RefreshCaseList();

            // The initial number is written with events suppressed and then looked up once. If
            // several saved cases share that number and no PS name is set, the lookup leaves the
            // fields unfilled.
            if (!string.IsNullOrWhiteSpace(this.initialFirNo))
            {
                this.suppressCaseEvents = true;
                this.cmbFirNo.Text = this.initialFirNo.Trim();
                this.suppressCaseEvents = false;
                this.ApplySelectedCase();
            }
        }

        // lays out the case details, file, mapping, preview and profile sections
        private void LayoutControls()
        {
            // With these values x0 = 12 + 300 + 10 = 322 and regionW = 816 - 300 - 10 = 506, so
            // the right-hand region runs from x 322 to 828.
            int width = 816;
            int leftW = 300;                // detected fields column
            int pad = 12;
            int gap = 10;
            int x0 = pad + leftW + gap;     // left edge of the right-hand region
            int regionW = width - leftW - gap;
            int y = 10;

            int topLblY = y + 2;
            this.lblFormatInfo.Location = new Point(pad, topLblY);
            this.lblFormatInfo.AutoSize = true;
            this.lblFormatInfo.Anchor = AnchorStyles.Left | AnchorStyles.Top;


            int topRowY = topLblY + 20;
            int actionsTop = y;

            int caseHeight = 90;
            int bw = 88;

            int formH = 30;
            int rowH = 30;
            int gapH = 8;

            if (this.grpCaseDetails != null)
            {
                this.grpCaseDetails.Location = new Point(x0, actionsTop);
                this.grpCaseDetails.Size = new Size(regionW, caseHeight);
                this.grpCaseDetails.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
                this.LayoutCaseDetails(regionW);
            }

            // The file row starts at 10 + 90 + 8 = 108, below the case group. The path box is 506
            // - 88 - 4 = 414 wide and Browse sits at x 322 + 506 - 88 = 740.
            int filesTop = actionsTop + caseHeight + gapH;

            this.txtFilePath.Location = new Point(x0, filesTop);
            this.txtFilePath.Size = new Size(regionW - bw - 4, 23);
            this.txtFilePath.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;

            this.btnBrowse.Location = new Point(x0 + regionW - bw, filesTop - 1);
            this.btnBrowse.Size = new Size(bw, 25);
            this.btnBrowse.Anchor = AnchorStyles.Right | AnchorStyles.Top;

            filesTop += formH;
            this.lblDetectedProfile.AutoSize = true;
            this.lblDetectedProfile.Location = new Point(x0, filesTop + 4);
            this.lblDetectedProfile.Anchor = AnchorStyles.Left | AnchorStyles.Top;

            // The manual-profile box starts after the label's preferred width plus 8, but never
            // closer than 120 pixels to x0, so a short label still leaves a fixed column.
            int infoLblW = Math.Max(120, this.lblDetectedProfile.PreferredWidth + 8);
            this.txtManualProfile.Location = new Point(x0 + infoLblW, filesTop);
            this.txtManualProfile.Size = new Size(Math.Max(80, regionW - infoLblW), 23);
            this.txtManualProfile.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;

            filesTop += rowH;
            // After the two rows filesTop is 168, so the mapping group's height is max(300, 168 -
            // 32 + 80) + 150 = 450 and it runs from y 32 down to 482.
            int topRegionHeight = Math.Max(300, filesTop - topRowY + 80) + 150;
            this.grpDetectedMapping.Location = new Point(pad, topRowY);
            this.grpDetectedMapping.Size = new Size(leftW, topRegionHeight);
            this.grpDetectedMapping.Anchor = AnchorStyles.Left | AnchorStyles.Top;

            this.colField.Width = 150;
            this.colValue.Width = 130;

            int previewBottom = topRowY + topRegionHeight;
            // The preview fills the right-hand region from 168 down to the mapping group's bottom:
            // 482 - 168 = 314 pixels, with 140 as a floor.
            int previewH = Math.Max(140, previewBottom - filesTop);
            this.grpPreview.Location = new Point(x0, filesTop);
            this.grpPreview.Size = new Size(regionW, previewH);
            this.grpPreview.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;

            int profileTop = previewBottom + 6;
            this.grpProfileActions.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
            this.grpProfileActions.Location = new Point(pad, profileTop);
            this.grpProfileActions.Size = new Size(width, 130);

            if (this.lblProfileUsageInfo != null)
            {
                this.lblProfileUsageInfo.AutoSize = false;
                this.lblProfileUsageInfo.Location = new Point(97, 92);
                this.lblProfileUsageInfo.Size = new Size(width - 112, 30);
                this.lblProfileUsageInfo.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
            }
            // The profile group sits at 488 and is 130 high, so its bottom is 618. The buttons go
            // at 626 and the client height becomes 626 + 30 + 8 = 664, while the width stays fixed
            // at 840.
            int profileBottom = this.grpProfileActions.Bottom + 8;
            int desiredHeight = profileBottom + 30 + 8;
            this.ClientSize = new Size(840, desiredHeight);

            this.LayoutButtons(profileBottom);
            // Raises these controls in the z-order so they draw above any other control they
            // overlap.
            this.grpCaseDetails?.BringToFront();
            this.lblDetectedProfile.BringToFront();
            this.txtManualProfile.BringToFront();
        }
        /// <summary>
        /// Places Cancel and Import on one row at pb, aligned to the right edge of the client area;
        /// with no argument the row sits 10 pixels below the profile group. For width 840, Cancel
        /// starts at 640 and Import at 738, leaving 8 pixels between them.
        /// </summary>
        private void LayoutButtons(int? profileBottom = null)
        {
            int pb = profileBottom ?? (this.grpProfileActions.Bottom + 10);
            this.btnCancel.Anchor = AnchorStyles.Right | AnchorStyles.Top;
            this.btnImport.Anchor = AnchorStyles.Right | AnchorStyles.Top;
            this.btnCancel.Size = new Size(90, 30);
            this.btnImport.Size = new Size(90, 30);
            this.btnCancel.Location = new Point(this.ClientSize.Width - 200, pb);
            this.btnImport.Location = new Point(this.ClientSize.Width - 102, pb);
        }

        // FIR number / incident time on the first row, section / police station on the second
        private void LayoutCaseDetails(int clientWidth)
        {
            if (this.cmbFirNo == null || this.grpCaseDetails == null)
            {
                return;
            }

            int y1 = 22;
            int rowGap = y1 + 28;
            int vgap = 6;
            int colGap = 12;                                 // second column starts at half the inner width

            // For the 506-pixel region half = (506 - 20 - 12) / 2 = 237, so the labels in the
            // second column start at 10 + 237 + 12 = 259. Each input starts 6 pixels after its
            // label's preferred width, and that width has a floor.
            int half = (clientWidth - 20 - colGap) / 2;
            this.lblFirNo.Location = new Point(10, y1 + 3);
            int c1w = Math.Max(55, this.lblFirNo.PreferredWidth);
            this.cmbFirNo.Location = new Point(10 + c1w + vgap, y1);
            this.cmbFirNo.Width = Math.Max(90, half - c1w - vgap);
            this.lblIncidentDateTime.Location = new Point(10 + half + colGap, y1 + 3);
            int c2w = Math.Max(62, this.lblIncidentDateTime.PreferredWidth);
            this.dtpIncidentDateTime.Location = new Point(this.lblIncidentDateTime.Left + (c2w + vgap), y1);
            // The right-hand inputs stretch to 10 pixels short of the group's right edge, down to
            // a minimum width.
            this.dtpIncidentDateTime.Width = Math.Max(140, clientWidth - this.dtpIncidentDateTime.Left - 10);

            this.lblUnderSection.Location = new Point(10, rowGap + 3);
            int c3w = Math.Max(40, this.lblUnderSection.PreferredWidth);
            this.txtUnderSection.Location = new Point(10 + c3w + vgap, rowGap);
            this.txtUnderSection.Width = Math.Max(120, half - c3w - vgap);
            this.lblPsName.Location = new Point(10 + half + colGap, rowGap + 3);
            int c4w = Math.Max(28, this.lblPsName.PreferredWidth);
            this.txtPsName.Location = new Point(this.lblPsName.Left + (c4w + vgap), rowGap);
            this.txtPsName.Width = Math.Max(100, clientWidth - this.txtPsName.Left - 10);
        }
        // refreshes the combo list from every saved case that has a FIR number
        private void RefreshCaseList()
        {
            if (this.cmbFirNo == null)
            {
                return;
            }
            this.suppressCaseEvents = true;
            // The typed text is saved because clearing the items can also clear the editable
            // combo's text. It is written back afterwards while events are still suppressed.
            string text = this.cmbFirNo.Text;
            this.cmbFirNo.BeginUpdate();
            this.cmbFirNo.Items.Clear();
            try
            {
                // If reading the saved cases fails, the list is left empty or partly filled and no
                // message is shown. A typed FIR number still works.
                foreach (CaseDetails cdrCaseRecord in this.importer.GetRules())
                {
                    if (!string.IsNullOrWhiteSpace(cdrCaseRecord.FirNo))
                    {
                        this.cmbFirNo.Items.Add(new FrmCdrImport.CaseListItem(cdrCaseRecord));
                    }
                }
            }
            catch
            {
            }
            this.cmbFirNo.EndUpdate();
            if (!string.IsNullOrWhiteSpace(text))
            {
                this.cmbFirNo.Text = text;
            }
            this.suppressCaseEvents = false;
        }

        // when the user picks a saved case in the combo (or types one that was saved before), fills the FIR date/time, section and police station from the saved case.
        private void ApplySelectedCase()
        {
            if (this.suppressCaseEvents || this.cmbFirNo == null)
            {
                return;
            }
            // A picked list item takes priority. Otherwise the typed FIR number, and the PS name
            // if filled, are matched against the saved cases.
            CaseDetails cdrCaseRecord = null;
            FrmCdrImport.CaseListItem item = this.cmbFirNo.SelectedItem as FrmCdrImport.CaseListItem;
            if (item != null && item.Case != null)
            {
                cdrCaseRecord = item.Case;
            }
            else
            {
                string s = (this.cmbFirNo.Text ?? App.UiText.dtb()).Trim();
                string b = ((this.txtPsName != null) ? this.txtPsName.Text : App.UiText.dtb() ?? App.UiText.dtb()).Trim();

                // Text in CaseListItem's display form is split back into FIR number and PS name at
                // the first separator. For example, "45" plus separator plus "Central" gives FIR
                // "45" and, only when the PS box is empty, PS "Central". The split values are
                // written back to the controls.
                if (s.Contains(App.UiText.fsq(), StringComparison.Ordinal))
                {
                    string[] parts = s.Split(new string[] { App.UiText.fsq() }, 2, StringSplitOptions.None);
                    s = (parts[0] ?? App.UiText.dtb()).Trim();
                    if (parts.Length > 1 && string.IsNullOrEmpty(b))
                    {
                        b = (parts[1] ?? App.UiText.dtb()).Trim();
                    }
                    this.suppressCaseEvents = true;
                    this.cmbFirNo.Text = s;
                    if (!string.IsNullOrEmpty(b) && this.txtPsName != null)
                    {
                        this.txtPsName.Text = b;
                    }
                    this.suppressCaseEvents = false;
                    }
                    // There is nothing to look up without a FIR number.
                    if (string.IsNullOrEmpty(s)) return;

                try
                {
                    // With a PS name, the importer's FindRule does the lookup. Without one, the
                    // FIR number must match exactly one saved case, ignoring case and surrounding
                    // spaces, because two cases with the same number at different stations cannot
                    // be told apart.
                    if (!string.IsNullOrEmpty(b))
                    {
                        cdrCaseRecord = this.importer.FindRule(s, b);
                    }
                    else
                    {
                        var list = (from c in this.importer.GetRules()
                                    where string.Equals((c.FirNo ?? App.UiText.dtb()).Trim(), s, StringComparison.OrdinalIgnoreCase)
                                    select c).ToList();
                        if (list.Count == 1)
                        {
                            cdrCaseRecord = list[0];
                        }
                    }
                }
                catch
                {
                    // A failed lookup leaves the fields as they are.
                    return;
                }
            }
            if (cdrCaseRecord == null) return;

            // Only values the saved case holds are copied. An unset FIR date or incident time
            // leaves that picker as it was, while section and PS are always replaced.
            this.suppressCaseEvents = true;
            this.cmbFirNo.Text = (cdrCaseRecord.FirNo ?? App.UiText.dtb()).Trim();
            if (cdrCaseRecord.FirDated.HasValue)
            {
                this.dtpFirDate.Value = cdrCaseRecord.FirDated.Value.Date;
                this.dtpFirDate.Checked = true;
            }
            if (cdrCaseRecord.IncidentDateTime.HasValue)
            {
                this.dtpIncidentDateTime.Value = cdrCaseRecord.IncidentDateTime.Value;
                this.dtpIncidentDateTime.Checked = true;
            }
            this.txtUnderSection.Text = cdrCaseRecord.UnderSection ?? App.UiText.dtb();
            this.txtPsName.Text = cdrCaseRecord.PsName ?? App.UiText.dtb();
            this.suppressCaseEvents = false;
            return;
        }
        /// <summary>
        /// Checks in a fixed order: FIR number, checked incident picker, section, then PS name. It
        /// returns false with the message of the first failure, or true with a new CaseDetails
        /// built from the trimmed values.
        /// </summary>
        private bool TryBuildCaseDetails(out CaseDetails cdrCaseRecord, out string text)
        {
            cdrCaseRecord = null;
            text = null;

            string text2 = (this.cmbFirNo != null ? this.cmbFirNo.Text : App.UiText.dtb() ?? App.UiText.dtb()).Trim();
            if (string.IsNullOrEmpty(text2))
            {
                text = App.UiText.gua();
                return false;
            }
            if (!this.dtpIncidentDateTime.Checked)
            {
                text = App.UiText.gub();
                return false;
            }
            string text3 = (this.txtUnderSection != null ? this.txtUnderSection.Text : App.UiText.dtb() ?? App.UiText.dtb()).Trim();
            if (string.IsNullOrEmpty(text3))
            {
                text = App.UiText.guc();
                return false;
            }
            string text4 = (this.txtPsName != null ? this.txtPsName.Text : App.UiText.dtb() ?? App.UiText.dtb()).Trim();
            if (string.IsNullOrEmpty(text4))
            {
                text = App.UiText.gud();
                return false;
            }

            // The incident picker is always checked at this point, so FirDated is the incident's
            // date part. An incident at 14:30 on a day gives that same day at 00:00.
            DateTime? firDate;
            if (this.dtpIncidentDateTime.Checked)
            {
                firDate = new DateTime?(this.dtpIncidentDateTime.Value.Date);
            }
            else
            {
                firDate = (this.dtpFirDate.Checked ? new DateTime?(this.dtpFirDate.Value.Date) : null);
            }

            cdrCaseRecord = new CaseDetails
            {
                FirNo = text2,
                FirDated = firDate,
                IncidentDateTime = new DateTime?(this.dtpIncidentDateTime.Value),
                UnderSection = text3,
                PsName = text4
            };
            return true;
        }

        // builds the progress banner (status text, progress bar, cancel button) and the status line beside the buttons
        private void BuildProgressPanel()
        {
            // The buttons are laid out first, with the default offset, so the panel and the status
            // label can be placed from their final positions. With the profile group's bottom at
            // 618, Import sits at 628, the panel's top is max(620, 628 - 40) = 620, and the status
            // label starts at 634.
            this.LayoutButtons();
            this.pnlProgress = new System.Windows.Forms.Panel
            {
                Height = 36,
                Width = this.ClientSize.Width,
                Left = 0,

                Top = Math.Max(this.grpProfileActions.Bottom + 2, this.btnImport.Top - 36 - 4),
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top,
                Visible = false,
                Padding = new Padding(8, 6, 8, 6),

                BackColor = System.Drawing.Color.FromArgb(240, 244, 248)
            };

            this.btnCancelImport = new System.Windows.Forms.Button
            {
                Text = App.UiText.gfx(),
                Width = 80,
                Dock = DockStyle.Right,

                FlatStyle = FlatStyle.Flat,
                BackColor = System.Drawing.Color.FromArgb(200, 70, 70),
                ForeColor = System.Drawing.Color.White,
                Font = new System.Drawing.Font(App.UiText.dso(), 8.5f)
            };
            this.btnCancelImport.FlatAppearance.BorderSize = 0;
            this.btnCancelImport.Click += new System.EventHandler(this.btnCancelImport_Click);

            this.prgImport = new System.Windows.Forms.ProgressBar
            {
                Width = 180,
                Dock = DockStyle.Left,
                Style = ProgressBarStyle.Continuous,
                Minimum = 0,
                Maximum = 100
            };

            this.lblProgress = new System.Windows.Forms.Label
            {

                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 8, 0),
                AutoEllipsis = true,
                Font = new System.Drawing.Font(App.UiText.dso(), 8.5f)
            };
            // Docking runs through the collection in reverse order. The Fill label is added first,
            // so it is docked last and takes the space left between the bar on the left and the
            // cancel button on the right.
            this.pnlProgress.Controls.Add(this.lblProgress);
            this.pnlProgress.Controls.Add(this.prgImport);
            this.pnlProgress.Controls.Add(this.btnCancelImport);
            // With Cancel at x 640 the label is max(200, 640 - 24) = 616 wide, so it ends before
            // the buttons.
            this.lblStatus = new System.Windows.Forms.Label
            {
                AutoSize = false,

                Size = new System.Drawing.Size(Math.Max(200, this.btnCancel.Left - 24), 20),
                Location = new System.Drawing.Point(12, this.btnImport.Top + 6),
                Anchor = AnchorStyles.Left | AnchorStyles.Top,
                Font = new System.Drawing.Font(App.UiText.dso(), 8.5f),
                ForeColor = System.Drawing.Color.FromArgb(60, 60, 60),

                Text = App.UiText.dtb()
            };

            this.Controls.Add(this.pnlProgress);
            this.Controls.Add(this.lblStatus);
            this.lblStatus.BringToFront();
            this.btnImport.BringToFront();
            this.btnCancel.BringToFront();
        }

        // progress reported from the import: fills the bar and the status lines
        private void OnImportProgress(ProgressInfo cdrP)
        {
            // System.Progress posts reports to the UI thread asynchronously, so a report can
            // arrive after the form is disposed; such reports are dropped.
            if (cdrP == null || this.IsDisposed) return;

            // Percent is clamped, so 130 shows as 100 and -5 shows as 0.
            int pct = Math.Max(0, Math.Min(100, cdrP.Percent));
            if (this.prgImport != null)
            {
                this.prgImport.Value = pct;
            }

            // btnImport_Click later reads these stored values as the imported record count.
            this.lastDone = (int)Math.Min(int.MaxValue, cdrP.Done);
            this.lastTotal = (int)Math.Min(int.MaxValue, cdrP.Total);
            string label = string.IsNullOrWhiteSpace(cdrP.Stage)
                             ? App.UiText.gue()
                             : cdrP.Stage ?? App.UiText.gue();
            string msg;
            // When the total is unknown (zero or less), only the stage and the percent are shown;
            // otherwise the done and total counts are formatted as well.
            if (cdrP.Total <= 0)
            {
                msg = $"{label}{App.UiText.gga()}{pct}{App.UiText.ggb()}";
            }
            else
            {
                msg = $"{label}{App.UiText.ggc()}{cdrP.Done.ToString(App.UiText.eij())}{App.UiText.fzs()}{cdrP.Total.ToString(App.UiText.eij())}{App.UiText.gga()}{pct}{App.UiText.ggb()}";
            }

            if (this.lblProgress != null)
            {
                this.lblProgress.Text = msg;
            }

            if (this.lblStatus != null)
            {
                this.lblStatus.Text = msg;
            }
        }
        // locks the dialog while an import is running
        private void SetImporting(bool importing)
        {
            this.isImporting = importing;
            // Import stays disabled after an import while no mapping is loaded, which is how
            // ResetForNextImport forces the user to choose a new file.
            this.btnImport.Enabled = !importing && this.detectedMapping != null;
            this.btnBrowse.Enabled = !importing;
            this.btnCancel.Enabled = !importing;
            if (this.pnlProgress != null)
            {
                if (importing)
                {
                    // During an import the buttons move below the banner. With the group's bottom
                    // at 618 they move to 618 + 10 + 40 = 668 and the client height grows to 668 +
                    // 30 + 12 = 710. Afterwards they return to 628 and the height to 670.
                    int bannerH = 40;                 // room for the progress banner below the profile group
                    this.pnlProgress.Top = this.grpProfileActions.Bottom + 2;
                    this.pnlProgress.Width = this.ClientSize.Width;
                    this.LayoutButtons((int?)this.grpProfileActions.Bottom + 10 + bannerH);
                    if (this.lblStatus != null) this.lblStatus.Top = this.btnImport.Top + 6;
                    this.ClientSize = new Size(this.ClientSize.Width, this.btnImport.Bottom + 12);
                    this.pnlProgress.Visible = true;
                    this.pnlProgress.BringToFront();
                }
                else
                {
                    this.pnlProgress.Visible = false;
                    this.LayoutButtons((int?)(this.grpProfileActions.Bottom + 10));
                    if (this.lblStatus != null) this.lblStatus.Top = this.btnImport.Top + 6;
                    this.ClientSize = new Size(this.ClientSize.Width, this.btnImport.Bottom + 12);
                }
            }
            if (this.btnCancelImport != null)
            {
                this.btnCancelImport.Enabled = importing;
                // The banner's cancel text is restored here because btnCancelImport_Click changes
                // it.
                this.btnCancelImport.Text = App.UiText.gfx();
            }
            if (this.prgImport != null && importing)
            {
                this.prgImport.Value = 0;
            }
            // Both UseWaitCursor and Cursor are set, so the wait cursor shows over the child
            // controls as well as over the form.
            this.UseWaitCursor = importing;
            this.Cursor = importing ? System.Windows.Forms.Cursors.WaitCursor : System.Windows.Forms.Cursors.Default;
        }
        /// <summary>
        /// Column generation is turned off because LoadPreview adds its own columns with mapped
        /// headers. ApplyGridStyle then sets several of these same options again.
        /// </summary>
        private void ConfigurePreviewGrid() { this.dgvPreview.AutoGenerateColumns = false; this.dgvPreview.AllowUserToAddRows = false; this.dgvPreview.AllowUserToDeleteRows = false; this.dgvPreview.ReadOnly = true; this.dgvPreview.SelectionMode = DataGridViewSelectionMode.FullRowSelect; this.ApplyGridStyle(this.dgvPreview); }
        // flat read-only grid style for the preview
        private void ApplyGridStyle(DataGridView grid)
        {
            grid.BackgroundColor = System.Drawing.Color.White;
            grid.GridColor = System.Drawing.Color.FromArgb(224, 224, 224);
            grid.ColumnHeadersDefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(240, 240, 240);
            grid.ColumnHeadersDefaultCellStyle.Font = new System.Drawing.Font(App.UiText.dso(), 9f, System.Drawing.FontStyle.Bold);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = System.Drawing.Color.Black;
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.DefaultCellStyle.Font = new System.Drawing.Font(App.UiText.dso(), 9f);
            grid.DefaultCellStyle.ForeColor = System.Drawing.Color.Black;
            grid.DefaultCellStyle.BackColor = System.Drawing.Color.White;
            grid.DefaultCellStyle.SelectionBackColor = System.Drawing.Color.FromArgb(220, 230, 241);
            grid.DefaultCellStyle.SelectionForeColor = System.Drawing.Color.Black;
            grid.RowHeadersVisible = false;
            grid.AllowUserToResizeRows = false;
            grid.AllowUserToResizeColumns = true;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false;
            grid.ReadOnly = true;
            // Header visual styles have to be off for the header colours set above to take effect.
            grid.EnableHeadersVisualStyles = false;
            grid.BorderStyle = BorderStyle.None;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
        }
        /// <summary>
        /// Picking a file replaces the path and re-runs the whole analysis; closing the picker
        /// without a file changes nothing. A file whose extension equals the one checked below,
        /// ignoring case, is refused with a warning before the path is changed.
        /// </summary>
        private void btnBrowse_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Filter = App.UiText.guf();
                openFileDialog.Title = App.UiText.gug();
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    if (string.Equals(System.IO.Path.GetExtension(openFileDialog.FileName), App.UiText.evi(), StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBox.Show(this, App.UiText.evj(),
                            App.UiText.guh(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    this.filePath = openFileDialog.FileName;
                    this.txtFilePath.Text = this.filePath;
                    this.AnalyzeSelectedFile();
                }
            }
        }

        /// <summary>
        /// Loads the mapping for the chosen file and re-applies the selected profile to it,
        /// alerting on mismatches. It then updates the format line, warns on low confidence, and
        /// refreshes the field list and preview from the result. Any exception is shown in a
        /// message box, and the remaining steps are skipped.
        /// </summary>
        private void AnalyzeSelectedFile()
        {
            try
            {
                this.detectedMapping = this.importer.LoadMappingForFile(this.filePath);
                this.CheckProfileMismatches(true);
                ImportProfile profile = this.GetSelectedProfile();
                string detectedOperator = string.IsNullOrWhiteSpace(this.detectedMapping.DetectedOperator) ? App.UiText.dtb() : (App.UiText.gui() + this.detectedMapping.DetectedOperator);
                // With no profile the line shows the detected format, its confidence score and the
                // operator. With a profile it shows the profile name and the operator.
                this.lblFormatInfo.Text = ((profile == null)
                    ? (App.UiText.guj() + this.detectedMapping.FormatName + App.UiText.guk() + this.detectedMapping.ConfidenceScore.ToString(App.UiText.gul()) + App.UiText.efo() + detectedOperator)
                    : (App.UiText.gje() + profile.Name + detectedOperator));
                // A score below 0.4, for example 0.35, triggers a warning that names the detected
                // operator, or a fallback text when none was found. The import is still allowed.
                if (this.detectedMapping.ConfidenceScore < 0.4)
                {
                    MessageBox.Show(App.UiText.gum() + (this.detectedMapping.DetectedOperator ?? App.UiText.ebc()) + App.UiText.gun(), App.UiText.guo(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                this.PopulateDetectedFields();
                this.LoadPreview();
                this.btnImport.Enabled = (this.detectedMapping != null);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(App.UiText.gup() + ex.Message, App.UiText.duo(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Rebuilds the list from detectedMapping in a fixed order: one row per standard field,
        /// then one per custom field. The row texts are the same UiText values that AssignColumn
        /// compares against, so a double-clicked row maps back to the right property. Changing a
        /// label here means changing it there as well.
        /// </summary>
        private void PopulateDetectedFields()
        {
            this.lvwDetectedFields.Items.Clear();
            this.AddFieldItem(App.UiText.fyy(), this.detectedMapping.CallDateTime, false);
            this.AddFieldItem(App.UiText.fyz(), this.detectedMapping.CallEndDateTime, false);
            this.AddFieldItem(App.UiText.fza(), this.detectedMapping.AParty, false);
            this.AddFieldItem(App.UiText.fzd(), this.detectedMapping.BParty, false);
            this.AddFieldItem(App.UiText.elg(), this.detectedMapping.CallType, false);

            // When no single duration column is known but a minutes or seconds column is, one
            // green summary row stands in for duration. Its value text tells whether minutes,
            // seconds or both are used, and the separate minutes and seconds rows still follow.
            if (string.IsNullOrWhiteSpace(this.detectedMapping.Duration)
                && (!string.IsNullOrWhiteSpace(this.detectedMapping.DurationMinutes) || !string.IsNullOrWhiteSpace(this.detectedMapping.DurationSeconds)))
            {
                ListViewItem durationItem = new ListViewItem(App.UiText.eeb());
                string durationSource;
                if (!string.IsNullOrWhiteSpace(this.detectedMapping.DurationMinutes) && !string.IsNullOrWhiteSpace(this.detectedMapping.DurationSeconds))
                {
                    durationSource = App.UiText.guq();
                }
                else if (!string.IsNullOrWhiteSpace(this.detectedMapping.DurationMinutes))
                {
                    durationSource = App.UiText.gur();
                }
                else
                {
                    durationSource = App.UiText.gus();
                }
                durationItem.SubItems.Add(durationSource);
                durationItem.BackColor = Color.Honeydew;
                durationItem.ToolTipText = App.UiText.gut();
                this.lvwDetectedFields.Items.Add(durationItem);
            }
            else
            {
                this.AddFieldItem(App.UiText.eeb(), this.detectedMapping.Duration, false);
            }
            this.AddFieldItem(App.UiText.fze(), this.detectedMapping.DurationMinutes, false);
            this.AddFieldItem(App.UiText.fzf(), this.detectedMapping.DurationSeconds, false);
            this.AddFieldItem(App.UiText.elm(), this.detectedMapping.Imsi, false);
            this.AddFieldItem(App.UiText.ell(), this.detectedMapping.Imei, false);
            this.AddFieldItem(App.UiText.elj(), this.detectedMapping.CellId, false);
            this.AddFieldItem(App.UiText.elk(), this.detectedMapping.SiteId, false);
            this.AddFieldItem(App.UiText.fzg(), this.detectedMapping.Lac, false);
            this.AddFieldItem(App.UiText.edd(), this.detectedMapping.Latitude, false);
            this.AddFieldItem(App.UiText.ede(), this.detectedMapping.Longitude, false);
            this.AddFieldItem(App.UiText.edb(), this.detectedMapping.Location, false);
            this.AddFieldItem(App.UiText.fzh(), this.detectedMapping.NetworkVolume, false);
            this.AddFieldItem(App.UiText.eea(), this.detectedMapping.Direction, false);
            this.AddFieldItem(App.UiText.edn(), this.detectedMapping.Operator, false);
            foreach (KeyValuePair<string, string> keyValuePair in this.detectedMapping.CustomFields)
            {
                this.AddFieldItem(keyValuePair.Key, keyValuePair.Value, true);
            }
        }
        /// <summary>
        /// A null value shows a placeholder text. Row colours follow a fixed priority: orange for a
        /// label in mismatchedFields, pink for a missing value, yellow for a custom field. A custom
        /// field that is also empty shows pink.
        /// </summary>
        private void AddFieldItem(string label, string value, bool isCustom = false)
        {
            var item = new System.Windows.Forms.ListViewItem(label);
            item.SubItems.Add(value ?? App.UiText.guu());
            if (this.mismatchedFields != null && this.mismatchedFields.Any(n => string.Equals(n, label, StringComparison.OrdinalIgnoreCase)))
            {
                item.BackColor = System.Drawing.Color.FromArgb(255, 204, 128);
                item.ToolTipText = App.UiText.guv();
            }
            else if (string.IsNullOrEmpty(value))
            {
                item.BackColor = System.Drawing.Color.LightPink;
                item.ToolTipText = App.UiText.guw();
            }
            else if (isCustom)
            {
                item.BackColor = System.Drawing.Color.LightYellow;
                item.ToolTipText = App.UiText.gux();
            }
            this.lvwDetectedFields.Items.Add(item);
        }
        // fills the preview grid with the first records, using the field labels as headers
        private void LoadPreview()
        {
            try
            {
                this.UseWaitCursor = true;
                this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
                
                // The importer reads at most PreviewRecordCount records through the current
                // mapping, so the grid reflects any column reassignments already made.
                System.Data.DataTable dt = this.importer.PreviewFile(this.filePath, this.detectedMapping, PreviewRecordCount);
                // Columns are cleared and rebuilt each time because the set of columns in the
                // DataTable can change from one mapping to the next.
                this.dgvPreview.Columns.Clear();
                this.dgvPreview.AutoGenerateColumns = false;
                foreach (System.Data.DataColumn c in dt.Columns)
                {
                    string text;
                    string header = FrmCdrImport.DetectedFieldLabels.TryGetValue(c.ColumnName, out text) ? text : c.ColumnName;
                    this.AddPreviewColumn(c.ColumnName, header);
                }
                this.dgvPreview.DataSource = dt;
                this.dgvPreview.AutoResizeColumns();
                if (this.grpPreview != null)
                {
                    this.grpPreview.Text = App.UiText.guy() + PreviewRecordCount + App.UiText.glz();
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(App.UiText.guz() + ex.Message, App.UiText.duo(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The wait cursor is left on while an import is running, because SetImporting
                // controls it then.
                if (!this.isImporting)
                {
                    this.UseWaitCursor = false;
                    this.Cursor = System.Windows.Forms.Cursors.Default;
                }
            }
        }
        /// <summary>
        /// Binds a text column to the DataTable column of the same name. With AutoGenerateColumns
        /// off, only columns added here appear in the grid.
        /// </summary>
        private void AddPreviewColumn(string propertyName, string headerText)
        {
            DataGridViewColumnCollection columns = this.dgvPreview.Columns;
            DataGridViewTextBoxColumn dataGridViewTextBoxColumn = new DataGridViewTextBoxColumn();
            dataGridViewTextBoxColumn.DataPropertyName = propertyName;
            dataGridViewTextBoxColumn.HeaderText = headerText;
            dataGridViewTextBoxColumn.Name = propertyName;
            dataGridViewTextBoxColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            columns.Add(dataGridViewTextBoxColumn);
        }

        /// <summary>
        /// Rebuilds the profile combo: a placeholder with ProfileId 0 at index 0, then the
        /// importer's profiles. It selects the profile with the requested id when that id is above
        /// zero and found, otherwise the importer's active profile, matched by ProfileId, and puts
        /// that profile's name in the name box. When neither exists, the placeholder is selected.
        /// Events stay suppressed throughout, so a rebuild never triggers a profile switch.
        /// </summary>
        private void LoadProfiles(int? selectProfileId = null)
        {
            suppressProfileEvents = true;
            this.cmbProfileSelection.Items.Clear();
            cmbProfileSelection.DisplayMember = App.UiText.dzz();
            ImportProfile none = new ImportProfile { ProfileId = 0, Name = App.UiText.gva() };
            this.cmbProfileSelection.Items.Add(none);
            List<ImportProfile> list = this.importer.RefreshProfiles();
            foreach (ImportProfile p in list)
            {
                this.cmbProfileSelection.Items.Add(p);
            }
            ImportProfile target = null;
            if (selectProfileId.HasValue && selectProfileId.Value > 0)
            {
                target = list.FirstOrDefault(p => p.ProfileId == selectProfileId.Value);
            }
            if (target == null)
            {

                target = importer.GetActiveProfile();
            }
            if (target != null)
            {
                for (int i = 0; i < this.cmbProfileSelection.Items.Count; i++)
                {
                    ImportProfile p = this.cmbProfileSelection.Items[i] as ImportProfile;
                    if (p != null && p.ProfileId == target.ProfileId)
                    {
                        this.cmbProfileSelection.SelectedIndex = i;
                        this.txtNewProfileName.Text = target.Name;
                        break;
                    }
                }
            }
            else
            {
                this.cmbProfileSelection.SelectedIndex = 0;

                // The name box is only written when it is blank, so a name the user has typed
                // survives the reload.
                if (string.IsNullOrWhiteSpace(this.txtNewProfileName.Text))
                {
                    this.txtNewProfileName.Text = App.UiText.dtb();
                }
            }
            this.suppressProfileEvents = false;
        }

        /// <summary>
        /// Returns null for the placeholder, for no selection and for any item with ProfileId 0 or
        /// less, so callers treat all of these as no profile.
        /// </summary>
        private ImportProfile GetSelectedProfile()
        {
            ImportProfile cdrMappingProfile = this.cmbProfileSelection.SelectedItem as ImportProfile;
            if (cdrMappingProfile != null && cdrMappingProfile.ProfileId > 0)
            {
                return cdrMappingProfile;
            }

            return null;
        }

        /// <summary>
        /// Runs these steps in order: validate the case details and the reference text, save the
        /// case, check required and optional fields, confirm, parse on a worker thread for header
        /// corrections, show the correction dialog if needed, then import on a worker thread with
        /// progress. Returning at any prompt ends without importing, but a case already stored by
        /// SaveRule stays stored. The finally block always releases the token source and, if the
        /// form is still shown, unlocks the dialog.
        /// </summary>
        private async void btnImport_Click(object sender, EventArgs e)
        {
            if (this.isImporting)
            {
                return;
            }
            string validationMessage;
            if (!TryBuildCaseDetails(out var fir, out validationMessage))
            {
                MessageBox.Show(validationMessage, App.UiText.iek(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                this.cmbFirNo?.Focus();
                return;
            }

            // The reference comes from txtManualProfile and is required. It is passed to
            // ImportFile and shown in the confirmation and in the summary.
            var reference = this.txtManualProfile.Text.Trim();
            if (string.IsNullOrEmpty(reference))
            {
                MessageBox.Show(App.UiText.iel(), App.UiText.iem(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                this.txtManualProfile.Focus();
                return;
            }

            try
            {
                try
                {
                    // SaveRule runs before any confirmation. Its id appears in the confirmation
                    // text and is passed to ImportFile as the case.
                    this.ImportedCaseId = importer.SaveRule(fir);
                    var firstIngest = importer.GetFieldDescriptors(detectedMapping);
                    // If any required field is missing, the user must answer Yes to continue.
                    // Missing optional fields are listed only when no required field is missing,
                    // and only as information.
                    var crit = firstIngest.Where(f => f.IsRequired && !f.IsPresent).ToList();
                    if (crit.Count > 0)
                    {
                        var crit2 = System.String.Join(App.UiText.fim(), crit.Select(f => App.UiText.iei() + f.FieldName));
                        if (MessageBox.Show(App.UiText.ien() + crit2 + App.UiText.ieo(),
                                        App.UiText.gns(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                        { return; }
                    }
                    else
                    {
                        var extra = firstIngest.Where(f => !f.IsRequired && !f.IsPresent).ToList();
                        if (extra.Count > 0)
                        {
                            var extra2 = System.String.Join(App.UiText.fim(), extra.Select(f => App.UiText.iej() + f.FieldName));
                            MessageBox.Show(App.UiText.iep() + extra2 + App.UiText.ieq(),
                                            App.UiText.gns(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }

                    var profile = GetSelectedProfile();
                    var profileName = profile?.Name ?? App.UiText.fhq();
                    if (System.Windows.Forms.MessageBox.Show(
                            App.UiText.ier() + reference + App.UiText.ies()
                            + App.UiText.iet() + System.IO.Path.GetFileName(this.filePath) + App.UiText.fim()
                            + App.UiText.gje() + profileName + App.UiText.fim()
                            + App.UiText.ieu() + detectedMapping.FormatName + App.UiText.fim()
                            + App.UiText.iev() + fir.FirNo + App.UiText.fim()

                            + App.UiText.iew() + fir.UnderSection + App.UiText.iex() + fir.PsName + App.UiText.fim()
                            + App.UiText.iey() + ImportedCaseId + App.UiText.dsi()
                            + App.UiText.iez(),
                            App.UiText.ifa(), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
                    {
                        return;
                    }
                    // Each import gets a fresh token source. The same token goes to Task.Run and
                    // to the importer, so a cancel before a task starts also ends in
                    // OperationCanceledException.
                    this.importCts?.Dispose();
                    this.importCts = new System.Threading.CancellationTokenSource();
                    System.Threading.CancellationToken token = this.importCts.Token;
                    // The Progress object is created on the UI thread, so OnImportProgress runs
                    // there and can update controls directly.
                    System.Progress<ProgressInfo> progress = new System.Progress<ProgressInfo>(this.OnImportProgress);
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    this.SetImporting(true);
                    System.Collections.Generic.IReadOnlyDictionary<string, string> editedHeaders = null;
                    if (this.lblStatus != null) this.lblStatus.Text = App.UiText.ifb();
                    List<CorrectionCluster> candidates =
                        await System.Threading.Tasks.Task.Run<List<CorrectionCluster>>(() =>
                            this.importer.ParseCallRecords(this.filePath, this.detectedMapping, profile?.ProfileId, token), token);
                    // Correction candidates pause the import, and the wait cursor is lifted while
                    // the modal dialog is open. Cancel there stops without importing. OK with
                    // approved corrections passes them on as a copy keyed with ordinal comparison.
                    // Any other result continues with no edits.
                    if (candidates != null && candidates.Count > 0)
                    {
                        this.UseWaitCursor = false;
                        this.Cursor = Cursors.Default;
                        using (CorrectionDialog wizard = new CorrectionDialog(candidates))
                        {
                            DialogResult dr = wizard.ShowDialog(this);
                            if (dr == DialogResult.Cancel)
                            {
                                if (this.lblStatus != null) this.lblStatus.Text = App.UiText.ifc();
                                return;
                            }
                            if (dr == DialogResult.OK && wizard.ApprovedCorrections != null && wizard.ApprovedCorrections.Count > 0)
                            {
                                editedHeaders = wizard.ApprovedCorrections.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                            }
                        }
                        this.UseWaitCursor = true;
                        this.Cursor = Cursors.WaitCursor;
                    }
                    if (this.lblStatus != null) this.lblStatus.Text = App.UiText.ifd();
                    int datasetId = await System.Threading.Tasks.Task.Run<int>(()
                        => this.importer.ImportFile(this.filePath, this.detectedMapping, this.ImportedCaseId, reference, null, profile?.ProfileId, fir.IncidentDateTime, progress, token, editedHeaders), token);
                    sw.Stop();
                    this.ImportedDatasetId = datasetId;
                    // The count is the last reported Done, or the Total when Done never rose above
                    // zero. Both stay zero if no progress arrived, and the summary then uses a
                    // fallback text.
                    this.ImportedRecordCount = this.lastDone > 0 ? this.lastDone : this.lastTotal;
                    string countTxt = this.ImportedRecordCount > 0
                                     ? this.ImportedRecordCount.ToString(App.UiText.eij()) + App.UiText.gob() : App.UiText.ife();

                    if (this.lblStatus != null) this.lblStatus.Text = App.UiText.idf()
                                     + countTxt + App.UiText.iff() + sw.Elapsed.TotalSeconds.ToString(App.UiText.gjw()) + App.UiText.ifg() + datasetId + App.UiText.efo();
                    string summary = App.UiText.ifh() + reference + App.UiText.glb() + countTxt + App.UiText.fim()
                                     + App.UiText.ifi() + datasetId + App.UiText.fim()
                                     + App.UiText.ifj() + sw.Elapsed.TotalSeconds.ToString(App.UiText.gjw()) + App.UiText.ifk()

                                     + App.UiText.ifl();
                    // Yes keeps the dialog open and clears the file for another import. The
                    // finally block then unlocks the buttons, and Import stays disabled until a
                    // new file is analysed. No closes the dialog with OK.
                    if (System.Windows.Forms.MessageBox.Show(
                            summary, App.UiText.ifm(),
                            System.Windows.Forms.MessageBoxButtons.YesNo,
                            System.Windows.Forms.MessageBoxIcon.Question,
                            System.Windows.Forms.MessageBoxDefaultButton.Button1) == System.Windows.Forms.DialogResult.Yes)
                    {
                        this.ResetForNextImport();                 // keeps the dialog open for another file
                        return;
                    }
                    this.SetImporting(false);
                    this.DialogResult = System.Windows.Forms.DialogResult.OK;
                    this.Close();
                }
                catch (System.OperationCanceledException)

                {
                    // Cancelling only updates the status line; the finally block unlocks the
                    // dialog.
                    if (this.lblStatus != null) this.lblStatus.Text = App.UiText.ifc();

                }
                catch (LicenseGuardException t)  
                {
                    // This exception type gets its own status text and a warning that shows its
                    // Code.
                    if (this.lblStatus != null) this.lblStatus.Text = App.UiText.ifn();
                    this.SetImporting(false);
                    System.Windows.Forms.MessageBox.Show(this,
                        App.UiText.glj()
                        + t.Code,
                        App.UiText.glk(),

                        MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                }
                catch (System.Exception ex)
                {
                    if (this.lblStatus != null) this.lblStatus.Text = App.UiText.ifo() + ex.Message;
                    MessageBox.Show(App.UiText.ifo() + ex.Message,

                        App.UiText.duo(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                // Runs on every path, including the early returns at the prompts. After Close the
                // form is no longer visible, so SetImporting is skipped there.
                this.importCts?.Dispose();
                this.importCts = null;
                if (!this.IsDisposed && this.Visible)
                {
                    this.SetImporting(false);
                }
            }
        }

        /// <summary>
        /// While an import runs, this only requests cancellation and keeps the dialog open.
        /// Otherwise it closes with OK when a dataset was imported in this session, for example
        /// after choosing to import another file, and with Cancel when none was.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            if (this.isImporting)
            {
                try { this.importCts?.Cancel(); } catch { }
                return;
            }
            this.DialogResult = this.ImportedDatasetId > 0 ? System.Windows.Forms.DialogResult.OK : System.Windows.Forms.DialogResult.Cancel;
            this.Close();
        }

        // clears the selected file and its mapping so another file can be imported
        private void ResetForNextImport()
        {
            // Case fields, the profile selection, ImportedCaseId and ImportedDatasetId are kept,
            // so closing afterwards still reports the earlier import.
            this.filePath = null;
            this.detectedMapping = null;
            // A new empty list ensures that no mismatch highlight from the last file carries over
            // to the next one.
            this.mismatchedFields = new List<string>();
            if (this.txtFilePath != null) this.txtFilePath.Text = App.UiText.dtb();
            if (this.lblFormatInfo != null) this.lblFormatInfo.Text = App.UiText.dtb();
            if (this.lvwDetectedFields != null) this.lvwDetectedFields.Items.Clear();
            if (this.dgvPreview != null) { this.dgvPreview.DataSource = null; this.dgvPreview.Columns.Clear(); this.dgvPreview.Rows.Clear(); }
            if (this.prgImport != null) this.prgImport.Value = 0;
            if (this.lblProgress != null) this.lblProgress.Text = App.UiText.dtb();
            if (this.lblStatus != null) this.lblStatus.Text = App.UiText.gvb();
        }

        /// <summary>
        /// The user has to close again once the import has stopped. When the dialog closes with no
        /// result set and a dataset was imported, the result becomes OK.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs E)
        {
            if (this.isImporting)
            {
                E.Cancel = true;                       // ignoring close
                try { this.importCts?.Cancel(); } catch { }    // asks the running import to stop
                return;
            }


            if (this.ImportedDatasetId > 0 && this.DialogResult == System.Windows.Forms.DialogResult.None)
            {
                this.DialogResult = System.Windows.Forms.DialogResult.OK;
            }
            base.OnFormClosing(E);
        }



        /// <summary>
        /// Opens FrmSelectColumn for the selected row, passing the file's source headers. On OK the
        /// chosen column is assigned using the row's label, and the list and preview are rebuilt
        /// from the changed mapping. Mismatch highlights from the last profile check are kept.
        /// Nothing opens when no row is selected.
        /// </summary>
        private void lvwDetectedFields_DoubleClick(object s, EventArgs e)
        {
            if (this.lvwDetectedFields.SelectedItems.Count == 0)
            {
                return;
            }
            string text = this.lvwDetectedFields.SelectedItems[0].Text;
            using (FrmSelectColumn frmSelectColumn = new FrmSelectColumn(this.detectedMapping.SourceHeaders, this.detectedMapping, text))
            {
                if (frmSelectColumn.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.AssignColumn(text, frmSelectColumn.SelectedColumn);
                    this.PopulateDetectedFields();
                    this.LoadPreview();
                }
            }
        }
        /// <summary>
        /// Matches the row label by exact ordinal comparison against the labels
        /// PopulateDetectedFields uses, with one extra accepted label each for A party and B party.
        /// A label that matches none of them is stored in CustomFields under that label, adding or
        /// replacing an entry. A column chosen for the green duration summary row sets Duration, so
        /// afterwards that row shows as an ordinary duration row.
        /// </summary>
        private void AssignColumn(string field, string column)
        {
            if (field == App.UiText.fyy())
            {
                this.detectedMapping.CallDateTime = column;
            }
            else if (field == App.UiText.fyz())
            {
                this.detectedMapping.CallEndDateTime = column;
            }
            else if (field == App.UiText.fza() || field == App.UiText.gvc())
            {
                this.detectedMapping.AParty = column;
            }
            else if (field == App.UiText.fzd() || field == App.UiText.gvd())
            {
                this.detectedMapping.BParty = column;
            }
            else if (field == App.UiText.elg())
            {
                this.detectedMapping.CallType = column;
            }
            else if (field == App.UiText.eeb())
            {
                this.detectedMapping.Duration = column;
            }
            else if (field == App.UiText.fze())
            {
                this.detectedMapping.DurationMinutes = column;
            }
            else if (field == App.UiText.fzf())
            {
                this.detectedMapping.DurationSeconds = column;
            }
            else if (field == App.UiText.elm())
            {
                this.detectedMapping.Imsi = column;
            }
            else if (field == App.UiText.ell())
            {
                this.detectedMapping.Imei = column;
            }
            else if (field == App.UiText.elj())
            {
                this.detectedMapping.CellId = column;
            }
            else if (field == App.UiText.elk())
            {
                this.detectedMapping.SiteId = column;
            }
            else if (field == App.UiText.fzg())
            {
                this.detectedMapping.Lac = column;
            }
            else if (field == App.UiText.edd())
            {
                this.detectedMapping.Latitude = column;
            }
            else if (field == App.UiText.ede())
            {
                this.detectedMapping.Longitude = column;
            }
            else if (field == App.UiText.edb())
            {
                this.detectedMapping.Location = column;
            }
            else if (field == App.UiText.fzh())
            {
                this.detectedMapping.NetworkVolume = column;
            }
            else if (field == App.UiText.eea())
            {
                this.detectedMapping.Direction = column;
            }
            else if (field == App.UiText.edn())
            {
                this.detectedMapping.Operator = column;
            }
            else
            {
                this.detectedMapping.CustomFields[field] = column;
            }
        }

        /// <summary>
        /// Re-apply saves the current mapping under the typed name through SaveProfile, without
        /// reusing the selected profile's id.
        /// </summary>
        private void btnApplySelectedProfile_Click(object sender, EventArgs e)
        {
            this.SaveProfile(false);
        }
        private void btnSaveAsProfile_Click(object sender, EventArgs e)
        {
            // Save & Apply needs a real profile selected, because SaveProfile then saves over that
            // profile's id.
            if (this.GetSelectedProfile() == null)
            {
                System.Windows.Forms.MessageBox.Show(App.UiText.gve(),
                    App.UiText.gvf(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            this.SaveProfile(true);
        }
        private void btnResetProfile_Click(object sender, EventArgs e)
        {
            // The placeholder is selected with events suppressed, so the current mapping is not
            // re-analysed. The cleared name box takes focus for a new name.
            this.suppressProfileEvents = true;
            if (this.cmbProfileSelection.Items.Count > 0) this.cmbProfileSelection.SelectedIndex = 0;
            this.suppressProfileEvents = false;
            this.txtNewProfileName.Clear();
            this.txtNewProfileName.Focus();
        }
        /// <summary>
        /// Deletes only a real selected profile, and only after a Yes. The list is then reloaded,
        /// falling back to the importer's active profile, and the current mapping is left as it
        /// was.
        /// </summary>
        private void btnDeleteProfile_Click(object sender, EventArgs e)
        {
            ImportProfile cdrMappingProfile = this.GetSelectedProfile();
            if (cdrMappingProfile == null)
            {
                MessageBox.Show(App.UiText.gvg(), App.UiText.gvf(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(App.UiText.gvh() + cdrMappingProfile.Name + App.UiText.gvi(),
                App.UiText.gvj(), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != System.Windows.Forms.DialogResult.Yes)
            {
                return;
            }
            try
            {

                this.importer.RemoveProfile(cdrMappingProfile.ProfileId);



                this.txtNewProfileName.Clear();
                this.LoadProfiles((int?)null);

                MessageBox.Show(App.UiText.gvk() + cdrMappingProfile.Name + App.UiText.gvl(),
                    App.UiText.gvm(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(App.UiText.gvn() + ex.Message, App.UiText.duo(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Builds a profile from the current mapping and the trimmed name, which must pass
        /// SectorParser.TryValidateSector; on failure the validator's message is shown. When
        /// createNew is true and a profile is selected, the new object takes that profile's id
        /// before saving; otherwise it keeps the id CreateProfile gave it. The list is then
        /// reloaded with the saved id selected, which fires no profile switch.
        /// </summary>
        private void SaveProfile(bool createNew)
        {
            if (this.detectedMapping == null)
            {
                System.Windows.Forms.MessageBox.Show(App.UiText.gvo(),
                    App.UiText.gvp(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            string text = this.txtNewProfileName.Text.Trim();
            string text2;
            if (!SectorParser.TryValidateSector(text, out text2))
            {
                MessageBox.Show(text2,
                    App.UiText.gvq(), MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                this.txtNewProfileName.Focus();
                return;
            }
            try
            {
                ImportProfile cdrMappingProfile = this.importer.CreateProfile(text, this.detectedMapping);
                ImportProfile cdrMappingProfile2 = this.GetSelectedProfile();
                if (createNew && cdrMappingProfile2 != null)
                {
                    cdrMappingProfile.ProfileId = cdrMappingProfile2.ProfileId;
                }
                int profileId = this.importer.SaveProfile(cdrMappingProfile);
                this.LoadProfiles(new int?(profileId));
                // One message text is used when saving over a profile or when the typed name
                // equals the selected profile's name, ignoring case. The other text is used for
                // every other save.
                MessageBox.Show(createNew
                    || cdrMappingProfile2 != null && string.Equals(cdrMappingProfile2.Name, text, StringComparison.OrdinalIgnoreCase)
                    ? App.UiText.gvk() + text + App.UiText.gvs()
                    : App.UiText.gvk() + text + App.UiText.gvr(),
                    App.UiText.gvt(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(App.UiText.gvu() + ex.Message, App.UiText.duo(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Handles selections made by the user only. Choosing the placeholder re-detects the
        /// mapping from the file, dropping profile changes and highlights. Choosing a profile puts
        /// its name in the name box. If a file is loaded, the profile is re-applied through
        /// CheckProfileMismatches with an alert, and the format line, field list and preview are
        /// refreshed.
        /// </summary>
        private void cmbProfileSelection_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.suppressProfileEvents)
            {
                return;
            }
            ImportProfile cdrMappingProfile = this.GetSelectedProfile();
            if (cdrMappingProfile == null)
            {
                if (!string.IsNullOrEmpty(this.filePath))
                {
                    this.mismatchedFields = new List<string>();
                    this.AnalyzeSelectedFile();
                }
                return;
            }
            this.txtNewProfileName.Text = cdrMappingProfile.Name;
            this.importer.MarkProfileUsed(cdrMappingProfile.ProfileId);
            // Without a loaded file, only the name box changes.
            if (this.detectedMapping == null || string.IsNullOrEmpty(this.filePath))
            {
                return;
            }

            ImportProfile cdrMappingProfile2 = this.importer.GetProfile(cdrMappingProfile.ProfileId) ?? cdrMappingProfile;
            this.CheckProfileMismatches(true);

            this.lblFormatInfo.Text = FrmCdrImport.DescribeProfile(cdrMappingProfile2);

            this.PopulateDetectedFields();
            this.LoadPreview();
        }
        /// <summary>
        /// Returns an empty string for null. Without normalization rules it returns the prefix and
        /// the profile name. With rules it adds the incoming and outgoing rule descriptions and
        /// which combine choice is set.
        /// </summary>
        private static string DescribeProfile(ImportProfile cdrMappingProfile)
        {
            if (cdrMappingProfile == null)
            {
                return string.Empty;
            }
            CallTypeRules normalization = cdrMappingProfile.Mapping?.Normalization;
            if (normalization == null || !normalization.HasRules)
            {
                return App.UiText.gje() + cdrMappingProfile.Name;
            }
            string in2 = FrmCdrImport.DescribeRule(normalization.Incoming);
            string out2 = FrmCdrImport.DescribeRule(normalization.Outgoing);
            string choice = normalization.CombineDirectionIntoCallType ? App.UiText.gvw() : App.UiText.gvv();
            return App.UiText.gje() + cdrMappingProfile.Name + App.UiText.gvx() + in2 + App.UiText.gvy() + out2 + App.UiText.gkf() + choice;
        }
        /// <summary>
        /// A missing rule is shown as a fixed text instead of its owner and B-party sources.
        /// </summary>
        private static string DescribeRule(PartySourceFilter r)
        {
            if (r == null)
            {
                return App.UiText.eiv();
            }
            return App.UiText.gvz() + r.OwnerSource + App.UiText.gwa() + r.BPartySource;
        }

        /// <summary>
        /// Clears the mismatch list first, so it is never null and never stale. When both a real
        /// profile and a mapping exist, it passes the stored profile (or the combo's copy when none
        /// is returned) and the mapping to ApplyProfileMapping and keeps the returned field names.
        /// With alert set and any names returned, a warning lists them, and AddFieldItem later
        /// highlights the matching rows, compared ignoring case.
        /// </summary>
        private void CheckProfileMismatches(bool alert)
        {
            this.mismatchedFields = new List<string>();

            ImportProfile cdrMappingProfile = this.GetSelectedProfile();
            if (cdrMappingProfile == null || this.detectedMapping == null)
            {
                return;
            }
            ImportProfile filter = this.importer.GetProfile(cdrMappingProfile.ProfileId) ?? cdrMappingProfile;
            this.mismatchedFields = this.importer.ApplyProfileMapping(this.detectedMapping, filter);
            if (alert && this.mismatchedFields.Count > 0)
            {
                string list = string.Join(App.UiText.fim(),
                                            from n in this.mismatchedFields
                                            select App.UiText.iej() + n);
                MessageBox.Show(App.UiText.gje() + (filter.Name) + App.UiText.gwb()
                    + list + App.UiText.gwc(),
                    App.UiText.gwd(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void cmbFirNo_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.ApplySelectedCase();
        }

        private void cmbFirNo_Leave(object sender, EventArgs e)
        {
            this.ApplySelectedCase();
        }

        /// <summary>
        /// Leaving the PS box repeats the lookup, so a FIR number shared by several saved cases
        /// resolves once the station is filled in.
        /// </summary>
        private void txtPsName_Leave(object sender, EventArgs e)
        {
            this.ApplySelectedCase();
        }

        /// <summary>
        /// Disables itself and changes its text so repeated clicks have no effect. When no import
        /// is running, the cancel request does nothing. SetImporting restores the button for the
        /// next run.
        /// </summary>
        private void btnCancelImport_Click(object sender, EventArgs e)
        {
            this.btnCancelImport.Enabled = false;
            this.btnCancelImport.Text = App.UiText.gtt();
            try
            {
                this.importCts?.Cancel();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Wraps a saved case for the FIR combo. ToString gives the FIR number alone, or the FIR
        /// number, a separator and the PS name when the station is set, and ApplySelectedCase
        /// splits typed text at that same separator. A null case shows a fixed text.
        /// </summary>
        private sealed class CaseListItem
        {
            private readonly CaseDetails caseDetails;

            public CaseDetails Case
            {
                get { return this.caseDetails; }
            }

            public CaseListItem(CaseDetails caseDetails)
            {
                this.caseDetails = caseDetails;
            }

            public override string ToString()
            {
                if (this.Case == null)
                {
                    return App.UiText.dtb();
                }
                string firNo = (this.Case.FirNo ?? App.UiText.dtb()).Trim();
                string psName = (this.Case.PsName ?? App.UiText.dtb()).Trim();
                if (!string.IsNullOrEmpty(psName))
                {
                    return firNo + App.UiText.fsq() + psName;
                }
                return firNo;
            }
        }

    }    
  }
