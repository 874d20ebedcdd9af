/*
 * Holds the SQL statements, SQL pieces and column and parameter names that the stock classes read,
 * kept apart from the code that runs them. Each member is a static readonly string reached through
 * the class name. Every reader therefore sees the same value, and no reader can reassign it.
 */
namespace BE_Stock
{
    /// <summary>
    /// Textos ocultos (sentencias SQL y nombres de columna y parametro de las consultas de precios y movimientos de stock), que leen: 009_BEStock/src/BEStock.Pedidos.cs, 009_BEStock/src/BEStock.EdicionArticulos.cs, 009_BEStock/src/BEStock.ConsultaArticulos.cs, 009_BEStock/src/BEStock.DatosArticulo.cs, 009_BEStock/src/BEStock.Picking.cs, 009_BEStock/src/BEStock.Elementos.cs, 009_BEStock/src/BEStock.MovimientosRepartos.cs, 009_BEStock/src/BEStock.Precios.cs, 009_BEStock/src/BEStock.ListasPrecios.cs, 009_BEStock/src/BEStock.Metodos.cs, 009_BEStock/src/BEStock.cs, 009_BEStock/src/Param.cs, 009_BEStock/src/TipoValor.cs, 009_BEStock/src/Variables.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class SqlXmlDao
    {
        /// <summary>
        /// Members are listed in ordinal order, so all upper-case names come before the lower-case
        /// name_ and parameter_ members. Keep that order when adding a member, so a name can be
        /// found by scanning.
        /// </summary>
        public static readonly string ClaveFiltroLogReparto;
        /// <summary>
        /// Members that share a stem and differ only by a suffix such as _1, _2, 2 or 3 are
        /// separate texts, each read on its own by name. Changing one of them does not change its
        /// siblings.
        /// </summary>
        public static readonly string ConsultaCrearDtLocMovimiAsi_1;
        public static readonly string ConsultaCrearDtLocMovimiAsi_2;
        public static readonly string ConsultaCrearDtLocMovimiSDetallado_1;
        public static readonly string ConsultaCrearDtLocMovimiSDetallado_2;
        public static readonly string ConsultaDetalleLogReparto;
        public static readonly string ConsultaDetalleReparto;
        public static readonly string ConsultaDetalleReparto2;
        public static readonly string ConsultaFactorListaFecha;
        public static readonly string ConsultaInventarioQry;
        public static readonly string ConsultaLogReparto;
        public static readonly string ConsultaMovimientosStock;
        public static readonly string ConsultaMovimientosStockComprobantes;
        public static readonly string ConsultaMovimientosStockFin;
        public static readonly string ConsultaMovimientosStockNroSer;
        public static readonly string ConsultaMovimientosStockNroSer2;
        public static readonly string ConsultaPedidosPendientes;
        public static readonly string ConsultaPedidosPendientes2;
        public static readonly string ConsultaPedidosPendientes3;
        public static readonly string ConsultaPreciosListaFecha;
        public static readonly string ConsultaReparto;
        public static readonly string ConsultaRepartoVehiculos;
        public static readonly string ConsultaUltimaCompraPrecio_IN;
        public static readonly string ConsultaUltimaCompraPrecio_IN2;
        public static readonly string ConsultaUltimoIngresoStock;
        public static readonly string ConsultaVerificarPickingEnCurso;
        /// <summary>
        /// The Filtro and Clave members sit beside the Consulta statements because they are used
        /// with them. Renaming any member means changing every reader named in the summary above,
        /// since they refer to it by name.
        /// </summary>
        public static readonly string FiltroComprobante1;
        public static readonly string FiltroComprobante2;
        public static readonly string FiltroComprobante3;
        public static readonly string FiltroLogReparto;
        public static readonly string FiltroLogRepartoCampo;
        public static readonly string FiltroLogRepartoCodigo;
        public static readonly string FiltroLogRepartoParametro;
        public static readonly string FiltroTipoMovimiento1;
        public static readonly string FiltroTipoMovimiento2;
        public static readonly string FiltroTipoMovimiento3;
        public static readonly string SelectArticulo_;
        public static readonly string SelectCampPrecioPrelis;
        public static readonly string SelectCampPrecioPrelis2;
        public static readonly string SelectCampPrecioPrelis3;
        public static readonly string SelectCampPrecioPrelis4;
        public static readonly string SelectListaPre;
        public static readonly string SelectPrecio;
        /// <summary>
        /// The name_ members and namecolums_0 are column names, and parameter_nombre is a parameter
        /// name, per the class summary. Code that reads result columns through these names finds
        /// nothing when a name and the query producing the column disagree.
        /// </summary>
        public static readonly string name_COMICOLUMN;
        public static readonly string name_MAXBONI;
        public static readonly string name_PORCEN_;
        public static readonly string name_PRELISN;
        public static readonly string name_SUBRUB;
        public static readonly string name_VIGDES;
        public static readonly string name_VIGHAS;
        public static readonly string namecolums_0;
        public static readonly string parameter_nombre;
    }
}
