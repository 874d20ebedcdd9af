/*
 * A readonly static field can only be assigned by this class's own initializers or static
 * constructor, and none is written here. So every field below reads null and nothing built from
 * one can run. The methods differ: they are evaluated on each call, but as written each still
 * returns null.
 */
namespace BE_Comprobantes
{
    /// <summary>
    /// Textos ocultos (consultas SQL), que leen: 004_BEComprobantes/src/BE_Comprobantes/BEComproNoCon.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class Queries
    {
        /// <summary>
        /// Fields are named after the query they hold, with SQL words kept in their upper-case
        /// column or table spelling.
        /// </summary>
        public static readonly string BuscoAsiCPPorCuentaAndNro;
        public static readonly string CargaDeCarrito;
        public static readonly string CodigoRubroOClaseBloqueadosPorSku;
        public static readonly string DETMOVNOCONTABLES;
        public static readonly string DETMOVNOCONTABLES_LAST;
        public static readonly string DeleteDOMICICUENTAxComproXNumint;
        public static readonly string DeleteObrasXComproXNumint;
        public static readonly string DesdeAndHasDeListaXLinea;
        public static readonly string DetMovnoconCantiPadreSegunNumpad;
        public static readonly string EstadoACambiar;
        public static readonly string EstadoACambiarStock;
        public static readonly string EstadoACambiarStockWhere;
        public static readonly string GetBusHelperListas;
        public static readonly string GetCenCos;
        public static readonly string GetDetConsultaNuevoNumero;
        public static readonly string GetPUNITIProveedor;
        public static readonly string MOVCONTABLES_BUSCAR_ASIENTE_POR_COMPRO_X_NROCOM;
        public static readonly string ObtenerCantidadTotalCarrito;
        public static readonly string Select_DOMICICUENTAxComproXNumint;
        public static readonly string Select_PedidosPendientes;
        public static readonly string TotalYaEnCarrito;
        public static readonly string WhereNumero;
        /// <summary>
        /// These three are methods, not fields.
        /// </summary>
        public static string GetChequesPendientes() => null;
        public static string GetPagoATermino() => null;
        public static string GetSaldo() => null;
    }
}
