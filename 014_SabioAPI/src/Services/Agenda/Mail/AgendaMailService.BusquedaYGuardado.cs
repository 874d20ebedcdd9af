using SabioAPI.Services.Agenda.Mail;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using RalbeTia.Sdk;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;

namespace SabioAPI.Services.Agenda.Mail;

public sealed partial class AgendaMailService : ServiceErrorBase, IAgendaMailService
{
    private static MailListaDTO Juntar(IReadOnlyList<string> buzones, MailListaDTO[] lista, bool ultimoPrimero)
    {
        // Pairs mailboxes with results by position, so buzones and lista must be the same length
        // and in the same order.
        var fallidos = buzones.Where((_, i) => !lista[i].Success).ToList();
        var leidos = lista.Where(r => r.Success).ToList();
        // When every mailbox failed, the first mailbox's own error is returned, with the list of
        // failed mailboxes attached. If the list is empty, this returns an empty successful result
        // instead.
        if (leidos.Count == 0 && lista.Length > 0) { lista[0].BuzonesConError = fallidos; return lista[0]; }   // ninguno accesible -> el motivo real (reconectar, no acceder)
        var mensajes = leidos.SelectMany(r => r.Mensajes);
        return new() { Success = true, BuzonesConError = fallidos, Mensajes = (ultimoPrimero ? mensajes.OrderByDescending(m => m.Fecha) : mensajes.OrderBy(m => m.Fecha)).ToList() };
    }

    private async Task<MailListaDTO> BuscarEnAsync(string buzon, string kql, CancellationToken ct)
    {
        var dto = new MailListaDTO();
        var (abierto, error) = await AbrirAsync(buzon, ct, admiteGoogle: true);
        if (abierto is null) return Fallar(dto, error!);
        // Las cuentas de Google no pasan por Graph: buscan por la API de Gmail
        if (abierto.Google) return await GmailBuscarAsync(abierto, buzon, kql, ct);

        try
        {
            var r = await GraphAsync(abierto.Token, HttpMethod.Get, UrlBusqueda(abierto, kql.Replace("\"", "\\\"")), null, ct);
            // Only retries when Graph rejected the query and it contained quotes. The second
            // attempt replaces the quotes with spaces instead of escaping them.
            if (r.Codigo == HttpStatusCode.BadRequest && kql.Contains('"')) r = await GraphAsync(abierto.Token, HttpMethod.Get, UrlBusqueda(abierto, kql.Replace('"', ' ')), null, ct);
            if (!r.Ok) return Fallar(dto, ErrorGraph(r, "buscar los mensajes"));
            dto.Mensajes = (r.Json?["value"]?.AsArray() ?? []).Where(v => v is not null).Select(v => Resumen<MailResumenDTO>(v!, buzon)).OrderByDescending(m => m.Fecha).ToList();
            dto.Success = true;
            return dto;
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException or InvalidOperationException)
        { Registrar(ex, "buscar en el mail", ct); return Fallar(dto, CreateGenericError("No se pudo hablar con Microsoft. Probá de nuevo en un rato.", ex)); }
    }

