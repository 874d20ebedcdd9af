using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.Playground;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Shared text helpers for tools that queue a background playground job instead of waiting for it.
/// </summary>
internal static class PlaygroundTrabajoTexto
{
    /// <summary>
    /// Usuario del turno: el id va en el claim `UserId` del usuario de la request (no viaja en el
    /// contexto de la tool).
    /// </summary>
    public static int Numero(IHttpContextAccessor http)
    {
        var principal      = http.HttpContext?.User;
        var valor          = principal?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
        // A missing context, missing claim or non-numeric value all yield 0, so callers get user 0
        // rather than an exception.
        return int.TryParse(valor, out var id) ? id : 0;
    }

    /// <summary>Respuesta de una tool que encola trabajo: avisa y no espera</summary>
    public static ToolResult Encolado(PlaygroundTrabajoResponseDTO r)
    {
        // Success without a job object is treated as a failure, so the caller never gets an Ok
        // without a job id.
        if (r.Success && r.Trabajo != null)
        {
            // The "trabajo" fact carries the job id; PlaygroundDespertar.Registrar reads it to tie
            // the job to the conversation.
            return ToolResult.Ok(
                $"Arrancó «{r.Trabajo.Titulo}» en segundo plano"
                + $"{(r.Trabajo.EnCola ? " (en cola: hay otro trabajo pesado corriendo)" : "")}, "
                + "trabajo `" + r.Trabajo.Id + "`. Para seguir sobre el resultado: playground_esperar con ese trabajo y después "
                + "playground_revisar. Si el usuario no quiere esperar, decilo en una línea: le llega un aviso al terminar.",
                new() { ["trabajo"] = r.Trabajo.Id });
        }

        // When no error detail comes back, a generic message still makes this an error result.
        return ToolResult.Error(r.Error?.Detail ?? "No se pudo arrancar el trabajo.");
    }
}
