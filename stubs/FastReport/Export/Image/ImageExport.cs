// Stand-in for FastReport (not served): the image export; exporting throws NotSupportedException (no renderer).
namespace FastReport.Export.Image
{
    public class ImageExport : ExportBase
    {
        protected override string Formato => "image";
    }
}
