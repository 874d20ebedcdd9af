/*
 * Rejects a voucher date later or earlier than today, according to two configuration switches. It
 * returns a message, or null when the date is allowed.
 */
using QuataTia.DTOs.Configuration;

namespace QuataTia.Tools;

/// <summary>
/// Límites de fecha respecto de hoy: comportamiento FECHA_MAYOR/FECHA_MENOR
/// (Mod_Consulta.cls verificaArc). Si no se indica fecha de referencia, hoy es
/// DateTime.Today.
/// </summary>
public static class ComprobanteFechaValidacion
{
    public const short TipoComprobanteVentas = 1;

    public static string? Validar(
        DateTime fecha,
        ComprobanteConfigDTO config,
        DateTime? fechaReferencia = null)
    {
        // Both dates are truncated to the day, so any time today is neither later nor earlier than
        // today. Passing fechaReferencia makes the result independent of the clock.
        DateTime hoy = (fechaReferencia ?? DateTime.Today).Date;
        DateTime fechaComprobante = fecha.Date;

        if (config.BloqueaFechaMayor && fechaComprobante > hoy)
        {
            return "No se permite una fecha mayor a la del día.";
        }

        if (config.BloqueaFechaMenor && fechaComprobante < hoy)
        {
            return "No se permite una fecha menor a la del día.";
        }

        return null;
    }
}
