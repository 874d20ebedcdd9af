using System.Data;
using Comunes.Models.Stock;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Stock;
using QuataTia.DTOs.Stock.MovimientosStock;
using SabioDbContext;

namespace SabioAPI.Services.Stock;

public partial class MovimientosStockService : IMovimientosStockService
{
    /// <summary>
    /// Acepta el serial directo (Nroser) o el número de serie escrito por el usuario
    /// (Serial/p_numserie): se busca ese serial para el artículo y se devuelve su
    /// Numint.
    ///
    /// Solo la descarga valida que el artículo tenga stock del serial en el
    /// depósito. En ingresos no aplica: el serial todavía no existe o ya no tiene
    /// saldo en la casa, y negar la carga dejaría la pantalla trabada.
    /// </summary>
    private async Task<(int nroser, string error)> ResolverNrosSerAsync(SabioDbContext.SabioDbContext db,
                                                                       string codart,
                                                                       MovStockLineaDTO linea,
                                                                       string signo,
                                                                       short deposito)
    {
        var nroser = linea.Nroser;
        // Null Serial counts as empty, and surrounding whitespace is dropped, so a blank entry
        // never triggers a lookup.
        var texto = (linea.Serial ?? string.Empty).Trim();

        // A direct Nroser above zero wins; the typed text is only looked up when no Nroser was
        // given.
        if (nroser <= 0 && texto.Length > 0)
        {
            // Take(5) is enough to tell zero, one or several matches apart; the exact count beyond
            // that is never needed.
            var candidatos = await db.Seriales
                .AsNoTracking()
                .Where(s => s.Serial == texto)
                .Select(s => new { s.Numint, s.Codart })
                .Take(5)
                .ToListAsync();

            // Codart is matched ignoring case, so "abc1" and "ABC1" name the same article here.
            var delArticulo = candidatos
                .Where(s => string.Equals(s.Codart, codart, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (delArticulo.Count == 1)
            {
                nroser = delArticulo[0].Numint;
            }
            else if (delArticulo.Count > 1)
            {
                // Several serials with the same text for one article are ambiguous, so none is
                // picked.
                return (0, $"Hay más de un serial «{texto}» para {codart}.");
            }
            else if (candidatos.Count == 1)
            {
                // Exactly one match exists but for another article; the message names that article
                // so the user can correct the line.
                return (0, $"El serial «{texto}» es del artículo {candidatos[0].Codart}, no de {codart}.");
            }
            else if (candidatos.Count > 1)
            {
                return (0, $"Hay más de un artículo con el serial «{texto}».");
            }
            else
            {
                return (0, $"No encontré el serial «{texto}».");
            }
        }

        // Zero or negative after lookup means no serial was given at all, which is accepted with
        // no error.
        if (nroser <= 0)
            return (0, null); // artículo sin serialización

        // A direct Nroser is still checked to exist for this article, because it skipped the text
        // lookup above.
        var delCodigo = (await db.Seriales
            .AsNoTracking()
            .Where(s => s.Numint == nroser)
            .Select(s => s.Codart)
            .ToListAsync())
            .Any(c => string.Equals(c, codart, StringComparison.OrdinalIgnoreCase));

        if (!delCodigo)
            return (0, $"No encontré el serial del artículo {codart}.");

        // Only outgoing lines ("-") must have the serial in stock in the chosen warehouse;
        // incoming lines skip this check.
        if (string.Equals(signo, "-", StringComparison.Ordinal))
        {
            var disponible = await StockSerialEnDepositoAsync(db, nroser, deposito);
            // Zero or negative stock both reject the line.
            if (disponible <= 0m)
                return (0, $"El serial de {codart} no está en el depósito elegido.");
        }

        return (nroser, null);
    }
}
