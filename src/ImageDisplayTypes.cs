namespace Imaging.Utility
{
    /// <summary>
    /// Display type of an image slot, numbered from 0; with LinearView it keys the slots of
    /// ImageDescriptors.
    /// </summary>
    public enum ImageDisplayTypes
    {
        Histogram,
        Mammo,
        MammoStereoscopic,
        Chest,
        CT,
        MRI,
        GenericGrayscale,
        CutAndPaste
    }
}
