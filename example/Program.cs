using System;
using System.Windows.Forms;
using Imaging.Utility.ImportExport;

namespace Example
{
    /// <summary>
    /// Opens the Import/Export Sequences dialog: export mode, or import mode when started with
    /// the argument "import".
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            bool import = args.Length > 0 && args[0] == "import";
            Application.Run(new ExportSequences(import ? 0 : 1));
        }
    }
}
