namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// Tipo de un comprobante contable (COMPROBANTES.TIPO): 1 = Venta, 2 = Compra.
/// </summary>
public static class TipComContable
{
    public const short Venta = 1;
    public const short Compra = 2;
}
