// Stand-in for FastReport (not served): the simple PDF export; exporting throws NotSupportedException (no renderer).
namespace FastReport.Export.PdfSimple
{
    public class PDFSimpleExport : ExportBase
    {
        protected override string Formato => "PDF";
    }
}
