/*
 * Keeps an ordered list of timepoint names in memory, newest first, and mirrors it into an XML
 * file under a folder taken from the ini file. LoadTimepointNames fills the list, first building
 * the XML from the ini History section when the folder or file is missing or malformed. Every add,
 * remove or move edits the list and then rewrites the whole XML through UpdateXML. The list is
 * static, so all instances share it, while each instance keeps its own paths. The XML stores names
 * oldest first as TP.1, TP.2 and so on, and loading reverses them.
 */
namespace Imaging.Utility
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Xml;
    using System.Windows.Forms;
    using System.IO;

    /// <summary>
    /// TimepointNames class
    /// </summary>
    [Guid("FE765C05-F4C9-4AF4-84BD-59D3C2DFA888")]
    [ComVisible(true)]
    public class TimepointNames : ITimepointNames
    {
        /// <summary>
        /// Shared by every instance; index 0 is the newest name.
        /// </summary>
        private static List<string> TPNameList = new List<string>();
        private const string TPNAMESECTION = "History";

        private IniClass ini = new IniClass("misario.ini");
        private string GlobalTPPath = string.Empty, GlobalTPXMLPath = string.Empty;

        /// <summary>
        /// Constructor
        /// </summary>
        public TimepointNames()
        {
            // Load all the paths
            if (string.IsNullOrEmpty(GlobalTPPath))
            {
                // Resolves to the ini Environment/working folder plus Data\TimepointNames; both
                // paths stay fixed for the instance's lifetime.
                GlobalTPPath = Path.Combine(ini.IniReadValue("Environment", "working", @"c:\Misario\Working"), @"Data\TimepointNames");
            }

            if (string.IsNullOrEmpty(GlobalTPXMLPath))
            {
                GlobalTPXMLPath = Path.Combine(GlobalTPPath, @"TimepointNames.xml");
            }
        }

        /// <summary>
        /// Swaps the entry with the one before it, toward the newest end, so [C, B, A] with index 2
        /// becomes [C, A, B]; index 0 throws.
        /// </summary>
        public void MoveUP(int currentIndex)
        {
            string tempVal1 = TPNameList[currentIndex];
            string tempVal2 = TPNameList[currentIndex - 1];

            TPNameList[currentIndex - 1] = tempVal1;
            TPNameList[currentIndex] = tempVal2;
            UpdateXML();
        }

        /// <summary>
        /// Swaps the entry with the next one, toward the oldest end; the last index throws because
        /// index + 1 is out of range.
        /// </summary>
        public void MoveDOWN(int currentIndex)
        {
            string tempVal1 = TPNameList[currentIndex];
            string tempVal2 = TPNameList[currentIndex + 1];

            TPNameList[currentIndex + 1] = tempVal1;
            TPNameList[currentIndex] = tempVal2;
            UpdateXML();
        }

        /// <summary>
        /// Loads timepoint names from xml file
        /// </summary>
        /// <returns> True if load was successful,
        /// false otherwise</returns>
        public bool LoadTimepointNames()
        {
            bool retVal = false;
            // Because the list is cleared first, a failure leaves only the names read before the
            // exception.
            TPNameList.Clear();

            try
            {
                // IsValidXML runs only when the folder and file exist, and it deletes a malformed
                // file, so CreateTPNamesXML then rebuilds it from the ini.
                if (!Directory.Exists(GlobalTPPath) ||
                    !File.Exists(GlobalTPXMLPath) ||
                    !IsValidXML())
                {
                    CreateTPNamesXML();
                }

                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, external DTDs or entities that the file references are not
                // fetched.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(GlobalTPXMLPath);

                foreach (XmlNode node in xmlDoc.DocumentElement.ChildNodes)
                {
                    // Takes each root child's text in document order, without checking element
                    // names.
                    TPNameList.Add(node.InnerText);
                }
                // Reverse the list so that the newest
                // timepoint comes first
                TPNameList.Reverse();

                retVal = true;
            }
            catch (Exception e)
            {
                // A new top-most form is passed as owner so the box appears above other windows.
                MessageBox.Show(new Form { TopMost = true }, "There is some problem in loading timepoint names. The problem is: " + e.Message);
               // Delete the file if it is invalid
               System.IO.File.SetAttributes(GlobalTPXMLPath, FileAttributes.Normal);
               // Removing the file makes the next load recreate it from the ini section.
               System.IO.File.Delete(GlobalTPXMLPath);
            }
            return retVal;
        }

        /// <summary>
        /// Gets timepoints count
        /// </summary>
        /// <returns> Timepoints count</returns>
        public int GetTimepointsCount()
        {
            return TPNameList.Count();
        }

        /// <summary>
        /// Gets timepoint name for given index
        /// </summary>
        /// <param name="index">Index</param>
        /// <returns>Timepoint name</returns>
        public string GetTimepointName(int index)
        {
            return TPNameList[index];
        }

        /// <summary>
        /// Removes an existing timepoint name
        /// </summary>
        /// <param name="index">Index</param>
        public void RemoveTimepointName(int index)
        {
            // An out-of-range index throws before the file is touched.
            TPNameList.RemoveAt(index);
            UpdateXML();
        }

        /// <summary>
        /// Adds a new timepoint name
        /// </summary>
        /// <param name="tpName">New timepoint name</param>
        public void AddNewTimepointName(String tpName)
        {
            // Index 0 is the newest position, so the name is written as the highest-numbered TP
            // element.
            TPNameList.Insert(0, tpName);
            UpdateXML();
        }

        /// <summary>
        /// Checks if the XML file is properly formatted and not corrupted
        /// </summary>
        /// <returns>True if file is in proper form, false otherwise</returns>
        private bool IsValidXML()
        {
            if (File.Exists(GlobalTPXMLPath))
            {
                try
                {
                    XmlDocument xmlDoc;
                    xmlDoc = new XmlDocument();
                    xmlDoc.XmlResolver = null;
                    xmlDoc.Load(GlobalTPXMLPath);

                    return true;
                }
                catch (XmlException)
                {
                    // Only XmlException counts as malformed; the read-only flag is cleared first
                    // because File.Delete fails on read-only files.
                    System.IO.File.SetAttributes(GlobalTPXMLPath, FileAttributes.Normal);
                    System.IO.File.Delete(GlobalTPXMLPath);
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        private void UpdateXML()
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // The existing file is read only to reuse its root element; if it is missing, the
                // exception ends in the message box below.
                using (XmlReader reader = XmlReader.Create(GlobalTPXMLPath))
                {
                    xmlDoc.Load(reader);
                }

                // RemoveAll drops the root's children and attributes but keeps the root element.
                xmlDoc.DocumentElement.RemoveAll();
                xmlDoc.Save(GlobalTPXMLPath);

                int i = 1;
                // Walks from the end so the oldest name becomes TP.1; [C, B, A] is written as
                // TP.1=A, TP.2=B, TP.3=C, and loading reverses it back.
                for (int timepointIndex = TPNameList.Count - 1; timepointIndex >= 0; timepointIndex--)
                {
                    XmlElement newChild = xmlDoc.CreateElement("TP." + i.ToString());
                    newChild.InnerText = TPNameList[timepointIndex];

                    xmlDoc.DocumentElement.AppendChild(newChild);
                    // Each intermediate save is overwritten; the save after the loop fixes the
                    // final contents.
                    xmlDoc.Save(GlobalTPXMLPath);
                    i++;
                    }

                xmlDoc.Save(GlobalTPXMLPath);
            }
            catch (Exception e)
            {
                MessageBox.Show(new Form { TopMost = true }, "There is some problem while updating the TimepointNames.XML file. The exception is: " + e.Message);
            }
        }

        private Dictionary<string, string> ReadTPNamesFromINI()
        {
            // Returns the History section of the ini file as key/value pairs.
            var dict = ini.IniReadSection(TPNAMESECTION, true);

            return dict;
        }

        /// <summary>
        /// Creates an XML file with default timepoints
        /// </summary>
        /// <returns>True if file was created successfully,
        /// false otherwise.</returns>
        private bool CreateTPNamesXML()
        {
            bool retVal = false;

            try
            {
                if (!File.Exists(GlobalTPXMLPath))
                {
                    if (!Directory.Exists(GlobalTPPath))
                    {
                        Directory.CreateDirectory(GlobalTPPath);
                    }

                    // Create the new XML File
                    XmlTextWriter writer = new XmlTextWriter(GlobalTPXMLPath, null);
                    // An empty TimepointNames root is written only when the file is absent, after
                    // the folder is created if needed.
                    writer.WriteStartDocument();
                    writer.WriteStartElement("TimepointNames");
                    writer.WriteEndElement();
                    writer.Close();
                }

                // load and write the xml doc
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(GlobalTPXMLPath);

                Dictionary<string, string> timepointNamesDict = ReadTPNamesFromINI();

                foreach (KeyValuePair<string, string> item in timepointNamesDict)
                {
                    // Copies each ini key that starts with "TP." except TP.0, using the key as the
                    // element name, in the dictionary's enumeration order.
                    if (!item.Key.Equals("TP.0"))
                    {
                        // Write only the other timepoint names
                        if (item.Key.StartsWith("TP."))
                        {
                            XmlElement node = xmlDoc.CreateElement(item.Key);
                            node.InnerText = item.Value;
                            xmlDoc.DocumentElement.AppendChild(node);
                            xmlDoc.Save(GlobalTPXMLPath);
                        }
                    }
                }

                retVal = true;
            }
            catch (Exception e)
            {
                // Rethrowing lets LoadTimepointNames report the error and delete the file, so this
                // method never returns false.
                throw e;
            }
            return retVal;
        }
    }
}
