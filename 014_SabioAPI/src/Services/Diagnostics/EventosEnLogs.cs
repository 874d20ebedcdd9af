/*
 * Records use-case events in a company's LOGS without making the caller wait. Each entry point
 * leads to AnotarComo, which first asks Cabe whether the alias, user and case combination is still
 * under its cap for the current ten-minute window. If so, it starts a background task with its own
 * scope and DbContext and writes through IUseCaseEventLogService. System events have no user, so
 * SistemaAsync picks one per alias and caches it for an hour. All counters and caches are static
 * concurrent dictionaries, so every instance shares them.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces;
using SabioDbContext;

namespace SabioAPI.Services.Diagnostics;

// Anota eventos en los LOGS de la empresa, en segundo plano y con un tope de repeticiones por ventana.
public sealed class EventosEnLogs(IServiceScopeFactory scopes, IHttpContextAccessor httpContextAccessor,
    SabioAPI.Services.Agenda.Automatizaciones.AutomatizacionEscuchas escuchas) {
    public void Anotar(string alias, short usuario, string caso, string obsolmedorn, string? pktext = null, int? pknume = null) {
        // A zero or negative user drops the event silently; only AnotarDelSistema reaches
        // AnotarComo with a null user.
        if (usuario <= 0) return;
        AnotarComo(alias, usuario, caso, obsolmedorn, pktext, pknume);
    }

    // Para los eventos del sistema, sin usuario: se atribuyen al primer usuario root de la empresa
    // (y si no hay, al primero), guardado en memoria una hora.
    public void AnotarDelSistema(string alias, string caso, string obsolmedorn, string? pktext = null, int? pknume = null)
        => AnotarComo(alias, null, caso, obsolmedorn, pktext, pknume);

    // Verdadero si la clave no se vio en el lapso indicado.
    public static bool PrimeraVez(string clave, TimeSpan durante) {
        var ahora = DateTime.UtcNow;
        var nueva = false;
        // The stored time is the last time this returned true. With durante at five minutes, calls
        // at minutes 0, 3 and 6 return true, false and true.
        Vistos.AddOrUpdate(clave,
            _ => {
                nueva = true;
                return ahora;
            },
            (_, antes) => {
                if (ahora - antes < durante) return antes;
                nueva = true;
                return ahora;
            });
        return nueva;
    }

    /// <summary>
    /// Null or blank text gives null; otherwise the text is trimmed and cut, so "  abcdef " with
    /// largo 3 gives "abc".
    /// </summary>
    public static string? Corto(string? texto, int largo = 20)
        => string.IsNullOrWhiteSpace(texto) ? null : texto.Trim().Length > largo ? texto.Trim()[..largo] : texto.Trim();

    /// <summary>
    /// False when the alias has no listener set, since De then yields null.
    /// </summary>
    public bool Escuchan(string alias, string caso) => escuchas.De(alias)?.EscuchaLog(caso) ?? false;

    private void AnotarComo(string alias, short? usuario, string caso, string obsolmedorn, string? pktext, int? pknume) {
        // The cap is checked before the task is queued, so a rejected event costs no database
        // work; system events are counted under user 0.
        if (string.IsNullOrWhiteSpace(alias) || !Cabe(alias, usuario ?? 0, caso)) return;
        // El asiento se hace aparte, sin bloquear al evento que se anota: en su propio ámbito y su propia conexión.
        Task.Run(async () => {
            try {
                using var scope = scopes.CreateScope();
                var contextFactory = scope.ServiceProvider.GetRequiredService<ISabioDbContextFactory>();
                var db = contextFactory.CreateDbContext(alias);
                try {
                    var usuarioDb = usuario ?? await SistemaAsync(db, alias);
                    // A result of 0 means the company has no enabled user, and the event is
                    // skipped.
                    if (usuarioDb > 0)
                        await scope.ServiceProvider.GetRequiredService<IUseCaseEventLogService>()
                            .AppendLogWithUseCaseCodeAsync(db, usuarioDb, caso, obsolmedorn.Length <= 10000 ? obsolmedorn : obsolmedorn[..10000], pknume, Corto(pktext));
                } finally {
                    if (db != null) await db.DisposeAsync();
                }
            } catch (Exception ex) {
                Comunes.MyLogger.logger.Warning(ex, "No se pudo anotar en LOGS el evento {Caso} (empresa {Alias}, usuario {Usuario}): {Obsolmedorn}", caso, alias, usuario, obsolmedorn);
            }
        });
    }

    private static async Task<short> SistemaAsync(SabioDbContext.SabioDbContext db, string alias) {
        // The cached user is kept per alias, case-insensitive, until its one-hour expiry.
        if (DelSistema.TryGetValue(alias, out var vigente) && vigente.Hasta > DateTime.UtcNow) return vigente.Usuario;
        var habilitados = db.Usuarios.AsNoTracking().Where(u => u.Habili == null || u.Habili == false);
        // Users count as enabled when Habili is null or false. The lowest-numbered enabled root
        // wins, then the lowest-numbered enabled user, then 0. A 0 result is cached too.
        var porDefecto = await habilitados.Where(u => u.Esroot == true).OrderBy(u => u.Numero).Select(u => (short?)u.Numero).FirstOrDefaultAsync()
            ?? await habilitados.OrderBy(u => u.Numero).Select(u => (short?)u.Numero).FirstOrDefaultAsync() ?? 0;
        DelSistema[alias] = (porDefecto, DateTime.UtcNow + VidaDelSistema);
        return porDefecto;
    }

    // Anota a nombre del usuario interno de la sesión HTTP actual, si lo hay.
    public void AnotarDeLaSesion(string caso, string obsolmedorn, string? pktext = null) {
        var interno = Interno(httpContextAccessor.HttpContext);
        if (interno != null) Anotar(interno.Value.Alias, interno.Value.Usuario, caso, obsolmedorn, pktext);
    }

    public static (string Alias, short Usuario)? Interno(HttpContext? context) {
        var user = context?.User;
        // Null unless the user is authenticated and the TipoUsuario claim equals Interno's numeric
        // value, the Alias claim is non-empty, and UserId parses to a positive short.
        if (user?.Identity?.IsAuthenticated != true || user.FindFirst("TipoUsuario")?.Value != ((int)TipoUsuario.Interno).ToString())
            return null;
        var alias = user.FindFirst("Alias")?.Value;
        return string.IsNullOrEmpty(alias) || !short.TryParse(user.FindFirst("UserId")?.Value, out var usuario) || usuario <= 0
            ? null
            : (alias, usuario);
    }

    public static string Origen(HttpContext? context) {
        if (context == null) return "origen desconocido";
        // UseForwardedHeaders already applied a trusted proxy's header; the raw header is the client's.
        var ip = context.Connection.RemoteIpAddress?.ToString() ?? "?";
        var navegador = context.Request.Headers.UserAgent.FirstOrDefault() ?? string.Empty;
        // The browser string is capped at 160 characters and left out when empty, giving just "IP
        // ?" when both are missing.
        return $"IP {ip}{(navegador.Length == 0 ? string.Empty : $", {(navegador.Length <= 160 ? navegador : navegador[..160])}")}";
    }

    private static bool Cabe(string alias, short usuario, string caso) {
        var ahora = DateTime.UtcNow;
        // The window restarts once more than ten minutes have passed since its start; otherwise
        // the count grows even past the cap. With the cap at 30, the 31st call inside one window
        // is refused.
        var segmento = Anotados.AddOrUpdate($"{alias}|{usuario}|{caso}",
            _ => (ahora, 1),
            (_, v) => ahora - v.Inicio > Ventana ? (ahora, 1) : (v.Inicio, v.Cuantos + 1));
        // Cases in DeAfuera get the higher cap of 300 instead of 30.
        return segmento.Cuantos <= (DeAfuera.Contains(caso) ? TopeDeAfuera : TopePorUsuario);
    }

    private const int TopePorUsuario = 30;
    private const int TopeDeAfuera = 300;

    private static readonly TimeSpan VidaDelSistema = TimeSpan.FromHours(1);
    private static readonly ConcurrentDictionary<string, (short Usuario, DateTime Hasta)> DelSistema
        = new(StringComparer.OrdinalIgnoreCase);

    private static readonly HashSet<string> DeAfuera = new(StringComparer.OrdinalIgnoreCase)
        {"MAILNUEVO", "WAMENSAJE", "TNPEDIDO"};

    private static readonly TimeSpan Ventana = TimeSpan.FromMinutes(10);
    private static readonly ConcurrentDictionary<string, (DateTime Inicio, int Cuantos)> Anotados
        = new(StringComparer.OrdinalIgnoreCase);

    private static readonly ConcurrentDictionary<string, DateTime> Vistos = new(StringComparer.OrdinalIgnoreCase);
}
