/*
 * Static helpers for the accounts service. They map a stored account record to the client DTO,
 * mark clients whose orders are blocked, and check whether a user's type and id claims give access
 * to a client. They also build a key/value filter for current-account queries, record field
 * changes as text pairs, and trim text to a column width. The last helper titles a batch of
 * additions and changes. The class also holds static cache lifetimes and a map of semaphores keyed
 * by string.
 */
using System.Collections;
using QuataTia.DTOs.Cuentas;
using QuataTia.DTOs.Cuentas.ABM;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Caching.Memory;
using SabioAPI.Interfaces;
using System.Collections.Concurrent;

namespace SabioAPI.Services
{
    public partial class CuentasService : ServiceErrorBase, ICuentasService
    {
        /// <summary>
        /// Copies the record field by field into a new DTO, so the DTO shares no reference to the
        /// model itself; the model's Cuenta goes to CUENTA1.
        /// </summary>
        private static CuentaClienteDTO MapCuentasModelToCuentaClienteDTO(CuentasModel model)
        {
            // Nullable booleans (HABILI, BOOLE1, BOOLE2, NOPERC) become shorts: true gives 1,
            // false gives 0, null stays null.
            return new CuentaClienteDTO
            {
                NUMINT = model.Numint,
                TIPO = model.Tipo,
                NUMERO = model.Numero,
                NOMBRE = model.Nombre,
                DENOMI = model.Denomi,
                DOMICI = model.Domici,
                BARRIO = model.Barrio,
                LOCALI = model.Locali,
                CODPOS = model.Codpos,
                TELEFO = model.Telefo,
                FAX = model.Fax,
                MOVIL = model.Movil,
                MAIL = model.Mail,
                WWW = model.Www,
                ZONA = model.Zona,
                REPRES = model.Repres,
                ACTIVI = model.Activi,
                IDENTI = model.Identi,
                CUIT = model.Cuit,
                REGIVA = model.Regiva,
                REGIBR = model.Regibr,
                REGGAN = model.Reggan,
                INGBRU = model.Ingbru,
                FECALT = model.Fecalt,
                OBSERV = model.Observ,
                CATEGO = model.Catego,
                HABILI = model.Habili.HasValue ? (short)(model.Habili.Value ? 1 : 0) : null,
                CAUSA = model.Causa,
                TRANSP = model.Transp,
                NROPRO = model.Nropro,
                CONGAN = model.Congan,
                BANCO = model.Banco,
                CBU = model.Cbu,
                RESPON = model.Respon,
                PATH = model.Path,
                FECNAC = model.Fecnac,
                VENDED = model.Vended,
                CUENTA1 = model.Cuenta,
                NROCAI = model.Nrocai,
                FECCAI = model.Feccai,
                ALIIBR = model.Aliibr,
                TEXTO1 = model.Texto1,
                TEXTO2 = model.Texto2,
                NUMER1 = model.Numer1,
                NUMER2 = model.Numer2,
                FECHA1 = model.Fecha1,
                FECHA2 = model.Fecha2,
                BOOLE1 = model.Boole1.HasValue ? (short)(model.Boole1.Value ? 1 : 0) : null,
                BOOLE2 = model.Boole2.HasValue ? (short)(model.Boole2.Value ? 1 : 0) : null,
                MONEDA = model.Moneda,
                WOOID = model.Wooid,
                PERMISO = model.Permiso,
                PASSWD = model.Passwd,
                ACTIVO = model.Activo,
                NOPERC = model.Noperc.HasValue ? (short)(model.Noperc.Value ? 1 : 0) : null
            };
        }

        /// <summary>
        /// Marca en memoria, sobre los clientes cargados, los del tipo indicado como clientes con
        /// pedidos bloqueados, junto con el mensaje de bloqueo.
        /// </summary>
        private static void AplicarFlagsPedidosBloqueados(IEnumerable<CuentaClienteDTO> cuentas, short tipoBloqueado, string mensajeBloqueo)
        {
            // A type of zero or below means nothing is blocked, so no DTO is touched.
            if (tipoBloqueado <= 0)
            {
                return;
            }
            // Changes the DTOs in place. Non-matching entries keep whatever flag and message they
            // already had, since nothing is reset.
            foreach (var c in cuentas)
            {
                if (c.TIPO == tipoBloqueado)
                {
                    c.PEDIDOS_BLOQUEADOS = true;
                    c.MSG_PEDIDOS_BLOQ = mensajeBloqueo;
                }
            }
        }

