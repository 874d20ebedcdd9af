namespace Comunes.Models.Cuentas
{
    /// <summary>
    /// Recibo aplicado a un movimiento de cuenta corriente (MovimientoCtaCte; CuentasCorrientesService la deja vacía).
    /// </summary>
    public class ReciboCtaCte
    {
    }
}
