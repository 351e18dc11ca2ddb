/*
 * Tests ImageDescriptors against the XML file it writes in the working folder. The tests cover a
 * first load from resource defaults, renames that persist, the fixed slots, fields refilled after
 * being emptied, and replacement by a full ini section. Each test's constructor re-creates the
 * same "descriptors" folder empty, so every test starts without the XML. Assertions read the XML
 * directly with XmlDocument as well as through the class's getters.
 */
using System.IO;
using System.Xml;
using Xunit;

namespace Imaging.Utility.Tests
{
    /// <summary>
    /// ImageDescriptors' shared instance keeps the working folder it first saw, so these tests all
    /// use one folder, emptied for each test.
    /// </summary>
    public class ImageDescriptorsTests
    {
        private readonly string xmlPath;

        public ImageDescriptorsTests()
        {
            string working = Working.UseNew("descriptors");
            // The file the class writes; tests reload it themselves to check what was persisted,
            // not just what is in memory.
            xmlPath = Path.Combine(working, @"Data\ImageDescriptors", "ImageDescriptors.xml");
        }

        private XmlDocument LoadXml()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(xmlPath);
            return doc;
        }

        [Fact]
        public void LoadsTheSlotsFromTheResourceDefaults()
        {
            ImageDescriptors descriptors = new ImageDescriptors();

            Assert.True(descriptors.LoadDescriptors());

            // The XML holds 56 slots while 64 descriptors are loaded; indices 56 to 63 are the
            // eight Cut/Paste slots, as index 63 being "C/P 8" shows.
            Assert.Equal(56, LoadXml().DocumentElement.ChildNodes.Count);
            Assert.Equal(64, descriptors.ImageDescriptorCount());
            Assert.Equal(64, ImageDescriptors.GetDescriptorList().Count);
            Assert.Equal("CT", descriptors.GetImageDescriptor(0));

            // Index 55 is the last slot stored in the XML.
            ImageDescriptorItem item = descriptors.GetImageDescriptorItem(55);
            Assert.Equal("ADD-ON_Short", item.Descriptor);
            Assert.Equal((int)ImageDisplayTypes.Mammo, item.Type);
            Assert.Equal((int)LinearView.QuadView, item.View);
            Assert.Equal("MSP_Ceph", item.Label);
            Assert.Equal("ADD-ON_Short", ImageDescriptors.GetImageDescriptor((int)ImageDisplayTypes.Mammo, (int)LinearView.QuadView));
            Assert.Equal("PD-EXTRAoral frontal", ImageDescriptors.GetImageDescriptor((int)ImageDisplayTypes.CT, (int)LinearView.MultiView3));

            // the Cut/Paste slots are keyed by views 1 to 8
            Assert.Equal("Cut/Paste: C/P 1", ImageDescriptors.GetImageDescriptor((int)ImageDisplayTypes.CutAndPaste, 1));
            // View 0 lies outside the Cut/Paste range of 1 to 8, so the lookup yields an empty
            // string.
            Assert.Equal("", ImageDescriptors.GetImageDescriptor((int)ImageDisplayTypes.CutAndPaste, 0));
            Assert.Equal("Cut/Paste: C/P 8", descriptors.GetImageDescriptor(63));
        }

        [Fact]
        public void RenamesAreKeptInTheXml()
        {
            ImageDescriptors descriptors = new ImageDescriptors();
            descriptors.LoadDescriptors();

            descriptors.SetImageDescriptor("MRA", "Angio");
            // slot 53's label is "MSP" too, and stays so
            descriptors.SetImageDescriptor("MSP", "Midline");
            // The rename by type and view and the static setter both reach the XML, like the
            // renames by name above.
            descriptors.RenameImageDescriptor((int)ImageDisplayTypes.CT, (int)LinearView.QuadView, "Chest front");
            ImageDescriptors.SetImageDescriptor((int)ImageDisplayTypes.MRI, (int)LinearView.TriView, "Knee");

            // A new instance loads the XML again before the checks, so they show the renames
            // survived in the file.
            Assert.True(new ImageDescriptors().LoadDescriptors());
            Assert.Equal("Angio", descriptors.GetImageDescriptor(1));
            Assert.Equal("Midline", descriptors.GetImageDescriptor(2));
            Assert.Equal("MSP", descriptors.GetImageDescriptorItem(52).Label);
            Assert.Equal("Chest front", ImageDescriptors.GetImageDescriptor((int)ImageDisplayTypes.CT, (int)LinearView.QuadView));
            // MRI with TriView is index 42.
            Assert.Equal("Knee", descriptors.GetImageDescriptor(42));
            // Renames never add or drop slots.
            Assert.Equal(56, LoadXml().DocumentElement.ChildNodes.Count);
        }

        [Fact]
        public void OnlyCutAndPasteSlotsAreFixed()
        {
            Assert.False(ImageDescriptors.CanChangeDescriptor((int)ImageDisplayTypes.CutAndPaste, 1));
            Assert.True(ImageDescriptors.CanChangeDescriptor((int)ImageDisplayTypes.GenericGrayscale, (int)LinearView.SixView));
        }

        [Fact]
        public void EmptiedFieldsAreFilledBackFromTheResourceDefaults()
        {
            new ImageDescriptors().LoadDescriptors();
            XmlDocument doc = LoadXml();
            // Child 2 is the slot read back as index 2, the "MSP" descriptor.
            XmlNode slot = doc.DocumentElement.ChildNodes[2];
            slot["Type"].InnerText = "";
            slot["Width"].InnerText = "";
            slot["Label"].InnerText = "";
            doc.Save(xmlPath);

            ImageDescriptors descriptors = new ImageDescriptors();
            Assert.True(descriptors.LoadDescriptors());

            ImageDescriptorItem item = descriptors.GetImageDescriptorItem(2);
            Assert.Equal("MSP", item.Descriptor);
            Assert.Equal((int)ImageDisplayTypes.Histogram, item.Type);
            Assert.Equal(640, item.Width);
            Assert.Equal("Curve", item.Label);
            // The XML itself is rewritten with the restored values, not only the item in memory.
            slot = LoadXml().DocumentElement.ChildNodes[2];
            Assert.Equal("0", slot["Type"].InnerText);
            Assert.Equal("640", slot["Width"].InnerText);
            Assert.Equal("Curve", slot["Label"].InnerText);
        }

        [Fact]
        public void AFullIniSectionReplacesTheResourceDefaults()
        {
            using (IniKeys keys = new IniKeys("dolphin.ini"))
            {
                // One key per stored slot, ids 1 to 56; each value's fourth field carries the
                // width of 800.
                for (int id = 1; id <= 56; id++)
                    keys.Add("ImageDescriptors", "Slot " + id, id + ",0,0,800,600,Label " + id);

                ImageDescriptors descriptors = new ImageDescriptors();
                Assert.True(descriptors.LoadDescriptors());

                Assert.Equal(56, LoadXml().DocumentElement.ChildNodes.Count);
                ImageDescriptorItem item = descriptors.GetImageDescriptorItem(9);
                // The descriptor comes from the key name, so index 9 is "Slot 10" because ids
                // start at 1.
                Assert.Equal("Slot 10", item.Descriptor);
                Assert.Equal((int)ImageDisplayTypes.MammoStereoscopic, item.Type);
                Assert.Equal((int)LinearView.VisualizationToolsV2, item.View);
                Assert.Equal(800, item.Width);
            }
        }
    }
}
