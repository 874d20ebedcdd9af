/*
 * Builds a minimal web host with a Doble-built IMovimientosStockService in its container and maps
 * the stock-movement routes. It then finds the endpoint by its raw route pattern and calls its
 * request delegate directly on a hand-made HttpContext, so no server or routing middleware runs.
 * Only the status code the handler writes is checked.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces;
using SabioAPI.MinimalControllers.Stock;

namespace Sabio.Tests.SabioAPI;

// GET /stock/movimientos/{nroint}: the service answers null for a movement that is not there, and the
// route reports it as 404 (not a server error).
public class MovimientosStockRutasTests
{
    [Fact]
    public async Task Un_movimiento_que_no_esta_da_404()
    {
        var builder = WebApplication.CreateBuilder();
        builder.Services.AddSingleton(ContabilidadAsientosTests.Doble<IMovimientosStockService>.Con(new()));
        await using var app = builder.Build();
        MovimientosStockMinimalController.Map(app);
        var endpoint = ((IEndpointRouteBuilder)app).DataSources.SelectMany(d => d.Endpoints).OfType<RouteEndpoint>()
            .Single(e => e.RoutePattern.RawText == "/stock/movimientos/{nroint:int}");
        using var scope = app.Services.CreateScope();
        // RequestServices comes from a scope so scoped dependencies resolve, and the identity
        // carries an authentication type, which makes it authenticated.
        var contexto = new DefaultHttpContext { RequestServices = scope.ServiceProvider, User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "t")], "test")) };
        contexto.Request.Method = "GET";
        // The route value is a string, as routing would supply it; called directly, the delegate
        // skips the int constraint and its binding parses "7".
        contexto.Request.RouteValues["nroint"] = "7";
        // A MemoryStream body lets the handler write a response with no server behind it.
        contexto.Response.Body = new MemoryStream();

        await endpoint.RequestDelegate!(contexto);

        Assert.Equal(404, contexto.Response.StatusCode);
    }
}
