/*
 * Declares column-name strings that the voucher totals code reads by name, as static readonly
 * fields of a static class that cannot be instantiated. No initializer or static constructor
 * assigns them, so each field keeps its default null for the whole run, and readonly prevents any
 * code outside this class from assigning one later. A caller that concatenates a field adds no
 * characters. A caller that invokes an instance member on one throws NullReferenceException.
 */
namespace BE_Comprobantes
{
    /// <summary>
    /// Textos ocultos (nombres de columnas), que leen: 004_BEComprobantes/src/BE_Comprobantes/BEComproCon.Totales.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class Cons
    {
        /// <summary>
        /// The fields are in ordinal, case-sensitive order with uppercase before lowercase, which
        /// is why ComSig follows COSTO and No follows NOGRIVNR; keep that order when adding a
        /// field.
        /// </summary>
        public static readonly string ASI;
        public static readonly string BAN;
        public static readonly string BANCOD;
        public static readonly string BP_CLOSED;
        public static readonly string CANBUL;
        public static readonly string CANCON;
        public static readonly string CANTCAJA;
        public static readonly string CANTID;
        public static readonly string CANTIDAD;
        public static readonly string CHEACT;
        public static readonly string CHEASICUO;
        public static readonly string CHECOD;
        public static readonly string CHEHTA;
        public static readonly string CHENUM;
        public static readonly string CHEORI;
        public static readonly string CHEREF;
        public static readonly string CHETER;
        public static readonly string CODBUS;
        public static readonly string CODIGO;
        public static readonly string COMFEC;
        public static readonly string COMNOMBRE;
        public static readonly string CONCOD;
        public static readonly string CONTIP;
        public static readonly string COSTO;
        /// <summary>
        /// C# names are case-sensitive, so ComSig, RetCod and RetTot must be referenced with
        /// exactly this casing.
        /// </summary>
        public static readonly string ComSig;
        public static readonly string DEBE;
        public static readonly string DEBEDIFCUENTA;
        public static readonly string DIFPOR;
        public static readonly string FECRET;
        public static readonly string FILTROCODBUS;
        public static readonly string FORCOD;
        public static readonly string HABER;
        public static readonly string IG;
        public static readonly string IM;
        public static readonly string IMCOD;
        public static readonly string IMPINTINP;
        public static readonly string IMPORT;
        public static readonly string IPROTOT;
        public static readonly string IVA1;
        public static readonly string IVANR;
        public static readonly string KILOS;
        public static readonly string LPRCOD;
        public static readonly string LUGCOD;
        public static readonly string MONCOD;
        public static readonly string MONCUO;
        public static readonly string MONIMPORT;
        public static readonly string MONTASA;
        public static readonly string NETO1;
        public static readonly string NOGRAVADO;
        public static readonly string NOGRIVNR;
        public static readonly string No;
        public static readonly string OPEN_BRACKET;
        public static readonly string PERTOT;
        public static readonly string PRECIO;
        public static readonly string RETGAN;
        public static readonly string RETIVA;
        public static readonly string RetCod;
        public static readonly string RetTot;
        public static readonly string SIGNO;
        public static readonly string TIPPROD;
        public static readonly string TOTMONORI;
        /// <summary>
        /// Because these are static readonly fields and not const, they cannot be used in switch
        /// case labels, attribute arguments or any other constant expression.
        /// </summary>
        public static readonly string VAL1;
    }
}
