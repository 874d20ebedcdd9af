using System.Collections.Concurrent;
using System.Text.Json;
using Comunes;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.Diagnostics;
using SabioAPI.Services.WhatsApp;
using QuataTia.DTOs.CRM;
using SabioAPI.SabioIA.Services.Empresas;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Lo que sigue a un ticket cerrado.
///
/// <b>La encuesta</b>. Según la configuración del servicio, al cerrar el ticket se le
/// manda al cliente una pregunta de satisfacción con botones de respuesta rápida por la
/// conversación de WhatsApp de su cuenta. La respuesta llega por el webhook y se consume
/// acá, antes de que se la tome por un mensaje cualquiera.
///
/// <b>La nota de cierre</b>. Si está habilitada, el copiloto resume el ticket y el
/// resumen se deja en el ticket como mensaje automático.
///
/// La encuesta espera como pendiente solo mientras el cliente pueda dejar su
/// respuesta: 72 horas. Pasadas, se descarta.
/// </summary>
public sealed class CrmCierre : ICrmCierre
{
    private readonly IServiceScopeFactory _scopes;
    private const string TextoEncuestaPorDefecto = "¡Gracias por escribirnos! ¿Cómo te atendimos?";
    private static readonly TimeSpan VidaEncuesta = TimeSpan.FromHours(72);

    /// <summary>
    /// Las opciones que se le mandan al cliente con sus identificadores estables. El
    /// identificador es lo que se reconoce al volver; el texto en español es lo que
    /// se lee si el canal cayó a texto.
    /// </summary>
    private static readonly (string Id, string Titulo, int Puntaje)[] Opciones =
    [
        ("csat_5", "Muy bien", 5),
        ("csat_3", "Regular", 3),
        ("csat_1", "Mal", 1),
    ];

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
    private static readonly TimeSpan VentanaCierre = TimeSpan.FromMinutes(10);
    private readonly ConcurrentDictionary<string, Dictionary<string, EncuestaPendiente>> _pendientes;
    private readonly object _lock;
    private readonly ConcurrentDictionary<string, DateTime> _cierresRecientes;

    public CrmCierre(IServiceScopeFactory scopes)
    {
        _scopes = scopes;
        // Aliases are matched without regard to case, in line with the lowercased file name.
        _pendientes = new(StringComparer.OrdinalIgnoreCase);
        _lock = new();
        _cierresRecientes = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Idempotencia por duplicados: el mismo ticket (alias, número) cerrado dos veces
    /// dentro de 10 minutos dispara lo que sigue al cierre una sola vez, para que el
    /// cliente no reciba la encuesta repetida.
    /// </summary>
    public void AlCerrar(string alias, int ticketNumero)
    {
        // The alias is trimmed and lowercased, so "Acme" and " acme" count as the same ticket key.
        var clave = $"{alias.Trim().ToLowerInvariant()}|{ticketNumero}";
        var ahora = DateTime.UtcNow;
        // Expired keys are pruned before TryAdd, so the window is counted from the first close.
        // For example, a ticket closed at 10:00 and again at 10:09 runs once, but a close at 10:11
        // runs again.
        foreach (var c in _cierresRecientes.Where(c => ahora - c.Value > VentanaCierre)
                                           .Select(c => c.Key).ToList())
            _cierresRecientes.TryRemove(c, out _);
        if (!_cierresRecientes.TryAdd(clave, ahora))
            return;
        // Lo que sigue corre detrás de la respuesta al cierre; el scope se abre acá
        // para no depender de las dependencias del request.
        using var flujo = System.Threading.ExecutionContext.SuppressFlow();
        _ = Task.Run(async () =>
        {

            try
            {
                await using var scope = _scopes.CreateAsyncScope();
                // The company is selected on the new scope before any per-company service, such as
                // the config, is resolved.
                scope.ServiceProvider.UsarEmpresaIA(alias);
                var config = scope.ServiceProvider.GetRequiredService<ICrmServicioConfig>().Leer(alias);

                if (config.EncuestaAlCerrar)
                    await MandarEncuestaAsync(scope.ServiceProvider, alias, ticketNumero, config.TextoEncuesta);
                if (config.ResumenAlCerrar)
                    await DejarResumenAsync(scope.ServiceProvider, alias, ticketNumero);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "CRM: falló lo que sigue al cierre del ticket #{Ticket} ({Alias})",
                    ticketNumero, alias);
            }
        });
    }

