// Stand-in for FastReport (not served): the bands of a page (title, page header/footer, data with its
// header/footer, group header/footer, summary) and the objects each holds.
using FastReport.Data;

namespace FastReport
{
    public enum SortOrder { None, Ascending, Descending }

    public class BandBase : BreakableComponent
    {
        public BandBase() => Objects = new ReportComponentCollection(this);

        public ReportComponentCollection Objects { get; }
        public bool StartNewPage { get; set; }
        public bool PrintOnBottom { get; set; }

        /// <summary>Makes this band the child's parent (a data band nests under a group header, a header under its data band).</summary>
        public void AddChild(Base child) => child.Parent = this;

        public override ObjectCollection ChildObjects
        {
            get
            {
                var hijos = new ObjectCollection();
                foreach (Base o in Objects) hijos.Add(o);
                return hijos;
            }
        }

        protected internal override void AgregarHijo(Base hijo)
        {
            if (hijo is ReportComponentBase c && !Objects.Contains(c)) Objects.Add(c);
        }

        protected internal override void QuitarHijo(Base hijo)
        {
            if (hijo is ReportComponentBase c) Objects.Remove(c);
        }

        /// <summary>Puts a band in a slot of its owner (page, data or group band), taking it out of the old owner.</summary>
        protected static T? Poner<T>(Base duenio, T? anterior, T? nueva) where T : BandBase
        {
            if (anterior != null && anterior != nueva) anterior.FijarPadre(null);
            if (nueva != null && nueva.Parent != duenio)
            {
                nueva.Parent?.QuitarHijo(nueva);
                nueva.FijarPadre(duenio);
            }
            return nueva;
        }
    }

    public class ReportComponentCollection : FRCollection<ReportComponentBase>
    {
        public ReportComponentCollection(Base? owner) : base(owner) { }
    }

    public class BandCollection : FRCollection<BandBase>
    {
        public BandCollection(Base? owner) : base(owner) { }
    }

    public class Sort
    {
        public string Expression { get; set; } = "";
        public bool Descending { get; set; }
    }

    public class SortCollection : List<Sort>
    {
    }

    public class HeaderFooterBandBase : BandBase
    {
        public bool RepeatOnEveryPage { get; set; }
        public bool KeepWithData { get; set; }
    }

    public class ReportTitleBand : BandBase { }

    public class PageHeaderBand : BandBase { }

    public class PageFooterBand : BandBase { }

    public class ReportSummaryBand : BandBase { }

    public class ColumnHeaderBand : BandBase { }

    public class ColumnFooterBand : BandBase { }

    public class ChildBand : BandBase { }

    public class DataHeaderBand : HeaderFooterBandBase { }

    public class DataFooterBand : HeaderFooterBandBase { }

    public class GroupFooterBand : HeaderFooterBandBase { }

    public class DataBand : BandBase
    {
        private DataHeaderBand? header;
        private DataFooterBand? footer;

        protected override string BaseName => "Data";

        public DataSourceBase? DataSource { get; set; }
        /// <summary>
        /// Filter and Sort are only stored, since nothing prepares rows here; FastReport filters
        /// and sorts this band's rows when it prepares the report.
        /// </summary>
        public string Filter { get; set; } = "";
        public SortCollection Sort { get; } = new();

        public DataHeaderBand? Header { get => header; set => header = Poner(this, header, value); }

        public DataFooterBand? Footer { get => footer; set => footer = Poner(this, footer, value); }

        public override ObjectCollection ChildObjects
        {
            get
            {
                var hijos = new ObjectCollection();
                if (header != null) hijos.Add(header);
                foreach (Base o in base.ChildObjects) hijos.Add(o);
                if (footer != null) hijos.Add(footer);
                return hijos;
            }
        }

        protected internal override void AgregarHijo(Base hijo)
        {
            switch (hijo)
            {
                case DataHeaderBand h: Header = h; break;
                case DataFooterBand f: Footer = f; break;
                default: base.AgregarHijo(hijo); break;
            }
        }

        protected internal override void QuitarHijo(Base hijo)
        {
            if (hijo == header) header = null;
            else if (hijo == footer) footer = null;
            else base.QuitarHijo(hijo);
        }
    }

    public class GroupHeaderBand : HeaderFooterBandBase
    {
        private DataBand? data;
        private GroupFooterBand? groupFooter;

        protected override string BaseName => "GroupHeader";

        /// <summary>
        /// Condition and SortOrder are only stored, since no rows are prepared; FastReport sorts
        /// the rows by the condition and starts a new group each time its value changes.
        /// </summary>
        public string Condition { get; set; } = "";
        public SortOrder SortOrder { get; set; } = SortOrder.Ascending;

        public DataBand? Data { get => data; set => data = Poner(this, data, value); }

        public GroupFooterBand? GroupFooter { get => groupFooter; set => groupFooter = Poner(this, groupFooter, value); }

        public override ObjectCollection ChildObjects
        {
            get
            {
                var hijos = new ObjectCollection();
                foreach (Base o in base.ChildObjects) hijos.Add(o);
                if (data != null) hijos.Add(data);
                if (groupFooter != null) hijos.Add(groupFooter);
                return hijos;
            }
        }

        protected internal override void AgregarHijo(Base hijo)
        {
            switch (hijo)
            {
                case DataBand d: Data = d; break;
                case GroupFooterBand f: GroupFooter = f; break;
                default: base.AgregarHijo(hijo); break;
            }
        }

        protected internal override void QuitarHijo(Base hijo)
        {
            if (hijo == data) data = null;
            else if (hijo == groupFooter) groupFooter = null;
            else base.QuitarHijo(hijo);
        }
    }
}
