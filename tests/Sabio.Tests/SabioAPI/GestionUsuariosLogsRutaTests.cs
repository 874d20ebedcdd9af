/*
 * Maps the user-management endpoints onto a bare web app with doubles for two services and picks
 * out the logs route. It invokes the route's delegate directly with a query that sets only Page
 * and Casous. The response must name the use-case header, showing that binding accepted the
 * partial filters and the handler reached its header check.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces;
using SabioAPI.MinimalControllers;
using SabioAPI.Services;

namespace Sabio.Tests.SabioAPI;

// GET gestionusuarios/logs: the filters are optional (the service skips the ones not given), so a request with
// only some of them reaches the handler, which then asks for the screen's use-case header.
public class GestionUsuariosLogsRutaTests
{
    [Fact]
    public async Task Los_filtros_del_log_son_opcionales()
    {
        var builder = WebApplication.CreateBuilder();
        builder.Services.AddSingleton(ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new()));
        builder.Services.AddSingleton(ContabilidadAsientosTests.Doble<IGestionUsuariosService>.Con(new()));
        await using var app = builder.Build();
        GestionUsuariosMinimalController.Map(app);
        // Single throws unless the route is mapped exactly once under that raw pattern.
        var endpoint = ((IEndpointRouteBuilder)app).DataSources.SelectMany(d => d.Endpoints).OfType<RouteEndpoint>()
            .Single(e => e.RoutePattern.RawText == "gestionusuarios/logs");
        using var scope = app.Services.CreateScope();
        // The Alias claim is set on the user, and RequestServices comes from a scope so scoped
        // services can be resolved.
        var contexto = new DefaultHttpContext { RequestServices = scope.ServiceProvider, User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "t")], "test")) };
        contexto.Request.Method = "GET";
        contexto.Request.QueryString = new QueryString("?Page=1&Casous=ABMSEGURI");
        // A MemoryStream replaces the response body so the written text can be rewound and read
        // back.
        contexto.Response.Body = new MemoryStream();

        await endpoint.RequestDelegate!(contexto);

        contexto.Response.Body.Position = 0;
        Assert.Contains("X-Sabio-UseCase-Context", await new StreamReader(contexto.Response.Body).ReadToEndAsync());
    }
}
