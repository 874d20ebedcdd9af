using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services;

namespace SabioAPI.RalbeTia.Consumo;

/// <summary>
/// El reparto del cupo mensual de IA entre los usuarios, que la empresa puede cargar ella misma.
/// </summary>
/// <remarks>
/// Se guarda como JSON en la tabla de parámetros de la base de cada empresa, bajo el código
/// <see cref="Codigo"/>, y se lee con una caché de un minuto por alias.
/// Los valores son porcentajes del cupo de la empresa: positivo reparte, -1 es sin tope y
/// cualquier otro deja el tope de siempre.
/// </remarks>
public sealed class RepartoCupoIa
{
    /// <summary>-1: sin tope.</summary>
    public static readonly decimal SinTope = -1;

    /// <summary>El mínimo en dólares de un cupo.</summary>
    public static readonly decimal Minimo = 0.05m;

    /// <summary>Cuánto vale lo leído en la caché.</summary>
    static readonly TimeSpan Vigencia = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Stored with the default System.Text.Json options, so the JSON keys must match these property
    /// names exactly, including case.
    /// </summary>
    public sealed class Reparto
    {
        /// <summary>El porcentaje para los usuarios que no tienen uno propio.</summary>
        public decimal? Todos { get; set; }

        /// <summary>El porcentaje por usuario, con la clave de <see cref="Clave"/>.</summary>
        public Dictionary<string, decimal> Usuarios { get; set; } = new(StringComparer.Ordinal);

        /// <summary>Los topes por plantilla, con la clave de <see cref="ClavePlantilla"/>.</summary>
        public Dictionary<string, TopePlantilla> Plantillas { get; set; } = new(StringComparer.Ordinal);
    }

    public const string Codigo = "IATOPES";

    private readonly ISabioDbContextFactory _bases;
    readonly ConcurrentDictionary<string, (Reparto Valor, DateTime Cuando)> _cache;

