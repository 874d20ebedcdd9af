using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// Helpers para resolver, por línea/artículo, los valores de las listas de precio
/// (comisiones y bonificaciones) contra las tablas:
/// listaprecios (numero, descrip, valdes, valhas) y
/// precios_X_listapre (codart, lista, fecvig, comisi, maxbon).
/// </summary>
public static class ListaPreciosLineaHelper
{
    public readonly record struct ValoresLista(decimal Comision, decimal BonificacionMaxima);

    /// <summary>
    /// Resuelve los valores de cada par (codart, lista) a una fecha dada.
    /// Devuelve siempre una entrada por par pedido (ceros cuando no haya precio
    /// vigente ni fila de la lista), de modo que el llamador pueda aplicar el fallback
    /// artículo/grupo par a par. La vigencia se toma como
    /// lista vigente (valdes ≤ fecha ≤ valhas) y precio con la mayor fecvig a la fecha.
    /// </summary>
    /// <param name="exigirListaVigente">
    /// true: la lista debe estar vigente en la fecha.
    /// false: no se filtra por la vigencia de la lista.
    /// </param>
    public static async Task<Dictionary<(string codart, short lista), ValoresLista>> ObtenerAsync(
        SabioDbContext.SabioDbContext db,
        IEnumerable<(string codart, short lista)> pares,
        DateTime? fecha = null,
        bool exigirListaVigente = true)
    {
        var paresLimpios = pares
            .Where(p => !string.IsNullOrWhiteSpace(p.codart))
            .Select(p => (codart: p.codart.Trim(), lista: p.lista > 0 ? p.lista : (short)1))
            .Distinct()
            .ToList();

        var resultado = new Dictionary<(string, short), ValoresLista>();
        if (paresLimpios.Count == 0)
            return resultado;

        var hoy = fecha ?? DateTime.Now;
        var listas = paresLimpios.Select(c => c.lista).Distinct().ToList();
        var codarts = paresLimpios.Select(c => c.codart).Distinct().ToList();

        var catalogo = await db.Listaprecios.AsNoTracking()
            .Where(l => listas.Contains(l.Numero))
            .Select(l => new { l.Numero, l.Valdes, l.Valhas })
            .ToListAsync();

        var vigentes = catalogo
            .Where(l => exigirListaVigente
                ? (l.Valdes ?? DateTime.MinValue) <= hoy && (l.Valhas == null || l.Valhas >= hoy)
                : true)
            .Select(l => l.Numero)
            .ToHashSet();

        var mejores = new Dictionary<(string, short), ValoresLista>();
        // With no usable list, the price query is skipped and all pairs end as zeros.
        if (vigentes.Count > 0)
        {
            var listasActivas = vigentes.ToList();
            var candidatos = await db.Precios_X_Listapre.AsNoTracking()
                .Where(p => listasActivas.Contains(p.Lista) && codarts.Contains(p.Codart) && p.Fecvig <= hoy)
                .Select(p => new { p.Lista, p.Codart, p.Fecvig, p.Comisi, p.Maxbon })
                .ToListAsync();

            // Database codart is trimmed here because requested codes were trimmed; without it a
            // padded column value would never match its requested pair.
            foreach (var grupo in candidatos.GroupBy(p => (p.Codart.Trim(), p.Lista)))
            {
                // Latest fecvig not after the date wins; with fecvig 01/03 and 01/06 and a date in
                // July, the 01/06 row applies.
                var p = grupo.OrderByDescending(x => x.Fecvig).First();
                mejores[grupo.Key] = new ValoresLista(
                    Math.Round(p.Comisi ?? 0m, 4),
                    Math.Round(p.Maxbon ?? 0m, 4));
            }
        }

        // Every cleaned pair gets an entry, zeros when no list or price applied, so callers can
        // fall back pair by pair.
        foreach (var c in paresLimpios)
            resultado[c] = mejores.TryGetValue(c, out var v) ? v : new ValoresLista(0m, 0m);

        return resultado;
    }

    /// <summary>Atajo para resolver un par individual sobre el diccionario ya calculado.</summary>
    public static ValoresLista De(
        IReadOnlyDictionary<(string codart, short lista), ValoresLista> valores,
        string? codart,
        short lista)
    {
        // Normalizes the key the same way ObtenerAsync does (trim, lista ≤ 0 becomes 1), so " A1
        // ", 0 finds the entry for ("A1", 1); a null codart becomes empty and misses, returning
        // default (zeros).
        return valores.TryGetValue(((codart ?? string.Empty).Trim(), lista > 0 ? lista : (short)1), out var v)
            ? v
            : default;
    }
}