    private async Task MandarEncuestaAsync(IServiceProvider sp, string alias, int ticketNumero, string? texto)
    {
        var tickets = sp.GetRequiredService<ICRMTicketsService>();
        var cuenta = await tickets.ObtenerCuentaDelTicketAsync(alias, ticketNumero);
        // A ticket without an account, or with an account number below 1, gets no survey.
        if (cuenta is null or < 1)
            return;

        var bandeja = sp.GetRequiredService<IBandejaWhatsAppService>();
        // Sin conversación no hay a dónde mandar la pregunta: el ticket cierra sin ella.
        var conversacion = bandeja.ObtenerConversacionDeCuenta(alias, cuenta.Value);
        if (string.IsNullOrWhiteSpace(conversacion))
            return;

        var zernio = sp.GetRequiredService<IZernioApiClient>().ParaAlias(alias);
        var resultado = await zernio.EnviarBotonesAsync(
            conversacion,
            texto ?? TextoEncuestaPorDefecto,
            Opciones.Select(o => (o.Id, o.Titulo)).ToList());
        if (!resultado.Ok)
        {
            MyLogger.logger.Warning("CRM: no salió la encuesta del ticket #{Ticket}: {Error}",
                ticketNumero, resultado.Error);
            return;
        }

        lock (_lock)
        {
            // La conversación es la clave y el ticket se guarda para quien responda;
            // la pendiente vence por tiempo.
            var pendientes = Cargar(alias);
            // The conversation is the key, so a new survey on the same conversation replaces any
            // earlier ticket's pending survey.
            pendientes[conversacion] = new EncuestaPendiente { Ticket = ticketNumero, Enviada = DateTime.Now };
            Guardar(alias, pendientes);
        }
    }

    private static async Task DejarResumenAsync(IServiceProvider sp, string alias, int ticketNumero)
    {
        var copiloto = sp.GetRequiredService<ICrmCopiloto>();
        if (!copiloto.Disponible) return;

        var nota = await copiloto.ResumirAsync(alias, ticketNumero);
        if (nota is null) return;

        await sp.GetRequiredService<ICRMTicketsService>()
            .EnviarMensajeAutomaticoAsync(alias, ticketNumero, $"[Resumen] {nota}", true);
    }

    /// <summary>
    /// Consume la respuesta del cliente a una encuesta pendiente de su conversación.
    /// Devuelve <c>true</c> si la respuesta era un puntaje válido y quedó anotada en el
    /// ticket; si la encuesta venció o la respuesta no es un puntaje, la encuesta se
    /// descarta y el mensaje sigue su camino.
    /// </summary>
    public async Task<bool> TomarRespuestaEncuestaAsync(
        string alias, string conversacionId, string? texto, string? botonId,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(conversacionId)) return false;

        EncuestaPendiente? pendiente;
        // The lock covers only the lookup. The pending entry is read here and used after the await
        // below.
        lock (_lock)
        {
            var pendientes = Cargar(alias);
            if (!pendientes.TryGetValue(conversacionId, out pendiente)) return false;
        }

        // An answer that arrives after 72 hours is not parsed at all. It falls into the same path
        // as an unreadable answer, and the pending survey is dropped.
        var puntaje = DateTime.Now - pendiente.Enviada <= VidaEncuesta
            ? Puntaje(texto, botonId)
            : null;
        if (puntaje is null)
        {
            Quitar(alias, conversacionId);
            return false;
        }

        await using var scope = _scopes.CreateAsyncScope();
        var tickets = scope.ServiceProvider.GetRequiredService<ICRMTicketsService>();
        // If no option has this score, the default tuple gives a null Titulo, and the note carries
        // an empty title.
        var titulo = Opciones.FirstOrDefault(o => o.Puntaje == puntaje.Value).Titulo ?? string.Empty;
        await tickets.EnviarMensajeAutomaticoAsync(
            alias, pendiente.Ticket, $"[Encuesta] {puntaje} ({titulo})", true);
        // The pending survey is removed only after the note is posted. If posting throws, the
        // survey stays pending and a later reply can be tried again.
        Quitar(alias, conversacionId);

        scope.ServiceProvider.GetRequiredService<EventosEnLogs>().AnotarDelSistema(
            alias, "CRMENCUEST",
            $"El cliente del ticket #{pendiente.Ticket} respondió la encuesta de cierre: {titulo} ({puntaje} de 5).",
            $"ticket {pendiente.Ticket}", puntaje);

