/*
 * Gives each company alias its own WhatsApp inbox object and forwards the calls to it, creating
 * that object on first use and keeping it for the life of this service. Aliases are trimmed and
 * lowercased before lookup, so " Acme " and "acme" reach the same inbox, while the inbox method
 * still receives the alias exactly as the caller passed it. A few entry points first check that
 * the alias has the CRM channel configured, and otherwise return null or do nothing.
 * CandadoPorClave, in the same file, is a keyed async lock that counts holders and waiters per key
 * and drops a key's entry once the last of them lets go.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.CRM;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.WhatsApp;

namespace SabioAPI.Services.WhatsApp;

/// <summary>
/// The constructor dependencies are not used directly here; they are handed on to every per-company
/// inbox that Para creates.
/// </summary>
public class BandejaWhatsAppService(
    ISabioDbContextFactory dbContextFactory,
    IVinculoChatCuentaStore vinculos,
    IServiceScopeFactory scopeFactory,
    IConfiguration configuration,
    ICrmMediaUrlSigner mediaUrlSigner,
    ICrmMediaStorageService media,
    IZernioHealthState salud,
    ICrmComentariosStore comentarios) : IBandejaWhatsAppService
{
    // Un servicio por empresa: cada alias tiene su propia bandeja.
    private readonly ConcurrentDictionary<string, BandejaWhatsAppEmpresa> _empresas = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A null alias becomes the empty string, so it gets its own shared inbox instead of throwing
    /// here. Under concurrent first calls, ConcurrentDictionary.GetOrAdd may run the factory more
    /// than once, but only one inbox is stored and returned to all callers.
    /// </summary>
    private BandejaWhatsAppEmpresa Para(string alias) =>
        _empresas.GetOrAdd(
            (alias ?? string.Empty).Trim().ToLowerInvariant(),
            a => new BandejaWhatsAppEmpresa(
                a, dbContextFactory, vinculos, scopeFactory, configuration,
                mediaUrlSigner, media, salud, comentarios));

    /// <summary>
    /// Nullable parameters are passed on with the null-forgiving operator, so no null check happens
    /// at this layer.
    /// </summary>
    public Task<BandejaRespuestaDTO> ObtenerAsync(
        string? alias, bool forzarRefresco = false, CancellationToken ct = default,
        bool refrescarIndice = false) =>
        Para(alias!).ObtenerAsync(alias!, forzarRefresco, ct, refrescarIndice);

    public Task<List<MensajeChatDTO>?> ObtenerMensajesDelCicloAsync(
        string alias, int cuentaNumint, CancellationToken ct = default)
    {
        // Sin el canal del CRM no hay ciclo que leer: se devuelve null, no un error.
        if (!CrmWhatsAppCanal.EsAliasDelCanal(configuration, alias))
        {
            return Task.FromResult<List<MensajeChatDTO>?>(null);
        }
        return Para(alias).ObtenerMensajesDelCicloAsync(alias, cuentaNumint, ct);
    }

    public Task<List<MensajeChatDTO>> ObtenerMensajesAsync(
        string? alias, string? chatId, bool marcarLeido = true, CancellationToken ct = default) =>
        Para(alias!).ObtenerMensajesAsync(alias!, chatId!, marcarLeido, ct);

    public Task<string?> ReaccionarAsync(
        string? alias, string? chatId, string? mensajeId, string emoji, CancellationToken ct = default) =>
        Para(alias!).ReaccionarAsync(alias!, chatId!, mensajeId!, emoji, ct);

    public Task<ResponderChatResultDTO> ResponderAsync(
        string? alias, string? chatId, string? texto, int agenteNumero,
        string? replyToPlatformMessageId = null, CancellationToken ct = default) =>
        Para(alias!).ResponderAsync(alias!, chatId!, texto!, agenteNumero, replyToPlatformMessageId, ct);

    public Task<ResponderChatResultDTO> TomarAsync(
        string? alias, string? chatId, int agenteNumero, CancellationToken ct = default) =>
        Para(alias!).TomarAsync(alias!, chatId!, agenteNumero, ct);

    public Task<ResponderChatResultDTO> AtenderConAgenteIAAsync(
        string? alias, string? chatId, int agenteCrm, bool esVenta, int? ticketPasado,
        CancellationToken ct = default) =>
        Para(alias!).AtenderConAgenteIAAsync(alias!, chatId!, agenteCrm, esVenta, ticketPasado, ct);

    public void RegistrarPresencia(string? alias, string? chatId, int agenteNumero, string? agenteNombre) =>
        Para(alias!).RegistrarPresencia(alias!, chatId!, agenteNumero, agenteNombre);

    public Task<ChatBandejaDTO> AplicarMensajeAsync(
        string alias, ZernioWebhookEventoDTO evento, CancellationToken ct = default) =>
        Para(alias!).AplicarMensajeAsync(alias!, evento, ct);

    public Task SilenciarPorCierreTicketAsync(string alias, int cuentaNumint, CancellationToken ct = default)
        => Para(alias!).SilenciarPorCierreTicketAsync(alias!, cuentaNumint, ct);

    public Task<string?> RechazarAsync(
        string? alias, string? chatId, bool rechazar, CancellationToken ct = default) =>
        Para(alias!).RechazarAsync(alias!, chatId!, rechazar, ct);

    public string? ObtenerConversacionDeCuenta(string alias, int cuentaNumint) =>
        Para(alias!).ObtenerConversacionDeCuenta(alias!, cuentaNumint);

    public IAsyncEnumerable<BandejaEventoDTO> SuscribirseAsync(
        string alias, CancellationToken ct) =>
        Para(alias!).SuscribirseAsync(alias!, ct);

    /// <summary>
    /// Unlike most forwarders here, a ticket-change notice for an alias without the CRM channel is
    /// dropped silently and never creates or reaches an inbox.
    /// </summary>
    public void AvisarCambioDeTicket(string? alias, int ticketNumero)
    {
        if (CrmWhatsAppCanal.EsAliasDelCanal(configuration, alias))
        {
            Para(alias!).AvisarCambioDeTicket(alias!, ticketNumero);
        }
    }

    public void AvisarEstadoMensaje(string alias, IReadOnlyCollection<string> ids, EstadoMensajeCrm estado)
        => Para(alias!).AvisarEstadoMensaje(alias!, ids, estado);

    public Task AvisarEdicionMensajeAsync(string alias, string conversacionId, IReadOnlyCollection<string> ids, MensajeEditadoChatDTO edicion, CancellationToken ct = default)
        => Para(alias!).AvisarEdicionMensajeAsync(alias!, conversacionId, ids, edicion, ct);

    public void AvisarEstadoDelCanal(string alias)
        => Para(alias!).AvisarEstadoDelCanal(alias!);

    public void AvisarComentario(string alias, ComentarioRedDTO comentario)
        => Para(alias!).AvisarComentario(alias!, comentario);

    public void AvisarClasificacion(string alias, string chatId, CrmTriageDTO? clasificacion)
        => Para(alias!).AvisarClasificacion(alias!, chatId, clasificacion);

    public void InvalidarHidratacion(string alias) => Para(alias!).InvalidarHidratacion(alias!);

    public string? ObtenerFotoUrl(string alias, string chatId) => Para(alias!).ObtenerFotoUrl(alias, chatId);

    public void AvisarCambioDeCuenta(string alias, int cuentaId)
        => Para(alias!).AvisarCambioDeCuenta(alias!, cuentaId);

    /// <summary>
    /// The reserve, release, note and query template calls all reach the same cached inbox for the
    /// alias, which is what lets a reservation made in one call be seen or undone by a later one.
    /// </summary>
    public bool TryReservarPlantillaDeCiclo(string alias, string chatId, string plantillaId, string unaVezPor)
        => Para(alias!).TryReservarPlantillaDeCiclo(alias, chatId, plantillaId, unaVezPor);

    public bool TryReservarPlantillaDeCicloPorCuenta(string alias, int cuentaNumint, string plantillaId, string unaVezPor)
        => Para(alias!).TryReservarPlantillaDeCicloPorCuenta(alias, cuentaNumint, plantillaId, unaVezPor);

    public void LiberarPlantillaDeCiclo(string alias, string chatId, string plantillaId, string unaVezPor)
        => Para(alias!).LiberarPlantillaDeCiclo(alias, chatId, plantillaId, unaVezPor);

    public void LiberarPlantillaDeCicloPorCuenta(string alias, int cuentaNumint, string plantillaId, string unaVezPor)
        => Para(alias!).LiberarPlantillaDeCicloPorCuenta(alias, cuentaNumint, plantillaId, unaVezPor);

    public bool PlantillaSalioEnElCiclo(string alias, string chatId, string plantillaId)
        => Para(alias!).PlantillaSalioEnElCiclo(alias, chatId, plantillaId);

    public bool PlantillaSalioEnElCicloPorCuenta(string alias, int cuentaNumint, string plantillaId)
        => Para(alias!).PlantillaSalioEnElCicloPorCuenta(alias, cuentaNumint, plantillaId);

    public void AnotarPlantillaDeCiclo(string alias, string chatId, string plantillaId, string unaVezPor)
        => Para(alias!).AnotarPlantillaDeCiclo(alias, chatId, plantillaId, unaVezPor);

    public void AnotarPlantillaDeCicloPorCuenta(string alias, int cuentaNumint, string plantillaId, string unaVezPor)
        => Para(alias!).AnotarPlantillaDeCicloPorCuenta(alias, cuentaNumint, plantillaId, unaVezPor);
}

// Un candado por clave de chat: serializa las operaciones sobre un mismo chat.
public sealed class CandadoPorClave
{
    /// <summary>
    /// Guards only the dictionary and the use counts; the actual waiting happens on each entry's
    /// semaphore, outside this lock.
    /// </summary>
    private readonly object _lock = new();
    private readonly Dictionary<string, Entrada> _entradas;

    /// <summary>
    /// Keys are compared ordinally unless another comparer is given, so by default "Chat" and
    /// "chat" get separate locks.
    /// </summary>
    public CandadoPorClave(StringComparer? comparador = null)
        => _entradas = new Dictionary<string, Entrada>(comparador ?? StringComparer.Ordinal);

    public async Task<IDisposable> TomarAsync(string clave, CancellationToken ct = default)
    {
        Entrada entrada;
        lock (_lock)
        {
            if (!_entradas.TryGetValue(clave, out entrada!))
            {
                entrada = new Entrada();
                _entradas[clave] = entrada;
            }
            // The count covers the holder and every waiter, and it is raised before waiting so the
            // entry cannot be removed and disposed while this caller is queued on it. Example: A
            // holds (Usos 1) and B waits (2); A releases (1, entry kept), B enters, then B
            // releases (0, entry removed).
            entrada.Usos++;
        }

        try
        {
            // If the wait is cancelled, the semaphore was never acquired, so the use is given back
            // without calling Release.
            await entrada.Semaforo.WaitAsync(ct);
        }
        catch
        {
            Soltar(clave, entrada, liberar: false);
            throw;
        }

        // The caller owns the returned turn and must dispose it to free the key; until then, later
        // callers for the same key wait.
        return new Turno(this, clave, entrada);
    }

    // Recibir la entrada, y no volver a buscarla en el diccionario, evita liberar la de un
    // chat que se cerró y se abrió de nuevo entre medio.
    private void Soltar(string clave, Entrada entrada, bool liberar)
    {
        if (liberar)
        {
            // Only a caller that actually acquired the semaphore releases it; a cancelled waiter
            // arrives here with liberar false.
            entrada.Semaforo.Release();
        }

        lock (_lock)
        {
            if (--entrada.Usos == 0)
            {
                _entradas.Remove(clave);
                // This is reached only when no holder or waiter still counts on this entry. A
                // later TomarAsync for the same key builds a fresh Entrada and semaphore.
                entrada.Semaforo.Dispose();
            }
        }
    }

    private sealed class Entrada
    {
        /// <summary>
        /// An initial and maximum count of one lets exactly one caller per key proceed at a time.
        /// </summary>
        public SemaphoreSlim Semaforo { get; } = new(1, 1);
        public int Usos { get; set; }
    }

    private sealed class Turno : IDisposable
    {
        private readonly CandadoPorClave _dueño;
        private readonly string _clave;
        private readonly Entrada _entrada;
        /// <summary>
        /// Starts at 0 and becomes 1 on the first Dispose.
        /// </summary>
        private int _soltado;
        public Turno(CandadoPorClave dueño, string clave, Entrada entrada)
        {
            _dueño = dueño; _clave = clave; _entrada = entrada;
        }

        /// <summary>
        /// Interlocked.Exchange makes the release run exactly once, even when Dispose is called
        /// twice or from two threads at the same time.
        /// </summary>
        public void Dispose()
        {
            // Un `Dispose` de más no puede destrabar el turno de otro.
            if (Interlocked.Exchange(ref _soltado, 1) == 0)
            {
                _dueño.Soltar(_clave, _entrada, liberar: true);
            }
        }
    }
}
