namespace Comunes.Models.Cuentas
{
    /// <summary>
    /// Reasignación contable de un movimiento de cuenta corriente (MovimientoCtaCte; CuentasCorrientesService la deja vacía).
    /// </summary>
    public class ContaReasig
    {
    }
}
