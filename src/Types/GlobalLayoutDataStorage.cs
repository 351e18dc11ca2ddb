/*
 * Keeps the entries in a dictionary keyed by layout name, seeded from the file in the constructor.
 * SetLayoutEntry adds or replaces entries in memory only. Nothing reaches disk until
 * WriteLayoutData rewrites the whole file from the dictionary.
 */
namespace Imaging.Types
{
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;
    using Imaging.Utility;

    /// <summary>
    /// The global store of layout entries (layout name and its format, as dolphin.ini's [Layouts]
    /// holds them): LayoutData.xml in the working folder's Data\Layouts, beside the .dlt layout
    /// files. It is read as it is created, so WriteLayoutData keeps the entries written before.
    /// </summary>
    public class GlobalLayoutDataStorage
    {
        private const string LAYOUTDATA = "LayoutData";

        private IniClass ini = new IniClass("dolphin.ini");
        private string GlobalLayoutsPath;
        private string GlobalLayoutDataXMLPath;
        private Dictionary<string, string> LayoutEntries = new Dictionary<string, string>();

        public GlobalLayoutDataStorage()
        {
            // Without an Environment/working key in the ini, the working folder falls back to
            // c:\Dolphin\Working.
            GlobalLayoutsPath = Path.Combine(ini.IniReadValue("Environment", "working", @"c:\Dolphin\Working"), @"Data\Layouts");
            GlobalLayoutDataXMLPath = Path.Combine(GlobalLayoutsPath, "LayoutData.xml");

            if (File.Exists(GlobalLayoutDataXMLPath))
            {
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, loading does not fetch external DTDs or entities that the file
                // refers to.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(GlobalLayoutDataXMLPath);

                foreach (XmlNode layout in xmlDoc.DocumentElement.ChildNodes)
                {
                    // The indexer lets a repeated Name keep its last Format instead of throwing. A
                    // Layout element lacking Name or Format throws a NullReferenceException here.
                    LayoutEntries[layout["Name"].InnerText] = layout["Format"].InnerText;
                }
            }
        }

        public void SetLayoutEntry(string name, string format)
        {
            LayoutEntries[name] = format;
        }

        public void WriteLayoutData()
        {
            // Creates the folder when it is missing and does nothing when it exists, so Save also
            // works in a new working folder.
            Directory.CreateDirectory(GlobalLayoutsPath);

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.AppendChild(xmlDoc.CreateXmlDeclaration("1.0", null, null));
            XmlElement root = xmlDoc.CreateElement(LAYOUTDATA);
            xmlDoc.AppendChild(root);

            foreach (KeyValuePair<string, string> entry in LayoutEntries)
            {
                XmlElement layout = xmlDoc.CreateElement("Layout");
                layout.AppendChild(xmlDoc.CreateElement("Name")).InnerText = entry.Key;
                layout.AppendChild(xmlDoc.CreateElement("Format")).InnerText = entry.Value;
                root.AppendChild(layout);
            }

            xmlDoc.Save(GlobalLayoutDataXMLPath);
        }
    }
}
