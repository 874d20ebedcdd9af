using System.Text.Json;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Los votos (arriba / abajo) que el usuario deja sobre un turno del agente. Se anotan, uno por
/// renglón, en la misma carpeta de las métricas del SDK, un archivo por empresa y día, para
/// leerlos junto con las métricas del turno que votan.
/// </summary>
public sealed class RalbeTiaFeedbackStore
{
    private readonly string _raiz;
    private readonly object _puerta = new();

    public RalbeTiaFeedbackStore(string metricsRoot) => _raiz = Path.Combine(metricsRoot, "feedback");

    /// <summary>El voto limpio, o null si no es válido (sin turno o con un valor que no es
    /// arriba ni abajo). El comentario se recorta al tope y solo queda en un voto en contra.</summary>
    public static AgentFeedbackDTO? Normalizar(AgentFeedbackDTO? body)
    {
        if (body is null || string.IsNullOrWhiteSpace(body.TurnId)) return null;
        var valor = (body.Valor ?? string.Empty).Trim().ToLowerInvariant();
        if (valor != AgentFeedbackDTO.Arriba && valor != AgentFeedbackDTO.Abajo) return null;
        var comentario = valor == AgentFeedbackDTO.Abajo ? body.Comentario?.Trim() : null;
        if (string.IsNullOrEmpty(comentario)) comentario = null;
        else if (comentario.Length > AgentFeedbackDTO.MaxComentario) comentario = comentario[..AgentFeedbackDTO.MaxComentario];
        return new AgentFeedbackDTO
        {
            SessionId = body.SessionId?.Trim(),
            TurnId = body.TurnId.Trim(),
            Valor = valor,
            Comentario = comentario,
        };
    }

    public void Registrar(string alias, string usuario, string tipoUsuario, AgentFeedbackDTO voto)
    {
        var renglon = JsonSerializer.Serialize(new
        {
            ts = DateTimeOffset.UtcNow,
            alias,
            usuario,
            tipoUsuario,
            sessionId = voto.SessionId,
            turnId = voto.TurnId,
            valor = voto.Valor,
            comentario = voto.Comentario,
        });
        var archivo = Path.Combine(_raiz, UsuariosIAPreviaStore.Seguro(alias ?? ""), DateTime.UtcNow.ToString("yyyy-MM-dd") + ".jsonl");
        lock (_puerta)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(archivo)!);
            File.AppendAllText(archivo, renglon + Environment.NewLine);
        }
    }
}
