/*
 * Manages a user's connected mail accounts (Microsoft and Google), stored per company alias and
 * user. The caller is resolved from claims, a sign-in link is built with a signed state, and the
 * tokens that come back are saved to the stored record. Disconnecting, removing a shared mailbox
 * and editing the signature all change that record through ConFilaAsync, and the result is passed
 * through Mapear. Access tokens are renewed when close to expiry, and a hash of each one is kept
 * in memory to tell which mailbox it belongs to. Graph calls take a reference-counted turn per
 * mailbox with TomarTurno, and each must be released with SoltarTurno.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Comunes;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Npgsql;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using SabioAPI.Extensions;
using SabioAPI.Services.Diagnostics;
using QuataTia.DTOs;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Agenda.Mail;

public sealed partial class AgendaMailService : ServiceErrorBase, IAgendaMailService
{
    /// <summary>
    /// Returns (null, 0) unless the principal has a non-blank alias and a "UserId" claim that
    /// parses as a positive short; "40000" fails short.TryParse, so it is rejected although
    /// positive.
    /// </summary>
    public static (string Alias, int Usuario) Usuario(ClaimsPrincipal? user)
    {
        var alias = user?.GetAlias();
        var uid = user?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
        return string.IsNullOrWhiteSpace(alias) || !short.TryParse(uid, out var id) || id <= 0
            ? (null, 0)
            : (alias, id);
    }

    /// <summary>
    /// Conectada depends only on the account holding a refresh token. A Google account allows
    /// shared mailboxes only when a service account is configured, while a Microsoft account uses
    /// its stored flag.
    /// </summary>
    private MailCuentasDTO Mapear(Guardado g) => new()
    {
        Success = true, Configurado = oauth.MicrosoftConfigurada, ConfiguradoGoogle = oauth.GoogleConfigurada,
        Cuentas = g.Cuentas.Select(c =>
        {
            var cuenta = new MailCuentaDTO
            {
                Id = c.Id, Direccion = c.Direccion, Nombre = c.Nombre,
                Proveedor = c.Google ? ProveedorGoogle : "microsoft",
                Conectada = !string.IsNullOrEmpty(c.Tokens?.Renovar),
                PermiteCompartidos = c.Google ? oauth.GoogleCuentaServicio is not null : c.Compartidos,
                Firma = c.Firma
            };
            // The account's own mailbox always comes first and reuses the account id, and
            // automatic ordering is only reported for it.
            cuenta.Buzones = new List<MailBuzonDTO>
            {
                new() { Id = c.Id, CuentaId = c.Id, Direccion = c.Direccion,
                        Nombre = c.Nombre ?? c.Direccion, Propio = true,
                        Google = c.Google, OrdenAuto = c.Orden?.Auto ?? false,
                        Etiquetas = EtiquetasDto(c.Orden) }
            };
            cuenta.Buzones.AddRange(c.Buzones.Select(b => new MailBuzonDTO
            {
                Id = $"{c.Id}|{b.Direccion}", CuentaId = c.Id, Direccion = b.Direccion,
                Nombre = b.Nombre ?? b.Direccion, Propio = false, OrdenAuto = false,
                Etiquetas = EtiquetasDto(b.Orden)
            }));
            return cuenta;
        }).ToList()
    };

    /// <summary>
    /// Returns the mailbox ids of connected accounts in the same format Mapear produces, each
    /// account id before its shared ones. Accounts without a refresh token are skipped.
    /// </summary>
    private async Task<List<string>> TodosAsync(string alias, int usuario)
    {
        var g = await LeerAsync(alias, usuario);
        return g.Cuentas.Where(c => !string.IsNullOrEmpty(c.Tokens?.Renovar))
            .SelectMany(c => c.Buzones.Select(b => $"{c.Id}|{b.Direccion}").Prepend(c.Id)).ToList();
    }

    public async Task<MailCuentasDTO> CuentasAsync()
    {
        var (alias, usuario) = Contexto();
        if (alias is null)
            return Fallar(new MailCuentasDTO(), CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        return Mapear(await LeerAsync(alias, usuario));
    }

    /// <summary>
    /// With an account id this is a reconnect: the stored address becomes the login hint and the
    /// provider is taken from the stored account. Then the provider's configuration and the return
    /// destination are checked, the state is signed and the provider's URL is built.
    /// </summary>
    public async Task<MailConectarDTO> ConectarAsync(string urlApi, string? volver, string? cuenta, bool compartidos, bool google = false)
    {
        var dto = new MailConectarDTO();
        var (alias, usuario) = Contexto();
        if (alias is null)
            return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        string? direccion = null;
        if (!string.IsNullOrWhiteSpace(cuenta))
        {
            var g = await LeerAsync(alias, usuario);
            var propia = g.Cuentas.FirstOrDefault(x => x.Id == cuenta);
            if (propia is null)
                return Fallar(dto, CreateNotFoundError("Esa cuenta ya no está conectada."));
            direccion = propia.Direccion;
            // OR-ing means a reconnect can add the shared-mailbox permission but never drops one
            // already granted.
            compartidos |= propia.Compartidos;
            google = propia.Google; // reconectar usa el proveedor de la cuenta guardada
        }
        if (google ? !oauth.GoogleConfigurada : !oauth.MicrosoftConfigurada)
            return Fallar(dto, CreateParameterError("La aplicación de " + (google ? "Google" : "Microsoft") + " no está configurada en este servidor."));
        // El destino de vuelta se valida contra el host de la API, y el estado lo firma
        // la API, así que la URL del portal no puede falsearse llegando al código.
        var destino = oauth.Vuelta(volver, urlApi);
        if (destino is null)
        {
            Comunes.MyLogger.logger.Warning($"Agenda: no se dejó conectar una cuenta desde {volver}: no es Settings:Agenda:UrlPortal ni el mismo sitio que la API.");
            return Fallar(dto, CreateParameterError("No se puede conectar la cuenta desde esta dirección del portal. Avisá a soporte para que carguen la dirección del portal en la configuración de la Agenda."));
        }
        var state = oauth.Firmar(new JsonObject
        {
            ["m"] = "mail", ["a"] = alias, ["u"] = usuario, ["v"] = destino,
            ["o"] = oauth.EstaApi(urlApi),
            ["s"] = compartidos && !google, // Google no comparte buzones: no pide el permiso
            ["g"] = google, // la vuelta sabe a cuál endpoint canjear el código
            ["e"] = (DateTime.UtcNow + AgendaOAuth.VidaDelPedido).Ticks // un link guardado o replayado no sirve
        });
        if (google)
        {
            dto.Url = UrlConectarGoogle(urlApi, state, direccion);
            dto.Success = true;
            return dto;
        }
        // Every value is URI-escaped. The scope depends on whether shared mailboxes are requested,
        // and whatever oauth.Pkce returns for this state is appended after it.
        dto.Url = $"https://login.microsoftonline.com/{Uri.EscapeDataString(oauth.MicrosoftTenant!)}/oauth2/v2.0/authorize"
            + $"?client_id={Uri.EscapeDataString(oauth.MicrosoftId!)}&redirect_uri={Uri.EscapeDataString(oauth.RedireccionMicrosoft(urlApi))}"
            + $"&response_type=code&response_mode=query&prompt=select_account&scope={Uri.EscapeDataString(Alcance(compartidos))}"
            + $"&state={Uri.EscapeDataString(state)}{oauth.Pkce(state)}"
            + (direccion is null ? "" : "&login_hint=" + Uri.EscapeDataString(direccion));
        dto.Success = true;
        return dto;
    }

    /// <summary>
    /// Runs after the provider callback with the pending connection. A non-mail payload is rejected
    /// before the stored record is touched.
    /// </summary>
    public async Task<(bool, string)> GuardarConexionAsync(AgendaConexionPendiente conexion)
    {
        if (conexion.Datos is not ConexionMail datos)
            return (false, "La conexión no es válida. Tocá Conectar de nuevo desde la agenda.");
        try
        {
            await ConFilaAsync(conexion.Alias, conexion.Usuario, g =>
            {
                // Matching is by case-insensitive address and provider, so the same address under
                // Microsoft and Google yields two separate accounts.
                var cuenta = g.Cuentas.FirstOrDefault(x => string.Equals(x.Direccion, datos.Direccion, StringComparison.OrdinalIgnoreCase) && x.Google == datos.Google);
                // New ids come from 6 random bytes, which is 8 base64url characters.
                if (cuenta == null) g.Cuentas.Add(cuenta = new Cuenta { Id = AgendaOAuth.Base64Url(RandomNumberGenerator.GetBytes(6)), Direccion = datos.Direccion, Proveedor = datos.Google ? ProveedorGoogle : null });
                // A blank name from the provider keeps the name already stored.
                cuenta.Nombre = string.IsNullOrWhiteSpace(datos.Nombre) ? cuenta.Nombre : datos.Nombre.Trim();
                cuenta.Tokens = datos.Tokens;
                cuenta.Compartidos |= datos.Compartidos;
                return Task.FromResult((true, true));
            }, true);
            return (true, "Tu mail " + datos.Direccion + " quedó conectado. Lo ves en la solapa Mail.");
        }
        catch (FilaLlenaException e)
        {
            // A full stored record is reported to the user as a message instead of throwing.
            return (false, "No se conectó el mail. " + e.Message);
        }
    }

    /// <summary>
    /// The access token is fetched before the account is removed, because AccesoAsync reads its
    /// tokens from the stored account.
    /// </summary>
    public async Task<MailCuentasDTO> DesconectarAsync(string cuenta)
    {
        var (alias, usuario) = Contexto();
        if (alias is null)
            return Fallar(new MailCuentasDTO(), CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        // Los avisos en vivo se levantan de Graph con el acceso todavía vigente: una
        // suscripción que sigue sola apunta al webhook, que rechaza lo que ya no tenemos
        var token = await AccesoAsync(alias, usuario, cuenta);
        await DetenerGmailAsync(alias, usuario, cuenta, null);
        var bajas = new List<Suscripcion>();
        var g = await ConFilaAsync(alias, usuario, a =>
        {
            bajas = a.Cuentas.FirstOrDefault(c => c.Id == cuenta)?.EnVivo ?? [];
            // The live subscriptions to cancel are captured inside the same update that removes
            // the account. The flag tells ConFilaAsync whether anything changed.
            return Task.FromResult((a.Cuentas.RemoveAll(c => c.Id == cuenta) > 0, a));
        });
        await BajarAsync(token, bajas); // antes de devolver la ficha: al cerrar ya están en cero
        return Mapear(g);
    }

    /// <summary>
    /// Removes one shared mailbox and its live subscriptions, matching the address
    /// case-insensitively. The account itself stays, so its access token can still be fetched after
    /// the update.
    /// </summary>
    public async Task<MailCuentasDTO> QuitarCompartidoAsync(string cuenta, string direccion)
    {
        var (alias, usuario) = Contexto();
        if (alias is null)
            return Fallar(new MailCuentasDTO(), CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        await DetenerGmailAsync(alias, usuario, cuenta, direccion);
        var bajas = new List<Suscripcion>();
        var g = await ConFilaAsync(alias, usuario, a =>
        {
            var c = a.Cuentas.FirstOrDefault(x => x.Id == cuenta);
            if (c is null) return Task.FromResult((false, a));
            bajas = c.EnVivo.Where(s => string.Equals(s.Buzon, direccion, StringComparison.OrdinalIgnoreCase)).ToList();
            c.EnVivo.RemoveAll(bajas.Contains);
            // A change is reported if either the mailbox or any of its subscriptions was removed.
            return Task.FromResult((c.Buzones.RemoveAll(b => string.Equals(b.Direccion, direccion, StringComparison.OrdinalIgnoreCase)) > 0 || bajas.Count > 0, a));
        });
        // A token is only requested when there is something to cancel.
        if (bajas.Count > 0)
        {
            var token = await AccesoAsync(alias, usuario, cuenta);
            await BajarAsync(token, bajas);
        }
        return Mapear(g);
    }

    /// <summary>
    /// La firma que pone la API sola al pie de cada mail de la cuenta, en el HTML
    /// que el cliente ya redactó y peina. Vacía para no poner ninguna.
    /// </summary>
    public async Task<MailCuentasDTO> FirmaAsync(string cuenta, string? html)
    {
        var (alias, usuario) = Contexto();
        if (alias is null)
            return Fallar(new MailCuentasDTO(), CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        // A blank signature becomes null, which clears it. The length limit applies to the trimmed
        // text.
        html = string.IsNullOrWhiteSpace(html) ? null : html.Trim();
        if (html?.Length > MaxFirma)
            return Fallar(new MailCuentasDTO(), CreateParameterError("La firma es muy larga (¿tiene una imagen pegada? Usá un link)."));
        try
        {
            var g = await ConFilaAsync(alias, usuario, a =>
            {
                var c = a.Cuentas.FirstOrDefault(x => x.Id == cuenta);
                if (c == null) return Task.FromResult((false, a));
                c.Firma = html;
                return Task.FromResult((true, a));
            }, true);
            return Mapear(g);
        }
        catch (FilaLlenaException e)
        {
            return Fallar(new MailCuentasDTO(), CreateParameterError(e.Message));
        }
    }

    /// <summary>
    /// Trae el acceso vigente de la cuenta (renovándolo con el refresh cuando vence).
    /// </summary>
    private async Task<string?> AccesoAsync(string alias, int usuario, string cuenta, CancellationToken ct = default)
    {
        // Reads the stored record on every call rather than keeping tokens in memory.
        var guardado = await LeerAsync(alias, usuario);
        var c = guardado.Cuentas.FirstOrDefault(c => c.Id == cuenta);
        var t = c?.Tokens;
        if (t != null && !string.IsNullOrEmpty(t.Renovar))
        {
            // A stored token is reused only if it expires more than two minutes from now. With an
            // expiry at 10:01:30 and the time now 10:00, it is renewed.
            if (t.VenceUtc > DateTime.UtcNow.AddMinutes(2))
            {
                // Records which mailbox this token belongs to, so links without /users/ can be
                // attributed later.
                DeQuienEs(t, c!.Direccion);
                return t.Acceso;
            }
        }
        // A missing account, a missing refresh token or a near expiry all go to renewal.
        return await RenovarAccesoAsync(alias, usuario, cuenta, ct);
    }

    /// <summary>
    /// Rereads the record after a failed renewal. A refresh token that is still stored means the
    /// provider failed, which returns 503; otherwise the permission was lost and the user must
    /// reconnect.
    /// </summary>
    private async Task<ErrorModelDTO> SinPermisoAsync(string alias, int usuario, Cuenta c)
    {
        // ¿El proveedor no respondió, o se perdió el permiso? Solo lo último pide reconectar
        var guardado = await LeerAsync(alias, usuario);
        if (guardado.Cuentas.FirstOrDefault(x => x.Id == c.Id)?.Tokens?.Renovar is { Length: > 0 })
            return CreateGenericError((c.Google ? "Google" : "Microsoft") + " no respondió al renovar el permiso de " + c.Direccion + ". Probá de nuevo en un rato.", null, 503);
        // Una sola vez al día (aunque lo vean varios)
        if (usuario > 0 && usuario <= short.MaxValue && EventosEnLogs.PrimeraVez(alias + "|mailsinper|" + c.Id, TimeSpan.FromDays(1)))
            eventos.Anotar(alias, (short)usuario, "MAILSINPER", "La cuenta de mail " + c.Direccion + " perdió el permiso: hay que volver a conectarla en la Agenda (Mail, Cuentas).", c.Direccion);
        return CreateParameterError("La cuenta " + c.Direccion + " perdió el permiso: volvé a conectarla.");
    }

    /// <summary>
    /// Huella del acceso, para reconocer después a quién pertenece una súplica: el
    /// acceso mismo no se guarda.
    /// </summary>
    private static string Huella(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).Substring(0, 16);

    /// <summary>
    /// Maps the token hash to the lowercased address and the token's expiry. A token with an empty
    /// access value is not recorded.
    /// </summary>
    private static void DeQuienEs(AgendaOAuthTokens t, string direccion)
    {
        if (string.IsNullOrEmpty(t.Acceso)) return;
        DuenosToken[Huella(t.Acceso)] = (direccion.Trim().ToLowerInvariant(), t.VenceUtc);
        // Above 500 entries only expired ones are pruned, so the map can remain larger if none
        // have expired.
        if (DuenosToken.Count <= 500) return;
        var ahora = DateTime.UtcNow;
        foreach (var viejo in DuenosToken.Where(x => x.Value.Item2 <= ahora).ToList())
            DuenosToken.TryRemove(viejo);
    }

    private static TurnoGraph TomarTurno(string token, string url)
    {
        var b = url.StartsWith(Graph, StringComparison.Ordinal)
            ? url[Graph.Length..]
            : url;
        string buzon;
        if (b.StartsWith("users/", StringComparison.Ordinal))
        {
            // Searches from index 6, just past "users/", for the end of the mailbox segment.
            var corte = b.IndexOfAny(['/', '?'], 6);
            buzon = Uri.UnescapeDataString(corte < 0 ? b[6..] : b[6..corte]).ToLowerInvariant();
        }
        else
        {
            // Sin /users/ en el link, el buzón es el del propio acceso: se busca su dueño
            // por la huella, y si no se lo conoce queda la huella misma.
            var huella = Huella(token);
            buzon = DuenosToken.TryGetValue(huella, out var dueno) ? dueno.Item1 : huella;
        }
        // Over 500 turns, any turn with zero users is marked -1 by compare-and-swap and removed. A
        // turn that is in use is never marked.
        if (TurnosGraph.Count > 500)
            foreach (var viejo in TurnosGraph.ToList())
                if (Interlocked.CompareExchange(ref viejo.Value.Usos, -1, 0) == 0)
                    TurnosGraph.TryRemove(viejo);
        // Loops until it increments the count of a live turn. A concurrent increment or cleanup
        // makes the compare-and-swap fail and retries it.
        while (true)
        {
            var turno = TurnosGraph.GetOrAdd(buzon, _ => new TurnoGraph());
            var usado = Volatile.Read(ref turno.Usos);
            if (usado >= 0 && Interlocked.CompareExchange(ref turno.Usos, usado + 1, usado) == usado)
                return turno;
            // Descartado por la limpieza: si todavía está en el diccionario se saca,
            // y se vuelve a tomar uno nuevo.
            if (usado < 0)
                TurnosGraph.TryRemove(new KeyValuePair<string, TurnoGraph>(buzon, turno));
        }
    }

    /// <summary>
    /// Each taken turn must be released exactly once; a turn whose count never returns to zero is
    /// never reclaimed by the cleanup.
    /// </summary>
    private static void SoltarTurno(TurnoGraph turno) => Interlocked.Decrement(ref turno.Usos);

    /// <summary>
    /// El link de seguir solo se usa si es de Graph y del mismo buzón que consultamos.
    /// </summary>
    private static bool SiguienteValido(string? siguiente, Abierto b)
    {
        // Anything outside the Graph base address is rejected.
        if (siguiente is null || !siguiente.StartsWith(Graph, StringComparison.Ordinal)) return false;
        // Only the path is compared: the query is dropped and both sides are unescaped.
        var ruta = Uri.UnescapeDataString(siguiente[Graph.Length..].Split('?')[0]);
        var pedido = Uri.UnescapeDataString(b.Base);
        if (ruta.Contains("..", StringComparison.Ordinal)) return false; // sin rodeos para salir del buzón
        return ruta.StartsWith(pedido + "/", StringComparison.OrdinalIgnoreCase)
            || (pedido.StartsWith("users/", StringComparison.Ordinal)
                && ruta.StartsWith("users('" + pedido[6..] + "')/", StringComparison.OrdinalIgnoreCase));
    }
}
