// Stand-in for FastReport (not served): the barcode object (its text and hyperlink); no barcode is drawn.
namespace FastReport.Barcode
{
    public class BarcodeObject : ReportComponentBase
    {
        protected override string BaseName => "Barcode";

        public string Text { get; set; } = "";
        public string DataColumn { get; set; } = "";
    }
}
