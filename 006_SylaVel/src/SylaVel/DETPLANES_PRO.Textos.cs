namespace SylaVel
{
    /// <summary>
    /// Textos ocultos (nombres de tabla y columna, títulos, tipos, valores por defecto), que leen: SylaVel/DETPLANES_PRO.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que esta tabla no arma sus columnas
    /// hasta que se carguen.
    /// </summary>
    public partial class DETPLANES_PRO
    {
        public static readonly string CCANIFA_;
        public static readonly string CCANPLA_;
        public static readonly string CESEXTE_;
        public static readonly string CNUMERO_;
        public static readonly string CNUMINT_;
        public static readonly string CNUMPED_;
        public static readonly string CNUMPLA_;
        public static readonly string CNUMPRO_;
        public static readonly string CPROVEE_;
        public static readonly string HNUMPED;
        public static readonly string HNUMPLA;
        public static readonly string HNUMPRO;
        public static readonly string SDouble;
        public static readonly string SInt16;
        public static readonly string SInt32;
        public static readonly string TDETPLANES_PRO;
        public static readonly string __CANIFA;
        public static readonly string __CANPLA;
        public static readonly string __ESEXTE;
        public static readonly string __NUMINT;
        public static readonly string __NUMPED;
        public static readonly string __NUMPLA;
        public static readonly string __NUMPRO;
        public static readonly string __PROVEE;
    }
}
