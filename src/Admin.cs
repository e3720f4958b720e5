/*
 * Lets the user choose which media details to collect, where the CSV goes and how it is named, and
 * keeps those choices in an XML settings file under the user's roaming application-data folder.
 * The constructor builds the controls and then readXML overwrites their designer defaults with any
 * saved values. Save and close calls writeXML, which writes every setting back under the same
 * element names that readXML queries. If the context-menu box is ticked, it also registers a
 * folder right-click entry under HKEY_CLASSES_ROOT that runs this program with the clicked
 * folder's path.
 */
namespace MediaAnalyzer
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Reflection;
    using System.Windows.Forms;
    using System.Xml;
    using Microsoft.Win32;

    /// <summary>
    /// Settings form whose only state is the checked and text values of its controls; nothing else
    /// is cached between reading and writing.
    /// </summary>
    public class Admin : Form
    {

      /// <summary>
      /// Component container released in Dispose; InitializeComponent never fills it, so it stays
      /// null unless set elsewhere.
      /// </summary>
      private IContainer components;
        private RadioButton radioButtonInFolder;
        private GroupBox groupBoxVideoFiles;
        private CheckBox checkBoxAudioTracksDetailed;
        private CheckBox checkBoxBitrate;
        private CheckBox checkBoxDuration;
        private CheckBox checkBoxDateCreated;
        private CheckBox checkBoxFilesize;
        private CheckBox checkBoxName;
        /// <summary>
        /// Built with AutoCheck off and Checked on, so a click cannot untick it; it is neither read
        /// nor saved.
        /// </summary>
        private CheckBox checkBoxFPS;
        private CheckBox checkBoxPath;
        private CheckBox checkBoxPicHeight;
        private CheckBox checkBoxPicWidth;
        private CheckBox checkBoxDateModified;
        private CheckBox checkBoxAudioTracks;
        private CheckBox checkBoxVideocodec;
        private CheckBox checkBoxSubtitles;
        private RadioButton radioButtonOwnFolder;
        private RadioButton radioButtonNextToFolder;
        private Label label1;
        private Label label3;
        private Button buttonBrowseFolders;
        private TextBox textBoxCSVPath;
        private CheckBox checkBoxCSVTime;
        /// <summary>
        /// Like checkBoxName, this box is always ticked and never persisted; it only shows that the
        /// folder name is part of the CSV name.
        /// </summary>
        private CheckBox checkBox1;
        private GroupBox groupBox1;
        private CheckBox checkBoxCSVDate;
        private GroupBox groupBoxExcelFile;
        private Button buttonSave;
        private GroupBox groupBox2;
        /// <summary>
        /// Acts only when saving and is not stored in the XML, so it opens unticked every time.
        /// </summary>
        private CheckBox checkBoxContextMenue;
        private CheckBox checkBoxOpenCSV;

    public Admin()
        {
            // Must run before readXML, because readXML writes into controls that
            // InitializeComponent creates.
            this.InitializeComponent();
            this.readXML();
        }

        private void readXML()
        {
            // With no settings file, the form silently keeps the designer defaults.
            if (File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\MediaAnalyzer\settings.xml"))
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\MediaAnalyzer\settings.xml");
                    // Each value is the element's InnerText run through Convert.ToBoolean, which
                    // accepts the "True"/"False" text that writeXML produces. A missing element
                    // makes SelectSingleNode return null, which throws. Controls set before the
                    // throw keep their loaded values and the rest keep their defaults.
                    this.checkBoxPath.Checked = Convert.ToBoolean(doc.SelectSingleNode("/MediaAnalyzerSettings/takePath").InnerText);
                    this.checkBoxPicWidth.Checked = Convert.ToBoolean(doc.SelectSingleNode("/MediaAnalyzerSettings/takePicWidth").InnerText);
                    this.checkBoxPicHeight.Checked = Convert.ToBoolean(doc.SelectSingleNode("/MediaAnalyzerSettings/takePicHeight").InnerText);
                    this.checkBoxBitrate.Checked = Convert.ToBoolean(doc.SelectSingleNode("/MediaAnalyzerSettings/takeBitrate").InnerText);
                    this.checkBoxAudioTracks.Checked = Convert.ToBoolean(doc.SelectSingleNode("/MediaAnalyzerSettings/takeAudioTracks").InnerText);
                    this.checkBoxAudioTracksDetailed.Checked = Convert.ToBoolean(doc.SelectSingleNode("/MediaAnalyzerSettings/takeAudioTracksDetailed").InnerText);
                    this.checkBoxSubtitles.Checked = Convert.ToBoolean(doc.SelectSingleNode("/MediaAnalyzerSettings/takeSubtitles").InnerText);
                    this.checkBoxFilesize.Checked = Convert.ToBoolean(doc.SelectSingleNode("/MediaAnalyzerSettings/takeFilesize").InnerText);
                    this.checkBoxDuration.Checked = Convert.ToBoolean(doc.SelectSingleNode("/MediaAnalyzerSettings/takeDuration").InnerText);
                    this.checkBoxVideocodec.Checked = Convert.ToBoolean(doc.SelectSingleNode("/MediaAnalyzerSettings/takeVideocodec").InnerText);
                    this.checkBoxFPS.Checked = Convert.ToBoolean(doc.SelectSingleNode("/MediaAnalyzerSettings/takeFPS").InnerText);
                    this.checkBoxDateCreated.Checked = Convert.ToBoolean(doc.SelectSingleNode("/MediaAnalyzerSettings/takeDateCreated").InnerText);
                    this.checkBoxDateModified.Checked = Convert.ToBoolean(doc.SelectSingleNode("/MediaAnalyzerSettings/takeDateModified").InnerText);
                    // InnerText returns the path with the entities that writeXML escaped already
                    // decoded, so "A&amp;B" reads back as "A&B".
                    this.textBoxCSVPath.Text = doc.SelectSingleNode("/MediaAnalyzerSettings/CSVPath").InnerText;
                    this.checkBoxCSVDate.Checked = Convert.ToBoolean(doc.SelectSingleNode("/MediaAnalyzerSettings/takeDateInCSVName").InnerText);
                    this.checkBoxCSVTime.Checked = Convert.ToBoolean(doc.SelectSingleNode("/MediaAnalyzerSettings/takeTimeInCSVName").InnerText);
                    this.checkBoxOpenCSV.Checked = Convert.ToBoolean(doc.SelectSingleNode("/MediaAnalyzerSettings/OpenCSVwhenFinished").InnerText);
                    // A non-numeric value throws FormatException and falls to the catch below. Any
                    // number other than 1 or 2 selects the own-folder option, so for example 0 or
                    // 7 both behave like 3.
                    switch (Convert.ToInt32(doc.SelectSingleNode("/MediaAnalyzerSettings/CSVSaveMode").InnerText))
                    {
                        case 1:
                            this.radioButtonInFolder.Checked = true;
                            break;

                        case 2:
                            this.radioButtonNextToFolder.Checked = true;
                            break;

                        case 3:
                            this.radioButtonOwnFolder.Checked = true;
                            break;

                        default:
                            this.radioButtonOwnFolder.Checked = true;
                            break;
                    }
                }
                catch (Exception exception)
                {
                    // Read errors of any kind, including a malformed file, end up here, and the
                    // form still opens.
                    MessageBox.Show("The settings could not be read! " + exception.Message, "Error!", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk);
                }
            }
        }

        private void writeXML()
        {
            try
            {
                // The old file is removed first because File.AppendText would otherwise add a
                // second root element after the existing content, and XmlDocument.Load rejects
                // that.
                if (File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\MediaAnalyzer\settings.xml"))
                {
                    File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\MediaAnalyzer\settings.xml");
                }
                if (!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\MediaAnalyzer"))
                {
                    Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\MediaAnalyzer");
                }
                // AppendText creates the file when it is absent, which the delete above
                // guarantees.
                using (StreamWriter writer = File.AppendText(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\MediaAnalyzer\settings.xml"))
                {
                    // The element names here must stay identical to the XPath names in readXML, or
                    // reading fails on the first mismatch.
                    writer.WriteLine("<MediaAnalyzerSettings>");
                    writer.WriteLine("\t<takePath>" + this.checkBoxPath.Checked.ToString() + "</takePath>");
                    writer.WriteLine("\t<takePicWidth>" + this.checkBoxPicWidth.Checked.ToString() + "</takePicWidth>");
                    writer.WriteLine("\t<takePicHeight>" + this.checkBoxPicHeight.Checked.ToString() + "</takePicHeight>");
                    writer.WriteLine("\t<takeBitrate>" + this.checkBoxBitrate.Checked.ToString() + "</takeBitrate>");
                    writer.WriteLine("\t<takeAudioTracks>" + this.checkBoxAudioTracks.Checked.ToString() + "</takeAudioTracks>");
                    writer.WriteLine("\t<takeAudioTracksDetailed>" + this.checkBoxAudioTracksDetailed.Checked.ToString() + "</takeAudioTracksDetailed>");
                    writer.WriteLine("\t<takeSubtitles>" + this.checkBoxSubtitles.Checked.ToString() + "</takeSubtitles>");
                    writer.WriteLine("\t<takeFilesize>" + this.checkBoxFilesize.Checked.ToString() + "</takeFilesize>");
                    writer.WriteLine("\t<takeDuration>" + this.checkBoxDuration.Checked.ToString() + "</takeDuration>");
                    writer.WriteLine("\t<takeVideocodec>" + this.checkBoxVideocodec.Checked.ToString() + "</takeVideocodec>");
                    writer.WriteLine("\t<takeFPS>" + this.checkBoxFPS.Checked.ToString() + "</takeFPS>");
                    writer.WriteLine("\t<takeDateCreated>" + this.checkBoxDateCreated.Checked.ToString() + "</takeDateCreated>");
                    writer.WriteLine("\t<takeDateModified>" + this.checkBoxDateModified.Checked.ToString() + "</takeDateModified>");
                    // The three radio buttons share groupBoxExcelFile, so normally exactly one is
                    // checked and exactly one CSVSaveMode line is written.
                    if (this.radioButtonInFolder.Checked)
                    {
                        writer.WriteLine("\t<CSVSaveMode>1</CSVSaveMode>");
                    }
                    if (this.radioButtonNextToFolder.Checked)
                    {
                        writer.WriteLine("\t<CSVSaveMode>2</CSVSaveMode>");
                    }
                    if (this.radioButtonOwnFolder.Checked)
                    {
                        writer.WriteLine("\t<CSVSaveMode>3</CSVSaveMode>");
                    }
                    // Only the path is free text, so only it is escaped; characters such as & and
                    // < become entities that keep the file loadable.
                    writer.WriteLine("\t<CSVPath>" + System.Security.SecurityElement.Escape(this.textBoxCSVPath.Text) + "</CSVPath>");
                    writer.WriteLine("\t<takeDateInCSVName>" + this.checkBoxCSVDate.Checked.ToString() + "</takeDateInCSVName>");
                    writer.WriteLine("\t<takeTimeInCSVName>" + this.checkBoxCSVTime.Checked.ToString() + "</takeTimeInCSVName>");
                    writer.WriteLine("\t<OpenCSVwhenFinished>" + this.checkBoxOpenCSV.Checked.ToString() + "</OpenCSVwhenFinished>");
                    writer.WriteLine("</MediaAnalyzerSettings>");
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show("The Settings could not be saved!" + exception.Message, "Error!", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk);
            }
        }

        private void buttonSave_Click(object sender, EventArgs e)
        {
            // Settings are written before the registry step, so a registry failure cannot lose
            // them. Each step shows its own error and the form closes either way.
            this.writeXML();
            if (this.checkBoxContextMenue.Checked)
            {
                this.writeConextMenueInRegedit();
            }
            base.Close();
        }

        private void buttonBrowseFolders_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            dialog.RootFolder = Environment.SpecialFolder.Desktop;
            // Seeding the dialog with the current text opens it at the existing folder.
            dialog.SelectedPath = this.textBoxCSVPath.Text;
            dialog.ShowDialog();
            // The dialog result is not checked; whatever SelectedPath holds afterward replaces the
            // text box value.
            this.textBoxCSVPath.Text = dialog.SelectedPath;
        }

        private void writeConextMenueInRegedit()
        {
            try
            {
                // The inner catch swallows failures from removing the old key, such as the key not
                // existing yet, so that re-registering works the first time as well as on later
                // runs.
                try
                {
                    Registry.ClassesRoot.DeleteSubKeyTree(@"Directory\shell\MediaAnalyzer");
                }
                catch (Exception)
                {
                }
                using (RegistryKey shellKey = Registry.ClassesRoot.CreateSubKey(@"Directory\shell\MediaAnalyzer"))
                {
                    // The unnamed default value is the caption the shell shows in the folder menu.
                    // Icon points at the running executable, quoted so that paths with spaces
                    // work.
                    shellKey.SetValue("", "Analyze with MediaAnalyzer");
                    shellKey.SetValue("Icon", "\"" + Assembly.GetEntryAssembly().Location + "\"");
                }
                using (RegistryKey commandKey = Registry.ClassesRoot.CreateSubKey(@"Directory\shell\MediaAnalyzer\command"))
                {
                    // The shell substitutes %1 with the right-clicked directory, so the program
                    // starts with that folder path as its argument; both parts are quoted for
                    // spaces.
                    commandKey.SetValue("", "\"" + Assembly.GetEntryAssembly().Location + "\" \"%1\"");
                }
            }
            catch (Exception exception)
            {
                // Writing under HKEY_CLASSES_ROOT usually needs elevated rights, and a denied
                // write is reported here instead of being thrown.
                MessageBox.Show("The registry key could not be written!" + exception.Message, "Error!", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk);
            }
        }

        private void checkBoxContextMenue_CheckedChanged(object sender, EventArgs e)
        {
            // CheckedChanged fires on both ticking and unticking, so this notice appears each time
            // the box is toggled.
            MessageBox.Show(@"The key must be deleted manually when you delete this application! Path: HKEY_CLASSES_ROOT\Directory\shell\MediaAnalyzer", "Information", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk);
        }

    /// <summary>
    /// Disposes the component container only when called from Dispose() rather than from a
    /// finalizer, and then lets the base form release its controls.
    /// </summary>
    protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Designer-style setup that creates every control, places it in its group box and sets its
        /// default values. These defaults are what the user sees when no settings file exists: most
        /// detail boxes are ticked, while detailed audio tracks, opening the CSV and the context
        /// menu are not, and "next to the folder" is the selected save mode. Layout is suspended
        /// while the controls are added and resumed at the end so that it is computed once.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager manager = new ComponentResourceManager(typeof(Admin));
            this.radioButtonInFolder = new RadioButton();
            this.groupBoxVideoFiles = new GroupBox();
            this.checkBoxAudioTracksDetailed = new CheckBox();
            this.checkBoxBitrate = new CheckBox();
            this.checkBoxDuration = new CheckBox();
            this.checkBoxDateCreated = new CheckBox();
            this.checkBoxFilesize = new CheckBox();
            this.checkBoxName = new CheckBox();
            this.checkBoxFPS = new CheckBox();
            this.checkBoxPath = new CheckBox();
            this.checkBoxPicHeight = new CheckBox();
            this.checkBoxPicWidth = new CheckBox();
            this.checkBoxDateModified = new CheckBox();
            this.checkBoxAudioTracks = new CheckBox();
            this.checkBoxVideocodec = new CheckBox();
            this.checkBoxSubtitles = new CheckBox();
            this.radioButtonOwnFolder = new RadioButton();
            this.radioButtonNextToFolder = new RadioButton();
            this.label1 = new Label();
            this.label3 = new Label();
            this.buttonBrowseFolders = new Button();
            this.textBoxCSVPath = new TextBox();
            this.checkBoxCSVTime = new CheckBox();
            this.checkBox1 = new CheckBox();
            this.groupBox1 = new GroupBox();
            this.checkBoxCSVDate = new CheckBox();
            this.groupBoxExcelFile = new GroupBox();
            this.buttonSave = new Button();
            this.groupBox2 = new GroupBox();
            this.checkBoxContextMenue = new CheckBox();
            this.checkBoxOpenCSV = new CheckBox();
            this.groupBoxVideoFiles.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.groupBoxExcelFile.SuspendLayout();
            this.groupBox2.SuspendLayout();
            base.SuspendLayout();
            this.radioButtonInFolder.AutoSize = true;
            this.radioButtonInFolder.Location = new System.Drawing.Point(0x11, 0x20);
            this.radioButtonInFolder.Name = "radioButtonInFolder";
            this.radioButtonInFolder.Size = new System.Drawing.Size(0x92, 0x15);
            this.radioButtonInFolder.TabIndex = 11;
            this.radioButtonInFolder.Text = "Inside of the folder";
            this.radioButtonInFolder.UseVisualStyleBackColor = true;
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxAudioTracksDetailed);
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxBitrate);
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxDuration);
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxDateCreated);
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxFilesize);
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxName);
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxFPS);
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxPath);
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxPicHeight);
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxPicWidth);
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxDateModified);
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxAudioTracks);
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxVideocodec);
            this.groupBoxVideoFiles.Controls.Add(this.checkBoxSubtitles);
            this.groupBoxVideoFiles.Location = new System.Drawing.Point(12, 12);
            this.groupBoxVideoFiles.Name = "groupBoxVideoFiles";
            this.groupBoxVideoFiles.Size = new System.Drawing.Size(0x309, 0xb4);
            this.groupBoxVideoFiles.TabIndex = 0x20;
            this.groupBoxVideoFiles.TabStop = false;
            this.groupBoxVideoFiles.Text = "Information to collect";
            this.checkBoxAudioTracksDetailed.AutoSize = true;
            this.checkBoxAudioTracksDetailed.Location = new System.Drawing.Point(0xd6, 0x3b);
            this.checkBoxAudioTracksDetailed.Name = "checkBoxAudioTracksDetailed";
            this.checkBoxAudioTracksDetailed.Size = new System.Drawing.Size(0xa2, 0x15);
            this.checkBoxAudioTracksDetailed.TabIndex = 0x12;
            this.checkBoxAudioTracksDetailed.Text = "Audio tracks detailed";
            this.checkBoxAudioTracksDetailed.UseVisualStyleBackColor = true;
            this.checkBoxBitrate.AutoSize = true;
            this.checkBoxBitrate.Checked = true;
            this.checkBoxBitrate.CheckState = CheckState.Checked;
            this.checkBoxBitrate.Location = new System.Drawing.Point(0x10, 140);
            this.checkBoxBitrate.Name = "checkBoxBitrate";
            this.checkBoxBitrate.Size = new System.Drawing.Size(0x47, 0x15);
            this.checkBoxBitrate.TabIndex = 0x11;
            this.checkBoxBitrate.Text = "Bitrate";
            this.checkBoxBitrate.UseVisualStyleBackColor = true;
            this.checkBoxDuration.AutoSize = true;
            this.checkBoxDuration.Checked = true;
            this.checkBoxDuration.CheckState = CheckState.Checked;
            this.checkBoxDuration.Location = new System.Drawing.Point(0xd6, 140);
            this.checkBoxDuration.Name = "checkBoxDuration";
            this.checkBoxDuration.Size = new System.Drawing.Size(0x54, 0x15);
            this.checkBoxDuration.TabIndex = 0x10;
            this.checkBoxDuration.Text = "Duration";
            this.checkBoxDuration.UseVisualStyleBackColor = true;
            this.checkBoxDateCreated.AutoSize = true;
            this.checkBoxDateCreated.Checked = true;
            this.checkBoxDateCreated.CheckState = CheckState.Checked;
            this.checkBoxDateCreated.Location = new System.Drawing.Point(0x1a7, 0x56);
            this.checkBoxDateCreated.Name = "checkBoxDateCreated";
            this.checkBoxDateCreated.Size = new System.Drawing.Size(0x70, 0x15);
            this.checkBoxDateCreated.TabIndex = 14;
            this.checkBoxDateCreated.Text = "Date created";
            this.checkBoxDateCreated.UseVisualStyleBackColor = true;
            this.checkBoxFilesize.AutoSize = true;
            this.checkBoxFilesize.Checked = true;
            this.checkBoxFilesize.CheckState = CheckState.Checked;
            this.checkBoxFilesize.Location = new System.Drawing.Point(0xd6, 0x71);
            this.checkBoxFilesize.Name = "checkBoxFilesize";
            this.checkBoxFilesize.Size = new System.Drawing.Size(0x4d, 0x15);
            this.checkBoxFilesize.TabIndex = 13;
            this.checkBoxFilesize.Text = "Filesize";
            this.checkBoxFilesize.UseVisualStyleBackColor = true;
            this.checkBoxName.AutoCheck = false;
            this.checkBoxName.AutoSize = true;
            this.checkBoxName.Checked = true;
            this.checkBoxName.CheckState = CheckState.Checked;
            this.checkBoxName.Location = new System.Drawing.Point(0x11, 0x20);
            this.checkBoxName.Name = "checkBoxName";
            this.checkBoxName.Size = new System.Drawing.Size(0x43, 0x15);
            this.checkBoxName.TabIndex = 1;
            this.checkBoxName.Text = "Name";
            this.checkBoxName.UseVisualStyleBackColor = true;
            this.checkBoxFPS.AutoSize = true;
            this.checkBoxFPS.Checked = true;
            this.checkBoxFPS.CheckState = CheckState.Checked;
            this.checkBoxFPS.Location = new System.Drawing.Point(0x1a7, 0x3b);
            this.checkBoxFPS.Name = "checkBoxFPS";
            this.checkBoxFPS.Size = new System.Drawing.Size(0x38, 0x15);
            this.checkBoxFPS.TabIndex = 11;
            this.checkBoxFPS.Text = "FPS";
            this.checkBoxFPS.UseVisualStyleBackColor = true;
            this.checkBoxPath.AutoSize = true;
            this.checkBoxPath.Checked = true;
            this.checkBoxPath.CheckState = CheckState.Checked;
            this.checkBoxPath.Location = new System.Drawing.Point(0x11, 0x3b);
            this.checkBoxPath.Name = "checkBoxPath";
            this.checkBoxPath.Size = new System.Drawing.Size(0x3b, 0x15);
            this.checkBoxPath.TabIndex = 2;
            this.checkBoxPath.Text = "Path";
            this.checkBoxPath.UseVisualStyleBackColor = true;
            this.checkBoxPicHeight.AutoSize = true;
            this.checkBoxPicHeight.Checked = true;
            this.checkBoxPicHeight.CheckState = CheckState.Checked;
            this.checkBoxPicHeight.Location = new System.Drawing.Point(0x10, 0x71);
            this.checkBoxPicHeight.Name = "checkBoxPicHeight";
            this.checkBoxPicHeight.Size = new System.Drawing.Size(0x75, 0x15);
            this.checkBoxPicHeight.TabIndex = 3;
            this.checkBoxPicHeight.Text = "Picture height";
            this.checkBoxPicHeight.UseVisualStyleBackColor = true;
            this.checkBoxPicWidth.AutoSize = true;
            this.checkBoxPicWidth.Checked = true;
            this.checkBoxPicWidth.CheckState = CheckState.Checked;
            this.checkBoxPicWidth.Location = new System.Drawing.Point(0x10, 0x56);
            this.checkBoxPicWidth.Name = "checkBoxPicWidth";
            this.checkBoxPicWidth.Size = new System.Drawing.Size(0x6e, 0x15);
            this.checkBoxPicWidth.TabIndex = 4;
            this.checkBoxPicWidth.Text = "Picture width";
            this.checkBoxPicWidth.UseVisualStyleBackColor = true;
            this.checkBoxDateModified.AutoSize = true;
            this.checkBoxDateModified.Checked = true;
            this.checkBoxDateModified.CheckState = CheckState.Checked;
            this.checkBoxDateModified.Location = new System.Drawing.Point(0x1a7, 0x71);
            this.checkBoxDateModified.Name = "checkBoxDateModified";
            this.checkBoxDateModified.Size = new System.Drawing.Size(0x75, 0x15);
            this.checkBoxDateModified.TabIndex = 8;
            this.checkBoxDateModified.Text = "Date modified";
            this.checkBoxDateModified.UseVisualStyleBackColor = true;
            this.checkBoxAudioTracks.AutoSize = true;
            this.checkBoxAudioTracks.Checked = true;
            this.checkBoxAudioTracks.CheckState = CheckState.Checked;
            this.checkBoxAudioTracks.Location = new System.Drawing.Point(0xd6, 0x20);
            this.checkBoxAudioTracks.Name = "checkBoxAudioTracks";
            this.checkBoxAudioTracks.Size = new System.Drawing.Size(0x6c, 0x15);
            this.checkBoxAudioTracks.TabIndex = 5;
            this.checkBoxAudioTracks.Text = "Audio tracks";
            this.checkBoxAudioTracks.UseVisualStyleBackColor = true;
            this.checkBoxVideocodec.AutoSize = true;
            this.checkBoxVideocodec.Checked = true;
            this.checkBoxVideocodec.CheckState = CheckState.Checked;
            this.checkBoxVideocodec.Location = new System.Drawing.Point(0x1a7, 0x20);
            this.checkBoxVideocodec.Name = "checkBoxVideocodec";
            this.checkBoxVideocodec.Size = new System.Drawing.Size(0x68, 0x15);
            this.checkBoxVideocodec.TabIndex = 7;
            this.checkBoxVideocodec.Text = "Videocodec";
            this.checkBoxVideocodec.UseVisualStyleBackColor = true;
            this.checkBoxSubtitles.AutoSize = true;
            this.checkBoxSubtitles.Checked = true;
            this.checkBoxSubtitles.CheckState = CheckState.Checked;
            this.checkBoxSubtitles.Location = new System.Drawing.Point(0xd6, 0x56);
            this.checkBoxSubtitles.Name = "checkBoxSubtitles";
            this.checkBoxSubtitles.Size = new System.Drawing.Size(0x54, 0x15);
            this.checkBoxSubtitles.TabIndex = 6;
            this.checkBoxSubtitles.Text = "Subtitles";
            this.checkBoxSubtitles.UseVisualStyleBackColor = true;
            this.radioButtonOwnFolder.AutoSize = true;
            this.radioButtonOwnFolder.Location = new System.Drawing.Point(0x10, 0x56);
            this.radioButtonOwnFolder.Name = "radioButtonOwnFolder";
            this.radioButtonOwnFolder.Size = new System.Drawing.Size(0x5d, 0x15);
            this.radioButtonOwnFolder.TabIndex = 13;
            this.radioButtonOwnFolder.Text = "Own path:";
            this.radioButtonOwnFolder.UseVisualStyleBackColor = true;
            this.radioButtonNextToFolder.AutoSize = true;
            this.radioButtonNextToFolder.Checked = true;
            this.radioButtonNextToFolder.Location = new System.Drawing.Point(0x10, 0x3b);
            this.radioButtonNextToFolder.Name = "radioButtonNextToFolder";
            this.radioButtonNextToFolder.Size = new System.Drawing.Size(0x89, 0x15);
            this.radioButtonNextToFolder.TabIndex = 12;
            this.radioButtonNextToFolder.TabStop = true;
            this.radioButtonNextToFolder.Text = "Next to the folder";
            this.radioButtonNextToFolder.UseVisualStyleBackColor = true;
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(0x2c5, 0x23c);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(0x50, 0x11);
            this.label1.TabIndex = 0x24;
            this.label1.Text = "Version 1.1";
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 0x23c);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(0x86, 0x11);
            this.label3.TabIndex = 0x21;
            this.label3.Text = "(C) Alex Sample";
            this.buttonBrowseFolders.Location = new System.Drawing.Point(0x286, 0x55);
            this.buttonBrowseFolders.Name = "buttonBrowseFolders";
            this.buttonBrowseFolders.Size = new System.Drawing.Size(0x72, 0x18);
            this.buttonBrowseFolders.TabIndex = 14;
            this.buttonBrowseFolders.Text = "Browse";
            this.buttonBrowseFolders.UseVisualStyleBackColor = true;
            this.buttonBrowseFolders.Click += new EventHandler(this.buttonBrowseFolders_Click);
            this.textBoxCSVPath.Location = new System.Drawing.Point(0x8a, 0x56);
            this.textBoxCSVPath.Name = "textBoxCSVPath";
            this.textBoxCSVPath.Size = new System.Drawing.Size(0x1e5, 0x16);
            this.textBoxCSVPath.TabIndex = 10;
            this.textBoxCSVPath.Text = "D:\\CSVFolder";
            this.checkBoxCSVTime.AutoSize = true;
            this.checkBoxCSVTime.Checked = true;
            this.checkBoxCSVTime.CheckState = CheckState.Checked;
            this.checkBoxCSVTime.Location = new System.Drawing.Point(0x1a7, 0x2a);
            this.checkBoxCSVTime.Name = "checkBoxCSVTime";
            this.checkBoxCSVTime.Size = new System.Drawing.Size(0x3d, 0x15);
            this.checkBoxCSVTime.TabIndex = 2;
            this.checkBoxCSVTime.Text = "Time";
            this.checkBoxCSVTime.UseVisualStyleBackColor = true;
            this.checkBox1.AutoCheck = false;
            this.checkBox1.AutoSize = true;
            this.checkBox1.Checked = true;
            this.checkBox1.CheckState = CheckState.Checked;
            this.checkBox1.Location = new System.Drawing.Point(0x10, 0x2a);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new System.Drawing.Size(0x93, 0x15);
            this.checkBox1.TabIndex = 0;
            this.checkBox1.Text = "Name of the folder";
            this.checkBox1.UseVisualStyleBackColor = true;
            this.groupBox1.Controls.Add(this.checkBoxCSVTime);
            this.groupBox1.Controls.Add(this.checkBoxCSVDate);
            this.groupBox1.Controls.Add(this.checkBox1);
            this.groupBox1.Location = new System.Drawing.Point(12, 0x151);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(0x309, 0x55);
            this.groupBox1.TabIndex = 0x23;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "CSV name";
            this.checkBoxCSVDate.AutoSize = true;
            this.checkBoxCSVDate.Checked = true;
            this.checkBoxCSVDate.CheckState = CheckState.Checked;
            this.checkBoxCSVDate.Location = new System.Drawing.Point(0xd6, 0x2a);
            this.checkBoxCSVDate.Name = "checkBoxCSVDate";
            this.checkBoxCSVDate.Size = new System.Drawing.Size(0x3c, 0x15);
            this.checkBoxCSVDate.TabIndex = 1;
            this.checkBoxCSVDate.Text = "Date";
            this.checkBoxCSVDate.UseVisualStyleBackColor = true;
            this.groupBoxExcelFile.Controls.Add(this.buttonBrowseFolders);
            this.groupBoxExcelFile.Controls.Add(this.radioButtonOwnFolder);
            this.groupBoxExcelFile.Controls.Add(this.radioButtonNextToFolder);
            this.groupBoxExcelFile.Controls.Add(this.radioButtonInFolder);
            this.groupBoxExcelFile.Controls.Add(this.textBoxCSVPath);
            this.groupBoxExcelFile.Location = new System.Drawing.Point(12, 198);
            this.groupBoxExcelFile.Name = "groupBoxExcelFile";
            this.groupBoxExcelFile.Size = new System.Drawing.Size(0x309, 0x85);
            this.groupBoxExcelFile.TabIndex = 0x22;
            this.groupBoxExcelFile.TabStop = false;
            this.groupBoxExcelFile.Text = "CSV location";
            this.buttonSave.Location = new System.Drawing.Point(0x133, 0x222);
            this.buttonSave.Name = "buttonSave";
            this.buttonSave.Size = new System.Drawing.Size(0xb8, 0x29);
            this.buttonSave.TabIndex = 0x1f;
            this.buttonSave.Text = "Save and close";
            this.buttonSave.UseVisualStyleBackColor = true;
            this.buttonSave.Click += new EventHandler(this.buttonSave_Click);
            this.groupBox2.Controls.Add(this.checkBoxOpenCSV);
            this.groupBox2.Controls.Add(this.checkBoxContextMenue);
            this.groupBox2.Location = new System.Drawing.Point(12, 0x1ac);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(0x309, 0x63);
            this.groupBox2.TabIndex = 0x25;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Others";
            this.checkBoxContextMenue.AutoSize = true;
            this.checkBoxContextMenue.Location = new System.Drawing.Point(0x10, 0x24);
            this.checkBoxContextMenue.Name = "checkBoxContextMenue";
            this.checkBoxContextMenue.Size = new System.Drawing.Size(0x1be, 0x15);
            this.checkBoxContextMenue.TabIndex = 0;
            this.checkBoxContextMenue.Text = "Create (or update) the context menue entry (admin rights needed)";
            this.checkBoxContextMenue.UseVisualStyleBackColor = true;
            this.checkBoxContextMenue.CheckedChanged += new EventHandler(this.checkBoxContextMenue_CheckedChanged);
            this.checkBoxOpenCSV.AutoSize = true;
            this.checkBoxOpenCSV.Location = new System.Drawing.Point(0x10, 0x3f);
            this.checkBoxOpenCSV.Name = "checkBoxOpenCSV";
            this.checkBoxOpenCSV.Size = new System.Drawing.Size(0xd0, 0x15);
            this.checkBoxOpenCSV.TabIndex = 1;
            this.checkBoxOpenCSV.Text = "Open CSV file when finished";
            this.checkBoxOpenCSV.UseVisualStyleBackColor = true;
            base.AutoScaleDimensions = new System.Drawing.SizeF(8f, 16f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new System.Drawing.Size(0x321, 0x256);
            base.Controls.Add(this.groupBox2);
            base.Controls.Add(this.groupBoxVideoFiles);
            base.Controls.Add(this.label1);
            base.Controls.Add(this.label3);
            base.Controls.Add(this.groupBox1);
            base.Controls.Add(this.groupBoxExcelFile);
            base.Controls.Add(this.buttonSave);
            base.FormBorderStyle = FormBorderStyle.FixedSingle;
            base.Icon = (System.Drawing.Icon) manager.GetObject("$this.Icon");
            base.Name = "Admin";
            this.Text = "MediaAnalyzer Admin";
            this.groupBoxVideoFiles.ResumeLayout(false);
            this.groupBoxVideoFiles.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBoxExcelFile.ResumeLayout(false);
            this.groupBoxExcelFile.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            base.ResumeLayout(false);
            base.PerformLayout();
        }
    }
}