    private static string UrlBusqueda(Abierto b, string kql)
        => $"{b.Base}/messages?$search={Uri.EscapeDataString($"\"{kql}\"")}&$top={MaxHilo}&$select={CamposLista}";

    // Cachés de vida corta por usuario: al pasar el techo se van las vencidas, y si aun así sigue lleno se limpian todas
    private static void Recordar<T>(ConcurrentDictionary<string, (T Valor, DateTime Hasta)> donde, string clave, T valor, TimeSpan vida)
    {
        donde[clave] = (valor, DateTime.UtcNow + vida);
        if (donde.Count <= 500) return;
        var ahora = DateTime.UtcNow;
        // Removes only entries whose exact pair still matches, so a value rewritten by another
        // thread meanwhile is kept.
        foreach (var x in donde.Where(x => x.Value.Hasta <= ahora).ToList()) donde.TryRemove(x);
        // If there are still more than 500 after removing expired entries, everything is cleared,
        // including the value just stored.
        if (donde.Count > 500) donde.Clear();
    }

    public async Task<MailContactosDTO> ContactosAsync(string texto, CancellationToken ct)
    {
        var (dto, resueltos) = await BuscarContactosAsync(texto, ct);
        return dto;
    }

    private async Task<(MailContactosDTO Dto, bool Resueltos)> BuscarContactosAsync(string texto, CancellationToken ct)
    {
        var dto = new MailContactosDTO();
        var palabras = Palabras(texto);
        // A first word shorter than three characters yields an empty result marked as resolved,
        // without searching.
        if (palabras.Count == 0 || palabras[0].Length < 3) { dto.Success = true; return (dto, true); }
        var (alias, usuario) = Contexto();
        if (alias is null) return (Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario.")), false);

        var guardado = await LeerAsync(alias, usuario);
        var cuentas = guardado.Cuentas.Where(c => !string.IsNullOrEmpty(c.Tokens?.Renovar)).ToList();
        // The account's own addresses and its shared mailboxes, compared ignoring case.
        var propias = cuentas.Select(c => c.Direccion).Concat(cuentas.SelectMany(c => c.Buzones.Select(b => b.Direccion))).ToHashSet(StringComparer.OrdinalIgnoreCase);   // las nuestras no son contactos: se caen solas
        // Only the first word goes to the server search. The remaining words filter locally in
        // Coincide.
        var kql = $"participants:{palabras[0]}";
        var lista = await Task.WhenAll(cuentas.Select(c => BuscarEnAsync(c.Id, kql, ct)));

        var opciones = new Dictionary<string, (MailDireccionDTO D, int N)>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in lista.Where(l => l.Success).SelectMany(l => l.Mensajes))
        {
            // The sender is checked before the recipients. A missing sender becomes an empty
            // address that DireccionValida filters out.
            foreach (var d in m.Para.Prepend(m.De ?? new MailDireccionDTO()))
            {
                if (!MailReglas.DireccionValida(d.Direccion) || propias.Contains(d.Direccion) || !Coincide(d, palabras)) continue;
                // Counts how many times each address appears. A display name is taken from a later
                // occurrence only if the earlier one had no name.
                opciones[d.Direccion] = opciones.TryGetValue(d.Direccion, out var previa)
                    ? (string.IsNullOrWhiteSpace(previa.D.Nombre) ? d : previa.D, previa.N + 1) : (d, 1);
            }
        }
        // Resuelta sólo si todos los buzones respondieron
        dto.Opciones = opciones.Values.OrderByDescending(v => v.N).Take(8).Select(v => v.D).ToList();
        dto.Success = true;
        // Contacts are returned even when some mailboxes failed. The flag tells callers whether
        // the list covers every account.
        return (dto, lista.All(l => l.Success));
    }

    private static IEnumerable<string> MailsDe(string? mails)
        => (mails ?? string.Empty).Split([';', ',', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(m => m.ToLowerInvariant());

    /// <summary>
    /// At most four words are used, and the separators include quotes and colons so they cannot
    /// leak into the KQL query.
    /// </summary>
    private static List<string> Palabras(string texto)
        => (texto ?? string.Empty).Split([' ', '\t', '"', ':', '(', ')', ',', ';', '<', '>'], StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim()).Where(p => p.Length > 0).Take(4).ToList();

    // Insensible a tildes y mayúsculas: "informacion" debe encontrar "Información"
    private static bool Coincide(MailDireccionDTO d, List<string> palabras)
    {
        var donde = SinAcentos($"{d.Nombre} {d.Direccion}");
        return palabras.All(p => donde.Contains(SinAcentos(p), StringComparison.OrdinalIgnoreCase));
    }

    // Patrón de LIKE que calza la palabra con o sin tildes: las vocales, la N y los caracteres especiales del LIKE
    // pasan a comodín de un carácter
    internal static string PatronSinTildes(string palabra)
    {
        var clase = new StringBuilder("%", palabra.Length + 2);
        foreach (var ch in SinAcentos(palabra).ToUpperInvariant())
        {
            // Vowels and N become single-character wildcards, so "PENA" becomes "%P_N_%" and
            // matches "Peña" and "pena". This also matches other letters in those positions.
            _ = clase.Append(ch is '%' or '_' or '[' or '\\' or 'A' or 'E' or 'I' or 'O' or 'U' or 'N' ? '_' : ch);
        }
        return clase.Append('%').ToString();
    }

    // Quita las tildes y demás diacríticos
    internal static string SinAcentos(string texto)
    {
        var sinTilde = new StringBuilder(texto.Length);
        // FormD splits "á" into "a" plus a combining mark, which the category check then drops.
        foreach (var ch in texto.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) _ = sinTilde.Append(ch);
        }
        return sinTilde.ToString();
    }

    public AgendaMailService(ISabioDbContextFactory dbFactory, IHttpContextAccessor httpContextAccessor, IHttpClientFactory httpClients, AgendaOAuth oauth, ISistemaConfigService sistemaConfig, SabioAPI.Services.Diagnostics.EventosEnLogs eventosEnLogs)
    {
        this.dbFactory = dbFactory; this.httpContextAccessor = httpContextAccessor; httpClientFactory = httpClients; this.oauth = oauth; this.sistemaConfig = sistemaConfig; eventos = eventosEnLogs;
    }

    /// <summary>
    /// Los permisos que se piden a la cuenta; los de buzones compartidos se suman sólo si hacen falta.
    /// </summary>
    private static string Alcance(bool compartidos) => AlcanceBase + (compartidos ? AlcanceCompartidos : string.Empty);

    private static string Codigo(int usuario) => $"AGML{usuario:00000}";

    /// <summary>
    /// Ata el cifrado a la empresa y el usuario: una fila copiada a otro no se descifra.
    /// </summary>
    private static string Atadura(string alias, int usuario) => $"{alias.Trim().ToLowerInvariant()}|{usuario}|{Codigo(usuario)}";

    private static void EnMemoria(string clave, string json)
    {
        Filas[clave] = (json, DateTime.UtcNow + VidaFila);
        if (Filas.Count <= 500) return;
        var ahora = DateTime.UtcNow;
        // Unlike Recordar, nothing more is removed after expired entries are purged, so Filas can
        // stay above 500.
        foreach (var x in Filas.Where(x => x.Value.Item2 <= ahora).ToList()) Filas.TryRemove(x);
    }

    /// <summary>
    /// Graba las cuentas cifradas en la fila del usuario, repartidas en los tramos Memo1/Memo2. <paramref name="crece"/> reserva
    /// margen para lo que se siga sumando antes de la próxima grabación
    /// </summary>
    private async Task GuardarAsync(string alias, int usuario, Guardado g, bool crece = false)
    {
        var clave = $"{alias}|{usuario}";
        // The counter is bumped before the cached copy is dropped and again after the save, so a
        // read that started in between sees a different count and does not trust what it loaded.
        // The delete path bumps it a second time for the same reason.
        Grabaciones.AddOrUpdate(clave, 1, (_, n) => n + 1);   // antes de tocar la copia: una lectura concurrente no debe confiarla mientras la grabación está en curso
        Filas.TryRemove(clave, out _);
        using var db = dbFactory.CreateDbContext(alias);
        var codigo = Codigo(usuario);   // una fila por usuario
        var fila = await db.Parametros.FirstOrDefaultAsync(x => x.Codigo == codigo);
        if (g.Cuentas.Count == 0)
        {
            // Desconectadas todas: no queda nada que recordar
            var codigoMemoria = CodigoMemoria(usuario);
            var memoria = await db.Parametros.FirstOrDefaultAsync(x => x.Codigo == codigoMemoria);
            if (fila is not null) db.Parametros.Remove(fila);
            if (memoria is not null) db.Parametros.Remove(memoria);
            if (fila is not null || memoria is not null) { await db.SaveChangesAsync(); }
            Memorias.TryRemove(clave, out _);
            Grabaciones.AddOrUpdate(clave, 1, (_, n) => n + 1);
            return;
        }
        var json = System.Text.Json.JsonSerializer.Serialize(g, JsonFila);
        var cifrado = oauth.Cifrar(json, UsoCifrado, Atadura(alias, usuario));
        // The limit is checked on the encrypted text, not the JSON. With crece set, the allowed
        // size shrinks by MargenFila, so a row that is nearly full is refused now rather than when
        // the next addition arrives. FilaLlenaException leaves the database untouched.
        if (cifrado.Length > MaxFila - (crece ? MargenFila : 0)) throw new FilaLlenaException();   // nunca se trunca
        if (fila is null)
        {
            // La fila nueva va a la primera empresa; si no hay ninguna, a la 1
            var empresa = await db.Empresas.AsNoTracking().Select(e => (short?)e.Numero).FirstOrDefaultAsync() ?? (short)1;
            fila = new() { Empres = empresa, Codigo = codigo, Descri = "Agenda: cuentas de mail" };
            db.Parametros.Add(fila);
        }
        // Splits the ciphertext at TramoMemo. For example, with a TramoMemo of 4000, a
        // 6500-character value stores 4000 in Memo1 and 2500 in Memo2, and anything at or below
        // 4000 leaves Memo2 null. Reading has to join them back in this order.
        fila.Memo1 = cifrado.Length > TramoMemo ? cifrado[..TramoMemo] : cifrado;
        fila.Memo2 = cifrado.Length > TramoMemo ? cifrado[TramoMemo..] : null;
        fila.Texto1 = null;   // se graba en Memo1/Memo2; el viejo Texto1 se vacía
        // Uses local time, not UTC like the caches.
        fila.Fecha1 = DateTime.Now;
        await db.SaveChangesAsync();
        Grabaciones.AddOrUpdate(clave, 1, (_, n) => n + 1);
        IndexarSuscripciones(alias, usuario, g);
        EnMemoria(clave, json);
    }

    /// <summary>
    /// Corre un cambio sobre la memoria de la fila con exclusión para ese par alias/usuario: lee la fila fresca y
    /// graba sólo si el cambio lo pide
    /// </summary>
    private async Task<T> ConFilaAsync<T>(string alias, int usuario, Func<Guardado, Task<(bool Cambio, T Resultado)>> cambio, bool crece = false, CancellationToken ct = default)
    {
        // The lock is per alias and user, and semaphores are never removed, so one stays in memory
        // for each pair seen. A cancelled WaitAsync throws before the try block, so Release is not
        // called.
        var candado = Candados.GetOrAdd($"{alias}|{usuario}", _ => new SemaphoreSlim(1, 1));
        await candado.WaitAsync(ct);
        try
        {
            var datos = await LeerAsync(alias, usuario, fresca: true);   // una mutación no lee de la caché
            var (cambió, resultado) = await cambio(datos);
            // A failed save throws out of here after the lock is released. The change was only
            // applied to the in-memory copy, so it is lost.
            if (cambió) await GuardarAsync(alias, usuario, datos, crece);
            return resultado;
        }
        finally { candado.Release(); }
    }

    // El usuario de la petición en curso, salvo que un bucle de fondo haya fijado otro (UsuarioForzado)
    private (string? Alias, int Usuario) Contexto()
    { var f = UsuarioForzado.Value; return f is { } t ? (t.Item1, t.Item2) : Usuario(httpContextAccessor.HttpContext?.User); }

    /// <summary>
    /// Fija otro usuario para todo lo que corra dentro del async flow actual: los bucles de fondo recorren a todos
    /// los usuarios y necesitan poner el de cada cuenta en curso. Devuelve un disposable que restaura el anterior.
    /// </summary>
    public static IDisposable ComoUsuario(string alias, int usuario)
    { var previo = UsuarioForzado.Value; UsuarioForzado.Value = (alias.Trim().ToLowerInvariant(), usuario); return new RestaurarUsuario(previo); }
}
