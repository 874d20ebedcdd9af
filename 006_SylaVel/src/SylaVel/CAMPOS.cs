/*
 * Supplies one shared Campo object for each column, and each one exposes a column name, a type
 * name and a title as read-only properties. All the fields are static readonly, so each object is
 * built once, the first time any member of CAMPOS is touched. Every reader then gets the same
 * instance. The class builds no table itself; it only hands out these descriptors by field.
 */
namespace SylaVel
{
    /// <summary>
    /// Textos ocultos (nombre, tipo y título de cada columna), que leen: SylaVel/DataSimu.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que estas tablas no arman sus columnas
    /// hasta que se carguen.
    /// </summary>
    public static class CAMPOS
    {
        /// <summary>Nombre, tipo y título de una columna.</summary>
        public sealed class Campo
        {
            /// <summary>
            /// Get-only auto-properties with no setter, so nothing outside construction can change
            /// them and a Campo cannot be altered once it exists.
            /// </summary>
            public string Name { get; }
            public string TypeName { get; }
            public string Caption { get; }
        }

        /// <summary>
        /// Static field initializers run in declaration order, top to bottom, before the first use
        /// of CAMPOS. Readonly stops any field from being pointed at another Campo later, so code
        /// comparing by reference can rely on one instance per field.
        /// </summary>
        public static readonly Campo ACTIVO_ = new Campo();
        public static readonly Campo ANIO_ = new Campo();
        public static readonly Campo ARTICU_ = new Campo();
        public static readonly Campo CABEZA_ = new Campo();
        public static readonly Campo CATCOL_ = new Campo();
        public static readonly Campo CODIGO_ = new Campo();
        public static readonly Campo CODPRO_ = new Campo();
        public static readonly Campo CODSUC_ = new Campo();
        public static readonly Campo DEPCAS_ = new Campo();
        public static readonly Campo DEPOSI_ = new Campo();
        public static readonly Campo DISTAN_ = new Campo();
        public static readonly Campo ESTADO_ = new Campo();
        public static readonly Campo ESVIRT_ = new Campo();
        public static readonly Campo FAENA_ = new Campo();
        public static readonly Campo FECCAR_ = new Campo();
        public static readonly Campo FECCIE_ = new Campo();
        public static readonly Campo FECDES_ = new Campo();
        public static readonly Campo FECHAS_ = new Campo();
        public static readonly Campo FECHA_ = new Campo();
        public static readonly Campo KGVIVO_ = new Campo();
        public static readonly Campo MARCA_ = new Campo();
        public static readonly Campo MEDPRO_ = new Campo();
        public static readonly Campo MERC1_ = new Campo();
        public static readonly Campo MERCUA_ = new Campo();
        public static readonly Campo MERPRO_ = new Campo();
        public static readonly Campo MODCOM_ = new Campo();
        public static readonly Campo NOMBRE_ = new Campo();
        public static readonly Campo NUMERO_ = new Campo();
        public static readonly Campo OBSERV_ = new Campo();
        public static readonly Campo ORDCAS_ = new Campo();
        /// <summary>
        /// PARJSON_ and RESJSON_ further down are Campo objects like every other field here; the
        /// class handles them no differently.
        /// </summary>
        public static readonly Campo PARJSON_ = new Campo();
        public static readonly Campo PEDIDO_ = new Campo();
        public static readonly Campo PESPRO_ = new Campo();
        public static readonly Campo PREKG_ = new Campo();
        public static readonly Campo PREKM_ = new Campo();
        public static readonly Campo PRODUC_ = new Campo();
        public static readonly Campo RESJSON_ = new Campo();
        public static readonly Campo SALDO_ = new Campo();
        public static readonly Campo SEMANA_ = new Campo();
        public static readonly Campo SERIE_ = new Campo();
        public static readonly Campo STKREM_ = new Campo();
        public static readonly Campo TABFAE_ = new Campo();
        public static readonly Campo TABLPARE_ = new Campo();
        /// <summary>
        /// TABNAME is the only field here without the trailing underscore, so any reference to it
        /// must use that exact spelling.
        /// </summary>
        public static readonly Campo TABNAME = new Campo();
        public static readonly Campo TABPRIM_ = new Campo();
        public static readonly Campo TABPROD_ = new Campo();
        public static readonly Campo TABSET_ = new Campo();
        public static readonly Campo TIPCOB_ = new Campo();
        public static readonly Campo TIPDES_ = new Campo();
        public static readonly Campo TOTDIS_ = new Campo();
        public static readonly Campo TRACAR_ = new Campo();
        public static readonly Campo TROPA_ = new Campo();
        public static readonly Campo USUCAR_ = new Campo();
        public static readonly Campo USUCIE_ = new Campo();
        /// <summary>
        /// ZONA_ is the last descriptor; a new one added anywhere in the list is initialized in the
        /// same single pass.
        /// </summary>
        public static readonly Campo ZONA_ = new Campo();
    }
}
