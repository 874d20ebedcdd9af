using System.Text.Json;
using Comunes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using RalbeTia.Sdk.Providers;
using SabioAPI.Services;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Al arrancar el servidor, despierta a Selrovik en las charlas cuyos turnos quedaron cortados
/// por el reinicio. Espera un rato antes de empezar.
/// </summary>
public sealed class ReanudarTurnosCortados : BackgroundService
{
    private static readonly TimeSpan Espera = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Cantidad máxima de mensajes de la charla que se le pasan a Selrovik al retomar.
    /// </summary>
    private const int MensajesDelHistorial = 24;

    private readonly TurnosEnCurso _enCurso;
    private readonly SelrovikDespertador _despertador;
    private readonly RalbeTiaChatHistorialStore _chats;
    private readonly ISabioDbContextFactory _dbFactory;
    private readonly IConfiguration _configuracion;

    public ReanudarTurnosCortados(TurnosEnCurso enCurso,
        SelrovikDespertador despertador,
        RalbeTiaChatHistorialStore chats,
        ISabioDbContextFactory dbFactory,
        IConfiguration configuracion)
    {
        _enCurso = enCurso;
        _despertador = despertador;
        _chats = chats;
        _dbFactory = dbFactory;
        _configuracion = configuracion;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // If shutdown is requested during the wait, Task.Delay throws and no turns are resumed;
        // the records stay on disk until the next start.
        await Task.Delay(Espera, stoppingToken);

        // TomarCortados has already deleted the records, so a turn that fails below is not retried
        // at a later start.
        foreach (TurnoAnotado cortado in _enCurso.TomarCortados())
        {
            try
            {
                // Rebuilds the origin from the stored alias, user number and chat; a null result,
                // such as for a user who can no longer be resolved, skips the turn without logging
                // it.
                OrigenDelTurno? origen = await SelrovikVigias.OrigenInternoAsync(_dbFactory, _configuracion,
                    cortado.Alias, cortado.UsuarioNumero, cortado.ChatId, cortado.ChatTitulo, "SelrovikReanudar");
                if (origen is null) continue;

                // Questions are capped at 2000 characters before being put into the wake-up text;
                // longer ones end with an ellipsis.
                string pregunta = cortado.Pregunta.Length > 2000
                    ? cortado.Pregunta[..2000] + "…"
                    : cortado.Pregunta;

                _despertador.Despertar(origen, cortado.SessionId,
                    motivo: "se cortó por un reinicio del servidor",
                    aviso: "Tu turno anterior en esta charla se cortó porque se reinició el servidor mientras trabajabas. " +
                        "Lo que te había pedido el usuario:\n" + pregunta +
                        "\n\nRevisá primero qué alcanzaste a hacer (si grababas algo, fijate cómo quedó en la base " +
                        "antes de repetirlo) y terminá lo que faltaba. Contale al usuario que se cortó y qué quedó hecho.",
                    sigueHaciendoFalta: null,
                    historial: Historial(cortado));
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "Selrovik: no se pudo retomar el turno cortado de la charla {Chat}", cortado.ChatId);
            }
        }
    }

    /// <summary>
    /// Los últimos mensajes de la charla antes de que el servidor se reiniciara, para que Selrovik
    /// retome el turno con el contexto de lo que el usuario pidió.
    /// </summary>
    private IReadOnlyList<ModelMessage> Historial(TurnoAnotado cortado)
    {
        AgentChatDocumentoDTO? doc = _chats.Obtener(cortado.Alias, cortado.TipoUsuario, cortado.Usuario, cortado.ChatId);
        if (doc is null || string.IsNullOrWhiteSpace(doc.Json)) return Array.Empty<ModelMessage>();

        try
        {
            using var raiz = JsonDocument.Parse(doc.Json);
            // A document with no "messages" array gives an empty history rather than an error.
            if (!raiz.RootElement.TryGetProperty("messages", out var mensajes) || mensajes.ValueKind != JsonValueKind.Array)
                return Array.Empty<ModelMessage>();

            var todos = new List<ModelMessage>();
            foreach (JsonElement m in mensajes.EnumerateArray())
            {
                // Messages without text or with only whitespace are dropped before the count, so
                // they never use one of the 24 slots.
                string? texto = m.TryGetProperty("text", out var t) ? t.GetString()?.Trim() : null;
                if (string.IsNullOrEmpty(texto)) continue;
                // Anything other than a JSON true for isUser, including a missing value, is
                // treated as an assistant message.
                bool usuario = m.TryGetProperty("isUser", out var u) && u.ValueKind == JsonValueKind.True;
                todos.Add(usuario ? ModelMessage.UserText(texto) : ModelMessage.AssistantText(texto));
            }

            // El historial no puede empezar por un mensaje del asistente.
            return todos.TakeLast(MensajesDelHistorial).SkipWhile(m => m.Role != ModelRole.User).ToList();
        }
        catch (JsonException)
        {
            return Array.Empty<ModelMessage>();
        }
    }
}
