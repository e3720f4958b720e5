using System;
using System.Drawing;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;

namespace MediaAnalyzer
{
    public class FormMain : Form
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public FormMain()
        {
            InitializeComponent();
        }

        private void buttonStart_Click(object sender, EventArgs e)
        {
            try { if (File.Exists(this.textBoxCSVPath.Text)) { File.Delete(this.textBoxCSVPath.Text); }}
            catch (Exception fe)
            {
                MessageBox.Show("Die CSV - Datei konnte nicht gelöscht werden! " + fe.Message,
                    "Fehler!", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk);
                return;
            }

            FormWorking formWorking =
                new FormWorking(this.textBoxFilmPath.Text,
                                this.textBoxCSVPath.Text,
                                this.checkBoxName.Checked,
                                this.checkBoxPath.Checked,
                                this.checkBoxFileSize.Checked,
                                this.checkBoxDate.Checked,
                                this.checkBoxChangeDate.Checked,
                                this.checkBoxDuration.Checked,
                                this.checkBoxVideoCodec.Checked,
                                this.checkBoxFPS.Checked,
                                this.checkBoxPicHeight.Checked,
                                this.checkBoxPicWidth.Checked,
                                this.checkBoxAudioTracks.Checked,
                                this.checkBoxAudioTrachExplicit.Checked,
                                this.checkBoxSubtitles.Checked,
                                this.checkBoxVideoBitrate.Checked);

            formWorking.Show();
            formWorking.Main();
        }

        
        /// <summary>
        /// Clean up any resources being used.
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
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
            this.buttonStart = new System.Windows.Forms.Button();
            this.checkBoxName = new System.Windows.Forms.CheckBox();
            this.checkBoxPath = new System.Windows.Forms.CheckBox();
            this.checkBoxPicHeight = new System.Windows.Forms.CheckBox();
            this.checkBoxPicWidth = new System.Windows.Forms.CheckBox();
            this.checkBoxAudioTracks = new System.Windows.Forms.CheckBox();
            this.checkBoxSubtitles = new System.Windows.Forms.CheckBox();
            this.checkBoxVideoCodec = new System.Windows.Forms.CheckBox();
            this.checkBoxChangeDate = new System.Windows.Forms.CheckBox();
            this.textBoxFilmPath = new System.Windows.Forms.TextBox();
            this.textBoxCSVPath = new System.Windows.Forms.TextBox();
            this.checkBoxFPS = new System.Windows.Forms.CheckBox();
            this.groupBoxVideoFiles = new System.Windows.Forms.GroupBox();
            this.checkBoxAudioTrachExplicit = new System.Windows.Forms.CheckBox();
            this.checkBoxVideoBitrate = new System.Windows.Forms.CheckBox();
            this.checkBoxDuration = new System.Windows.Forms.CheckBox();
            this.buttonVideoBrowseFolder = new System.Windows.Forms.Button();
            this.checkBoxDate = new System.Windows.Forms.CheckBox();
            this.checkBoxFileSize = new System.Windows.Forms.CheckBox();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBoxExcelFile = new System.Windows.Forms.GroupBox();
            this.buttonCSVBrowseFolder = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.groupBoxVideoFiles.SuspendLayout();
            this.groupBoxExcelFile.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonStart
            // 
            this.buttonStart.Location = new System.Drawing.Point(411, 476);
            this.buttonStart.Name = "buttonStart";
            this.buttonStart.Size = new System.Drawing.Size(75, 41);
            this.buttonStart.TabIndex = 0;
            this.buttonStart.Text = "Start";
            this.buttonStart.UseVisualStyleBackColor = true;
            this.buttonStart.Click += new System.EventHandler(this.buttonStart_Click);
            // 
            // checkBoxName
            // 
            this.checkBoxName.AutoCheck = false;
            this.checkBoxName.AutoSize = true;
            this.checkBoxName.Checked = true;
            this.checkBoxName.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxName.Location = new System.Drawing.Point(23, 119);
            this.checkBoxName.Name = "checkBoxName";
            this.checkBoxName.Size = new System.Drawing.Size(67, 21);
            this.checkBoxName.TabIndex = 1;
            this.checkBoxName.Text = "Name";
            this.checkBoxName.UseVisualStyleBackColor = true;
            // 
            // checkBoxPath
            // 
            this.checkBoxPath.AutoSize = true;
            this.checkBoxPath.Checked = true;
            this.checkBoxPath.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxPath.Location = new System.Drawing.Point(23, 146);
            this.checkBoxPath.Name = "checkBoxPath";
            this.checkBoxPath.Size = new System.Drawing.Size(59, 21);
            this.checkBoxPath.TabIndex = 2;
            this.checkBoxPath.Text = "Pfad";
            this.checkBoxPath.UseVisualStyleBackColor = true;
            // 
            // checkBoxPicHeight
            // 
            this.checkBoxPicHeight.AutoSize = true;
            this.checkBoxPicHeight.Checked = true;
            this.checkBoxPicHeight.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxPicHeight.Location = new System.Drawing.Point(22, 200);
            this.checkBoxPicHeight.Name = "checkBoxPicHeight";
            this.checkBoxPicHeight.Size = new System.Drawing.Size(85, 21);
            this.checkBoxPicHeight.TabIndex = 3;
            this.checkBoxPicHeight.Text = "Bildhöhe";
            this.checkBoxPicHeight.UseVisualStyleBackColor = true;
            // 
            // checkBoxPicWidth
            // 
            this.checkBoxPicWidth.AutoSize = true;
            this.checkBoxPicWidth.Checked = true;
            this.checkBoxPicWidth.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxPicWidth.Location = new System.Drawing.Point(22, 173);
            this.checkBoxPicWidth.Name = "checkBoxPicWidth";
            this.checkBoxPicWidth.Size = new System.Drawing.Size(89, 21);
            this.checkBoxPicWidth.TabIndex = 4;
            this.checkBoxPicWidth.Text = "Bildbreite";
            this.checkBoxPicWidth.UseVisualStyleBackColor = true;
            // 
            // checkBoxAudioTracks
            // 
            this.checkBoxAudioTracks.AutoSize = true;
            this.checkBoxAudioTracks.Checked = true;
            this.checkBoxAudioTracks.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxAudioTracks.Location = new System.Drawing.Point(181, 119);
            this.checkBoxAudioTracks.Name = "checkBoxAudioTracks";
            this.checkBoxAudioTracks.Size = new System.Drawing.Size(110, 21);
            this.checkBoxAudioTracks.TabIndex = 5;
            this.checkBoxAudioTracks.Text = "Audiospuren";
            this.checkBoxAudioTracks.UseVisualStyleBackColor = true;
            // 
            // checkBoxSubtitles
            // 
            this.checkBoxSubtitles.AutoSize = true;
            this.checkBoxSubtitles.Checked = true;
            this.checkBoxSubtitles.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxSubtitles.Location = new System.Drawing.Point(181, 173);
            this.checkBoxSubtitles.Name = "checkBoxSubtitles";
            this.checkBoxSubtitles.Size = new System.Drawing.Size(87, 21);
            this.checkBoxSubtitles.TabIndex = 6;
            this.checkBoxSubtitles.Text = "Untertitel";
            this.checkBoxSubtitles.UseVisualStyleBackColor = true;
            // 
            // checkBoxVideoCodec
            // 
            this.checkBoxVideoCodec.AutoSize = true;
            this.checkBoxVideoCodec.Checked = true;
            this.checkBoxVideoCodec.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxVideoCodec.Location = new System.Drawing.Point(390, 119);
            this.checkBoxVideoCodec.Name = "checkBoxVideoCodec";
            this.checkBoxVideoCodec.Size = new System.Drawing.Size(104, 21);
            this.checkBoxVideoCodec.TabIndex = 7;
            this.checkBoxVideoCodec.Text = "Videocodec";
            this.checkBoxVideoCodec.UseVisualStyleBackColor = true;
            // 
            // checkBoxChangeDate
            // 
            this.checkBoxChangeDate.AutoSize = true;
            this.checkBoxChangeDate.Checked = true;
            this.checkBoxChangeDate.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxChangeDate.Location = new System.Drawing.Point(390, 200);
            this.checkBoxChangeDate.Name = "checkBoxChangeDate";
            this.checkBoxChangeDate.Size = new System.Drawing.Size(138, 21);
            this.checkBoxChangeDate.TabIndex = 8;
            this.checkBoxChangeDate.Text = "Änderungsdatum";
            this.checkBoxChangeDate.UseVisualStyleBackColor = true;
            // 
            // textBoxFilmPath
            // 
            this.textBoxFilmPath.Location = new System.Drawing.Point(22, 68);
            this.textBoxFilmPath.Name = "textBoxFilmPath";
            this.textBoxFilmPath.Size = new System.Drawing.Size(687, 22);
            this.textBoxFilmPath.TabIndex = 9;
            this.textBoxFilmPath.Text = "D:\\Filme";
            // 
            // textBoxCSVPath
            // 
            this.textBoxCSVPath.Location = new System.Drawing.Point(22, 75);
            this.textBoxCSVPath.Name = "textBoxCSVPath";
            this.textBoxCSVPath.Size = new System.Drawing.Size(687, 22);
            this.textBoxCSVPath.TabIndex = 10;
            this.textBoxCSVPath.Text = "D:\\Test.CSV";
            // 
            // checkBoxFPS
            // 
            this.checkBoxFPS.AutoSize = true;
            this.checkBoxFPS.Checked = true;
            this.checkBoxFPS.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxFPS.Location = new System.Drawing.Point(390, 146);
            this.checkBoxFPS.Name = "checkBoxFPS";
            this.checkBoxFPS.Size = new System.Drawing.Size(56, 21);
            this.checkBoxFPS.TabIndex = 11;
            this.checkBoxFPS.Text = "FPS";
            this.checkBoxFPS.UseVisualStyleBackColor = true;
            // 
            // groupBoxVideoFiles
            // 
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxAudioTrachExplicit);
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxVideoBitrate);
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxDuration);
            this.groupBoxVideoFiles.Controls.Add(this.buttonVideoBrowseFolder);
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxDate);
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxFileSize);
            this.groupBoxVideoFiles.Controls.Add(this.label1);
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxName);
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxFPS);
            this.groupBoxVideoFiles.Controls.Add(this.textBoxFilmPath);
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxPath);
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxPicHeight);
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxPicWidth);
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxChangeDate);
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxAudioTracks);
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxVideoCodec);
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxSubtitles);
            this.groupBoxVideoFiles.Location = new System.Drawing.Point(12, 12);
            this.groupBoxVideoFiles.Name = "groupBoxVideoFiles";
            this.groupBoxVideoFiles.Size = new System.Drawing.Size(872, 274);
            this.groupBoxVideoFiles.TabIndex = 12;
            this.groupBoxVideoFiles.TabStop = false;
            this.groupBoxVideoFiles.Text = "Video Dateien";
            // 
            // checkBoxAudioTrachExplicit
            // 
            this.checkBoxAudioTrachExplicit.AutoSize = true;
            this.checkBoxAudioTrachExplicit.Location = new System.Drawing.Point(181, 146);
            this.checkBoxAudioTrachExplicit.Name = "checkBoxAudioTrachExplicit";
            this.checkBoxAudioTrachExplicit.Size = new System.Drawing.Size(170, 21);
            this.checkBoxAudioTrachExplicit.TabIndex = 18;
            this.checkBoxAudioTrachExplicit.Text = "Audiospuren Detailiert";
            this.checkBoxAudioTrachExplicit.UseVisualStyleBackColor = true;
            // 
            // checkBoxVideoBitrate
            // 
            this.checkBoxVideoBitrate.AutoSize = true;
            this.checkBoxVideoBitrate.Checked = true;
            this.checkBoxVideoBitrate.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxVideoBitrate.Location = new System.Drawing.Point(22, 227);
            this.checkBoxVideoBitrate.Name = "checkBoxVideoBitrate";
            this.checkBoxVideoBitrate.Size = new System.Drawing.Size(111, 21);
            this.checkBoxVideoBitrate.TabIndex = 17;
            this.checkBoxVideoBitrate.Text = "Video Bitrate";
            this.checkBoxVideoBitrate.UseVisualStyleBackColor = true;
            // 
            // checkBoxDuration
            // 
            this.checkBoxDuration.AutoSize = true;
            this.checkBoxDuration.Checked = true;
            this.checkBoxDuration.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxDuration.Location = new System.Drawing.Point(181, 227);
            this.checkBoxDuration.Name = "checkBoxDuration";
            this.checkBoxDuration.Size = new System.Drawing.Size(70, 21);
            this.checkBoxDuration.TabIndex = 16;
            this.checkBoxDuration.Text = "Länge";
            this.checkBoxDuration.UseVisualStyleBackColor = true;
            // 
            // buttonVideoBrowseFolder
            // 
            this.buttonVideoBrowseFolder.Location = new System.Drawing.Point(726, 67);
            this.buttonVideoBrowseFolder.Name = "buttonVideoBrowseFolder";
            this.buttonVideoBrowseFolder.Size = new System.Drawing.Size(124, 23);
            this.buttonVideoBrowseFolder.TabIndex = 15;
            this.buttonVideoBrowseFolder.Text = "Durchsuchen";
            this.buttonVideoBrowseFolder.UseVisualStyleBackColor = true;
            // 
            // checkBoxDate
            // 
            this.checkBoxDate.AutoSize = true;
            this.checkBoxDate.Checked = true;
            this.checkBoxDate.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxDate.Location = new System.Drawing.Point(390, 173);
            this.checkBoxDate.Name = "checkBoxDate";
            this.checkBoxDate.Size = new System.Drawing.Size(108, 21);
            this.checkBoxDate.TabIndex = 14;
            this.checkBoxDate.Text = "Erstelldatum";
            this.checkBoxDate.UseVisualStyleBackColor = true;
            // 
            // checkBoxFileSize
            // 
            this.checkBoxFileSize.AutoSize = true;
            this.checkBoxFileSize.Checked = true;
            this.checkBoxFileSize.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxFileSize.Location = new System.Drawing.Point(181, 200);
            this.checkBoxFileSize.Name = "checkBoxFileSize";
            this.checkBoxFileSize.Size = new System.Drawing.Size(71, 21);
            this.checkBoxFileSize.TabIndex = 13;
            this.checkBoxFileSize.Text = "Größe";
            this.checkBoxFileSize.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(22, 39);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(274, 17);
            this.label1.TabIndex = 12;
            this.label1.Text = "Pfad zu den Video Dateien (z.B. D:\\Filme\\)";
            // 
            // groupBoxExcelFile
            // 
            this.groupBoxExcelFile.Controls.Add(this.buttonCSVBrowseFolder);
            this.groupBoxExcelFile.Controls.Add(this.label2);
            this.groupBoxExcelFile.Controls.Add(this.textBoxCSVPath);
            this.groupBoxExcelFile.Location = new System.Drawing.Point(12, 311);
            this.groupBoxExcelFile.Name = "groupBoxExcelFile";
            this.groupBoxExcelFile.Size = new System.Drawing.Size(872, 146);
            this.groupBoxExcelFile.TabIndex = 13;
            this.groupBoxExcelFile.TabStop = false;
            this.groupBoxExcelFile.Text = "CSV-Datei";
            // 
            // buttonCSVBrowseFolder
            // 
            this.buttonCSVBrowseFolder.Location = new System.Drawing.Point(726, 73);
            this.buttonCSVBrowseFolder.Name = "buttonCSVBrowseFolder";
            this.buttonCSVBrowseFolder.Size = new System.Drawing.Size(124, 24);
            this.buttonCSVBrowseFolder.TabIndex = 12;
            this.buttonCSVBrowseFolder.Text = "Durchsuchen";
            this.buttonCSVBrowseFolder.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(22, 39);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(680, 17);
            this.label2.TabIndex = 11;
            this.label2.Text = "Pfad der zu erstellenden CSV Datei (z.B. D:\\Daten\\Filme.csv falls schon vorhanden wird" +
    " sie überschrieben)";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(9, 506);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(134, 17);
            this.label3.TabIndex = 13;
            this.label3.Text = "(C) Jan Muster";
            // 
            // FormMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(896, 532);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.groupBoxExcelFile);
            this.Controls.Add(this.groupBoxVideoFiles);
            this.Controls.Add(this.buttonStart);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FormMain";
            this.Text = "MediaAnalyzer";
            this.groupBoxVideoFiles.ResumeLayout(false);
            this.groupBoxVideoFiles.PerformLayout();
            this.groupBoxExcelFile.ResumeLayout(false);
            this.groupBoxExcelFile.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        private Button buttonStart;
        private CheckBox checkBoxName;
        private CheckBox checkBoxPath;
        private CheckBox checkBoxPicHeight;
        private CheckBox checkBoxPicWidth;
        private CheckBox checkBoxAudioTracks;
        private CheckBox checkBoxSubtitles;
        private CheckBox checkBoxVideoCodec;
        private CheckBox checkBoxChangeDate;
        private TextBox textBoxFilmPath;
        private TextBox textBoxCSVPath;
        private CheckBox checkBoxFPS;
        private GroupBox groupBoxVideoFiles;
        private Button buttonVideoBrowseFolder;
        private CheckBox checkBoxDate;
        private CheckBox checkBoxFileSize;
        private Label label1;
        private GroupBox groupBoxExcelFile;
        private Button buttonCSVBrowseFolder;
        private Label label2;
        private CheckBox checkBoxDuration;
        private CheckBox checkBoxVideoBitrate;
        private CheckBox checkBoxAudioTrachExplicit;
        private Label label3;
    }
}
