using Microsoft.Extensions.Caching.Memory;
using QuataTia.DTOs.RalbeTia;
using RalbeTia.Sdk.Core;

namespace SabioAPI.RalbeTia;

// partial: la corrida de POST /ralbetia/minimal/run, que se le pasa al turno de Selrovik
// (SelrovikTurnos), y la vida de las preguntas de archivo (RalbeTiaMinimalController.Run.cs).
public static partial class RalbeTiaMinimalController
{
    /// <summary>Una pregunta de archivo que nadie retiró ni respondió en este tiempo se cancela.</summary>
    private static readonly TimeSpan PreguntaVencida = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Abre el turno de Selrovik con el mensaje de la corrida, en una charla nueva, y devuelve la
    /// corrida para que el cliente lea sus eventos por el runId.
    /// </summary>
    private static Task<AgentTurnoEnCursoDTO> ExecuteAgentsOfficial(
        HttpContext context, RalbeTiaRunRequest request, string alias, string usuario, RalbeTiaRunStore runs,
        IMemoryCache cache, IConfiguration configuration, ILoggerFactory loggerFactory, CancellationToken ct)
    {
        var principal = ResolverPrincipal(context, null,
                            context.RequestServices.GetRequiredService<SabioAPI.Services.IConfiguracionEmpresasService>())
                        ?? throw new UnauthorizedAccessException("No se identificó la empresa ni el usuario de la sesión.");
        var turno = new AgentTurnRequest
        {
            SessionId = Guid.NewGuid().ToString("N"),
            TurnId = Guid.NewGuid().ToString("N"),
            Question = request.Message.Trim(),
            Principal = principal,
        };
        var run = SelrovikTurnos.Iniciar(context.RequestServices, turno, new OrigenDelTurno(principal, null, null, 0, null), context);
        return Task.FromResult(MapearTurno(run));
    }
}
