using System.Net;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using Comunes;
using Microsoft.AspNetCore.Http;
using SabioAPI.Extensions;
using SabioAPI.Interfaces;
using SabioAPI.Services.Agenda;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tiendanube;

namespace SabioAPI.Services.Tiendanube
{
    /// <summary>
    /// La conexión con la tienda: estado, conexión y desconexión, avisos y actividad.
    /// </summary>
    public sealed class TiendanubeService(
        IHttpContextAccessor httpContextAccessor,
        TiendanubeApp app,
        TiendanubeConexiones conexiones,
        TiendanubeAvisos avisos,
        TiendanubeActividad actividad,
        TiendanubeMapa mapa,
        TiendanubeReferencia referencias,
        TiendanubeSalida salida,
        TiendanubePedidosMapa pedidos,
        AgendaOAuth oauth,
        TiendanubeCentral central,
        TiendanubeCentralCanal canal,
        IHttpClientFactory httpClients,
        ISabioDbContextFactory dbFactory,
        IUseCaseEventLogService logs) : TiendanubeServicioBase(httpContextAccessor, conexiones), ITiendanubeService
    {
        private readonly TiendanubeApp _app = app;
        private readonly TiendanubeAvisos _avisos = avisos;
        private readonly TiendanubeActividad _actividad = actividad;
        private readonly TiendanubeMapa _mapa = mapa;
        private readonly TiendanubeReferencia _referencias = referencias;
        private readonly TiendanubeSalida _salida = salida;
        private readonly TiendanubePedidosMapa _pedidos = pedidos;
        private readonly AgendaOAuth _oauth = oauth;
        private readonly TiendanubeCentral _central = central;
        private readonly TiendanubeCentralCanal _canal = canal;
        private readonly IHttpClientFactory _httpClients = httpClients;
        private readonly ISabioDbContextFactory _dbFactory = dbFactory;
        private readonly IUseCaseEventLogService _logs = logs;

        /// <summary>Tipo con que esta tienda identifica su conexión en la vuelta de la autorización (<c>p</c> del <c>state</c>).</summary>
        private const string TipoConexion = "tiendanube";

        /// <summary>El alias y el usuario del que pregunta, o <c>null</c> si no llegaron por el token.</summary>
        private (string Alias, int UsuarioId, string Nombre) Contexto()
        {
            var usuario = Http.HttpContext?.User;
            var alias = usuario?.GetAlias()?.Trim().ToLowerInvariant();
            var id = usuario?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;

            // Returns a real tuple only when the alias is not blank and the "UserId" claim parses
            // to a positive integer. Otherwise every field is null or 0, so a caller's `is not
            // (string alias, ...)` pattern fails: a null alias never matches `string`.
            return !string.IsNullOrWhiteSpace(alias) && int.TryParse(id, out var usuarioId) && usuarioId > 0
                ? (alias, usuarioId, usuario.GetUser())
                : (null, 0, null);
        }

        /// <summary>
        /// La dirección pública de esta API a la que la tienda manda los avisos directo,
        /// con el alias en la ruta; <c>null</c> si la API no tiene una dirección https con dominio.
        /// </summary>
        private string DireccionDirecta(string alias, string urlApi)
        {
            // El puente necesita un dominio entero: el aviso sale de la tienda, y una
            // tienda afuera de la red no le habla a “localhost”.
            if (!Uri.TryCreate(_oauth.EstaApi(urlApi), UriKind.Absolute, out var api)
                || api.Scheme != Uri.UriSchemeHttps || api.IsLoopback
                || api.HostNameType != UriHostNameType.Dns || !api.Host.Contains('.'))
                return null;

            // GetLeftPart(Path) drops any query or fragment, and TrimEnd avoids a double slash. An
            // API whose path ends in "/base/" yields "/base/webhooks/tiendanube/{alias}", with the
            // alias escaped, so a space becomes %20.
            return api.GetLeftPart(UriPartial.Path).TrimEnd('/') + $"/webhooks/tiendanube/{Uri.EscapeDataString(alias)}";
        }

        /// <summary>La dirección a la que Tiendanube le manda los avisos de esta tienda hoy.</summary>
        private string Direccion(string alias, string urlApi)
            => (_central.PorLaCentral(alias) ? null : DireccionDirecta(alias, urlApi)) ?? _central.DireccionBuzon(alias);

        /// <summary>
        /// Elige por dónde le llegan los avisos a la tienda: directo a esta API, o por la
        /// central cuando está forzada, cuando esta API no tiene dirección pública o cuando
        /// la central no la alcanza.
        /// </summary>
        private async Task<string> ElegirDireccionAsync(string alias, string urlApi, CancellationToken ct)
        {
            var directa = DireccionDirecta(alias, urlApi);
            // Going through the central is the default whenever it is forced or there is no public
            // https address. The reachability check below only runs when neither applies.
            var precaucion = _central.Forzada || directa == null;

            // Si esta API no es la central y la central no la alcanza, los avisos van por la central.
            if (!precaucion && !_central.EsLaCentral(_oauth.EstaApi(urlApi)) && await _central.AlcanzaAsync(_httpClients.CreateClient(TipoConexion), _oauth.EstaApi(urlApi), ct) == false)
                precaucion = true;

            // The choice is recorded before the channel is opened or closed, so Direccion and
            // PorLaCentral reflect it from now on.
            _central.Elegir(alias, precaucion);

            if (precaucion)
            {
                // El canal con la central queda abierto mientras la tienda vaya por ella.
                _canal.Abrir(alias);
                return _central.DireccionBuzon(alias);
            }

            // Going direct, the channel with the central is closed so the store does not keep a
            // central path open alongside the direct one.
            _canal.Cerrar(alias);
            return directa;
        }

        /// <inheritdoc />
        public async Task<TiendanubeEstadoDTO> EstadoAsync(string urlApi, CancellationToken ct = default)
        {
            var dto = new TiendanubeEstadoDTO();

            // Only the alias is needed here. The user id is checked inside Contexto but discarded.
            if (Contexto() is not (string alias, _, _))
                return Fallar(dto, ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));

            var hoy = _actividad.Listar(alias, DateTime.Today);

            dto.MovimientosHoy = hoy.Total;
            dto.ErroresHoy = hoy.Errores;
            dto.Trabajo = _actividad.Trabajo(alias);
            // Counts only the orders whose state is ConProblema, across every order mapped for
            // this alias.
            dto.PedidosConProblema = _pedidos.Todos(alias).Values.Count(p => p.Estado == TiendanubePedidoEnErp.ConProblema);

            if (!_app.Configurada)
            {
                dto.Estado = TiendanubeEstado.SinAplicacion;
                return dto;
            }

            // The activity counters above are filled even when there is no application or
            // connection, so the status card always shows them.
            var conexion = await Conexiones.LeerAsync(alias, ct);

            if (conexion == null)
            {
                dto.Estado = TiendanubeEstado.SinConectar;
                return dto;
            }

            dto.Estado = conexion.Suspendida ? TiendanubeEstado.Suspendida : TiendanubeEstado.Conectada;
            dto.Tienda = conexion.Tienda;

            // This is computed before PorLaCentral is read. When the store goes through the
            // central, the caller is shown the central's Url, not the mailbox address returned
            // here.
            var direccion = Direccion(alias, urlApi);
            var porLaCentral = _central.PorLaCentral(alias);

            dto.Avisos = new TiendanubeAvisosDTO
            {
                Direccion = porLaCentral ? _central.Url : direccion,
                PorLaCentral = porLaCentral,
                CentralConectada = porLaCentral ? _canal.Conectado(alias) : null,
                Necesarios = TiendanubeAvisos.Necesarios.Length,

                // El último aviso que entró; si no hay uno anotado, el primero de entrada de hoy.
                UltimoAviso = _actividad.UltimoAviso(alias) ?? hoy.Items.FirstOrDefault(a => a.Sentido == TiendanubeSentido.Entrada)?.Fecha,
                EnCola = _avisos.EnCola(alias)
            };

            // Cuántos avisos tiene anotados la tienda se le pregunta a lo sumo cada cinco minutos.
            try
            {
                // The cache key includes the address, so a change of address asks the store again
                // instead of reusing the count for the old one.
                var anotados = await TiendanubeMemo.ObtenerAsync(alias, "avisos|" + direccion, TimeSpan.FromMinutes(5),
                    () => _avisos.ContarAsync(conexion, direccion, ct));
                dto.Avisos.Anotados = anotados.Anotados;
                dto.Avisos.Problema = anotados.Problema;
            }
            catch (TiendanubeApiException error) when (error.SinPermiso)
            {
                // La tienda ya no le da acceso a Sabio: se desinstaló la aplicación.
                await OlvidarAsync(alias, conexion, "La tienda ya no le da acceso a Sabio (se desinstaló la aplicación).");

                // After forgetting the connection, the response reports the store as unconnected,
                // with no store data and no notices.
                dto.Estado = TiendanubeEstado.SinConectar;
                dto.Tienda = null;
                dto.Avisos = null;
                return dto;
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
            {
                // This filter does not catch a cancellation requested by the caller, so that one
                // still propagates. Only failures of the store itself become a message.
                dto.Avisos.Problema = "No se pudo preguntar a Tiendanube por los avisos. Probá de nuevo en un rato.";
            }

            // El ritmo que le queda a la tienda en la API, ya con la pregunta por los avisos.
            var ritmo = TiendanubeApiTienda.Ritmo(conexion.TiendaId);

            // The rate is read after the notice query, so it already counts that call. The fields
            // stay unset when no rate is known for the store.
            if (ritmo.HasValue)
            {
                dto.Avisos.RitmoLibre = ritmo.Value.Item1;
                dto.Avisos.RitmoTope = ritmo.Value.Item2;
            }

            return dto;
        }

        /// <inheritdoc />
        public TiendanubeConectarDTO Conectar(string urlApi, string volver)
        {
            var dto = new TiendanubeConectarDTO();

            if (Contexto() is not (string alias, var usuario, _))
                return Fallar(dto, ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));

            if (!_app.Configurada)
                return Fallar(dto, ServiceErrorBase.CreateParameterError("Este servidor todavía no tiene la aplicación de Tiendanube. Avisá a soporte."));

            // A null value means the return address is neither the configured portal nor the same
            // site as this API. The connection is refused rather than sending the user to an
            // unknown address.
            var portal = _oauth.Vuelta(volver, urlApi);

            if (portal == null)
            {
                // El portal de vuelta no es el configurado ni el mismo sitio que la API.
                MyLogger.logger.Warning($"Tiendanube: no se dejó conectar una tienda desde {volver}: no es Settings:Agenda:UrlPortal ni el mismo sitio que la API.");
                return Fallar(dto, ServiceErrorBase.CreateParameterError("No se puede conectar la tienda desde esta dirección del portal. Avisá a soporte para que carguen la dirección del portal en la configuración."));
            }

            // The signed state carries the alias, the user, the type, the portal, the originating
            // API and an expiry in UTC ticks. The return leg relies on all of them.
            var estado = _oauth.Firmar(new()
            {
                ["a"] = alias,
                ["u"] = usuario,
                ["p"] = TipoConexion,
                ["v"] = portal,

                // Las vueltas de Tiendanube no se rutean por parámetro: se firma la
                // dirección para reenviarlas a la que abrió la conexión.
                ["o"] = _oauth.EstaApi(urlApi),
                ["e"] = DateTime.UtcNow.Add(AgendaOAuth.VidaDelPedido).Ticks
            });

            dto.Url = _app.UrlAutorizar(estado);
            return dto;
        }

