namespace SylaVel
{
    /// <summary>
    /// Textos ocultos (nombres de tabla y columna, títulos, tipos, valores por defecto), que leen: SylaVel/DETREPUESTOSOR.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que esta tabla no arma sus columnas
    /// hasta que se carguen.
    /// </summary>
    public partial class DETREPUESTOSOR
    {
        public static readonly string CARTICU_;
        public static readonly string CCANTID_;
        public static readonly string CCODIGO_;
        public static readonly string CNOMART_;
        public static readonly string CNUMERO_;
        public static readonly string CORDREP_;
        public static readonly string CPRECIO_;
        public static readonly string FN;
        public static readonly string HOJA_ARTICULOS;
        public static readonly string HORDREP;
        public static readonly string SDouble;
        public static readonly string SInt32;
        public static readonly string SString;
        public static readonly string TDETREPUESTOSOR;
        public static readonly string __ARTICU;
        public static readonly string __CANTID;
        public static readonly string __NOMART;
        public static readonly string __NUMERO;
        public static readonly string __ORDREP;
        public static readonly string __PRECIO;
    }
}
