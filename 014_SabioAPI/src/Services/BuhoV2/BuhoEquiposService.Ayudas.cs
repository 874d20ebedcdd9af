/*
 * Supporting pieces for the stock-team service: a cached lookup of where an article still has
 * stock, filtering of a Datos bundle by predicates, ordering of participants by work done, label
 * mapping, a natural sort key, and the record types for log entries, episodes, movements and
 * shortfalls. The static dictionaries are shared by every instance in the process and compare keys
 * case-insensitively.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using SabioAPI.Interfaces.BuhoV2;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.BuhoV2;

namespace SabioAPI.Services.BuhoV2;

/// <summary>
/// El rendimiento de los equipos de stockero de un Buho v2.
/// </summary>
public partial class BuhoEquiposService : BuhoServiceBase, IBuhoEquiposService
{
    //── El tiempo de un uso ─────────────────────────────────
    // Un episodio que dura medio día no existe: es alguien que no apretó terminar.
    private static readonly TimeSpan DuracionMaxima = TimeSpan.FromHours(12);

    /// <summary>
    /// Group 1 holds the digit run that follows "tomó ".
    /// </summary>
    private static readonly Regex Tomo = new Regex(@"tomó (\d+)", RegexOptions.Compiled);

    //── La historia y la unión ──────────────────────────────
    private static readonly TimeSpan VidaHistoria = TimeSpan.FromMinutes(10);

    private static readonly TimeSpan LargoMarcaStock = TimeSpan.FromMinutes(2);
    private static readonly ConcurrentDictionary<string, Historia> Historias
        = new ConcurrentDictionary<string, Historia>(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, (DateTime Listo, Dictionary<string, string>? Unidos)> Uniones
        = new ConcurrentDictionary<string, (DateTime, Dictionary<string, string>?)>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each entry keeps the time of the query beside its answer, and a null answer is cached as
    /// well.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime Pregunto, string? Donde)> DondeHayCache
        = new ConcurrentDictionary<string, (DateTime, string?)>(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan VidaDondeHay = TimeSpan.FromMinutes(3);

    /// <summary>
    /// The key is Alias and codart only, not faltaronEn, so within three minutes the exclusions of
    /// the first call decide what later calls get.
    /// </summary>
    private async Task<string?> DondeHayAsync(string codart, List<string> faltaronEn)
    {
        string clave = Alias + "|" + codart;
        // An entry stored at 10:00 is served until just before 10:03.
        if (DondeHayCache.TryGetValue(clave, out var cacheado) && BuhoEquiposTextos.Ahora - cacheado.Pregunto < VidaDondeHay)
            return cacheado.Donde;

        var r = await _stock.DondeHayAsync(codart);
        string? donde = null;
        // A failed query leaves donde null, and that null is cached like any other answer.
        if (r.Success)
        {
            // Only the user's deposits count, with positions of positive quantity that are not
            // excluded, named by code or else by name. Quantities A 5, B 12, C 0 and D 7 give "B:
            // 12 · D: 7 · A: 5".
            var lugares = r.Depositos
                .Where(dep => dep.EsDelUsuario)
                .SelectMany(dep => dep.Posiciones)
                .Where(p => p.Cantidad > 0 && !faltaronEn.Contains(p.Codigo ?? p.Nombre))
                .OrderByDescending(p => p.Cantidad)
                .Take(3)
                .Select(p => (p.Codigo ?? p.Nombre) + ": " + BuhoEquiposTextos.Cantidad(p.Cantidad))
                .ToList();
            donde = lugares.Count > 0 ? string.Join(" · ", lugares) : null;
        }
        DondeHayCache[clave] = (BuhoEquiposTextos.Ahora, donde);
        return donde;
    }

    /// <summary>
    /// Movements pass or fail by their Log record and SinStock by the same registro predicate. The
    /// lists are new, but they hold the same element objects.
    /// </summary>
    private static Datos Filtrar(Datos datos, Func<Registro, bool> registro, Func<Episodio, bool> episodio, Func<Faltante, bool> faltante)
    {
        var filtrado = new Datos();
        filtrado.Registros.AddRange(datos.Registros.Where(registro));
        filtrado.Episodios.AddRange(datos.Episodios.Where(episodio));
        filtrado.Movimientos.AddRange(datos.Movimientos.Where(m => registro(m.Log)));
        filtrado.SinStock.AddRange(datos.SinStock.Where(registro));
        filtrado.Faltantes.AddRange(datos.Faltantes.Where(faltante));
        return filtrado;
    }

    /// <summary>
    /// Groups are ranked by total Lineas and then by episode count. Distinct runs after the keys
    /// are mapped to names, so when two keys share a name, the better-ranked one keeps the place.
    /// </summary>
    private static List<string> Participantes<T>(Datos datos, Func<Episodio, T> clave, Func<T, string> nombre)
        => datos.Episodios.GroupBy(clave)
            .OrderByDescending(g => g.Sum(e => e.Lineas)).ThenByDescending(g => g.Count())
            .Select(g => nombre(g.Key)).Distinct().ToList();

    /// <summary>
    /// Null when there are no records or the last one has no team name.
    /// </summary>
    private static string? UltimoNombre(IEnumerable<Registro> registros) => registros.LastOrDefault()?.EquipoNombre;
    /// <summary>
    /// Returns the trimmed text before the first colon, so "A12 : resto" gives "A12". A missing
    /// colon or one at position 0 gives null.
    /// </summary>
    private static string? NumeroDe(string observ)
    {
        if (string.IsNullOrWhiteSpace(observ)) return null;
        int separador = observ.IndexOf(':');
        return separador > 0 ? observ.Substring(0, separador).Trim() : null;
    }

    /// <summary>
    /// The prefix match is ordinal and case-sensitive, and any other origen counts as Pickeo.
    /// </summary>
    private static string NombreMovimiento(string origen) =>
        origen.StartsWith("reaprovisionamiento", StringComparison.Ordinal) ? "Reposición" :
        origen.StartsWith("conteo", StringComparison.Ordinal) ? "Conteo" : "Pickeo";

    private static string NombreTarea(string tipo) => tipo switch
    {
        "reposicion" => "Reposición",
        "conteo" => "Conteo",
        "pickeo" => "Pickeo",
        _ => "Tarea",
    };

    /// <summary>
    /// Each digit run is padded to eight digits so that an ordinal sort puts "Equipo 2" before
    /// "Equipo 10". Longer runs stay as they are.
    /// </summary>
    private static string OrdenNatural(string nombre) =>
        NumerosEnTexto.Replace(nombre, m => m.Value.PadLeft(8, '0'));
    private static readonly Regex NumerosEnTexto = new Regex(@"\d+", RegexOptions.Compiled);

    private sealed record Registro(int Numero, string Casous, DateTime Momento, short Usuari, int? Pknume, string? Pktext,
        string? Observ, string EquipoId, string? EquipoNombre, string? Version);

    private sealed class Episodio
    {
        public required string EquipoId { get; set; }
        public required short Usuario { get; init; }
        public required int Pedido { get; init; }
        public DateTime? Tomado { get; init; }
        public DateTime? Hasta { get; set; }
        public string? Numero { get; set; }
        public int? LineasTomadas { get; init; }
        public bool QuedaAparte { get; set; }
        public int Lineas { get; set; }
        public decimal Unidades { get; set; }
        public int SinStock { get; set; }
        public int Salteadas { get; set; }

        /// <summary>
        /// A 9:00 to 9:30 episode in state terminado yields 1800. Open, reversed, over-twelve-hour
        /// or other-state episodes yield null.
        /// </summary>
        public double? Segundos =>
            Tomado is DateTime desde && Hasta is DateTime hasta && hasta > desde && hasta - desde <= DuracionMaxima
            && (Estado == "terminado" || Estado == "devuelto")
                ? (hasta - desde).TotalSeconds
                : null;

        /// <summary>
        /// With no Hasta, an episode runs to the given now only while en-curso, and otherwise it
        /// has no end.
        /// </summary>
        public DateTime? Fin(DateTime ahora) => Hasta ?? (Estado == "en-curso" ? ahora : (DateTime?)null);

        public string Estado { get; set; } = "en-curso";
    }

    private sealed record Movimiento(Registro Log, string Origen);

    private sealed partial record Faltante(int Pedido, short Usuario, string EquipoId, string Codart, string Descri, int Ubicar, DateTime Momento);
}
