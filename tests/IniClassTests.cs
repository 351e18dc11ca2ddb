/*
 * Tests IniClass on an ini beside the assembly: case-insensitive lookups, defaults for missing
 * keys and sections, and section reads with original or lowercased key names. It also checks
 * fallback to a global ini named by the Common key under Environment. Each test overwrites the
 * local file first, so neither depends on the other's leftovers.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Imaging.Utility.Tests
{
    public class IniClassTests
    {
        /// <summary>
        /// IniClass is given only a file name and finds it beside its own assembly, so the test
        /// writes the file there.
        /// </summary>
        private readonly string localPath = Path.Combine(Path.GetDirectoryName(typeof(IniClass).Assembly.Location), "IniClassTest.ini");
        private readonly string globalPath = Path.Combine(Path.GetTempPath(), "IniClassTestGlobal.ini");

        [Fact]
        public void ReadsWritesAndReadsSectionsOfTheLocalIni()
        {
            File.WriteAllText(localPath, "[Environment]\r\nworking=/data/work\r\n\r\n[Paths]\r\nImages = /data/img\r\nexport=/data/out\r\n");
            IniClass ini = new IniClass("IniClassTest.ini");

            // Section and key names match regardless of case.
            Assert.Equal("/data/work", ini.IniReadValue("environment", "WORKING", "none"));
            Assert.Equal("none", ini.IniReadValue("Environment", "missing", "none"));
            Assert.Equal("none", ini.IniReadValue("NoSection", "working", "none"));

            ini.IniWriteValue("Paths", "export", "/data/export", false);
            ini.IniWriteValue("Paths", "Added", "yes", false);
            ini.IniWriteValue("New Section", "key", "value", false);

            // With true the key names keep their case; appended keys follow the existing ones.
            Assert.Equal(new Dictionary<string, string> { { "Images", "/data/img" }, { "export", "/data/export" }, { "Added", "yes" } },
                         ini.IniReadSection("Paths", true));
            // Without the flag the keys come back lowercased, still in file order.
            Assert.Equal(new[] { "images", "export", "added" }, ini.IniReadSection("Paths").Keys);
            // A second instance sees the new section, so the write reached the file.
            Assert.Equal("value", new IniClass("IniClassTest.ini").IniReadValue("New Section", "key", ""));
            Assert.Empty(ini.IniReadSection("NoSection"));

            string text = File.ReadAllText(localPath);
            Assert.DoesNotContain("SaveTest", text);
            // Sections that were not written to keep their exact text, blank line included.
            Assert.StartsWith("[Environment]\r\nworking=/data/work\r\n\r\n[Paths]\r\n", text);
        }

        [Fact]
        public void ReadsKeysMissingFromTheLocalIniFromTheGlobalIni()
        {
            // Everything after the first '=' is the value, so "Host=db;Port=5" stays whole.
            File.WriteAllText(globalPath, "[Shared]\nServer=global-server\nPort=1\nConnection=Host=db;Port=5\n");
            File.WriteAllText(localPath, "[Environment]\nCommon=" + globalPath + "\n[Shared]\nPort=2\nBackupServer=local\n");
            IniClass ini = new IniClass("IniClassTest.ini");

            Assert.Equal("global-server", ini.IniReadValue("Shared", "Server", ""));
            // A key present locally wins over the global one.
            Assert.Equal("2", ini.IniReadValue("Shared", "Port", ""));
            Assert.Equal(new Dictionary<string, string> { { "Server", "global-server" }, { "Port", "2" }, { "Connection", "Host=db;Port=5" }, { "BackupServer", "local" } },
                         ini.IniReadSection("Shared", true));

            ini.IniWriteValue("Shared", "Written", "to-global", true);
            // A null value removes the local key, so the global "1" shows through.
            ini.IniWriteValue("Shared", "Port", null, false);

            Assert.Contains("Written=to-global", File.ReadAllText(globalPath));
            Assert.Equal("1", ini.IniReadValue("Shared", "Port", ""));
            Assert.DoesNotContain("SaveTest", File.ReadAllText(globalPath));
            Assert.DoesNotContain("SaveTest", File.ReadAllText(localPath));
        }
    }
}
