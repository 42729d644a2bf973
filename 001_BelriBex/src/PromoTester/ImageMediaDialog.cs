using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PromoTester
{
    /// <summary>
    /// Watch task: shows the task's images and keeps a heat mask per image.
    /// </summary>
    public partial class ImageMediaDialog : Form
    {
        private List<Bitmap> heatMasks = new List<Bitmap>();
        private List<Image> images = new List<Image>();
        private List<string> imageNames = new List<string>();

        public List<Bitmap> HeatMasks { get { return this.heatMasks; } }
        public List<Image> Images { get { return this.images; } }
        public List<string> ImageNames { get { return this.imageNames; } }
    }
}
