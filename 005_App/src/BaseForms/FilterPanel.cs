using System.Collections.Generic;

namespace BaseForms
{
    /// <summary>
    /// Los filtros de un listado: sus datos (Items), el valor de cada filtro por nombre (Filtros) y los
    /// filtros aplicados como título y valor a mostrar (FiltrosAplicados).
    /// </summary>
    public class FilterPanel
    {
        public DataItems Items { get; set; } = new DataItems();

        public Dictionary<string, object> Filtros { get; set; } = new Dictionary<string, object>();

        public Dictionary<string, string> FiltrosAplicados { get; set; } = new Dictionary<string, string>();
    }
}
