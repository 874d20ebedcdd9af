namespace QuataTia.DTOs.Estadisticas
{
    /// <summary>
    /// Fuente de las ventas de las estadísticas: movimientos no contables (pedidos),
    /// facturación emitida, o ambas.
    /// </summary>
    public enum TipoFuenteVenta
    {
        Movimientos = 0,
        Facturacion = 1,
        Ambos = 2
    }
}
