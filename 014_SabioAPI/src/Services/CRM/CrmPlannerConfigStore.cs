/*
 * Reads and updates the planner configuration kept as JSON in PARAMETROS.MEMO1, caching each
 * alias's result for two minutes. Leer serves the cache while fresh, otherwise queries the table,
 * normalizes the JSON through Deserializar and stores it. CambiarAsync waits for the alias's turn,
 * loads the row of the lowest-numbered company, applies the caller's change, inserts the row if
 * absent, saves, and refreshes the cache so reads see the write at once.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Comunes;
using SabioAPI.Services.WhatsApp;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Configuración del Planner, guardada en la tabla PARAMETROS.
///
/// La clave del registro es <c>CRMPLANNER</c>; PARAMETROS.MEMO1 guarda un JSON con
/// <see cref="CrmPlannerConfigDTO"/>.
/// </summary>
internal static class CrmPlannerConfigStore
{
    public const string Codigo = "CRMPLANNER";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private static readonly ConcurrentDictionary<string, (CrmPlannerConfigDTO Config, DateTime Expira)> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly CandadoPorClave Turnos = new(StringComparer.OrdinalIgnoreCase);

    public static CrmPlannerConfigDTO Leer(ISabioDbContextFactory dbFactory, string alias)
    {
        var key = Clave(alias);
        // An expired entry is not used here but stays in hit, so the error path below can still
        // fall back to it.
        if (Cache.TryGetValue(key, out var hit) && hit.Expira > DateTime.UtcNow)
            return hit.Config;

        CrmPlannerConfigDTO config;
        try
        {
            using var db = dbFactory.CreateDbContext(alias);
            var memo = db.Parametros.AsNoTracking()
                .Where(p => p.Codigo == Codigo)
                .Select(p => p.Memo1)
                .FirstOrDefault();
            config = Deserializar(memo);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "CRM Planner: no se pudo leer la configuración de {Alias}", alias);
            // With no cache entry, hit is the default tuple and its Config is null, so a fresh
            // default configuration is returned instead.
            return hit.Config ?? new CrmPlannerConfigDTO();
        }

        Cache[key] = (config, DateTime.UtcNow.AddMinutes(2));
        return config;
    }

    public static async Task<CrmPlannerConfigDTO> CambiarAsync(ISabioDbContextFactory dbFactory, string alias, Action<CrmPlannerConfigDTO> cambio, CancellationToken ct)
    {
        // The turn lasts until the method ends, so concurrent changes for the same alias cannot
        // overwrite each other's read-modify-write.
        using var _ = await Turnos.TomarAsync(Clave(alias), ct);

        await using var db = dbFactory.CreateDbContext(alias);
        var empresa = await db.Empresas.AsNoTracking().OrderBy(e => e.Numero).Select(e => e.Numero).FirstOrDefaultAsync(ct);

        var registro = await db.Parametros.FirstOrDefaultAsync(p => p.Empres == empresa && p.Codigo == Codigo, ct);
        var config = Deserializar(registro?.Memo1);
        // The callback edits the deserialized object in place; that same object is serialized,
        // cached and returned.
        cambio(config);

        if (registro == null)
        {
            registro = new ParametrosModel { Empres = empresa, Codigo = Codigo, Descri = "Planner del CRM" };
            db.Parametros.Add(registro);
        }

        registro.Memo1 = JsonSerializer.Serialize(config, Json);
        await db.SaveChangesAsync(ct);

        Cache[Clave(alias)] = (config, DateTime.UtcNow.AddMinutes(2));
        return config;
    }

    private static CrmPlannerConfigDTO Deserializar(string? memo)
    {
        var config = string.IsNullOrWhiteSpace(memo)
            ? new CrmPlannerConfigDTO()
            : JsonSerializer.Deserialize<CrmPlannerConfigDTO>(memo, Json) ?? new CrmPlannerConfigDTO();

        // A missing or empty label list is replaced by the defaults, so callers always get labels.
        if (config.Etiquetas is not { Count: > 0 })
            config.Etiquetas = CrmPlanner.EtiquetasPorDefecto();
        // Leaders whose account, type or user is not positive are discarded.
        config.Lideres = (config.Lideres ?? new()).Where(l => l.Cuenta > 0 && l.Tipo > 0 && l.Usuario > 0).ToList();
        config.Etapas = (config.Etapas ?? new()).Where(e => e.Numero > 0).ToList();
        // Orden por tipo de proyecto sin tipo real o sin etapas no significa nada
        config.Ordenes = (config.Ordenes ?? new()).Where(o => o.Tipo > 0 && o.Etapas is { Count: > 0 }).ToList();
        return config;
    }

    /// <summary>
    /// " Ventas " and "ventas" map to the same cache and lock key.
    /// </summary>
    private static string Clave(string alias) => alias.Trim().ToLowerInvariant();
}
