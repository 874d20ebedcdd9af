// Stand-in for FastReport (not served): a collection of report objects that makes its owner their parent.
using System.Collections.ObjectModel;

namespace FastReport
{
    public class FRCollection<T> : Collection<T> where T : Base
    {
        private readonly Base? owner;

        public FRCollection(Base? owner) => this.owner = owner;

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            if (owner != null && item.Parent != owner)
            {
                item.Parent?.QuitarHijo(item);
                item.FijarPadre(owner);
            }
        }

        protected override void RemoveItem(int index)
        {
            T item = this[index];
            base.RemoveItem(index);
            if (owner != null && item.Parent == owner) item.FijarPadre(null);
        }

        protected override void ClearItems()
        {
            foreach (T item in this)
                if (owner != null && item.Parent == owner) item.FijarPadre(null);
            base.ClearItems();
        }
    }
}
