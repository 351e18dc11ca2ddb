/*
 * Checks that TimepointNames loads History keys from misario.ini, then that adds, moves and
 * removes are saved to TimepointNames.xml, the file a new instance reloads.
 */
using System.IO;
using System.Xml;
using Xunit;

namespace Imaging.Utility.Tests
{
    public class TimepointNamesTests
    {
        [Fact]
        public void LoadsFromTheIniThenAddsMovesAndRemovesInTheXml()
        {
            string working = Working.UseNew("timepoints");
            using (new IniKeys("misario.ini").Add("History", "TP.0", "Current").Add("History", "TP.1", "Initial").Add("History", "TP.2", "Progress"))
            {
                TimepointNames names = new TimepointNames();
                Assert.True(names.LoadTimepointNames());
                // TP.0 is not counted, leaving TP.1 and TP.2; index 0 is the highest-numbered key,
                // so it reads Progress from TP.2.
                Assert.Equal(2, names.GetTimepointsCount());
                Assert.Equal("Progress", names.GetTimepointName(0));

                names.AddNewTimepointName("Final");
                names.MoveDOWN(0);
                names.MoveUP(2);
                names.RemoveTimepointName(0);

                TimepointNames reloaded = new TimepointNames();
                Assert.True(reloaded.LoadTimepointNames());
                Assert.Equal(2, reloaded.GetTimepointsCount());
                // The same ordering holds after reload: index 0 is Initial from TP.2 and index 1
                // is Final from TP.1.
                Assert.Equal("Initial", reloaded.GetTimepointName(0));
                Assert.Equal("Final", reloaded.GetTimepointName(1));

                XmlDocument doc = new XmlDocument();
                doc.Load(Path.Combine(working, @"Data\TimepointNames", "TimepointNames.xml"));
                // The saved XML holds only TP.1 and TP.2, so TP.0 from the ini is not carried
                // over.
                Assert.Equal("<TP.1>Final</TP.1><TP.2>Initial</TP.2>", doc.DocumentElement.InnerXml);
            }
        }
    }
}
