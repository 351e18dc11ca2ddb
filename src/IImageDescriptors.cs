/*
 * Declares the COM-visible contract for a set of image descriptors. It covers loading them,
 * counting them, fetching an entry by index or a descriptor string by ID, and renaming entries
 * either by old name or by type and view.
 */
namespace Imaging.Utility
{
    using System;
    using System.Runtime.InteropServices;
    using Imaging.Utility.Properties;

    [ComVisible(true)]
    [Guid("8BAB384C-F593-486D-946E-211ADD98E6C4")]
    public interface IImageDescriptors
    {
        // Get Image Descriptors
        string GetImageDescriptor(int ID);

        // Parse Image Descriptors
        Boolean LoadDescriptors();

        // Functions for Image Descriptor Customzation
        int ImageDescriptorCount();

        ImageDescriptorItem GetImageDescriptorItem(int index);

        void SetImageDescriptor(string oldName, string newName);

        void RenameImageDescriptor(int type, int view, string descriptor);
    }
}