        /// <inheritdoc />
        public async Task<TiendanubeVuelta> VolverAsync(string code, string state, string error, string urlApi, CancellationToken ct = default)
        {
            // The payload is only read here, without being verified. Whether it may be forwarded
            // is decided by RuteoValido and the expiry, and the target API verifies it with the
            // same key.
            var carga = AgendaOAuth.Carga(state);

            // Si el pedido se abrió en otro servidor, le pasamos la vuelta en vez de
            // canjear el código acá: el token queda en la base de ese servidor.
            if (carga?["o"] is JsonValue ruteado && ruteado.TryGetValue<string>(out var otraApi) &&
                !string.IsNullOrWhiteSpace(otraApi) && !_oauth.EsEstaApi(otraApi, urlApi))
            {
                // Con el ruteo válido y sin vencer se reenvía tal cual: la API de destino
                // lo verifica con la misma clave.
                if (AgendaOAuth.RuteoValido(state) && carga["e"] is JsonValue venceA && venceA.TryGetValue<long>(out var venceEn) && venceEn > DateTime.UtcNow.Ticks)
                {
                    // The state always goes. The code and the error are added only when present.
                    // Every value is escaped so the query string stays intact.
                    var sobre = new List<string> { "state=" + Uri.EscapeDataString(state) };
                    if (!string.IsNullOrWhiteSpace(code)) sobre.Add("code=" + Uri.EscapeDataString(code));
                    if (!string.IsNullOrWhiteSpace(error)) sobre.Add("error=" + Uri.EscapeDataString(error));

                    // No message and no portal: the only result is the address of the other server
                    // that should take this return.
                    return new TiendanubeVuelta(false, "", null, otraApi.TrimEnd('/') + "/tiendanube/volver?" + string.Join('&', sobre), null);
                }

                // Vencido o sin un ruteo válido: no se reenvía.
                MyLogger.logger.Error($"Tiendanube: no se reenvió la vuelta de un pedido de {otraApi} (vencido o sin https). servidor={Environment.MachineName}");
                return new TiendanubeVuelta(false, "La conexión venció o salió de un servidor sin dirección https. Volvé al ERP y tocá Conectar de nuevo; si se repite, avisá a soporte.", null, null, null);
            }

            // From here on the state must verify on this server. A payload that can only be read
            // is not enough.
            var carga2 = _oauth.Verificar(state);
            var portal = _oauth.Vuelta(carga2?["v"]?.GetValue<string>(), urlApi);

            // The portal was resolved before this check, so even a rejected state can send the
            // user back to a known portal.
            if (carga2 == null || carga2["p"]?.GetValue<string>() != TipoConexion)
                // Sin un estado firmado para esta tienda no se sigue.
                return new TiendanubeVuelta(false, "Para conectar la tienda, entrá a MelvaZa › Tiendanube › Ajustes y tocá Conectar.", portal, null, null);

            // An error from the store, or a missing code, both mean the user did not grant
            // permission. No exchange is attempted.
            if (!string.IsNullOrWhiteSpace(error) || string.IsNullOrWhiteSpace(code))
                return new TiendanubeVuelta(false, "No se conectó la tienda: no se dio el permiso.", portal, null, null);

            var alias = carga2["a"].GetValue<string>();
            var usuario = carga2["u"].GetValue<int>();

            try
            {
                var canje = await _app.CanjearAsync(code, ct);

                if (canje.Token == null)
                    return new TiendanubeVuelta(false, $"Tiendanube no aceptó la conexión: {canje.Motivo}.", portal, null, null);

                // El token no se guarda todavía: la conexión queda pendiente hasta que
                // el mismo usuario la confirme.
                var conexion = new TiendanubeConexion
                {
                    TiendaId = canje.TiendaId,
                    Token = canje.Token,
                    Tienda = await TiendaAsync(canje, ct)
                };

                // Only a code for the pending connection goes back to the browser. The token stays
                // on the server until ConfirmarConexionAsync takes it.
                var codigo = AgendaOAuth.GuardarConexionPendiente(new AgendaConexionPendiente(alias, usuario, TipoConexion, conexion));

                return new TiendanubeVuelta(true, $"{conexion.Tienda.Nombre} le dio permiso a MelvaZa.", portal, null, codigo);
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException or TiendanubeApiException)
            {
                MyLogger.logger.Error(ex, "Tiendanube: no se pudo terminar la conexión de {Alias}", alias);
                return new TiendanubeVuelta(false, "No se pudo hablar con Tiendanube. Probá de nuevo en un rato.", portal, null, null);
            }
        }

