/*
 * A menu tree node. Hijos holds child items of the same type, Nodo holds optional entry details,
 * and every reference property may be null.
 */
using System.Collections.Generic;

namespace Comunes.Models.Menu
{
    public class MenuItem
    {
        public string? Codigo { get; set; }
        public string? Texto { get; set; }
        public bool EsNodo { get; set; }
        public Nodo? Nodo { get; set; }
        public string? Href { get; set; }
        public List<MenuItem>? Hijos { get; set; }
    }
}