    public RepartoCupoIa(ISabioDbContextFactory bases)
    {
        _bases = bases;
        // Aliases differing only in case share one cache entry.
        _cache = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>La clave de un usuario: una letra según su tipo y su número.</summary>
    public static string Clave(string? tipoUsuario, int numero)
    {
        // A null or unrecognised type maps to 'I'. Example: type "2", number 15 gives "V15".
        char letra = (tipoUsuario ?? "0").Trim() switch
        {
            "1" => 'C',
            "2" => 'V',
            "3" => 'P',
            _ => 'I',
        };
        return $"{letra}{numero.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <returns>El reparto; el vacío si no hay, si no se lee o si la base no responde.</returns>
    public async Task<Reparto> LeerAsync(string alias, CancellationToken ct = default)
    {
        // An entry is reused for up to one minute. Concurrent callers with an expired entry may
        // each query the base.
        if (_cache.TryGetValue(alias, out (Reparto Valor, DateTime Cuando) previo)
            && (DateTime.UtcNow - previo.Cuando) < Vigencia)
        {
            return previo.Valor;
        }

        try
        {
            await using SabioDbContext.SabioDbContext db = _bases.CreateDbContext(alias);
            string? memo = await db.Parametros.AsNoTracking()
                .Where(p => p.Codigo == Codigo)
                .Select(p => p.Memo1)
                .FirstOrDefaultAsync(ct);
            // Malformed JSON throws and is handled below: the empty reparto is returned and
            // nothing is cached, so the next call queries again.
            Reparto reparto = string.IsNullOrWhiteSpace(memo)
                ? new()
                : JsonSerializer.Deserialize<Reparto>(memo) ?? new();
            // The JSON may set these to null, and the deserializer does not apply the ordinal
            // comparer. Rebuilding them fixes both.
            reparto.Usuarios = new(reparto.Usuarios ?? new(), StringComparer.Ordinal);
            reparto.Plantillas = new(reparto.Plantillas ?? new(), StringComparer.Ordinal);
            _cache[alias] = (reparto, DateTime.UtcNow);
            return reparto;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Comunes.MyLogger.logger.Warning(ex, "Cupo de IA: no se pudo leer el reparto de {Alias}", alias);
            return new();
        }
    }

    /// <returns>El error, si lo hubo, para mostrarle al que graba.</returns>
    public async Task<string?> GuardarAsync(string alias, Reparto reparto, CancellationToken ct = default)
    {
        try
        {
            await using SabioDbContext.SabioDbContext db = _bases.CreateDbContext(alias);
            SabioDbContext.ParametrosModel? fila = await db.Parametros
                .FirstOrDefaultAsync(p => p.Codigo == Codigo, ct);
            if (fila is null)
            {
                short? empresa = await db.Empresas
                    .AsNoTracking()
                    .Select(e => (short?)e.Numero)
                    .FirstOrDefaultAsync(ct);
                // A base with no Empresas row stores the parameter under company 1.
                fila = new()
                {
                    Empres = empresa.GetValueOrDefault(1),
                    Codigo = Codigo,
                    Descri = "IA: reparto del cupo mensual",
                };
                db.Parametros.Add(fila);
            }

            fila.Memo1 = System.Text.Json.JsonSerializer.Serialize(reparto);
            await db.SaveChangesAsync(ct);
            // Only this instance's cache is cleared. Other instances holding their own cache may
            // serve the old reparto for up to a minute.
            _cache.TryRemove(alias, out _);
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Comunes.MyLogger.logger.Error(ex, "Cupo de IA: no se pudo grabar el reparto de {Alias}", alias);
            return "No se pudo grabar en la base de la empresa.";
        }
    }

    /// <summary>
    /// El tope en dólares de un usuario.
    /// </summary>
    /// <param name="reparto">El reparto de la empresa.</param>
    /// <param name="cupoEmpresa">El cupo de la empresa sobre el que se calcula el porcentaje.</param>
    /// <param name="deSabio">El tope de siempre, cuando el reparto no dice otro.</param>
    public static decimal? TopeUsd(Reparto reparto, decimal? cupoEmpresa, decimal? deSabio, string clave)
    {
        // Without a positive company quota, no percentage applies and the usual cap is kept.
        if (cupoEmpresa is null or <= 0)
        {
            return deSabio;
        }

        return Usd(reparto.Usuarios.TryGetValue(clave, out decimal pct) ? pct : reparto.Todos, cupoEmpresa.Value, deSabio);
    }

    /// <summary>
    /// El tope en dólares de cada usuario de una plantilla.
    /// </summary>
    public static decimal? TopeCadaUsd(Reparto reparto, decimal? cupoEmpresa, decimal? deSabio, short plantilla)
    {
        if (cupoEmpresa is null or <= 0)
        {
            return deSabio;
        }

        return Usd(
            reparto.Plantillas.GetValueOrDefault(ClavePlantilla(plantilla))?.Cada,
            cupoEmpresa.Value,
            deSabio);
    }

    /// <summary>
    /// El tope en dólares de todos los usuarios de una plantilla juntos; nulo si no hay.
    /// </summary>
    public static decimal? TopeJuntosUsd(
        Reparto reparto,
        decimal? cupoEmpresa,
        short plantilla)
    {
        if (cupoEmpresa is null or <= 0
            || reparto.Plantillas.GetValueOrDefault(ClavePlantilla(plantilla))?.Juntos is not { } pct
            || pct <= 0)
        {
            return null;
        }

        // Example: quota 200 with Juntos 15 gives 30.0000.
        return Math.Round(cupoEmpresa.Value * pct / 100m, 4);
    }

    /// <summary>
    /// Example with quota 80: 25 gives 20.0000, -1 removes the cap, and 0 or any other negative
    /// keeps deSabio.
    /// </summary>
    static decimal? Usd(decimal? pct, decimal cupoEmpresa, decimal? deSabio) => pct switch
    {
        null => deSabio,
        > 0m => Math.Round(cupoEmpresa * pct.Value / 100m, 4),
        -1m => null,
        _ => deSabio,
    };

    /// <summary>
    /// Los topes de una plantilla, en porcentaje del cupo de la empresa.
    /// </summary>
    public sealed class TopePlantilla
    {
        /// <summary>El de cada usuario: '-1' es sin tope, un positivo reparte el cupo de la empresa y otro valor deja el de siempre.</summary>
        public decimal? Cada { get; set; }

        /// <summary>El de todos sus usuarios juntos; sin tope si no es positivo.</summary>
        public decimal? Juntos { get; set; }
    }

    public static string ClavePlantilla(short plantilla) =>
        plantilla.ToString(CultureInfo.InvariantCulture);
}
