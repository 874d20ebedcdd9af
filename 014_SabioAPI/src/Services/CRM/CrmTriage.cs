using Comunes;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.WhatsApp;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.WhatsApp;
using System.Collections.Concurrent;
using System.Text.Json;
using SabioAPI.SabioIA.Services.Empresas;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Clasificación de cada chat de WhatsApp. Cada mensaje entrante reinicia la
/// espera del chat; al pasar se lee el intercambio y se pide la clasificación
/// al Copiloto.
/// </summary>
public sealed class CrmTriage : ICrmTriage
{
    private readonly IServiceScopeFactory _scopes;
    private static readonly TimeSpan Espera = TimeSpan.FromSeconds(15);
    private const int Tope = 500;

    /// <summary>
    /// Counter per alias|chatId: each message bumps it, and only the delayed task holding the
    /// latest value goes on to classify.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _turnos = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Dictionary<string, CrmTriageDTO>> _porAlias = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public CrmTriage(IServiceScopeFactory scopes)
    {
        _scopes = scopes;
    }

    public void Encolar(string alias, string chatId, string? conversacionId)
    {
        if (string.IsNullOrWhiteSpace(conversacionId))
            return;

        string clave = alias + "|" + chatId;
        // First message for a key gets 1, later ones n+1; three quick messages leave only the task
        // with turn 3 alive.
        long turno = _turnos.AddOrUpdate(clave, 1, (_, n) => n + 1);

        using AsyncFlowControl flow = ExecutionContext.SuppressFlow();
        // Each call starts its own delayed task; flow is suppressed so no request context leaks
        // into it.
        _ = Task.Run(async () =>
        {
            await Task.Delay(Espera);

            // Si hubo un mensaje después, manda ese; este turno ya no cuenta.
            if (!_turnos.TryGetValue(clave, out long actual) || actual != turno)
                return;
            // Removes the key only if it still holds this turn, so a message arriving in between
            // keeps its newer counter.
            _turnos.TryRemove(new KeyValuePair<string, long>(clave, turno));

            try
            {
                await ClasificarAsync(alias, chatId, conversacionId);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "CRM: no se pudo clasificar el chat {Chat} ({Alias})", chatId, alias);
            }
        });
    }

    private async Task ClasificarAsync(string alias, string chatId, string conversacionId)
    {
        // La clasificación usa el copiloto, que vive en la base de la empresa:
        // el alcance va por delante de todo lo que se pregunta. Acá no hay HTTP,
        // así que la empresa se fija a mano.
        await using AsyncServiceScope scope = _scopes.CreateAsyncScope();

        IServiceProvider sp = scope.ServiceProvider.UsarEmpresaIA(alias);
        if (!sp.GetRequiredService<ICrmServicioConfig>().Leer(alias).ClasificarEntrantes)
            return;

        ICrmCopiloto copiloto = sp.GetRequiredService<ICrmCopiloto>();
        if (!copiloto.Disponible)
            return;

        List<ZernioMensajeDTO> mensajes = await sp.GetRequiredService<IZernioApiClient>()
            .ParaAlias(alias)
            .ListarMensajesAsync(conversacionId, 25);

        List<ZernioMensajeDTO> ordenados = mensajes.Where(m => !m.IsDeleted).OrderBy(m => m.CreatedAt).ToList();

        // Solo cuenta el último tramo, que va del último mensaje enviado hacia
        // adelante: lo anterior ya pertenece a otra clasificación, y arrastrarlo
        // solo agrega ruido al análisis.
        int salida = ordenados.FindLastIndex(m => !string.Equals(m.Direction, "incoming", StringComparison.OrdinalIgnoreCase));
        List<string> intercambio = ordenados
            .Skip(salida + 1)
            .Select(m => string.IsNullOrWhiteSpace(m.Message)
                ? (m.Attachments.Count > 0 ? "(" + (m.Attachments[0].Type ?? "adjunto") + ")" : null)
                : m.Message!.Trim())
            .Where(t => t is not null)
            .Select(t => t!)
            .ToList();

        if (intercambio.Count == 0)
            return;

        CrmTriageDTO? clasificacion = await copiloto.ClasificarAsync(alias, intercambio);
        if (clasificacion is null)
            return;

        // Records the newest non-deleted message seen, even if it was outgoing.
        clasificacion.HastaMensajeId = ordenados.LastOrDefault()?.Id;

        // One lock for all companies serializes the in-memory change and the file write, so saves
        // cannot interleave.
        lock (_lock)
        {
            Dictionary<string, CrmTriageDTO> lista = Cargar(alias);
            lista[chatId] = clasificacion;

            // Above 500 chats per company, the oldest by Fecha are removed; with 503 entries, the
            // 3 oldest go.
            if (lista.Count > Tope)
                foreach (string clave in lista.OrderBy(p => p.Value.Fecha).Take(lista.Count - Tope).Select(p => p.Key).ToList())
                    lista.Remove(clave);

            Guardar(alias, lista);
        }

        // Se avisa recién después de guardarla, para que el navegador
        // que recibe la señal ya encuentre la clasificación.
        sp.GetRequiredService<IBandejaWhatsAppService>().AvisarClasificacion(alias, chatId, clasificacion);
    }

    public IReadOnlyDictionary<string, CrmTriageDTO> Listar(string alias)
    {
        lock (_lock)
            return new Dictionary<string, CrmTriageDTO>(Cargar(alias)); // copia, para enviarla sin el lock
    }

    public CrmTriageDTO? Obtener(string alias, string chatId)
    {
        lock (_lock)
            return Cargar(alias).GetValueOrDefault(chatId);
    }

    private Dictionary<string, CrmTriageDTO> Cargar(string alias)
    {
        // Cada empresa guarda en su archivo: no se mezclan las clasificaciones.
        return _porAlias.GetOrAdd(alias.Trim().ToLowerInvariant(), a =>
        {
            try
            {
                string ruta = Ruta(a);
                Dictionary<string, CrmTriageDTO>? lista = File.Exists(ruta)
                    ? JsonSerializer.Deserialize<Dictionary<string, CrmTriageDTO>>(File.ReadAllText(ruta))
                    : null;

                // Rebuilt with a case-insensitive comparer since deserialization gives a default,
                // case-sensitive one.
                return new Dictionary<string, CrmTriageDTO>(lista ?? new Dictionary<string, CrmTriageDTO>(), StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "CRM: no se pudieron leer las clasificaciones de {Alias}", a);
                return new Dictionary<string, CrmTriageDTO>(StringComparer.OrdinalIgnoreCase);
            }
        });
    }

    private static void Guardar(string alias, Dictionary<string, CrmTriageDTO> lista)
    {
        try
        {
            string ruta = Ruta(alias);
            // Writes to a temporary file and then moves it over the target so a crash mid-write
            // does not leave a truncated JSON. Failures are only logged; memory stays ahead of
            // disk.
            File.WriteAllText(ruta + ".tmp", JsonSerializer.Serialize(lista, Json));
            File.Move(ruta + ".tmp", ruta, overwrite: true);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "CRM: no se pudieron guardar las clasificaciones de {Alias}", alias);
        }
    }

    private static string Ruta(string alias) =>
        Path.Combine(FuncionesComunes.PUBLIC_PATH, "crm-clasificaciones-" + alias.Trim().ToLowerInvariant() + ".json");
}
