/*
 * Keeps a process-wide table of named image slots and keeps it in step with an
 * ImageDescriptors.xml file under the working folder read from dolphin.ini. Each slot is keyed by
 * its display type and view numbers joined as text. The constructor builds the ID-to-type/view
 * table and, once per process, loads 56 default slot definitions from the assembly resources.
 * LoadDescriptors must then be called to fill the lookup table. It creates the XML from the INI
 * section or those defaults when the file is missing or unparsable, back-fills empty fields and
 * appends eight fixed cut-and-paste slots. Lookups and renames go through the static GetInstance
 * object, and renames change both the in-memory item and the Name element in the file.
 */
namespace Imaging.Utility
{  
    using System;
	using System.Xml;
	using System.IO;
	using System.Windows.Forms;
	using System.Collections.Generic;
    using System.Runtime.InteropServices;
	using Imaging.Utility;
    using Imaging.Utility.Properties;

    /// <remarks>This class holds information about image descriptions.</remarks>
	[Guid("CB3C789B-5EBA-41D8-81F0-42FEFE7AFEED")]
    [ComVisible(true)]
    public class ImageDescriptors : IImageDescriptors
    {        
		/// <summary>
		/// Used both as the root element name of the XML file and as the INI section read for
		/// descriptors.
		/// </summary>
		private const string IMAGEDESCRIPTORS = "ImageDescriptors";
		
		/// <summary>
		/// Folder holding the XML file, built from the "working" value of the Environment section
		/// plus Data\ImageDescriptors; with no INI value, c:\Dolphin\Working is the base.
		/// </summary>
		private string GlobalDescriptorPath;
		private string GlobalDescriptorXMLPath;

		/// <summary>
		/// Lookup table filled by LoadDescriptors, keyed by Type.ToString() + View.ToString(), so
		/// type 3 with view 2 gives "32". Being static, it is shared by every instance and stays
		/// empty until LoadDescriptors runs.
		/// </summary>
		private static Dictionary<string, ImageDescriptorItem> DescriptorList = new Dictionary<string, ImageDescriptorItem>();
        /// <summary>
        /// Descriptor name mapped to a six-field comma string from the resources; only fields 0
        /// (ID), 3 (width), 4 (height) and 5 (label) are read by this class.
        /// </summary>
        private static Dictionary<string, string> ResourceDescriptorList = new Dictionary<string, string>();
        /// <summary>
        /// Created by the first GetInstance call and reused afterwards.
        /// </summary>
        private static ImageDescriptors _SingletonInstance = null;

		/// <summary>
		/// Maps slot IDs 1 to 56 to their display type and view; filled by InitializeTypeViewTags
		/// in the constructor.
		/// </summary>
		private Dictionary<int, TypeView> _TypeViewTags = new Dictionary<int, TypeView>();		
		// Private reference to the ini file.
		private IniClass ini = new IniClass("dolphin.ini");

		#region Constructor, Destructor

