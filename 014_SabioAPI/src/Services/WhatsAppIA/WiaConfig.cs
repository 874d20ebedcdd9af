using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Agenda;
using QuataTia.DTOs.WhatsAppIA;
using SabioDbContext;
using System.Collections.Concurrent;
using System.Text.Json;

namespace SabioAPI.Services.WhatsAppIA
{
    /// <summary>
    /// Lee y escribe la configuración de WhatsApp IA de cada empresa. Vive en el <c>Memo1</c> de dos
    /// renglones de <c>sab_parametros</c>: las líneas (cifradas) y las políticas por línea.
    /// </summary>
    /// <remarks>
    /// La empresa se toma de <c>sab_empresas</c> (la de número más bajo). Las lecturas se guardan en un
    /// cache corto con vigencia.
    /// </remarks>
    public sealed class WiaConfig : IWiaConfig
    {
        /// <summary>Renglón de <c>sab_parametros</c> con las líneas y sus credenciales, cifrado.</summary>
        public const string CodigoLineas = "WIALINEAS";

        /// <summary>Renglón de <c>sab_parametros</c> con las políticas por línea, en JSON, según el
        /// <c>Id</c> de cada línea.</summary>
        public const string CodigoPoliticas = "WIAPOLIT";

        /// <summary>Uso con el que se cifra la configuración de las líneas.</summary>
        private const string UsoCifrado = "whatsapp-ia";

        private static readonly TimeSpan Vigencia = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan Reintento = TimeSpan.FromSeconds(10);
        private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

        private readonly ConcurrentDictionary<string, (WiaConfigGuardada Valor, DateTime Hasta)> _lineas = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, (Dictionary<string, WiaPoliticaDTO> Valor, DateTime Hasta)> _politicas = new(StringComparer.OrdinalIgnoreCase);

        private readonly ISabioDbContextFactory dbFactory;
        private readonly IConfiguracionEmpresasService empresas;
        private readonly AgendaOAuth oauth;

        public WiaConfig(ISabioDbContextFactory dbFactory, IConfiguracionEmpresasService empresas, AgendaOAuth oauth)
        {
            this.dbFactory = dbFactory;
            this.empresas = empresas;
            this.oauth = oauth;
        }

        /// <summary>La configuración guardada para el alias, o <c>null</c> si no hay. Cache corto con vigencia;
        /// si la lectura falla, se devuelve lo último bueno (o <c>null</c>).</summary>
        public WiaConfigGuardada? Leer(string alias)
        {
            // The alias is lowercased here and in the save methods because it is both the cache
            // key and part of the encryption binding. A save and a later read must produce the
            // same binding.
            alias = alias.Trim().ToLowerInvariant();
            if (_lineas.TryGetValue(alias, out var en) && en.Hasta > DateTime.UtcNow)
            {
                // A cached null is returned as well, so a missing configuration does not reach the
                // database again until its expiry passes.
                return en.Valor;
            }

            // Whitelist ANTES de leer el memo de la empresa que elija el alias.
            if (!empresas.ListarAliasesLogin().Contains(alias, StringComparer.OrdinalIgnoreCase))
            {
                // A rejected alias is not cached, so the login list is consulted on every call for
                // it.
                return null;
            }

            WiaConfigGuardada? guardada = null;
            try
            {
                var memo = LeerMemo(alias, CodigoLineas);
                if (!string.IsNullOrWhiteSpace(memo))
                {
                    var claro = oauth.Descifrar(memo, UsoCifrado, Atadura(alias));
                    guardada = JsonSerializer.Deserialize<WiaConfigGuardada>(claro, JsonOpts);
                }
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                // Cambió Settings:Llave: la configuración guardada no se puede leer y se toma como ausente
                // hasta que venza la vigencia.
                MyLogger.logger.Error(ex, "WhatsApp IA: la configuración de {Alias} no se pudo descifrar (¿cambió Settings:Llave?)", alias);
                // A decryption failure caches null for the full minute and discards any earlier
                // good value, unlike the generic failure below.
                guardada = null;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "WhatsApp IA: no se pudo leer la configuración de {Alias}", alias);
                // Any other read failure keeps the last good value, or null if there is none, and
                // schedules a retry after 10 seconds instead of one minute.
                var previo = _lineas.TryGetValue(alias, out var e2) ? e2.Valor : null;
                _lineas[alias] = (previo, DateTime.UtcNow.Add(Reintento));
                return previo;
            }

            _lineas[alias] = (guardada, DateTime.UtcNow.Add(Vigencia));
            return guardada;
        }

        /// <summary>Guarda la configuración cifrada. Invalida el cache.</summary>
        public async Task GuardarAsync(string alias, WiaConfigGuardada config, CancellationToken ct = default)
        {
            alias = alias.Trim().ToLowerInvariant();
            var memo = oauth.Cifrar(JsonSerializer.Serialize(config, JsonOpts), UsoCifrado, Atadura(alias));
            await GuardarMemoAsync(alias, CodigoLineas, "WhatsApp con IA (líneas)", memo, ct);
            // Dropping the entry makes the next Leer reload from the database instead of serving
            // the value cached before this save.
            _lineas.TryRemove(alias, out _);
        }

        /// <summary>La política guardada de una línea, o una vacía si no la hay.
        /// Las claves del diccionario son las <c>WiaLinea.Id</c>, como en la config.</summary>
        public WiaPoliticaDTO Politica(string alias, string lineaId)
            => Politicas(alias).TryGetValue(lineaId, out var pol) ? pol : new WiaPoliticaDTO();

