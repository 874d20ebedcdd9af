namespace QuataTia.DTOs.Estadisticas
{
    /// <summary>
    /// Fuente de las ventas de las estadísticas: movimientos no contables (pedidos),
    /// facturación emitida, o ambas. Pedidos, FacturasReales y Todos son los nombres del
    /// portal y de la web para las mismas tres.
    /// </summary>
    public enum TipoFuenteVenta
    {
        Movimientos = 0,
        Facturacion = 1,
        Ambos = 2,
        Pedidos = Movimientos,
        FacturasReales = Facturacion,
        Todos = Ambos
    }
}
