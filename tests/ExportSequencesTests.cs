/*
 * Tests the ExportSequences dialog end to end by choosing in its combo box and clicking its
 * buttons. It then checks the zips in the export folder, the status label and, after an import,
 * the reloaded sequence store, the layout file and dolphin.ini. The constructor builds the fixture
 * in order: a fresh working folder, ini keys for two sequences and their layouts, the layout
 * files, a store load, and then one more Sequences key. Every key written through IniKeys is
 * removed again in Dispose, so xUnit's new instance per test starts from the same ini.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Imaging.Utility.ImportExport;
using Xunit;

namespace Imaging.Utility.Tests
{
    /// <summary>
    /// Drives the dialog through its controls, as a user would. Its store holds "Ortho"; "Legacy"
    /// is in dolphin.ini only.
    /// </summary>
    public class ExportSequencesTests : IDisposable
    {
        /// <summary>
        /// Field initializers run in declaration order before the constructor body, so both inis
        /// point at a new empty working folder before any key or file is written.
        /// </summary>
        private readonly string working = Working.UseNew("dialog");
        private readonly IniKeys keys = new IniKeys("dolphin.ini");
        private readonly string exportFolder;

        public ExportSequencesTests()
        {
            keys.Add("Sequences", "Ortho", "1")
                .Add("Capture Sequence Ortho", "1", "Filename,?Next")
                .Add("Capture Sequence Ortho", "Layout", "Quad")
                .Add("Capture Sequence Legacy", "2", "Filename,side")
                .Add("Capture Sequence Legacy", "Layout", "Tri")
                .Add("Layouts", "Quad", "Quad,2,2")
                .Add("Layouts", "Tri", "Tri,1,3");
            Directory.CreateDirectory(Path.Combine(working, @"Data\Layouts"));
            File.WriteAllText(Path.Combine(working, @"Data\Layouts", "Quad.dlt"), "quad layout");
            File.WriteAllText(Path.Combine(working, @"Data\Layouts", "Tri.dlt"), "tri layout");
            // The store is loaded before Legacy is listed under Sequences, so only Ortho reaches
            // the store.
            new CaptureSequences().LoadSequences();
            keys.Add("Sequences", "Legacy", "1");
            exportFolder = Path.Combine(working, @"Data\CaptureSequences\Export");
        }

        public void Dispose()
        {
            keys.Dispose();
        }

        /// <summary>
        /// Looks a control up by Name among the form's direct children only; a missing name yields
        /// null, and the cast throws if the control has another type.
        /// </summary>
        private static T Control<T>(Form dialog, string name) where T : Control
        {
            return (T)dialog.Controls[name];
        }

        /// <summary>
        /// A null sequence leaves the current selection untouched, which is how a button gets
        /// clicked with nothing chosen.
        /// </summary>
        private static void Choose(Form dialog, string sequence, string button)
        {
            ComboBox sequences = Control<ComboBox>(dialog, "cbExportImport");
            if (sequence != null)
                sequences.SelectedItem = sequence;
            Control<Button>(dialog, button).PerformClick();
        }

        /// <summary>
        /// Entry names are sorted so the assertions don't depend on the order the archive stored
        /// them in.
        /// </summary>
        private string[] ZipEntries(string zipName)
        {
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(exportFolder, zipName)))
                return zip.Entries.Select(entry => entry.FullName).OrderBy(name => name).ToArray();
        }

        [Fact]
        public void ExportsAStoredSequenceAndAnIniOnlySequenceWithTheirLayouts()
        {
            using (ExportSequences dialog = new ExportSequences(1))
            {
                dialog.Show();
                Assert.Equal(new object[] { "Ortho", "Legacy" }, Control<ComboBox>(dialog, "cbExportImport").Items.Cast<object>());

                Choose(dialog, "Ortho", "btnImportExport");
                Assert.Equal(new[] { "ExportImportSequences.xml", "Quad.dlt" }, ZipEntries("Ortho.zip"));
                Assert.StartsWith("Capture Sequence Ortho is successfully exported", Control<Label>(dialog, "lbStatus").Text);

                Choose(dialog, "Legacy", "btnImportExport");
                Assert.Equal(new[] { "ExportImportSequences.xml", "Tri.dlt" }, ZipEntries("Legacy.zip"));
                Assert.StartsWith("Capture Sequence Legacy is successfully exported", Control<Label>(dialog, "lbStatus").Text);
                // Exactly one zip per exported sequence, named after it, and nothing else in the
                // folder.
                Assert.Equal(new[] { "Legacy.zip", "Ortho.zip" }, Directory.GetFileSystemEntries(exportFolder).Select(Path.GetFileName).OrderBy(name => name));
            }
        }

        [Fact]
        public void ExportWithNoSequenceChosenDoesNothingAndCloseCloses()
        {
            // Not in a using block, because clicking btnClose is expected to dispose the form
            // itself.
            ExportSequences dialog = new ExportSequences(1);
            dialog.Show();

            Choose(dialog, null, "btnImportExport");
            // With nothing chosen, not even the export folder is created.
            Assert.False(Directory.Exists(exportFolder));

            Choose(dialog, null, "btnClose");
            Assert.True(dialog.IsDisposed);
        }

        [Fact]
        public void ImportsAChosenSequenceFromAnExportedZip()
        {
            using (ExportSequences dialog = new ExportSequences(1))
            {
                dialog.Show();
                Choose(dialog, "Ortho", "btnImportExport");
            }
            // The zip is copied to the shared parent temp folder so its path still exists after
            // the working folder switches to a second folder below.
            string zipPath = Path.Combine(Path.GetTempPath(), "ImagingUtilityTests", "Ortho.zip");
            File.Copy(Path.Combine(exportFolder, "Ortho.zip"), zipPath, true);

            string other = Working.UseNew("dialog-import");
            Directory.CreateDirectory(Path.Combine(other, @"Data\Layouts"));
            Directory.CreateDirectory(Path.Combine(other, @"Data\CaptureSequences"));
            File.WriteAllText(Path.Combine(other, @"Data\CaptureSequences", "Sequences.xml"),
                "<Sequences><Names><Name1>Local</Name1></Names><CaptureSequence><Name>Local</Name></CaptureSequence></Sequences>");
            // Blanking the Quad layout key lets the final assertion show that the import writes
            // the layout's ini value back.
            keys.Add("Layouts", "Quad", "");

            // Built with 0, the dialog is driven through btnImport and reports an import, where 1
            // gave exports.
            using (ExportSequences dialog = new ExportSequences(0))
            {
                dialog.Show();
                // Clicking btnImport blocks inside a modal file dialog; a WinForms timer still
                // ticks on the UI thread's message loop, so PickFile can answer that dialog every
                // 200 ms until it appears.
                Timer fileDialog = new Timer { Interval = 200 };
                fileDialog.Tick += (sender, e) => PickFile(zipPath, fileDialog);
                fileDialog.Start();
                Choose(dialog, null, "btnImport");

                // Only the zip's sequence is offered, not Local from this folder's own
                // Sequences.xml.
                Assert.Equal(new object[] { "Ortho" }, Control<ComboBox>(dialog, "cbExportImport").Items.Cast<object>());
                Choose(dialog, "Ortho", "btnImportExport");
                Assert.Equal("Capture Sequence Ortho is successfully imported.", Control<Label>(dialog, "lbStatus").Text);
            }

            CaptureSequences store = new CaptureSequences();
            Assert.True(store.LoadSequences());
            Assert.Equal("Ortho", store.GetSequenceName(1));
            // The ini key "1" with value "Filename,?Next" comes back from the store as
            // "1(Filename,?Next)".
            Assert.Equal("1(Filename,?Next)", store.LoadCaptureSequenceValues("Capture Sequence Ortho").ImageOffsetList);
            Assert.Equal("quad layout", File.ReadAllText(Path.Combine(other, @"Data\Layouts", "Quad.dlt")));
            Assert.Equal("Quad,2,2", new IniClass("dolphin.ini").IniReadValue("Layouts", "Quad", ""));
        }

        /// <summary>
        /// Answers the open file dialog with the file's path once it is shown.
        /// </summary>
        private static void PickFile(string path, Timer timer)
        {
            // Until the dialog captioned Open exists, the tick returns and the timer tries again.
            Form open = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "Open");
            if (open == null)
                return;
            // Stopped first so no later tick acts on the dialog again while it is being answered.
            timer.Stop();
            // the file name box is the upper one of the two plain combo boxes
            open.Controls.OfType<ComboBox>().Where(box => box.GetType() == typeof(ComboBox)).OrderBy(box => box.Top).First().Text = path;
            open.Controls.OfType<Button>().First(button => button.Text == "Open").PerformClick();
        }
    }
}
