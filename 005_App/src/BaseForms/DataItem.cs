namespace BaseForms
{
    /// <summary>
    /// Un dato de un informe o de un panel de filtros: su columna (Nombre), su título (Etiqueta), su grupo,
    /// el ancho en porcentaje de la hoja, el código de formato y el control que lo muestra, con el valor
    /// elegido. Los buscadores y combos guardan dos valores: el código y su texto.
    /// </summary>
    public class DataItem
    {
        public string Nombre { get; set; }

        public string Etiqueta { get; set; }

        public string Grupo { get; set; }

        public int Ancho { get; set; }

        public string Formato { get; set; }

        public bool Oculto { get; set; }

        /// <summary>La columna lleva subtotal en el informe.</summary>
        public bool SubTotal { get; set; }

        public TiposDeControl TipoControl { get; set; }

        public bool ValBoolean { get; set; }

        public object Valor { get; set; }

        public object Texto { get; set; }

        /// <summary>true: el valor (o código) elegido; false: su texto.</summary>
        public object this[bool valor] => valor ? Valor : Texto;
    }
}
