// Stand-in for FastReport (not served): a report's dictionary (data sources, totals, parameters).
namespace FastReport.Data
{
    public class Dictionary
    {
        public List<DataSourceBase> DataSources { get; } = new();
        public TotalCollection Totals { get; } = new();
        public ParameterCollection Parameters { get; } = new();

        /// <summary>The source of that alias (or name), letter case aside; null when none.</summary>
        public DataSourceBase? FindDataSource(string nombre) =>
            DataSources.FirstOrDefault(d => string.Equals(d.Alias, nombre, StringComparison.OrdinalIgnoreCase))
            ?? DataSources.FirstOrDefault(d => string.Equals(d.Name, nombre, StringComparison.OrdinalIgnoreCase));

        public void Clear()
        {
            DataSources.Clear();
            Totals.Clear();
            Parameters.Clear();
        }
    }
}
