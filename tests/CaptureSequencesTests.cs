/*
 * Runs CaptureSequences against a new working folder and temporary dolphin.ini keys. The
 * constructor writes the keys, loads image descriptors and then builds the store. Each test then
 * reads, edits, exports or imports sequences and checks both the API results and the XML on disk.
 * xUnit creates a new instance for each test, so every test starts from the same store; Dispose
 * releases the IniKeys helper that holds the added keys.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Imaging.Types;
using Xunit;

namespace Imaging.Utility.Tests
{
    /// <summary>
    /// A store built from dolphin.ini: "Braces" comes first and its Layout carries the name of
    /// "Ortho"; "Legacy" is in the ini only, added after the store was built.
    /// </summary>
    public class CaptureSequencesTests : IDisposable
    {
        /// <summary>
        /// The store's Sequences.xml is written under this folder's Data\CaptureSequences, which is
        /// where LoadStore reads it.
        /// </summary>
        private readonly string working = Working.UseNew("sequences");
        private readonly IniKeys keys = new IniKeys("dolphin.ini");
        private readonly CaptureSequences sequences;

        public CaptureSequencesTests()
        {
            // Sequences lists Braces before Ortho. Each sequence section holds numbered descriptor
            // offsets with comma-separated settings, next to named keys such as Layout and Source
            // Device.
            keys.Add("Sequences", "Braces", "1").Add("Sequences", "Ortho", "1")
                .Add("Capture Sequence Braces", "2", "Filename,side")
                .Add("Capture Sequence Braces", "Layout", "Ortho")
                .Add("Capture Sequence Ortho", "1", "Filename,?Next,Brightness,10")
                .Add("Capture Sequence Ortho", "3", "Filename,front,Rotate,90,Mirror")
                .Add("Capture Sequence Ortho", "Layout", "Quad")
                .Add("Capture Sequence Ortho", "Source Device", "2")
                .Add("Capture Sequence Legacy", "Layout", "Tri")
                .Add("Capture Sequence Legacy", "Twain Source", "Scanner A");
            // Descriptors are loaded before the store is built; the first test expects Ortho's
            // offsets 1 and 3 to give the names MRA and CDT.
            new ImageDescriptors().LoadDescriptors();
            sequences = new CaptureSequences();
            Assert.True(sequences.LoadSequences());
            // Legacy is listed only after LoadSequences has run, so the store counts two sequences
            // while the ini names three.
            keys.Add("Sequences", "Legacy", "1");
        }

        public void Dispose()
        {
            keys.Dispose();
        }

        /// <summary>
        /// Reads the file from disk each time, so assertions see what was written rather than the
        /// in-memory state.
        /// </summary>
        private XmlDocument LoadStore()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(working, @"Data\CaptureSequences", "Sequences.xml"));
            return doc;
        }

        [Fact]
        public void LoadsASequenceWithItsLayoutDetailsAndDescriptorNames()
        {
            // Both counts are 2, for Braces and Ortho. Index 1 is Ortho because Braces is listed
            // first.
            Assert.Equal(2, sequences.GetSequenceNameCount());
            Assert.Equal(2, sequences.GetCaptureSequencesCount());
            Assert.Equal("Ortho", sequences.GetSequenceName(1));

            CaptureSequence seq = sequences.LoadCaptureSequenceValues("Capture Sequence Ortho");

            Assert.Equal("Quad", seq.Layout);
            Assert.Equal(2, seq.SourceDevice);
            Assert.Null(seq.TwainSource);
            // Each numbered key becomes offset(value), joined in key order 1 then 3. Layout and
            // Source Device are not part of the list.
            Assert.Equal("1(Filename,?Next,Brightness,10),3(Filename,front,Rotate,90,Mirror)", seq.ImageOffsetList);
            Assert.Equal(new[] { "MRA", "CDT" }, seq.SequenceImageNamesList);

            // "?Next" gives fileradio 0 (the next file name). "Brightness,10" sets the brightness
            // flag with the value 10, and every other adjustment stays off.
            SelLayoutDetails next = sequences.GetLayoutDetails("MRA");
            Assert.Equal(0, next.fileradio);
            Assert.True(next.brightness);
            Assert.Equal(10, next.eBrightness);
            Assert.False(next.rotate);

            // LayoutDetails belongs to the last descriptor, offset 3. The fixed name "front" gives
            // fileradio 1, "Rotate,90" sets rotate with eRotate 90, and "Mirror", which takes no
            // value, only sets its flag.
            SelLayoutDetails front = seq.LayoutDetails;
            Assert.Equal("CDT", front.ImageDescriptor);
            Assert.Equal("front", front.FileName);
            Assert.Equal(1, front.fileradio);
            Assert.True(front.rotate && front.mirror);
            Assert.Equal(90, front.eRotate);
            Assert.False(front.brightness);
        }

        [Fact]
        public void AddsUpdatesRenamesReordersAndDeletesInTheStore()
        {
            sequences.AddSequenceName("New");
            // Node values are passed as Key=Value text; DescriptorOffset carries the offset and
            // its settings in the same form the ini keys use.
            sequences.AddCaptureSequenceNode("New", "Layout=Quad");
            sequences.AddCaptureSequenceNode("New", "DescriptorOffset=5(Filename,?Next)");
            sequences.UpdateCaptureSequenceNodeValue("New", "Layout=Tri");
            sequences.UpdateCaptureSequenceNodeValue("New", "OneClick=0");
            sequences.RenameSequenceName("Ortho", "Renamed");
            // a backup left over from an earlier run
            File.WriteAllText(Path.Combine(working, @"Data\CaptureSequences", "SequencesBackup.xml"), "<Sequences><Names /></Sequences>");
            // closes the message box that a failed reorder shows
            Timer answer = new Timer { Interval = 200 };
            // This is the Windows Forms timer, which ticks on this thread's message loop and can
            // therefore fire while a modal dialog blocks the call. Each tick closes every open
            // form.
            answer.Tick += (sender, e) => Application.OpenForms.Cast<Form>().ToList().ForEach(form => form.Close());
            answer.Start();
            // From Braces, Renamed, New the expected order is Renamed, Braces, New: Braces, taken
            // from index 0, ends up before the item that was at index 2.
            sequences.ReorderSequences(0, 2);
            // Stopping the timer here keeps it from closing forms later in the test.
            answer.Stop();

            Assert.True(sequences.LoadSequences());
            Assert.Equal(new[] { "Renamed", "Braces", "New" }, Enumerable.Range(0, 3).Select(sequences.GetSequenceName));
            CaptureSequence added = sequences.LoadCaptureSequenceValues("Capture Sequence New");
            Assert.Equal("Tri", added.Layout);
            Assert.Equal(0, added.OneClick);
            Assert.Equal("5(Filename,?Next)", added.ImageOffsetList);
            // Renaming Ortho left Braces' Layout unchanged, still "Ortho".
            Assert.Equal("Ortho", sequences.LoadCaptureSequenceValues("Capture Sequence Braces").Layout);
            Assert.Equal("Quad", sequences.LoadCaptureSequenceValues("Capture Sequence Renamed").Layout);

            // Braces' Layout now carries the name of the sequence that is deleted
            sequences.UpdateCaptureSequenceNodeValue("Braces", "Layout=New");
            sequences.DeleteWholeSequence("New");

            Assert.True(sequences.LoadSequences());
            Assert.Equal(new[] { "Renamed", "Braces" }, Enumerable.Range(0, 2).Select(sequences.GetSequenceName));
            Assert.Equal(2, sequences.GetCaptureSequencesCount());
            // Braces still holds "New" after that sequence is deleted, so the deletion removes
            // only the name and the sequence node.
            Assert.Equal("New", sequences.LoadCaptureSequenceValues("Capture Sequence Braces").Layout);

            // a name whose sequence is gone is dropped when it is loaded
            sequences.AddSequenceName("Gone");
            sequences.DeleteCaptureSequenceNode("Gone");
            Assert.Null(sequences.LoadCaptureSequenceValues("Capture Sequence Gone").Name);
            // Both the in-memory count and the Names elements in the file stay at 2, so the
            // dangling Gone name is kept in neither.
            Assert.Equal(2, sequences.GetSequenceNameCount());
            Assert.Equal(2, LoadStore().SelectNodes("/Sequences/Names/*").Count);

            // after a deletion the new name's element repeats the one before it
            sequences.DeleteWholeSequence("Renamed");
            sequences.AddSequenceName("Gone");
            sequences.DeleteCaptureSequenceNode("Gone");
            Assert.True(sequences.LoadSequences());
            Assert.Equal("Braces", LoadStore().SelectSingleNode("/Sequences/Names/*").InnerText);
            // Only Braces remains; the second Gone, whose node was deleted, is not counted.
            Assert.Equal(1, sequences.GetCaptureSequencesCount());
        }

        [Fact]
        public void ExportsSequencesAndLayoutsThenImportsThemIntoAnotherStore()
        {
            string exportFolder = Path.Combine(working, "export");
            string exportPath = Path.Combine(exportFolder, "ExportImportSequences.xml");
            Directory.CreateDirectory(exportFolder);
            // The export file starts with empty Names and Layouts elements. Quad.dlt lies beside
            // it so that an import can copy the layout file.
            File.WriteAllText(exportPath, "<Sequences><Names /><Layouts /></Sequences>");
            File.WriteAllText(Path.Combine(exportFolder, "Quad.dlt"), "quad layout");

            CaptureSequence ortho = sequences.LoadCaptureSequenceValues("Capture Sequence Ortho");
            sequences.ExportCaptureSequenceNode("Ortho", ortho, exportPath);
            // QuadWide is exported even though no sequence uses it; after import only Quad and Tri
            // are checked.
            sequences.ExportLayoutNode("QuadWide", "QuadWide,4,4", exportPath);
            sequences.ExportLayoutNode("Quad", "Quad,2,2", exportPath);
            sequences.ExportWholeCaptureSequence("Legacy", exportPath);
            sequences.ExportLayoutNode("Tri", "Tri,1,3", exportPath);

            // Names come back in export order, Ortho before Legacy.
            Assert.Equal(new[] { "Ortho", "Legacy" }, sequences.LoadImportSequences(exportPath));
            XmlDocument export = new XmlDocument();
            export.Load(exportPath);
            // Ortho has one DescriptorOffset element for each numbered key, offsets 1 and 3.
            Assert.Equal(2, export.SelectNodes("//CaptureSequence[Name='Ortho']/DescriptorOffset").Count);
            Assert.Equal("Scanner A", export.SelectSingleNode("//CaptureSequence[Name='Legacy']/TwainSource").InnerText);

            // another working folder, with a store of its own
            string other = Working.UseNew("sequences-import");
            Directory.CreateDirectory(Path.Combine(other, @"Data\CaptureSequences"));
            Directory.CreateDirectory(Path.Combine(other, @"Data\Layouts"));
            File.WriteAllText(Path.Combine(other, @"Data\CaptureSequences", "Sequences.xml"),
                "<Sequences><Names><Name1>Local</Name1></Names><CaptureSequence><Name>Local</Name><Layout>Quad</Layout></CaptureSequence></Sequences>");
            // The import writes [Layouts] Quad and Tri into dolphin.ini, so these keys are
            // registered for deletion.
            keys.DeleteLater("Layouts", "Quad").DeleteLater("Layouts", "Tri");
            CaptureSequences store = new CaptureSequences();
            Assert.True(store.LoadSequences());

            Assert.True(store.ImportWholeSequence("Ortho", exportPath));
            Assert.True(store.ImportWholeSequence("Legacy", exportPath));

            // Imported sequences are appended after the store's own Local, in import order.
            Assert.Equal(new[] { "Local", "Ortho", "Legacy" }, Enumerable.Range(0, 3).Select(store.GetSequenceName));
            Assert.Equal("1(Filename,?Next,Brightness,10),3(Filename,front,Rotate,90,Mirror)",
                         store.LoadCaptureSequenceValues("Capture Sequence Ortho").ImageOffsetList);
            Assert.Equal("Quad,2,2", new IniClass("dolphin.ini").IniReadValue("Layouts", "Quad", ""));
            // The import writes the layout format to the ini and copies Quad.dlt from the export
            // folder into this working folder's Data\Layouts.
            Assert.Equal("quad layout", File.ReadAllText(Path.Combine(other, @"Data\Layouts", "Quad.dlt")));
            XmlDocument layouts = new XmlDocument();
            layouts.Load(Path.Combine(other, @"Data\Layouts", "LayoutData.xml"));
            // LayoutData.xml receives both imported formats, Quad from the first sequence and Tri
            // from Legacy.
            Assert.Equal("Quad,2,2", layouts.SelectSingleNode("//Layout[Name='Quad']/Format").InnerText);
            Assert.Equal("Tri,1,3", layouts.SelectSingleNode("//Layout[Name='Tri']/Format").InnerText);
        }
    }
}
