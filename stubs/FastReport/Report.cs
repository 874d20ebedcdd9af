// Stand-in for FastReport (not served): the report (pages, dictionary, registered data, .frx loading, object
// lookup). There is no engine: Prepare prepares no page and exports throw NotSupportedException.
using System.Collections;
using System.Data;
using FastReport.Data;
using FastReport.Export;

namespace FastReport
{
    public class Report : Base
    {
        public Report() => Pages = new PageCollection(this);

        public PageCollection Pages { get; }

        public Dictionary Dictionary { get; private set; } = new();

        public ParameterCollection Parameters => Dictionary.Parameters;

        public int InitialPageNumber { get; set; } = 1;

        /// <summary>Null until Prepare runs; then empty, as the stand-in prepares no page.</summary>
        public PreparedPages? PreparedPages { get; private set; }

        public override ObjectCollection ChildObjects
        {
            get
            {
                var hijos = new ObjectCollection();
                foreach (PageBase p in Pages) hijos.Add(p);
                return hijos;
            }
        }

        protected internal override void AgregarHijo(Base hijo)
        {
            if (hijo is PageBase p && !Pages.Contains(p)) Pages.Add(p);
        }

        protected internal override void QuitarHijo(Base hijo)
        {
            if (hijo is PageBase p) Pages.Remove(p);
        }

        public void RegisterData(DataSet data)
        {
            foreach (DataTable tabla in data.Tables)
                Registrar(tabla.TableName, tabla, null);
        }

        public void RegisterData(DataTable data, string name) => Registrar(name, data, null);

        public void RegisterData(DataView data, string name) => Registrar(name, data.Table, data);

        /// <summary>A source of the same name (one the loaded layout declared) takes the data; else a new, not yet enabled, source.</summary>
        private void Registrar(string nombre, DataTable? tabla, DataView? vista)
        {
            if (Dictionary.FindDataSource(nombre) is not TableDataSource fuente)
            {
                fuente = new TableDataSource { Name = nombre, Alias = nombre, ReferenceName = "Data." + nombre };
                Dictionary.DataSources.Add(fuente);
            }
            fuente.Table = tabla;
            fuente.View = vista;
        }

        public DataSourceBase? GetDataSource(string alias) => Dictionary.FindDataSource(alias);

        /// <summary>The object of that name anywhere in the report, or null.</summary>
        public Base? FindObject(string name)
        {
            foreach (Base o in AllObjects)
                if (o.Name == name) return o;
            return null;
        }

        /// <summary>Reads a FastReport layout (.frx text); throws when it is not one. Registered data stays registered.</summary>
        public void LoadFromString(string fastre) => FrxLector.Cargar(this, fastre);

        /// <summary>No engine: no page is prepared, so the answer is false and PreparedPages is empty.</summary>
        public bool Prepare()
        {
            PreparedPages = new PreparedPages();
            return false;
        }

        public void Export(ExportBase export, Stream stream) => export.Export(this, stream);

        public void Export(ExportBase export, string fileName) => export.Export(this, fileName);

        /// <summary>Empties pages and dictionary (registered data included), as FastReport does.</summary>
        public void Clear()
        {
            Pages.Clear();
            Dictionary = new Dictionary();
            PreparedPages = null;
            InitialPageNumber = 1;
        }
    }

    public class PageCollection : FRCollection<PageBase>
    {
        public PageCollection(Base owner) : base(owner) { }
    }

    public class PreparedPages
    {
        public int Count => 0;
    }
}
