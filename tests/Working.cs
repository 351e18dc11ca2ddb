using System.IO;
using Imaging.Utility;

namespace Imaging.Utility.Tests
{
    /// <summary>
    /// Points the working folder of dolphin.ini and misario.ini (beside Imaging.Utility.dll) at a
    /// new, empty folder.
    /// </summary>
    static class Working
    {
        public static string UseNew(string name)
        {
            string folder = Path.Combine(Path.GetTempPath(), "ImagingUtilityTests", name);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);

            new IniClass("dolphin.ini").IniWriteValue("Environment", "working", folder, false);
            new IniClass("misario.ini").IniWriteValue("Environment", "working", folder, false);
            return folder;
        }
    }
}

namespace Imaging.Utility.Tests
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Keys written to an ini beside Imaging.Utility.dll for one test, deleted again on Dispose.
    /// </summary>
    sealed class IniKeys : IDisposable
    {
        private readonly IniClass ini;
        private readonly List<string[]> keys = new List<string[]>();

        public IniKeys(string fileName)
        {
            ini = new IniClass(fileName);
        }

        public IniKeys Add(string section, string key, string value)
        {
            ini.IniWriteValue(section, key, value, false);
            return DeleteLater(section, key);
        }

        public IniKeys DeleteLater(string section, string key)
        {
            keys.Add(new[] { section, key });
            return this;
        }

        public void Dispose()
        {
            foreach (string[] key in keys)
                ini.IniWriteValue(key[0], key[1], null, false);
        }
    }
}
