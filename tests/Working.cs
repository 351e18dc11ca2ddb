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
