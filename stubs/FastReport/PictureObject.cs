// Stand-in for FastReport (not served): the picture object (image, size mode, transparency).
using System.Drawing;
using System.Windows.Forms;

namespace FastReport
{
    public class PictureObjectBase : ReportComponentBase
    {
        public PictureBoxSizeMode SizeMode { get; set; } = PictureBoxSizeMode.Zoom;
        public string DataColumn { get; set; } = "";
        public string ImageLocation { get; set; } = "";
    }

    public class PictureObject : PictureObjectBase
    {
        protected override string BaseName => "Picture";

        /// <summary>
        /// The image is only stored, since nothing draws it here, unlike in FastReport.
        /// </summary>
        public Image? Image { get; set; }
        public float Transparency { get; set; }
        public bool Tile { get; set; }
    }
}
