namespace SylaVel
{
    /// <summary>
    /// Textos ocultos (nombres de tabla y columna, títulos, tipos, valores por defecto), que leen: SylaVel/DETPRORRATEOS.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que esta tabla no arma sus columnas
    /// hasta que se carguen.
    /// </summary>
    public partial class DETPRORRATEOS
    {
        public static readonly string CCENCOS_;
        public static readonly string CCUENTA_;
        public static readonly string CFECDES_;
        public static readonly string CFECHAS_;
        public static readonly string CNUMERO_;
        public static readonly string CNUMINT_;
        public static readonly string CPORCEN_;
        public static readonly string FN;
        public static readonly string HCENCOS;
        public static readonly string HCUENTA;
        public static readonly string SDateTime;
        public static readonly string SDouble;
        public static readonly string SInt16;
        public static readonly string SInt32;
        public static readonly string SString;
        public static readonly string TDETPRORRATEOS;
        public static readonly string __CENCOS;
        public static readonly string __CUENTA;
        public static readonly string __FECDES;
        public static readonly string __FECHAS;
        public static readonly string __NUMINT;
        public static readonly string __PORCEN;
    }
}
