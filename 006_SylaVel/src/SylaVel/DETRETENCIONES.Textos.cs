/*
 * Declares the text fields that the DETRETENCIONES table class reads for its table name, column
 * names and column types. No field has an initializer, so each holds null until something assigns
 * it.
 */
namespace SylaVel
{
    /// <summary>
    /// Textos ocultos (nombres de tabla y columna, títulos, tipos, valores por defecto), que leen: SylaVel/DETRETENCIONES.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que esta tabla no arma sus columnas
    /// hasta que se carguen.
    /// </summary>
    public partial class DETRETENCIONES
    {
        /// <summary>
        /// The C-prefixed names ending in an underscore, from CASIENT_ to CTOTAL_, are fifteen
        /// fields. Any code that reads them before they are assigned gets null from each one.
        /// </summary>
        public static readonly string CASIENT_;
        public static readonly string CCERCOD_;
        public static readonly string CCERDET_;
        public static readonly string CCEREST_;
        public static readonly string CCERFEC_;
        public static readonly string CCERTIF_;
        public static readonly string CCODIGO_;
        public static readonly string CCOMPRO_;
        public static readonly string CDESCRI_;
        public static readonly string CFECHA_;
        public static readonly string CNUMERO_;
        public static readonly string CNUMINT_;
        public static readonly string COBSERV_;
        public static readonly string CREGLON_;
        public static readonly string CTOTAL_;
        public static readonly string ESTA_COMPROBANTES;
        public static readonly string FBASERET_ID_RET;
        public static readonly string FN;
        public static readonly string Format;
        public static readonly string HASIENTOS;
        /// <summary>
        /// SDateTime, SDouble, SInt16, SInt32 and SString form their own group of five. Like every
        /// field here they are static, so one assignment serves all instances of the class.
        /// </summary>
        public static readonly string SDateTime;
        public static readonly string SDouble;
        public static readonly string SInt16;
        public static readonly string SInt32;
        public static readonly string SString;
        public static readonly string TDETRETENCIONES;
        /// <summary>
        /// The fourteen __-prefixed fields pair by suffix with the C-prefixed ones. CCODIGO_ is the
        /// one C-prefixed field with no __ partner in this class.
        /// </summary>
        public static readonly string __ASIENT;
        public static readonly string __CERCOD;
        public static readonly string __CERDET;
        public static readonly string __CEREST;
        public static readonly string __CERFEC;
        public static readonly string __CERTIF;
        public static readonly string __COMPRO;
        public static readonly string __DESCRI;
        public static readonly string __FECHA;
        public static readonly string __NUMERO;
        public static readonly string __NUMINT;
        public static readonly string __OBSERV;
        public static readonly string __REGLON;
        public static readonly string __TOTAL;
    }
}
