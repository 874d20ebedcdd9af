// Stand-in for FastReport (not served): the PDF export and its options; exporting throws NotSupportedException (no renderer).
namespace FastReport.Export.Pdf
{
    public class PDFExport : ExportBase
    {
        protected override string Formato => "PDF";

        public bool EmbeddingFonts { get; set; } = true;
        public bool Compressed { get; set; } = true;
        public bool PrintOptimized { get; set; }
    }
}
