using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Extensions;
using SabioAPI.Services.Agenda;
using QuataTia.DTOs.MercadoLibre;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;

namespace SabioAPI.Services.MercadoLibre;

/// <summary>
///     La conexión de cada empresa con su cuenta de Mercado Libre: conectar, confirmar y desconectar
///     la cuenta, su estado, los avisos, la actividad, los reintentos y los usuarios de prueba.
///     La empresa y el usuario salen del token de sesión.
/// </summary>
public sealed class MercadoLibreService : ServiceErrorBase, IMercadoLibreService
{
    private IHttpContextAccessor httpContextAccessor;
    private MercadoLibreApp app;
    private MercadoLibreConexiones conexiones;
    private MercadoLibreRegistro registro;
    private MercadoLibreAvisos avisos;
    private MercadoLibreActividad actividad;
    private ISabioDbContextFactory dbFactory;
    private AgendaOAuth oauth;
    private MercadoLibreActivas activas;
    private IServiceScopeFactory scopes;

    public MercadoLibreService(IHttpContextAccessor httpContextAccessor, MercadoLibreApp app,
        MercadoLibreConexiones conexiones, MercadoLibreRegistro registro, MercadoLibreAvisos avisos,
        MercadoLibreActividad actividad, ISabioDbContextFactory dbFactory, AgendaOAuth oauth,
        MercadoLibreActivas activas, IServiceScopeFactory scopes)
    {
        this.httpContextAccessor = httpContextAccessor;
        this.app = app;
        this.conexiones = conexiones;
        this.registro = registro;
        this.avisos = avisos;
        this.actividad = actividad;
        this.dbFactory = dbFactory;
        this.oauth = oauth;
        this.activas = activas;
        this.scopes = scopes;
    }

    /// <summary>La empresa y el usuario de la sesión: del token, no del cliente.</summary>
    private (string? Alias, int Usuario, string? Nombre) Contexto()
    {
        ClaimsPrincipal? user = httpContextAccessor.HttpContext?.User;
        // The company is compared trimmed and lowercased. Every later comparison with stored
        // aliases relies on that.
        string? alias = user?.GetAlias()?.Trim().ToLowerInvariant();
        string? id = user?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;

        // Without a company or a positive numeric UserId there is no context. All public methods
        // then answer unauthorized.
        return !string.IsNullOrWhiteSpace(alias) && int.TryParse(id, out int usuario) && usuario > 0
            ? (alias, usuario, user?.GetUser())
            : (null, 0, null);
    }

    // Lo que se le muestra: estás conectado / no / te cortaron
    public async Task<MercadoLibreEstadoDTO> EstadoAsync(string urlApi, CancellationToken ct = default)
    {
        MercadoLibreEstadoDTO dto = new MercadoLibreEstadoDTO();

        (string? alias, _, _) = Contexto();

        if (alias == null)
            return Fallar(dto,
                ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));

        MercadoLibreActividadListaDTO hoy = actividad.Listar(alias, DateTime.Today);
        dto.MovimientosHoy = hoy.Total;
        dto.ErroresHoy = hoy.Errores;
        dto.Trabajo = actividad.Trabajo(alias);

        // si en el servidor no hay aplicación todavía, hay que decirlo
        if (!app.Configurada)
        {
            dto.Estado = MercadoLibreEstado.SinConfigurar;

            return dto;
        }

        // ¿está conectada o no?
        MercadoLibreConexion? conexion = await conexiones.LeerAsync(alias, ct);

        if (conexion == null)
        {
            dto.Estado = MercadoLibreEstado.Desconectada;

            return dto;
        }

        // si la cuenta se leyó hace rato, se vuelve a leer: así se sabe si le cortaron el permiso
        if (!conexion.Cortada && DateTime.Now - conexion.Cuenta.LeidaEl > VidaCuenta)
            try
            {
                (MercadoLibreApi api, _) = await conexiones.ApiAsync(alias, ct);

                await LeerCuentaAsync(api, conexion.Cuenta, ct);
                await conexiones.GuardarAsync(alias, conexion, ct);
            }
            catch (MercadoLibreSinConexionException)
            {
                // no se pudo renovar: la conexión sigue, se relee por si cambió mientras tanto
                conexion = await conexiones.LeerAsync(alias, ct) ?? conexion;
            }
            catch (MercadoLibreApiException ex) when (ex.SinPermiso)
            {
                await conexiones.MarcarCortadaAsync(alias,
                    "Mercado Libre ya no le da acceso a MelvaZa: hay que volver a conectar la cuenta.", ct);

                MercadoLibreConexion? cortada = await conexiones.LeerAsync(alias, ct);
                conexion = cortada ?? conexion;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or MercadoLibreApiException)
            {
                // Mercado Libre no respondió; la conexión sigue siendo la última que se supo
            }

        dto.Estado = conexion.Cortada ? MercadoLibreEstado.PermisoRevocado : MercadoLibreEstado.Conectada;
        dto.Motivo = conexion.Cortada ? conexion.Motivo : null;
        dto.Cuenta = conexion.Cuenta;

        // avisos: importa si la cuenta está anotada para que sus avisos lleguen a esta empresa
        MercadoLibreDestino? destino = registro.Destino(conexion.VendedorId);

