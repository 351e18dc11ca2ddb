/*
 * Declares a COM-visible contract, with a fixed interface GUID, for one image descriptor entry: a
 * descriptor string and a label, plus integer ID, type, view, width and height, all read-write.
 */
using System.Runtime.InteropServices;

namespace Imaging.Utility
{
    // *****************************************
    // *
    // * ImageDescriptorItem Interface 
    // *
    // *****************************************
    [ComVisible(true)]
    [Guid("0B43B227-6936-43A7-A86C-837275FD6077")]
    public interface IImageDescriptorItem
    {
        string Descriptor { get; set; }
        int ID { get; set; }
        int Type { get; set; }
        int View { get; set; }
        int Width { get; set; }
        int Height { get; set; }
        string Label { get; set; }
    }
}