        /// <summary>Los datos de la tienda, pedidos a Tiendanube con el token recién canjeado.</summary>
        private async Task<TiendanubeTiendaDTO> TiendaAsync(TiendanubeCanje canje, CancellationToken ct)
        {
            // Every field is optional. The name falls back to "Tienda {id}", and the store address
            // falls back to https plus the original domain, or null without one.
            var datos = await _app.Api(canje.TiendaId, canje.Token).LeerAsync("store", ct) as JsonObject;
            var dominio = TiendanubeApp.Texto(datos?["original_domain"]);

            return new TiendanubeTiendaDTO
            {
                Id = canje.TiendaId,
                Nombre = TiendanubeAvisos.Nombre(datos?["name"]) ?? $"Tienda {canje.TiendaId}",
                Url = TiendanubeApp.Texto(datos?["url_with_protocol"]) ?? (dominio != null ? $"https://{dominio}" : null),
                UrlAdmin = dominio != null ? $"https://{dominio}/admin" : null,
                Plan = TiendanubeApp.Texto(datos?["plan_name"]),
                Pais = TiendanubeApp.Texto(datos?["country"]),
                Moneda = TiendanubeApp.Texto(datos?["main_currency"]),
                Mail = TiendanubeApp.Texto(datos?["email"]),
                Permisos = canje.Permisos
            };
        }

