// Stand-in for FastReport (not served): the Excel (.xlsx) export and its options; exporting throws NotSupportedException (no renderer).
namespace FastReport.Export.OoXML
{
    public class Excel2007Export : ExportBase
    {
        protected override string Formato => "Excel";

        public bool Seamless { get; set; }
        public bool Wysiwyg { get; set; } = true;
        public bool DataOnly { get; set; }
    }
}
