using Microsoft.Extensions.Caching.Memory;
using QuataTia.DTOs.RalbeTia;
using SabioAPI.RalbeTia;

namespace SabioAPI.Services.Domain;

/// <summary>
/// La raíz de una corrida de POST /ralbetia/minimal/run: le pasa la corrida a los agentes
/// (el turno de Selrovik) y deja constancia de qué corrida abrió y para quién.
/// </summary>
public static class OchoPreguntasFlow
{
    public static async Task<AgentTurnoEnCursoDTO> ExecuteRootAsync(
        RalbeTiaRunRequest request, string alias, string usuario, HttpContext context, RalbeTiaRunStore runs,
        IMemoryCache cache, IConfiguration configuration, ILoggerFactory loggerFactory, CancellationToken ct,
        Func<CancellationToken, Task<AgentTurnoEnCursoDTO>> agentes)
    {
        var corrida = await agentes(ct);
        loggerFactory.CreateLogger(typeof(OchoPreguntasFlow))
            .LogInformation("Corrida {RunId} abierta para {Usuario} en {Alias}", corrida.RunId, usuario, alias);
        return corrida;
    }
}