        /// <inheritdoc />
        public async Task<TiendanubeConexionConfirmadaDTO> ConfirmarConexionAsync(string codigo, string urlApi, CancellationToken ct = default)
        {
            var dto = new TiendanubeConexionConfirmadaDTO();

            if (Contexto() is not (string alias, var usuario, var nombre))
                return Fallar(dto, ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));

            // When nothing pending matches this code, or it belongs to another type of connection,
            // the message treats it as expired or already used.
            var pendiente = AgendaOAuth.TomarConexionPendiente(codigo);

            if (pendiente is not { Tipo: TipoConexion, Datos: TiendanubeConexion conexion })
                return Fallar(dto, ServiceErrorBase.CreateParameterError("La conexión venció o ya se usó. Tocá Conectar de nuevo."));

            // La confirma el mismo usuario de la misma empresa que pidió la conexión.
            if (!string.Equals(pendiente.Alias, alias, StringComparison.OrdinalIgnoreCase)
                || pendiente.Usuario != usuario)
            {
                MyLogger.logger.Warning($"Tiendanube: se descartó una conexión pedida por el usuario {pendiente.Usuario} de {pendiente.Alias} que quiso confirmar el usuario {usuario} de {alias}.");

                return Fallar(dto, ServiceErrorBase.CreateParameterError("Esta conexión la pidió otro usuario: no se guardó. Tocá Conectar desde tu sesión."));
            }

