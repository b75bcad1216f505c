/*
 * Builds a resizable dialog listing suggested corrections for numbers, one grid row per
 * CorrectionCluster. The user ticks rows and may edit the corrected value. Apply turns the ticked
 * rows into an ordinal map from original to normalized corrected text, exposed as
 * ApprovedCorrections, and closes with OK. Skip closes with Ignore and Cancel closes with Cancel,
 * both leaving the map empty. The grid binds to a BindingList of CorrectionRow objects, so bulk
 * tick changes and cell edits flow through the same row objects that Apply reads.
 */
using App;
using CallRecords;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace CallAnalysis
{
    public class CorrectionDialog : Form
    {
        /// <summary>
        /// One bound grid row. Only Verify and Corrected raise PropertyChanged, because they are
        /// the only values changed after construction, by the user or by SetAllVerified. The
        /// property name passed for each is the same UiText string used as that column's
        /// DataPropertyName, so the notification refreshes the matching cell.
        /// </summary>
        private sealed class CorrectionRow : INotifyPropertyChanged
        {
            private bool verify;

            private string corrected;

            private string original;

            private string suggested;

            private int count;

            private string party;

            public bool Verify
            {
                get
                {
                    return verify;
                }
                set
                {
                    if (verify != value)
                    {
                        verify = value;
                        OnPropertyChanged(UiText.hcc());
                    }
                }
            }

            public string Original
            {
                get
                {
                    return original;
                }
                set
                {
                    original = value;
                }
            }

            public string Suggested
            {
                get
                {
                    return suggested;
                }
                set
                {
                    suggested = value;
                }
            }

            /// <summary>
            /// Starts equal to Suggested. The user's edits land here, while Suggested keeps the
            /// original proposal for comparison in its read-only column.
            /// </summary>
            public string Corrected
            {
                get
                {
                    return corrected;
                }
                set
                {
                    if (corrected != value)
                    {
                        corrected = value;
                        OnPropertyChanged(UiText.hcf());
                    }
                }
            }

            public int Count
            {
                get
                {
                    return count;
                }
                set
                {
                    count = value;
                }
            }

            public string Party
            {
                get
                {
                    return party;
                }
                set
                {
                    party = value;
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            private void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private readonly BindingList<CorrectionRow> rows;

        private DataGridView grid;
        private Label infoLabel;
        private Button btnSelectAll;
        private Button btnDeselectAll;
        private Button applyButton;
        private Button skipButton;
        private Button btnCancel;

        /// <summary>
        /// Starts as an empty ordinal map, so closing the window from its title bar without any
        /// button still yields an empty result. The apply, skip and cancel handlers each replace it
        /// with a new dictionary.
        /// </summary>
        private System.Collections.Generic.IReadOnlyDictionary<string, string> approvedCorrections = new System.Collections.Generic.Dictionary<string, string>((System.Collections.Generic.IEqualityComparer<string>)System.StringComparer.Ordinal);
        public IReadOnlyDictionary<string, string> ApprovedCorrections
        {
            get
            {
                return approvedCorrections;
            }
            private set
            {
                approvedCorrections = value;
            }
        }

        public CorrectionDialog(IEnumerable<CorrectionCluster> candidates)
        {
            // A null sequence is rejected before any control is created.
            if (candidates == null) throw new ArgumentNullException(UiText.hbz());
            // Each cluster becomes an unticked row, and null digits or suggestions become empty
            // strings. The list is materialized once, so the candidates sequence is enumerated
            // only here.
            this.rows = new BindingList<CorrectionRow>((IList<CorrectionRow>)Enumerable.ToList(Enumerable.Select(candidates, (CorrectionCluster c) => new CorrectionRow
            {
                Verify = false,
                Original = c.OriginalDigits ?? string.Empty,
                Suggested = c.SuggestedCorrection ?? string.Empty,
                Corrected = c.SuggestedCorrection ?? string.Empty,
                Count = c.Count,
                Party = JoinParties((IList<string>)c.Parties)
            })));
            this.BuildLayout();
            // Must run after BuildLayout, because it subscribes to buttons and the grid that
            // BuildLayout creates.
            this.WireEvents();
        }

        private void BuildLayout()
        {
            this.Text = UiText.hca();
            base.StartPosition = FormStartPosition.CenterParent;
            base.FormBorderStyle = FormBorderStyle.Sizable;
            base.MinimizeBox = false;
            base.MaximizeBox = true;
            base.ShowInTaskbar = false;
            this.MinimumSize = new System.Drawing.Size(720, 420);
            base.ClientSize = new System.Drawing.Size(820, 480);
            this.Font = new System.Drawing.Font(UiText.dso(), 9f);


            // Information
            infoLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 64,
                Padding = new Padding(12, 10, 12, 6),
                Text = UiText.hcb()
            };

            // Grid of correction candidates.
            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoGenerateColumns = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                EditMode = DataGridViewEditMode.EditOnEnter,
                BackgroundColor = System.Drawing.SystemColors.Window,
                BorderStyle = BorderStyle.FixedSingle
            };

            DataGridViewCheckBoxColumn colVerify = new DataGridViewCheckBoxColumn();
            colVerify.Name = UiText.hcc();
            colVerify.HeaderText = UiText.hcc();
            colVerify.DataPropertyName = UiText.hcc();
            colVerify.FillWeight = 12f;
            colVerify.MinimumWidth = 55;
            // Explicit true and false values make the check cell exchange plain bools with the
            // bound Verify property.
            colVerify.TrueValue = true;
            colVerify.FalseValue = false;

            DataGridViewTextBoxColumn colOriginal = new DataGridViewTextBoxColumn();
            colOriginal.Name = UiText.hcd();
            colOriginal.HeaderText = UiText.hcd();
            colOriginal.DataPropertyName = UiText.hcd();
            colOriginal.ReadOnly = true;
            colOriginal.FillWeight = 22f;
            colOriginal.MinimumWidth = 110;

            DataGridViewTextBoxColumn colSuggested = new DataGridViewTextBoxColumn();
            colSuggested.Name = UiText.hce();
            colSuggested.HeaderText = UiText.hce();
            colSuggested.DataPropertyName = UiText.hce();
            colSuggested.ReadOnly = true;
            colSuggested.FillWeight = 18f;
            colSuggested.MinimumWidth = 100;

            DataGridViewTextBoxColumn colCorrected = new DataGridViewTextBoxColumn();
            colCorrected.Name = UiText.hcf();
            colCorrected.HeaderText = UiText.hcf();
            colCorrected.DataPropertyName = UiText.hcf();
            // Corrected is the only editable text column; together with the Verify checkbox it
            // forms the whole set of user input.
            colCorrected.ReadOnly = false;
            colCorrected.FillWeight = 18f;
            colCorrected.MinimumWidth = 100;

            DataGridViewTextBoxColumn colCount = new DataGridViewTextBoxColumn();
            colCount.Name = UiText.hcg();
            colCount.HeaderText = UiText.hcg();
            colCount.DataPropertyName = UiText.hcg();
            colCount.ReadOnly = true;
            colCount.FillWeight = 10f;
            colCount.MinimumWidth = 50;

            DataGridViewTextBoxColumn colParty = new DataGridViewTextBoxColumn();
            colParty.Name = UiText.hch();
            colParty.HeaderText = UiText.hch();
            colParty.DataPropertyName = UiText.hch();
            colParty.ReadOnly = true;
            colParty.FillWeight = 16f;
            colParty.MinimumWidth = 80;

            grid.Columns.AddRange(new DataGridViewColumn[]
            {
                colVerify,
                colOriginal,
                colSuggested,
                colCorrected,
                colCount,
                colParty
            });
            // AutoGenerateColumns is off, so only the six columns above appear, each bound through
            // its DataPropertyName.
            grid.DataSource = (object)this.rows;

            // Bulk selection on the left; apply, skip and cancel on the right.
            Panel buttonPanel = new Panel();
            ((Control)buttonPanel).Dock = DockStyle.Bottom;
            ((Control)buttonPanel).Height = 48;
            ((Control)buttonPanel).Padding = new Padding(8, 8, 8, 8);
            btnSelectAll = new Button
            {
                Text = UiText.hbr(),
                Width = 90,
                Height = 28,
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            btnDeselectAll = new Button
            {
                Text = UiText.hci(),
                Width = 90,
                Height = 28,
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            applyButton = new Button
            {
                Text = UiText.hcj(),
                Width = 120,
                Height = 28,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            skipButton = new Button
            {
                Text = UiText.hck(),
                Width = 120,
                Height = 28,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };

            // The preset DialogResult and the CancelButton assignment below both route Escape and
            // clicks through this button. Its Click handler still runs and empties
            // ApprovedCorrections.
            btnCancel = new Button
            {
                Text = UiText.gfx(),
                Width = 90,
                Height = 28,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                DialogResult = DialogResult.Cancel
            };
            ((Control)buttonPanel).Controls.AddRange(new Control[]
            {
                btnSelectAll,
                btnDeselectAll,
                applyButton,
                skipButton,
                btnCancel
            });

            ((Control)buttonPanel).Resize += delegate
            {
                // Anchors alone cannot place buttons that were created without locations, so the
                // layout is recomputed whenever the panel changes size.
                this.LayoutButtons(buttonPanel);
            };

            // The Fill grid is added first so the Top label and Bottom panel claim their edges
            // before the grid takes the remaining space.
            base.Controls.Add((Control)grid);
            base.Controls.Add((Control)buttonPanel);
            base.Controls.Add((Control)infoLabel);
            base.CancelButton = (IButtonControl)btnCancel;
            // Enter triggers Apply, except while a grid cell is being edited and the grid consumes
            // the key.
            base.AcceptButton = (IButtonControl)applyButton;
            base.Load += delegate
            {
                this.LayoutButtons(buttonPanel);
            };
        }

        /// <summary>
        /// Places the two bulk buttons from the left edge and the other three right-aligned with
        /// 8-pixel gaps. For a client width of 820: cancel at 808−90=718, skip at 718−8−120=590,
        /// apply at 590−8−120=462. The select buttons sit at x=12 and 12+90+8=110.
        /// </summary>
        private void LayoutButtons(Panel button_panel)
        {
            int num = 10;
            btnSelectAll.Location = new System.Drawing.Point(12, num);
            btnDeselectAll.Location = new System.Drawing.Point(btnSelectAll.Right + 8, num);
            int num2 = button_panel.ClientSize.Width - 12;
            btnCancel.Location = new System.Drawing.Point(num2 - btnCancel.Width, num);
            skipButton.Location = new System.Drawing.Point(btnCancel.Left - 8 - skipButton.Width, num);
            applyButton.Location = new System.Drawing.Point(skipButton.Left - 8 - applyButton.Width, num);
        }

        private void WireEvents()
        {
            btnSelectAll.Click += OnSelectAllClick;
            btnDeselectAll.Click += OnDeselectAllClick;
            applyButton.Click += this.OnApplyClick;
            skipButton.Click += OnSkipClick;
            btnCancel.Click += OnCancelClick;
            grid.CurrentCellDirtyStateChanged += OnGridCurrentCellDirtyStateChanged;
        }

        /// <summary>
        /// Commits any open cell edit first, so a half-finished checkbox edit cannot overwrite the
        /// bulk value afterwards. Refresh repaints rows whose change the grid did not redraw by
        /// itself.
        /// </summary>
        private void SetAllVerified(bool v)
        {
            this.CommitPendingEdit();
            foreach (CorrectionRow ce in this.rows)
            {
                ce.Verify = v;
            }
            grid.Refresh();
        }

        /// <summary>
        /// Collects only ticked rows whose trimmed Corrected and Original are both non-empty. The
        /// key is the trimmed original, and the value is NumberNormalizer's result for the trimmed
        /// correction, kept only if non-empty. Keys compare ordinally, so when two rows share an
        /// original after trimming, the later row's value wins.
        /// </summary>
        private void OnApplyClick(object sender, EventArgs e)
        {
            // Without this commit, a value still being typed in the Corrected cell, or a tick not
            // yet pushed to its row, would be missed by the loop.
            this.CommitPendingEdit();
            Dictionary<string, string> dictionary = new Dictionary<string, string>((IEqualityComparer<string>)System.StringComparer.Ordinal);
            foreach (CorrectionRow ce in this.rows)
            {
                if (!ce.Verify) continue;
                string text = (ce.Corrected ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(text)) continue;
                string text2 = (ce.Original ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(text2)) continue;
                string text3 = NumberNormalizer.Normalize(text);
                if (!string.IsNullOrEmpty(text3)) dictionary[text2] = text3;
            }
            this.ApprovedCorrections = dictionary;
            base.DialogResult = DialogResult.OK;
            base.Close();
        }

        /// <summary>
        /// Ignore lets the caller tell "continue without corrections" apart from Cancel; both leave
        /// an empty map.
        /// </summary>
        private void OnSkipClick(object sender, EventArgs e)
        {
            this.CommitPendingEdit();
            this.ApprovedCorrections = new Dictionary<string, string>((IEqualityComparer<string>)System.StringComparer.Ordinal);
            base.DialogResult = DialogResult.Ignore;
            base.Close();
        }

        /// <summary>
        /// EndEdit closes an open editor, and CommitEdit then pushes the cell value into the bound
        /// row object that the handlers read.
        /// </summary>
        private void CommitPendingEdit()
        {
            if (grid.IsCurrentCellInEditMode) grid.EndEdit();
            grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }
        /// <summary>
        /// Null or empty input gives an empty string. Blank or whitespace-only names are dropped
        /// before joining with the UiText.eqz() separator.
        /// </summary>
        private static string JoinParties(IList<string> parties)
        {
            if (parties == null || parties.Count == 0) return string.Empty;
            return string.Join(UiText.eqz(), Enumerable.Where(parties, (string p) => !string.IsNullOrWhiteSpace(p)));
        }

        private void OnSelectAllClick(object sender, EventArgs e)
        {
            this.SetAllVerified(true);
        }

        private void OnDeselectAllClick(object ldb, EventArgs lxj)
        {
            this.SetAllVerified(false);
        }

        private void OnCancelClick(object sender, EventArgs e)
        {
            this.ApprovedCorrections = new Dictionary<string, string>((IEqualityComparer<string>)System.StringComparer.Ordinal);
            base.DialogResult = DialogResult.Cancel;
            base.Close();
        }

        /// <summary>
        /// A checkbox cell otherwise stays uncommitted until focus leaves it. Committing on the
        /// dirty notification updates Verify on each click, so the row and the bulk handlers see
        /// the current tick at once.
        /// </summary>
        private void OnGridCurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            if (grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewCheckBoxCell)
            {
                grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }
    }


}
