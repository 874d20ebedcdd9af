namespace Comunes.Models.Cuentas
{
    /// <summary>
    /// Adjunto de un movimiento de cuenta corriente (MovimientoCtaCte; CuentasCorrientesService la deja vacía).
    /// </summary>
    public class AdjuntoDto
    {
    }
}