        // Un acuse corto para que el cliente no se quede mirando el silencio. Un fallo del
        // canal no cambia nada: la respuesta ya quedó anotada.
        try
        {
            var zernio = scope.ServiceProvider.GetRequiredService<IZernioApiClient>().ParaAlias(alias);
            await zernio.EnviarTextoAsync(conversacionId, null, "¡Gracias por responder!",
                null, null, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            MyLogger.logger.Warning(ex, "CRM: no salió el agradecimiento de la encuesta del ticket #{Ticket}",
                pendiente.Ticket);
        }
        return true;
    }

    public void DescartarEncuesta(string alias, int ticketNumero)
    {
        lock (_lock)
        {
            var pendientes = Cargar(alias);
            // Every conversation pending for this ticket is removed. Nothing is written when there
            // is no match.
            var aborrar = pendientes.Where(p => p.Value.Ticket == ticketNumero).Select(p => p.Key).ToList();
            if (aborrar.Count == 0) return;
            foreach (var c in aborrar) pendientes.Remove(c);
            Guardar(alias, pendientes);
        }
    }

    private void Quitar(string alias, string conversacionId)
    {
        lock (_lock)
        {
            var pendientes = Cargar(alias);
            if (pendientes.Remove(conversacionId))
                Guardar(alias, pendientes);
        }
    }

    /// <summary>Lo que el cliente quiso decir: el botón le gana al texto.</summary>
    private static int? Puntaje(string? texto, string? botonId)
    {
        var porBoton = Opciones.FirstOrDefault(o =>
            string.Equals(o.Id, botonId, StringComparison.OrdinalIgnoreCase));
        // FirstOrDefault on a tuple array returns a default tuple whose Id is null. A null Id is
        // the "no match" signal, so option ids must never be null.
        if (porBoton.Id is not null) return porBoton.Puntaje;

        // Trailing dots and exclamation marks are stripped, so "Muy bien!" and "regular." still
        // match a title.
        var limpio = (texto ?? string.Empty).Trim().TrimEnd('.', '!');
        var porTexto = Opciones.FirstOrDefault(o =>
            string.Equals(o.Titulo, limpio, StringComparison.OrdinalIgnoreCase));
        if (porTexto.Id is not null) return porTexto.Puntaje;

        // Por número, que también suele ser lo que el cliente manda cuando el panel cae
        // a texto.
        if (limpio.Length == 1 && limpio[0] is >= '1' and <= '3')
            return Opciones[limpio[0] - '1'].Puntaje;
        return null;
    }

    /// <summary>
    /// Each alias is read from disk once and then cached. A read failure caches an empty
    /// dictionary, so later saves overwrite the file with only new entries.
    /// </summary>
    private Dictionary<string, EncuestaPendiente> Cargar(string alias) =>
        _pendientes.GetOrAdd(alias.Trim().ToLowerInvariant(), clave =>
        {
            try
            {
                var ruta = Ruta(clave);
                var lista = File.Exists(ruta)
                    ? JsonSerializer.Deserialize<Dictionary<string, EncuestaPendiente>>(File.ReadAllText(ruta))
                    : null;
                // Ordinal: la conversación es un id, no se cotejan palabras.
                return new(lista ?? [], StringComparer.Ordinal);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "CRM: no se pudieron leer las encuestas pendientes de {Alias}", clave);
                return new(StringComparer.Ordinal);
            }
        });

    private static void Guardar(string alias, Dictionary<string, EncuestaPendiente> lista)
    {
        // Every save first purges entries older than 72 hours, so stale surveys leave both memory
        // and the file.
        foreach (var c in lista.Where(p => DateTime.Now - p.Value.Enviada > VidaEncuesta).Select(p => p.Key).ToList())
            lista.Remove(c);
        try
        {
            var ruta = Ruta(alias);
            var tmp = ruta + ".tmp";
            // Writing to a temporary file and then moving it over the target means readers never
            // see a half-written file.
            File.WriteAllText(tmp, JsonSerializer.Serialize(lista, Json));
            File.Move(tmp, ruta, overwrite: true);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "CRM: no se pudieron guardar las encuestas pendientes de {Alias}", alias);
        }
    }

    private static string Ruta(string alias) =>
        Path.Combine(FuncionesComunes.PUBLIC_PATH, $"crm-encuestas-{alias.Trim().ToLowerInvariant()}.json");

    private sealed class EncuestaPendiente
    {
        public int Ticket { get; set; }
        public DateTime Enviada { get; set; }
    }
}