            var previa = await Conexiones.LeerAsync(alias, ct);

            // Al conectar la misma tienda de nuevo la suscripción queda intacta: recién
            // se borran los avisos cuando antes había otra tienda conectada.
            if (previa != null && previa.TiendaId != conexion.TiendaId)
                try { await _avisos.BorrarTodosAsync(previa, ct); }
                catch (Exception error) when ((error is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
                {
                    // La tienda anterior: si ya no responde, sus suscripciones van con ella.
                }

            // Las reglas armadas para otra tienda se vuelven a armar con la nueva.
            var reglas = await Conexiones.LeerReglasAsync(alias, ct);

            // The rules belong to another store when the first known store id differs from the new
            // one. The rules' own id comes first, then the previous connection, then the map. With
            // no id anywhere this stays false.
            var otraTienda = (reglas.TiendaId ?? previa?.TiendaId ?? _mapa.Leer(alias).TiendaId) is { } reglasDe
                && reglasDe != conexion.TiendaId;

            // Unlike the check above, this ignores the rules. It decides only whether the map, the
            // orders and the caches of another store are cleared.
            var tiendaAnterior = previa?.TiendaId ?? _mapa.Leer(alias).TiendaId;

            // Otra tienda: el mapa y los cruces pendientes de la anterior no la representan.
            if (tiendaAnterior is { } anterior && anterior != conexion.TiendaId)
            {
                _mapa.Borrar(alias);
                _pedidos.Borrar(alias);

                // La caché de enlaces vivos y los clientes descartados eran de la otra
                // tienda: no deben sobrevivir a la nueva.
                TiendanubeLinksService.Olvidar(alias);
                TiendanubeClientesService.Olvidar(alias);
            }

            // The local clock is used, matching the default for PedidosDesde below.
            conexion.Tienda.ConectadaEl = DateTime.Now;
            conexion.Tienda.ConectadaPor = nombre;
            conexion.UsuarioId = usuario;

            // The connection is saved before the rules. Resetting the references and queuing work
            // afterwards then sees the new store.
            await Conexiones.GuardarAsync(alias, conexion, ct);

            if (otraTienda)
            {
                reglas.Ubicaciones = [];
                reglas.Mayoristas = [];
                reglas.Activa = false;
                // With another store, the rules go back to step 2, inactive, with no locations,
                // wholesalers or start date, so they are set up again.
                reglas.Paso = 2;
                reglas.PedidosDesde = null;
            }

            reglas.TiendaId = conexion.TiendaId;

            // An existing start date is kept. For the same store with no date, the previous
            // connection date is used. Otherwise the date is now.
            reglas.PedidosDesde ??= (otraTienda ? null : previa?.Tienda.ConectadaEl) ?? DateTime.Now;
            await Conexiones.GuardarReglasAsync(alias, reglas, ct);

            // Las referencias de la tienda anterior se van recién con la conexión guardada.
            _referencias.Borrar(alias);

            // The rules are read back so the Activa check uses what was actually stored.
            reglas = await Conexiones.LeerReglasAsync(alias, ct);

            if (reglas.Activa)
                _salida.EncolarTodo(alias);

            await AuditarAsync(_dbFactory, _logs, alias, $"Tiendanube: conectó la tienda {conexion.Tienda.Nombre} ({conexion.Tienda.Url}, id {conexion.TiendaId}).", ct);

            // Los avisos se piden recién cuando la tienda quedó guardada.
            var pedidos = await AnotarAsync(alias, conexion, urlApi, ct);

            // The connection result counts as Atencion whenever registering the notices
            // reported a problem, even if some were registered.
            _actividad.Registrar(alias, new TiendanubeActividadDTO
            {
                Sentido = TiendanubeSentido.Salida,
                Resultado = pedidos.Problema == null ? TiendanubeResultado.Ok : TiendanubeResultado.Atencion,
                Que = "Tienda conectada",
                Detalle = $"{nombre ?? "Un usuario"} conectó {conexion.Tienda.Nombre} ({conexion.Tienda.Url}). Avisos anotados: {pedidos.Anotados} de {TiendanubeAvisos.Necesarios.Length}.",
                QueHacer = pedidos.Problema
            });

            // Las tarjetas de Actividad y Avisos se refrescan al confirmar la conexión.
            _actividad.AvisarEstado(alias);

            // The connection always counts as done here. A problem with the notices only changes
            // the wording.
            dto.Mensaje = pedidos.Problema == null
                ? $"{conexion.Tienda.Nombre} quedó conectada. Lo que pase en la tienda llega solo a Actividad."
                : $"{conexion.Tienda.Nombre} quedó conectada, pero: {pedidos.Problema}";

            return dto;
        }

        /// <inheritdoc />
        public async Task<ResponseModelDTO> DesconectarAsync(CancellationToken ct = default)
        {
            var dto = new ResponseModelDTO();

            if (Contexto() is not (string alias, _, var nombre))
                return Fallar(dto, ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));

            var conexion = await Conexiones.LeerAsync(alias, ct);

            // With no connection, disconnecting succeeds with no changes, so repeating it is
            // harmless.
            if (conexion == null)
                return dto;

            // The notices are deleted while the token is still stored, because afterwards there is
            // nothing to call the store with.
            try { await _avisos.BorrarTodosAsync(conexion, ct); }
            catch (Exception error) when ((error is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
            {
                // Si la tienda no responde los avisos pueden quedar: se desconecta igual.
            }

            // Forgetting and auditing happen even when deleting the notices failed.
            await OlvidarAsync(alias, conexion, $"{nombre ?? "Un usuario"} desconectó la tienda {conexion.Tienda.Nombre}.");
            await AuditarAsync(_dbFactory, _logs, alias, $"Tiendanube: desconectó la tienda {conexion.Tienda.Nombre} (id {conexion.TiendaId}).", ct);

            return dto;
        }

        /// <inheritdoc />
        public async Task<TiendanubeConexionConfirmadaDTO> RevisarAvisosAsync(string urlApi, CancellationToken ct = default)
        {
            var dto = new TiendanubeConexionConfirmadaDTO();

            if (Contexto() is not (string alias, _, _))
                return Fallar(dto, ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));

            var conexion = await Conexiones.LeerAsync(alias, ct);

            if (conexion == null)
                return Fallar(dto, ServiceErrorBase.CreateParameterError("No hay una tienda conectada."));

            var anotados = await AnotarAsync(alias, conexion, urlApi, ct);

            // Si no se pudo anotar ningún aviso es un error; si se anotaron algunos,
            // el problema va en el mensaje.
            if (anotados.Problema != null && anotados.Anotados == 0)
                return Fallar(dto, ServiceErrorBase.CreateParameterError(anotados.Problema));

            // With no problem, the message reports how many notices were registered.
            dto.Mensaje = anotados.Problema
                ?? $"Listo: los {anotados.Anotados} avisos de la tienda llegan a MelvaZa.";
            // La tarjeta se actualiza sin tener que salir y entrar de la vista.
            _actividad.AvisarEstado(alias);

            return dto;
        }

        /// <inheritdoc />
        public TiendanubeActividadListaDTO Actividad(DateTime? dia)
            => Contexto() is (string alias, _, _)
                ? _actividad.Listar(alias, (dia ?? DateTime.Today).Date)
                : Fallar(new TiendanubeActividadListaDTO(), ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));

