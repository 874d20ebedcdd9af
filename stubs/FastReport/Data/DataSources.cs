// Stand-in for FastReport (not served): the data sources a report registers (a DataTable or DataView under an alias).
using System.Data;

namespace FastReport.Data
{
    public class DataComponentBase : Base
    {
        public string Alias { get; set; } = "";
        public string ReferenceName { get; set; } = "";
        public bool Enabled { get; set; }
    }

    public class DataSourceBase : DataComponentBase
    {
        public ColumnCollection Columns { get; } = new();
    }

    public class Column : DataComponentBase
    {
        public Type DataType { get; set; } = typeof(object);
        public string Expression { get; set; } = "";
    }

    public class ColumnCollection : List<Column>
    {
    }

    public class TableDataSource : DataSourceBase
    {
        public DataTable? Table { get; set; }
        public DataView? View { get; set; }
    }
}
