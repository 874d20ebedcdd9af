/*
 * Exposes one GET endpoint that tells a Bearer-authenticated client whether the agent chat button
 * should be enabled. It first checks the global Enabled switch of RalbeTiaOptions and only then
 * asks IAgentCapabilityPolicy about the agent.usar capability, so a disabled agent answers false
 * without a permission lookup.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Permissions;

namespace SabioAPI.SabioIA.Controllers;

public static class SabioIAAppSettingsController
{
    public static void Map(WebApplication app)
    {
        app.MapGet(
                "/sabioia/chat-enabled",
                [Authorize(AuthenticationSchemes = "Bearer")]
                async (
                    [FromServices] IOptions<RalbeTiaOptions> agents,
                    [FromServices] IAgentCapabilityPolicy politica,
                    CancellationToken ct) =>
                {
                    // When the agent is off globally, the user's permissions do not matter.
                    if (!agents.Value.Enabled)
                    {
                        return Results.Ok(new { enabled = false });
                    }
                    // ResolveGrantedAsync devuelve también los permisos del ROL del usuario,
                    // no sólo los directos: de esta forma heredan Selrovik.
                    IReadOnlySet<string> granted = await politica.ResolveGrantedAsync(
                        new[] { "agent.usar" }, ct);
                    // Both branches return the same shape, an object with one boolean enabled, for
                    // example enabled true for a user granted agent.usar.
                    return Results.Ok(new
                    {
                        enabled = granted.Contains("agent.usar"),
                    });
                })
            .WithTags(nameof(SabioIA))
            .WithName("GetSabioIAChatEnabled")
            .WithSummary("Indica si el botón de Selrovik está habilitado: Settings:SabioIA:Agents:Enabled y el permiso IAUSAR____ del usuario.");
    }
}
