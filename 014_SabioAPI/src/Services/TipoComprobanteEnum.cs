namespace SabioAPI.Services
{
    /// <summary>
    /// Tipo de un comprobante (COMPROBANTES.TIPO) en la configuración de pantallas: 1 = Venta, 2 = Compra, 0 = Otros.
    /// </summary>
    public enum TipoComprobanteEnum
    {
        Otros = 0,
        Venta = 1,
        Compra = 2
    }
}
