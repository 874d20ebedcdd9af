/*
 * Shared string values read by name as al.NAME, grouped only by naming pattern: upper-case names,
 * mixed-case twins, SS_ and Ss prefixed names, numbered series and names echoing .NET type names.
 * The class is static, so every reader uses the same single copy of each value. The fields are
 * readonly, so normal code outside this class cannot reassign them. Being static readonly rather
 * than const, they are read at run time instead of being baked into calling assemblies.
 */
namespace SylaVel
{
    /// <summary>
    /// Textos ocultos de las tablas (nombres de tabla y columna, títulos, tipos, valores por defecto), que leen con
    /// el nombre al: EXPORTACIONES.cs, FAE_ART_PARAM.cs, FAE_BOLSAS.cs, FAE_CAJAS.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que estas tablas no arman sus columnas
    /// hasta que se carguen.
    /// </summary>
    public static class al
    {
        /// <summary>
        /// ACTIVO_ and Activo_ differ only in letter case. C# identifiers are case-sensitive, so
        /// they are two distinct fields, and a reader must use the exact spelling. The same holds
        /// for CONCHK_/ConChk_, DESCRI_/Descri_, EDICAM_/EdiCam_ and the other mixed-case pairs
        /// below.
        /// </summary>
        public static readonly string ACTIVO_;
        public static readonly string ARTICU_;
        public static readonly string Activo_;
        public static readonly string CATEGO_;
        public static readonly string CBOLFO_;
        public static readonly string CCINTA_;
        public static readonly string CETIQ_;
        public static readonly string CFONDO_;
        public static readonly string CODFRI_;
        public static readonly string CODIFI_;
        public static readonly string CODIGO_;
        public static readonly string COMBEXP_;
        public static readonly string CONCHK_;
        /// <summary>
        /// CONFIGWEB and CONFIGWEB_ are also two fields: the trailing underscore makes a different
        /// identifier. The same pattern repeats for CRON, JSON_MODEL_POST, JSON_POST_LOGIN,
        /// KEY_HEADER_TOKEN, QUESTPDF, ROWS_PER_PAGE, URL_POST_LOGIN and URL_POST_TABLE.
        /// </summary>
        public static readonly string CONFIGWEB;
        public static readonly string CONFIGWEB_;
        public static readonly string COSTO_;
        public static readonly string CRON;
        public static readonly string CRON_;
        public static readonly string CTAPA_;
        public static readonly string ConChk_;
        public static readonly string DESCRI_;
        public static readonly string DataSource;
        public static readonly string Descri_;
        public static readonly string EDICAM_;
        /// <summary>
        /// EXPORTACIONES, FAE_ART_PARAM, FAE_BOLSAS and FAE_CAJAS carry the same names as the
        /// classes that read from here, but each one is just a string field like the others.
        /// </summary>
        public static readonly string EXPORTACIONES;
        public static readonly string EdiCam_;
        public static readonly string FAE_ART_PARAM;
        public static readonly string FAE_BOLSAS;
        public static readonly string FAE_CAJAS;
        public static readonly string FAMILI_;
        public static readonly string FASTRE_;
        public static readonly string FastRe_;
        public static readonly string ISMODI_;
        public static readonly string IsModi_;
        public static readonly string JSON_MODEL_POST;
        public static readonly string JSON_MODEL_POST_;
        public static readonly string JSON_POST_LOGIN;
        public static readonly string JSON_POST_LOGIN_;
        public static readonly string KEY_HEADER_TOKEN;
        public static readonly string KEY_HEADER_TOKEN_;
        public static readonly string MEDIDA_;
        public static readonly string NOMBRE_;
        public static readonly string NUMERO_;
        public static readonly string Nombre_;
        public static readonly string Numero_;
        public static readonly string ORDEN_;
        public static readonly string Orden_;
        /// <summary>
        /// PARBT1_ to PARBT3_, POSSQL1_ to POSSQL3_, PRESQL1_ to PRESQL3_ and SQLBT1_ to SQLBT3_
        /// are numbered series of three. Each number is a separate field, so adding a fourth means
        /// declaring a new one.
        /// </summary>
        public static readonly string PARBT1_;
        public static readonly string PARBT2_;
        public static readonly string PARBT3_;
        public static readonly string PARCON_;
        public static readonly string PARNOC_;
        public static readonly string PENDIE_;
        public static readonly string POSSQL1_;
        public static readonly string POSSQL2_;
        public static readonly string POSSQL3_;
        public static readonly string PRESQL1_;
        public static readonly string PRESQL2_;
        public static readonly string PRESQL3_;
        public static readonly string PREUSD_;
        public static readonly string ParBt1_;
        public static readonly string ParBt2_;
        public static readonly string ParBt3_;
        public static readonly string ParCom_;
        public static readonly string ParNoCom_;
        public static readonly string QUESTPDF;
        public static readonly string QUESTPDF_;
        public static readonly string ROWS_PER_PAGE;
        public static readonly string ROWS_PER_PAGE_;
        public static readonly string SISTEMA_;
        public static readonly string SQLBT1_;
        public static readonly string SQLBT2_;
        public static readonly string SQLBT3_;
        /// <summary>
        /// The SS_ prefixed names are separate from the unprefixed names they echo, such as
        /// SS_CODIFI_ beside CODIFI_. Changing one never changes the other.
        /// </summary>
        public static readonly string SS_CODIFI_;
        public static readonly string SS_COMBEXP_;
        public static readonly string SS_POSSQL1_;
        public static readonly string SS_POSSQL2_;
        public static readonly string SS_POSSQL3_;
        public static readonly string SS_PRESQL1_;
        public static readonly string SS_PRESQL2_;
        public static readonly string SS_PRESQL3_;
        public static readonly string Sistema_;
        public static readonly string SqlBt1_;
        public static readonly string SqlBt2_;
        public static readonly string SqlBt3_;
        /// <summary>
        /// SsCodigo, SsCosto, SsMedida and SsPreUsd use a mixed-case Ss prefix without underscores.
        /// They are distinct from the SS_ names above.
        /// </summary>
        public static readonly string SsCodigo;
        public static readonly string SsCosto;
        public static readonly string SsMedida;
        public static readonly string SsPreUsd;
        /// <summary>
        /// These names mirror the .NET type names System.Boolean, System.Decimal, System.Int16,
        /// System.Int32 and System.String, with the dot turned into an underscore because a dot
        /// cannot appear in an identifier.
        /// </summary>
        public static readonly string System_Boolean;
        public static readonly string System_Decimal;
        public static readonly string System_Int16;
        public static readonly string System_Int32;
        public static readonly string System_String;
        public static readonly string TIPREP_;
        public static readonly string TipRep_;
        public static readonly string URL_POST_LOGIN;
        public static readonly string URL_POST_LOGIN_;
        public static readonly string URL_POST_TABLE;
        public static readonly string URL_POST_TABLE_;
        /// <summary>
        /// The lower-case s prefixed names form one more group of independent fields.
        /// </summary>
        public static readonly string sArticulo;
        public static readonly string sCategoria;
        public static readonly string sCodigoFriendly;
        public static readonly string sFamilia;
        public static readonly string sPendientes;
    }
}