        /// <summary>Guarda la política de una línea, pasada por <see cref="WiaPoliticaNormas.Normalizar"/>,
        /// reescribiendo el diccionario entero. Invalida el cache.</summary>
        public async Task GuardarPoliticaAsync(string alias, string lineaId, WiaPoliticaDTO politica, CancellationToken ct = default)
        {
            alias = alias.Trim().ToLowerInvariant();
            // This copies the cached dictionary so that the edits below never change the instance
            // other readers hold from the cache.
            var politicas = new Dictionary<string, WiaPoliticaDTO>(Politicas(alias), StringComparer.OrdinalIgnoreCase)
            {
                [lineaId] = WiaPoliticaNormas.Normalizar(politica),
            };

            // Las que ya no están en la config (quitaron la línea) sobran: no se dejan colgadas.
            var lineas = Leer(alias)?.Lineas.Select(l => l.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The orphan keys are materialised with ToList because removing from a dictionary
            // while enumerating its keys would throw.
            foreach (var huerfana in politicas.Keys.Where(k => lineas != null && !lineas.Contains(k)).ToList())
            {
                politicas.Remove(huerfana);
            }

            var json = JsonSerializer.Serialize(politicas, JsonOpts);
            await GuardarMemoAsync(alias, CodigoPoliticas, "WhatsApp con IA (políticas)", json, ct);
            _politicas.TryRemove(alias, out _);
        }

        /// <summary>La línea y su configuración por número de cuenta (<c>WiaLinea.Cuenta</c>).
        /// <c>null</c> si no hay config o ninguna línea tiene esa cuenta.</summary>
        public (WiaConfigGuardada Config, WiaLineaGuardada Linea)? LineaDeCuenta(string alias, string cuenta)
        {
            if (string.IsNullOrWhiteSpace(cuenta))
            {
                return null;
            }

            var config = Leer(alias);
            var linea = config?.Lineas.FirstOrDefault(l => string.Equals(l.Cuenta, cuenta, StringComparison.OrdinalIgnoreCase));
            // A tuple is returned only when both the configuration and a line with that account
            // exist.
            return config != null && linea != null ? (config, linea) : null;
        }

        /// <summary>Las políticas de la empresa —un renglón de <c>sab_parametros</c>, un cache corto con
        /// vigencia igual que las líneas y el mismo rescate: si la lectura falla se devuelve lo último bueno.</summary>
        private Dictionary<string, WiaPoliticaDTO> Politicas(string alias)
        {
            alias = alias.Trim().ToLowerInvariant();
            if (_politicas.TryGetValue(alias, out var en) && en.Hasta > DateTime.UtcNow)
            {
                return en.Valor;
            }

            try
            {
                var memo = LeerMemo(alias, CodigoPoliticas);
                var systemJson = string.IsNullOrWhiteSpace(memo)
                    ? new Dictionary<string, WiaPoliticaDTO>()
                    : JsonSerializer.Deserialize<Dictionary<string, WiaPoliticaDTO>>(memo, JsonOpts) ?? [];
                // This re-wraps the deserialized dictionary with a case-insensitive comparer, so
                // that lookups by line Id match the other dictionaries here.
                var politicas = new Dictionary<string, WiaPoliticaDTO>(systemJson, StringComparer.OrdinalIgnoreCase);
                _politicas[alias] = (politicas, DateTime.UtcNow.Add(Vigencia));
                return politicas;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "WhatsApp IA: no se pudieron leer las políticas de {Alias}", alias);
                // With nothing cached, an empty dictionary is cached for 10 seconds, so Politica
                // returns default policies until the retry.
                var previo = _politicas.TryGetValue(alias, out var e2) ? e2.Valor : new Dictionary<string, WiaPoliticaDTO>(StringComparer.OrdinalIgnoreCase);
                _politicas[alias] = (previo, DateTime.UtcNow.Add(Reintento));
                return previo;
            }
        }

        /// <summary>El <c>Memo1</c> del renglón <paramref name="codigo"/> de la empresa de número más bajo
        /// del alias.</summary>
        private string LeerMemo(string alias, string codigo)
        {
            using var db = dbFactory.CreateDbContext(alias);
            var empresa = db.Empresas.AsNoTracking().OrderBy(e => e.Numero).Select(e => e.Numero).FirstOrDefault();
            return db.Parametros.AsNoTracking().Where(p => p.Empres == empresa && p.Codigo == codigo).Select(p => p.Memo1).FirstOrDefault();
        }

        /// <summary>Alta o actualización del renglón <paramref name="codigo"/> de la empresa del alias.</summary>
        private async Task GuardarMemoAsync(string alias, string codigo, string descripcion, string memo, CancellationToken ct)
        {
            await using var db = dbFactory.CreateDbContext(alias);
            var empresa = await db.Empresas.AsNoTracking().OrderBy(e => e.Numero).Select(e => e.Numero).FirstOrDefaultAsync(ct);
            // This query is tracked, unlike the others, so assigning Memo1 below is saved by
            // SaveChangesAsync.
            var renglon = await db.Parametros.FirstOrDefaultAsync(p => p.Empres == empresa && p.Codigo == codigo, ct);
            if (renglon == null)
            {
                // The description is written only when the row is created; an existing row keeps
                // its own.
                renglon = new ParametrosModel { Empres = empresa, Codigo = codigo, Descri = descripcion };
                db.Parametros.Add(renglon);
            }

            renglon.Memo1 = memo;
            await db.SaveChangesAsync(ct);
        }

        /// <summary>Atadura del cifrado: <c>{alias}|WIALINEAS</c>, para que lo cifrado quede ligado al alias
        /// y al renglón de las líneas.</summary>
        private static string Atadura(string alias) => $"{alias}|{CodigoLineas}";
    }
}