        /// <summary>Pide los avisos; si Tiendanube no responde devuelve el problema sin tirar el paso.</summary>
        private async Task<TiendanubeAvisosAnotados> AnotarAsync(string alias, TiendanubeConexion conexion, string urlApi, CancellationToken ct)
        {
            try
            {
                // The cached count is dropped so the next status asks the store again after this
                // registration.
                TiendanubeMemo.Olvidar(alias);

                // La dirección de los avisos se vuelve a elegir cada vez que se anotan.
                return await _avisos.AnotarAsync(conexion, await ElegirDireccionAsync(alias, urlApi, ct), ct);
            }
            catch (Exception error) when ((error is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
            {
                MyLogger.logger.Warning(error, "Tiendanube: no se pudieron anotar los avisos en la tienda de {Alias}", alias);
                // A failure reports zero registered. For RevisarAvisosAsync that turns into an
                // error, while for a connection it is only a warning.
                return new TiendanubeAvisosAnotados(0, "Tiendanube no respondió al anotar los avisos: tocá «Revisar avisos» en un rato.");
            }
        }

        /// <summary>Quita la conexión y lo que la acompaña, y lo deja asentado.</summary>
        private async Task OlvidarAsync(string alias, TiendanubeConexion conexion, string detalle)
        {
            // The stored connection is removed first, then the cache, the central channel and the
            // route choice. A later status then finds nothing to report for the store.
            await Conexiones.BorrarAsync(alias);
            TiendanubeMemo.Olvidar(alias);

            // Sin conexión, la tienda ya no va por la central.
            _canal.Cerrar(alias);
            _central.Olvidar(alias);

            _actividad.Registrar(alias, new TiendanubeActividadDTO
            {
                Sentido = TiendanubeSentido.Salida,
                Resultado = TiendanubeResultado.Atencion,
                Que = "Tienda desconectada",
                Detalle = detalle,
                QueHacer = conexion.Tienda.UrlAdmin != null
                    ? "Para que Tiendanube deje de darle acceso a Sabio, desinstalá la aplicación desde Mis aplicaciones en el panel de la tienda."
                    : null
            });
            // La tarjeta pasa a «Tienda sin conectar» sin tener que salir y entrar.
            _actividad.AvisarEstado(alias);
        }
    }
}
