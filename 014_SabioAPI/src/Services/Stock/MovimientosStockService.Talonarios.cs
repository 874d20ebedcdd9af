/*
 * Both methods find the current tenant's alias, open a database context for it and join Comproxtal
 * to Talonarios on the talonario number, reading without change tracking. ResolverProximoNroAsync
 * builds the next formatted document number for one voucher code and talonario from a named
 * sequence. ListarTalonariosPorComprobanteAsync lists every talonario linked to a voucher code,
 * optionally narrowed to one letter.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Stock.MovimientosStock;
using SabioDbContext;


namespace SabioAPI.Services.Stock;

public partial class MovimientosStockService : IMovimientosStockService
{
    public async Task<MovStockProximoNroDTO> ResolverProximoNroAsync(string codigoComprobante, short talonario)
    {
        // Success stays false on every early return, and Error explains which lookup failed.
        var result = new MovStockProximoNroDTO { Success = false };

        var alias = ObtenerAlias();
        if (alias is null)
        {
            result.Error = "No se pudo identificar la empresa.";
            return result;
        }

        using var db = _sabioDbContextFactory.CreateDbContext(alias);

        var maestro = await db.Comproxtal.AsNoTracking()
            .Join(db.Talonarios.AsNoTracking(),
                  cxt => cxt.Talona,
                  t   => t.Numero,
                  (cxt, t) => new { cxt, t })
            .Where(x => x.cxt.Compro == codigoComprobante.Trim()
                     && x.cxt.Talona == talonario)
            .Select(x => new { x.cxt.Talona, x.cxt.Letra, PtoVta = x.t.Boca })
            .FirstOrDefaultAsync();

        if (maestro is null)
        {
            result.Error = "No se encontró talonario para el comprobante.";
            return result;
        }
        // The sequence name comes from the talonario number, so talonario 3 reads sequence
        // "GEN_TAL3".
        string gen = $"GEN_TAL{maestro.Talona}";

        // Consultar el próximo número vía secuencia pk_sequence
        int next = await _pkSequenceService.PeekByNameAsync(db, gen);
        // Clamping keeps the eight-digit part fixed width, because D8 on a negative value would
        // add a minus sign.
        if (next < 0) next = 0;

        result.Success    = true;
        result.Talonario  = maestro.Talona;
        result.Letra      = maestro.Letra;
        result.PtoVta     = maestro.PtoVta;
        // For example, PtoVta 2, next 157 and Letra "A" give "000200000157A": four digits of sales
        // point, eight of number, then the letter.
        result.Nrocom     = $"{maestro.PtoVta:D4}{next:D8}{maestro.Letra}";

        return result;
    }

    public async Task<List<MovStockTalonarioDTO>> ListarTalonariosPorComprobanteAsync(string codigoComprobante, string? letra)
    {
        var alias = ObtenerAlias();
        // A missing alias returns an empty list, the same result as a voucher code with no
        // talonarios.
        if (alias is null)
            return new List<MovStockTalonarioDTO>();

        using var db = _sabioDbContextFactory.CreateDbContext(alias);

        var cod = codigoComprobante.Trim();

        var query =
            from cxt in db.Comproxtal.AsNoTracking()
            join t in db.Talonarios.AsNoTracking()
                on cxt.Talona equals t.Numero
            where cxt.Compro == cod
            select new
            {
                Talona = cxt.Talona,
                Letra = cxt.Letra,
                Nombre = t.Nombre,
                Boca = t.Boca,
                Imprim = t.Imprim
            };

        // The letter filter is added only for a non-blank value, and it is compared after
        // trimming.
        if (!string.IsNullOrWhiteSpace(letra))
            query = query.Where(x => x.Letra == letra.Trim());

        var items = await query
            .OrderBy(x => x.Letra)
            .ThenBy(x => x.Talona)
            .ToListAsync();

        // Null names and letters become empty strings, and a null print flag becomes false.
        return items.Select(x => new MovStockTalonarioDTO
        {
            Numero  = x.Talona,
            Nombre  = x.Nombre ?? string.Empty,
            Letra   = x.Letra ?? string.Empty,
            PtoVta  = x.Boca,
            Imprime = x.Imprim ?? false
        }).ToList();
    }
}
