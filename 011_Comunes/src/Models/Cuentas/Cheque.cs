namespace Comunes.Models.Cuentas
{
    /// <summary>
    /// Cheque de un movimiento de cuenta corriente (MovimientoCtaCte; CuentasCorrientesService la deja vacía).
    /// </summary>
    public class Cheque
    {
    }
}