        private static bool TienePermisoSobreCliente(CuentaClienteDTO cliente, string tipoUsuarioClaim, string userIdClaim)
        {
            // int.Parse throws if the claim is not an integer, unlike the TryParse checks on the
            // user id below.
            int tipo = int.Parse(tipoUsuarioClaim);
            // Types 0 and 3 are allowed every client without looking at the user id.
            if (tipo == 0 || tipo == 3) return true;
            // For type 1 the user id must equal the client's NUMINT; for example, claim "42"
            // allows only the client whose NUMINT is 42.
            if (tipo == 1 && !string.IsNullOrEmpty(userIdClaim) && int.TryParse(userIdClaim, out int ti))
                return cliente.NUMINT == ti;
            // For type 2 the id is compared with VENDED as a short, so an id above 32767 fails to
            // parse and access is denied.
            if (tipo == 2 && !string.IsNullOrEmpty(userIdClaim) && short.TryParse(userIdClaim, out short v))
                return cliente.VENDED == v;
            // Any other type, or an empty or unparsable id, denies access.
            return false;
        }

        /// <summary>
        /// Zero, DateTime.MinValue and false count as unset and are left out. A filter with every
        /// field at its default gives an empty dictionary, and the keys equal the property names.
        /// </summary>
        internal static Dictionary<string, object> CrearFiltroPorCuenta(FiltroCtaCtesModel filtros)
        {
            Dictionary<string, object> filtro = new();
            if (filtros.TIPCTA != 0)
            {
                filtro.Add("TIPCTA", filtros.TIPCTA);
            }
            if (filtros.CUENTA != 0)
            {
                filtro.Add("CUENTA", filtros.CUENTA);
            }
            if (filtros.FECDSD != DateTime.MinValue)
            {
                filtro.Add("FECDSD", filtros.FECDSD);
            }
            if (filtros.FECHST != DateTime.MinValue)
            {
                filtro.Add("FECHST", filtros.FECHST);
            }
            if (filtros.COMPEN)
            {
                filtro.Add("COMPEN", filtros.COMPEN);
            }
            if (filtros.REALES)
            {
                filtro.Add("REALES", filtros.REALES);
            }
            if (filtros.PRESUP)
            {
                filtro.Add("PRESUP", filtros.PRESUP);
            }
            return filtro;
        }

        /// <summary>
        /// Lookup caches expire after ten minutes.
        /// </summary>
        private static readonly TimeSpan CacheExpirationAbmLookups = TimeSpan.FromMinutes(10);

        #region Alta de cliente

        private static readonly TimeSpan CacheAltaRapida = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Keys compare ignoring case, so "ABC" and "abc" get the same semaphore.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> AltasPorEmpresa = new(StringComparer.OrdinalIgnoreCase);
        private static readonly TimeSpan CACHE_EXPIRATION_CLIENTES = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Anota el cambio de un campo (valor anterior y nuevo como texto) si los valores difieren.
        /// </summary>
        private static void RegistrarCambio(string key, object? antes, object? despues, Dictionary<string, (string, string)> cambios)
        {
            // Null becomes an empty string, so a change between null and "" is not recorded.
            string anterior = antes?.ToString() ?? "";
            string nuevo = despues?.ToString() ?? "";
            if (anterior != nuevo)
            {
                // The indexer overwrites an earlier entry for the same key instead of throwing the
                // way Add would.
                cambios[key] = (anterior, nuevo);
            }
        }

        /// <summary>
        /// Normaliza un texto: recorta y devuelve null si quedó vacío (respeta la longitud del campo).
        /// </summary>
        internal static string? Norm(string? s, int max)
        {
            string t = (s ?? "").Trim();
            // Norm("  abcdef ", 4) gives "abcd", and Norm("   ", 10) gives null. With max 0 a
            // non-blank text gives "" rather than null.
            return t.Length == 0 ? null : (t.Length > max ? t[..max] : t);
        }

        #endregion

        #region Sync grid + ABM masivo

        /// <summary>
        /// N0 uses the current culture's thousands separator, and the singular is chosen only when
        /// a count is exactly 1. For example, (3, 2) gives "Alta de 3 cuentas y cambio de 2".
        /// </summary>
        private static string TituloDelLote(int altas, int cambios)
        {
            if (altas > 0 && cambios > 0)
            {
                return $"Alta de {altas:N0} {(altas == 1 ? "cuenta" : "cuentas")} y cambio de {cambios:N0}";
            }
            if (altas > 0)
            {
                return $"Alta de {altas:N0} {(altas == 1 ? "cuenta" : "cuentas")}";
            }
            // When both counts are zero this still returns "Cambio de 0 cuentas".
            return $"Cambio de {cambios:N0} {(cambios == 1 ? "cuenta" : "cuentas")}";
        }

        #endregion

    }
}
