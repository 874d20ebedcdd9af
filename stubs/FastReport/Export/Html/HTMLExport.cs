// Stand-in for FastReport (not served): the HTML export; exporting throws NotSupportedException (no renderer).
namespace FastReport.Export.Html
{
    public class HTMLExport : ExportBase
    {
        protected override string Formato => "HTML";
    }
}
