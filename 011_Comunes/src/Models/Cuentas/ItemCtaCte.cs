namespace Comunes.Models.Cuentas
{
    /// <summary>
    /// Renglón de un movimiento de cuenta corriente (MovimientoCtaCte; CuentasCorrientesService la deja vacía).
    /// </summary>
    public class ItemCtaCte
    {
    }
}
