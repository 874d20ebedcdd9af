using System.Threading;
using QuataTia.DTOs.RalbeTia;
using Microsoft.EntityFrameworkCore;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public sealed partial class CargaFacturaIAService : ServiceErrorBase, ICargaFacturaIAService
    {
        /// <summary>
        /// Busca la cuenta en el plan de cuentas junto con el nombre de su tipo. Sin cuenta devuelve null;
        /// si no existe en el plan, devuelve la cuenta leída con descripción y tipo vacíos.
        /// </summary>
        private static async Task<(string Cuenta, string Descri, string TipoNombre)?> ObtenerCuentaPlanAsync(string? cuenta, SabioDbContext.SabioDbContext db, CancellationToken ct)
        {
            var c = (cuenta ?? string.Empty).Trim();
            if (c.Length == 0) return null;

            // Inner join: an account whose Tipcue matches no Tipoplancuenta row is not found here
            // and falls through to the fallback below, even if it exists in the plan.
            var fila = await (from p in db.Plancuentas.AsNoTracking()
                              join tip in db.Tipoplancuenta.AsNoTracking() on p.Tipcue equals tip.Numero
                              where p.Cuenta == c
                              select new { p.Cuenta, p.Descri, TipoNombre = tip.Nombre })
                .FirstOrDefaultAsync(ct);

            if (fila is not null)
                return (fila.Cuenta.Trim(), fila.Descri ?? string.Empty, fila.TipoNombre ?? string.Empty);
            // Fallback keeps the trimmed input so callers still get the account code, with empty
            // description and type name.
            return (c, string.Empty, string.Empty);
        }

        /// <summary>
        /// Marca la lectura como ya cargada cuando existe un movimiento no anulado con el mismo comprobante,
        /// número y cuenta del proveedor, y agrega la advertencia con el asiento y el total existentes.
        /// </summary>
        private static async Task MarcarSiYaCargadoAsync(CargaFacturaLecturaDTO lectura, SabioDbContext.SabioDbContext db, CancellationToken ct)
        {
            // Without a positive supplier account and a non-blank normalized number there is
            // nothing reliable to match on, so no duplicate check is made.
            if (lectura.CuentaProveedor <= 0 || string.IsNullOrWhiteSpace(lectura.NrocomNormalizado)) return;

            // Only the first match is used; if several non-voided entries share the keys, which
            // one supplies the entry and total is not ordered.
            var existente = await db.Movcontables.AsNoTracking()
                .Where(m => m.Compro == lectura.CodigoComprobante
                    && m.Nrocom == lectura.NrocomNormalizado
                    && m.Ctacte == lectura.CuentaProveedor
                    && m.Fecanu == null)
                .Select(m => new { m.Asient, m.Total })
                .FirstOrDefaultAsync(ct);

            // No match leaves YaCargado and the warnings untouched.
            if (existente is null) return;

            lectura.YaCargado = true;
            lectura.AsientoExistente = existente.Asient;
            lectura.TotalExistente = existente.Total;
            lectura.Advertencias.Add($"Ya está cargado: asiento {existente.Asient}, total {existente.Total.ToString("C2", Cultura)}.");
        }
    }
}
