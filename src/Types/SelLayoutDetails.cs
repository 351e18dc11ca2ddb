namespace Imaging.Types
{
    /// <summary>
    /// Layout settings of one image descriptor of a capture sequence: the file name choice and
    /// each image adjustment, with its value where it takes one.
    /// </summary>
    public class SelLayoutDetails
    {
        public string ImageDescriptor;
        public string FileName;

        // 0: the next file name, 1: the fixed FileName
        public int fileradio;

        public int eBrightness;
        public int eContrast;
        public int eSaturation;
        public int eHue;
        public int eSharpen;
        public int eRotate;
        public int eScale;
        public int eGamma;

        public bool brightness;
        public bool contrast;
        public bool saturation;
        public bool hue;
        public bool sharpen;
        public bool equalize;
        public bool grayscale;
        public bool mirror;
        public bool upsidedown;
        public bool rotate;
        public bool scale;
        public bool gamma;

        /// <summary>
        /// Resets every layout setting; ImageDescriptor stays.
        /// </summary>
        public void ClearAll()
        {
            FileName = "";
            fileradio = 0;
            eBrightness = eContrast = eSaturation = eHue = eSharpen = eRotate = eScale = eGamma = 0;
            brightness = contrast = saturation = hue = sharpen = equalize = grayscale = false;
            mirror = upsidedown = rotate = scale = gamma = false;
        }
    }
}