		public ImageDescriptors()
		{
			// Must run before anything that reads _TypeViewTags, since LoadDescriptors and both
			// XML builders use it to fill Type and View.
			InitializeTypeViewTags();

            /* Get Dolphin working path */
            GlobalDescriptorPath = Path.Combine(ini.IniReadValue("Environment",
                                       "working",
                                       @"c:\Dolphin\Working"), @"Data\ImageDescriptors");

            /* Get GlobalDescriptorPath path */
			GlobalDescriptorXMLPath = Path.Combine(GlobalDescriptorPath, @"ImageDescriptors.xml");

            /* Load image descriptors from local resource file */
            if (ResourceDescriptorList.Count == 0)
            {
                // The list is static, so this loads once per process; loading again would make
                // Dictionary.Add throw on the names already present.
                LoadFromResourceFile();
            }
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Rewrites one field of one descriptor in the file: index picks the DescriptorObject among
		/// the root's children and subNodeIndex picks the field by position (1 ID, 2 Type, 3 View,
		/// 4 Width, 5 Height, 6 Label). The file is loaded and saved on every call, apart from any
		/// document the caller holds. Failures are shown in a message box and are not passed on.
		/// </summary>
		private void UpdateXML(int index, int subNodeIndex, string newValue)
		{
			try
			{
				/* Load Global ImageDescriptors XML file */
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.Load(GlobalDescriptorXMLPath);

				/* Select Node */
				xmlDoc.DocumentElement.ChildNodes[index].ChildNodes[subNodeIndex].InnerText = newValue;

				/* Save Global ImageDescriptors XML file */
				xmlDoc.Save(GlobalDescriptorXMLPath);
			}
			catch (Exception ex)
			{
				// A new topmost form is the owner so the message appears above other windows.
				MessageBox.Show(new Form() { TopMost = true },
                "There is some problem in updating the Image Descriptors XML file. The problem is: " + ex.Message);
			}
		}

		/// <summary>
		/// Returns the position of the first DescriptorObject whose first child, the Name, has
		/// exactly this text, or -1 when none does; the file is read fresh each call and load
		/// errors are not caught here.
		/// </summary>
		private int XMLNodeExists(string descriptor)
		{
			/* Load Global ImageDescriptors XML file */
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.Load(GlobalDescriptorXMLPath);

			int matchedNodeIndex = -1;
			for (int index = 0; index < xmlDoc.DocumentElement.ChildNodes.Count; index++)
			{
				if (xmlDoc.DocumentElement.ChildNodes[index].ChildNodes[0].InnerText == descriptor)
				{
					matchedNodeIndex = index;
					break;
				}
			}

			return matchedNodeIndex;
		}

		/// <summary>
		/// Appends a DescriptorObject built from the six resource fields and adds the matching item
		/// to DescriptorList. Fields 1 and 2 are not read; Type and View come from _TypeViewTags by
		/// the ID in field 0, and when that ID is not in the table the Type and View elements are
		/// left out. Any exception, including a key already present in DescriptorList, is swallowed
		/// silently.
		/// </summary>
		private void AddXMLNode(string descriptor, string[] nodeValues)
		{
			try
			{
				/* Load Global ImageDescriptors XML file */
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.Load(GlobalDescriptorXMLPath);

				ImageDescriptorItem item = new ImageDescriptorItem();

				var descriptorObject = xmlDoc.CreateElement("DescriptorObject");

				item.Descriptor = descriptor;
				descriptorObject.AppendChild(CreateXMLElement(xmlDoc, "Name", descriptor));
				// AppendChild on a node that is already a child moves it to the end, so the
				// repeated appends below still leave a single DescriptorObject under the root.
				xmlDoc.DocumentElement.AppendChild(descriptorObject);

				descriptorObject.AppendChild(CreateXMLElement(xmlDoc, "ID", nodeValues[0]));
				xmlDoc.DocumentElement.AppendChild(descriptorObject);

				// A non-numeric ID throws FormatException here, before anything is saved, and the
				// empty catch hides it.
				int intIndex = Convert.ToInt32(nodeValues[0]);
				item.ID = intIndex;
                
				string type, view;
                int intType, intView;
				if (_TypeViewTags.ContainsKey(intIndex))
				{
                    intType = _TypeViewTags[intIndex].Type;
					type = intType.ToString();

                    intView = _TypeViewTags[intIndex].View;
					view = intView.ToString();
					
					item.Type = _TypeViewTags[intIndex].Type;
					item.View = _TypeViewTags[intIndex].View;

                    descriptorObject.AppendChild(CreateXMLElement(xmlDoc, "Type", type));
					xmlDoc.DocumentElement.AppendChild(descriptorObject);

					descriptorObject.AppendChild(CreateXMLElement(xmlDoc, "View", view));
					xmlDoc.DocumentElement.AppendChild(descriptorObject);
				}

				item.Width = Convert.ToInt32(nodeValues[3]);
				descriptorObject.AppendChild(CreateXMLElement(xmlDoc, "Width", nodeValues[3]));
				xmlDoc.DocumentElement.AppendChild(descriptorObject);

				item.Height = Convert.ToInt32(nodeValues[4]);
				descriptorObject.AppendChild(CreateXMLElement(xmlDoc, "Height", nodeValues[4]));
				xmlDoc.DocumentElement.AppendChild(descriptorObject);

				item.Label = nodeValues[5];
				descriptorObject.AppendChild(CreateXMLElement(xmlDoc, "Label", nodeValues[5]));
				xmlDoc.DocumentElement.AppendChild(descriptorObject);

				/* Save Global ImageDescriptors XML file */
				xmlDoc.Save(GlobalDescriptorXMLPath);

                /* Map it in memory */
				int intX = item.Type;
                // Same key rule as LoadDescriptors; this runs only after the save has succeeded,
                // so a duplicate key leaves the node in the file but not in memory.
                string key = intX.ToString() + item.View.ToString();
				DescriptorList.Add(key, item);
			}
			catch { }
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Rebuilds DescriptorList from the XML file and returns true when it completes. Each
		/// DescriptorObject is read by child position (0 Name, 1 ID, 2 Type, 3 View, 4 Width, 5
		/// Height, 6 Label). An empty field becomes -1 and is then filled, in memory and in the
		/// file, from the resource defaults (ID, Width, Height, Label, matched by Name) or from
		/// _TypeViewTags (Type, View, matched by ID). Any exception stops the load, shows a message
		/// box and returns false, leaving DescriptorList with whatever was added so far.
		/// </summary>
		public bool LoadDescriptors()
		{
			bool returnValue = false;

			// Reset the dictionary
			DescriptorList.Clear();

			try
			{
				/// Check whether a valid GlobalDescriptor.XML file exists or not
				if (!Directory.Exists(GlobalDescriptorPath) ||
					!File.Exists(GlobalDescriptorXMLPath) ||
					!IsValidXML())
				{
					// The result is not checked. After a format error the file holds only the
					// entries written before it, and loading goes on with those. After an
					// exception the file is deleted, so the Load below throws into the catch.
					CreateImageDescriptorXML();
				}

				/* Load Global ImageDescriptors XML file */
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.Load(GlobalDescriptorXMLPath);

				XmlNodeList xl;
				// Position of the current DescriptorObject, passed to UpdateXML so back-filled
				// values land on the same node in the file.
				int index = 0;

				foreach (XmlNode descriptorObject in xmlDoc.DocumentElement.ChildNodes)
				{
					xl = descriptorObject.ChildNodes;

					ImageDescriptorItem _Item = new ImageDescriptorItem();
					_Item.Descriptor = xl[0].InnerText;

					if (string.IsNullOrEmpty(xl[1].InnerText))
					{
						_Item.ID = -1;
					}
					else
					{
						_Item.ID = Convert.ToInt32(xl[1].InnerText);
					}

					// Back-filling from resources happens only when the Name is one of the
					// resource names; a non-numeric resource field makes Convert.ToInt32 throw and
					// ends the whole load.
					if (_Item.ID == -1 && ResourceDescriptorList.ContainsKey(_Item.Descriptor))
					{
						string[] values = ResourceDescriptorList[_Item.Descriptor].Split(new char[] { ',' });
						_Item.ID = Convert.ToInt32(values[0]);
                        UpdateXML(index, 1, values[0]);
					}
					
					if (string.IsNullOrEmpty(xl[2].InnerText))
					{
						_Item.Type = -1;
					}
					else
					{
						_Item.Type = Convert.ToInt32(xl[2].InnerText);
					}

					// Type is looked up by the ID resolved above, so an ID just filled from
					// resources can also supply Type and View here.
					if (_Item.Type == -1 && _TypeViewTags.ContainsKey(_Item.ID))
					{
                        string type = _TypeViewTags[_Item.ID].Type.ToString();
						_Item.Type = Convert.ToInt32(type);
						UpdateXML(index, 2, type);
					}

					if (string.IsNullOrEmpty(xl[3].InnerText))
					{
						_Item.View = -1;
					}
					else
					{
						_Item.View = Convert.ToInt32(xl[3].InnerText);
					}

					if (_Item.View == -1 && _TypeViewTags.ContainsKey(_Item.ID))
					{
                        string view = _TypeViewTags[_Item.ID].View.ToString();
						_Item.View = Convert.ToInt32(view);
						UpdateXML(index, 3, view);
					}

					if (string.IsNullOrEmpty(xl[4].InnerText))
					{
						_Item.Width = -1;
					}
					else
					{
						_Item.Width = Convert.ToInt32(xl[4].InnerText);
					}

					if (_Item.Width == -1 && ResourceDescriptorList.ContainsKey(_Item.Descriptor))
					{
						string[] values = ResourceDescriptorList[_Item.Descriptor].Split(new char[] { ',' });
						_Item.Width = Convert.ToInt32(values[3]);
						UpdateXML(index, 4, values[3]);
					}

					if (string.IsNullOrEmpty(xl[5].InnerText))
					{
						_Item.Height = -1;
					}
					else
					{
						_Item.Height = Convert.ToInt32(xl[5].InnerText);
					}

					if (_Item.Height == -1 && ResourceDescriptorList.ContainsKey(_Item.Descriptor))
					{
						string[] values = ResourceDescriptorList[_Item.Descriptor].Split(new char[] { ',' });
						_Item.Height = Convert.ToInt32(values[4]);
						UpdateXML(index, 5, values[4]);
					}

					_Item.Label = xl[6].InnerText;

					if (_Item.Label == string.Empty && ResourceDescriptorList.ContainsKey(_Item.Descriptor))
					{
						string[] values = ResourceDescriptorList[_Item.Descriptor].Split(new char[] { ',' });
						_Item.Label = values[5];
						UpdateXML(index, 6, values[5]);
					}

                    /* Map it in memory */
                    string key = _Item.Type.ToString() + _Item.View.ToString();
					// When two entries share a key, the first one read stays and later ones are
					// left out of memory, though they remain in the file.
					if(DescriptorList.ContainsKey(key) == false)
						DescriptorList.Add(key, _Item);

                    index++;
                }				

				// Individual Support Descriptor items will be added here.
				if (xmlDoc.DocumentElement.ChildNodes.Count != 56)
				{
					index = -1;
					foreach (string descriptor in ResourceDescriptorList.Keys)
					{
						index = XMLNodeExists(descriptor);
						if (index == -1)
						{
							AddXMLNode(descriptor, ResourceDescriptorList[descriptor].Split(new char[] { ',' }));
						}
					}
				}
            
				// Adds eight fixed cut-and-paste slots with IDs 57 to 64 that exist only in
				// memory; DescriptorCanChange refuses renames for their type. View holds i while
				// the key uses i + 1, so the first slot has View 0, ID 57 and a key ending in "1".
				// A key already taken by an XML entry makes Add throw and the load return false.
				int id = 56;
                for (int i = 0; i < 8; i++)
                {
                    ImageDescriptorItem _item = new ImageDescriptorItem();
                    _item.Descriptor = "Cut/Paste: C/P " + (i + 1).ToString();
                    _item.Type = (int)ImageDisplayTypes.CutAndPaste;
                    _item.View = i;
                    id++;
                    _item.ID = id;
                    string key = ((int)ImageDisplayTypes.CutAndPaste).ToString() + (i + 1).ToString();

                    DescriptorList.Add(key, _item);
                }

                returnValue = true;
			}
			catch (Exception ex)
			{
				MessageBox.Show(new Form() { TopMost = true },
                "There is some problem in loading default image slot names. The exception is: " + ex.Message);
			}
			return returnValue;
		}

		/// <summary>
		/// Fills ResourceDescriptorList from the string resources IMAGENAME1..IMAGENAME56 as keys
		/// and IMAGEDESCRIPTOR1..IMAGEDESCRIPTOR56 as values, pairing them by their shared number.
		/// </summary>
		private void LoadFromResourceFile()
		{
			int nCount = 56;

			System.Resources.ResourceManager rm = new System.Resources.ResourceManager("Imaging.Utility.Properties.Resources",
					typeof(Imaging.Utility.Properties.Resources).Assembly);

			for (int i = 0; i < nCount; i++)
			{
				string strName = rm.GetString("IMAGENAME" + (i + 1).ToString());
				string strDescriptor = rm.GetString("IMAGEDESCRIPTOR" + (i + 1).ToString());

                // Add throws if two resource names are equal or a name resource is missing (a null
                // key), and that exception leaves the constructor.
                ResourceDescriptorList.Add(strName, strDescriptor);
			}
		}

		/// <summary>
		/// Returns true only when the file exists and parses as XML. A parse failure deletes the
		/// file, clearing its attributes first so a read-only file can be removed, and returns
		/// false so the caller rebuilds it; other errors, such as access failures, are not caught
		/// here.
		/// </summary>
		private bool IsValidXML()
		{
			bool bRet;
			if (File.Exists(GlobalDescriptorXMLPath))
			{
				try
				{
					XmlDocument doc = new XmlDocument();
					doc.Load(GlobalDescriptorXMLPath);
					bRet = true;
				}
				catch (XmlException)
				{
					// In case of XML Exception, Create New
					File.SetAttributes(GlobalDescriptorXMLPath, FileAttributes.Normal);
					File.Delete(GlobalDescriptorXMLPath);

					bRet = false;
				}
			}
			else
			{
				bRet = false;
			}
			return bRet;
		}

		/// <summary>
		/// Builds the XML file from the [ImageDescriptors] INI section, or from the resource
		/// defaults when that section is too short. Each value must split into exactly six comma
		/// fields: ID, two fields this method does not read, width, height and label. Type and View
		/// come from _TypeViewTags by ID, or are written as -1 when the ID is unknown.
		/// </summary>
		private bool CreateImageDescriptorXML()
		{
			bool returnValue = false;
			try
			{
				/* Create the specific xml file */
				if (File.Exists(GlobalDescriptorXMLPath) == false)
				{
					if (Directory.Exists(GlobalDescriptorPath) == false)
					{
						Directory.CreateDirectory(GlobalDescriptorPath);
					}

					// Writes an empty root element so the XmlDocument loaded below has a
					// DocumentElement to append to.
					XmlTextWriter TextWriter = new XmlTextWriter(GlobalDescriptorXMLPath, null);
					TextWriter.WriteStartDocument();
					TextWriter.WriteStartElement(IMAGEDESCRIPTORS);
					TextWriter.WriteEndElement();
					//Write the XML to file and close the writer
					TextWriter.Close();
				}

				/* Load Global ImageDescriptors XML file */
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.Load(GlobalDescriptorXMLPath);

				Dictionary<string, string> dictImageDescriptors = ReadImageDescriptorsFromINI();
				// Any section with fewer than 56 entries, an empty one included, is replaced by
				// the full default set rather than merged with it.
				if (dictImageDescriptors.Count == 0 || dictImageDescriptors.Count < 56)
				{
					dictImageDescriptors = ResourceDescriptorList;
				}

				/* Read all its childnodes */
				foreach (string _Name in dictImageDescriptors.Keys)
				{
					string _sValue = dictImageDescriptors[_Name];

					string[] sValueItem = _sValue.Split(",".ToCharArray());
					// Returning here leaves the entries already saved in the file, since the
					// document is saved after each entry.
					if (sValueItem.Length != 6)
					{
						string s = "Invalid format in [ImageDescriptors] section of Dolphin.ini\n\n" + _Name + "=" + _sValue;

						MessageBox.Show(new Form() { TopMost = true },
                        s, "Invalid Format", MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                        
                        return false;
					}

                    #region Write everything in xml
					var descriptorObject = xmlDoc.CreateElement("DescriptorObject");

					descriptorObject.AppendChild(CreateXMLElement(xmlDoc, "Name", _Name));
					xmlDoc.DocumentElement.AppendChild(descriptorObject);

					descriptorObject.AppendChild(CreateXMLElement(xmlDoc, "ID", sValueItem[0]));
					xmlDoc.DocumentElement.AppendChild(descriptorObject);

					int intIndex = Convert.ToInt32(sValueItem[0]);
					if (_TypeViewTags.ContainsKey(intIndex))
					{
                        string type = _TypeViewTags[intIndex].Type.ToString();
                        string view = _TypeViewTags[intIndex].View.ToString();

						descriptorObject.AppendChild(CreateXMLElement(xmlDoc, "Type", type));
						xmlDoc.DocumentElement.AppendChild(descriptorObject);

						descriptorObject.AppendChild(CreateXMLElement(xmlDoc, "View", view));
						xmlDoc.DocumentElement.AppendChild(descriptorObject);
					}
					else
					{
						descriptorObject.AppendChild(CreateXMLElement(xmlDoc, "Type", "-1"));
						xmlDoc.DocumentElement.AppendChild(descriptorObject);

						descriptorObject.AppendChild(CreateXMLElement(xmlDoc, "View", "-1"));
						xmlDoc.DocumentElement.AppendChild(descriptorObject);
					}

					descriptorObject.AppendChild(CreateXMLElement(xmlDoc, "Width", sValueItem[3]));
					xmlDoc.DocumentElement.AppendChild(descriptorObject);

					descriptorObject.AppendChild(CreateXMLElement(xmlDoc, "Height", sValueItem[4]));
					xmlDoc.DocumentElement.AppendChild(descriptorObject);

					descriptorObject.AppendChild(CreateXMLElement(xmlDoc, "Label", sValueItem[5]));
					xmlDoc.DocumentElement.AppendChild(descriptorObject);
                    #endregion

                    /* Save Global ImageDescriptors XML file */
					xmlDoc.Save(GlobalDescriptorXMLPath);
				}

				returnValue = true;
			}
			catch (Exception ex)
			{
				MessageBox.Show(new Form() { TopMost = true },
				"There is some problem in creating global image descriptors XML file.\n" + "Exception: " + ex.Message);
				
				// On any failure the half-built file is deleted, so the next LoadDescriptors finds
				// no file and rebuilds from the start.
				if (File.Exists(GlobalDescriptorXMLPath))
				{
					File.SetAttributes(GlobalDescriptorXMLPath, FileAttributes.Normal);
					File.Delete(GlobalDescriptorXMLPath);
				}
			}
			return returnValue;
		}
		
		/// <summary>
		/// Copies the values of DescriptorList into a new list in the dictionary's enumeration
		/// order; the list is separate from the table, but the items in it are the same objects.
		/// </summary>
		private List<ImageDescriptorItem> CreateDescriptorList()
        {
            List<ImageDescriptorItem> list = new List<ImageDescriptorItem>();
            foreach (var item in DescriptorList)
            {
                list.Add(item.Value);                
            }

            return list;
        }
        
        /// <summary>
        /// Element holding one text node; the text is escaped when the document is saved, so names
        /// containing markup characters are stored literally.
        /// </summary>
        private XmlElement CreateXMLElement(XmlDocument xmlDoc, string name, string value)
		{
			var element = xmlDoc.CreateElement(name);
			var text = xmlDoc.CreateTextNode(value);
			element.AppendChild(text);
			return element;
		}

		/// <summary>
		/// Reads In All Image Descriptors From Dolphin.ini In Memory
		/// </summary>
		private Dictionary<string, string> ReadImageDescriptorsFromINI()
		{
			// Returns the INI section as name-to-value pairs; CreateImageDescriptorXML uses it
			// only when it has at least 56 entries.
			Dictionary<string, string> dict = ini.IniReadSection(IMAGEDESCRIPTORS, true);
			return dict;
		}

		/// <summary>
		/// Returns the name stored under the type+view key, or an empty string when no slot has
		/// that key.
		/// </summary>
		private string LookupDescriptor(int type, int view)
		{
			string key = type.ToString() + view.ToString();
			if (DescriptorList.ContainsKey(key))
			{
				return DescriptorList[key].Descriptor;
			}
			else
			{
				return "";
			}
		}

        /// <summary>
        /// Gives the same result as LookupDescriptor: the slot name for the key, or an empty
        /// string.
        /// </summary>
        private string GetCurrentDescriptor(int type, int view)
        {             
            string key = type.ToString() + view.ToString();
            string currentDescriptor = "";
            if (DescriptorList.ContainsKey(key))
            {
                 currentDescriptor = DescriptorList[key].Descriptor;
            }
            return currentDescriptor;
        }

		/// <summary>
		/// This method renames a particular image descriptor.
		/// </summary>
		private void RenameDescriptor(int type, int view, string newDescriptor)
		{
            string key = type.ToString() + view.ToString();
            string oldDescriptor = null;
            // An unknown key leaves the file as it is: no Name matches a null old name.
            if (DescriptorList.ContainsKey(key))
            {
                // The file is searched for the old name, so it is captured before the in-memory
                // item changes.
                oldDescriptor = DescriptorList[key].Descriptor;
                DescriptorList[key].Descriptor = newDescriptor;
            }

			// The in-memory name has already changed at this point, so a missing file leaves
			// memory and file out of step.
			try
			{
				if (File.Exists(GlobalDescriptorXMLPath) == true)
				{
					/* Load Global ImageDescriptors XML file */
					XmlDocument xmlDoc = new XmlDocument();

					using (XmlReader reader = XmlReader.Create(GlobalDescriptorXMLPath))
					{
						xmlDoc.Load(reader);
					}

					/* Read all its childnodes */
					foreach (XmlNode descriptorObject in xmlDoc.DocumentElement.ChildNodes)
					{
						/* Read all its child nodes */
						foreach (XmlNode xNode in descriptorObject.ChildNodes)
						{
							/* Check a match with existing xml value */
							if (xNode.Name == "Name" && xNode.InnerText == oldDescriptor)
							{
								// The break leaves only this object's children; the outer loop
								// goes on, so every DescriptorObject carrying the old name is
								// renamed.
								xNode.InnerText = newDescriptor;
								break;
							}
						}
                    }
                    /* Save Global ImageDescriptors XML file */
                    xmlDoc.Save(GlobalDescriptorXMLPath);
                }
				else
				{
					Exception ext = new Exception("ImageDescriptor XML file does not exist in the folder");
					// Reaches the caller through the rethrowing catch below; the public and static
					// rename methods pass it on unchanged.
					throw ext;
				}
			}
			catch (Exception)
			{
				throw;
			}
		}
        
        /// <summary>
        /// Only cut-and-paste slots are fixed; the view is not consulted.
        /// </summary>
        private bool DescriptorCanChange(int type, int view)
        {
            if(type == (int)ImageDisplayTypes.CutAndPaste)
                return false;
            return true;
        }

		/// <summary>
		/// IDs 1 to 56 are the slot IDs carried in the first field of each resource and INI value,
		/// and each maps to one display type and view. Clearing first keeps Add from throwing if
		/// this runs again on the same instance.
		/// </summary>
		private void InitializeTypeViewTags()
		{
			_TypeViewTags.Clear();

			_TypeViewTags.Add(1, new TypeView((int)ImageDisplayTypes.Histogram, (int)LinearView.VisualizationTools));
			_TypeViewTags.Add(2, new TypeView((int)ImageDisplayTypes.Histogram, (int)LinearView.QuadView));
			_TypeViewTags.Add(3, new TypeView((int)ImageDisplayTypes.Histogram, (int)LinearView.MultiView));
			_TypeViewTags.Add(4, new TypeView((int)ImageDisplayTypes.Histogram, (int)LinearView.TriView));
			_TypeViewTags.Add(5, new TypeView((int)ImageDisplayTypes.Histogram, (int)LinearView.VisualizationToolsV2));
			_TypeViewTags.Add(6, new TypeView((int)ImageDisplayTypes.Mammo, (int)LinearView.VisualizationTools));
			_TypeViewTags.Add(7, new TypeView((int)ImageDisplayTypes.Mammo, (int)LinearView.MultiView));
			_TypeViewTags.Add(8, new TypeView((int)ImageDisplayTypes.Mammo, (int)LinearView.TriView));
			_TypeViewTags.Add(9, new TypeView((int)ImageDisplayTypes.MammoStereoscopic, (int)LinearView.TriView));
			_TypeViewTags.Add(10, new TypeView((int)ImageDisplayTypes.MammoStereoscopic, (int)LinearView.VisualizationToolsV2));
			_TypeViewTags.Add(11, new TypeView((int)ImageDisplayTypes.MammoStereoscopic, (int)LinearView.QuadView));
			_TypeViewTags.Add(12, new TypeView((int)ImageDisplayTypes.MammoStereoscopic, (int)LinearView.MultiView));
			_TypeViewTags.Add(13, new TypeView((int)ImageDisplayTypes.MammoStereoscopic, (int)LinearView.VisualizationTools));
			_TypeViewTags.Add(14, new TypeView((int)ImageDisplayTypes.Chest, (int)LinearView.TriView));
			_TypeViewTags.Add(15, new TypeView((int)ImageDisplayTypes.Chest, (int)LinearView.VisualizationToolsV2));
			_TypeViewTags.Add(16, new TypeView((int)ImageDisplayTypes.Chest, (int)LinearView.QuadView));
			_TypeViewTags.Add(17, new TypeView((int)ImageDisplayTypes.Chest, (int)LinearView.MultiView));
			_TypeViewTags.Add(18, new TypeView((int)ImageDisplayTypes.Chest, (int)LinearView.VisualizationTools));
			_TypeViewTags.Add(19, new TypeView((int)ImageDisplayTypes.CT, (int)LinearView.VisualizationTools));
			_TypeViewTags.Add(20, new TypeView((int)ImageDisplayTypes.CT, (int)LinearView.QuadView));
			_TypeViewTags.Add(21, new TypeView((int)ImageDisplayTypes.CT, (int)LinearView.MultiView));
			_TypeViewTags.Add(22, new TypeView((int)ImageDisplayTypes.CT, (int)LinearView.TriView));
			_TypeViewTags.Add(23, new TypeView((int)ImageDisplayTypes.CT, (int)LinearView.VisualizationToolsV2));
			_TypeViewTags.Add(24, new TypeView((int)ImageDisplayTypes.CT, (int)LinearView.SixView));
			_TypeViewTags.Add(25, new TypeView((int)ImageDisplayTypes.CT, (int)LinearView.MultiView2));
			_TypeViewTags.Add(26, new TypeView((int)ImageDisplayTypes.CT, (int)LinearView.MultiView3));

			_TypeViewTags.Add(27, new TypeView((int)ImageDisplayTypes.Histogram, (int)LinearView.SixView));
			_TypeViewTags.Add(28, new TypeView((int)ImageDisplayTypes.Histogram, (int)LinearView.MultiView2));
			_TypeViewTags.Add(29, new TypeView((int)ImageDisplayTypes.Histogram, (int)LinearView.MultiView3));

			_TypeViewTags.Add(30, new TypeView((int)ImageDisplayTypes.Mammo, (int)LinearView.VisualizationToolsV2));
			_TypeViewTags.Add(31, new TypeView((int)ImageDisplayTypes.Mammo, (int)LinearView.SixView));
			_TypeViewTags.Add(32, new TypeView((int)ImageDisplayTypes.Mammo, (int)LinearView.MultiView2));
			_TypeViewTags.Add(33, new TypeView((int)ImageDisplayTypes.Mammo, (int)LinearView.MultiView3));

			_TypeViewTags.Add(34, new TypeView((int)ImageDisplayTypes.MammoStereoscopic, (int)LinearView.SixView));
			_TypeViewTags.Add(35, new TypeView((int)ImageDisplayTypes.MammoStereoscopic, (int)LinearView.MultiView2));
			_TypeViewTags.Add(36, new TypeView((int)ImageDisplayTypes.MammoStereoscopic, (int)LinearView.MultiView3));
			_TypeViewTags.Add(37, new TypeView((int)ImageDisplayTypes.Chest, (int)LinearView.SixView));

			_TypeViewTags.Add(38, new TypeView((int)ImageDisplayTypes.Chest, (int)LinearView.MultiView2));
			_TypeViewTags.Add(39, new TypeView((int)ImageDisplayTypes.Chest, (int)LinearView.MultiView3));
			_TypeViewTags.Add(40, new TypeView((int)ImageDisplayTypes.MRI, (int)LinearView.VisualizationTools));
			_TypeViewTags.Add(41, new TypeView((int)ImageDisplayTypes.MRI, (int)LinearView.QuadView));
			_TypeViewTags.Add(42, new TypeView((int)ImageDisplayTypes.MRI, (int)LinearView.MultiView));
			_TypeViewTags.Add(43, new TypeView((int)ImageDisplayTypes.MRI, (int)LinearView.TriView));
			_TypeViewTags.Add(44, new TypeView((int)ImageDisplayTypes.MRI, (int)LinearView.VisualizationToolsV2));
			_TypeViewTags.Add(45, new TypeView((int)ImageDisplayTypes.MRI, (int)LinearView.SixView));
			_TypeViewTags.Add(46, new TypeView((int)ImageDisplayTypes.MRI, (int)LinearView.MultiView2));
			_TypeViewTags.Add(47, new TypeView((int)ImageDisplayTypes.MRI, (int)LinearView.MultiView3));
			_TypeViewTags.Add(48, new TypeView((int)ImageDisplayTypes.GenericGrayscale, (int)LinearView.VisualizationTools));
			_TypeViewTags.Add(49, new TypeView((int)ImageDisplayTypes.GenericGrayscale, (int)LinearView.QuadView));
			_TypeViewTags.Add(50, new TypeView((int)ImageDisplayTypes.GenericGrayscale, (int)LinearView.MultiView));
			_TypeViewTags.Add(51, new TypeView((int)ImageDisplayTypes.GenericGrayscale, (int)LinearView.TriView));
			_TypeViewTags.Add(52, new TypeView((int)ImageDisplayTypes.GenericGrayscale, (int)LinearView.VisualizationToolsV2));
			_TypeViewTags.Add(53, new TypeView((int)ImageDisplayTypes.GenericGrayscale, (int)LinearView.SixView));
			_TypeViewTags.Add(54, new TypeView((int)ImageDisplayTypes.GenericGrayscale, (int)LinearView.MultiView2));
            _TypeViewTags.Add(55, new TypeView((int)ImageDisplayTypes.GenericGrayscale, (int)LinearView.MultiView3));

			// ID 56 gives Mammo its QuadView slot, which the Mammo rows above do not have.
			_TypeViewTags.Add(56, new TypeView((int)ImageDisplayTypes.Mammo, (int)LinearView.QuadView));
		}

		#endregion

        #region Interface Methods

        /// <summary>
        /// Counts every loaded entry, the eight cut-and-paste slots included; it is zero before
        /// LoadDescriptors.
        /// </summary>
        public int ImageDescriptorCount()
        {
            return DescriptorList.Count;
        }

        /// <summary>
        /// Static entry point through the shared instance; the lookup itself reads the static
        /// table.
        /// </summary>
        public static string GetImageDescriptor(int type, int view)
        {
            return GetInstance().LookupDescriptor(type, view);
        }

        /// <summary>
        /// ID is zero-based here while stored IDs start at 1, so ID 0 returns the slot whose ID is
        /// 1. The search is a linear scan that returns an empty string when nothing matches.
        /// </summary>
        public string GetImageDescriptor(int ID)
        {
            foreach (var item in DescriptorList)
            {
                if (item.Value.ID == ID + 1)
                {
                    return item.Value.Descriptor;
                }
            }
            return "";
        }

        /// <summary>
        /// Finds the first slot named oldName and renames it through its type and view; oldName is
        /// expected to name a loaded slot, because item is used as found.
        /// </summary>
        public void SetImageDescriptor(string oldName, string newName)
        {
            string key = string.Empty;
            ImageDescriptorItem item = null;
            foreach (var i in DescriptorList)
            {
                if (i.Value.Descriptor == oldName)
                {
                    key = i.Key;
                    item = i.Value;
                    break;
                }
            }

            RenameDescriptor(item.Type, item.View, newName);
        }

        public void RenameImageDescriptor(int type, int view, string descriptor)
        {
            RenameDescriptor(type, view, descriptor);
        }
        
        /// <summary>
        /// Static form of RenameImageDescriptor on the shared instance; exceptions from
        /// RenameDescriptor reach the caller.
        /// </summary>
        public static void SetImageDescriptor(int type, int view, string descriptor)
        {
            GetInstance().RenameDescriptor(type, view, descriptor);
        }

        /// <summary>
        /// Same zero-based rule as GetImageDescriptor(int): index 0 finds ID 1, and null is
        /// returned when no slot matches. The returned item is the one held in the table, so
        /// changes to it show in later lookups.
        /// </summary>
        public ImageDescriptorItem GetImageDescriptorItem(int index)
        {
            foreach (var item in DescriptorList)
            {
                if (item.Value.ID == index + 1)
                {
                    return item.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a fresh copy of the shared table's items on each call.
        /// </summary>
        public static List<ImageDescriptorItem> GetDescriptorList()
        {
            return ImageDescriptors.GetInstance().CreateDescriptorList();
        }

        /// <summary>
        /// Answers through the shared instance, whether or not LoadDescriptors has run.
        /// </summary>
        public static bool CanChangeDescriptor(int type, int view)
        {
            return GetInstance().DescriptorCanChange(type, view);            
        }

        /// <summary>
        /// Creates the shared instance on first use without loading it; LoadDescriptors must still
        /// be called before lookups return names.
        /// </summary>
        public static ImageDescriptors GetInstance()
        {
            if (_SingletonInstance == null)
            {
                _SingletonInstance = new ImageDescriptors();
            }
            return _SingletonInstance;
        }

        #endregion

		#region Nested Classes
		
		/// <summary>
		/// Display type and view pair stored per slot ID in _TypeViewTags.
		/// </summary>
		private class TypeView
		{
            public TypeView(int type, int view)
            {
                Type = type;
                View = view;
            }

            public int Type { get; set; }
            public int View { get; set; }
		}

		#endregion
    }
}
