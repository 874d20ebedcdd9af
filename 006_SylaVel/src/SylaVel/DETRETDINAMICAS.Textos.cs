namespace SylaVel
{
    /// <summary>
    /// Textos ocultos (nombres de tabla y columna, títulos, tipos, valores por defecto), que leen: SylaVel/DETRETDINAMICAS.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que esta tabla no arma sus columnas
    /// hasta que se carguen.
    /// </summary>
    public partial class DETRETDINAMICAS
    {
        public static readonly string CCODIGO_;
        public static readonly string CCOMPRO_;
        public static readonly string CFORMUL_;
        public static readonly string CIMPRIM_;
        public static readonly string CNUMERO_;
        public static readonly string CORDEN_;
        public static readonly string CTIPO_;
        public static readonly string ESTA_COMPROBANTES;
        public static readonly string ESTA_FORMULAS;
        public static readonly string FN;
        public static readonly string Format;
        public static readonly string HNOMBRE;
        public static readonly string JBASERET_ID_RET_D;
        public static readonly string SInt16;
        public static readonly string SInt32;
        public static readonly string SString;
        public static readonly string TDETRETDINAMICAS;
        public static readonly string __CODIGO;
        public static readonly string __COMPRO;
        public static readonly string __FORMUL;
        public static readonly string __IMPRIM;
        public static readonly string __NUMERO;
        public static readonly string __ORDEN;
        public static readonly string __TIPO;
    }
}
