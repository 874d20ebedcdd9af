using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Helpers;
using QuataTia.DTOs.TiendaActividad;
using SabioDbContext;

namespace SabioAPI.Services.TiendaActividad;

/// <summary>
/// El aviso de la actividad en vivo entre varias APIs. Cada instancia se anota
/// en la fila de parámetros <see cref="Codigo"/> de la base del cliente, con la
/// dirección donde escucha, y a las demás anotadas les manda un <c>POST</c> con
/// la misma lista de mensajes que acaba de armar, firmado con la clave
/// compartida en el encabezado <see cref="Encabezado"/>.
/// </summary>
public sealed class TiendaActividadAvisos
{
    /// <summary>Código de la fila de parámetros donde se guardan las anotaciones.</summary>
    public const string Codigo = "B2BVIVO";

    /// <summary>El encabezado con el que la puerta demuestra que la escucha se atiende.</summary>
    public const string Encabezado = "X-Tienda-Aviso";

    /// <summary>Tamano del semáforo de cada API de las que se abren puerta.</summary>
    public const int ConexionesPorApi = 4;

    /// <summary>
    /// Generated once per process, so every instance of the service in this process shares one
    /// identity; a restart gets a new one, and the old entry stays in the row until it expires or
    /// is removed.
    /// </summary>
    private static readonly string Instancia = Guid.NewGuid().ToString("N");
    /// <summary>
    /// An entry lives 30 minutes; with renewal every 10, a live instance is rewritten about twice
    /// before its entry could expire.
    /// </summary>
    private static readonly TimeSpan Vigencia = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan Renovacion = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Destinations are reread at most every 15 seconds per alias, so a newly registered instance
    /// may miss up to 15 seconds of messages.
    /// </summary>
    private static readonly TimeSpan MemoriaDestinos = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan Espera = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan PausaSinRespuesta = TimeSpan.FromMinutes(1);

    /// <summary>Espera máxima de conexión para los avisos en vivo.</summary>
    public static readonly TimeSpan EsperaConexion = TimeSpan.FromSeconds(3);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly ISabioDbContextFactory _dbFactory;
    private readonly IHttpClientFactory _http;

    // alias → la clave, cuándo se anotó esta instancia y con qué URL.
    private readonly ConcurrentDictionary<string, (string Clave, DateTime Valida, string Url)> _propias = new(StringComparer.OrdinalIgnoreCase);

    // alias → el turno para leer y regrabar la fila de esa base de uno en uno.
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _turnos = new(StringComparer.OrdinalIgnoreCase);

    // URL → hasta cuándo no se le avisa por no haber contestado
    private readonly ConcurrentDictionary<string, DateTime> _sinRespuesta = new(StringComparer.OrdinalIgnoreCase);

    // alias → a quién y con qué, leído hace poco.
    private readonly ConcurrentDictionary<string, (DateTime Leido, List<(string Url, string Clave)> Destinos)> _destinos = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Se arma de las dos partes que ya están en DI.</summary>
    public TiendaActividadAvisos(ISabioDbContextFactory dbFactory, IHttpClientFactory httpFactory)
    {
        _dbFactory = dbFactory;
        _http = httpFactory;
    }

    /// <summary>
    /// A dónde le mandamos el <c>POST</c> a esta API para que venga a mirar lo
    /// que acaba de cambiar. Si el parámetro no es una <c>https</c> absoluta
    /// (o <c>http</c> de loopback), o no apunta al host que se está atendiendo,
    /// no hay puerta.
    /// </summary>
    public static string? DireccionDeAviso(HttpContext http, string? basePublica, string alias)
    {
        if (string.IsNullOrWhiteSpace(basePublica)
            || !Uri.TryCreate(basePublica.Trim(), UriKind.Absolute, out Uri? baseUri))
        {
            return null;
        }

        // Only https passes, or plain http when the host is loopback; any other scheme yields no
        // address.
        if (baseUri.Scheme != Uri.UriSchemeHttps && (baseUri.Scheme != Uri.UriSchemeHttp || !baseUri.IsLoopback))
        {
            return null; // a una clave clavada no le hablamos por http plano
        }

        // The public base must name the same host the current request came in on, compared without
        // case.
        if (!string.Equals(baseUri.Host, http.Request.Host.Host, StringComparison.OrdinalIgnoreCase))
        {
            return null; // no es el host al que nosotros le pegamos
        }

        string path = baseUri.GetLeftPart(UriPartial.Path).TrimEnd('/');
        return $"{path}/tienda/actividad/aviso/{Uri.EscapeDataString(alias)}";
    }

    /// <summary>
    /// Hay que renovar la anotación de esta API para que no caduque.
    /// </summary>
    public bool TocaRenovar(string alias) =>
        !_propias.TryGetValue(alias, out var marca) || DateTime.Now - marca.Valida >= Renovacion;

