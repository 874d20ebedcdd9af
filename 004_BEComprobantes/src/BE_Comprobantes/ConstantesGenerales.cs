/*
 * Declares the message and key strings that BEComproNoCon reads, as static readonly fields of a
 * static class. No initializer or static constructor assigns them, so each reads as null
 * throughout the run, and readonly prevents assignment from anywhere else. Because they are fields
 * and not constants, they cannot appear in switch case labels or attribute arguments.
 */
namespace BE_Comprobantes
{
    /// <summary>
    /// Textos ocultos (mensajes y claves), que leen: 004_BEComprobantes/src/BE_Comprobantes/BEComproNoCon.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class ConstantesGenerales
    {
        /// <summary>
        /// Fields are in ordinal, case-sensitive order (ANULARELCOMPROBANTEENLOGS before
        /// AbortadoPorUsuario, consumidorFinal last), and new entries should keep that order.
        /// </summary>
        public static readonly string ANULARELCOMPROBANTEENLOGS;
        public static readonly string AbortadoPorUsuario;
        public static readonly string COMPROBANTESDB_BORRAR;
        public static readonly string COMPROBANTESDB_ELIMIMARCOMPRONOCON;
        public static readonly string COMPROBANTESDB_MODIFICAR;
        public static readonly string Codigo;
        public static readonly string ElComprobanteAnteriorNoSePudoActualizar;
        public static readonly string ElDriverFiscalNoEsCompatible;
        public static readonly string Error;
        public static readonly string ErrorAlGenerarDatosDeTipos;
        public static readonly string ErrorSucedeAlGrabar;
        public static readonly string ImportadoDesde;
        /// <summary>
        /// Int16Net and StringNet are string fields like the rest, not type names, and read as null
        /// like every other field here.
        /// </summary>
        public static readonly string Int16Net;
        public static readonly string MasEspaciosInicio;
        public static readonly string NoSeEncotroElNroInterno;
        public static readonly string NoSePudoActualizarElArticulo;
        public static readonly string NoSePudoActualizarObra;
        public static readonly string NoSePudoActualizarVendedor;
        public static readonly string NoSePudoAgregarElArticulo;
        public static readonly string NoSePudoAnularElComprobante;
        public static readonly string NoSePudoAnularElComprobanteEnOperadores;
        public static readonly string NoSePudoEliminarElArticulo;
        public static readonly string NoSePudoEliminarElComprobante;
        public static readonly string NoSePudoEliminarSeriales;
        public static readonly string NoSePudoOpitenerElArticulo;
        public static readonly string Nombre;
        public static readonly string PHPersonalizarCodigosPVDAjenoEmpresa;
        public static readonly string REMITOSPENDIENTESDEFACTURAR;
        public static readonly string SinLetra;
        public static readonly string StringNet;
        public static readonly string TEXTOSI;
        /// <summary>
        /// consumidorFinal is the only name starting in lowercase, and references must match that
        /// casing exactly.
        /// </summary>
        public static readonly string consumidorFinal;
    }
}
