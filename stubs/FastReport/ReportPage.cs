// Stand-in for FastReport (not served): a report page (paper size and margins in millimetres, its fixed
// bands and its data/group bands).
using System.Drawing;

namespace FastReport
{
    public enum WatermarkImageSize { Normal, Center, Stretch, Zoom, Tile }

    /// <summary>A page's watermark picture (nothing is drawn by the stand-in).</summary>
    public class Watermark
    {
        public bool Enabled { get; set; }
        public Image? Image { get; set; }
        public WatermarkImageSize ImageSize { get; set; } = WatermarkImageSize.Zoom;
        public float ImageTransparency { get; set; }
    }

    public class PageBase : ComponentBase
    {
    }

    public class ReportPage : PageBase
    {
        private float paperWidth = 210f;
        private float paperHeight = 297f;
        private bool landscape;
        private ReportTitleBand? reportTitle;
        private PageHeaderBand? pageHeader;
        private PageFooterBand? pageFooter;
        private ReportSummaryBand? reportSummary;
        private ColumnHeaderBand? columnHeader;
        private ColumnFooterBand? columnFooter;

        protected override string BaseName => "Page";

        public ReportPage() => Bands = new BandCollection(this);

        /// <summary>
        /// Paper size and margins are only stored, since no page is prepared; FastReport places the
        /// bands within them.
        /// </summary>
        public float PaperWidth { get => paperWidth; set => paperWidth = value; }
        public float PaperHeight { get => paperHeight; set => paperHeight = value; }
        public float LeftMargin { get; set; } = 10f;
        public float TopMargin { get; set; } = 10f;
        public float RightMargin { get; set; } = 10f;
        public float BottomMargin { get; set; } = 10f;

        /// <summary>As in FastReport, turning the page swaps paper width and height.</summary>
        public bool Landscape
        {
            get => landscape;
            set
            {
                if (landscape == value) return;
                landscape = value;
                (paperWidth, paperHeight) = (paperHeight, paperWidth);
            }
        }

        public BandCollection Bands { get; }

        public Watermark Watermark { get; } = new Watermark();

        public ReportTitleBand? ReportTitle { get => reportTitle; set => reportTitle = Poner(reportTitle, value); }
        public PageHeaderBand? PageHeader { get => pageHeader; set => pageHeader = Poner(pageHeader, value); }
        public PageFooterBand? PageFooter { get => pageFooter; set => pageFooter = Poner(pageFooter, value); }
        public ReportSummaryBand? ReportSummary { get => reportSummary; set => reportSummary = Poner(reportSummary, value); }
        public ColumnHeaderBand? ColumnHeader { get => columnHeader; set => columnHeader = Poner(columnHeader, value); }
        public ColumnFooterBand? ColumnFooter { get => columnFooter; set => columnFooter = Poner(columnFooter, value); }

        private T? Poner<T>(T? anterior, T? nueva) where T : BandBase
        {
            if (anterior != null && anterior != nueva) anterior.FijarPadre(null);
            if (nueva != null && nueva.Parent != this)
            {
                nueva.Parent?.QuitarHijo(nueva);
                nueva.FijarPadre(this);
            }
            return nueva;
        }

        public override ObjectCollection ChildObjects
        {
            get
            {
                var hijos = new ObjectCollection();
                foreach (BandBase? b in new BandBase?[] { reportTitle, pageHeader, columnHeader })
                    if (b != null) hijos.Add(b);
                foreach (BandBase b in Bands) hijos.Add(b);
                foreach (BandBase? b in new BandBase?[] { columnFooter, reportSummary, pageFooter })
                    if (b != null) hijos.Add(b);
                return hijos;
            }
        }

        protected internal override void AgregarHijo(Base hijo)
        {
            switch (hijo)
            {
                case ReportTitleBand b: ReportTitle = b; break;
                case PageHeaderBand b: PageHeader = b; break;
                case PageFooterBand b: PageFooter = b; break;
                case ReportSummaryBand b: ReportSummary = b; break;
                case ColumnHeaderBand b: ColumnHeader = b; break;
                case ColumnFooterBand b: ColumnFooter = b; break;
                case BandBase b when !Bands.Contains(b): Bands.Add(b); break;
            }
        }

        protected internal override void QuitarHijo(Base hijo)
        {
            if (hijo == reportTitle) reportTitle = null;
            else if (hijo == pageHeader) pageHeader = null;
            else if (hijo == pageFooter) pageFooter = null;
            else if (hijo == reportSummary) reportSummary = null;
            else if (hijo == columnHeader) columnHeader = null;
            else if (hijo == columnFooter) columnFooter = null;
            else if (hijo is BandBase b) Bands.Remove(b);
        }
    }
}
