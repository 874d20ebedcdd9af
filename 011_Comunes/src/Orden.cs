namespace Comunes
{
    /// <summary>
    /// Textos ocultos (criterios de orden de las consultas), que leen: 009_BEStock/src/BEStock.Pedidos.cs, 009_BEStock/src/BEStock.EdicionArticulos.cs, 009_BEStock/src/BEStock.ConsultaArticulos.cs, 009_BEStock/src/BEStock.DatosArticulo.cs, 009_BEStock/src/BEStock.Picking.cs, 009_BEStock/src/BEStock.Elementos.cs, 009_BEStock/src/BEStock.MovimientosRepartos.cs, 009_BEStock/src/BEStock.Precios.cs, 009_BEStock/src/BEStock.ListasPrecios.cs, 009_BEStock/src/BEStock.Metodos.cs, 009_BEStock/src/BEStock.cs, 009_BEStock/src/CustomMySqlHelper.cs, 009_BEStock/src/Param.cs, 009_BEStock/src/SqlXmlDao.cs, 009_BEStock/src/TipoValor.cs, 009_BEStock/src/Variables.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que lo que los usa no se arma
    /// hasta que se carguen.
    /// </summary>
    public static class Orden
    {
        public static readonly string OrdenDescripcion;
    }
}
