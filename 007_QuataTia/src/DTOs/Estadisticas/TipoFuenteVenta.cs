namespace QuataTia.DTOs.Estadisticas
{
    /// <summary>
    /// Which table the sales statistics read: Facturacion (issued invoices) or Movimientos
    /// (orders and movements). Any value other than Facturacion reads Movimientos.
    /// FacturasReales and Pedidos are the portal's names for the same two sources.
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
