/*
 * Builds the list of curated price imports for the tenant database chosen by alias, and reads
 * current article prices by code. GetParaAliasAsync opens and disposes its own context. It loads
 * the curated imports, then the latest version date per import number, then the small Rubros
 * catalog. It joins these in memory and sorts the result. GetPreciosPorCodigoAsync instead uses a
 * context the caller supplies and queries Articulos in batches.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Lista central de importaciones de una alias-DB (multi-tenant).
/// Los precios vivos vienen de Articulos.
/// </summary>
public sealed partial class ImportacionesListaService : ServiceErrorBase
{
    public async Task<List<ListaPreciosGuardadaDTO>> GetParaAliasAsync(string? alias, CancellationToken ct = default)
    {
        await using var db = _dbFactory.CreateDbContext(alias);

        var curadas = await ListarCuradasAsync(db, ct);
        // With no curated imports it returns an empty list and skips the Versiones and Rubros
        // queries.
        if (curadas.Count == 0) return [];

        // The cast to int? matches the nullable Numimp column, so Contains can be used in the
        // query.
        var ids = curadas.Select(c => (int?)c.Numero).ToList();

        var ultimas = await db.Versiones.AsNoTracking()
            .Where(v => v.Numimp != null && ids.Contains(v.Numimp))
            .GroupBy(v => v.Numimp)
            .Select(g => new { Numimp = g.Key, Fecha = g.Max(v => v.Fecha) })
            .ToListAsync(ct);

        // Rubros: catálogo chico, se resuelve aparte.
        var rubros = await db.Rubros_Art.AsNoTracking()
            .Select(r => new { r.Numero, r.Nombre })
            .ToListAsync(ct);

        // The rubro name falls back to its number when it is not in the catalog. The factor is
        // shown only when it differs from 1. Imports with no version sort last through
        // DateTime.MinValue, and ties are ordered by provider, ignoring case.
        return curadas.Select(c => new ListaPreciosGuardadaDTO
            {
                Numero      = c.Numero,
                Proveedor   = c.Proveedor,
                Campo       = c.Campo,
                Cruce       = c.Cruce is { } cruce
                    ? "rubro " + (rubros.FirstOrDefault(r => r.Numero == cruce.Rubro)?.Nombre ?? cruce.Rubro.ToString()).Trim()
                      + ", unión por " + EtiquetaClave(cruce.Clave) + (cruce.Factor != 1m ? ", factor " + cruce.Factor.ToString(EsAr) : "")
                    : null,
                Ultima      = ultimas.FirstOrDefault(u => u.Numimp == c.Numero)?.Fecha,
            })
            .OrderByDescending(c => c.Ultima ?? DateTime.MinValue)
            .ThenBy(c => c.Proveedor, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Precio vivo por código y campo, leído de Articulos por lotes de códigos.
    /// Los códigos sin artículo no aparecen, para que el caller deje el precio stale.
    /// </summary>
    private static async Task<Dictionary<string, PrecioVivo>> GetPreciosPorCodigoAsync(IEnumerable<string> codigos, SabioDbContext.SabioDbContext db, CancellationToken cancellationToken, string campo)
    {
        var resultado = new Dictionary<string, PrecioVivo>(StringComparer.Ordinal);
        // Blank codes are dropped and duplicates removed, so each code is queried once; 650
        // distinct codes give batches of 300, 300 and 50.
        var distintos = codigos.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().ToList();
        const int tamLote = 300;
        for (var i = 0; i < distintos.Count; i += tamLote)
        {
            var lote = distintos.Skip(i).Take(tamLote).ToList();
            var filas = await db.Articulos.AsNoTracking()
                .Where(a => lote.Contains(a.Codigo))
                .Select(a => new
                {
                    a.Codigo,
                    a.Cosrep,
                    a.Prelis,
                    a.Bonifi,
                    a.Poruti,
                    a.Strbon,
                    a.Struti,
                })
                .ToListAsync(cancellationToken);

            foreach (var f in filas)
            {
                // Unknown fields fall back to Cosrep. Only BONIFI and PORUTI carry their text
                // companion column. If a code repeats across rows, the last row wins.
                resultado[f.Codigo] = campo switch
                {
                    "PRELIS" => new PrecioVivo(f.Prelis, null),
                    "BONIFI" => new PrecioVivo(f.Bonifi, f.Strbon),
                    "PORUTI" => new PrecioVivo(f.Poruti, f.Struti),
                    _ => new PrecioVivo(f.Cosrep, null),
                };
            }
        }
        return resultado;
    }
}
