/*
 * Runs as a two-mode dialog: mode 1 exports one capture sequence to a ZIP, and mode 0 imports
 * sequences from a ZIP. Export writes the chosen sequence and its layout into a scratch XML file
 * under the working folder's export directory. It copies that XML and the layout's .dlt file into
 * a staging folder named after the sequence, zips the folder, then deletes both the folder and the
 * scratch XML. Import unzips the picked file into a temp folder and lists the sequence names found
 * in the extracted XML. The Import button then passes the chosen name and that XML path to
 * CaptureSequences. btnImport_Click must run before an import click, because it sets
 * ImportTempPathXMLFile and enables the controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Imaging.Utility;
using System.IO;
using System.Xml;
using ZLibNet;
using System.Text.RegularExpressions;


namespace Imaging.Utility.ImportExport
{
    public partial class ExportSequences : Form
    {
        /// <summary>
        /// Loads, reads and exports capture sequences; export mode fills it through LoadSequences
        /// when the combo box is built.
        /// </summary>
        CaptureSequences sequences = new CaptureSequences();
        /// <summary>
        /// Names returned by LoadSequences. Export checks this list to choose between node-based
        /// export and whole-section export for names that come only from the INI Sequences section.
        /// </summary>
        List<String> sequenceList = new List<string>();
        /// <summary>
        /// Sequence names read from the extracted import XML; replaced on each successful pick of
        /// an existing ZIP file.
        /// </summary>
        List<String> importList = new List<string>();

        /// <summary>
        /// Source of the working folder, layout entries, sequence sections and the help file
        /// folder.
        /// </summary>
        IniClass ini = new IniClass("dolphin.ini");

        /// <summary>
        /// Export folder and the scratch XML inside it; both are set once in the constructor and
        /// used by every export.
        /// </summary>
        String GlobalImportExportSequencesPath = string.Empty;
        String GlobalImportExportSequencesXMLPath = string.Empty;
        /// <summary>
        /// Stays -1 until SetMode runs; 1 means export and 0 means import. Any other value leaves
        /// the designer layout and makes the action button do nothing.
        /// </summary>
        private int _launchMode = -1;
        /// <summary>
        /// Set by btnImport_Click: the picked ZIP, the fixed temp extraction folder, and the XML
        /// path inside it that the import click reads.
        /// </summary>
        String ZIPFilePath = string.Empty;
        String TempPath = string.Empty;
        String ImportTempPathXMLFile = string.Empty;
        Dictionary<String, String> _LayoutData = new Dictionary<string, string>();

        public ExportSequences(int mode)
        {
            InitializeComponent();
            SetMode(mode);
            // Falls back to a default working folder when the INI has no Environment/working key,
            // then appends Data\CaptureSequences\Export.
            GlobalImportExportSequencesPath = System.IO.Path.Combine(ini.IniReadValue("Environment", "working", @"c:\Dolphin\Working"), @"Data\CaptureSequences\Export");
            GlobalImportExportSequencesXMLPath = System.IO.Path.Combine(GlobalImportExportSequencesPath, "ExportImportSequences.xml");
        }

        /// <summary>
        /// Switches the form between export and import layouts and records the mode used later by
        /// btnImportExport_Click.
        /// </summary>
        private void SetMode(int mode)
        {
            _launchMode = mode;
            switch (mode)
            {
                // Export mode hides the ZIP picker and fills the combo box at once, so a sequence
                // can be picked straight away.
                case 1:
                    //this mode is for exporting
                    btnImportExport.Text = "Export";
                    this.Text = "Export Sequence";
                    lbImport.Visible = false;
                    tbImport.Visible = false;
                    btnImport.Visible = false;
                    btnImportExport.Enabled = true;
                    label1.Enabled = true;
                    cbExportImport.Enabled = true;
                    btnImportExport.Enabled = true;
                    LoadSequencesComboBox();
                    break;

                // Import mode keeps the combo box and action button disabled until btnImport_Click
                // has unzipped a file and filled the list.
                case 0:
                    //this mode is for Imorting
                    btnImportExport.Text = "Import";
                    this.Text = "Import Sequence";
                    lbImport.Visible = true;
                    tbImport.Visible = true;
                    btnImport.Visible = true;
                    btnImportExport.Enabled = false;
                    label1.Enabled = false;
                    cbExportImport.Enabled = false;
                    btnImportExport.Enabled = false;
                    break;
            }
        }

        ///<summary>
        /// Loads Capture Sequences in combobox
        ///</summary>
        private void LoadSequencesComboBox()
        {
            // Names from LoadSequences go into both the combo box and sequenceList; if loading
            // fails, only INI names are shown.
            if (sequences.LoadSequences())
            {
                for (int captureCount = 0; captureCount < sequences.GetSequenceNameCount(); captureCount++)
                {
                    string captureName = sequences.GetSequenceName(captureCount);
                    cbExportImport.Items.Add(captureName);
                    sequenceList.Add(captureName);
                }
            }

            // Keys of the INI Sequences section, with their case kept, are added only when not
            // already listed. They never enter sequenceList, so exporting one of them takes the
            // whole-section branch.
            Dictionary<String, String> allSections = ini.IniReadSection("Sequences", true);
            foreach (String key in allSections.Keys)
            {
                if (!cbExportImport.Items.Contains(key))
                {
                    cbExportImport.Items.Add(key);
                }
            }
        }

        /// <summary>
        /// Runs the export or import for the selected name according to _launchMode; it does
        /// nothing when no item is selected.
        /// </summary>
        private void btnImportExport_Click(object sender, EventArgs e)
        {
            // if no sequence is selected just return from here.
            if (cbExportImport.SelectedItem == null)
            {
                return;
            }
            string selectedSeqName = cbExportImport.SelectedItem.ToString();
            switch (_launchMode)
            {
                case 1:
                    //This case is for Exporting Sequences
                    if (sequenceList.Contains(selectedSeqName))
                    {
                        // Export of a sequence known to CaptureSequences: its values are loaded
                        // from the "Capture Sequence <name>" section and its layout comes from the
                        // loaded object.
                        try
                        {
                            // Short-circuit order matters: IsValidXML runs only when the folder
                            // and file exist, and it deletes a malformed file. So
                            // CreateSequencesXML starts from a missing file in every case that
                            // reaches it.
                            if (!Directory.Exists(GlobalImportExportSequencesPath) || !File.Exists(GlobalImportExportSequencesXMLPath) || (!IsValidXML())) //Create the XML file only if it does not exist
                                CreateSequencesXML();


                            CaptureSequence seq = sequences.LoadCaptureSequenceValues("Capture Sequence " + selectedSeqName);

                            // The sequence node and, below, the layout node are written into the
                            // scratch XML, which is later copied into the ZIP.
                            sequences.ExportCaptureSequenceNode(selectedSeqName, seq, GlobalImportExportSequencesXMLPath);

                            String layoutName = seq.Layout;
                            String layoutValue = String.Empty;
                            if (!string.IsNullOrEmpty(layoutName))
                            {
                                layoutValue = ini.IniReadValue("Layouts", layoutName, "");
                            }

                            // A missing layout name, or no matching entry in the INI Layouts
                            // section, stops the export before any ZIP is made, and the scratch
                            // XML is removed.
                            if (String.IsNullOrEmpty(layoutName) || String.IsNullOrEmpty(layoutValue))
                            {
                                MessageBox.Show("There is problem in exporting capture sequence '" + selectedSeqName + "'.\r\nIt might be due to the layout information for this sequence in sequence.xml file is empty or the layout information in dolphin.INI file is empty.");
                                lbStatus.Text = "Importing Capture Sequence " + selectedSeqName + "export is not successful.";
                                if (File.Exists(GlobalImportExportSequencesXMLPath)) //Delete the XML file if it exists
                                    File.Delete(GlobalImportExportSequencesXMLPath);
                                return;
                            }
                            sequences.ExportLayoutNode(layoutName, layoutValue, GlobalImportExportSequencesXMLPath);

                            // The .dlt file name uses the entity-escaped layout name; for example,
                            // layout "A&B" is looked for as "A&amp;B.dlt" under Data\Layouts.
                            layoutName = RemoveSpecialCharacters(layoutName);
                            String currentLayoutFilePath = System.IO.Path.Combine(ini.IniReadValue("Environment", "working", @"c:\Dolphin\Working"), @"Data\Layouts", layoutName + ".dlt");

                            // The ZIP name keeps only ASCII letters and digits: "Full Mouth #2"
                            // becomes "Full Mouth 2", then "FullMouth2", giving
                            // Export\FullMouth2.zip and staging folder Export\FullMouth2.
                            string newZipFile = selectedSeqName;
                            newZipFile = RemoveInvalidCharacters(newZipFile);
                            newZipFile = System.IO.Path.Combine(GlobalImportExportSequencesPath, newZipFile + ".zip");

                            //**********Zipping the files using ZLibNet*************//

                            String newXMLPath = System.IO.Path.Combine(GlobalImportExportSequencesPath, Path.GetFileNameWithoutExtension(newZipFile));
                            // check for folder existence
                            if (!Directory.Exists(newXMLPath))
                                Directory.CreateDirectory(newXMLPath);

                            // The staging folder receives a copy of the scratch XML under the same
                            // file name, overwriting any earlier copy.
                            File.Copy(GlobalImportExportSequencesXMLPath, System.IO.Path.Combine(newXMLPath, Path.GetFileName(GlobalImportExportSequencesXMLPath)), true);

                            //Copy the layout file in the new Layout Folder.
                            if (File.Exists(currentLayoutFilePath))
                            {
                                // The layout file is optional; without it, the ZIP holds only the
                                // XML.
                                File.Copy(currentLayoutFilePath, System.IO.Path.Combine(newXMLPath, Path.GetFileName(currentLayoutFilePath)), true);
                            }

                            // Zips everything in the staging folder, recursing into subfolders,
                            // into the ZIP named above.
                            ZLibNet.Zipper zipop = new Zipper();
                            zipop.ZipFile = newZipFile;
                            zipop.ItemList.Add(new String[] { newXMLPath + @"\*.*" });
                            zipop.Recurse = true;
                            zipop.Zip();

                            // The staging folder is only a source for the ZIP and is removed with
                            // its contents once zipping returns.
                            Directory.Delete(newXMLPath, true);

                            lbStatus.Visible = true;
                            lbStatus.Text = "Capture Sequence " + selectedSeqName + " is successfully exported to \r\n'" + GlobalImportExportSequencesXMLPath + "' file.";
                            // Deleting the scratch XML makes the next export rebuild it through
                            // CreateSequencesXML, so each ZIP holds only one sequence.
                            if (File.Exists(GlobalImportExportSequencesXMLPath)) //Delete the XML file if it exists
                                File.Delete(GlobalImportExportSequencesXMLPath);
                            // Opens Explorer on the export folder so the new ZIP can be found.
                            System.Diagnostics.Process.Start("explorer.exe", "\"" + GlobalImportExportSequencesPath + "\"");
                        }
                        catch (Exception ee)
                        {
                            // Any failure in the steps above ends up here and is reported by
                            // message box only.
                            MessageBox.Show("There is some problem in exporting capture sequence '" + selectedSeqName + "'. The exception is: " + ee.Message);
                        }
                    }
                    else
                    {
                        //This section is for exporting the old User Defined Sequences
                        try
                        {
                            // Export of a name taken only from the INI Sequences section; the
                            // whole section is exported instead of a loaded CaptureSequence.
                            if (!Directory.Exists(GlobalImportExportSequencesPath) ||
                                !File.Exists(GlobalImportExportSequencesXMLPath) ||
                                (!IsValidXML())) //Create the XML file only if it does not exist
                                CreateSequencesXML();

                            sequences.ExportWholeCaptureSequence(selectedSeqName, GlobalImportExportSequencesXMLPath);

                            string layoutName;
                            // The layout name is read from the section's Layout key. Unlike the
                            // branch above, an empty name or value does not stop the export, and
                            // the layout node is written with whatever was read.
                            layoutName = ini.IniReadValue("Capture Sequence " + selectedSeqName, "Layout", "");

                            String layoutValue = String.Empty;

                            if (!string.IsNullOrEmpty(layoutName))
                            {
                                layoutValue = ini.IniReadValue("Layouts", layoutName, "");
                            }
                            sequences.ExportLayoutNode(layoutName, layoutValue, GlobalImportExportSequencesXMLPath);

                            layoutName = RemoveSpecialCharacters(layoutName);
                            String currentLayoutFilePath = System.IO.Path.Combine(ini.IniReadValue("Environment", "working", @"c:\Dolphin\Working"), @"Data\Layouts", layoutName + ".dlt");


                            // Same file-name rule and staging and zipping steps as the branch
                            // above.
                            string newZipFile = selectedSeqName;
                            newZipFile = RemoveInvalidCharacters(newZipFile);
                            newZipFile = System.IO.Path.Combine(GlobalImportExportSequencesPath, newZipFile + ".zip");

                            String newXMLPath = System.IO.Path.Combine(GlobalImportExportSequencesPath, Path.GetFileNameWithoutExtension(newZipFile));
                            // check for folder existence
                            if (!Directory.Exists(newXMLPath))
                                Directory.CreateDirectory(newXMLPath);

                            File.Copy(GlobalImportExportSequencesXMLPath, System.IO.Path.Combine(newXMLPath, Path.GetFileName(GlobalImportExportSequencesXMLPath)), true);

                            //Copy the layout file in the new Layout Folder.
                            if (File.Exists(currentLayoutFilePath))
                            {
                                File.Copy(currentLayoutFilePath, System.IO.Path.Combine(newXMLPath, Path.GetFileName(currentLayoutFilePath)), true);
                            }
                            //**********Zipping the files using ZLibNet*************//

                            ZLibNet.Zipper zipop = new Zipper();
                            zipop.ZipFile = newZipFile;
                            zipop.ItemList.Add(new String[] { newXMLPath + @"\*.*" });
                            zipop.Recurse = true;
                            zipop.Zip();

                            Directory.Delete(newXMLPath, true);

                            lbStatus.Visible = true;
                            lbStatus.Text = "Capture Sequence " + selectedSeqName + " is successfully exported to \r\n'" + GlobalImportExportSequencesXMLPath + "' file.";
                            if (File.Exists(GlobalImportExportSequencesXMLPath)) //Delete the XML file if it exists
                                File.Delete(GlobalImportExportSequencesXMLPath);
                            System.Diagnostics.Process.Start("explorer.exe", "\"" + GlobalImportExportSequencesPath + "\"");
                        }
                        catch (Exception ee)
                        {
                            MessageBox.Show("There is some problem in exporting capture sequence '" + selectedSeqName + "'. The exception is: " + ee.Message);
                        }
                    }
                    break;
                // Import uses the XML extracted by the last btnImport_Click; the result of
                // ImportWholeSequence only changes the status text.
                case 0:
                    //this case is for Importing Sequences
                    lbStatus.Visible = true;
                    if (sequences.ImportWholeSequence(selectedSeqName, ImportTempPathXMLFile))
                    {
                        lbStatus.Text = "Capture Sequence " + selectedSeqName + " is successfully imported.";
                    }
                    else
                    {
                        lbStatus.Text = "Importing Capture Sequence " + selectedSeqName + " is not successful.";
                    }

                    break;
            }
        }
        /// <summary>
        /// Returns true only when the scratch XML exists and parses. With XmlResolver set to null,
        /// no external resources are fetched during the load. A malformed file has read-only
        /// cleared, is deleted, and gives false; other I/O errors propagate to the caller's catch.
        /// </summary>
        private bool IsValidXML()
        {
            //To check the XML file validity.
            if (File.Exists(GlobalImportExportSequencesXMLPath))
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.Load(GlobalImportExportSequencesXMLPath);
                    return (true);
                }
                catch (XmlException)
                {
                    File.SetAttributes(GlobalImportExportSequencesXMLPath, FileAttributes.Normal);
                    File.Delete(GlobalImportExportSequencesXMLPath); //Delete the XML file if it is not valid. New XML will be created.
                    return (false);
                }
            }
            return (false);
        }

        /// <summary>
        /// Builds the scratch XML as a Sequences root holding empty Names and Layouts elements; the
        /// export calls then write into this file by path.
        /// </summary>
        private bool CreateSequencesXML()
        {
            bool isCreated = false;
            try
            {
                if (!File.Exists(GlobalImportExportSequencesXMLPath))
                {
                    // check for folder existence
                    if (!Directory.Exists(GlobalImportExportSequencesPath))
                        Directory.CreateDirectory(GlobalImportExportSequencesPath);

                    // Creates the folder if needed and writes just the root element; a null
                    // encoding makes the writer use UTF-8.
                    XmlTextWriter xtw = new XmlTextWriter(GlobalImportExportSequencesXMLPath, null);
                    xtw.WriteStartDocument();
                    xtw.WriteStartElement("Sequences");
                    xtw.WriteEndElement();
                    xtw.Close();
                }

                // Reloads the skeleton to append the two child elements under the root and save it
                // back to the same path.
                XmlDocument xdoc = new XmlDocument();
                xdoc.XmlResolver = null;
                xdoc.Load(GlobalImportExportSequencesXMLPath);

                // Creating Names node
                XmlElement nameElem = xdoc.CreateElement("Names");
                xdoc.DocumentElement.AppendChild(nameElem);

                // Creating Layouts node
                XmlElement layoutElem = xdoc.CreateElement("Layouts");
                xdoc.DocumentElement.AppendChild(layoutElem);

                xdoc.Save(GlobalImportExportSequencesXMLPath);
            }
            catch (Exception ex)
            {
                // A new topmost form is used as owner so the error box shows above other windows.
                // A partly written file is then removed so the next export recreates it.
                MessageBox.Show(new Form { TopMost = true }, "There is some problem in creating global capture sequences XML file.\nException: " + ex.Message);
                if (File.Exists(GlobalImportExportSequencesXMLPath))
                {
                    File.SetAttributes(GlobalImportExportSequencesXMLPath, FileAttributes.Normal);
                    File.Delete(GlobalImportExportSequencesXMLPath); //Delete the XML file if it is not valid. New XML will be created.
                }
            }
            return (isCreated);
        }
        /// <summary>
        /// True only for names that came from LoadSequences, the same test export uses to pick its
        /// branch.
        /// </summary>
        private bool IsSequenceExistGlobal(String seqName)
        {
            if (sequenceList.Contains(seqName))
            {
                return (true);
            }
            else
            {
                return (false);
            }
        }



        private void btnClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// A new selection hides and clears the status left by the previous export or import.
        /// </summary>
        private void cbExportImport_SelectedIndexChanged(object sender, EventArgs e)
        {
            lbStatus.Visible = false;
            lbStatus.Text = string.Empty;
        }
        //to remove unrequired space Add "".
        private string RemoveInvalidCharacters(string stringtoConvert)
        {
            //this line of code removes invalid characters for file naming
            string out1 = Regex.Replace(stringtoConvert, "[^0-9a-zA-Z ]+", "");
            //trim the extra spaces, otherwise it will create an issue
            out1 = Regex.Replace(out1, @"\s+", "");
            // May return an empty string when the name has no ASCII letters or digits, which gives
            // a ZIP named ".zip".
            return out1;
        }

        /// <summary>
        /// "&amp;" is replaced first so the entities added afterwards are not escaped again; "&lt;"
        /// becomes "&amp;lt;", not "&amp;amp;lt;". A colon becomes "&amp;co;". In this form the
        /// result is used only to build layout file names.
        /// </summary>
        private string RemoveSpecialCharacters(string stringtoConvert)
        {
            //to prevent block of code injection and formating xml characters and for storage in xml
            string preparedString = stringtoConvert.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                                                                                 .Replace("\"", "&quot;")
                                                                                 .Replace("'", "&apos;")
                                                                                 .Replace(":", "&co;");

            return preparedString;
        }

        private void btnImport_Click(object sender, EventArgs e)
        {
            // Picks a ZIP, extracts it and fills the combo box with the sequence names it holds,
            // then enables the import controls.
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "ZIP File (*.zip)|*.zip|All Files (*.*)|*.*";
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                tbImport.Text = openFileDialog.FileName;
                ZIPFilePath = tbImport.Text;
                // The extraction folder has a fixed name under the user temp folder and is emptied
                // first, so files from an earlier import do not mix in.
                TempPath = Path.Combine(Path.GetTempPath(), "SequenceImport");
                if (Directory.Exists(TempPath))
                {
                    Directory.Delete(TempPath, true);
                }
                if (File.Exists(ZIPFilePath))
                {

                    ZLibNet.UnZipper unzipop = new UnZipper();
                    unzipop.ZipFile = tbImport.Text;
                    // Extracts every entry, recursing into folders, into the temp folder.
                    unzipop.ItemList.Add(new String[] { "*.*" });
                    unzipop.Recurse = true;
                    unzipop.Destination = TempPath;
                    unzipop.UnZip();

                    // Expects the XML under the fixed file name that export gives it, at the top
                    // of the extracted folder.
                    ImportTempPathXMLFile = Path.Combine(TempPath, "ExportImportSequences.xml");

                    importList = sequences.LoadImportSequences(ImportTempPathXMLFile);
                }
                // If the picked path does not exist, importList is left as it was, so names from
                // an earlier pick (empty at first) are shown again.
                cbExportImport.Items.Clear();
                foreach (String sequence in importList)
                {
                    cbExportImport.Items.Add(sequence);
                }
                // Enabling here is what makes an import click possible after the import-mode
                // setup.
                label1.Enabled = true;
                cbExportImport.Enabled = true;
                btnImportExport.Enabled = true;
            }
        }

        /// <summary>
        /// F1 opens the compiled help file from the folder in the INI Environment/SYS key at the
        /// export/import topic; Handled is set so the event counts as served.
        /// </summary>
        protected override void OnHelpRequested(HelpEventArgs hevent)
        {
            String dolphin = ini.IniReadValue("Environment", "SYS", @"C:\Dolphin") + @"\dolphin.chm";
            Help.ShowHelp(this, dolphin, HelpNavigator.Topic, @"Dolphin_Imaging_Help/ImageCapture/Exporting_and_Importing_a_Capture_Sequence.htm");
            hevent.Handled = true;
            base.OnHelpRequested(hevent);
        } //OnHelpRequested
    }
}
