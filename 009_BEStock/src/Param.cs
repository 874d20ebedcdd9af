namespace BE_Stock
{
    /// <summary>
    /// Textos ocultos (claves de filtro y fragmentos SQL de las consultas de articulos), que leen: 009_BEStock/src/BEStock.Pedidos.cs, 009_BEStock/src/BEStock.EdicionArticulos.cs, 009_BEStock/src/BEStock.ConsultaArticulos.cs, 009_BEStock/src/BEStock.DatosArticulo.cs, 009_BEStock/src/BEStock.Picking.cs, 009_BEStock/src/BEStock.Elementos.cs, 009_BEStock/src/BEStock.MovimientosRepartos.cs, 009_BEStock/src/BEStock.Precios.cs, 009_BEStock/src/BEStock.ListasPrecios.cs, 009_BEStock/src/BEStock.Metodos.cs, 009_BEStock/src/BEStock.cs, 009_BEStock/src/TipoValor.cs, 009_BEStock/src/Variables.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class Param
    {
        public static readonly string Codigo;
        public static readonly string Descripcion;
        public static readonly string Familia;
        public static readonly string activo;
        public static readonly string anulado;
        public static readonly string at1;
        public static readonly string autogen;
        public static readonly string codfam;
        public static readonly string codmarca;
        public static readonly string codpropg;
        public static readonly string codpropx;
        public static readonly string codpropz;
        public static readonly string deccasi;
        public static readonly string decclie;
        public static readonly string decoff;
        public static readonly string idnromarca;
        public static readonly string idnromodelo;
        public static readonly string marca;
        public static readonly string modelo;
        public static readonly string numcli;
        public static readonly string orden;
        public static readonly string paramgenuino;
        public static readonly string paramrefoe;
        public static readonly string take;
        public static readonly string tdesc;
        public static readonly string tecdoc;
        public static readonly string tprod;
    }
}
