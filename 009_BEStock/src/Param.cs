namespace BE_Stock
{
    /// <summary>
    /// Textos ocultos (claves de filtro y fragmentos SQL de las consultas de articulos), que leen: 009_BEStock/src/BEStock.10.cs, 009_BEStock/src/BEStock.2.cs, 009_BEStock/src/BEStock.3.cs, 009_BEStock/src/BEStock.4.cs, 009_BEStock/src/BEStock.5.cs, 009_BEStock/src/BEStock.6.cs, 009_BEStock/src/BEStock.7.cs, 009_BEStock/src/BEStock.8.cs, 009_BEStock/src/BEStock.9.cs, 009_BEStock/src/BEStock.Metodos.cs, 009_BEStock/src/BEStock.cs, 009_BEStock/src/TipoValor.cs, 009_BEStock/src/Variables.cs.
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
