/*
 * Three read-only queries over the master tables, each taking the context and cancellation token
 * from the caller and sharing no state. LetrasNecesariasAsync takes the company's own Regiva as
 * issuer and maps each receiving Regiva to a letter through Letras. It then counts Cuentas of Tipo
 * 1 per Regiva and groups the result by letter. TalonariosDeAsync lists the Comproxtal links of
 * one voucher code, enriched with their Talonarios row. GetTalonariosLetrasLibresAsync returns
 * letter-plus-code keys of the links whose talonario still has numbers left.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Un conjunto cerrado de consultas de sólo-lectura sobre los maestros, en el estilo del
/// resto de los endpoints <c>ia/*</c>, que el agente IA invoca cuando las herramientas de
/// PostgreSQL no alcanzan: el Tipo de comprobante no se deduce del código del comprobante
/// (cae ante una serie nueva o una letra que no esté mapeada en el prefijo) y vincular un
/// comprobante a un talonario exige saber si la letra que corresponde usar tiene un
/// talonario que la emita.
/// </summary>
public sealed partial class ComprobantesIAService : ServiceErrorBase, IComprobantesIAService
{
    public async Task<List<ComprobanteLetraNecesariaDTO>> LetrasNecesariasAsync(
        SabioDbContext.SabioDbContext db,
        CancellationToken ct)
    {
        // El Regiva propio lo marca Empresas.Regiva (configuración del negocio). Sin dato
        // emisor no hay nada que calcular.
        short? emisor = await (from e in db.Empresas.AsNoTracking() select e.Regiva).FirstOrDefaultAsync(ct).ConfigureAwait(false);
        if (emisor == null)
        {
            return new List<ComprobanteLetraNecesariaDTO>();
        }

        List<LetrasModel> letras = await db.Letras.AsNoTracking().ToListAsync(ct).ConfigureAwait(false);
        // Keeps only rows issued by the company's Regiva, keyed by Recibe; two such rows with the
        // same Recibe make ToDictionary throw.
        Dictionary<short, string> letraPorRecibe = letras
            .Where(l => l.Emite == emisor)
            .ToDictionary(l => l.Recibe, l => (l.Letra ?? string.Empty).Trim());
        Dictionary<short, string> regivaPorNumero = await db.Regiva.AsNoTracking()
                                                            .ToDictionaryAsync(r => r.Numero, r => (r.Nombre ?? string.Empty).Trim(), ct).ConfigureAwait(false);

        // Counts Cuentas with Tipo 1 per Regiva; the grouping guarantees unique keys for the
        // dictionary below.
        var porRegiva = await (from c in db.Cuentas.AsNoTracking()
                               where c.Tipo == 1
                               group c by c.Regiva into g
                               select new { Regiva = g.Key, Cuantos = g.Count() }).ToListAsync(ct).ConfigureAwait(false);
        var clientesPorRegiva = porRegiva.ToDictionary(x => x.Regiva, x => x.Cuantos);

        Dictionary<string, ComprobanteLetraNecesariaDTO> porLetra = new Dictionary<string, ComprobanteLetraNecesariaDTO>(StringComparer.Ordinal);

        // Walking receivers in ascending Regiva order makes each letter's Categorias list come out
        // in that order.
        foreach (KeyValuePair<short, string> mapeo in letraPorRecibe.OrderBy(m => m.Key))
        {
            short regiva = mapeo.Key;
            string letra = mapeo.Value;
            // Receivers whose letter is blank after trimming add no clients and no category.
            if (letra.Length == 0)
            {
                continue;
            }

            if (!porLetra.TryGetValue(letra, out ComprobanteLetraNecesariaDTO? dto))
            {
                dto = new ComprobanteLetraNecesariaDTO { Letra = letra };
                porLetra[letra] = dto;
            }

            // A receiving Regiva with no accounts adds 0.
            dto.Clientes += clientesPorRegiva.GetValueOrDefault(regiva);
            // A Regiva missing from Regiva, or with a blank name, shows as a placeholder, e.g. 5
            // gives "categoría 5".
            dto.Categorias.Add(regivaPorNumero.TryGetValue(regiva, out string? nombre) && nombre.Length > 0 ? nombre : $"categoría {regiva}");
        }

        // Letters with the most clients come first, and ties go by ordinal letter: A and B with 40
        // each give A, then B.
        return porLetra.Values.OrderByDescending(l => l.Clientes).ThenBy(l => l.Letra, StringComparer.Ordinal).ToList();
    }

    public async Task<List<ComprobanteTalonarioVinculoDTO>> TalonariosDeAsync(
        SabioDbContext.SabioDbContext db,
        string codigo,
        CancellationToken ct)
    {
        // The whole Comproxtal table is loaded and filtered in memory; each stored code is trimmed
        // and compared ignoring case, but codigo itself is not trimmed.
        List<ComproxtalModel> vinculos = (await db.Comproxtal.AsNoTracking().ToListAsync(ct))
            .Where(v => string.Equals((v.Compro ?? string.Empty).Trim(), codigo, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (vinculos.Count == 0)
        {
            return new List<ComprobanteTalonarioVinculoDTO>();
        }

        // Only the distinct talonario numbers found in the links are fetched.
        List<short> numeros = vinculos.Select(v => v.Talona).Distinct().ToList();
        List<TalonariosModel> talonarios = await db.Talonarios.AsNoTracking().Where(t => numeros.Contains(t.Numero)).ToListAsync(ct);

        return vinculos.Select(v =>
        {
            TalonariosModel? t = talonarios.FirstOrDefault(x => x.Numero == v.Talona);
            // A link whose talonario is missing still appears, with Boca, Desde, Hasta and Ultimit
            // at 0 and Libre false; Libre is true only while Ultimit is below Hasta.
            return new ComprobanteTalonarioVinculoDTO
            {
                Numero = v.Talona,
                Letra = (v.Letra ?? string.Empty).Trim(),
                Boca = t?.Boca ?? 0,
                Desde = t?.Desde ?? 0,
                Hasta = t?.Hasta ?? 0,
                Ultimit = t?.Ultimit ?? 0,
                Libre = t != null && t.Ultimit < t.Hasta,
            };
        }).OrderBy(v => v.Numero).ThenBy(v => v.Letra, StringComparer.Ordinal).ToList();
    }

    public async Task<HashSet<string>> GetTalonariosLetrasLibresAsync(
        SabioDbContext.SabioDbContext db,
        bool todasLasBocas,
        short boca,
        CancellationToken ct)
    {
        // The inner join drops links without a talonario, and todasLasBocas true ignores boca.
        var venta = await (from v in db.Comproxtal.AsNoTracking()
                           join t in db.Talonarios.AsNoTracking() on v.Talona equals t.Numero
                           where (todasLasBocas || t.Boca == boca) && t.Ultimit < t.Hasta
                           select new { Letra = v.Letra, Codigo = v.Compro }).ToListAsync(ct).ConfigureAwait(false);

        HashSet<string> letras = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in venta)
        {
            string letra = (v.Letra ?? string.Empty).Trim();
            string cod = (v.Codigo ?? string.Empty).Trim();
            if (letra.Length > 0 && cod.Length > 0)
            {
                // Letter then code, e.g. "A" and "FC" give "AFC"; the set ignores case, so "afc"
                // counts as the same entry.
                letras.Add($"{letra}{cod}");
            }
        }

        return letras;
    }
}
