// Stand-in for FastReport (not served): the chart settings of its chart object (areas, axes, legends, series), values as in FastReport.DataVisualization.
using System.Drawing;

namespace FastReport.DataVisualization.Charting
{
    public enum SeriesChartType
    {
        Column = 10,
        Pie = 17
    }

    public enum Docking
    {
        Top = 0,
        Right = 1,
        Bottom = 2,
        Left = 3
    }

    public class Chart
    {
        public List<ChartArea> ChartAreas { get; } = new();
        public List<Legend> Legends { get; } = new();
        public List<Series> Series { get; } = new();
    }

    public class ChartArea
    {
        public ChartArea() { }

        public ChartArea(string name) => Name = name;

        public string Name { get; set; } = "";
        public Axis AxisX => Axes[0];
        public Axis AxisY => Axes[1];
        public Axis[] Axes { get; } = { new Axis(), new Axis(), new Axis(), new Axis() };
        public ChartArea3DStyle Area3DStyle { get; } = new ChartArea3DStyle();
    }

    public class Axis
    {
        public LabelStyle LabelStyle { get; set; } = new LabelStyle();
        public double Interval { get; set; }
        public string Title { get; set; } = "";
        public Font? TitleFont { get; set; }
    }

    public class LabelStyle
    {
        public Font? Font { get; set; }
        public int Angle { get; set; }
    }

    public class ChartArea3DStyle
    {
        public bool Enable3D { get; set; }
    }

    public class Legend
    {
        public Legend() { }

        public Legend(string name) => Name = name;

        public string Name { get; set; } = "";
        public string Title { get; set; } = "";
        /// <summary>
        /// A new legend docks Top here, the enum's zero value, whereas the charting library docks a
        /// new legend Right.
        /// </summary>
        public Docking Docking { get; set; }
        public Font? Font { get; set; }
    }

    public class Series
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Left unset, this is 0, which this stub's enum does not name; the library starts a new
        /// series as Column.
        /// </summary>
        public SeriesChartType ChartType { get; set; }
        public string ChartArea { get; set; } = "";
        public string Legend { get; set; } = "";
        public Font? Font { get; set; }
        public int LabelAngle { get; set; }
    }
}
