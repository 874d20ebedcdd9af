using System.Collections.Concurrent;
using System.Text.Json;
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Services.CRM.AgentesIA
{
    /// <summary>
    /// Lee la configuración de los agentes de IA de la bandeja: una fila de
    /// Parametros por alias, con los agentes en JSON.
    /// </summary>
    public sealed class CrmAgentesIAConfig : ICrmAgentesIAConfig
    {
        /// <summary>
        /// Row code in Parametros that holds the agents' JSON; reads and saves both match on it, so
        /// changing it orphans every stored configuration.
        /// </summary>
        public const string Codigo = "CRMAGENTIA";

        /// <summary>
        /// A successful read is reused for one minute, so a save made by another server instance
        /// can take up to a minute to show here.
        /// </summary>
        private static readonly TimeSpan Vigencia = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Web defaults make property names camelCase and case-insensitive on read, so stored JSON
        /// keys need not match the DTO casing.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        /// <summary>
        /// Key is the trimmed lower-case alias; the comparer also ignores case, so " Acme" and
        /// "acme" share one entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, (CrmAgentesIAConfigDTO Config, DateTime HastaUtc)> _cache;
        private ISabioDbContextFactory dbFactory;

        public CrmAgentesIAConfig(ISabioDbContextFactory dbFactory)
        {
            this.dbFactory = dbFactory;
            _cache = new(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// La lee de la base, ignorando mayúsculas y minúsculas en el nombre.
        /// Si la base no responde se manda la última configuración conocida,
        /// o, la primera vez, una vacía.
        /// </summary>
        public CrmAgentesIAConfigDTO Leer(string alias)
        {
            // Normalised the same way as in GuardarAsync so reads and saves hit the same cache
            // entry; a null alias throws here.
            alias = alias.Trim().ToLowerInvariant();
            if (_cache.TryGetValue(alias, out var guardada) && guardada.HastaUtc > DateTime.UtcNow)
                return guardada.Config;

            CrmAgentesIAConfigDTO config;
            try {
                using var db = dbFactory.CreateDbContext(alias);
                var json = db.Parametros.AsNoTracking()
                    .Where(p => p.Codigo == Codigo)
                    .Select(p => p.Memo1)
                    .FirstOrDefault();
                // A missing row, blank text or JSON literal null all become an empty
                // configuration, and that empty result is cached like any other.
                config = string.IsNullOrWhiteSpace(json)
                    ? new CrmAgentesIAConfigDTO()
                    : JsonSerializer.Deserialize<CrmAgentesIAConfigDTO>(json, Json) ?? new CrmAgentesIAConfigDTO();
            } catch (Exception ex) when(ex is not OperationCanceledException) {
                MyLogger.logger.Warning(ex,
                    "CRM: no se pudo leer la configuración de los agentes de IA de {Alias}", alias);
                // Falls back to the last cached configuration even if expired; with nothing cached
                // yet, an empty one means no agents.
                config = _cache.TryGetValue(alias, out var ultima) ? ultima.Config : new CrmAgentesIAConfigDTO();
                // The fallback is kept only ten seconds, so the database is retried soon instead
                // of serving stale settings for a full minute.
                _cache[alias] = (config, DateTime.UtcNow.AddSeconds(10));
                return config;
            }

            _cache[alias] = (config, DateTime.UtcNow.Add(Vigencia));
            return config;
        }

        /// <summary>
        /// Guarda la configuración de los agentes y deja el caché al día.
        /// </summary>
        public async Task GuardarAsync(string alias, CrmAgentesIAConfigDTO config, CancellationToken ct = default)
        {
            alias = alias.Trim().ToLowerInvariant();
            await using var db = dbFactory.CreateDbContext(alias);
            // Tracked query, so changing Memo1 on an existing row is picked up by
            // SaveChangesAsync.
            var parametro = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == Codigo, ct);
            if (parametro == null)
            {
                // The new row takes the number of the first company found, or 1 when the table is
                // empty.
                var empresa = await db.Empresas.AsNoTracking().Select(e => (short?)e.Numero).FirstOrDefaultAsync(ct);
                parametro = new ParametrosModel
                {
                    Empres = empresa ?? (short)1,
                    Codigo = Codigo,
                    Descri = "CRM: agentes de IA de la bandeja",
                };
                db.Parametros.Add(parametro);
            }
            parametro.Memo1 = JsonSerializer.Serialize(config, Json);
            await db.SaveChangesAsync(ct);
            // The cache is updated only after the save succeeds; if saving throws, the old entry
            // stays.
            _cache[alias] = (config, DateTime.UtcNow.Add(Vigencia));
        }

        /// <summary>True si un agente del CRM está dado de alta como agente de IA.</summary>
        public bool EsAgenteIA(string alias, int agenteCrm)
            => agenteCrm > 0 && Leer(alias).Agentes.Any(a => a.AgenteCrm == agenteCrm);

        /// <summary>
        /// El agente que atiende por un canal: el primero dado de alta que lo
        /// tiene y que no está apagado.
        /// </summary>
        public CrmAgenteIADTO DelCanal(string alias, string canal)
            => Leer(alias).Agentes.FirstOrDefault(a =>
                a.Modo != "apagado"
                && a.Canales.Contains(canal, StringComparer.OrdinalIgnoreCase));
    }
}
