using System;
using System.Windows.Forms;
using System.Collections.Generic;

namespace veldevel.Forms.CDRAnalyzer
{
    partial class FrmCdrImport
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region Windows Form Designer generated code

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.txtFilePath = new System.Windows.Forms.TextBox();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.lblDetectedProfile = new System.Windows.Forms.Label();
            this.txtManualProfile = new System.Windows.Forms.TextBox();
            this.lblFormatInfo = new System.Windows.Forms.Label();
            this.grpDetectedMapping = new System.Windows.Forms.GroupBox();
            this.lvwDetectedFields = new System.Windows.Forms.ListView();
            this.colField = new System.Windows.Forms.ColumnHeader();
            this.colValue = new System.Windows.Forms.ColumnHeader();
            this.grpPreview = new System.Windows.Forms.GroupBox();
            this.dgvPreview = new System.Windows.Forms.DataGridView();
            this.btnImport = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.grpProfileActions = new System.Windows.Forms.GroupBox();
            this.btnDeleteProfile = new System.Windows.Forms.Button();
            this.btnResetProfile = new System.Windows.Forms.Button();
            this.btnSaveAsProfile = new System.Windows.Forms.Button();
            this.btnApplySelectedProfile = new System.Windows.Forms.Button();
            this.txtNewProfileName = new System.Windows.Forms.TextBox();
            this.lblNewProfileName = new System.Windows.Forms.Label();
            this.cmbProfileSelection = new System.Windows.Forms.ComboBox();
            this.lblSelectProfile = new System.Windows.Forms.Label();
            this.lblProfileUsageInfo = new System.Windows.Forms.Label();
            this.grpDetectedMapping.SuspendLayout();
            this.grpPreview.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvPreview)).BeginInit();
            this.grpProfileActions.SuspendLayout();
            this.SuspendLayout();
            // 
            // txtFilePath
            // 
            this.txtFilePath.Location = new System.Drawing.Point(12, 25);
            this.txtFilePath.Name = "txtFilePath";
            this.txtFilePath.ReadOnly = true;
            this.txtFilePath.Size = new System.Drawing.Size(400, 23);
            this.txtFilePath.TabIndex = 0;
            // 
            // btnBrowse
            // 
            this.btnBrowse.Location = new System.Drawing.Point(418, 25);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(75, 23);
            this.btnBrowse.TabIndex = 1;
            this.btnBrowse.Text = "Browse...";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
            // 
            // lblDetectedProfile
            // 
            this.lblDetectedProfile.AutoSize = true;
            this.lblDetectedProfile.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.lblDetectedProfile.ForeColor = System.Drawing.Color.DarkRed;
            this.lblDetectedProfile.Location = new System.Drawing.Point(12, 56);
            this.lblDetectedProfile.Name = "lblDetectedProfile";
            this.lblDetectedProfile.Size = new System.Drawing.Size(105, 15);
            this.lblDetectedProfile.TabIndex = 8;
            this.lblDetectedProfile.Text = "Detected Profile:";
            // 
            // txtManualProfile
            // 
            this.txtManualProfile.Location = new System.Drawing.Point(125, 53);
            this.txtManualProfile.Name = "txtManualProfile";
            this.txtManualProfile.Size = new System.Drawing.Size(200, 23);
            this.txtManualProfile.TabIndex = 2;
            // 
            // lblFormatInfo
            // 
            this.lblFormatInfo.AutoSize = true;
            this.lblFormatInfo.Location = new System.Drawing.Point(12, 83);
            this.lblFormatInfo.Name = "lblFormatInfo";
            this.lblFormatInfo.Size = new System.Drawing.Size(100, 15);
            this.lblFormatInfo.TabIndex = 3;
            this.lblFormatInfo.Text = "Format: Detected";
            // 
            // grpDetectedMapping
            // 
            this.grpDetectedMapping.Controls.Add(this.lvwDetectedFields);
            this.grpDetectedMapping.Location = new System.Drawing.Point(12, 108);
            this.grpDetectedMapping.Name = "grpDetectedMapping";
            this.grpDetectedMapping.Size = new System.Drawing.Size(300, 305);
            this.grpDetectedMapping.TabIndex = 4;
            this.grpDetectedMapping.TabStop = false;
            this.grpDetectedMapping.Text = "Detected Fields Mapping";
            // 
            // lvwDetectedFields
            // 
            this.lvwDetectedFields.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colField,
            this.colValue});
            this.lvwDetectedFields.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lvwDetectedFields.FullRowSelect = true;
            this.lvwDetectedFields.GridLines = true;
            this.lvwDetectedFields.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lvwDetectedFields.HideSelection = false;
            this.lvwDetectedFields.Location = new System.Drawing.Point(3, 19);
            this.lvwDetectedFields.MultiSelect = false;
            this.lvwDetectedFields.Name = "lvwDetectedFields";
            this.lvwDetectedFields.Size = new System.Drawing.Size(294, 283);
            this.lvwDetectedFields.TabIndex = 0;
            this.lvwDetectedFields.UseCompatibleStateImageBehavior = false;
            this.lvwDetectedFields.View = System.Windows.Forms.View.Details;
            this.lvwDetectedFields.ShowItemToolTips = true;
            this.lvwDetectedFields.DoubleClick += new System.EventHandler(this.lvwDetectedFields_DoubleClick);
            // 
            // colField
            // 
            this.colField.Text = "Field";
            this.colField.Width = 155;
            // 
            // colValue
            // 
            this.colValue.Text = "Value";
            this.colValue.Width = 130;
            // 
            // grpPreview
            // 
            this.grpPreview.Controls.Add(this.dgvPreview);
            this.grpPreview.Location = new System.Drawing.Point(318, 108);
            this.grpPreview.Name = "grpPreview";
            this.grpPreview.Size = new System.Drawing.Size(500, 305);
            this.grpPreview.TabIndex = 5;
            this.grpPreview.TabStop = false;
            this.grpPreview.Text = "Data Preview (All Records)";
            // 
            // dgvPreview
            // 
            this.dgvPreview.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvPreview.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dgvPreview.Location = new System.Drawing.Point(3, 19);
            this.dgvPreview.Name = "dgvPreview";
            this.dgvPreview.Size = new System.Drawing.Size(494, 283);
            this.dgvPreview.TabIndex = 0;
            // 
            // btnImport
            // 
            this.btnImport.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnImport.Enabled = false;
            this.btnImport.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            this.btnImport.BackColor = System.Drawing.Color.FromArgb(0, 120, 215);
            this.btnImport.ForeColor = System.Drawing.Color.White;
            this.btnImport.FlatStyle = FlatStyle.Flat;
            this.btnImport.Location = new System.Drawing.Point(743, 556);
            this.btnImport.Name = "btnImport";
            this.btnImport.Size = new System.Drawing.Size(90, 30);
            this.btnImport.TabIndex = 8;
            this.btnImport.Text = "Import";
            this.btnImport.UseVisualStyleBackColor = false;
            this.btnImport.Click += new System.EventHandler(this.btnImport_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnCancel.Location = new System.Drawing.Point(647, 556);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(90, 30);
            this.btnCancel.TabIndex = 9;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // grpProfileActions
            // 
            this.grpProfileActions.Controls.Add(this.lblProfileUsageInfo);
            this.grpProfileActions.Controls.Add(this.btnDeleteProfile);
            this.grpProfileActions.Controls.Add(this.btnResetProfile);
            this.grpProfileActions.Controls.Add(this.btnSaveAsProfile);
            this.grpProfileActions.Controls.Add(this.btnApplySelectedProfile);
            this.grpProfileActions.Controls.Add(this.txtNewProfileName);
            this.grpProfileActions.Controls.Add(this.lblNewProfileName);
            this.grpProfileActions.Controls.Add(this.cmbProfileSelection);
            this.grpProfileActions.Controls.Add(this.lblSelectProfile);
            this.grpProfileActions.Location = new System.Drawing.Point(12, 419);
            this.grpProfileActions.Name = "grpProfileActions";
            this.grpProfileActions.Size = new System.Drawing.Size(816, 130);
            this.grpProfileActions.TabIndex = 6;
            this.grpProfileActions.TabStop = false;
            this.grpProfileActions.Text = "Profile Management";
            // 
            // lblSelectProfile
            // 
            this.lblSelectProfile.AutoSize = true;
            this.lblSelectProfile.Location = new System.Drawing.Point(6, 25);
            this.lblSelectProfile.Name = "lblSelectProfile";
            this.lblSelectProfile.Size = new System.Drawing.Size(85, 15);
            this.lblSelectProfile.TabIndex = 0;
            this.lblSelectProfile.Text = "Select Profile:";
            // 
            // cmbProfileSelection
            // 
            this.cmbProfileSelection.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbProfileSelection.FormattingEnabled = true;
            this.cmbProfileSelection.Location = new System.Drawing.Point(97, 22);
            this.cmbProfileSelection.Name = "cmbProfileSelection";
            this.cmbProfileSelection.Size = new System.Drawing.Size(280, 23);
            this.cmbProfileSelection.TabIndex = 1;
            this.cmbProfileSelection.SelectedIndexChanged += new System.EventHandler(this.cmbProfileSelection_SelectedIndexChanged);
            // 
            // lblNewProfileName
            // 
            this.lblNewProfileName.AutoSize = true;
            this.lblNewProfileName.Location = new System.Drawing.Point(390, 25);
            this.lblNewProfileName.Name = "lblNewProfileName";
            this.lblNewProfileName.Size = new System.Drawing.Size(80, 15);
            this.lblNewProfileName.TabIndex = 2;
            this.lblNewProfileName.Text = "New Profile:";
            // 
            // txtNewProfileName
            // 
            this.txtNewProfileName.Location = new System.Drawing.Point(476, 22);
            this.txtNewProfileName.Name = "txtNewProfileName";
            this.txtNewProfileName.Size = new System.Drawing.Size(325, 23);
            this.txtNewProfileName.TabIndex = 3;
            // 
            // btnApplySelectedProfile
            // 
            this.btnApplySelectedProfile.Location = new System.Drawing.Point(92, 58);
            this.btnApplySelectedProfile.Name = "btnApplySelectedProfile";
            this.btnApplySelectedProfile.Size = new System.Drawing.Size(100, 28);
            this.btnApplySelectedProfile.TabIndex = 4;
            this.btnApplySelectedProfile.Text = "Re-apply";
            this.btnApplySelectedProfile.UseVisualStyleBackColor = true;
            this.btnApplySelectedProfile.Click += new System.EventHandler(this.btnApplySelectedProfile_Click);
            // 
            // btnSaveAsProfile
            // 
            this.btnSaveAsProfile.Location = new System.Drawing.Point(203, 58);
            this.btnSaveAsProfile.Name = "btnSaveAsProfile";
            this.btnSaveAsProfile.Size = new System.Drawing.Size(110, 28);
            this.btnSaveAsProfile.TabIndex = 5;
            this.btnSaveAsProfile.Text = "Save & Apply";
            this.btnSaveAsProfile.UseVisualStyleBackColor = true;
            this.btnSaveAsProfile.Click += new System.EventHandler(this.btnSaveAsProfile_Click);
            // 
            // btnResetProfile
            // 
            this.btnResetProfile.Location = new System.Drawing.Point(319, 58);
            this.btnResetProfile.Name = "btnResetProfile";
            this.btnResetProfile.Size = new System.Drawing.Size(100, 28);
            this.btnResetProfile.TabIndex = 6;
            this.btnResetProfile.Text = "Reset to None";
            this.btnResetProfile.UseVisualStyleBackColor = true;
            this.btnResetProfile.Click += new System.EventHandler(this.btnResetProfile_Click);
            // 
            // btnDeleteProfile
            // 
            this.btnDeleteProfile.Location = new System.Drawing.Point(425, 58);
            this.btnDeleteProfile.Name = "btnDeleteProfile";
            this.btnDeleteProfile.Size = new System.Drawing.Size(110, 28);
            this.btnDeleteProfile.TabIndex = 7;
            this.btnDeleteProfile.Text = "Delete Profile";
            this.btnDeleteProfile.UseVisualStyleBackColor = true;
            this.btnDeleteProfile.Click += new System.EventHandler(this.btnDeleteProfile_Click);
            // 
            // lblProfileUsageInfo
            // 
            this.lblProfileUsageInfo.AutoSize = false;
            this.lblProfileUsageInfo.ForeColor = System.Drawing.Color.FromArgb(70, 90, 110);
            this.lblProfileUsageInfo.Location = new System.Drawing.Point(97, 92);
            this.lblProfileUsageInfo.Name = "lblProfileUsageInfo";
            this.lblProfileUsageInfo.Size = new System.Drawing.Size(704, 30);
            this.lblProfileUsageInfo.TabIndex = 8;
            this.lblProfileUsageInfo.Text = "Select a profile to go back to it. Import Profile is recommended for a smoother import experience.";
            // 
            // FrmCdrImport
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(840, 730);
            this.Controls.Add(this.grpProfileActions);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnImport);
            this.Controls.Add(this.grpPreview);
            this.Controls.Add(this.grpDetectedMapping);
            this.Controls.Add(this.lblFormatInfo);
            this.Controls.Add(this.txtManualProfile);
            this.Controls.Add(this.lblDetectedProfile);
            this.Controls.Add(this.btnBrowse);
            this.Controls.Add(this.txtFilePath);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmCdrImport";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Import CDR File";
            this.grpDetectedMapping.ResumeLayout(false);
            this.grpPreview.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dgvPreview)).EndInit();
            this.grpProfileActions.ResumeLayout(false);
            this.grpProfileActions.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.TextBox txtFilePath;
        private System.Windows.Forms.Button btnBrowse;
        private System.Windows.Forms.Label lblDetectedProfile;
        private System.Windows.Forms.TextBox txtManualProfile;
        private System.Windows.Forms.Label lblFormatInfo;
        private System.Windows.Forms.GroupBox grpDetectedMapping;
        private System.Windows.Forms.ListView lvwDetectedFields;
        private System.Windows.Forms.ColumnHeader colField;
        private System.Windows.Forms.ColumnHeader colValue;
        private System.Windows.Forms.GroupBox grpPreview;
        private System.Windows.Forms.DataGridView dgvPreview;
        private System.Windows.Forms.Button btnImport;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.GroupBox grpProfileActions;
        private System.Windows.Forms.Button btnApplySelectedProfile;
        private System.Windows.Forms.Button btnSaveAsProfile;
        private System.Windows.Forms.Button btnResetProfile;
        private System.Windows.Forms.Button btnDeleteProfile;
        private System.Windows.Forms.TextBox txtNewProfileName;
        private System.Windows.Forms.Label lblNewProfileName;
        private System.Windows.Forms.ComboBox cmbProfileSelection;
        private System.Windows.Forms.Label lblSelectProfile;
        private System.Windows.Forms.Label lblProfileUsageInfo;
        #endregion
    }
}
