namespace Comunes.Models.Stock
{
    /// <summary>
    /// Filtros de la consulta de articulos por lista de precios (BEStock.ConsultarArticulosListaPrecios): el
    /// nombre de cada propiedad es la clave del filtro en el diccionario y el del parametro de la consulta.
    /// </summary>
    public class ConsultarArticulosListaPrecio
    {
        public short VariableNUMERO { get; set; }
        public short VariableLISTAPRECIOS { get; set; }
        /// <summary>Codigos de barra separados por '+'.</summary>
        public string TipoBusqueda { get; set; }
        /// <summary>Descripciones separadas por '+'.</summary>
        public string TipoBusquedaDesc { get; set; }
        /// <summary>Con true, los codigos y descripciones se buscan en cualquier parte del texto.</summary>
        public bool Serv { get; set; }
        public string VariableCodArt { get; set; }
        public string VariableDESCRI { get; set; }
        public string AplicacionXArticulo { get; set; }
        public int Rubro { get; set; }
        public int SubRubro { get; set; }
        public int TipArt { get; set; }
    }
}
