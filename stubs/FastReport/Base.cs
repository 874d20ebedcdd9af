// Stand-in for FastReport (not served): the base of every report object (name, parent, children, unique names).
using System.Collections;
using System.ComponentModel;

namespace FastReport
{
    public class Base : Component
    {
        private Base? parent;

        public string Name { get; set; } = "";

        /// <summary>Setting the parent moves the object into the parent's children (a band into its page slot, an object into its band).</summary>
        public Base? Parent
        {
            get => parent;
            set
            {
                if (parent == value) return;
                parent?.QuitarHijo(this);
                parent = value;
                parent?.AgregarHijo(this);
            }
        }

        protected virtual string BaseName => GetType().Name.EndsWith("Object") ? GetType().Name[..^"Object".Length] : GetType().Name;

        public Report? Report
        {
            get
            {
                for (Base? b = this; b != null; b = b.parent)
                    if (b is Report r) return r;
                return null;
            }
        }

        /// <summary>The direct children, in report order.</summary>
        public virtual ObjectCollection ChildObjects => new ObjectCollection();

        /// <summary>Every object below this one, depth first.</summary>
        public ObjectCollection AllObjects
        {
            get
            {
                var todos = new ObjectCollection();
                void Juntar(Base b)
                {
                    foreach (Base hijo in b.ChildObjects)
                    {
                        todos.Add(hijo);
                        Juntar(hijo);
                    }
                }
                Juntar(this);
                return todos;
            }
        }

        /// <summary>Like FastReport: an object not yet in a report keeps its name; in a report it gets BaseName plus the first free number.</summary>
        public void CreateUniqueName()
        {
            Report? report = Report;
            if (report == null) return;
            var usados = new HashSet<string>(report.AllObjects.Cast<Base>().Select(o => o.Name), StringComparer.OrdinalIgnoreCase);
            int n = 1;
            while (usados.Contains(BaseName + n)) n++;
            Name = BaseName + n;
        }

        internal void FijarPadre(Base? nuevo) => parent = nuevo;

        protected internal virtual void AgregarHijo(Base hijo) { }

        protected internal virtual void QuitarHijo(Base hijo) { }
    }

    public class ObjectCollection : IEnumerable
    {
        private readonly List<Base> lista = new();

        public int Count => lista.Count;

        public Base this[int index] => lista[index];

        public void Add(Base objeto) => lista.Add(objeto);

        public bool Contains(Base objeto) => lista.Contains(objeto);

        public IEnumerator GetEnumerator() => lista.GetEnumerator();
    }
}
