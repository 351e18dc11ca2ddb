/*
 * A COM-visible data holder for one image descriptor, exposed through IImageDescriptorItem under a
 * fixed GUID: its descriptor text, ID, type, view, width, height and label.
 */
using System.Runtime.InteropServices;

namespace Imaging.Utility
{
    // *****************************************
    // *
    // * ImageDescriptorItem Class
    // *
    // *****************************************
    [ComVisible(true)]
    [Guid("613ACFB0-7946-4AE5-B368-F704E6F03FCA")]
    public class ImageDescriptorItem : IImageDescriptorItem
    {
        public string Descriptor { get; set; }
        public int ID { get; set; }
        public int Type { get; set; }
        public int View { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string Label { get; set; }
    }
}
