namespace Comunes
{
    /// <summary>Textos de las consultas a PostgreSQL.</summary>
    public static class PostGreComunes
    {
    /// <summary>
    /// Textos ocultos (sentencias SQL de PostgreSQL de las consultas de articulos), que leen: 009_BEStock/src/BEStock.Pedidos.cs, 009_BEStock/src/BEStock.EdicionArticulos.cs, 009_BEStock/src/BEStock.ConsultaArticulos.cs, 009_BEStock/src/BEStock.DatosArticulo.cs, 009_BEStock/src/BEStock.Picking.cs, 009_BEStock/src/BEStock.Elementos.cs, 009_BEStock/src/BEStock.MovimientosRepartos.cs, 009_BEStock/src/BEStock.Precios.cs, 009_BEStock/src/BEStock.ListasPrecios.cs, 009_BEStock/src/BEStock.Metodos.cs, 009_BEStock/src/BEStock.cs, 009_BEStock/src/CustomMySqlHelper.cs, 009_BEStock/src/Param.cs, 009_BEStock/src/SqlXmlDao.cs, 009_BEStock/src/TipoValor.cs, 009_BEStock/src/Variables.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class PostGreHelper
    {
        public static string BuscarFirstRows(int filas) => null;
        public static string BuscarValores(int tipo) => null;
        public static string ArticulosDataByID() => null;
        public static string ArticulosDepositoSELECT() => null;
        public static string ArticulosSELECT() => null;
        public static string ArticulosStockSELECT() => null;
        public static string ArticulosTSELECT() => null;
        public static string BuscarAtributosArticulo0() => null;
        public static string BuscarConsulta() => null;
        public static string BuscarFirstRows() => null;
        public static string BuscarRelAtributo() => null;
        public static string BuscarValores() => null;
        public static string CodigoArticulosDepositoSELECT() => null;
        public static string CodigoArticulosSELECT() => null;
        public static string CodigoArticulosTSELECT() => null;
        public static string ConsultarBonificacion() => null;
        public static string ConsultarBonificacionDesdeNegocio() => null;
        public static string ConsultarInsumos() => null;
        public static string ConsultarOferta() => null;
        public static string DepoSum() => null;
        public static string DepoSumJoinSerial() => null;
        public static string EliminarInsumos() => null;
        public static string ExisteComprometido() => null;
        public static string GetCodigoRemitoCarnico() => null;
        public static string GetDtoProveedor() => null;
        public static string GetPrecioProveedor() => null;
        public static string OptieneStockActual() => null;
        public static string PrecioFinalDelArticulo() => null;
        public static string ReconvertImageToByteaBuscarAplicacion() => null;
        public static string SPAtributosArticulo() => null;
        public static string StockArticulo() => null;
        public static string exists_Comprometido() => null;
        public static string invfunctions() => null;
        public static string reconvertImageToByteaFamiliaSelect() => null;
        public static string rel_artatr() => null;
        public static string rel_atributo() => null;
        public static string values() => null;
    }
    }
}
