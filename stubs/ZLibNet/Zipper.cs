// Stand-in for ZLibNet's Zipper and UnZipper, which no package registry serves: only the members
// that ExportSequences calls, handing the work on to System.IO.Compression.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZLibNet
{
    /// <summary>
    /// Writes ZipFile anew from the files that ItemList names. An entry is a file pattern, alone
    /// or after a folder and "\" (or "/"); files are stored under their path relative to that
    /// folder, and Recurse takes the files of its subfolders in too.
    /// </summary>
    public class Zipper
    {
        public string ZipFile { get; set; }
        public List<string[]> ItemList { get; } = new List<string[]>();
        public bool Recurse { get; set; }

        public void Zip()
        {
            File.Delete(ZipFile);
            using (ZipArchive archive = System.IO.Compression.ZipFile.Open(ZipFile, ZipArchiveMode.Create))
            {
                foreach (string item in ItemList.SelectMany(items => items))
                {
                    int split = item.LastIndexOfAny(new[] { '\\', '/' });
                    string folder = split < 0 ? Directory.GetCurrentDirectory() : item.Substring(0, split);
                    string pattern = item.Substring(split + 1);
                    SearchOption option = Recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

                    foreach (string file in Directory.GetFiles(folder, pattern, option))
                    {
                        string entryName = file.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
                        archive.CreateEntryFromFile(file, entryName);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Extracts into Destination the entries of ZipFile whose file names match a pattern of
    /// ItemList; entries in subfolders only with Recurse. Existing files are overwritten.
    /// </summary>
    public class UnZipper
    {
        public string ZipFile { get; set; }
        public List<string[]> ItemList { get; } = new List<string[]>();
        public bool Recurse { get; set; }
        public string Destination { get; set; }

        public void UnZip()
        {
            List<Regex> patterns = ItemList.SelectMany(items => items)
                .Select(item => new Regex("^" + Regex.Escape(item).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase))
                .ToList();

            using (ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(ZipFile))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    bool inSubfolder = entry.FullName.Contains("/");
                    // "*.*" matches every file name, with or without a dot
                    string name = entry.Name.Contains(".") ? entry.Name : entry.Name + ".";
                    if (entry.Name == "" || (inSubfolder && !Recurse) || !patterns.Any(p => p.IsMatch(name)))
                        continue;

                    string target = Path.Combine(Destination, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                }
            }
        }
    }
}
