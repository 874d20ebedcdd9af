using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

public sealed partial class ComprobantesIAService : ServiceErrorBase, IComprobantesIAService
{
    /// <summary>
    /// Claves (Compro|Letra) que YA existen en la base real (Comproxtal) para los talonarios de la boca
    /// indicada, o de todas las bocas si <paramref name="todasLasBocas"/> es verdadero.
    /// El join Talonarios se hace sin filtrar Serie.
    /// </summary>
    private static async Task<HashSet<string>> TalonariosDeLaBocaAsync(SabioDbContext.SabioDbContext db, short boca, bool todasLasBocas, CancellationToken ct)
    {
        // Rows whose Talona matches no Talonarios.Numero are dropped by the inner join; a
        // talonario row per Serie can repeat a key, which the set absorbs.
        var claves = await (from x in db.Comproxtal.AsNoTracking()
            join t in db.Talonarios.AsNoTracking() on x.Talona equals t.Numero
            where todasLasBocas || t.Boca == boca
            select new { x.Compro, x.Letra }).ToListAsync(ct).ConfigureAwait(false);
        // Keys are trimmed and upper-cased, with null read as empty, so " a"/null becomes "A|";
        // callers must build lookup keys the same way, as the set compares ordinally.
        return claves.Select(f => $"{(f.Compro ?? string.Empty).Trim().ToUpperInvariant()}|{(f.Letra ?? string.Empty).Trim().ToUpperInvariant()}")
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Tipo previo de cada Codigo: primero el que ya existe en Comprobantes; encima, el de las previas
    /// de alta pendientes de la sesión (lo que ya se comprometió y aún no se aplicó).
    /// </summary>
    private async Task<Dictionary<string, short>> TiposConocidosAsync(SabioDbContext.SabioDbContext db, ComprobanteWriteSesion sesion, string alias, CancellationToken ct)
    {
        var comprobantes = await db.Comprobantes.AsNoTracking()
            .Select(c => new { c.Codigo, c.Tipo })
            .ToListAsync(ct).ConfigureAwait(false);

        // Primera aparición de cada Codigo (los Codigos son únicos en la tabla; esto es a prueba de duplicados).
        Dictionary<string, short> previo = comprobantes
            .Where(c => !string.IsNullOrWhiteSpace(c.Codigo))
            .GroupBy(c => c.Codigo.Trim().ToUpperInvariant())
            .ToDictionary(g => g.Key, g => g.First().Tipo, StringComparer.OrdinalIgnoreCase);

        // Pending additions override the stored type for the same Codigo; only those not yet done,
        // of this row type and with action "alta", count.
        foreach (ComprobantesIAPreviaStore.Item i in _previa.Items(sesion, alias)
                     .Where(i => !i.Hecho && i.Tipo == RenglonTipo && i.Accion == "alta"))
        {
            // An unreadable or empty payload yields null and is skipped, leaving the previous
            // type.
            ComprobanteTipoDTO? d = ComprobantesIAPreviaStore.Desempaquetar<ComprobanteTipoDTO>(i.PayloadJson);
            if (d is not null)
            {
                // Destino is normalized like the table keys, so a pending "ab " replaces the entry
                // for "AB".
                previo[i.Destino.Trim().ToUpperInvariant()] = d.Tipo;
            }
        }

        return previo;
    }
}
