/*
 * Turns a request to grant use-case codes to a user group into a pending preview item, and later
 * applies that item through the users service in add mode. The group is resolved in memory from
 * all groups of the alias's database: first an exact case-insensitive name, then a unique
 * accent-insensitive equal name, then a unique accent-insensitive substring.
 * ProponerOtorgarGrupoAsync packs the request into PayloadJson with Empaquetar, and
 * AplicarOtorgarGrupoAsync unpacks it with Desempaquetar, so both must agree on
 * UsuarioGrabarGrupoRequestDTO. Helpers in the same file find free use-case codes, apply
 * web-visibility items, check the permission to modify use cases, and format paths and lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Npgsql;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public sealed partial class ConfiguracionIAService : ServiceErrorBase, IConfiguracionIAService
    {
        public async Task<ConfiguracionBorradorResultDTO> ProponerOtorgarGrupoAsync(string alias, string grupo, IReadOnlyList<string> codigos, ConfiguracionWriteSesion sesion, CancellationToken ct)
        {
            // Codes are trimmed and uppercased, blanks are dropped and duplicates are removed, so
            // [" abc", "ABC", null] becomes ["ABC"]. An input left with no codes fails before the
            // database is opened.
            var lista = codigos.Select(c => (c ?? string.Empty).Trim().ToUpperInvariant())
                .Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (lista.Count == 0)
                return Fallo(alias, sesion, "No hay casos de uso para otorgar al grupo.");

            await using var db = _db.CreateDbContext(alias);
            // Every group is loaded because the accent-insensitive comparisons below run through
            // CompareInfo in memory.
            var grupos = await db.Grupos.AsNoTracking().ToListAsync(ct);
            // Sin distinguir tildes ni mayúsculas: como lo escribe el humano.
            var buscada = (grupo ?? string.Empty).Trim();
            // With IgnoreNonSpace, diacritics are ignored, so "credito" compares equal to
            // "Crédito".
            var comparar = CultureInfo.InvariantCulture.CompareInfo;
            var coincidentes = grupos.Where(g => comparar.Compare(
                (g.Nombre ?? "").Trim(), buscada,
                CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) == 0).ToList();
            // An exact case-insensitive name wins even when several groups match without accents.
            // Otherwise an accent-insensitive match is used only when it is the single one.
            var existente = grupos.FirstOrDefault(g =>
                string.Equals((g.Nombre ?? "").Trim(), buscada, StringComparison.OrdinalIgnoreCase))
                ?? (coincidentes.Count == 1 ? coincidentes[0] : null);
            // The substring search runs only when no name matched at all, and it uses the
            // untrimmed name. "credito" picks "Créditos y cobranzas" only if no other group
            // contains it; with two or more hits it falls through to the not-found message.
            if (existente == null && coincidentes.Count == 0)
            {
                // Ninguno calza, pero el humano sigue sin acentos y el grupo los lleva: se
                // prueba contenido, igual de sin distinguir tildes.
                var aproximados = grupos.Where(g => comparar.IndexOf(
                    g.Nombre ?? "", buscada,
                    CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0).ToList();
                if (aproximados.Count == 1)
                    existente = aproximados[0];
            }
            // Several accent-insensitive matches and no exact one: the call fails and lists the
            // candidates instead of guessing.
            if (existente == null && coincidentes.Count > 1)
                return Fallo(alias, sesion,
                    $"«{buscada}» coincide, sin tildes, con {coincidentes.Count} grupos: "
                    + string.Join(", ", coincidentes.Select(g => "«" + (g.Nombre ?? "").Trim() + "»"))
                    + ". Pasá el nombre exacto del que va; si no está claro, que Selrovik pregunte "
                    + "con `elegir`.");
            // The message lists at most 30 non-empty group names.
            if (existente == null)
                return Fallo(alias, sesion,
                    "No hay un grupo «" + buscada + "». Grupos de esta empresa: "
                    + string.Join(", ", grupos.Select(g => (g.Nombre ?? "").Trim()).Where(n => n.Length > 0).Take(30))
                    + ". Preguntale al humano a cuál va, o si hay que crearlo (eso es del oficio de usuarios).");

            var nombre = (existente.Nombre ?? "").Trim();
            // This request is stored as is and replayed later by AplicarOtorgarGrupoAsync. "sumar"
            // adds the codes to the group's package.
            var pedido = new UsuarioGrabarGrupoRequestDTO
            {
                Nombre = nombre,
                Pistas = lista,
                // Suma: se AGREGAN al grupo, no reemplazan lo que tenia.
                Modo = "sumar",
                SoloEsteGrupo = false
            };

            // Huella is built from the type, the trimmed group name and the comma-joined
            // normalized codes, so repeating the same grant yields the same value.
            var item = new ConfiguracionIAPreviaStore.Item
            {
                Tipo = TipoOtorgarGrupo,
                Destino = "grupo:" + nombre,
                Accion = "alta",
                Titulo = $"Dar al grupo {nombre} {lista.Count} {(lista.Count == 1 ? FamiliaCasoUso : "casos de uso")}",
                Resumen = string.Join(", ", lista),
                Advertencias = new List<string>
                {
                    "Se suman al paquete del grupo: lo que ya tenía queda. Va después de crear los casos de uso."
                },
                Detalles = lista.Select(c => "Otorga: " + c).ToList(),
                PayloadJson = ConfiguracionIAPreviaStore.Empaquetar(pedido),
                Huella = Huella(TipoOtorgarGrupo, nombre, string.Join(",", lista)),
                TurnId = sesion.TurnId
            };
            // Nothing touches the group yet; the item only waits in the preview for this session
            // and alias until it is applied.
            Guardar(alias, sesion, item);
            return Ok(alias, sesion, $"Permiso al grupo {nombre} en la tarjeta: {lista.Count} casos de uso, después de crearlos.");
        }

        /// <summary>
        /// Replays the stored request with aplicarDirecto set, and reports the result as (ok,
        /// error, warning). GetRequiredService resolves the users service at call time and throws
        /// if it is not registered.
        /// </summary>
        private async Task<(bool ok, string error, string advertencia)> AplicarOtorgarGrupoAsync(string alias, ConfiguracionIAPreviaStore.Item item, ConfiguracionWriteSesion sesion, CancellationToken ct)
        {
            var pedido = ConfiguracionIAPreviaStore.Desempaquetar<UsuarioGrabarGrupoRequestDTO>(item.PayloadJson);
            if (pedido == null)
                return (false, "No pude reconstruir el permiso al grupo.", null);
            var usuarios = _services.GetRequiredService<IUsuariosIAService>();
            var res = await usuarios.GrabarGrupoAsync(alias, pedido,
                new UsuarioWriteSesion(sesion.SessionId, sesion.TurnId, sesion.Usuario), ct, aplicarDirecto: true);
            // «No cambia nada» es estar los casos de uso en el grupo: el grupo ya tenia (o
            // recibio antes) exactamente todo. No es un fallo de lo que se pidio.
            if (!res.Success && (res.Mensaje ?? "").Contains("no cambia nada", StringComparison.OrdinalIgnoreCase))
                return (true, null, "el grupo " + pedido.Nombre + " ya tenía esos casos de uso");
            // Any other failure is reported with the service message, or with a fixed text when
            // the message is null.
            return res.Success
                ? (true, null, null)
                : (false, res.Mensaje ?? "No pude otorgarlo al grupo.", null);
        }

        /// <summary>
        /// Uno solo: usa la raiz si no esta tomada, y si no le pega un numero al final,
        /// truncando por atras lo que haga falta.
        /// </summary>
        private async Task<string> CodigoLibreAsync(SabioDbContext.SabioDbContext db, string texto, ConfiguracionWriteSesion sesion, string alias, CancellationToken ct)
        {
            // The root is built from the text, limited to 10 characters. The result is the root
            // when it is free, otherwise the first free numbered variant, and an empty string when
            // the root is empty or variants 2 to 99 are all taken.
            var tomados = await CodigosTomadosAsync(db, sesion, alias, ct);
            return Libres(SoloLetras(texto, 10), tomados, 1).FirstOrDefault() ?? string.Empty;
        }

        private async Task<string> SugerenciasAsync(SabioDbContext.SabioDbContext db, string codigo, ConfiguracionWriteSesion sesion, string alias, CancellationToken ct)
        {
            var tomados = await CodigosTomadosAsync(db, sesion, alias, ct);
            // Up to three free codes, returned as a ready-to-append sentence, or an empty string
            // when none is found.
            var libres = Libres(SoloLetras(codigo, 10), tomados, 3);
            return libres.Count == 0 ? string.Empty : " Libres: " + string.Join(", ", libres) + ".";
        }

        private async Task<HashSet<string>> CodigosTomadosAsync(SabioDbContext.SabioDbContext db, ConfiguracionWriteSesion sesion, string alias, CancellationToken ct)
        {
            // Stored codes are trimmed and uppercased. Pending creation Destinos are added as they
            // are; the set ignores case, but those Destinos are not trimmed.
            var enBase = await db.Usecase.AsNoTracking().Select(u => u.Codigo).ToListAsync(ct);
            var tomados = enBase.Select(c => (c ?? "").Trim().ToUpperInvariant())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Las altas POR APLICAR tambien cuentan: un alta ve el codigo que otra
            // anterior todavia va a crear.
            foreach (var a in _previa.Items(sesion, alias).Where(i => i.Tipo == TipoCasoUso && i.Accion == "alta"))
                tomados.Add(a.Destino);
            return tomados;
        }

        /// <summary>La raiz, y si no el numero al final, truncando por atras lo que haga falta.</summary>
        private static List<string> Libres(string raiz, HashSet<string> tomados, int cuantos)
        {
            var libres = new List<string>();
            // An empty root yields no candidates at all.
            if (raiz.Length == 0) return libres;
            if (!tomados.Contains(raiz)) libres.Add(raiz);
            // Numbering starts at 2 and stops at 99 or once enough codes are collected. When the
            // root is taken, every result is a numbered variant.
            for (var n = 2; libres.Count < cuantos && n < 100; n++)
            {
                var sufijo = n.ToString(CultureInfo.InvariantCulture);
                // The root is cut so that root plus suffix fits in 10 characters: "FACTURACIO"
                // with 2 gives "FACTURACI2", and with 10 gives "FACTURAC10". A short root is not
                // cut, so "ABC" gives "ABC2".
                var candidato = raiz.Substring(0, Math.Min(raiz.Length, 10 - sufijo.Length)) + sufijo;
                if (!tomados.Contains(candidato) && !libres.Contains(candidato)) libres.Add(candidato);
            }
            return libres;
        }

        private static string SoloLetras(string texto, int largo)
        {
            return CodigoLegible.Armar(texto, largo);
        }

        private string RamaPendiente(string alias, ConfiguracionWriteSesion sesion, string rama)
        {
            // A blank branch returns null without reading the preview.
            var buscada = (rama ?? string.Empty).Trim();
            if (buscada.Length == 0) return null;
            // Returns the Destino as stored (its own casing) of the first pending branch item not
            // yet done whose Destino matches ignoring case, or null.
            return _previa.Items(sesion, alias)
                .FirstOrDefault(i => i.Tipo == TipoRama && !i.Hecho
                                     && string.Equals(i.Destino, buscada, StringComparison.OrdinalIgnoreCase))
                ?.Destino;
        }

        /// <summary>
        /// Payload of a web-visibility item: the codes to change and whether to hide or show them.
        /// </summary>
        private sealed class VisibilidadWebPedido
        {
            public List<string> Codigos { get; set; } = new();
            public bool Ocultar { get; set; }
        }

        private async Task<(bool ok, string error, string advertencia)> AplicarVisibilidadWebAsync(ConfiguracionIAPreviaStore.Item item, List<int> versiones, CancellationToken ct)
        {
            var pedido = ConfiguracionIAPreviaStore.Desempaquetar<VisibilidadWebPedido>(item.PayloadJson);
            // An empty code list is rejected the same way as a payload that cannot be read.
            if (pedido == null || pedido.Codigos.Count == 0)
                return (false, "No pude reconstruir la lista de pantallas.", null);
            var r = await _casosUsoAdmin.OcultarEnWebAsync(pedido.Codigos, pedido.Ocultar, ct);
            // The versions list belongs to the caller and collects every version the admin call
            // returns.
            if (r.Version is int v) versiones.Add(v);
            return (r.Success, r.Error, r.Aviso);
        }

        /// <summary>
        /// Modificar casos de uso: el usuario supervisor, o uno con el permiso de modificar
        /// casos de uso. Manda el alias del token si lo hay.
        /// </summary>
        private async Task<bool> PuedeModificarCasosUsoAsync(string aliasDatos)
        {
            // The alias from the token claims takes precedence; aliasDatos is used only when that
            // alias is blank or missing.
            var tokenAlias = ApiUseCaseAuthorization.GetAliasFromClaims(_services.GetService<IHttpContextAccessor>()?.HttpContext);
            var alias = string.IsNullOrWhiteSpace(tokenAlias) ? aliasDatos : tokenAlias;
            // The permission query runs only when the alias is not the supervisor, because ||
            // short-circuits.
            return await _config.EsUsuarioSupervisorAsync(alias)
                   || await _config.TienePermisoAsync(alias, PermisoModificarCasosUso);
        }

        private static string DestinoVisibilidadWeb(bool ocultar) => ocultar ? "ocultar-en-web" : "mostrar-en-web";

        /// <summary>
        /// WebmnuSabio treats a null Webmnu as empty and is true only when it starts with "SABIO",
        /// ignoring case.
        /// </summary>
        private sealed record PantallaWeb
        {
            public string Codigo { get; init; } = "";
            public string Label { get; init; } = "";
            public string Rama { get; init; } = "";
            public bool Oculta { get; init; }
            public string? Webmnu { get; init; }
            public string? Weburl { get; init; }
            public string? Edicio { get; init; }
            public bool WebmnuSabio => (Webmnu ?? string.Empty).StartsWith("SABIO", StringComparison.OrdinalIgnoreCase);
            public bool OcultaEnWeb => UseCaseVisibilidadWeb.OcultaEnWeb(Weburl);
        }

        private static string Ruta(IReadOnlyDictionary<string, (string Codigo, string WebUrl, string Codigo2, string Webmenu)> arbol, string rama)
        {
            // A branch missing from the tree is shown by its own key, or as "sin carpeta" when the
            // key is empty.
            if (!arbol.TryGetValue(rama, out var p)) return rama.Length > 0 ? rama : "sin carpeta";
            // A WebUrl that is empty or "/" is not usable as a name, so the code is shown instead.
            var nombre = !string.IsNullOrEmpty(p.WebUrl) && p.WebUrl != "/" ? p.WebUrl : p.Codigo;
            // Only one parent level is prefixed, and only when the parent differs from the node,
            // is in the tree, has a usable WebUrl and does not point to itself. "VEN" (WebUrl
            // "Ventas") under "COM" (WebUrl "Comercial", parent "RAIZ") gives "Comercial ›
            // Ventas".
            if (p.Codigo2.Length > 0 && !p.Codigo2.Equals(p.Codigo, StringComparison.OrdinalIgnoreCase)
                && arbol.TryGetValue(p.Codigo2, out var padre)
                && !string.IsNullOrEmpty(padre.WebUrl) && padre.WebUrl != "/" && !padre.Codigo2.Equals(padre.Codigo, StringComparison.OrdinalIgnoreCase))
                return padre.WebUrl + " › " + nombre;
            return nombre;
        }

        /// <summary>
        /// With 45 codes the first 40 are listed, followed by " y 5 más".
        /// </summary>
        private static string Nombrar(IReadOnlyList<string> codigos)
            => string.Join(", ", codigos.Take(40)) + (codigos.Count > 40 ? $" y {codigos.Count - 40} más" : "");

        /// <summary>
        /// Entries are lowercase and unaccented, and the set compares ordinally, so only text
        /// already in that form finds them.
        /// </summary>
        private static readonly HashSet<string> PalabrasVacias = new(StringComparer.Ordinal)
        {
            "que", "para", "por", "con", "sin", "los", "las", "del", "una", "uno", "unos", "unas", "como",
            "cuando", "donde", "cual", "cuales", "quien", "esta", "este", "esto", "estos", "estas", "ese", "esa",
            "eso", "esos", "esas", "sus", "mas", "menos", "pero", "entre", "sobre", "desde", "hasta", "muy",
            "todo", "todos", "toda", "todas", "otro", "otra", "otros", "otras", "ser", "son", "sea", "hay", "algo",
            "algun", "alguna", "alguno", "tiene", "tienen", "tenga", "puede", "pueda", "poder", "hace", "hacer",
            "haga", "quiero", "queremos", "necesito", "existe", "exista", "forma", "manera", "parametro",
            "parametros", "configuracion", "configurar", "opcion", "sistema", "nos", "les", "nuestro", "nuestra",
            "cada", "tal", "cosa"
        };
        /// <summary>
        /// The permission code is derived once, when the type is initialized.
        /// </summary>
        private static readonly string PermisoModificarCasosUso = ObjAbmPermisos.DerivarCodigo("MODI", "ABMUSECAS");

        /// <summary>
        /// Null, empty and whitespace-only strings count as equal; case matters, so "Abc " and
        /// "abc" are different.
        /// </summary>
        internal static bool TextoDistinto(string a, string b)
            => !string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.Ordinal);

        /// <summary>
        /// Ordered by score descending. Ties put findings in this base first, then sort by code
        /// ignoring case.
        /// </summary>
        private static IEnumerable<Candidato> OrdenarCandidatos(IEnumerable<Candidato> lista)
            => lista.OrderByDescending(c => c.Puntaje)
                .ThenByDescending(c => c.Hallazgo.EnEstaBase)
                .ThenBy(c => c.Hallazgo.Codigo, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Pairs a finding with its Heno text. Puntaje starts at zero and is set after
        /// construction, before OrdenarCandidatos can rank it.
        /// </summary>
        private sealed class Candidato
        {
            public Candidato(HallazgoConfiguracionDTO hallazgo, string heno)
            {
                Hallazgo = hallazgo;
                Heno = heno;
            }

            public HallazgoConfiguracionDTO Hallazgo { get; }
            public string Heno { get; }
            public double Puntaje { get; set; }
        }
    }
}
