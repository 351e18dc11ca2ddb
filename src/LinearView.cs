namespace Imaging.Utility
{
    /// <summary>
    /// View of an image slot, numbered from 0; with ImageDisplayTypes it keys the slots of
    /// ImageDescriptors.
    /// </summary>
    public enum LinearView
    {
        VisualizationTools,
        QuadView,
        MultiView,
        TriView,
        VisualizationToolsV2,
        SixView,
        MultiView2,
        MultiView3
    }
}
