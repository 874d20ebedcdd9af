using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Comunes;
using SabioDbContext;
using QuataTia.DTOs.CRM;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.Services.CRM
{
    /// <summary>
    /// La configuración del servicio del CRM: prioridades con sus plazos, estados de cierre,
    /// buzón, encuesta y seguimiento.
    ///
    /// Se guarda como JSON en la tabla de parámetros de la empresa y se cachea por alias.
    /// </summary>
    public class CrmServicioConfig : ICrmServicioConfig
    {
        /// <summary>
        /// El <see cref="ISabioDbContextFactory"/>.
        /// </summary>
        private ISabioDbContextFactory _dbFactory;

        /// <summary>
        /// El código del parámetro donde se guarda la configuración.
        /// </summary>
        public const string Codigo = "CRMSERV";

        /// <summary>
        /// La configuración leída de cada alias y cuándo vence.
        /// </summary>
        private readonly ConcurrentDictionary<string, (CrmServicioConfigDTO Config, DateTime Expira)> _cache;

        /// <summary>
        /// Inicializa una nueva instancia de la clase <c>CrmServicioConfig</c>.
        /// </summary>
        /// <param name="dbFactory">El llamado <see cref="ISabioDbContextFactory"/>.</param>
        public CrmServicioConfig(ISabioDbContextFactory dbFactory)
        {
            _dbFactory = dbFactory;
            // Keys are also lowercased before use, so the ignore-case comparer and the lowercasing
            // agree.
            _cache = new ConcurrentDictionary<string, (CrmServicioConfigDTO Config, DateTime Expira)>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// La instancia en uso, o <c>null</c> si todavía no hay una.
        /// </summary>
        public static ICrmServicioConfig? Actual { get; set; }

        /// <summary>
        /// Si el estado o el nombre es de cierre según la configuración del alias. Sin
        /// configuración disponible se decide sólo por el nombre.
        /// </summary>
        /// <param name="alias">El llamado <see cref="string"/>.</param>
        /// <param name="estado">El <see cref="int"/>.</param>
        /// <param name="nombre">El <see cref="string"/>.</param>
        /// <returns>
        /// <c>true</c> si es un estado de cierre.
        /// </returns>
        public static bool EsCierre(string? alias, int estado, string? nombre)
        {
            // Without an instance or an alias, there is no per-company list of closing states, and
            // only the name decides.
            if (Actual == null || string.IsNullOrWhiteSpace(alias))
            {
                return CrmPrioridades.EsNombreDeCierre(nombre);
            }

            return Actual.Leer(alias).EsCierre(estado, nombre);
        }

        /// <summary>
        /// Lee la configuración del alias, de la caché si todavía está vigente.
        /// </summary>
        /// <param name="alias">El llamado <see cref="string"/>.</param>
        /// <returns>
        /// El llamado <see cref="CrmServicioConfigDTO"/>.
        /// </returns>
        public CrmServicioConfigDTO Leer(string alias)
        {
            alias = alias.Trim().ToLowerInvariant();

            // Expired entries are not removed here, so a failed read can still fall back to the
            // last good configuration.
            if (_cache.TryGetValue(alias, out var cacheadoVigente) && cacheadoVigente.Expira > DateTime.UtcNow)
            {
                return cacheadoVigente.Config;
            }

            CrmServicioConfigDTO config;
            try
            {
                using var db = _dbFactory.CreateDbContext(alias);
                // The configuration belongs to the company with the lowest number. An empty
                // company table gives 0.
                var empresa = db.Empresas.AsNoTracking().OrderBy(e => e.Numero).Select(e => e.Numero).FirstOrDefault();
                var memo = db.Parametros
                    .AsNoTracking()
                    .Where(p => p.Empres == empresa && p.Codigo == Codigo)
                    .Select(p => p.Memo1)
                    .FirstOrDefault();

                // A missing value, or JSON that deserialises to null, yields the defaults. Invalid
                // JSON throws and lands in the catch.
                config = string.IsNullOrWhiteSpace(memo)
                    ? new CrmServicioConfigDTO()
                    : JsonSerializer.Deserialize<CrmServicioConfigDTO>(memo, Json) ?? new CrmServicioConfigDTO();
                Normalizar(config);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "CRM: no se pudo leer la configuración del servicio de {Alias}", alias);

                // Se sigue con lo que se tenía (o los valores por defecto) y no se vuelve a
                // intentar la lectura por diez segundos.
                var antiguo = _cache.TryGetValue(alias, out var viejaTupla) ? viejaTupla.Config : new CrmServicioConfigDTO();
                // The fallback is cached for 10 seconds, so a database that keeps failing is
                // queried at most once per alias in that time.
                _cache[alias] = (antiguo, DateTime.UtcNow.AddSeconds(10));
                return antiguo;
            }

            // A good read is kept for one minute.
            _cache[alias] = (config, DateTime.UtcNow.Add(Vigencia));
            return config;
        }

        /// <summary>
        /// Guarda la configuración del alias y descarta la que estaba en caché.
        /// </summary>
        /// <param name="alias">El llamado <see cref="string"/>.</param>
        /// <param name="config">El llamado <see cref="CrmServicioConfigDTO"/>.</param>
        /// <param name="ct">El llamado <see cref="CancellationToken"/>.</param>
        /// <returns>
        /// El trabajo asíncrono.
        /// </returns>
        public async Task GuardarAsync(string alias, CrmServicioConfigDTO config, CancellationToken ct = default)
        {
            alias = alias.Trim().ToLowerInvariant();
            Normalizar(config);

            // Estos campos no se guardan.
            config.PuedeEditar = false;
            config.UsuarioBuzonCrmNombre = null;

            // The context is disposed in finally, so it is released even if the save or the
            // cancellation throws.
            var db = _dbFactory.CreateDbContext(alias);
            try
            {
                var empresa = await db.Empresas.AsNoTracking().OrderBy(e => e.Numero).Select(e => e.Numero).FirstOrDefaultAsync(ct);

                // This query is tracked, so changing Memo1 on an existing row becomes an update on
                // save.
                var parametro = await db.Parametros.FirstOrDefaultAsync(p => p.Empres == empresa && p.Codigo == Codigo, ct);
                if (parametro == null)
                {
                    parametro = new ParametrosModel { Empres = empresa, Codigo = Codigo, Descri = "Servicio del CRM" };
                    db.Parametros.Add(parametro);
                }

                parametro.Memo1 = JsonSerializer.Serialize(config, Json);
                await db.SaveChangesAsync(ct);

                // The cache is cleared only after a successful save. On failure, the previously
                // cached value stays.
                _cache.TryRemove(alias, out _);
            }
            finally
            {
                await db.DisposeAsync();
            }
        }

        /// <summary>
        /// Completa y acota los valores de la configuración: las prioridades son siempre las
        /// de <c>CrmPrioridades.PorDefecto()</c> con los datos guardados encima, y los plazos
        /// no quedan negativos.
        /// </summary>
        /// <param name="config">El llamado <see cref="CrmServicioConfigDTO"/>.</param>
        private static void Normalizar(CrmServicioConfigDTO config)
        {
            var sinVencimientos = CrmPrioridades.PorDefecto();
            // The stored list always has exactly the default priorities. Numbers outside the
            // defaults are dropped, and missing ones take the default values.
            config.Prioridades = sinVencimientos
                .Select(d =>
                {
                    var dada = config.Prioridades?.FirstOrDefault(p => p.Numero == d.Numero);
                    return dada == null ? d : new CrmPrioridadDTO
                    {
                        Numero = d.Numero,
                        Nombre = string.IsNullOrWhiteSpace(dada.Nombre)
                            ? d.Nombre
                            : dada.Nombre.Trim(),
                        PrimeraRespuestaMinutos = Math.Max(0, dada.PrimeraRespuestaMinutos),
                        ResolucionHoras = Math.Max(0, dada.ResolucionHoras),
                    };
                })
                .ToList();

            // Zero, negative and repeated states are removed.
            config.EstadosCierre = (config.EstadosCierre ?? new System.Collections.Generic.List<int>())
                .Where(e => e > 0)
                .Distinct()
                .ToList();

            config.BuzonCrm = string.IsNullOrWhiteSpace(config.BuzonCrm) ? null : config.BuzonCrm.Trim().ToLowerInvariant();

            config.TextoEncuesta = string.IsNullOrWhiteSpace(config.TextoEncuesta) ? null : config.TextoEncuesta.Trim();

            // Limited to 0 to 2160 hours (90 days). Zero turns the waiting state off.
            config.SeguimientoHorasSinRespuesta = Math.Clamp(config.SeguimientoHorasSinRespuesta, 0, 24 * 90);
            // Limited to 0 to 720 hours (30 days). Zero turns automatic closing off.
            config.SeguimientoHorasParaCerrar = Math.Clamp(config.SeguimientoHorasParaCerrar, 0, 24 * 30);
            config.SeguimientoTextoRecordatorio = string.IsNullOrWhiteSpace(config.SeguimientoTextoRecordatorio)
                ? null : config.SeguimientoTextoRecordatorio.Trim();
        }

        /// <summary>Cuánto vale una configuración leída antes de volver a leerla.</summary>
        private static readonly TimeSpan Vigencia = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Las opciones de JSON, que no distinguen mayúsculas en los nombres de las propiedades.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
    }
}