        dto.Avisos = new MercadoLibreAvisosDTO
        {
            Direccion = app.DireccionAvisos,
            Registrada = string.Equals(destino?.Alias, alias, StringComparison.OrdinalIgnoreCase),
            UltimoAviso = actividad.UltimoAviso(alias) ?? hoy.Items
                .FirstOrDefault(a => a.Sentido == MercadoLibreSentido.Entrada)?.Fecha,
            EnCola = avisos.EnCola(alias)
        };

        if (!dto.Avisos.Registrada)
            dto.Avisos.Problema =
                "Este servidor no tiene anotada la cuenta para los avisos: tocá «Revisar avisos».";

        return dto;
    }

    // el vínculo de autorización de Mercado Libre, firmado con la empresa, el usuario y a dónde volver
    public MercadoLibreConectarDTO Conectar(string urlApi, string volver)
    {
        MercadoLibreConectarDTO dto = new MercadoLibreConectarDTO();

        (string? alias, int usuario, _) = Contexto();

        if (alias == null)
            return Fallar(dto,
                ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));

        if (!app.Configurada)
            return Fallar(dto,
                ServiceErrorBase.CreateParameterError(
                    "Este servidor todavía no tiene la aplicación de Mercado Libre. Avisá a soporte."));

        // la vuelta solo se acepta hacia el portal o el mismo sitio que la API (ver AgendaOAuth.Vuelta)
        string? destino = oauth.Vuelta(volver, urlApi);

        if (destino == null)
        {
            MyLogger.logger.Warning(
                $"Mercado Libre: no se dejó conectar una cuenta desde {volver}: no es Settings:Agenda:UrlPortal ni el mismo sitio que la API.");

            return Fallar(dto,
                ServiceErrorBase.CreateParameterError(
                    "No se puede conectar la cuenta desde esta dirección del portal. Avisá a soporte para que carguen la dirección del portal en la configuración."));
        }

        // The payload carries the company, user, connection type, return address, this API's
        // origin and the expiry in UTC ticks. VolverAsync reads these same keys.
        string estado = oauth.Firmar(new JsonObject
        {
            ["a"] = alias, ["u"] = usuario, ["p"] = TipoConexion, ["v"] = destino,
            ["o"] = oauth.EstaApi(urlApi), ["e"] = (DateTime.UtcNow + AgendaOAuth.VidaDelPedido).Ticks
        });

        dto.Url = app.UrlAutorizar(estado);

        return dto;
    }

    // la vuelta de Mercado Libre: permiso otorgado, y a dónde le mostramos el resultado
    public async Task<MercadoLibreVuelta> VolverAsync(string? code, string? state, string? error,
        string? urlApi, CancellationToken ct = default)
    {
        // ¿el pedido se armó en otro servidor?
        JsonObject? liviano = AgendaOAuth.Carga(state);

        // If the state carries an origin ("o") that is not this API, the authorization was started
        // on another server. The callback must go back there, because the pending connection and
        // the signing both belong to that server.
        if (liviano?["o"] is JsonValue originValue && originValue.TryGetValue(out string? origenOriginal) &&
            !string.IsNullOrWhiteSpace(origenOriginal) && !oauth.EsEstaApi(origenOriginal, urlApi))
        {
            // si el pedido sigue vigente, la vuelta se reenvía al servidor que lo armó
            if (AgendaOAuth.RuteoValido(state) && liviano["e"] is JsonValue expValue &&
                expValue.TryGetValue(out long exp) && exp > DateTime.UtcNow.Ticks)
            {
                // State, code and error are escaped one by one. This way the other server receives
                // exactly the same values Mercado Libre sent.
                List<string> query = [$"state={Uri.EscapeDataString(state!)}"];

                if (!string.IsNullOrWhiteSpace(code)) query.Add($"code={Uri.EscapeDataString(code)}");
                if (!string.IsNullOrWhiteSpace(error)) query.Add($"error={Uri.EscapeDataString(error)}");

                return new MercadoLibreVuelta(false, string.Empty, null,
                    $"{origenOriginal!.TrimEnd('/')}/mercadolibre/volver?{string.Join('&', query)}");
            }

            MyLogger.logger.Error(
                $"Mercado Libre: no se reenvió la vuelta de un pedido de {origenOriginal} (vencido o sin https). servidor={Environment.MachineName}");

            return new MercadoLibreVuelta(false,
                "La conexión venció o salió de un servidor sin dirección https. Volvé al ERP y tocá Conectar de nuevo; si se repite, avisá a soporte.",
                null, null);
        }

        // From here on the state must verify against this server's signature. A null payload or
        // another connection type means the request did not come from Conectar.
        JsonObject? carga = oauth.Verificar(state);
        string? destino = oauth.Vuelta(carga?["v"]?.GetValue<string>(), urlApi);

        // The return address is worked out before the checks below. That way even a rejected
        // callback can send the user back to the portal.
        if (carga == null || carga["p"]?.GetValue<string>() != TipoConexion)
            return new MercadoLibreVuelta(false,
                "Para conectar la cuenta, entrá a MelvaZa › Mercado Libre › Ajustes y tocá Conectar.",
                destino, null);

        if (!string.IsNullOrWhiteSpace(error) || string.IsNullOrWhiteSpace(code))
            return new MercadoLibreVuelta(false, "No se conectó la cuenta: no se dio el permiso.", destino, null);

        // "a" and "u" are always present, because Conectar writes them into every signed payload
        // of this type.
        string alias = carga["a"]!.GetValue<string>();
        int usuario = carga["u"]!.GetValue<int>();

        try
        {
            MercadoLibreCanje canje = await app.CanjearAsync(code, state, ct);
            MercadoLibreTokens? tokens = canje.Tokens;

            if (tokens == null)
                return new MercadoLibreVuelta(false, $"Mercado Libre no aceptó la conexión: {canje.Motivo}.", destino,
                    null);

            MercadoLibreConexion conexion = new MercadoLibreConexion
            {
                VendedorId = tokens.VendedorId, Acceso = tokens.Acceso, Renovar = tokens.Renovar,
                VenceUtc = tokens.VenceUtc, Cuenta = new MercadoLibreCuentaDTO { Id = tokens.VendedorId }
            };

            // el nombre sale de la cuenta, no del login que haya dado el vendedor en el ERP
            await LeerCuentaAsync(app.Api(tokens.Acceso), conexion.Cuenta, ct);

            // la conexión queda pendiente hasta que la confirme el mismo usuario desde su sesión
            string codigo = AgendaOAuth.GuardarConexionPendiente(new AgendaConexionPendiente(alias, usuario,
                TipoConexion, conexion));

            return new MercadoLibreVuelta(true, $"{conexion.Cuenta.Nickname} le dio permiso a MelvaZa.", destino,
                null, codigo);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException
                                       or MercadoLibreApiException)
        {
            MyLogger.logger.Error(ex, "Mercado Libre: no se pudo terminar la conexión de {Alias}", alias);

            return new MercadoLibreVuelta(false, "No se pudo hablar con Mercado Libre. Probá de nuevo en un rato.",
                destino, null);
        }
    }

    public async Task<MercadoLibreMensajeDTO> ConfirmarConexionAsync(string codigo, string urlApi,
        CancellationToken ct = default)
    {
        MercadoLibreMensajeDTO dto = new MercadoLibreMensajeDTO();

        (string? alias, int usuario, string? nombre) = Contexto();

        if (alias == null)
            return Fallar(dto,
                ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));

        // The pending connection is taken, not just read. A second try with the same code finds
        // nothing and is rejected.
        AgendaConexionPendiente? pendiente = AgendaOAuth.TomarConexionPendiente(codigo);

        if (pendiente == null || pendiente.Tipo != TipoConexion || pendiente.Datos is not MercadoLibreConexion conexion)
            return Fallar(dto,
                ServiceErrorBase.CreateParameterError("La conexión venció o ya se usó. Tocá Conectar de nuevo."));

        // Only the same company and user that started the connection may confirm it. This stops a
        // callback link from binding the account to another company's session.
        if (!string.Equals(pendiente.Alias, alias, StringComparison.OrdinalIgnoreCase) || pendiente.Usuario != usuario)
        {
            MyLogger.logger.Warning(
                $"Mercado Libre: se descartó una conexión pedida por el usuario {pendiente.Usuario} de {pendiente.Alias} que quiso confirmar el usuario {usuario} de {alias}.");

            return Fallar(dto,
                ServiceErrorBase.CreateParameterError(
                    "Esta conexión la pidió otro usuario: no se guardó. Tocá Conectar desde tu sesión."));
        }

        // si estaba conectada a otra cuenta, esa se desconecta (una conexión por empresa del ERP)
        MercadoLibreConexion? anterior = await conexiones.LeerAsync(alias, ct);

        // Each company keeps a single connection. When the seller changes, the previous seller's
        // notification entry is removed, so its notices no longer reach this company.
        if (anterior is { VendedorId: var idAnterior } && idAnterior != conexion.VendedorId)
        {
            registro.Quitar(idAnterior, alias);

            // y se le avisa a la central que los avisos de la cuenta anterior ya no van a esta base
            if (!app.EsCentral(urlApi))
                await registro.AvisarCentralAsync(idAnterior, oauth.EstaApi(urlApi), conexion.Acceso, true, ct);
        }

        // ConectadaEl and ConectadaPor are set only on confirmation. Reading the account again
        // later does not change them.
        conexion.Cuenta.ConectadaEl = DateTime.Now;
        conexion.Cuenta.ConectadaPor = nombre;
        conexion.UsuarioId = usuario;
        conexion.UsuarioLogin = nombre;

        await conexiones.GuardarAsync(alias, conexion, ct);
        // The company is marked active only if its rules give control to someone other than Nada.
        activas.Marcar(alias,
            MercadoLibreVinculos.Reglas(await conexiones.LeerReglasAsync(alias, ct)).Manda != MercadoLibreManda.Nada);

        // y se anota la cuenta para los avisos: si no, los avisos de la cuenta llegan a otro servidor
        string? aviso = await AnotarAsync(alias, conexion, urlApi, ct);

        actividad.Registrar(alias, new MercadoLibreActividadDTO
        {
            Sentido = MercadoLibreSentido.Interno,
            Resultado = aviso == null ? MercadoLibreResultado.Ok : MercadoLibreResultado.Error,
            Que = "Cuenta conectada",
            Detalle = $"{nombre ?? "Un usuario"} conectó la cuenta {conexion.Cuenta.Nickname} de Mercado Libre.",
            QueHacer = aviso
        });

        actividad.AvisarEstado(alias);
        // Recent sales are fetched for the last 15 days without making this response wait.
        PonerseAlDiaAparte(alias, conexion, 15);

        dto.Mensaje = aviso == null
            ? $"{conexion.Cuenta.Nickname} quedó conectada. Lo que pase en Mercado Libre llega solo a Actividad."
            : $"{conexion.Cuenta.Nickname} quedó conectada, pero: {aviso}";

        return dto;
    }

    public async Task<ResponseModelDTO> DesconectarAsync(string urlApi, CancellationToken ct = default)
    {
        ResponseModelDTO dto = new ResponseModelDTO();

        (string? alias, _, string? nombre) = Contexto();

        if (alias == null)
            return Fallar(dto,
                ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));

        MercadoLibreConexion? conexion = await conexiones.LeerAsync(alias, ct);

        // Disconnecting with no connection counts as success. This makes the call safe to repeat.
        if (conexion == null) return dto;

        // el anotado de la central vendría a esta cuenta que ya no está
        registro.Quitar(conexion.VendedorId, alias);

        // y se le avisa a la central que deje de reenviar a esta base los avisos de la cuenta
        if (!app.EsCentral(urlApi) && !conexion.Cortada)
            try
            {
                (string acceso, _) = await conexiones.TokenAsync(alias, ct);

                await registro.AvisarCentralAsync(conexion.VendedorId, oauth.EstaApi(urlApi), acceso, true, ct);
            }
            catch (Exception ex) when (ex is MercadoLibreSinConexionException or HttpRequestException
                                           or TaskCanceledException)
            {
                // si no se pudo avisar, la cuenta se desconecta igual
            }

        // The connection is deleted even if the central server could not be told.
        await conexiones.BorrarAsync(alias, ct);
        activas.Marcar(alias, false);

        actividad.Registrar(alias, new MercadoLibreActividadDTO
        {
            Sentido = MercadoLibreSentido.Interno,
            Resultado = MercadoLibreResultado.Error,
            Que = "Cuenta desconectada",
            Detalle = $"{nombre ?? "Un usuario"} desconectó la cuenta {conexion.Cuenta.Nickname}.",
            QueHacer =
                "Para que Mercado Libre le saque el acceso a MelvaZa, revocalo en Mi cuenta › Seguridad › Aplicaciones conectadas."
        });

        actividad.AvisarEstado(alias);

        return dto;
    }

    // Revisar los avisos -> Mercado Libre avisa al servidor central (inscrito en la aplicación)
    // y ese servidor le reenvía -con la autorización de la cuenta- a éste
    public async Task<MercadoLibreMensajeDTO> RevisarAvisosAsync(string urlApi, CancellationToken ct = default)
    {
        MercadoLibreMensajeDTO dto = new MercadoLibreMensajeDTO();

        (string? alias, _, _) = Contexto();

        if (alias == null)
            return Fallar(dto,
                ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));

        MercadoLibreConexion? conexion = await conexiones.LeerAsync(alias, ct);

        if (conexion == null)
            return Fallar(dto,
                ServiceErrorBase.CreateParameterError("No hay una cuenta de Mercado Libre conectada."));

        try
        {
            (MercadoLibreApi api, _) = await conexiones.ApiAsync(alias, ct);

            // se relee la cuenta: confirma que la conexión sigue viva
            await LeerCuentaAsync(api, conexion.Cuenta, ct);
            await conexiones.GuardarAsync(alias, conexion, ct);
        }
        catch (MercadoLibreSinConexionException ex)
        {
            return Fallar(dto, ServiceErrorBase.CreateParameterError(ex.Message));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or MercadoLibreApiException)
        {
            return Fallar(dto,
                ServiceErrorBase.CreateParameterError("Mercado Libre no respondió. Probá de nuevo en un rato."));
        }

        string? aviso = await AnotarAsync(alias, conexion, urlApi, ct);
        actividad.AvisarEstado(alias);

        if (aviso != null) return Fallar(dto, ServiceErrorBase.CreateParameterError(aviso));

        dto.Mensaje = "Listo: los avisos de Mercado Libre llegan a este servidor.";

        return dto;
    }

    /// <summary>
    ///     El recorrido de una o varias publicaciones: los movimientos cuyo recurso contiene alguna de
    ///     las claves pedidas (separadas por comas), del más nuevo al más viejo.
    /// </summary>
    public MercadoLibreActividadListaDTO? Recorrido(string recurso)
    {
        (string? alias, _, _) = Contexto();

        if (alias == null) return Fallar(new MercadoLibreActividadListaDTO(),
            ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."))!;

        // una sola consulta con todas las claves: la última parte de cada recurso, sin distinguir mayúsculas
        List<string> claves = [..recurso.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(r => r.Split('?')[0].TrimEnd('/').Split('/').Last())
            .Where(r => r.Length > 2).Distinct()];

        List<MercadoLibreActividadDTO> items = claves.Count == 0
            ? []
            : actividad.Historial(alias, a => a.Recurso != null &&
                claves.Any(c => a.Recurso.Contains(c, StringComparison.OrdinalIgnoreCase)), 90, 100);

        return new MercadoLibreActividadListaDTO
        {
            Items = [.. items.OrderByDescending(a => a.Fecha)],
            Total = items.Count
        };
    }

    // Reintentar un movimiento: un aviso que entró se vuelve a procesar; publicaciones que salieron se
    // vuelven a mandar
    public async Task<MercadoLibreResultadoDTO?> ReintentarAsync(MercadoLibreActividadDTO movimiento,
        CancellationToken ct = default)
    {
        var dto = new MercadoLibreResultadoDTO();

        (string? alias, _, _) = Contexto();

        if (alias == null)
            return Fallar(dto,
                ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."))!;

        MercadoLibreConexion? conexion = await conexiones.LeerAsync(alias, ct);

        if (conexion == null || conexion.Cortada) return Fallar(dto,
            ServiceErrorBase.CreateParameterError("Conectá la cuenta de Mercado Libre para reintentar."))!;

        if (string.IsNullOrWhiteSpace(movimiento.Recurso) || string.IsNullOrWhiteSpace(movimiento.Evento))
            return Fallar(dto,
                ServiceErrorBase.CreateParameterError("Este movimiento no se puede reintentar."))!;

        // un aviso entrante: se vuelve a procesar como si llegara ahora (el aviso original ya pasó)
        if (movimiento.Sentido == MercadoLibreSentido.Entrada && movimiento.Recurso.StartsWith('/'))
        {
            avisos.Encolar(alias, new MercadoLibreAviso
            {
                Tema = movimiento.Evento, Recurso = movimiento.Recurso,
                Vendedor = conexion.VendedorId, Llego = DateTime.Now
            });

            dto.Mensaje = "Se vuelve a procesar lo que avisó Mercado Libre: el resultado aparece acá mismo.";

            return dto;
        }

        if (movimiento.Sentido != MercadoLibreSentido.HaciaMercadoLibre)
            return Fallar(dto,
                ServiceErrorBase.CreateParameterError("Este movimiento no se puede reintentar."))!;

        if (movimiento.Evento == "items")
        {
            // Only the last segment of each resource that starts with "ML" is kept. Anything else
            // cannot be sent again as a listing.
            List<string> ids = [..movimiento.Recurso.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(r => r.Split('/').Last()).Where(r => r.StartsWith("ML", StringComparison.OrdinalIgnoreCase)).Distinct()];

            if (ids.Count == 0)
                return Fallar(dto,
                    ServiceErrorBase.CreateParameterError("Este movimiento no se puede reintentar."))!;

            using IServiceScope scope = scopes.CreateScope();

            return await scope.ServiceProvider.GetRequiredService<IMercadoLibrePublicacionesService>()
                .AccionAsync(new MercadoLibreAccionRequestDTO { Accion = "reenviar", Ids = ids }, ct);
        }

        return Fallar(dto, ServiceErrorBase.CreateParameterError("Este movimiento no se puede reintentar."))!;
    }

    // Decidir sobre un precio: volver a mandar el del ERP, confirmar el precio o dejarlo con un recargo propio
    public async Task<MercadoLibreResultadoDTO?> DecidirAsync(MercadoLibreDecidirRequestDTO pedido,
        CancellationToken ct = default)
    {
        var dto = new MercadoLibreResultadoDTO();

        // el id de la publicación es la última parte del recurso
        string id = pedido.Recurso.Split('?')[0].TrimEnd('/').Split('/').Last();

        if (!id.StartsWith("ML", StringComparison.OrdinalIgnoreCase))
            return Fallar(dto, ServiceErrorBase.CreateParameterError("No se encontró la publicación."))!;

        // The price comes in Detalle as an invariant number with a point as the decimal separator.
        // If it does not parse, it stays null, and "confirmar" and "dejar" then fail with "No se
        // entendió la decisión."
        decimal? precio = decimal.TryParse(pedido.Detalle, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out decimal p) ? p : null;
        MercadoLibreResultadoDTO dtoResult = await DecidirEnAsync(id, pedido, precio, ct);

        // el movimiento queda resuelto con lo que se decidió y quién lo decidió
        (string? acaba, _, string? suNombre) = Contexto();

        if (dtoResult.Success && acaba != null && !string.IsNullOrEmpty(pedido.Id) && pedido.Fecha != null &&
            !string.IsNullOrEmpty(dtoResult.Mensaje))
            actividad.Resolver(acaba, pedido.Id, pedido.Fecha.Value,
                $"{suNombre ?? "Alguien"} decidió: {char.ToLowerInvariant(dtoResult.Mensaje[0])}{dtoResult.Mensaje[1..]}");

        return dtoResult;
    }

    private async Task<MercadoLibreResultadoDTO> DecidirEnAsync(string id, MercadoLibreDecidirRequestDTO pedido,
        decimal? precio, CancellationToken ct)
    {
        var dto = new MercadoLibreResultadoDTO();
        using IServiceScope scope = scopes.CreateScope();

        switch (pedido.Clave)
        {
            case "reenviar":
            {
                // dejar el vínculo como estaba y volver a mandar el precio del ERP
                MercadoLibreResultadoDTO reenvio = await scope.ServiceProvider
                    .GetRequiredService<IMercadoLibrePublicacionesService>()
                    .AccionAsync(new MercadoLibreAccionRequestDTO { Accion = "reenviar", Ids = [id] }, ct);

                if (reenvio.Success) reenvio.Mensaje = "Vuelve el precio del ERP.";

                return reenvio;
            }

            case "confirmar":
            {
                // mandar el precio exacto
                if (precio is > 0)
                {
                    MercadoLibreMensajeDTO mensaje = await scope.ServiceProvider
                        .GetRequiredService<IMercadoLibreFichaService>()
                        .ConfirmarPrecioAsync(id, precio.Value, ct);

                    dto.Mensaje = $"Se mandó {MercadoLibreDescriptor.Pesos(precio)} a Mercado Libre.";

                    return mensaje.Success ? dto : Fallar(dto, mensaje.Error ??
                                                               ServiceErrorBase.CreateParameterError(
                                                                   "No se pudo mandar el precio."))!;
                }

                break;
            }

            case "dejar":
            {
                // dejar el precio y calcular el recargo propio para que el ERP lo siga calculando así
                if (precio is > 0)
                {
                    IMercadoLibreFichaService fichas = scope.ServiceProvider
                        .GetRequiredService<IMercadoLibreFichaService>();

                    MercadoLibreFichaDTO ficha = await fichas.FichaAsync(id, ct);

                    if (!ficha.Success)
                        return Fallar(dto, ficha.Error ??
                                           ServiceErrorBase.CreateParameterError("No se pudo leer la publicación."))!;

                    // Without a positive base price there is nothing to compute a surcharge from.
                    // This happens with listings that have no item or that have variants.
                    if (ficha.Desglose?.AntesDelRecargo is not decimal antes || antes <= 0)
                        return Fallar(dto,
                            ServiceErrorBase.CreateParameterError(
                                "La publicación no tiene un artículo (o tiene variantes): marcala «No sincronizar» en la ficha para que el ERP no le cambie el precio."))!;

                    // el recargo se graba con dos decimales y no se puede redondear al alza (se pasaría del precio)
                    decimal recargo = Math.Floor((precio.Value / antes - 1m) * 10000m) / 100m;

                    MercadoLibreFichaDTO guardada = await fichas.GuardarFichaAsync(id,
                        new MercadoLibreGuardarFichaRequestDTO { RecargoPropio = recargo }, ct);

                    dto.Mensaje =
                        $"Queda {MercadoLibreVentasErp.Pesos(precio.Value)}, con un recargo propio de {recargo.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("es-AR"))} % para que el ERP lo siga calculando así.";

                    return guardada.Success
                        ? dto
                        : Fallar(dto,
                              guardada.Error ?? ServiceErrorBase.CreateParameterError("No se pudo grabar."))!;
                }

                break;
            }
        }

        return Fallar(dto, ServiceErrorBase.CreateParameterError("No se entendió la decisión."))!;
    }

    // La actividad de un día (hoy si no se pide otro)
    public MercadoLibreActividadListaDTO? Actividad(DateTime? dia)
    {
        (string? alias, _, _) = Contexto();

        return alias != null
            ? actividad.Listar(alias, (dia ?? DateTime.Today).Date)
            : Fallar(new MercadoLibreActividadListaDTO(),
                ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
    }

    // los usuarios de prueba que ya se crearon (no se pueden borrar en Mercado Libre)
    public async Task<MercadoLibreUsuariosPruebaDTO?> UsuariosPruebaAsync(CancellationToken ct = default)
    {
        (string? alias, _, _) = Contexto();

        if (alias == null)
            return Fallar(new MercadoLibreUsuariosPruebaDTO(),
                ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));

        List<MercadoLibreUsuarioPruebaDTO> lista = await LeerPruebasAsync(alias, ct);

        return new MercadoLibreUsuariosPruebaDTO
        {
            Items = [.. lista.OrderByDescending(u => u.CreadoEl)],
            Quedan = Math.Max(0, TopePruebas - lista.Count)
        };
    }

    // le pide a Mercado Libre un usuario de prueba -no se puede borrar, solo se crean hasta el tope-
    // y se anota en Parametros
    public async Task<MercadoLibreUsuariosPruebaDTO?> CrearUsuarioPruebaAsync(string rol,
        CancellationToken ct = default)
    {
        var dto = new MercadoLibreUsuariosPruebaDTO();

        (string? alias, _, _) = Contexto();

        if (alias == null)
            return Fallar(dto,
                ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."))!;

        List<MercadoLibreUsuarioPruebaDTO> lista = await LeerPruebasAsync(alias, ct);

        // Mercado Libre does not delete test users, so the limit counts every user ever saved
        // here, up to 10.
        if (lista.Count >= TopePruebas)
            return Fallar(dto,
                ServiceErrorBase.CreateParameterError(
                    $"Ya se crearon los {TopePruebas} usuarios de prueba que deja Mercado Libre por cuenta (no se pueden borrar)."))!;

        try
        {
            (MercadoLibreApi api, MercadoLibreConexion conexion) = await conexiones.ApiAsync(alias, ct);

            // A connected account whose nickname starts with TEST is treated as a test account and
            // cannot create more test users.
            if (conexion.Cuenta.Nickname.StartsWith("TEST", StringComparison.OrdinalIgnoreCase))
                return Fallar(dto,
                    ServiceErrorBase.CreateParameterError(
                        "La cuenta conectada es de prueba: los usuarios de prueba se crean con la cuenta real."))!;

            // The test user is always created on site MLA.
            JsonNode? hecho = await api.CrearAsync("users/test_user", new { site_id = "MLA" }, ct);

            if (!long.TryParse(MercadoLibreApp.Texto(hecho?["id"]), out long idNuevo))
                return Fallar(dto,
                    ServiceErrorBase.CreateParameterError("Mercado Libre no devolvió el usuario de prueba."))!;

            string idTexto = idNuevo.ToString(System.Globalization.CultureInfo.InvariantCulture);

            lista.Add(new MercadoLibreUsuarioPruebaDTO
            {
                Id = idNuevo, Nickname = MercadoLibreApp.Texto(hecho?["nickname"]) ?? idTexto,
                Clave = MercadoLibreApp.Texto(hecho?["password"]) ?? string.Empty,
                Mail = MercadoLibreApp.Texto(hecho?["email"]),
                Codigo = idTexto.Length <= 6 ? idTexto : idTexto[^6..],
                Rol = string.IsNullOrWhiteSpace(rol) ? "Sin rol" : rol.Trim(),
                CreadoEl = DateTime.Now
            });

            // The whole list is saved again with the new user added. If reading failed and gave
            // back an empty list, only the new user is saved.
            await GuardarPruebasAsync(alias, lista, ct);
        }
        catch (MercadoLibreSinConexionException ex)
        {
            return Fallar(dto, ServiceErrorBase.CreateParameterError(ex.Message))!;
        }
        catch (MercadoLibreApiException ex)
        {
            return Fallar(dto, ServiceErrorBase.CreateParameterError(
                $"Mercado Libre no creó el usuario de prueba: {ex.Mensaje}"))!;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return Fallar(dto,
                ServiceErrorBase.CreateParameterError("Mercado Libre no respondió. Probá de nuevo en un rato."))!;
        }

        dto.Items = [.. lista.OrderByDescending(u => u.CreadoEl)];
        dto.Quedan = Math.Max(0, TopePruebas - lista.Count);

        return dto;
    }

    /// <summary>
    ///     Los usuarios de prueba de la empresa, guardados cifrados en Parametros.
    /// </summary>
    private async Task<List<MercadoLibreUsuarioPruebaDTO>> LeerPruebasAsync(string alias, CancellationToken ct)
    {
        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);

        string? guardado = await db.Parametros.AsNoTracking()
            .Where(p => p.Codigo == CodigoPruebas).Select(p => p.Memo1).FirstOrDefaultAsync(ct);

        // A missing or blank record means no test users yet, not an error.
        if (string.IsNullOrWhiteSpace(guardado)) return [];

        try
        {
            // The purpose and context strings must match GuardarPruebasAsync exactly, or the data
            // cannot be decrypted.
            return JsonSerializer.Deserialize<List<MercadoLibreUsuarioPruebaDTO>>(
                oauth.Descifrar(guardado, "mercadolibre-pruebas",
                    $"mercadolibre|{alias}|{CodigoPruebas}"), Json) ?? [];
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or JsonException
                                       or FormatException)
        {
            // A key, format or JSON failure is logged and treated as an empty list, so the screen
            // still opens.
            MyLogger.logger.Warning($"Mercado Libre: los usuarios de prueba de {alias} no se pudieron leer (¿cambió Settings:Llave?).");

            return [];
        }
    }

    private async Task GuardarPruebasAsync(string alias, List<MercadoLibreUsuarioPruebaDTO> lista,
        CancellationToken ct)
    {
        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);

        ParametrosModel? fila = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == CodigoPruebas, ct);

        if (fila == null)
        {
            // A new record takes the company number from Empresas, and 1 if there is none.
            short empresa = (await db.Empresas.AsNoTracking().Select(e => (short?)e.Numero).FirstOrDefaultAsync(ct)) ?? (short)1;

            fila = new ParametrosModel { Empres = empresa, Codigo = CodigoPruebas, Descri = "Mercado Libre: usuarios de prueba" };
            db.Parametros.Add(fila);
        }

        // cifrados: un volcado de la base no los revela; la empresa y el código los atan a este registro
        fila.Memo1 = oauth.Cifrar(JsonSerializer.Serialize(lista, Json), "mercadolibre-pruebas",
            $"mercadolibre|{alias}|{CodigoPruebas}");
        // Numer1 holds how many users there are, so the count can be read without decrypting.
        fila.Numer1 = lista.Count;

        await db.SaveChangesAsync(ct);
    }

    // se anota la cuenta para que los avisos lleguen a esta base. En un servidor central no hace falta
    // avisar a nadie más
    private async Task<string?> AnotarAsync(string alias, MercadoLibreConexion conexion, string urlApi,
        CancellationToken ct)
    {
        // The local entry is always written, including on the central server, where nothing else
        // is needed.
        registro.AnotarLocal(conexion.VendedorId, alias);

        if (app.EsCentral(urlApi)) return null;

        // la dirección pública de este servidor, a la que la central reenvía los avisos
        string direccion = oauth.EstaApi(urlApi);

        // The central server can only forward to a public https address. Loopback or http
        // addresses give a message for the user instead of a registration.
        if (!Uri.TryCreate(direccion, UriKind.Absolute, out Uri? uriPropio) ||
            uriPropio.Scheme != Uri.UriSchemeHttps || uriPropio.IsLoopback)
            return
                "Este servidor no tiene una dirección https pública (Settings:UrlPublicaApi): la central no le puede reenviar los avisos de Mercado Libre. Pedíselo a soporte.";

        try
        {
            (string acceso, _) = await conexiones.TokenAsync(alias, ct);

            return await registro.AvisarCentralAsync(conexion.VendedorId, direccion, acceso, false, ct);
        }
        catch (MercadoLibreSinConexionException ex)
        {
            return ex.Message;
        }
    }

    // Las ventas de los últimos días se traen aparte, sin hacer esperar a quien conectó la cuenta
    private void PonerseAlDiaAparte(string alias, MercadoLibreConexion conexion, int dias)
    {
        // This runs outside the request with CancellationToken.None and its own scope, because the
        // request and its scope end before the fetch does. Errors are only logged.
        _ = Task.Run(async () =>
        {
            try
            {
                using IServiceScope scope = scopes.CreateScope();

                MercadoLibreApi api = app.Api(conexion.Acceso);

                await MercadoLibreVentasService.PonerseAlDiaAsync(alias, api, conexion, dias,
                    scope.ServiceProvider.GetRequiredService<MercadoLibreVentasFlujo>(),
                    scope.ServiceProvider.GetRequiredService<MercadoLibreVentasMapa>(),
                    CancellationToken.None);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "Mercado Libre: no se pudieron traer las ventas recientes de {Alias} al conectar", alias);
            }
        });
    }

    /// <summary>
    ///     Trae de Mercado Libre nombre, perfil, capacidades, bloqueos y reputación de la cuenta,
    ///     con <c>/users/me</c>.
    /// </summary>
    private static async Task LeerCuentaAsync(MercadoLibreApi api, MercadoLibreCuentaDTO cuenta, CancellationToken ct)
    {
        // If the response is not an object, the account is left as it was and LeidaEl is not
        // updated. It will then be read again on the next status check.
        if (await api.LeerAsync("users/me", ct) is not JsonObject usr) return;

        if (long.TryParse(MercadoLibreApp.Texto(usr["id"]), out long numero)) cuenta.Id = numero;

        cuenta.Nickname = MercadoLibreApp.Texto(usr["nickname"]) ?? cuenta.Nickname;

        // la razón social, si la hay; si no, el nombre de la persona
        string? razon = MercadoLibreApp.Texto(usr["company"]?["corporate_name"])
                        ?? MercadoLibreApp.Texto(usr["company"]?["brand_name"]);
        string persona = string.Join(' ', new[] { MercadoLibreApp.Texto(usr["first_name"]), MercadoLibreApp.Texto(usr["last_name"]) }
            .Where(x => !string.IsNullOrWhiteSpace(x)));

        // The company name wins over the person's name. If neither exists, Nombre is null.
        cuenta.Nombre = !string.IsNullOrWhiteSpace(razon) ? razon : persona.Length > 0 ? persona : null;
        cuenta.Sitio = MercadoLibreApp.Texto(usr["site_id"]);
        cuenta.Perfil = MercadoLibreApp.Texto(usr["permalink"]);
        cuenta.Mail = MercadoLibreApp.Texto(usr["email"]);

        HashSet<string> tags = (usr["tags"] as JsonArray)
                                   ?.Select(MercadoLibreApp.Texto).OfType<string>()
                                   .ToHashSet(StringComparer.OrdinalIgnoreCase) ?? [];

        cuenta.UserProducts = tags.Contains("user_product_seller");
        cuenta.Multiorigen = tags.Contains("warehouse_management") || tags.Contains("multiwarehouse");
        cuenta.ModosEnvio = (usr["shipping_modes"] as JsonArray)?
            .Select(MercadoLibreApp.Texto).OfType<string>().ToList() ?? [];
        cuenta.MercadoEnvios = MercadoLibreApp.Texto(usr["status"]?["mercadoenvios"]);

        // los códigos por los que no puede publicar (list) ni vender (sell), y si no se le permite
        cuenta.Bloqueos = new[] { "list", "sell" }.SelectMany(q => (usr["status"]?[q]?["codes"] as JsonArray ?? new JsonArray())
                .Select(MercadoLibreApp.Texto).OfType<string>()
                .Concat(usr["status"]?[q]?["allow"]?.GetValue<bool>() == false
                    ? new[] { $"{q}_not_allowed" }
                    : Array.Empty<string>()))
            .Distinct().ToList();

        // datos que le faltan a la cuenta
        if (string.IsNullOrWhiteSpace(MercadoLibreApp.Texto(usr["identification"]?["number"]))) cuenta.Bloqueos.Add("falta_documento");

        if (string.IsNullOrWhiteSpace(MercadoLibreApp.Texto(usr["address"]?["address"])) &&
            string.IsNullOrWhiteSpace(MercadoLibreApp.Texto(usr["address"]?["city"]))) cuenta.Bloqueos.Add("falta_domicilio");

        JsonNode? rep = usr["seller_reputation"];

        cuenta.Reputacion = new MercadoLibreReputacionDTO
        {
            // level_id = el color de la reputación; las medallas vienen en power_seller_status
            Nivel = MercadoLibreApp.Texto(rep?["level_id"]),
            Medalla = MercadoLibreApp.Texto(rep?["power_seller_status"]),
            Ventas = (int)(MercadoLibreApp.Numero(rep?["metrics"]?["sales"]?["completed"]) ??
                           MercadoLibreApp.Numero(rep?["transactions"]?["completed"]) ?? 0),
            Reclamos = MercadoLibreApp.Numero(rep?["metrics"]?["claims"]?["rate"]),
            Demoras = MercadoLibreApp.Numero(rep?["metrics"]?["delayed_handling_time"]?["rate"]),
            Cancelaciones = MercadoLibreApp.Numero(rep?["metrics"]?["cancellations"]?["rate"])
        };

        cuenta.LeidaEl = DateTime.Now;
    }

    private static readonly TimeSpan VidaCuenta = TimeSpan.FromMinutes(15);

    /// <summary>El tipo de conexión en el pedido de autorización y en la conexión pendiente.</summary>
    private const string TipoConexion = "mercadolibre";

    /// <summary>El registro de <c>Parametros</c> con los usuarios de prueba de cada empresa.</summary>
    private const string CodigoPruebas = "MELIQA01";
    private const int TopePruebas = 10;

    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    /// <summary>Marca la respuesta como fallida, con su error.</summary>
    private static T Fallar<T>(T dto, ErrorModelDTO error) where T : ResponseModelDTO
    {
        // The same instance is returned, so callers can return it directly.
        dto.Success = false;
        dto.Error = error;

        return dto;
    }
}
