/*
 * Produces a stock movement's voucher number, either generated from a receipt-book sequence or
 * taken from manual input and validated. The generated path picks a talonario for the voucher
 * code, reads its point of sale, letter and print flag, then draws the next number from a sequence
 * named after that talonario. The manual path trims the input, limits it to 13 characters and
 * rejects numbers already recorded for the same code. Each outcome is a tuple whose error is
 * non-null only on failure.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.Stock.MovimientosStock;
using SabioDbContext;

namespace SabioAPI.Services.Stock
{
    public partial class MovimientosStockService : IMovimientosStockService
    {
        public async Task<(string codigo, bool esGenerado, string error)> GenerarProximoComprobanteAsync(
            string codigo, bool esGenerado, string? manual, SabioDbContext.SabioDbContext db, int estilo, short talonario)
        {
            if (esGenerado)
            {
                var tal = talonario;
                // With no talonario given, the first one joined to this code by letter order is
                // used; if none exists, tal stays 0 and cfg below comes back null.
                if (tal <= 0)
                {
                    tal = await db.Comproxtal
                        .AsNoTracking()
                        .Join(db.Talonarios.AsNoTracking(),
                              cxt => cxt.Talona,
                              t => t.Numero,
                              (cxt, t) => new { cxt, t })
                        .Where(x => x.cxt.Compro == codigo)
                        .OrderBy(x => x.cxt.Letra)
                        .Select(x => x.cxt.Talona)
                        .FirstOrDefaultAsync();
                }
                var cfg = await db.Comproxtal
                    .AsNoTracking()
                    .Where(cxt => cxt.Compro == codigo && cxt.Talona == tal)
                    .Join(db.Talonarios.AsNoTracking(),
                          cxt => cxt.Talona,
                          t => t.Numero,
                          (cxt, t) => new { cxt.Talona, cxt.Letra, PtoVta = t.Boca, t.Imprim })
                    .FirstOrDefaultAsync();
                if (cfg == null)
                    return (null, false, "No encontré un talonario para este comprobante.");
                // One sequence per talonario keeps each book's numbering independent.
                var prox = await _pkSequenceService.GetNextByNameAsync(db, $"GEN_TAL{cfg.Talona}");
                var letra = cfg.Letra ?? string.Empty;
                // For example, PtoVta 3, prox 125 and letter "A" give "000300000125A".
                var generado = $"{cfg.PtoVta:D4}{prox:D8}{letra}";
                return (generado, cfg.Imprim == true, null);
            }
            var nro = (manual ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(nro))
                return (null, false, "Ingresá el número de comprobante.");
            if (nro.Length > 13)
                return (null, false, "El número de comprobante no puede pasar de 13 caracteres.");
            var ocupado = await db.Mov_Articulos.AsNoTracking()
                .AnyAsync(m => m.Compro == codigo && m.Nrocom == nro);
            if (ocupado)
                return (null, false, "Ese número de comprobante ya existe.");
            // Here the flag comes from estilo being nonzero, where the generated path uses Imprim.
            return (nro, estilo != 0, null);
        }
    }
}
