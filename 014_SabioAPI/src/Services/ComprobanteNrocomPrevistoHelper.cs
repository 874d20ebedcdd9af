/*
 * Predicts the voucher number a voucher code would get, along with its booklet's name and
 * electronic-invoicing flags. ObtenerDetalleAsync finds a booklet linked to the code, narrowed to
 * the default booklet when that is positive, and builds the number from the booklet's sequence
 * only for generated vouchers. ObtenerAsync returns just that number.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioDbContext;

namespace SabioAPI.Services
{
    public static class ComprobanteNrocomPrevistoHelper
    {
        public static async Task<string> ObtenerAsync(
            SabioDbContext.SabioDbContext db,
            IPkSequenceService pkSequenceService,
            string? codigoComprobante,
            short talonarioPorDefecto,
            bool esGenerado,
            CancellationToken cancellationToken = default)
        {
            var detalle = await ObtenerDetalleAsync(db, pkSequenceService, codigoComprobante, talonarioPorDefecto, esGenerado, cancellationToken);
            // When the code is blank or no booklet matches, detalle is the default struct, so this
            // returns null.
            return detalle.Nrocom;
        }

        public static async Task<TalonarioPrevisto> ObtenerDetalleAsync(
            SabioDbContext.SabioDbContext db,
            IPkSequenceService pkSequenceService,
            string? codigoComprobante,
            short talonarioPorDefecto,
            bool esGenerado,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(codigoComprobante))
            {
                // A default TalonarioPrevisto has null strings and false flags; callers get this
                // for a blank code.
                return default;
            }

            var compro = codigoComprobante.Trim();
            // With talonarioPorDefecto at zero or below, no booklet filter applies and the first
            // joined row returned is used.
            var comproxtal = talonarioPorDefecto > 0
                ? await db.Comproxtal.AsNoTracking()
                    .Join(db.Talonarios.AsNoTracking(), cxt => cxt.Talona, t => t.Numero, (cxt, t) => new { cxt, t })
                    .Where(x => x.cxt.Compro == compro && x.cxt.Talona == talonarioPorDefecto)
                    .Select(x => new { x.cxt.Talona, x.cxt.Letra, PtoVta = x.t.Boca, x.t.Nombre, x.t.Concae, x.t.Escaea })
                    .FirstOrDefaultAsync(cancellationToken)
                : await db.Comproxtal.AsNoTracking()
                    .Join(db.Talonarios.AsNoTracking(), cxt => cxt.Talona, t => t.Numero, (cxt, t) => new { cxt, t })
                    .Where(x => x.cxt.Compro == compro)
                    .Select(x => new { x.cxt.Talona, x.cxt.Letra, PtoVta = x.t.Boca, x.t.Nombre, x.t.Concae, x.t.Escaea })
                    .FirstOrDefaultAsync(cancellationToken);

            if (comproxtal == null)
            {
                return default;
            }

            string? nrocom = null;
            if (esGenerado)
            {
                // One sequence per booklet: booklet 3 reads "GEN_TAL3".
                var pkName = $"GEN_TAL{comproxtal.Talona}";
                var numero = await pkSequenceService.PeekCreandoByNameAsync(db, pkName, cancellationToken);
                // Negative values are clamped so the D8 format never prints a minus sign.
                if (numero < 0)
                {
                    numero = 0;
                }

                // A null letter becomes empty; otherwise only its first character is kept,
                // uppercased.
                var letra = (comproxtal.Letra ?? string.Empty).Trim().ToUpperInvariant();
                if (letra.Length > 0)
                {
                    letra = letra.Substring(0, 1);
                }

                // PtoVta 2, numero 153 and letra "a" give "000200000153A".
                nrocom = $"{comproxtal.PtoVta:D4}{numero:D8}{letra}";
            }

            // Nrocom stays null when esGenerado is false; null Concae or Escaea count as false.
            return new TalonarioPrevisto(
                nrocom,
                string.IsNullOrWhiteSpace(comproxtal.Nombre) ? null : comproxtal.Nombre.Trim(),
                comproxtal.Concae == true,
                comproxtal.Escaea == true);
        }

        public readonly record struct TalonarioPrevisto(
            string? Nrocom,
            string? TalonarioNombre,
            bool EsElectronica,
            bool EsCaea);
    }
}
