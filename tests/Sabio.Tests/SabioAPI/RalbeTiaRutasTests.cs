/*
 * Checks that the agent routes are gated by the capability policy. The same POST that queues a
 * message into a live run answers 200 when the policy grants "agent.usar" and 403 otherwise.
 * EncolarAsync builds a fresh app for each case, starts a run for the same alias and user as the
 * request claims, and invokes the mapped endpoint directly with a JSON body. The run's tray is
 * then inspected to prove whether the message actually arrived.
 */
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Permissions;
using SabioAPI.RalbeTia;
using SabioAPI.Services;

namespace Sabio.Tests.SabioAPI;

/// <summary>The /ralbetia routes of RalbeTiaMinimalController.Rutas (mapped from MapRalbeTiaMinimalController): a route
/// reaches its handler only for a user granted "agent.usar".</summary>
public class RalbeTiaRutasTests
{
    private const string Ruta = "/ralbetia/turnos/{runId}/mensajes";

    /// <summary>
    /// Grants every requested capability or none, so one flag switches "agent.usar" on or off.
    /// </summary>
    private sealed class Permisos(bool usar) : IAgentCapabilityPolicy
    {
        public Task<IReadOnlySet<string>> ResolveGrantedAsync(IReadOnlyCollection<string> capabilities, CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlySet<string>>(usar ? capabilities.ToHashSet() : new HashSet<string>());
    }

    private sealed class ConCuerpo : IHttpRequestBodyDetectionFeature
    {
        public bool CanHaveBody => true;
    }

    private static async Task<(int Status, string Cuerpo, RalbeTiaRun Run)> EncolarAsync(bool usar)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Services.AddMemoryCache();
        builder.Services.AddSingleton<RalbeTiaRunStore>();
        builder.Services.AddSingleton<RalbeTiaPropuestaStore>();
        builder.Services.AddSingleton<ArchivosSelrovikStore>();
        builder.Services.AddSingleton<IConfiguracionEmpresasService, ConfiguracionEmpresasService>();
        builder.Services.AddSingleton<IAgentCapabilityPolicy>(new Permisos(usar));
        await using var app = builder.Build();
        app.MapRalbeTiaMinimalController();
        // The run waits on its token and has a tray, so it is alive and can accept queued messages
        // when the route is called.
        var run = app.Services.GetRequiredService<RalbeTiaRunStore>().Iniciar("acme", "ana", "s1", "t1", "¿ventas?", null, [],
            (_, _, ct) => Task.Delay(Timeout.Infinite, ct), bandeja: new BandejaDeLaCorrida());

        // Picks the single POST endpoint for the messages pattern; Single fails if that route is
        // missing or duplicated.
        var endpoint = ((IEndpointRouteBuilder)app).DataSources.SelectMany(d => d.Endpoints).OfType<RouteEndpoint>()
            .Single(e => e.RoutePattern.RawText == Ruta && e.Metadata.GetMetadata<HttpMethodMetadata>()!.HttpMethods.Contains("POST"));
        using var scope = app.Services.CreateScope();
        var contexto = new DefaultHttpContext
        {
            RequestServices = scope.ServiceProvider,
            User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "acme"), new Claim("User", "ana")], "test")),
        };
        contexto.Request.Method = "POST";
        // Set directly, since no routing middleware runs to fill it from the path.
        contexto.Request.RouteValues["runId"] = run.RunId;
        var bytes = Encoding.UTF8.GetBytes("{\"id\":\"m1\",\"texto\":\"¿y las compras?\"}");
        contexto.Request.ContentType = "application/json";
        contexto.Request.Body = new MemoryStream(bytes);
        contexto.Request.ContentLength = bytes.Length;
        // Lets the JSON body binding read the request stream.
        contexto.Features.Set<IHttpRequestBodyDetectionFeature>(new ConCuerpo());
        contexto.Response.Body = new MemoryStream();
        await endpoint.RequestDelegate!(contexto);
        contexto.Response.Body.Position = 0;
        return (contexto.Response.StatusCode, await new StreamReader(contexto.Response.Body).ReadToEndAsync(), run);
    }

    [Fact]
    public async Task Encolar_por_la_ruta_llega_a_la_corrida_solo_con_permiso_de_usar_el_agente()
    {
        var (status, cuerpo, run) = await EncolarAsync(usar: true);
        Assert.Equal(200, status);
        Assert.Contains("\"ok\":true", cuerpo);
        // Removing m1 succeeds only if the route really queued it.
        Assert.True(run.Bandeja!.Quitar("m1"));
        run.Cancelar();

        (status, cuerpo, run) = await EncolarAsync(usar: false);
        Assert.Equal(403, status);
        Assert.Contains("permiso", cuerpo);
        // There is nothing to remove, because the refused request never reached the run.
        Assert.False(run.Bandeja!.Quitar("m1"));
        // Each case cancels its own run so the waiting work ends.
        run.Cancelar();
    }
}
