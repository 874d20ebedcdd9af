// Stand-in for FastReport (not served): a report total (kind, expression, the data band that evaluates it).
namespace FastReport.Data
{
    public enum TotalType { Sum, Min, Max, Avg, Count, CountDistinct }

    public class Total : Base
    {
        public TotalType TotalType { get; set; }
        public string Expression { get; set; } = "";
        public DataBand? Evaluator { get; set; }
        public BandBase? PrintOn { get; set; }
        public bool ResetAfterPrint { get; set; } = true;
    }

    public class TotalCollection : List<Total>
    {
        public Total? FindByName(string nombre) => this.FirstOrDefault(t => t.Name == nombre);
    }
}
