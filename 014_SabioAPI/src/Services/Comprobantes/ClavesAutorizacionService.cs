/*
 * Checks the authorization passwords that gate certain parameters for each alias. The expected
 * password is read by reflection from a named property of that parameter's ParametrosModel row,
 * which comes from sistemaConfigService. ValidarAsync counts tries per alias, current user and
 * parameter in a shared static MemoryCache guarded by a lock, and reserves a slot before
 * comparing. After five counted tries it refuses until the entry expires. A correct password
 * clears the counter, a parameter with no stored password passes and returns its slot, and
 * failures are logged through eventos.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Caching.Memory;
using SabioDbContext;
using SabioAPI.Services.Diagnostics;

namespace SabioAPI.Services.Comprobantes
{
    public sealed class ClavesAutorizacionService : ServiceErrorBase, IClavesAutorizacionService
    {
        #region Campos y propiedades

        // Lo que tipea el usuario se compara contra el campo del registro de parámetros.
        private static readonly Dictionary<string, string> CampoClave =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["AVISFECVEN"] = "Texto1",
                ["CLALIMICTA"] = "Texto1",
                ["CLASTKNEGA"] = "Texto1",
                ["VALIDOOBRA"] = "Memo2",
                ["EXCEDOCC"]   = "Texto1",
                ["MODOSEGURO"] = "Texto1"
            };

        // Los intentos fallidos se llevan por usuario y por parámetro. Son 5
        // y después, 5 minutos de bloqueo.
        private static readonly MemoryCache Intentos = new MemoryCache(new MemoryCacheOptions());
        /// <summary>
        /// Guards each read-then-write of the counter so two concurrent tries cannot both read the
        /// same count.
        /// </summary>
        private static readonly object CandadoIntentos = new object();
        private static readonly TimeSpan VentanaBloqueo = TimeSpan.FromMinutes(5);
        private const int IntentosMaximos = 5;

        private readonly ISistemaConfigService sistemaConfigService;
        private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor;
        private readonly EventosEnLogs eventos;

        public ClavesAutorizacionService(
            ISistemaConfigService sistemaConfigService,
            Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor,
            EventosEnLogs eventos)
        {
            this.sistemaConfigService = sistemaConfigService;
            this.httpContextAccessor = httpContextAccessor;
            this.eventos = eventos;
        }

        /// <summary>
        /// Exposes the map's keys, so lookups by these names are case-insensitive.
        /// </summary>
        public IReadOnlyCollection<string> ParametrosConClave => CampoClave.Keys;

        public string? PropiedadDeClave(string parametro)
        {
            // A null parametro is looked up as empty, which no key matches, so it returns null.
            return CampoClave.TryGetValue(parametro ?? string.Empty, out var propiedad)
                ? propiedad
                : null;
        }

        #endregion

        #region Metodos Publicos

        public async Task<bool> TieneClaveAsync(string alias, string parametro)
        {
            var clave = await ObtenerClaveAsync(alias, parametro);

            // A stored password of only spaces trims to empty and counts as no password.
            return !string.IsNullOrEmpty(clave);
        }

        public async Task<ResultadoClave> ValidarAsync(string alias, string parametro, string clave)
        {
            if (!CampoClave.ContainsKey(parametro ?? string.Empty))
            {
                return new ResultadoClave(false, "Ese tipo de autorización no existe.");
            }

            // For alias "A", claims TipoUsuario "U" and UserId "7", and parametro "excedocc", the
            // key is "claves-autorizacion:A:U-7:EXCEDOCC", so casing of the parameter shares one
            // counter.
            var claveBloqueo = $"claves-autorizacion:{alias}:{UsuarioActual()}:{parametro.ToUpperInvariant()}";
            int fallidos;

            // Each try takes its place in the counter before the password is compared. The expiry
            // counts from this try, so each try starts a new five-minute window.
            lock (CandadoIntentos)
            {
                // A missing or expired entry reads as zero tries.
                fallidos = Intentos.Get<int?>(claveBloqueo) ?? 0;
                if (fallidos < IntentosMaximos)
                {
                    Intentos.Set(claveBloqueo, fallidos + 1, VentanaBloqueo);
                }
            }

            // fallidos is the count before this try; once it reaches five nothing is written, so
            // blocked tries do not extend the expiry set by the last counted one.
            if (fallidos >= IntentosMaximos)
            {
                eventos.AnotarDeLaSesion("CLAVEMAL", $"Probó la clave de autorización {parametro} estando bloqueada por intentos.", parametro);
                return new ResultadoClave(false,
                    $"Demasiados intentos con clave incorrecta. Esperá {VentanaBloqueo.TotalMinutes:0} minutos y volvé a probar.");
            }

            var claveEsperada = await ObtenerClaveAsync(alias, parametro);

            // Sin clave cargada no se pide nada: el parametro pasa solo.
            if (string.IsNullOrEmpty(claveEsperada))
            {
                // Gives back the slot reserved above, so parameters without a password never use
                // up tries.
                lock (CandadoIntentos)
                {
                    var actuales = Intentos.Get<int?>(claveBloqueo) ?? 0;
                    if (actuales > 0)
                    {
                        Intentos.Set(claveBloqueo, actuales - 1, VentanaBloqueo);
                    }
                }

                return new ResultadoClave(true);
            }

            if (Iguales(clave ?? string.Empty, claveEsperada))
            {
                Intentos.Remove(claveBloqueo);

                return new ResultadoClave(true);
            }

            // The counter already holds this failure.

            var quedan = IntentosMaximos - fallidos - 1;

            // quedan counts the tries left after this failure: with fallidos 0 it is 4, and with
            // fallidos 4 it is 0, which gives the blocked message.
            eventos.AnotarDeLaSesion("CLAVEMAL", $"Clave de autorización {parametro} incorrecta" + (quedan > 0 ? $" (le quedan {quedan} intentos)." : ": se bloqueó por unos minutos."), parametro);

            var mensaje = quedan > 0
                ? quedan == 1
                    ? "Clave incorrecta. Te queda 1 intento."
                    : $"Clave incorrecta. Te quedan {quedan} intentos."
                : $"Clave incorrecta. Se bloqueó por {VentanaBloqueo.TotalMinutes:0} minutos.";

            return new ResultadoClave(false, mensaje);
        }

        #endregion

        #region Metodos Privados

        private async Task<string?> ObtenerClaveAsync(string alias, string parametro)
        {
            if (string.IsNullOrEmpty(parametro) || !CampoClave.TryGetValue(parametro, out var campo))
            {
                return null;
            }

            // The parameters for the alias are fetched on each call, including the call from
            // TieneClaveAsync.
            var parametros = await sistemaConfigService.GetParametrosAsync(alias);

            // The row lookup uses the upper-cased name, whatever casing the caller used.
            if (!parametros.TryGetValue(parametro.ToUpperInvariant(), out var fila))
            {
                return null;
            }

            // Picks Texto1 or Memo2 by name; a property that is missing or not a string yields
            // null, which means no password.
            var valor = typeof(ParametrosModel).GetProperty(campo)?.GetValue(fila) as string;

            return valor?.Trim();
        }

        private string UsuarioActual()
        {
            // Without an HttpContext or claims, both parts become "?", so all such callers share
            // one counter per alias and parameter.
            var usuario = httpContextAccessor.HttpContext?.User?.Claims;

            var tipo = usuario?.FirstOrDefault(c => c.Type == "TipoUsuario")?.Value ?? "?";
            var numero = usuario?.FirstOrDefault(c => c.Type == "UserId")?.Value ?? "?";

            return $"{tipo}-{numero}";
        }

        private static bool Iguales(string tipeada, string esperada)
        {
            // Comparación sin filtrar el tiempo de respuesta.
            var a = Encoding.UTF8.GetBytes(tipeada);
            var b = Encoding.UTF8.GetBytes(esperada);

            // FixedTimeEquals returns false for different lengths and otherwise checks every byte,
            // taking the same time wherever the first difference falls.
            return CryptographicOperations.FixedTimeEquals(a, b);
        }

        #endregion
    }
}
