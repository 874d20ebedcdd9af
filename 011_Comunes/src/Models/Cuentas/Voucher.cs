namespace Comunes.Models.Cuentas
{
    /// <summary>
    /// Cupón de tarjeta de un movimiento de cuenta corriente (MovimientoCtaCte; CuentasCorrientesService la deja vacía).
    /// </summary>
    public class Voucher
    {
    }
}
