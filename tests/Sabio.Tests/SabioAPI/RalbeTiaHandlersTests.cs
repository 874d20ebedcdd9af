/*
 * Exercises the agent's minimal-API handlers by calling their static methods directly with a
 * hand-built HttpContext, with no routing or middleware in between. Each live run comes from a
 * real RalbeTiaRunStore, and its work never finishes on its own, so a test owns a run that it must
 * cancel. Arguments that the checked paths never reach are passed as null. Ownership is read from
 * the caller's Alias and User claims, so changing the user name is enough to act as a stranger.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using QuataTia.DTOs.RalbeTia;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Core;
using SabioAPI.RalbeTia;

namespace Sabio.Tests.SabioAPI;

/// <summary>The agent's route handlers: a run is cancelled and fed only by its owner, and a turn is refused before it starts without a key or a question.</summary>
public class RalbeTiaHandlersTests
{
    /// <summary>
    /// Shared by every test: an empty configuration and the container's scope factory, which the
    /// run store needs when it is constructed.
    /// </summary>
    private static readonly IServiceProvider Servicios = new ServiceCollection()
        .AddSingleton<IConfiguration>(new ConfigurationBuilder().Build()).BuildServiceProvider();

    /// <summary>
    /// Options resolver that always returns the options it was built with, so a test decides
    /// whether an API key is present.
    /// </summary>
    private sealed record Opciones(RalbeTiaOptions Current) : IAgentOptionsResolver;

    private static HttpContext Contexto(string usuario) => new DefaultHttpContext
    {
        RequestServices = Servicios,
        User = new ClaimsPrincipal(new ClaimsIdentity(
            [new Claim("Alias", "acme"), new Claim("User", usuario), new Claim("TipoUsuario", "1")], "test")),
    };

    /// <summary>
    /// The work delegate waits on its token, so the run stays in progress until someone cancels it.
    /// The tray lets messages be queued into it.
    /// </summary>
    private static (RalbeTiaRunStore Runs, RalbeTiaRun Run) CorridaViva()
    {
        var runs = new RalbeTiaRunStore(Servicios.GetRequiredService<IServiceScopeFactory>(), NullLogger<RalbeTiaRunStore>.Instance);
        var run = runs.Iniciar("acme", "ana", "s1", "t1", "¿ventas?", null, [],
            (_, _, ct) => Task.Delay(Timeout.Infinite, ct), bandeja: new BandejaDeLaCorrida());
        return (runs, run);
    }

    [Fact]
    public void Cancelar_corta_la_corrida_propia_y_la_ajena_no_aparece()
    {
        var (runs, run) = CorridaViva();

        // Another user's cancel gets 404, the same answer as a missing run, and must leave the run
        // running.
        var ajena = RalbeTiaMinimalController.Cancelar(run.RunId, runs, null!, null!, Contexto("beto"));
        Assert.Equal(404, Assert.IsAssignableFrom<IStatusCodeHttpResult>(ajena).StatusCode);
        Assert.False(run.Cancelado);

        var propia = Assert.IsType<Ok<AgentTurnoEnCursoDTO>>(RalbeTiaMinimalController.Cancelar(run.RunId, runs, null!, null!, Contexto("ana")));
        Assert.True(propia.Value!.Cancelado);
        Assert.True(run.Token.IsCancellationRequested);
    }

    [Fact]
    public void Encolar_pide_id_y_texto_y_quitar_saca_solo_lo_encolado()
    {
        var (runs, run) = CorridaViva();
        // A blank text is rejected even when an id is given.
        Assert.IsType<BadRequest>(RalbeTiaMinimalController.Encolar(run.RunId, new AgentMensajeEnColaDTO { Id = "m1", Texto = " " }, runs, null!, Contexto("ana")));

        var encolado = RalbeTiaMinimalController.Encolar(run.RunId, new AgentMensajeEnColaDTO { Id = "m1", Texto = "y las compras" }, runs, null!, Contexto("ana"));
        Assert.True(Assert.IsType<Ok<AgentMensajeEnColaRespuestaDTO>>(encolado).Value!.Ok);
        Assert.True(Assert.IsType<Ok<AgentMensajeEnColaRespuestaDTO>>(RalbeTiaMinimalController.QuitarDeLaCola(run.RunId, "m1", runs, null!, Contexto("ana"))).Value!.Ok);
        // The second removal finds nothing, so it answers Ok with Ok false rather than an error.
        Assert.False(Assert.IsType<Ok<AgentMensajeEnColaRespuestaDTO>>(RalbeTiaMinimalController.QuitarDeLaCola(run.RunId, "m1", runs, null!, Contexto("ana"))).Value!.Ok);
        // Ends the endless work so the run does not outlive the test.
        run.Cancelar();
    }

    [Fact]
    public async Task Responder_sin_clave_da_503_y_sin_pregunta_400()
    {
        // Empty options hold no key, so this valid question still gets 503. The null services show
        // that the refusal comes before any of them is used.
        var sinClave = await RalbeTiaMinimalController.Responder(new AgentTurnRequestDTO { Pregunta = "¿ventas?" },
            null!, null!, null!, new Opciones(new RalbeTiaOptions()), null!, null!, null!, null!, Contexto("ana"));
        Assert.Equal(503, Assert.IsAssignableFrom<IStatusCodeHttpResult>(sinClave).StatusCode);

        // Once a key is set, a whitespace-only question is the next check and gives 400.
        var sinPregunta = await RalbeTiaMinimalController.Responder(new AgentTurnRequestDTO { Pregunta = "  " },
            null!, null!, null!, new Opciones(new RalbeTiaOptions { AnthropicApiKey = "k" }), null!, null!, null!, null!, Contexto("ana"));
        Assert.Equal(400, Assert.IsAssignableFrom<IStatusCodeHttpResult>(sinPregunta).StatusCode);
    }
}