    /// <summary>Se anota —o se refresca— y deja anotadas y caducadas fuera.</summary>
    public async Task AnotarAsync(string alias, string url, CancellationToken ct)
    {
        // de uno en uno por base: leer y regrabar la misma fila no se pisa.
        SemaphoreSlim turno = _turnos.GetOrAdd(alias, _ => new SemaphoreSlim(1, 1));
        // Honors cancellation while waiting; if the wait is cancelled the semaphore was never
        // taken, and the release in finally is not reached because the wait sits outside the try.
        await turno.WaitAsync(ct);
        try
        {
            // anotada hace poco con esta misma URL: no hace falta volver a grabar.
            if (_propias.TryGetValue(alias, out var reciente) && DateTime.Now - reciente.Valida < Renovacion
                && string.Equals(reciente.Url, url, StringComparison.OrdinalIgnoreCase)) return;

            // Tracked read, so the same entity is updated by GrabarAsync in this context.
            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
            (ParametrosModel? fila, Anotadas anotadas) = await LeerAsync(db, ct);
            DateTime ahora = DateTime.Now;
            // The shared key is created only when the row has none; every instance that registers
            // later reuses it, so all instances sign with the same key.
            if (string.IsNullOrEmpty(anotadas.Clave)) anotadas.Clave = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            // fuera las caducadas, la anterior de esta instancia y cualquiera con la misma URL.
            anotadas.Escuchas.RemoveAll(e => e.Hasta < ahora || e.Instancia == Instancia || string.Equals(e.Url, url, StringComparison.OrdinalIgnoreCase));
            anotadas.Escuchas.Add(new Escucha { Instancia = Instancia, Url = url, Hasta = ahora + Vigencia });

            await GrabarAsync(db, fila, anotadas, ct);
            // Stored only after a successful save, so ClaveValida accepts the key only once it is
            // in the database.
            _propias[alias] = (anotadas.Clave, ahora, url);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // On a lock conflict the previous local record is kept, so TocaRenovar keeps its
            // answer until the next attempt.
            if (SabioAPI.Helpers.FirebirdErrorHelper.EsConflictoDeBloqueo(ex)) return; // el siguiente turno lo intenta
            // Forgetting the local record makes ClaveValida reject incoming notices and
            // TocaRenovar ask again.
            _propias.TryRemove(alias, out _);
            MyLogger.logger.Warning(ex, "Tienda: no se pudo anotar la API para los avisos en vivo de {Alias}", alias);
        }
        finally
        {
            turno.Release();
        }
    }

    /// <summary>
    /// Saca la anotación de esta instancia (y las caducadas) para que no se la
    /// trate como destino. Solo si esta instancia la tenía anotada.
    /// </summary>
    public async Task DejarAsync(string alias)
    {
        SemaphoreSlim turno = _turnos.GetOrAdd(alias, _ => new SemaphoreSlim(1, 1));
        await turno.WaitAsync();
        try
        {
            // Nothing is written unless this instance had registered the alias in this process.
            if (!_propias.TryRemove(alias, out _)) return;

            using CancellationTokenSource espera = new(Espera);
            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
            (ParametrosModel? fila, Anotadas anotadas) = await LeerAsync(db, espera.Token, seguir: true);
            // If nothing was removed the row is left untouched.
            if (fila is null || anotadas.Escuchas.RemoveAll(e => e.Instancia == Instancia || e.Hasta < DateTime.Now) == 0) return;

            await GrabarAsync(db, fila, anotadas, espera.Token);
        }
        catch (Exception ex)
        {
            if (!FirebirdErrorHelper.EsConflictoDeBloqueo(ex))
            {
                MyLogger.logger.Warning(ex, "Tienda: no se pudo sacar la anotación de avisos en vivo de {Alias}", alias);
            }
        }
        finally
        {
            turno.Release();
        }
    }

