/*
 * Keeps, per user, an encrypted memory of how mail from each sender was sorted, grouped by
 * mailbox, and reports the sorting state of the user's mailboxes. RecordarAsync updates that
 * memory under a per-user lock, and GuardarMemoriaAsync drops mailboxes that are gone, trims the
 * rest by age and size, encrypts the result bound to alias and user, and writes it into one
 * Parametros row. Stored memory is read either in the versioned per-mailbox format or in the older
 * single dictionary, which MemoriaDe moves under the principal mailbox. Mailbox keys are an
 * account Id for the account's own mailbox or "Id|address" for a delegated one, and OrdenDe,
 * OrdenPara and OrdenEstadoAsync all split them that way. The Memorias cache and Candados locks
 * are shared by alias and user.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Diagnostics;
using QuataTia.DTOs.Agenda;
using SabioDbContext;

namespace SabioAPI.Services.Agenda.Mail;

/// <summary>
/// Correo de la agenda: buzones de Microsoft (Graph) y de Google (Gmail), con su
/// configuración cifrada en los parámetros de la empresa.
/// </summary>
public sealed partial class AgendaMailService : ServiceErrorBase, IAgendaMailService
{
    /// <summary>
    /// Stored JSON whose "V" is at least this value is read as the per-mailbox format; anything
    /// else is taken as the older flat dictionary.
    /// </summary>
    private const int VersionMemoria = 2;
    private const int MaxRecuerdosPorBuzon = 400;
    /// <summary>
    /// Half of MaxFila, so a ciphertext capped at MaxFila characters always fits in Memo1 plus
    /// Memo2.
    /// </summary>
    private const int TramoMemo = 20480;
    private const string UsoMemoria = "mail-orden";
    private const int MensajesPorTanda = 20;
    private const int MaxParaOrdenar = 40;
    private const int MaxPaginasReglas = 20;
    private const string CamposOrden = "id,from,subject,bodyPreview,inferenceClassification,categories,isRead,receivedDateTime,parentFolderId";
    private const int MinContacto = 3;
    private const int MaxContactos = 8;
    private const int MaxSugerencias = 12;
    private const int MaxCuentasPorMail = 60;
    private const int MaxTextoSugeridas = 100;
    private const int MaxContactosEnMemoria = 500;

    private ISabioDbContextFactory dbFactory;
    private IHttpContextAccessor httpContextAccessor;
    private IHttpClientFactory httpClientFactory;
    private AgendaOAuth oauth;
    private ISistemaConfigService sistemaConfig;
    private EventosEnLogs eventos;

    private const string Graph = "https://graph.microsoft.com/v1.0/";
    private const string ProveedorGoogle = "google";
    private const string UsoCifrado = "mail-tokens";
    private const string AlcanceBase = "offline_access User.Read Mail.ReadWrite Mail.Send";
    private const string AlcanceCompartidos = " Mail.ReadWrite.Shared Mail.Send.Shared";
    private const string CamposLista = "id,conversationId,subject,from,toRecipients,bodyPreview,receivedDateTime,isRead,flag,hasAttachments,importance,isDraft,categories,inferenceClassification";
    private const string CamposMensaje = "id,conversationId,subject,from,toRecipients,bodyPreview,receivedDateTime,isRead,flag,hasAttachments,importance,isDraft,categories,inferenceClassification,ccRecipients,bccRecipients,replyTo,body,webLink";
    private const long MaxBytesIncrustadas = 4194304L;
    private const int MaxFila = 40960;
    private const int MargenFila = 2000;
    private const int MaxFilasEnMemoria = 500;
    private const int MaxFirma = 8000;
    private const int GraphALaVez = 4;
    private const int MaxTurnosGraph = 500;
    private const int IntentosGraph = 4;
    private const int MaxHilo = 50;
    private const string AdjuntosSinContenido = "$expand=attachments($select=id,name,contentType,size,isInline)";
    private const int ParteSubida = 3932160;
    private const int MaxPaginasNovedades = 5;
    private const string RutaAvisos = "/agenda/mail/notificaciones";
    private const int MaxPorAviso = 25;
    private const int MaxVigentes = 10000;
    private const int MaxEnviadosEsperando = 150;
    private const int RecibidosPorPagina = 500;
    private const int MaxPaginasRecibidos = 3;
    private const int MaxConversacionesSueltas = 30;
    private const string GmailApi = "https://gmail.googleapis.com/gmail/v1/users/me/";
    private const string GmailSubida = "https://gmail.googleapis.com/upload/gmail/v1/users/me/";
    private const string AlcanceGoogle = "openid email profile https://mail.google.com/ https://www.googleapis.com/auth/gmail.settings.basic";
    private const string ConsultaArchivo = "-in:inbox -in:trash -in:spam -in:sent -in:drafts -in:chats";
    private const string EncabezadosLista = "metadataHeaders=From&metadataHeaders=To&metadataHeaders=Subject&metadataHeaders=Importance&metadataHeaders=X-Priority";
    private const int GmailALaVez = 8;
    private const int MaxEtiquetasGmail = 60;
    private const string AlcanceDelegado = "https://mail.google.com/";
    private const string AlcanceDelegados = "https://www.googleapis.com/auth/gmail.settings.sharing";
    private const string TemaGmailDeSabio = "projects/YOUR_PROJECT_ID/topics/gmail-avisos";
    public const string AudienciaAvisosGmail = "melvaza-gmail-avisos";
    public const string FirmanteAvisosGmail = "gmail-avisos-push@YOUR_PROJECT_ID.iam.gserviceaccount.com";
    private const int MaxRevisarGmail = 200;
    private static string? _urlApiVista;
    private const string EncabezadosLimpieza = "metadataHeaders=From&metadataHeaders=Subject&metadataHeaders=List-Unsubscribe&metadataHeaders=List-Unsubscribe-Post";
    public const string ClienteBaja = "agenda-mail-baja";
    private const string DesdeSiempre = "receivedDateTime ge 1900-01-01T00:00:00Z";
    private const int PedidosALaVez = 3;
    private const int MaxMoverPorRemitente = 200;

    /// <summary>
    /// User 42 gives "AGMO00042"; numbers above 99999 just produce more digits.
    /// </summary>
    private static string CodigoMemoria(int usuario) => "AGMO" + usuario.ToString("00000");

    /// <summary>Se ata la fila al alias y al usuario para que un buzón no descifre lo de otro.</summary>
    private static string AtaduraMemoria(string alias, int usuario) => alias.Trim().ToLowerInvariant()
        + "|" + usuario + "|" + CodigoMemoria(usuario);


    /// <summary>Si la memoria guardada ya es del formato nuevo (con su versión). Si no, es la de la fila antigua, una sola para todos los buzones de un usuario.</summary>
    private static bool EsMemoriaNueva(string json) =>
        JsonNode.Parse(json) is JsonObject obj && obj["V"] is JsonValue v && v.TryGetValue<int>(out int ver) && ver >= VersionMemoria;

    /// <summary>
    /// principal is the mailbox key that old-format data is moved under; with no principal, old
    /// data yields an empty memory.
    /// </summary>
    private static MemoriaOrden MemoriaDe(string json, string? principal)
    {
        if (EsMemoriaNueva(json))
        {
            // The inner dictionaries are rebuilt with case-insensitive comparers, because the
            // deserializer creates them with default, case-sensitive keys.
            var nueva = JsonSerializer.Deserialize<MemoriaOrden>(json) ?? new MemoriaOrden();
            return new MemoriaOrden
            {
                B = nueva.B.ToDictionary(x => x.Key, x => new Dictionary<string, Recuerdo>(x.Value, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase),
            };
        }
        var r = new MemoriaOrden();
        var viejo = JsonSerializer.Deserialize<Dictionary<string, RecuerdoViejo>>(json) ?? new Dictionary<string, RecuerdoViejo>();
        // An empty old dictionary and a missing principal both yield an empty memory, so nothing
        // from the old row is kept.
        if (principal is null || viejo.Count == 0) return r;
        r.B[principal] = viejo.ToDictionary(x => x.Key, x => new Recuerdo
        {
            O = x.Value.O,
            E = x.Value.E,
            F = new DateTimeOffset(DateTime.SpecifyKind(x.Value.F, DateTimeKind.Utc)).ToUnixTimeSeconds(),
            V = 1,
            R = true,
        }, StringComparer.OrdinalIgnoreCase);
        return r;
    }

    private async Task GuardarMemoriaAsync(string alias, int usuario, MemoriaOrden memoria)
    {
        string clave = alias + "|" + usuario;
        // The cached copy is dropped first, so if anything below throws, no stale cached memory
        // outlives the failed save.
        Memorias.TryRemove(clave, out _);

        // Se descartan los recuerdos de buzones que ya no están.
        var actual = await LeerAsync(alias, usuario, false);
        // The valid keys are each account's bare Id (via Prepend) plus "Id|address" for each of
        // its delegated mailboxes, which is the same key shape that OrdenDe accepts.
        var vigentes = actual.Cuentas.SelectMany(c => c.Buzones.Select(b => c.Id + "|" + b.Direccion).Prepend(c.Id)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var b in memoria.B.Keys.Where(b => !vigentes.Contains(b)).ToList()) memoria.B.Remove(b);

        // Tope por buzón: se quedan los más recientes.
        foreach (var (buzon, recuerdos) in memoria.B.ToList())
            if (recuerdos.Count > MaxRecuerdosPorBuzon)
                memoria.B[buzon] = recuerdos.OrderByDescending(x => x.Value.F).Take(MaxRecuerdosPorBuzon).ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);

        string json = JsonSerializer.Serialize(memoria);
        string cifrado = oauth.Cifrar(json, UsoMemoria, AtaduraMemoria(alias, usuario));
        // Each pass keeps the newest 90% across all mailboxes, so 400 entries drop to 360. Integer
        // division makes small counts shrink too: 5 becomes 4 and 1 becomes 0.
        while (cifrado.Length > MaxFila)
        {
            // Poda por tamaño del cifrado: se recorta la décima parte más vieja hasta que quepa.
            var orden = memoria.B.SelectMany(b => b.Value.Select(r => (buzon: b.Key, clave: r.Key, cuando: r.Value.F)))
                .OrderByDescending(x => x.cuando).ToList();
            var quedan = orden.Take(orden.Count * 9 / 10).Select(x => (x.buzon, x.clave)).ToHashSet();
            foreach (var (buzon, recuerdos) in memoria.B)
                foreach (var k in recuerdos.Keys.Where(d => !quedan.Contains((buzon, d))).ToList()) recuerdos.Remove(k);
            json = JsonSerializer.Serialize(memoria);
            cifrado = oauth.Cifrar(json, UsoMemoria, AtaduraMemoria(alias, usuario));
        }

        using var db = dbFactory.CreateDbContext(alias);
        string codigo = CodigoMemoria(usuario);
        var fila = await db.Parametros.FirstOrDefaultAsync(x => x.Codigo == codigo);
        // Memoria vacía (todos los buzones sin recuerdos): se borra la fila en vez de guardarla.
        if (memoria.B.Values.All(r => r.Count == 0))
        {
            if (fila is not null)
            {
                db.Parametros.Remove(fila);
                await db.SaveChangesAsync();
            }
            return;
        }
        if (fila is null)
        {
            // The new row takes the first company number found, or 1 if the Empresas table is
            // empty.
            short empresa = await db.Empresas.AsNoTracking().Select(e => (short?)e.Numero).FirstOrDefaultAsync() ?? 1;
            fila = new ParametrosModel { Empres = empresa, Codigo = codigo, Descri = "Agenda: orden del mail (Selrovik)" };
            db.Parametros.Add(fila);
        }
        // Because MaxFila is twice TramoMemo, Memo2 holds at most the second 20480 characters.
        fila.Memo1 = cifrado.Length > TramoMemo ? cifrado[..TramoMemo] : cifrado;
        fila.Memo2 = cifrado.Length > TramoMemo ? cifrado[TramoMemo..] : null;
        fila.Fecha1 = DateTime.Now;
        await db.SaveChangesAsync();
        // The cache holds the plaintext JSON of exactly what was saved, not the ciphertext.
        Memorias[clave] = (json, DateTime.UtcNow + VidaFila);
    }

    private async Task RecordarAsync(string alias, int usuario, string buzon, IEnumerable<Aprendido> aprendidos)
    {
        // One semaphore per alias and user makes the read, change and save of the memory run one
        // call at a time, so two concurrent RecordarAsync calls cannot overwrite each other's
        // additions.
        var candado = Candados.GetOrAdd(alias + "|" + usuario + "|memoria", _ => new SemaphoreSlim(1, 1));
        await candado.WaitAsync();
        try
        {
            var memoria = await LeerMemoriaAsync(alias, usuario, fresca: true);
            if (!memoria.B.TryGetValue(buzon, out var hash)) memoria.B[buzon] = hash = new Dictionary<string, Recuerdo>(StringComparer.OrdinalIgnoreCase);
            long ahora = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            foreach (var a in aprendidos)
            {
                // Addresses are stored trimmed and in lower case, so different spellings of one
                // sender share an entry; blank addresses are skipped.
                string dir = a.Direccion.Trim().ToLowerInvariant();
                if (dir.Length == 0) continue;
                var previo = hash.GetValueOrDefault(dir);
                // A decision counts as repeated only when both O and the label (compared
                // case-insensitively) match the previous entry for that sender.
                bool igual = previo is not null && previo.O == a.Otros && string.Equals(previo.E, a.Etiqueta, StringComparison.OrdinalIgnoreCase);
                hash[dir] = new Recuerdo
                {
                    O = a.Otros,
                    E = a.Etiqueta,
                    F = ahora,
                    C = a.Confirmado || (igual && previo!.C),
                    V = igual ? Math.Min(previo!.V + 1, 99) : 1,
                    R = a.Regla || (previo?.R == true && previo.O == a.Otros),
                };
            }
            // The save runs even when aprendidos is empty, which can still prune mailboxes or
            // delete the row.
            await GuardarMemoriaAsync(alias, usuario, memoria);
        }
        finally { candado.Release(); }
    }

    public async Task<MailOrdenEstado?> OrdenEstadoAsync(string alias, int usuario, string buzon)
    {
        // Splitting into at most two parts keeps any further '|' inside the address. A null buzon
        // becomes "" and matches no account.
        string[] partes = (buzon ?? string.Empty).Split('|', 2);
        var g = await LeerAsync(alias, usuario, false);
        // The account Id is compared with ==, so this lookup is case-sensitive, unlike the mailbox
        // lookups in OrdenDe and the memory dictionaries.
        Cuenta? cuenta = g.Cuentas.FirstOrDefault(c => c.Id == partes[0]);
        if (cuenta is null) return null;
        var memoria = await LeerMemoriaAsync(alias, usuario);
        var orden = OrdenDe(cuenta, buzon);
        var sus = memoria.B.GetValueOrDefault(buzon) ?? new Dictionary<string, Recuerdo>();
        // For a delegated mailbox the address comes from the key and Auto is always reported
        // false; only the account's own mailbox can show automatic sorting on.
        return new MailOrdenEstado(cuenta.Id, partes.Length == 2 ? partes[1] : cuenta.Direccion, orden?.Auto == true && partes.Length < 2, EtiquetasDto(orden),
            sus.ToDictionary(x => x.Key, x => new MailRecuerdo(x.Value.O, x.Value.E, x.Value.C, x.Value.V, x.Value.R), StringComparer.OrdinalIgnoreCase));
    }

    public async Task<List<int>> UsuariosConOrdenAutoAsync(string alias, CancellationToken ct)
    {
        // This returns the users who have any account with a refresh token, once each, whether or
        // not automatic sorting is on: each user's accounts are in their own row.
        return await UsuariosConRenovacionAsync(alias, ct);
    }

    /// <summary>Los buzones de un usuario en que la orden automática está encendida.</summary>
    public async Task<List<string>> BuzonesConOrdenAutoAsync(string alias, int usuario)
    {
        var st = await LeerAsync(alias, usuario, false);
        // Accounts without a refresh token are skipped, and BuzonesConAuto yields at most the bare
        // account Id, so no "Id|address" key is returned here.
        return st.Cuentas.Where(c => !string.IsNullOrEmpty(c.Tokens?.Renovar)).SelectMany(BuzonesConAuto).ToList();
    }

    /// <summary>
    /// Read-only counterpart of OrdenPara: it returns null when there is no ordering or the
    /// delegate is not listed, and it never creates one.
    /// </summary>
    private static OrdenCuenta? OrdenDe(Cuenta c, string buzon)
    {
        string[] partes = buzon.Split('|', 2);
        if (partes.Length != 2) return c.Orden;
        return c.Buzones.FirstOrDefault(b => string.Equals(b.Direccion, partes[1], StringComparison.OrdinalIgnoreCase))?.Orden;
    }

    /// <summary>La orden de un buzón como superficie de escritura: la de la cuenta si es su identificador, o la del delegado que toca si lleva "|dirección". Nulo si ese delegado ya no está en la lista.</summary>
    private static OrdenCuenta? OrdenPara(Cuenta c, string buzon)
    {
        string[] partes = buzon.Split('|', 2);
        // ??= attaches a new empty OrdenCuenta to the in-memory account when there is none, so
        // changes made through the result land on that account object.
        if (partes.Length < 2) return c.Orden ??= new OrdenCuenta();
        var b = c.Buzones.FirstOrDefault(b => string.Equals(b.Direccion, partes[1], StringComparison.OrdinalIgnoreCase));
        return b is null ? null : b.Orden ??= new OrdenCuenta();
    }

    private static IEnumerable<string> BuzonesConAuto(Cuenta c)
    {
        // Only the account-level Auto flag is checked; a delegate's own Orden is not looked at
        // here.
        if (!(c.Orden?.Auto ?? false)) return [];
        return [c.Id];
    }

    /// <summary>
    /// A null ordering yields an empty list, so callers always get a list even for mailboxes never
    /// configured.
    /// </summary>
    private static List<MailEtiquetaDTO> EtiquetasDto(OrdenCuenta? orden) =>
        (orden?.Etiquetas ?? []).Select(e => new MailEtiquetaDTO { Nombre = e.Nombre, Descripcion = e.Descripcion, Color = e.Color }).ToList();
}
