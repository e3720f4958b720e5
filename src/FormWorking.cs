/*
 * Walks every file under a chosen folder and its subfolders, reads media properties through a
 * MediaInfo instance, and appends one semicolon-separated line per file to a CSV file after a
 * header line. The constructor only stores the folder, the target path and one flag per column.
 * Main then calls setFirstLine to write the header and loops over the files, building each row in
 * tempLine in the same column order the header uses and passing it to writeInCSV. After each file
 * it updates the progress bar, the counter label and the status log. The fields i, j, tempLine and
 * tempString are shared across iterations and are reset to null after each use.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;

namespace MediaAnalyzer
{
    public partial class FormWorking : Form
    {
        //Variablen
        string MovieFolderpath;
        /// <summary>
        /// CSV target: every write reopens it in append mode, so an existing file keeps its content
        /// and gets the new header and rows after it.
        /// </summary>
        string CSVPath;
        /// <summary>
        /// Each take flag switches one CSV column on; the same flag is tested in both setFirstLine
        /// and Main, which keeps the header and the rows aligned.
        /// </summary>
        bool takeMovieName;
        bool takePath;
        bool takeFileSize;
        bool takeDate;
        bool takeChangeDate;
        bool takeDuration;
        bool takeVideoCodec;
        bool takeFPS;
        bool takePicHeight;
        bool takePicWidth;
        bool takeAudioTracks;
        bool takeAudioTracksExplicit;
        bool takeSubtitles;
        bool takeVideoBitrate;
        /// <summary>
        /// Header line; it starts null and is built once by setFirstLine.
        /// </summary>
        string firstLine;
        /// <summary>
        /// Row under construction for the current file; it is set back to null after it is written,
        /// so the next file starts empty.
        /// </summary>
        string tempLine;
        /// <summary>
        /// Holds the joined audio or subtitle entries for one column and is cleared after each such
        /// column is appended.
        /// </summary>
        string tempString;
        string[] SubtitlesLanguages;
        string[] SubtitlesCodec;

        /// <summary>
        /// Loop counters kept as fields: i indexes Files in Main, and j indexes audio or text
        /// streams inside one file.
        /// </summary>
        int i = 0;
        int j = 0;
        int AudioCount = 0;
        int SubtitlesCount = 0;
        /// <summary>
        /// Stores the folder, the CSV path and the column flags; IN_Length sets takeDuration. No
        /// scanning happens here; Main must be called to do the work.
        /// </summary>
        public FormWorking(string IN_Folderpath, string IN_CSVPath, bool IN_MovieName, bool IN_Path, bool IN_FileSize, bool IN_Date, bool IN_ChangeDate, bool IN_Length, bool IN_VideoCodec, bool IN_FPS, bool IN_PicHeight, bool IN_PicWidth, bool IN_AudioTracks, bool IN_AudioTracksExplicit, bool IN_Subtitles, bool IN_VideoBitrate)
        {
            MovieFolderpath = IN_Folderpath;
            CSVPath = IN_CSVPath;
            takeMovieName = IN_MovieName;
            takePath = IN_Path;
            takeFileSize = IN_FileSize;
            takeDate = IN_Date;
            takeChangeDate = IN_ChangeDate;
            takeDuration = IN_Length;
            takeVideoCodec = IN_VideoCodec;
            takeFPS = IN_FPS;
            takePicHeight = IN_PicHeight;
            takePicWidth = IN_PicWidth;
            takeAudioTracks = IN_AudioTracks;
            takeAudioTracksExplicit = IN_AudioTracksExplicit;
            takeSubtitles = IN_Subtitles;
            takeVideoBitrate = IN_VideoBitrate;
            InitializeComponent();
        }

        /// <summary>
        /// Directory.GetFiles with *.* and AllDirectories returns every file in the tree, so each
        /// one is opened whether or not it is media. With zero files the loop does not run and only
        /// the header is written.
        /// </summary>
        public void Main()
        {
            //Instanz erstellen
            MediaInfo MI = new MediaInfo();
            //Array mit allen Datein holen
            string[] Files = Directory.GetFiles(MovieFolderpath, "*.*", SearchOption.AllDirectories);
            // Maximum equals the file count, so setting Value to i + 1 at the end of each pass
            // reaches it exactly on the last file.
            progressBarTotal.Maximum = Files.Length;

            //Erste Zeile erstellen
            setFirstLine();
            //Alle Datein durchlaufen
            for (i = 0; i < Files.Length; i++)
            {
                //Datei öffnen, um die Informationen holen zu können
                MI.Open(Files[i]);

                FileInfo FI = new FileInfo(Files[i]);

                labelFileXofX.Text = "Datei " + (i + 1) + " von " + Files.Length;

                
                // Takes the part after the last backslash: Movies\a.mkv splits into two parts, and
                // index Length - 1 = 1 gives a.mkv.
                if (takeMovieName)
                {
                    //Namen aus Pfad filtern und in Zeile schreiben
                    tempLine += Files[i].Split('\\')[Files[i].Split('\\').Length - 1] + ";";
                }

                if (takePath)
                {
                    //Pfad in Zeile schreiben
                    tempLine += Files[i] + ";";
                }

                if (takePicWidth)
                {
                    //Bildbreite in Zeile schreiben
                    tempLine += MI.Get(StreamKind.Video, 0, "Width") + ";";
                }

                if (takePicHeight)
                {
                    //Bildhöhe in Zeile schreiben
                    tempLine += MI.Get(StreamKind.Video, 0, "Height") + ";";
                }

                
                
                
                // BitRate is divided by 1000 with integer division, so 1500000 gives 1500. If
                // parsing fails, the catch still appends an empty field so later columns do not
                // shift.
                if (takeVideoBitrate)
                {
                    //Videobitrate in Zeile schreiben
                    try { tempLine += int.Parse(MI.Get(StreamKind.Video, 0, "BitRate")) / 1000 + ";"; }
                    catch (Exception) { tempLine += ";"; }
                }
                
                // The track count comes from the general stream's audio format list with spaces
                // removed and then split on '/': "AAC / AC-3" becomes "AAC/AC-3", which is two
                // tracks at indexes 0 and 1.
                if (takeAudioTracks)
                {
                    //Tonspuren auswerten und in Zeile schreiben
                    try
                    {
                        //Tonspuren einzeln holen
                        AudioCount = MI.Get(StreamKind.General, 0, "Audio_Format_List").Replace(" ", "").Split('/').Length;
                        for (j = 0; j < AudioCount; j++)
                        {
                            // An empty language gives "Unbekannt" in its place. Each entry ends in
                            // " | ", and the last three characters are cut after the loop, leaving
                            // for example "English AAC 128 kbit/s".
                            if (MI.Get(StreamKind.Audio, j, "Language/String").Equals(""))
                            {
                                //Tonspur nicht msp eingetragen
                                tempString += "Unbekannt " + MI.Get(StreamKind.Audio, j, "Format") + " " + getKbit(MI.Get(StreamKind.Audio, j, "BitRate")) + " kbit/s | ";
                            }
                            else
                            {
                                //Tonspur den kompletten Infos entsprechend, in temporären String zusammenführen
                                tempString += MI.Get(StreamKind.Audio, j, "Language/String") + " " + MI.Get(StreamKind.Audio, j, "Format") + " " + getKbit(MI.Get(StreamKind.Audio, j, "BitRate")) + " kbit/s | ";
                            }
                        }

                        //die letzten 3 " | " aus dem String nehmen
                        tempString = tempString.Remove(tempString.Length - 3, 3);
                    }
                    catch (Exception) { tempString = null; }

                    //temporären String in Zeile schreiben
                    tempLine += tempString + ";";
                    // The reset is needed because tempString is a field, and += would otherwise
                    // carry this column's text into the next one.
                    tempString = null;

                }

                if (takeAudioTracksExplicit)
                {
                    //Tonspuren (ausführlich) auswerten und in Zeile schreiben
                    try
                    {
                        //Tonspuren (ausführlich) einzeln holen
                        AudioCount = MI.Get(StreamKind.General, 0, "Audio_Format_List").Replace(" ", "").Split('/').Length;
                        for (j = 0; j < AudioCount; j++)
                        {
                            // Builds the same text as the plain audio column plus the channel
                            // count and ChannelPositions in parentheses, for example "... 640
                            // kbit/s 6 Channel(s) (...)".
                            if (MI.Get(StreamKind.Audio, j, "Language/String").Equals(""))
                            {
                                //Tonspur nicht msp eingetragen (ausführlich)
                                tempString += "Unbekannt " + MI.Get(StreamKind.Audio, j, "Format") + " " + getKbit(MI.Get(StreamKind.Audio, j, "BitRate")) + " kbit/s " + MI.Get(StreamKind.Audio, j,"Channel(s)") + " Channel(s) " + "(" + MI.Get(StreamKind.Audio, j, "ChannelPositions") + ") | " ;
                            }
                            else
                            {
                                //Tonspur den kompletten Infos entsprechend, in temporären String zusammenführen (ausführlich)
                                tempString += MI.Get(StreamKind.Audio, j, "Language/String") + " " + MI.Get(StreamKind.Audio, j, "Format") + " " + getKbit(MI.Get(StreamKind.Audio, j, "BitRate")) + " kbit/s " + MI.Get(StreamKind.Audio, j, "Channel(s)") + " Channel(s) " + "(" + MI.Get(StreamKind.Audio, j, "ChannelPositions") + ") | " ;
                            }
                        }
                        //die letzten 3 " | " aus dem String nehmen
                        if (tempString != null) { tempString = tempString.Remove(tempString.Length - 3, 3); }
                    }
                    catch (Exception) { tempString = null; }

                    //temporären String in Zeile schreiben
                    tempLine += tempString + ";";
                    tempString = null;
                }

                if (takeSubtitles)
                {
                    //Untertitel auswerten und in Zeile schreiben
                    try
                    {
                        // Counts text streams from the text format list in the same way as audio
                        // tracks.
                        SubtitlesCount = MI.Get(StreamKind.General, 0, "Text_Format_WithHint_List").Replace(" ", "").Split('/').Length;
                        for (j = 0; j < SubtitlesCount; j++)
                        {
                            // A text stream with an empty Format is skipped, and one with a Format
                            // but no language is listed as Unbekannt. If every stream is skipped,
                            // tempString stays null, the Remove is bypassed and the column is
                            // written empty.
                            if (MI.Get(StreamKind.Text, j, "Language/String").Equals("") && !MI.Get(StreamKind.Text, j, "Format").Equals(""))
                            {
                                tempString += "Unbekannt (" + MI.Get(StreamKind.Text, j, "Format") + ") | ";
                            }
                            else if(!MI.Get(StreamKind.Text, j, "Language/String").Equals("") && !MI.Get(StreamKind.Text, j, "Format").Equals(""))
                            {
                                tempString += MI.Get(StreamKind.Text, j, "Language/String") + " (" + MI.Get(StreamKind.Text, j, "Format") + ") | ";
                            }
                        }

                        //die letzten 3 " | " aus dem String nehmen
                        if (tempString != null) { tempString = tempString.Remove(tempString.Length - 3, 3); }
                    }
                    catch (Exception) { tempString = null; }

                    //temporären String in Zeile schreiben
                    tempLine += tempString + ";";
                    tempString = null;
                }



                // Dividing by 1024 twice with integers gives whole megabytes, so 3221225472 bytes
                // gives 3072.
                if (takeFileSize)
                {
                    //Dateigröße in MB in Zeile schreiben
                    tempLine += FI.Length / 1024 / 1024 + ";";
                }

                // Duration is read as milliseconds and divided by 60000 into whole minutes, so
                // 5400000 gives 90; an unparseable value leaves an empty field.
                if (takeDuration)
                {
                    //Dauer in Zeile schreiben
                    try { tempLine += int.Parse(MI.Get(StreamKind.General, 0, "Duration")) / 60000 + ";"; }
                    catch (Exception) { tempLine += ";"; }
                }

                // Joins the general stream's Format with the video stream's Format_Commercial and
                // Codec_Profile, separated by spaces; empty parts leave their spaces in place.
                if (takeVideoCodec)
                {
                    //Videocodec in Zeile schreiben
                    tempLine += MI.Get(StreamKind.General, 0, "Format") + " " + MI.Get(StreamKind.Video, 0, "Format_Commercial") + " " + MI.Get(StreamKind.Video, 0, "Codec_Profile") + ";";
                }

                // FrameRate is written exactly as returned, with no conversion.
                if (takeFPS)
                {
                    //Durchschnittliche FPS in Zeile schreiben
                    tempLine += MI.Get(StreamKind.Video, 0, "FrameRate") + ";";
                }

                // The DateTime becomes text in the current culture's default format, so the same
                // file can produce different text on differently configured machines.
                if (takeDate)
                {
                    //Erstelldatum in Zeile schreiben
                    tempLine += File.GetCreationTime(Files[i]) + ";";
                }

                if (takeChangeDate)
                {
                    //Änderungsdatum in Zeile schreiben
                    tempLine += File.GetLastWriteTime(Files[i]) + ";";
                }

                //letztes Semikolon ";" aus Zeile entfernen, und Zeile schreiben
                tempLine = tempLine.Remove(tempLine.Length - 1, 1);
                // The trailing semicolon was removed just above, so a row with three columns ends
                // without an empty fourth field.
                writeInCSV(tempLine);
                tempLine = null;

                //Forschritt am ende berücksichtigen
                progressBarTotal.Value = i + 1;
                textBoxStatus.AppendText(Files[i] + Environment.NewLine);
                // Forces an immediate repaint so the bar, the counter and the log show each
                // finished file while the loop is still running.
                this.Refresh();
            }
            labelFileXofX.Text = "Fertig";
        }
        /// <summary>
        /// Header columns are appended in exactly the order in which Main appends row values;
        /// changing one order without the other misaligns the CSV.
        /// </summary>
        private void setFirstLine()
        {
            //Erste zeile wie abgewählt erstellen
            if (takeMovieName)
            {
                firstLine += "Name;";
            }
            if (takePath)
            {
                firstLine += "Pfad;";
            }
            if (takePicWidth)
            {
                firstLine += "Bildbreite;";
            }
            if (takePicHeight)
            {
                firstLine += "Bildhoehe;";
            }
            if (takeVideoBitrate)
            {
                firstLine += "Video Bitrate in KBit/s;";
            }
            if (takeAudioTracks)
            {
                firstLine += "Tonspuren;";
            }
            if (takeAudioTracksExplicit)
            {
                firstLine += "Tonspuren (Detailliert);";
            }
            if (takeSubtitles)
            {
                firstLine += "Untertitel;";
            }
            if (takeFileSize)
            {
                firstLine += "Dateigroesse in MB;";
            }
            if (takeDuration)
            {
                firstLine += "Dauer in Minuten;";
            }
            if (takeVideoCodec)
            {
                firstLine += "Video Codec;";
            }
            if (takeFPS)
            {
                firstLine += "Durchschnittliche FPS;";
            }
            if (takeDate)
            {
                firstLine += "Erstelldatum;";
            }
            if (takeChangeDate)
            {
                firstLine += "Aenderungsdatum;";
            }
            //letztes Semikolon ";" aus Zeile entfernen
            firstLine = firstLine.Remove(firstLine.Length - 1, 1);
            //erste Zeile schrieben
            writeInCSV(firstLine);
        }
        /// <summary>
        /// File.AppendText creates the file if needed or appends to it, and the using block flushes
        /// and closes it after every single line.
        /// </summary>
        private void writeInCSV(string Text)
        {
            //Text schreiben
            using (StreamWriter sw = File.AppendText(CSVPath))
            {
                sw.WriteLine(Text);
            }
        }
        /// <summary>
        /// Divides the bit/s value by 1000 with integer truncation, so "128000" gives "128" and
        /// "999" gives "0"; any value int.TryParse rejects gives an empty string instead of
        /// throwing.
        /// </summary>
        private string getKbit(string value)
        {
            //Bitrate in kbit/s, leer wenn nicht lesbar
            int v;
            return int.TryParse(value, out v) ? (v / 1000).ToString() : "";
        }
        private void TonspurUndUntertitel()
        {
        }
    }
}