    /// <summary>
    /// La clave que trae el aviso es la que esta instancia tiene anotada para el cliente.
    /// </summary>
    public bool ClaveValida(string alias, string? clave)
        => !string.IsNullOrEmpty(clave) && _propias.TryGetValue(alias, out var propia) &&
           CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(clave), Encoding.ASCII.GetBytes(propia.Clave));

    /// <summary>
    /// Las otras APIs anotadas y vigentes, con la clave con que quieren las
    /// cosas. Se guarda un instante para no recorrer la base en cada toque.
    /// </summary>
    public async Task<List<(string Url, string Clave)>> DestinosAsync(SabioDbContext.SabioDbContext db, string alias, CancellationToken ct)
    {
        // The cached list is returned as the same instance, so callers must not change it.
        if (_destinos.TryGetValue(alias, out var memoria) && DateTime.Now - memoria.Leido < MemoriaDestinos) return memoria.Destinos;

        List<(string Url, string Clave)> destinos = [];
        try
        {
            (_, Anotadas anotadas) = await LeerAsync(db, ct, seguir: false);
            DateTime ahora = DateTime.Now;
            // With an empty key no destination is returned, even when entries exist.
            destinos = anotadas.Escuchas.Where(e => e.Instancia != Instancia && e.Hasta >= ahora && !string.IsNullOrEmpty(anotadas.Clave))
                .Select(e => (e.Url, anotadas.Clave)).ToList();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            MyLogger.logger.Warning(ex, "Tienda: no se pudo leer a quién avisar lo en vivo de {Alias}", alias);
        }

        // A failed read is cached too, as an empty list, so no notices go out for up to 15
        // seconds.
        _destinos[alias] = (DateTime.Now, destinos);
        return destinos;
    }

    /// <summary>
    /// A cada destino se le manda un <c>POST</c> sin esperarlo. Al que no
    /// contestó hace poco (<see cref="_sinRespuesta"/>) no se le avisa.
    /// </summary>
    public void Mandar(string alias, List<(string Url, string Clave)> destinos, List<TiendaStreamDTO> mensajes)
    {
        if (destinos.Count == 0 || mensajes.Count == 0) return;

        DateTime ahora = DateTime.Now;
        foreach ((string dest, string clave) in destinos)
        {
            // A destination still inside its pause is skipped; once the time has passed it is
            // tried again.
            if (_sinRespuesta.TryGetValue(dest, out DateTime caida) && caida > ahora) continue;
            // Fire and forget: MandarAsync catches every exception itself, so the discarded task
            // never faults.
            _ = MandarAsync(alias, dest, clave, mensajes);
        }
    }

    private async Task MandarAsync(string alias, string url, string clave, List<TiendaStreamDTO> mensajes)
    {
        try
        {
            using CancellationTokenSource espera = new(Espera);
            using HttpRequestMessage pedido = new(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(mensajes, options: Json),
            };
            pedido.Headers.Add(Encabezado, clave);
            using HttpResponseMessage respuesta = await _http.CreateClient("TiendaActividadAvisos").SendAsync(pedido, espera.Token);

            _sinRespuesta.TryRemove(url, out _); // volvió — se le avisa de nuevo
            if (respuesta.StatusCode == HttpStatusCode.Unauthorized)
            {
                // A 401 clears the cached destinations for the alias so the next call rereads the
                // key from the row.
                _destinos.TryRemove(alias, out _); // la clave cambió: se vuelven a leer los destinos
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            // Logs only the first failure, or a failure after the previous pause has run out;
            // repeated failures within the pause add neither a log line nor more pause time.
            if (_sinRespuesta.TryAdd(url, DateTime.Now + PausaSinRespuesta)
                || (_sinRespuesta.TryGetValue(url, out DateTime hasta) && hasta <= DateTime.Now))
            {
                _sinRespuesta[url] = DateTime.Now + PausaSinRespuesta;
                MyLogger.logger.Warning("Tienda: la API {Url} no contestó el aviso en vivo de {Alias} ({Error}); no se le avisa por {Minutos} min",
                    url, alias, ex.GetType().Name, PausaSinRespuesta.TotalMinutes);
            }
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "Tienda: no se pudo mandar el aviso en vivo de {Alias} a {Url}", alias, url);
        }
    }

    /// <summary>
    /// seguir chooses a tracked query, needed to write the row back, or a read-only one.
    /// </summary>
    private static async Task<(ParametrosModel? Fila, Anotadas Anotadas)> LeerAsync(SabioDbContext.SabioDbContext db, CancellationToken ct, bool seguir = true)
    {
        ParametrosModel? fila = await (seguir ? db.Parametros : db.Parametros.AsNoTracking())
            .FirstOrDefaultAsync(p => p.Codigo == Codigo, ct);
        if (string.IsNullOrWhiteSpace(fila?.Memo1)) return (fila, new Anotadas());
        // Unreadable JSON is treated as an empty list, and the next save overwrites it.
        try { return (fila, JsonSerializer.Deserialize<Anotadas>(fila.Memo1, Json) ?? new Anotadas()); }
        catch (JsonException) { return (fila, new Anotadas()); }
    }

    private static async Task GrabarAsync(SabioDbContext.SabioDbContext db, ParametrosModel? fila, Anotadas anotadas, CancellationToken ct)
    {
        if (fila is null)
        {
            // Uses the first company number found, or 1 when there is none.
            short empresa = (await db.Empresas.AsNoTracking().Select(e => (short?)e.Numero).FirstOrDefaultAsync(ct)) ?? 1;
            fila = new ParametrosModel { Empres = empresa, Codigo = Codigo, Descri = "Tienda B2B: APIs que reciben lo en vivo" };
            db.Parametros.Add(fila);
        }

        fila.Memo1 = JsonSerializer.Serialize(anotadas, Json);
        fila.Fecha1 = DateTime.Now;
        await db.SaveChangesAsync(ct);
    }

    private sealed class Escucha
    {
        public string Instancia { get; set; } = "";
        public string Url { get; set; } = "";
        public DateTime Hasta { get; set; }
    }

    private sealed class Anotadas
    {
        public string Clave { get; set; } = "";
        public List<Escucha> Escuchas { get; set; } = [];
    }
}
