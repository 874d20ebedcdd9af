/*
 * Shared string values, each read by name from other code as Varios.NAME. The class is static, so
 * it cannot be instantiated or inherited, and every reader in the process shares the same single
 * copy of each value. The fields are readonly, so code outside this class cannot assign them.
 * Because they are static readonly rather than const, readers fetch the value at run time instead
 * of having it copied into their own assembly at build time. A new value therefore reaches every
 * reader without rebuilding them.
 */
namespace SylaVel
{
    /// <summary>
    /// Textos ocultos (nombres de columnas), que leen: 004_BEComprobantes/src/BE_Comprobantes/BEComproCon.Validaciones.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class Varios
    {
        /// <summary>
        /// Fields are kept in alphabetical order by name, and each one is independent: none is
        /// built from another. Place a new name in order so a search by name stays simple.
        /// </summary>
        public static readonly string AND_CAJAPRECON;
        public static readonly string AND_CHEKTER;
        public static readonly string BANCOC;
        public static readonly string BCOCODA;
        public static readonly string CAJAA;
        public static readonly string CANEXCLPEDIDO;
        public static readonly string CASART;
        public static readonly string CHEQUE2;
        public static readonly string CHEQUE3;
        /// <summary>
        /// CL is a field of its own, apart from the CL_ prefixed names that follow. Sharing a
        /// prefix does not link their values. Changing one CL_ entry leaves CL and the others as
        /// they were.
        /// </summary>
        public static readonly string CL;
        public static readonly string CL_CAJAPRECONCI;
        public static readonly string CL_CAJATERCEROS;
        public static readonly string CL_CODIGO;
        public static readonly string CL_COMPROVALIDS;
        public static readonly string CL_EGRESO;
        public static readonly string CL_IMPDESTINO;
        public static readonly string CL_IMPUEST;
        public static readonly string CL_MAXIMABON;
        public static readonly string CL_OPERATORIA;
        public static readonly string CL_RANBLOQVTA;
        public static readonly string CODIGO;
        public static readonly string CODIGOA;
        public static readonly string COD_P;
        public static readonly string COMPROB_NO_NUM;
        public static readonly string COMPROR;
        public static readonly string CONTROLSNS;
        public static readonly string CONTROLSTOCK;
        public static readonly string CUENTA;
        public static readonly string CUENTAC;
        public static readonly string CUENTAT;
        public static readonly string CUENTA_DEUDORAS;
        public static readonly string DATOEXAD2;
        public static readonly string DESART;
        public static readonly string DIAS;
        public static readonly string DOC;
        public static readonly string ERRORX;
        public static readonly string ESTADO;
        /// <summary>
        /// The EXC prefixed names run from here to EXCT as a block. Each holds its own text, and
        /// readers pick one by exact name.
        /// </summary>
        public static readonly string EXCAFIARGT;
        public static readonly string EXCAFITK3;
        public static readonly string EXCARTIMIMPORTE;
        public static readonly string EXCARTIMP;
        public static readonly string EXCARTIMPORTNULO;
        public static readonly string EXCARTNOVIG;
        public static readonly string EXCCAJANULA;
        public static readonly string EXCCHE3;
        public static readonly string EXCCHEC;
        public static readonly string EXCCHEDUP;
        public static readonly string EXCCONTADO;
        public static readonly string EXCCUEN;
        public static readonly string EXCEXCLINIGU;
        public static readonly string EXCFALTACAI;
        public static readonly string EXCFECHAMAY;
        public static readonly string EXCFECHAMEN;
        public static readonly string EXCMONTO;
        public static readonly string EXCPUNVTA;
        public static readonly string EXCRANGOBOLI;
        public static readonly string EXCT;
        public static readonly string FEC;
        public static readonly string FECHAOBS;
        public static readonly string GEN_FECHA;
        public static readonly string GLO_CANAL_VEN;
        public static readonly string HASTACH;
        public static readonly string IMPNETU;
        public static readonly string IMPORT;
        public static readonly string LISTAA;
        public static readonly string MAX;
        public static readonly string MENOS;
        public static readonly string MIN;
        public static readonly string NCTACTE;
        public static readonly string NROCAJA;
        public static readonly string NRODOCA;
        public static readonly string NROSERIE2;
        public static readonly string NUER1;
        public static readonly string NUER5;
        public static readonly string NUMEROMOVIMIENTO;
        public static readonly string NUMINT;
        public static readonly string PRBON;
        /// <summary>
        /// The QRY_ and SQL_ names hold plain strings like the rest. Any text a reader builds from
        /// them uses whatever value the field has when it is read.
        /// </summary>
        public static readonly string QRY_GETSALDOCTA;
        public static readonly string QRY_SALDOCTACASI;
        public static readonly string RENGLON;
        public static readonly string RET;
        public static readonly string RETNAME;
        public static readonly string SQL_CHEQ;
        public static readonly string SQL_SUM_IMPORTE;
        /// <summary>
        /// TEXTO_BLANCO and TEXTO_GEN are two separate fields. One is not a variant of the other.
        /// </summary>
        public static readonly string TEXTO_BLANCO;
        public static readonly string TEXTO_GEN;
        public static readonly string UNIT1IMP;
        public static readonly string UNIVTA;
        public static readonly string VALID_CTACTERR;
        public static readonly string VALID_TITERR;
    }
}
