/*
 * Extension that flattens an account detail DTO into one line of KEY=value pairs.
 */
using QuataTia.DTOs.Cuentas.ABM;

namespace SabioAPI.Services
{
    internal static class CuentaAbmAuditExtensions
    {
        internal static string ToAuditLines(this CuentaABMDetalleDTO d) =>
            $"TIPO={d.TIPO} NUMERO={d.NUMERO} NOMBRE={d.NOMBRE} CUIT={d.CUIT} MAIL={d.MAIL}";
    }
}
