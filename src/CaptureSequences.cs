using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Imaging.Types;
using System.IO;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace Imaging.Utility
{
    /// <summary>
    /// Creates, manages and stores multiple capture sequences. 
    /// It stores the data in both Sequences.ini and Sequences.xml files and
    /// synchs them.
    /// </summary>
    public class CaptureSequences
    {
        #region Private Declarations

        /// <summary>
        /// Names both the XML root element written by CreateSequencesXML and the ini section whose
        /// keys list the sequence names.
        /// </summary>
        private const string SEQUENCES = "Sequences";
        /// <summary>
        /// Prefix for the ini section of each sequence and for the keys of CaptureSequenceList.
        /// With its trailing space it is 17 characters long, which is what the Substring(17) calls
        /// elsewhere strip to get the bare name back, e.g. "Capture Sequence Front" becomes
        /// "Front".
        /// </summary>
        private const string CAPSEQUENCES = "Capture Sequence ";
        /// <summary>
        /// Settings file read for the working folder and the per-sequence sections, and written
        /// when an imported layout entry is stored.
        /// </summary>
        private IniClass ini = new IniClass("dolphin.ini");
        /// <summary>
        /// Created on the first GetInstance call and returned after that; the public constructor
        /// can still create further instances.
        /// </summary>
        private static CaptureSequences _SingletonInstance = null;
        /// <summary>
        /// Sequence names in display order, mirroring the Names element. Static, so every instance
        /// of this class shares and changes the same list.
        /// </summary>
        private static List<string> SequenceNamesList = new List<string>();
        /// <summary>
        /// Maps "Capture Sequence &lt;name&gt;" to that sequence's child elements as
        /// "ElementName=text" strings, skipping its Name child, e.g. "CropLater=1". Filled only by
        /// LoadSequences, and no edit method updates it, so it stays as loaded until the next
        /// LoadSequences.
        /// </summary>
        private static Dictionary<string, List<string>> CaptureSequenceList = new Dictionary<string, List<string>>();
        /// <summary>
        /// Layout details for each descriptor of the sequence most recently loaded by
        /// LoadCaptureSequenceValues, which clears this list before refilling it.
        /// </summary>
        private static List<SelLayoutDetails> LayoutDetailsList = new List<SelLayoutDetails>();
        /// <summary>
        /// Raw DescriptorOffset values, such as "3(Filename,?Next)", of the sequence last parsed by
        /// LoadCaptureSequenceValues on this instance. ExportCaptureSequenceNode writes these, so
        /// the two must be called for the same sequence, in that order.
        /// </summary>
        private List<string> filtercapSeqs = new List<string>();
        /// <summary>
        /// Folder holding the global XML file and its temporary backup during a reorder.
        /// </summary>
        private string GlobalSequencesPath;
        private string GlobalSequencesXMLPath;
        /// <summary>
        /// Turns the numeric index at the front of a DescriptorOffset value into its descriptor
        /// name.
        /// </summary>
        private ImageDescriptors imgDescs;
        #endregion

        #region Constructor

        /// <summary>
        /// Because the caches are static, an instance made by the public constructor sees the same
        /// names and sequences as this one, but has its own filtercapSeqs.
        /// </summary>
        public static CaptureSequences GetInstance()
        {
            if (_SingletonInstance == null)
            {
                _SingletonInstance = new CaptureSequences();
            }
            return _SingletonInstance;
        }

        /// <summary>
        /// Only derives paths and does not touch the XML file, so LoadSequences must run before the
        /// caches hold anything. The working folder comes from the working key of the Environment
        /// section, with a built-in default when the key is absent.
        /// </summary>
        public CaptureSequences()
        {
            GlobalSequencesPath = Path.Combine(ini.IniReadValue("Environment", "working", @"c:\Dolphin\Working"), @"Data\CaptureSequences");
            GlobalSequencesXMLPath = Path.Combine(GlobalSequencesPath, "Sequences.xml");
            imgDescs = new ImageDescriptors();
        }
        #endregion

        #region Public Functions

        /// <summary>
		/// Reorders the sequence names in XML globaal file
		/// </summary>
		///<param name="srcIndex">
		/// Source index
		/// </param>
		///<param name="desIndex">
		/// Destination index
		/// </param>
		public void ReorderSequences( int srcIndex, int desIndex )
		{
			// The old order is copied so items can be picked from it by original index while the
			// live list is rebuilt. desIndex is the original position the moved item is inserted
			// before: A,B,C,D,E with srcIndex 1 and desIndex 3 gives A,C,B,D,E, and srcIndex 3
			// with desIndex 1 gives A,D,B,C,E. Equal indexes take the else branch and leave the
			// order unchanged.
			List<string> OldSequenceNamesList = new List<string>();

			// First create clone of old list
			for(int i = 0; i < SequenceNamesList.Count; i++)
				OldSequenceNamesList.Add( SequenceNamesList[i] );

			// Clear the existing data
			SequenceNamesList.Clear();
			// Moving down the list: the items between the source and the insertion point shift up
			// one place to close the gap the moved item leaves.
			if( srcIndex < desIndex )
			{
				for( int i = 0; i < srcIndex; i++ )
				{
					SequenceNamesList.Add( OldSequenceNamesList[i] );
				}

				// Copies old items srcIndex+1 through desIndex-1 one place earlier; with srcIndex
				// 1 and desIndex 3 that is only C.
				for( int i = srcIndex; i < ( desIndex - 1 ); i++ )
				{
					SequenceNamesList.Add( OldSequenceNamesList[ i + 1 ] );
				}

				// The moved item lands just before the item that was at desIndex; a desIndex equal
				// to the count places it last.
				SequenceNamesList.Add( OldSequenceNamesList[ srcIndex ] );

				for( int i = desIndex; i < OldSequenceNamesList.Count(); i++ )
				{
					SequenceNamesList.Add( OldSequenceNamesList[i] );
				}
			}
			else
			{
				// Moving up the list: items before the insertion point keep their place, then come
				// the moved item, the items it jumped over, and the rest past its old position.
				for( int i = 0; i < desIndex; i++ )
				{
					SequenceNamesList.Add( OldSequenceNamesList[ i ] );
				}

				SequenceNamesList.Add( OldSequenceNamesList[ srcIndex ] );

				// Items desIndex through srcIndex-1 each move one place later.
				for( int i = desIndex; i < srcIndex; i++)
				{
					SequenceNamesList.Add( OldSequenceNamesList[ i ] );
				}

				// Starting after srcIndex skips the moved item so it is not copied twice.
				for( int i = srcIndex + 1; i < OldSequenceNamesList.Count; i++ )
				{
					SequenceNamesList.Add( OldSequenceNamesList[ i ] );
				}
			}

			//Now write the xml file
			// Take backup of the existing file
			string GlobalBackupSeqXMLPath = Path.Combine( GlobalSequencesPath, "SequencesBackup.xml" );

			// The in-memory list is already reordered at this point; only the file write is
			// covered by the backup and restore below.
			try
			{
				// Now change the xml file with updated list
				if(System.IO.File.Exists(GlobalSequencesXMLPath ))
				{
					// Overwrites a backup left over from an earlier run, so the backup is always
					// the live file as it was before this reorder.
					System.IO.File.Copy(GlobalSequencesXMLPath, GlobalBackupSeqXMLPath, true);

					XmlDocument GlobalSeqXMLDoc = new XmlDocument();
					using( XmlReader r = XmlReader.Create( GlobalSequencesXMLPath ) )
					{
						GlobalSeqXMLDoc.Load( r );
					}

					// Assumes the first child of the root is the Names element. RemoveAll drops
					// its NameN children so they can be rewritten in the new order;
					// CaptureSequence elements keep their order in the file.
					XmlNode SeqNamesNode = GlobalSeqXMLDoc.DocumentElement.ChildNodes[0];
					SeqNamesNode.RemoveAll();

					//Clear the existing node
					GlobalSeqXMLDoc.Save( GlobalSequencesXMLPath );

					// Renumbers from Name1 upward, so element names follow the new order, e.g. the
					// third entry becomes Name3 whatever it was called before.
					for (int i = 0; i < SequenceNamesList.Count; i++)
					{
						SeqNamesNode.AppendChild(CreateXMLElement(GlobalSeqXMLDoc, "Name" + (i + 1).ToString(), SequenceNamesList[i]) as XmlNode);
					}

					GlobalSeqXMLDoc.Save(GlobalSequencesXMLPath);
				}
			}
			catch
			{
				// On any failure the partly written file is replaced by the backup taken above.
				MessageBox.Show(new Form { TopMost = true }, "There was some problem while rearranging the sequence names order in the XML file." );
				System.IO.File.Delete( GlobalSequencesXMLPath );
				System.IO.File.Move( GlobalBackupSeqXMLPath, GlobalSequencesXMLPath );
			}
			finally
			{
				// Removes the backup after a successful write. After a restore the backup has
				// already been moved back, and File.Delete does not throw for a missing file.
				System.IO.File.Delete( GlobalBackupSeqXMLPath );
			}
		}


        /// <summary>
        /// Returns count of sequence names in the sequence
        /// </summary>
        /// <returns>
        /// Returns count of sequence names in the sequence
        /// </returns>
        public int GetSequenceNameCount()
        {
            // Counts the cached names. This can differ from GetCaptureSequencesCount, since the
            // dictionary is only rebuilt by LoadSequences and keeps entries that pruning removed
            // from the file.
            return SequenceNamesList.Count;
        }

        /// <summary>
        /// Returns count of capture sequences
        /// </summary>
        /// <returns>
        /// Returns count of capture sequences
        /// </returns>
        public int GetCaptureSequencesCount()
        {
            return CaptureSequenceList.Count;
        }

        /// <summary>
        /// Returns sequence name from the list
        /// </summary>
        /// <returns>
        /// Returns sequence name
        /// </returns>
        public string GetSequenceName(int index)
        {
            // The index follows the display order of the Names element; an index outside the list
            // throws ArgumentOutOfRangeException.
            return SequenceNamesList[index];
        }

        /// <summary>
        /// Returns the layout details of the specified image descriptor
        /// </summary>
        /// <returns>
        /// Returns the layout details of the specified image descriptor from the 
        /// global selective layout details structure
        /// </returns>
        public SelLayoutDetails GetLayoutDetails(string imageDesc)
        {
            // Returned unchanged when no descriptor matches, so callers get default details rather
            // than null.
            SelLayoutDetails layoutDetails = new SelLayoutDetails();

            // Holds only the descriptors of the sequence last loaded by LoadCaptureSequenceValues.
            // If a descriptor appears twice, the first match wins.
            foreach (SelLayoutDetails layout in LayoutDetailsList)
            {
                if (layout.ImageDescriptor == imageDesc)
                {
                    layoutDetails = layout;
                    break;
                }
            }

            return layoutDetails;
        }

        /// <summary>
        /// loads the capture sequence values of the selected sequence 
        /// from list of capture sequences
        /// 
        /// It also loads the layout details of each image descriptor and 
        /// stores in LayoutDetailsList global list varibale
        /// </summary>
        /// <returns>
        /// Returns the loaded capture sequences
        /// </returns>
        public CaptureSequence LoadCaptureSequenceValues(string seqName)
        {
            // Returned with default values when the key is unknown.
            CaptureSequence capSeq = new CaptureSequence();
            List<string> imgDescriptors = new List<string>();
            // Both caches are cleared here and refilled from this sequence. That is why
            // GetLayoutDetails and ExportCaptureSequenceNode reflect whichever sequence was loaded
            // last.
            LayoutDetailsList.Clear();
            filtercapSeqs.Clear();

            // seqName must carry the "Capture Sequence " prefix. A key missing from the cache is
            // treated as a stale sequence: the bare name, after the 17 prefix characters, is
            // deleted from the XML file and the caches are reloaded before an empty sequence is
            // returned.
            if (CaptureSequenceList.ContainsKey(seqName) == false)
            {
                DeleteWholeSequence(seqName.Substring(17));
                LoadSequences();

                return capSeq;
            }

            // Each item is "ElementName=text". The tests below match on the start of the item, so
            // it is the element name that selects the field.
            string[] capSeqValues = CaptureSequenceList[seqName].ToArray();

            foreach (string item in capSeqValues)
            {
                // Everything after the first '=', so a value may itself contain '='.
                string sub = item.Substring(item.IndexOf('=') + 1);

                if (item.StartsWith("Name"))
                {
                    capSeq.Name = sub;
                }

                // A separate if rather than part of the chain below, so a DescriptorOffset item
                // also runs through the later tests, none of which it matches. Each such item adds
                // one descriptor and its layout details. The value has the form index(details),
                // e.g. "3(Filename,?Next,Brightness,10)" names descriptor index 3.
                if (item.StartsWith("DescriptorOffset"))
                {
                    int imgDescriptorIndex = Convert.ToInt32(sub.Substring(0, sub.IndexOf('(')));
                    string imageDesc = imgDescs.GetImageDescriptor(imgDescriptorIndex);
                    imgDescriptors.Add(imageDesc);
                    // Kept exactly as written so ExportCaptureSequenceNode can write the same
                    // values back.
                    filtercapSeqs.Add(sub);

                    //From this sub, Layout details are to be extracted
                    int firstBraceIndex = sub.IndexOf('(');
                    // LastIndexOf keeps any inner parentheses inside the details text.
                    int endBraceIndex = sub.LastIndexOf(')');

                    // Takes the text strictly between the outer parentheses. For
                    // "3(Brightness,10)" the braces sit at 1 and 15, so the length is 14 - 2 + 1 =
                    // 13 and the result is "Brightness,10".
                    string layoutDetails = sub.Substring(firstBraceIndex + 1, (endBraceIndex - 1) - (firstBraceIndex + 1) + 1);
                    LoadLayoutDetails(layoutDetails.Split(','), imageDesc);
                    
                    // Overwritten by every DescriptorOffset item, so it ends up holding the
                    // details of the last descriptor in the sequence.
                    capSeq.LayoutDetails = GetLayoutDetails(imageDesc);
                }

                // Each numeric field falls back to a fixed value when its text is not a whole
                // number: -1 here, 1 for OneClick and 0 for the rest. Repeated elements simply
                // overwrite, so the last one in the file wins.
                if (item.StartsWith("SourceDevice"))
                {
                    try
                    {
                        capSeq.SourceDevice = Convert.ToInt32(sub);
                    }
                    catch
                    {
                        capSeq.SourceDevice = -1;
                    }

                }
                else if (item.StartsWith("Layout"))
                {
                    capSeq.Layout = sub;
                }
                else if (item.StartsWith("HorizontalGuideLines"))
                {
                    capSeq.HorizontalGuideLines = sub;
                }
                else if (item.StartsWith("VerticalGuideLines"))
                {
                    capSeq.VerticalGuideLines = sub;
                }
                else if (item.StartsWith("CropLater"))
                {
                    try
                    {
                        capSeq.CropLater = Convert.ToInt32(sub);
                    }
                    catch
                    {
                        capSeq.CropLater = 0;
                    }

                }
                else if (item.StartsWith("TwainSource"))
                {
                    capSeq.TwainSource = sub;
                }
                else if (item.StartsWith("VideoSource"))
                {
                    capSeq.VideoSource = sub;
                }
                else if (item.StartsWith("AutoLoad"))
                {
                    try
                    {
                        capSeq.AutoLoad = Convert.ToInt32(sub);
                    }
                    catch
                    {
                        capSeq.AutoLoad = 0;
                    }
                }
                else if (item.StartsWith("LiveMonitor"))
                {
                    try
                    {
                        capSeq.LiveMonitor = Convert.ToInt32(sub);
                    }
                    catch
                    {
                        capSeq.LiveMonitor = 0;
                    }
                }
                else if (item.StartsWith("OneClick"))
                {
                    try
                    {
                        capSeq.OneClick = Convert.ToInt32(sub);
                    }
                    catch
                    {
                        // OneClick is the only flag whose fallback is 1 rather than 0.
                        capSeq.OneClick = 1;
                    }
                }
                else if (item.StartsWith("Sequential"))
                {
                    try
                    {
                        capSeq.Sequential = Convert.ToInt32(sub);
                    }
                    catch
                    {
                        capSeq.Sequential = 0;
                    }
                } 

            }
            // The raw offsets are joined with commas, so "3(Brightness,10)" and "5(Mirror)" give
            // "3(Brightness,10),5(Mirror)", with the inner commas kept.
            capSeq.ImageOffsetList = string.Join(",", filtercapSeqs.ToArray());
            // Descriptor names in file order, one per DescriptorOffset, matching filtercapSeqs
            // index for index.
            capSeq.SequenceImageNamesList = imgDescriptors;
            return capSeq;
        }

        /// <summary>
        /// Adds sequence name to xml file
        /// </summary>
        /// <param name="seqName">
        /// Sequence Name
        /// </param>
        /// <returns>
        /// N/A
        /// </returns>
        public void AddSequenceName(string seqName)
        {
            try
            {
                // Requires the XML file to exist; the exception thrown otherwise reaches the
                // caller through the catch below.
                if (File.Exists(GlobalSequencesXMLPath) == true)
                {
                    XmlDocument GlobalSeqXMLDoc = new XmlDocument();
                    using (XmlReader xmlRdr = XmlReader.Create(GlobalSequencesXMLPath))
                    {
                        GlobalSeqXMLDoc.Load(xmlRdr);
                    }

                    //Get Name Node
                    XmlNode SeqNamesNode = GlobalSeqXMLDoc.DocumentElement.ChildNodes[0];

                    // The new NameN number comes from the cached list, so LoadSequences must have
                    // run for the number to match the file.
                    int SeqNameAttrCnt = SequenceNamesList.Count;

                    bool foundNode = false;
                    // Scans every name rather than stopping at the first match; foundNode only
                    // records whether the name is present.
                    foreach (XmlNode node in SeqNamesNode.ChildNodes)
                    {
                        if (node.InnerText == seqName)
                        {
                            foundNode = true;
                        }
                    }

                    if (foundNode == false)
                    {
                        // With three cached names, a new name is written as Name4.
                        SeqNamesNode.AppendChild(CreateXMLElement(GlobalSeqXMLDoc, "Name" + (SeqNameAttrCnt + 1).ToString(), seqName));
                    }


                    //Append capture sequence at the end with sequence name.
                    //Other attributes will be appended during real time WRITE
                    XmlElement sequenceElement = GlobalSeqXMLDoc.CreateElement("CaptureSequence");
                    // A CaptureSequence holding only its Name is appended whether or not the name
                    // was already listed. Its other fields are added later through
                    // AddCaptureSequenceNode or UpdateCaptureSequenceNodeValue.
                    sequenceElement.AppendChild(CreateXMLElement(GlobalSeqXMLDoc, "Name", seqName));
                    GlobalSeqXMLDoc.DocumentElement.AppendChild(sequenceElement);
                    GlobalSeqXMLDoc.Save(GlobalSequencesXMLPath);

                    // The name cache is updated only after the save succeeds. CaptureSequenceList
                    // is not touched, so calling LoadCaptureSequenceValues for the new sequence
                    // before LoadSequences takes the missing-key path, which deletes it again.
                    if (!SequenceNamesList.Contains(seqName))
                    {
                        SequenceNamesList.Add(seqName); 
                    }
                }
                else
                {
                    Exception ex = new Exception("Sequence XML file does not exist in the folder");
                    throw ex;
                }

            }
            catch (Exception e)
            {
                // Rethrows to the caller; this method shows no message of its own.
                throw e;
            }
        }

        /// <summary>
        /// Update capture sequence node with new value
        /// </summary>
        /// <param name="capSeqName">
        /// Capture Sequence Name
        /// </param>
        /// <param name="capSeqValue">
        /// Value to be added as a child node for capture sequence node
        /// eg:
        /// <capturesequence name="">
        ///     nodevalue
        /// </capturesequence>
        /// </param>
        public void UpdateCaptureSequenceNodeValue(string capSeqName, string capSeqValue)
        {
            try
            {
                if (File.Exists(GlobalSequencesXMLPath) == true)
                {
                    // capSeqValue has the form "Element=value", e.g. "CropLater=1" sets the
                    // CropLater child.
                    int index = capSeqValue.IndexOf("=");

                    // Without '=' nothing is written, and the method returns quietly after a
                    // console message.
                    if (index < 0)
                    {
                        Console.WriteLine("Value argument has a wrong format");
                        return;
                    }

                    // Split at the first '=', so the value may contain further '=' characters.
                    string capSeqAttrName = capSeqValue.Substring(0, index);
                    string capSeqAttrVal = capSeqValue.Substring(index + 1);

                    XmlDocument GlobalSeqXMLDoc = new XmlDocument();
                    using (XmlReader xmlRdr = XmlReader.Create(GlobalSequencesXMLPath))
                    {
                        GlobalSeqXMLDoc.Load(xmlRdr);
                    }

                    // Set only when an existing child is overwritten.
                    bool cutLoop = false;

                    //First loop will point to Name nodes, so start from 1.
                    //Name nodes will be first children of xml DocumentElement
                    for (int i = 1; i < GlobalSeqXMLDoc.DocumentElement.ChildNodes.Count; i++)
                    {
                        // Sequences are matched on their first child, which is expected to be
                        // Name. Index 0 is skipped because that child is the Names element.
                        if (GlobalSeqXMLDoc.DocumentElement.ChildNodes[i].ChildNodes[0].InnerText == capSeqName)
                        {
                            foreach (XmlNode node in GlobalSeqXMLDoc.DocumentElement.ChildNodes[i].ChildNodes)
                            {
                                // Only the first child with this element name is changed.
                                if (node.Name == capSeqAttrName)
                                {
                                    node.InnerText = capSeqAttrVal;
                                    cutLoop = true;
                                    break;
                                }
                            }

                            // No child by that name yet, so one is appended at the end of the
                            // sequence.
                            if (cutLoop == false)
                            {
                                GlobalSeqXMLDoc.DocumentElement.ChildNodes[i].AppendChild(CreateXMLElement(GlobalSeqXMLDoc, capSeqAttrName, capSeqAttrVal)
                                    as XmlNode);
                            }
                        }

                        // The loop stops after an overwrite but not after an append, so a later
                        // sequence with the same name is visited too. If no sequence matches, the
                        // file is saved unchanged.
                        if (cutLoop == true)
                        {
                            break;
                        }
                    }
                    GlobalSeqXMLDoc.Save(GlobalSequencesXMLPath);
                }
                else
                {
                    Exception ex = new Exception("Sequence XML file does not exist in the folder");
                    throw ex;
                }
            }
            catch (System.IO.IOException ie)
            {
                // IO errors, such as the file being held open elsewhere, are logged and rethrown
                // with their original stack. Other exceptions go to the general handler.
                Console.WriteLine("{0}: Specified file is used by another process.", ie.GetType().Name);
                throw;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Adds capture sequence node with node value
        /// </summary>
        /// <param name="capSeqName">
        /// Capture Sequence Name
        /// </param>
        /// <param name="capSeqValue">
        /// Value to be added as a child node for capture sequence node
        /// eg: <capturesequence name="">
        ///         nodevalue
        ///     </capturesequence>
        /// </param>
        public void AddCaptureSequenceNode(string capSeqName, string capSeqValue)
        {

            // capSeqValue must contain '='. It is split before the try block, so a value without
            // one throws here, outside the handler.
            int index = capSeqValue.IndexOf("=");
            string capSeqAttrName = capSeqValue.Substring(0, index);
            string capSeqAttrVal = capSeqValue.Substring(index + 1);

            try
            {
                if (File.Exists(GlobalSequencesXMLPath) == true)
                {
                    XmlDocument GlobalSeqXMLDoc = new XmlDocument();
                    using (XmlReader xmlRdr = XmlReader.Create(GlobalSequencesXMLPath))
                    {
                        GlobalSeqXMLDoc.Load(xmlRdr);
                    }

                    //First loop will point to Name nodes, so start from 1.
                    //Name nodes will be first children of xml DocumentElement
                    for (int i = 1; i < GlobalSeqXMLDoc.DocumentElement.ChildNodes.Count; i++)
                    {
                        //Search for the capture sequence name
                        if (GlobalSeqXMLDoc.DocumentElement.ChildNodes[i].ChildNodes[0].InnerText == capSeqName)
                        {
                            // Always appends a new child and never overwrites, unlike
                            // UpdateCaptureSequenceNodeValue. The element name is the matched
                            // keyword, so "CropLater=1" yields <CropLater>1</CropLater>. Repeating
                            // a scalar field this way leaves duplicates, of which
                            // LoadCaptureSequenceValues keeps the last; each repeated
                            // DescriptorOffset child becomes a separate descriptor.
                            if (capSeqValue.StartsWith("DescriptorOffset"))
                            {
                                GlobalSeqXMLDoc.DocumentElement.ChildNodes[i].AppendChild(
                                                CreateXMLElement(GlobalSeqXMLDoc, "DescriptorOffset", capSeqAttrVal) as XmlNode);
                                break;
                            }
                            else if (capSeqValue.StartsWith("SourceDevice"))
                            {
                                GlobalSeqXMLDoc.DocumentElement.ChildNodes[i].AppendChild(
                                                CreateXMLElement(GlobalSeqXMLDoc, "SourceDevice", capSeqAttrVal) as XmlNode);
                                break;
                            }
                            else if (capSeqValue.StartsWith("Layout"))
                            {
                                GlobalSeqXMLDoc.DocumentElement.ChildNodes[i].AppendChild(
                                                CreateXMLElement(GlobalSeqXMLDoc, "Layout", capSeqAttrVal) as XmlNode);
                                break;
                            }
                            else if (capSeqValue.StartsWith("HorizontalGuideLines"))
                            {
                                GlobalSeqXMLDoc.DocumentElement.ChildNodes[i].AppendChild(
                                                CreateXMLElement(GlobalSeqXMLDoc, "HorizontalGuideLines", capSeqAttrVal) as XmlNode);
                                break;
                            }
                            else if (capSeqValue.StartsWith("VerticalGuideLines"))
                            {
                                GlobalSeqXMLDoc.DocumentElement.ChildNodes[i].AppendChild(
                                                CreateXMLElement(GlobalSeqXMLDoc, "VerticalGuideLines", capSeqAttrVal) as XmlNode);
                                break;
                            }
                            else if (capSeqValue.StartsWith("CropLater"))
                            {
                                GlobalSeqXMLDoc.DocumentElement.ChildNodes[i].AppendChild(
                                                CreateXMLElement(GlobalSeqXMLDoc, "CropLater", capSeqAttrVal) as XmlNode);
                                break;
                            }
                            else if (capSeqValue.StartsWith("TwainSource"))
                            {
                                GlobalSeqXMLDoc.DocumentElement.ChildNodes[i].AppendChild(
                                                CreateXMLElement(GlobalSeqXMLDoc, "TwainSource", capSeqAttrVal) as XmlNode);
                                break;
                            }
                            else if (capSeqValue.StartsWith("VideoSource"))
                            {
                                GlobalSeqXMLDoc.DocumentElement.ChildNodes[i].AppendChild(
                                                CreateXMLElement(GlobalSeqXMLDoc, "VideoSource", capSeqAttrVal) as XmlNode);
                                break;
                            }
                            else if (capSeqValue.StartsWith("AutoLoad"))
                            {
                                GlobalSeqXMLDoc.DocumentElement.ChildNodes[i].AppendChild(
                                                CreateXMLElement(GlobalSeqXMLDoc, "AutoLoad", capSeqAttrVal) as XmlNode);
                                break;
                            }
                            else if (capSeqValue.StartsWith("LiveMonitor"))
                            {
                                GlobalSeqXMLDoc.DocumentElement.ChildNodes[i].AppendChild(
                                                CreateXMLElement(GlobalSeqXMLDoc, "LiveMonitor", capSeqAttrVal) as XmlNode);
                                break;
                            }
                            else if (capSeqValue.StartsWith("OneClick"))
                            {
                                GlobalSeqXMLDoc.DocumentElement.ChildNodes[i].AppendChild(
                                                CreateXMLElement(GlobalSeqXMLDoc, "OneClick", capSeqAttrVal) as XmlNode);
                                break;
                            }
                            else if (capSeqValue.StartsWith("Sequential"))
                            {
                                GlobalSeqXMLDoc.DocumentElement.ChildNodes[i].AppendChild(
                                                CreateXMLElement(GlobalSeqXMLDoc, "Sequential", capSeqAttrVal) as XmlNode);
                                break;
                            }
                            else
                            {
                                // An unrecognised field name leaves the sequence unchanged. Every
                                // branch breaks, so only the first sequence with the name is
                                // considered.
                                break;
                            }
                        }
                    }
                    // Saved even when nothing matched or changed.
                    GlobalSeqXMLDoc.Save(GlobalSequencesXMLPath);
                }
                else
                {
                    Exception ex = new Exception("Sequence XML file does not exist in the folder.");
                    throw ex;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Deletes the capture sequence node
        /// </summary>
        /// <param name="seqName">
        /// Capture sequence name
        /// </param>
        public void DeleteCaptureSequenceNode(string seqName)
        {
            try
            {
                // Loads straight from the path, so a missing or unreadable file ends in the catch
                // as a message box rather than as an exception for the caller.
                XmlDocument GlobalSeqXMLDoc = new XmlDocument();
                GlobalSeqXMLDoc.Load(GlobalSequencesXMLPath);

                XmlNode nodeToBeRemoved = null;
                bool setToRemove = false;
                // Removes only the first CaptureSequence whose Name child matches. The Names entry
                // and both caches are left alone, which ImportWholeSequence relies on when it
                // calls this once per duplicate.
                for (int i = 1; i < GlobalSeqXMLDoc.DocumentElement.ChildNodes.Count; i++)
                {
                    foreach (XmlNode node in GlobalSeqXMLDoc.DocumentElement.ChildNodes[i].ChildNodes)
                    {
                        if (node.Name == "Name" && node.InnerText == seqName)
                        {
                            nodeToBeRemoved = node.ParentNode;
                            setToRemove = true;
                            break;
                        }
                    }

                    if (setToRemove == true)
                        break;
                }

                if (setToRemove == true && nodeToBeRemoved != null)
                {
                    GlobalSeqXMLDoc.DocumentElement.RemoveChild(nodeToBeRemoved);
                }

                // Saved even when no sequence matched.
                GlobalSeqXMLDoc.Save(GlobalSequencesXMLPath);
            }
            catch (Exception e)
            {
                MessageBox.Show(new Form { TopMost = true },"There is some problem while deleting node in Sequences.XML file. The exception is: "
                        + e.Message);
            }
        }

        /// <summary>
        /// Deletes whole sequence depends on the arguments
        /// </summary>
        /// <param name="seqName">
        /// Sequence Name
        /// </param>
        public void DeleteWholeSequence(string seqName)
        {
            // seqName is the bare name, without the "Capture Sequence " prefix.
            try
            {
                XmlDocument GlobalSeqXMLDoc = new XmlDocument();
                GlobalSeqXMLDoc.Load(GlobalSequencesXMLPath);

                XmlNode seqNamesNode = GlobalSeqXMLDoc.DocumentElement.ChildNodes[0];

                // Removes the first Names entry with this text. The loop stops there, since the
                // removal changes the list being enumerated.
                foreach (XmlNode node in seqNamesNode.ChildNodes)
                {
                    if(node.InnerText == seqName)
                    {
                        node.ParentNode.RemoveChild(node);
                        break;
                    }
                }

                XmlNode nodeToBeRemoved = null;

                bool setToRemove = false;
                // Then the first CaptureSequence whose Name child matches is removed, the same way
                // DeleteCaptureSequenceNode does it.
                for (int i = 1; i < GlobalSeqXMLDoc.DocumentElement.ChildNodes.Count; i++)
                {
                    foreach (XmlNode node in GlobalSeqXMLDoc.DocumentElement.ChildNodes[i].ChildNodes)
                    {
                        if (node.Name == "Name" && node.InnerText == seqName)
                        {
                            nodeToBeRemoved = node.ParentNode;
                            setToRemove = true;
                            break;
                        }
                    }

                    if (setToRemove == true)
                        break;
                }

                if (setToRemove == true && nodeToBeRemoved != null)
                {
                    GlobalSeqXMLDoc.DocumentElement.RemoveChild(nodeToBeRemoved);
                }

                GlobalSeqXMLDoc.Save(GlobalSequencesXMLPath);

                // The cached name is dropped only when a CaptureSequence was found, so a name
                // listed without one stays cached until the next LoadSequences.
                // CaptureSequenceList is not updated here.
                if (setToRemove == true && SequenceNamesList.Contains(seqName))
                {
                    SequenceNamesList.Remove(seqName);
                }

            }
            catch (Exception e)
            {
                // Errors are shown to the user and not rethrown.
                MessageBox.Show(new Form { TopMost = true },"There is some problem while deleting sequence '" + seqName + "' in Sequences.XML file.\nThe exception is: "
                        + e.Message);
            }
        }

        /// <summary>
        /// Renames sequence name from xml file
        /// </summary>
        /// <param name="oldSeqName">
        /// Old seq name
        /// </param>
        /// <param name="newSeqName">
        /// New seq node name
        /// </param>
        /// <returns>
        /// N/A
        /// </returns>
        public void RenameSequenceName(string oldSeqName, string newSeqName)
        {
            // The cache is renamed first. An old name that is not cached gives index -1, and the
            // assignment throws before the file is touched.
            int nameIndex = SequenceNamesList.IndexOf(oldSeqName);
            SequenceNamesList[nameIndex] = newSeqName;

            try
            {
                if (File.Exists(GlobalSequencesXMLPath) == true)
                {
                    XmlDocument GlobalSeqXMLDoc = new XmlDocument();
                    using (XmlReader xmlRdr = XmlReader.Create(GlobalSequencesXMLPath))
                    {
                        GlobalSeqXMLDoc.Load(xmlRdr);
                    }

                    XmlNode SeqNamesNode = GlobalSeqXMLDoc.DocumentElement.ChildNodes[0];

                    // Renames the first matching Names entry in place, keeping its NameN element
                    // name and so its position.
                    foreach (XmlNode node in SeqNamesNode.ChildNodes)
                    {
                        if (node.InnerText == oldSeqName)
                        {
                            node.InnerText = newSeqName;
                            break;
                        }
                    }

                    //First loop are Name nodes, so start from 1
                    bool cutLoop = false;
                    // Then renames the Name child of the first matching CaptureSequence.
                    // CaptureSequenceList still holds the old prefixed key until LoadSequences
                    // runs.
                    for (int i = 1; i < GlobalSeqXMLDoc.DocumentElement.ChildNodes.Count; i++)
                    {
                        foreach (XmlNode node in GlobalSeqXMLDoc.DocumentElement.ChildNodes[i].ChildNodes)
                        {
                            if (node.Name == "Name" && node.InnerText == oldSeqName)
                            {
                                node.InnerText = newSeqName;
                                cutLoop = true;
                                break;
                            }
                        }

                        if (cutLoop == true)
                        {
                            break;
                        }
                    }

                    GlobalSeqXMLDoc.Save(GlobalSequencesXMLPath);
                }
                else
                {
                    Exception ex = new Exception("Sequence XML file does not exist in the folder");
                    throw ex;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Load all sequences from XML file
        /// </summary>
        /// <returns>
        /// Returns true if the sequences were loaded, otherwise false
        /// </returns>
        public bool LoadSequences()
        {
            bool success = false;
            // Both caches are emptied first, so after a failure they hold only what was read
            // before it.
            SequenceNamesList.Clear();
            CaptureSequenceList.Clear();

            try
            {
                // The file is regenerated from the ini when the folder or file is missing, or when
                // IsValidXML finds it malformed, in which case IsValidXML has already deleted it.
                if (Directory.Exists(GlobalSequencesPath) == false
                    || File.Exists(GlobalSequencesXMLPath) == false
                    || IsValidXML() == false)
                {
                    CreateSequencesXML();
                }

                XmlDocument GlobalSeqXMLDoc = new XmlDocument();
                GlobalSeqXMLDoc.Load(GlobalSequencesXMLPath);

                XmlNodeList xmlNodeList;

                // Only Names is recognised by its element name; every other child of the root is
                // read as a capture sequence.
                foreach (XmlNode node in GlobalSeqXMLDoc.DocumentElement.ChildNodes)
                {
                    XmlNode xmlNode = (XmlNode)node;
                    if (xmlNode.Name == "Names")
                    {
                        xmlNodeList = xmlNode.ChildNodes;

                        //Fill Sequence names list
                        foreach (XmlNode node1 in xmlNodeList)
                        {
                            SequenceNamesList.Add(node1.InnerText);
                        }
                        continue;
                    }

                    xmlNodeList = xmlNode.ChildNodes;

                    //Fill capture sequence
                    List<string> temp = new List<string>();

                    // The first child is taken as the sequence name and prefixed to form the
                    // dictionary key. The remaining children become "Element=text" strings in file
                    // order.
                    string capSeqName = CAPSEQUENCES + xmlNodeList[0].InnerText;

                    for (int i = 1; i < xmlNodeList.Count; i++)
                    {
                        temp.Add(xmlNodeList[i].Name + "=" + xmlNodeList[i].InnerText);
                    }

                    // Dictionary.Add throws on a duplicate key, so two CaptureSequence elements
                    // with the same Name end in the catch and the method returns false.
                    CaptureSequenceList.Add(capSeqName, temp);
                }

                // Prunes names that have no sequence, and sequences that have no name, before
                // reporting success.
                ClearInvalidEntriesInXML();

                success = true;
            }
            catch (Exception e)
            {
                MessageBox.Show(new Form { TopMost = true },"There is some problem in loading capture sequences. The exception is: "
                    + e.Message);
            }

            return success;
        }

        /// <summary>
        /// Loads only Sequence names from the specified source XML file
        /// </summary>
        /// <param name="XMLFilePath">
        /// Sequence XML file path
        /// </param>
        /// <returns>
        /// Returns list of sequences
        /// </returns>
        public List<string> LoadImportSequences(string XMLFilePath)
        {
            // Reads only the Names list of another file and leaves the caches and the global file
            // untouched. On any problem, the names read so far, or none, are returned.
            List<string> SeqNamesList = new List<string>();
            try
            {
                // A file that does not parse is reported by the catch below.
                if (!File.Exists(XMLFilePath))
                {
                    MessageBox.Show(XMLFilePath + " does not exist. Please select a valid XML file to import.");
                    return SeqNamesList;
                }

                XmlDocument GlobalSeqXMLDoc = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the file are not
                // fetched.
                GlobalSeqXMLDoc.XmlResolver = null;
                GlobalSeqXMLDoc.Load(XMLFilePath);

                XmlNodeList xmlNodeList;

                foreach (XmlNode node in GlobalSeqXMLDoc.DocumentElement.ChildNodes)
                {
                    XmlNode xmlNode = (XmlNode)node;
                    // Names is found by its element name here, so it need not be the first child.
                    if (xmlNode.Name == "Names")
                    {
                        xmlNodeList = xmlNode.ChildNodes;

                        //Fill Sequence names list from the source XMl file
                        foreach (XmlNode node1 in xmlNodeList)
                        {
                            SeqNamesList.Add(node1.InnerText);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(new Form { TopMost = true },"There is some problem in loading XML file. The exception is: "
                    + ex.Message);
            }

            return SeqNamesList;
        }

        /// <summary>
        /// Imports whole sequence from specified xml file to current xml file
        /// </summary>
        /// <param name="seqName">
        /// Sequence Name
        /// </param>
        /// <param name="srcXMLFilePath">
        /// Source xml file
        /// </param>
        /// <returns>
        /// Returns true if imported successfully, otherwise returns false
        /// </returns>
        public bool ImportWholeSequence(string seqName, string srcXMLFilePath)
        {
            // Returns false on an exception, or when the imported sequence has no layout; in the
            // second case the sequence itself has already been imported.
            bool success = true;
            try
            {
                //Load source document
                XmlDocument srcXmlDoc = new XmlDocument();
                srcXmlDoc.XmlResolver = null;
                srcXmlDoc.Load(srcXMLFilePath);

                //Load destination Global document
                XmlDocument GlobalSeqXMLDoc = new XmlDocument();
                // Loaded without an existence check, so a missing global file ends in the catch.
                GlobalSeqXMLDoc.Load(GlobalSequencesXMLPath);

                bool sequenceExists = false;
                // FirstChild is assumed to be the Names element.
                foreach (XmlNode node in GlobalSeqXMLDoc.DocumentElement.FirstChild.ChildNodes)
                {
                    if (node.InnerText == seqName)
                    {
                        sequenceExists = true;
                        break;
                    }
                }

                if (!sequenceExists)
                {
                    // A missing name is appended and saved at once, numbered from the current
                    // count of entries plus one.
                    GlobalSeqXMLDoc.DocumentElement.FirstChild.AppendChild(CreateXMLElement(GlobalSeqXMLDoc, "name" +
                         (GlobalSeqXMLDoc.DocumentElement.FirstChild.ChildNodes.Count + 1).ToString(), seqName));
                    GlobalSeqXMLDoc.Save(GlobalSequencesXMLPath);
                }

                //If the sequence name already exists then delete all the child elements of this sequence
                int REMOVE_LOOP_COUNT = GlobalSeqXMLDoc.SelectNodes("descendant::CaptureSequence[Name=" + XPathLiteral(seqName) + "]").Count;
                // Counts the existing CaptureSequence elements with this name and calls
                // DeleteCaptureSequenceNode once per element, since each call removes only the
                // first match. Those calls reload and save the file, not this document.
                for (int i = 0; i < REMOVE_LOOP_COUNT; i++)
                {
                    DeleteCaptureSequenceNode(seqName);
                }

                // Reloaded because the deletions above changed the file after this document was
                // read; saving the stale copy would bring the deleted sequences back.
                GlobalSeqXMLDoc.Load(GlobalSequencesXMLPath);

                //Based on 'Name' find and copy the whole capture sequence from source document
                XmlNodeList srcSequenceNodes = srcXmlDoc.SelectNodes("descendant::CaptureSequence[Name=" + XPathLiteral(seqName) + "]");
                // Only the first matching sequence in the source is copied. ImportNode with deep
                // set brings its children into this document before it is appended.
                foreach (XmlNode node in srcSequenceNodes)
                {
                    XmlNode importedNode = GlobalSeqXMLDoc.ImportNode(node, true);
                    GlobalSeqXMLDoc.DocumentElement.AppendChild(importedNode);
                    break;
                }

                GlobalSeqXMLDoc.Save(GlobalSequencesXMLPath);

                // Reloads the caches so the imported sequence can be read back.
                // LoadCaptureSequenceValues also replaces filtercapSeqs and LayoutDetailsList with
                // this sequence's data.
                LoadSequences();
                // The Layout field of the imported sequence names the layout entry and layout file
                // to bring along with it.
                string layoutName = LoadCaptureSequenceValues(CAPSEQUENCES + seqName).Layout;
                string layoutFormat = string.Empty;
                if (!string.IsNullOrEmpty(layoutName))
                {
                    //Import and save layout entry if it exists in the import file
                    XmlNode layoutsNode = srcXmlDoc.SelectSingleNode("//Layouts");
                    // A source without a Layouts element gives null here, and the method ends in
                    // the catch, returning false.
                    foreach (XmlNode node in layoutsNode.ChildNodes)
                    {
                        // The entry's first field is its layout name.
                        if (node.InnerText.Split(',')[0] == layoutName)
                        {
                            // The whole entry text is written to the Layouts section of the ini
                            // under the layout name. If no entry matches, layoutFormat stays
                            // empty, and that empty text is still passed to SetLayoutEntry below.
                            layoutFormat = node.InnerText;
                            ini.IniWriteValue("Layouts", layoutName, node.InnerText, false);
                            break;
                        }
                    }

                    // Turns the layout name into a file name by replacing each of & < > " ' : with
                    // an escape sequence. The & is replaced first so the ampersands added by the
                    // later replacements are not replaced again; e.g. "A:B" becomes "A&co;B", and
                    // the file looked for is "A&co;B.dlt".
                    string layoutFile = layoutName.Replace("&", "&amp;")
                            .Replace("<", "&lt;")
                            .Replace(">", "&gt;")
                            .Replace("\"", "&quot;")
                            .Replace("'", "&apos;")
                            .Replace(":", "&co;");

                    //Import layout file too if it exists in the import file
                    string layoutFilePath = Path.Combine(ini.IniReadValue("Environment", "working", @"c:\Dolphin\Working"), @"Data\Layouts", layoutFile + ".dlt");
                    // The layout file is expected beside the source XML. When present it
                    // overwrites any file of the same name in the working Data\Layouts folder;
                    // when absent, nothing is copied.
                    string importLayoutFilePath = Path.Combine(Path.GetDirectoryName(srcXMLFilePath), layoutFile + ".dlt");
                    if (File.Exists(importLayoutFilePath))
                    {
                        File.Copy(importLayoutFilePath, layoutFilePath, true);
                    }

                    GlobalLayoutDataStorage LayoutData = new GlobalLayoutDataStorage();
                    // The layout entry is also stored and written through GlobalLayoutDataStorage,
                    // alongside the ini entry written above.
                    LayoutData.SetLayoutEntry(layoutName, layoutFormat);
                    LayoutData.WriteLayoutData();
                }
                else
                {
                    //return false if the layout doesn't exist in the source file.
                    //Some things might not work correctly if layout doesn't exist.
                    success = false;
                }
            }
            catch (Exception ex)
            {
                // Errors are shown to the user and turned into a false result.
                success = false;
                MessageBox.Show("There is some problem while importing sequence " + seqName + ". The excepion is: \r\n" + ex.Message);
            }
            return success;
        }

        /// <summary>
        /// Exports single/partial capture sequence node to specified xml file
        /// </summary>
        /// <param name="capSeqName">
        /// Capture Sequence Name
        /// </param>
        /// <param name="seq">
        /// Capture Sequence object
        /// </param>
        /// <param name="XMLFilePath">
        /// Filepath to export
        /// </param>
        public void ExportCaptureSequenceNode(string capSeqName, CaptureSequence seq, string XMLFilePath)
        {
            // Writes one sequence into an existing export file, using seq for the fields but
            // filtercapSeqs for the descriptors. LoadCaptureSequenceValues must therefore have
            // been called for the same sequence on this instance first.
            try
            {
                if (File.Exists(XMLFilePath) == true)
                {
                    XmlDocument XmlFileToExport = new XmlDocument();
                    using (XmlReader xmlRdr = XmlReader.Create(XMLFilePath))
                    {
                        XmlFileToExport.Load(xmlRdr);
                    }

                    XmlNode SeqNamesNode = XmlFileToExport.DocumentElement.ChildNodes[0];

                    // Counted during the scan below to number a new NameN entry; with two entries,
                    // the new one becomes Name3.
                    int SeqNameAttrCnt = 0;

                    bool foundNode = false;
                    foreach (XmlNode node in SeqNamesNode.ChildNodes)
                    {
                        SeqNameAttrCnt++;
                        if (node.InnerText == capSeqName)
                        {
                            foundNode = true;
                        }
                    }

                    if (foundNode == false)
                    {
                        SeqNamesNode.AppendChild(CreateXMLElement(XmlFileToExport, "Name" + (SeqNameAttrCnt + 1).ToString(), capSeqName));
                        // The file is saved as soon as a name is added, before the sequence itself
                        // is written.
                        XmlFileToExport.Save(XMLFilePath);
                    }

                    //Remove capture sequence if it exists already
                    XmlNodeList exportNodes = XmlFileToExport.SelectNodes("descendant::CaptureSequence[Name=" + XPathLiteral(capSeqName) + "]");
                    // Every existing sequence with this name is removed, so exporting again
                    // replaces the sequence rather than duplicating it.
                    foreach (XmlNode node in exportNodes)
                    {
                        XmlFileToExport.DocumentElement.RemoveChild(node);
                    }

                    //Append capture sequence at the end with sequence name.
                    XmlElement sequenceElement = XmlFileToExport.CreateElement("CaptureSequence");
                    sequenceElement.AppendChild(CreateXMLElement(XmlFileToExport, "Name", capSeqName));

                    // Descriptors come from filtercapSeqs in the order they were loaded, written
                    // back in their raw "index(details)" form.
                    foreach (string DescriptorOffset in filtercapSeqs)
                    {
                        sequenceElement.AppendChild(CreateXMLElement(XmlFileToExport, "DescriptorOffset", DescriptorOffset));
                    }
                    // The remaining fields are always written in this fixed order, including
                    // fallback values such as -1 for an unreadable SourceDevice.
                    sequenceElement.AppendChild(CreateXMLElement(XmlFileToExport, "SourceDevice", seq.SourceDevice.ToString()));
                    sequenceElement.AppendChild(CreateXMLElement(XmlFileToExport, "Layout", seq.Layout));
                    sequenceElement.AppendChild(CreateXMLElement(XmlFileToExport, "HorizontalGuideLines", seq.HorizontalGuideLines));
                    sequenceElement.AppendChild(CreateXMLElement(XmlFileToExport, "VerticalGuideLines", seq.VerticalGuideLines));
                    sequenceElement.AppendChild(CreateXMLElement(XmlFileToExport, "CropLater", seq.CropLater.ToString()));
                    sequenceElement.AppendChild(CreateXMLElement(XmlFileToExport, "TwainSource", seq.TwainSource));
                    sequenceElement.AppendChild(CreateXMLElement(XmlFileToExport, "VideoSource", seq.VideoSource));
                    sequenceElement.AppendChild(CreateXMLElement(XmlFileToExport, "AutoLoad", seq.AutoLoad.ToString()));
                    sequenceElement.AppendChild(CreateXMLElement(XmlFileToExport, "LiveMonitor", seq.LiveMonitor.ToString()));
                    sequenceElement.AppendChild(CreateXMLElement(XmlFileToExport, "OneClick", seq.OneClick.ToString()));
                    sequenceElement.AppendChild(CreateXMLElement(XmlFileToExport, "Sequential", seq.Sequential.ToString()));

                    XmlFileToExport.DocumentElement.AppendChild(sequenceElement);
                    XmlFileToExport.Save(XMLFilePath);
                }
                else
                {
                    Exception ex = new Exception(XMLFilePath + " file does not exist.");
                    throw ex;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Exports whole capture sequence node to an xml file
        /// </summary>
        /// <param name="seqName">
        /// Sequence Name
        /// </param>
        /// <param name="XMLFilePath">
        /// XML Document to be exported to
        /// </param>
        public void ExportWholeCaptureSequence(string seqName, string XMLFilePath)
        {
            // Unlike ExportCaptureSequenceNode, this builds the sequence from its ini section
            // rather than from the XML file or the caches.
            try
            {
                if (File.Exists(XMLFilePath) == true)
                {
                    XmlDocument ExportXMLDoc = new XmlDocument();
                    using (XmlReader xmlRdr = XmlReader.Create(XMLFilePath))
                    {
                        ExportXMLDoc.Load(xmlRdr);
                    }

                    XmlNode SeqNamesNode = ExportXMLDoc.DocumentElement.ChildNodes[0];

                    // Counts the existing entries to number a new one, e.g. Name3 after two.
                    int SeqNameAttrCnt = SeqNamesNode.ChildNodes.Count;

                    bool foundNode = false;
                    foreach (XmlNode node in SeqNamesNode.ChildNodes)
                    {
                        if (node.InnerText == seqName)
                        {
                            foundNode = true;
                        }
                    }

                    if (foundNode == false)
                    {
                        SeqNamesNode.AppendChild(CreateXMLElement(ExportXMLDoc, "Name" + (SeqNameAttrCnt + 1).ToString(), seqName));
                    }

                    //this is to skip 'Name' node in the list
                    for (int i = 1; i < ExportXMLDoc.DocumentElement.ChildNodes.Count; i++)
                    {
                        // Removes only the first sequence whose first child text matches; elements
                        // with no children are skipped by the count check.
                        if (ExportXMLDoc.DocumentElement.ChildNodes[i].ChildNodes.Count > 0 &&
                            ExportXMLDoc.DocumentElement.ChildNodes[i].ChildNodes[0].InnerText == seqName)
                        {
                            ExportXMLDoc.DocumentElement.RemoveChild(ExportXMLDoc.DocumentElement.ChildNodes[i]);
                            break;
                        }
                    }

                    //Append capture sequence at the end with sequence name.
                    XmlElement sequenceElement = ExportXMLDoc.CreateElement("CaptureSequence");
                    sequenceElement.AppendChild(CreateXMLElement(ExportXMLDoc, "Name", seqName));
                    ExportXMLDoc.DocumentElement.AppendChild(sequenceElement);

                    // Reads the "Capture Sequence <name>" ini section. An empty section leaves the
                    // new sequence with just its Name.
                    Dictionary<string, string> sectionValues = ini.IniReadSection(CAPSEQUENCES + seqName, true);

                    foreach (string key in sectionValues.Keys)
                    {
                        // Purely numeric keys are descriptor indexes: key 3 with value
                        // "Filename,?Next" becomes DescriptorOffset "3(Filename,?Next)", the same
                        // form LoadCaptureSequenceValues parses.
                        if (Regex.IsMatch(key, @"^\d+$"))
                        {
                            sequenceElement.AppendChild(CreateXMLElement(ExportXMLDoc, "DescriptorOffset", key + "(" + sectionValues[key] + ")"));
                        }
                        else
                        {
                            // Other keys become element names with their spaces removed, e.g.
                            // "Crop Later" becomes CropLater. Keys still not made only of letters
                            // and digits are dropped.
                            string nodeName = key.Replace(" ", "");
                            nodeName = ValidateXMLElement(nodeName);
                            if (!string.IsNullOrEmpty(nodeName))
                            {
                                sequenceElement.AppendChild(CreateXMLElement(ExportXMLDoc, nodeName, sectionValues[key]));
                            }
                        }

                        // Appending the already attached element again moves it to the end rather
                        // than copying it, so the file keeps one copy even though it is saved
                        // after every key.
                        ExportXMLDoc.DocumentElement.AppendChild(sequenceElement);
                        ExportXMLDoc.Save(XMLFilePath);
                    }

                    ExportXMLDoc.Save(XMLFilePath);
                }
                else
                {
                    Exception ex = new Exception("Sequence XML file does not exist in the folder");
                    throw ex;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Exports Layout node to an XML file
        /// </summary>
        /// <param name="Layout">
        /// Layout Name
        /// </param>
        /// <param name="LayoutInfo">
        /// Layout info - drive/folder/extension
        /// </param>
        /// <param name="XMLFilePath">
        /// XML Document to be exported to
        /// </param>
        public void ExportLayoutNode(string Layout, string LayoutInfo, string XMLFilePath)
        {
            try
            {
                if (File.Exists(XMLFilePath) == true)
                {
                    XmlDocument ExportXMLDoc = new XmlDocument();
                    using (XmlReader xmlRdr = XmlReader.Create(XMLFilePath))
                    {
                        ExportXMLDoc.Load(xmlRdr);
                    }

                    // Needs a Layouts element somewhere in the file; without one, the null result
                    // throws and the exception is passed on.
                    XmlNode SeqNamesNode = ExportXMLDoc.SelectSingleNode("//Layouts");

                    // Entries are numbered by position, e.g. Layout3 after two, and the same
                    // layout can be added more than once. ImportWholeSequence later matches
                    // entries on the first comma-separated field of this text.
                    SeqNamesNode.AppendChild(CreateXMLElement(ExportXMLDoc, "Layout" + (SeqNamesNode.ChildNodes.Count + 1).ToString(), LayoutInfo));

                    ExportXMLDoc.Save(XMLFilePath);
                }
                else
                {
                    Exception ex = new Exception("ExportImportSequence XML file does not exist in the folder");
                    throw ex;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }



        #endregion

        #region Private Functions
        /// <summary>
        /// Remove all braces and spaces from the ends of each given string
        /// </summary>
        /// <param name="descOffset">
        /// Strings to be trimmed
        /// </param>
        /// <returns>
        /// Returns the trimmed strings
        /// </returns>
        private string[] RemoveAllBraces(string[] descOffset)
        {
            List<string> temp = new List<string>();

            // Trim removes characters only at the ends: "(Filename" becomes "Filename" and " 10)"
            // becomes "10", while a parenthesis inside a value is kept.
            char[] charsToTrim = { '(', ')', ' ' };

            foreach (string item in descOffset)
            {
                temp.Add(item.Trim(charsToTrim));
            }
            return temp.ToArray();
        }

        /// <summary>
        /// Loads layout details for the each Image descriptor and creates
        /// LayoutDetailsList list
        /// </summary>
        /// <param name="descOffset">
        /// Comma seperated offsets
        ///  eg: {Filename,"New folder",Brightness,0}
        /// </param>
        /// <param name="imageDesc">
        /// Descriptor name
        /// </param>
        private void LoadLayoutDetails(string[] descOffset, string imageDesc)
        {
            // Tokens come either as keyword-value pairs or as lone flags.
            // "Filename,?Next,Brightness,10" gives an empty FileName with fileradio 0, and
            // brightness on with eBrightness 10. A keyword that takes a value must not be the last
            // token, or the i + 1 lookup throws.
            SelLayoutDetails layoutDetails = new SelLayoutDetails() ;
            layoutDetails.ImageDescriptor = imageDesc;

            //remove the parentheses
            descOffset = RemoveAllBraces(descOffset);
            layoutDetails.ClearAll();

            // Every token, values included, is compared with the keywords, so a value spelled like
            // a keyword also sets that field.
            for (int i = 0; i < descOffset.Length; i++)
            {
                if (descOffset[i] == "Filename")
                {
                    // The marker ?Next empties FileName and sets fileradio 0; any other value is
                    // stored as the name with fileradio 1.
                    if (descOffset[i + 1] == "?Next")
                    {
                        layoutDetails.FileName = "";
                        layoutDetails.fileradio = 0;
                    }
                    else
                    {
                        layoutDetails.FileName = descOffset[i + 1];
                        layoutDetails.fileradio = 1;
                    }
                }
                else if (descOffset[i] == "Brightness")
                {
                    layoutDetails.brightness = true;
                    // Convert.ToInt32 throws for a value that is not a whole number, and the
                    // exception passes out through LoadCaptureSequenceValues.
                    layoutDetails.eBrightness = Convert.ToInt32(descOffset[i + 1]);
                }
                else if (descOffset[i] == "Contrast")
                {
                    layoutDetails.contrast = true;
                    layoutDetails.eContrast = Convert.ToInt32(descOffset[i + 1]);
                }
                else if (descOffset[i] == "Saturation")
                {
                    layoutDetails.saturation = true;

                    layoutDetails.eSaturation = Convert.ToInt32(descOffset[i + 1]);
                }
                else if (descOffset[i] == "Hue")
                {
                    layoutDetails.hue = true;
                    layoutDetails.eHue = Convert.ToInt32(descOffset[i + 1]);
                }
                else if (descOffset[i] == "Sharpen")
                {
                    layoutDetails.sharpen = true;
                    layoutDetails.eSharpen = Convert.ToInt32(descOffset[i + 1]);
                }
                else if (descOffset[i] == "Equalize")
                {
                    // Equalize, GrayScale, Mirror and UpsideDown are flags with no value, so the
                    // token after them is read as the next keyword.
                    layoutDetails.equalize = true;
                }
                else if (descOffset[i] == "GrayScale")
                {
                    layoutDetails.grayscale = true;
                }
                else if (descOffset[i] == "Mirror")
                {
                    layoutDetails.mirror = true;
                }
                else if (descOffset[i] == "UpsideDown")
                {
                    layoutDetails.upsidedown = true;
                }
                else if (descOffset[i] == "Rotate")
                {
                    layoutDetails.rotate = true;
                    layoutDetails.eRotate = Convert.ToInt32(descOffset[i + 1]);
                }
                else if (descOffset[i] == "Scale")
                {
                    layoutDetails.scale = true;
                    layoutDetails.eScale = Convert.ToInt32(descOffset[i + 1]);
                }
                else if (descOffset[i] == "Gamma")
                {
                    layoutDetails.gamma = true;
                    layoutDetails.eGamma = Convert.ToInt32(descOffset[i + 1]);
                }
            }

            // One entry is added per call, so a descriptor listed twice yields two entries, of
            // which GetLayoutDetails returns the first.
            LayoutDetailsList.Add(layoutDetails);
        }

        /// <summary>
        /// Removes the invalid entries
        /// </summary>
        private void ClearInvalidEntriesInXML()
        {
            try
            {
                XmlDocument XmlFileToExport = new XmlDocument();
                XmlFileToExport.Load(GlobalSequencesXMLPath);

                // Names to drop are collected and removed after the loop, since removing from
                // SequenceNamesList inside the indexed loop would shift the later names and skip
                // one.
                List<string> seqToRemove = new List<string>();
                // Removes each Names entry that has no CaptureSequence. The entry is looked up by
                // its text, since deletions can leave gaps or repeats in the NameN numbering.
                for (int i = 0; i < SequenceNamesList.Count; i++)
                {
                    if (CaptureSequenceList.ContainsKey(CAPSEQUENCES + SequenceNamesList[i]) == false)
                    {
                        // XPathLiteral quotes the name so that one containing ' or " still forms a
                        // valid query. A null result means there is nothing to remove.
                        XmlNode remnode = XmlFileToExport.SelectSingleNode("/Sequences/Names/*[.=" + XPathLiteral(SequenceNamesList[i]) + "]");

                        if (remnode != null)
                        {
                            remnode.ParentNode.RemoveChild(remnode);
                        }
                        seqToRemove.Add(SequenceNamesList[i]);
                        // Saved after each removal, so earlier removals persist even if a later
                        // step fails.
                        XmlFileToExport.Save(GlobalSequencesXMLPath);
                    }
                }

                foreach (string item in seqToRemove)
                {
                    SequenceNamesList.Remove(item);
                }

                // Second pass: each cached sequence whose bare name, after the 17 prefix
                // characters, is no longer in the name list has its element removed from the file.
                // The dictionary itself keeps those entries, since it cannot be changed while its
                // keys are enumerated.
                foreach (string item in CaptureSequenceList.Keys)
                {
                    if (SequenceNamesList.Contains(item.Substring(17)) == false)
                    {
                        XmlNode remnode = XmlFileToExport.SelectSingleNode("/Sequences/CaptureSequence[Name=" + XPathLiteral(item.Substring(17)) + "]");

                        if (remnode != null)
                        {
                            XmlFileToExport.DocumentElement.RemoveChild(remnode);
                        }
                        XmlFileToExport.Save(GlobalSequencesXMLPath);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are shown to the user, and LoadSequences still reports success
                // afterwards.
                MessageBox.Show(new Form { TopMost = true }, "There is some problem in loading capture sequences. The exception is: " + ex.Message);
            }
        }

        /// <summary>
        /// Converts the user sequene to sequence number
        /// </summary>
        /// <param name="sequence">
        /// Sequence text starting with a two digit number
        /// </param>
        private int GetNumber(string sequence)
        {
            // Reads only the first two characters, e.g. "07 Front" gives 7. Shorter text throws
            // ArgumentOutOfRangeException, and non-digits throw FormatException.
            return Convert.ToInt32(sequence.Substring(0, 2));
        }

        /// <summary>
        /// Checks whether the Sequences.XML is valid file or not
        /// </summary>
        /// <returns>
        /// Returns true if the XML file is valid, else returns false
        /// </returns>
        private bool IsValidXML()
        {
            if (File.Exists(GlobalSequencesXMLPath) == true)
            {
                try
                {
                    // Valid here means only that the file parses; its Names and CaptureSequence
                    // structure is not checked.
                    XmlDocument GlobalSeqXMLDoc = new XmlDocument();
                    GlobalSeqXMLDoc.Load(GlobalSequencesXMLPath);
                    return true;
                }
                catch (XmlException)
                {
                    // Attributes are reset to Normal so that a read-only file can still be
                    // deleted; LoadSequences then rebuilds it from the ini through
                    // CreateSequencesXML. Errors other than XmlException are not caught here.
                    File.SetAttributes(GlobalSequencesXMLPath, FileAttributes.Normal);
                    File.Delete(GlobalSequencesXMLPath);
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Creates the bas xml file - Sequences.XML
        /// </summary>
        /// <returns>
        /// Returns true upon success and false otherwise
        /// </returns>
        private bool CreateSequencesXML()
        {
            // Rebuilds the global file from the ini. The keys of the Sequences section become the
            // Names list, and each name's "Capture Sequence <name>" section becomes a
            // CaptureSequence element.
            bool success = false;
            try
            {
                //First create the base structure and then modify it in initial load
                if (File.Exists(GlobalSequencesPath) == false)
                {
                    // The folder is created if needed before the writer opens the file.
                    if (Directory.Exists(GlobalSequencesPath) == false)
                    {
                        Directory.CreateDirectory(GlobalSequencesPath);
                    }

                    // Writes an XML declaration and an empty Sequences root; a null encoding lets
                    // the writer use its default. The document is then reloaded and filled in.
                    XmlTextWriter xmlTxtWriter = new XmlTextWriter(GlobalSequencesXMLPath, null);
                    xmlTxtWriter.WriteStartDocument();
                    xmlTxtWriter.WriteStartElement(SEQUENCES);
                    xmlTxtWriter.WriteEndElement();
                    xmlTxtWriter.Close();
                }

                XmlDocument GlobalSeqXMLDoc = new XmlDocument();
                GlobalSeqXMLDoc.Load(GlobalSequencesXMLPath);

                //Add Sequences attributes in XML 
                XmlElement SeqNamesNode = GlobalSeqXMLDoc.CreateElement("Names");
                // Names are numbered Name1, Name2 and so on, in the order ReadSequencesFromINI
                // returns them.
                List<string> seqNames = ReadSequencesFromINI();

                for (int i = 0; i < seqNames.Count; i++)
                {
                    SeqNamesNode.AppendChild(CreateXMLElement(GlobalSeqXMLDoc, "Name" + (i + 1).ToString(), seqNames[i]));
                }

                GlobalSeqXMLDoc.DocumentElement.AppendChild(SeqNamesNode);
                GlobalSeqXMLDoc.Save(GlobalSequencesXMLPath);

                //Write capture sequences data
                foreach (string seqName in seqNames)
                {
                    XmlElement sequenceElement = GlobalSeqXMLDoc.CreateElement("CaptureSequence");
                    sequenceElement.AppendChild(CreateXMLElement(GlobalSeqXMLDoc, "Name", seqName));

                    // Each section is converted the same way ExportWholeCaptureSequence converts
                    // one: numeric keys become DescriptorOffset "key(value)", and other keys
                    // become elements named after the key.
                    Dictionary<string, string> sectionValues = ini.IniReadSection(CAPSEQUENCES + seqName, true);

                    foreach (string key in sectionValues.Keys)
                    {
                        if (Regex.IsMatch(key, @"^\d+$"))
                        {
                            sequenceElement.AppendChild(CreateXMLElement(GlobalSeqXMLDoc, "DescriptorOffset", key + "(" + sectionValues[key] + ")"));
                        }
                        else
                        {
                            string nodeName = key.Replace(" ", "");
                            nodeName = ValidateXMLElement(nodeName);
                            if (!string.IsNullOrEmpty(nodeName))
                            {
                                sequenceElement.AppendChild(CreateXMLElement(GlobalSeqXMLDoc, nodeName, sectionValues[key]));
                            }
                        }
                    }

                    GlobalSeqXMLDoc.DocumentElement.AppendChild(sequenceElement);

                    // Saved after each sequence.
                    GlobalSeqXMLDoc.Save(GlobalSequencesXMLPath);
                }

                success = true;
            }
            catch (Exception e)
            {
                MessageBox.Show(new Form { TopMost = true },"There is some problem in creating global capture sequences XML file.\nException: "
                    + e.Message);

                // A partly written file is deleted, so the next LoadSequences finds it missing and
                // rebuilds it instead of loading half the data.
                if (File.Exists(GlobalSequencesXMLPath))
                {
                    File.SetAttributes(GlobalSequencesXMLPath, FileAttributes.Normal);
                    File.Delete(GlobalSequencesXMLPath);
                }

            }

            return success;
        }

        /// <summary>
        /// Checks whether the node name is valid to add to XML or not
        /// </summary>
        /// <param name="nodeName">
        /// node name to validate
        /// </param>
        /// <returns>
        /// Returns the node name if it is valid, otherwise an empty string
        /// </returns>
        private string ValidateXMLElement(string nodeName)
        {
            // The letters-only pattern is contained in the letters-and-digits one, so any name
            // made only of ASCII letters and digits passes. Anything else, including an empty
            // name, returns empty and is skipped by the callers.
            if ((Regex.IsMatch(nodeName, @"^[a-zA-Z]+$")) || (Regex.IsMatch(nodeName, @"^[a-zA-Z0-9]+$")))
            {
                return nodeName;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Creates an xml element with respective element name and element inner text/value
        /// </summary>
        /// <param name="name">
        /// Node Name
        /// </param>
        /// <param name="value">
        /// Node Value
        /// </param>
        /// <returns>
        /// Returns XmlElemenet based on the specified paramters
        /// </returns>
        private XmlElement CreateXMLElement(XmlDocument xmlDoc, string name, string value)
        {
            // The value goes in as a text node, so characters such as < and & are escaped by the
            // document when it is saved instead of being read as markup.
            XmlElement element = xmlDoc.CreateElement(name);
            XmlText text = xmlDoc.CreateTextNode(value);
            element.AppendChild(text);
            return element;
        }

        /// <summary>
        /// Builds a quoted XPath string literal for the given value
        /// </summary>
        private static string XPathLiteral(string value)
        {
            // A null value is quoted as an empty literal.
            if (value == null)
                value = string.Empty;

            // XPath string literals have no escape character, so the quote style is chosen to
            // avoid the quote found in the value: Front gives 'Front', and Jaw's gives "Jaw's".
            if (!value.Contains("'"))
                return "'" + value + "'";

            if (!value.Contains("\""))
                return "\"" + value + "\"";

            // When both quote kinds appear, each ' is spliced in as a separate double-quoted part:
            // a'b"c becomes concat('a',"'",'b"c').
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

        /// <summary>
        /// Reads the sequences from ini file - Sequences.ini
        /// </summary>
        /// <returns>
        /// Returns a list of sequences
        /// </returns>
        private List<string> ReadSequencesFromINI()
        {
            // Only the keys of the Sequences section are used as names; their values are ignored.
            Dictionary<string, string> keyValues = ini.IniReadSection(SEQUENCES, true);
            List<string> seqNames = new List<string>();

            foreach (string key in keyValues.Keys)
            {
                seqNames.Add(key);
            }

            return seqNames;
        }

        #endregion
    }
}
