// Stand-in for FastReport (not served): the chart object (its chart settings, data source and series); no chart is drawn.
using FastReport.Data;
using FastReport.DataVisualization.Charting;

namespace FastReport.MSChart
{
    public class MSChartObject : ReportComponentBase
    {
        protected override string BaseName => "MSChart";

        public Chart Chart { get; } = new Chart();
        public DataSourceBase? DataSource { get; set; }
        public List<MSChartSeries> Series { get; } = new();

        /// <summary>A new series of that kind, added to the chart and to this object.</summary>
        public MSChartSeries AddSeries(SeriesChartType chartType)
        {
            var serie = new MSChartSeries();
            serie.SeriesSettings.ChartType = chartType;
            Chart.Series.Add(serie.SeriesSettings);
            Series.Add(serie);
            return serie;
        }
    }

    public class MSChartSeries : Base
    {
        public Series SeriesSettings { get; } = new Series();
        public string XValue { get; set; } = "";
        public string YValue1 { get; set; } = "";
    }
}
