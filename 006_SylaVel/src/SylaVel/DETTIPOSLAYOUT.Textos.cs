namespace SylaVel
{
    /// <summary>
    /// Textos ocultos (nombres de tabla y columna, títulos, tipos, valores por defecto), que leen: SylaVel/DETTIPOSLAYOUT.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que esta tabla no arma sus columnas
    /// hasta que se carguen.
    /// </summary>
    public partial class DETTIPOSLAYOUT
    {
        public static readonly string CCONTRO_;
        public static readonly string CFIELD_;
        public static readonly string CLABEL_;
        public static readonly string CNUMERO_;
        public static readonly string CNUMINT_;
        public static readonly string CTIPLAY_;
        public static readonly string FN;
        public static readonly string HTIPLAY;
        public static readonly string SInt16;
        public static readonly string SInt32;
        public static readonly string SString;
        public static readonly string TDETTIPOSLAYOUT;
        public static readonly string __CONTRO;
        public static readonly string __FIELD;
        public static readonly string __LABEL;
        public static readonly string __NUMINT;
        public static readonly string __TIPLAY;
    }
}
