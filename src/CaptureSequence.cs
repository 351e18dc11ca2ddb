using System.Collections.Generic;
using Imaging.Types;

namespace Imaging.Utility
{
    /// <summary>
    /// The values of one capture sequence, as CaptureSequences.LoadCaptureSequenceValues reads
    /// them from the store.
    /// </summary>
    public class CaptureSequence
    {
        public string Name { get; set; }
        public string Layout { get; set; }
        public string HorizontalGuideLines { get; set; }
        public string VerticalGuideLines { get; set; }
        public string TwainSource { get; set; }
        public string VideoSource { get; set; }
        /// <summary>
        /// The DescriptorOffset values joined with commas, e.g. "3(a),5(b)".
        /// </summary>
        public string ImageOffsetList { get; set; }
        public int SourceDevice { get; set; }
        public int CropLater { get; set; }
        public int AutoLoad { get; set; }
        public int LiveMonitor { get; set; }
        public int OneClick { get; set; }
        public int Sequential { get; set; }
        /// <summary>
        /// Layout details of the last descriptor of the sequence.
        /// </summary>
        public SelLayoutDetails LayoutDetails { get; set; }
        public List<string> SequenceImageNamesList { get; set; }
    }
}
