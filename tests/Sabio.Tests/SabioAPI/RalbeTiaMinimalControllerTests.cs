/*
 * Drives the /ralbetia/minimal routes end to end, short of a real server. App builds a real
 * WebApplication with in-memory stores and maps the routes. LlamarAsync picks one endpoint by its
 * raw pattern and HTTP method and invokes its RequestDelegate on a fabricated context, writing
 * route values straight into the request because no routing middleware runs. Tests seed the
 * singleton stores from app.Services first, then call the route and read back the status code and
 * the raw JSON body.
 */
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using QuataTia.DTOs.RalbeTia;
using SabioAPI.RalbeTia;

namespace Sabio.Tests.SabioAPI;

/// <summary>The /ralbetia/minimal routes that Program.cs maps: the run's one-live-chat rule, the CRM
/// reply confirmation that needs a seller, and a working file's sheet read by windows.</summary>
public class RalbeTiaMinimalControllerTests
{
    private const string Alias = "ralbe6";
    private const string Usuario = "ana";

    /// <summary>
    /// Registers only the memory cache and the stores. Each test builds its own app, so store
    /// contents never carry over between tests.
    /// </summary>
    private static WebApplication App()
    {
        var builder = WebApplication.CreateBuilder();
        builder.Services.AddMemoryCache();
        builder.Services.AddSingleton<RalbeTiaRunStore>();
        builder.Services.AddSingleton<RalbeTiaPropuestaStore>();
        builder.Services.AddSingleton<ArchivosSelrovikStore>();
        var app = builder.Build();
        app.MapRalbeTiaMinimalController();
        return app;
    }

    private static async Task<(int Status, string Cuerpo)> LlamarAsync(WebApplication app, string metodo, string ruta,
        string? json = null, string? query = null, params (string Clave, string Valor)[] valores)
    {
        // Single fails the test if the pattern and method match no endpoint, or more than one.
        var endpoint = ((IEndpointRouteBuilder)app).DataSources.SelectMany(d => d.Endpoints).OfType<RouteEndpoint>()
            .Single(e => e.RoutePattern.RawText == ruta
                         && e.Metadata.GetMetadata<HttpMethodMetadata>()!.HttpMethods.Contains(metodo));
        // A scope per call, as a real request would get, with Alias and User claims taken from the
        // class constants.
        using var scope = app.Services.CreateScope();
        var contexto = new DefaultHttpContext
        {
            RequestServices = scope.ServiceProvider,
            User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", Alias), new Claim("User", Usuario)], "test")),
        };
        contexto.Request.Method = metodo;
        contexto.Request.QueryString = new QueryString(query);
        foreach (var (clave, valor) in valores) contexto.Request.RouteValues[clave] = valor;
        if (json is not null)
        {
            contexto.Request.ContentType = "application/json";
            var bytes = Encoding.UTF8.GetBytes(json);
            contexto.Request.Body = new MemoryStream(bytes);
            contexto.Request.ContentLength = bytes.Length;
            // This feature reports CanHaveBody, so the endpoint's JSON body binding reads the
            // stream that was just attached.
            contexto.Features.Set<IHttpRequestBodyDetectionFeature>(new ConCuerpo());
        }
        contexto.Response.Body = new MemoryStream();
        await endpoint.RequestDelegate!(contexto);
        // Rewound so that what the handler wrote can be read from the start.
        contexto.Response.Body.Position = 0;
        return (contexto.Response.StatusCode, await new StreamReader(contexto.Response.Body).ReadToEndAsync());
    }

    [Fact]
    public async Task Run_pide_mensaje_y_no_abre_otra_charla_con_una_en_curso()
    {
        await using var app = App();
        // A whitespace-only message is refused before any run exists.
        Assert.Equal(400, (await LlamarAsync(app, "POST", "/ralbetia/minimal/run", "{\"message\":\" \"}")).Status);

        var runs = app.Services.GetRequiredService<RalbeTiaRunStore>();
        // Uses the same alias and user as the request claims, so the route sees this user's chat
        // already running. The work waits until it is cancelled.
        var enCurso = runs.Iniciar(Alias, Usuario, "s1", "t1", "¿ventas?", null, [],
            (_, _, ct) => Task.Delay(Timeout.Infinite, ct));
        try
        {
            var (status, cuerpo) = await LlamarAsync(app, "POST", "/ralbetia/minimal/run", "{\"message\":\"¿y las compras?\"}");
            Assert.True(status == 409, cuerpo);
            Assert.Contains("charla en curso", cuerpo);
        }
        finally
        {
            // Cancelled in finally so the endless run stops even when an assertion fails.
            enCurso.Cancelar();
        }
    }

    [Fact]
    public async Task Confirmar_respuesta_crm_sin_vendedor_no_graba()
    {
        await using var app = App();
        var propuestas = app.Services.GetRequiredService<RalbeTiaPropuestaStore>();
        // A CRM reply proposal saved with a ticket and text but no seller. Confirming it must be
        // refused.
        var id = propuestas.Guardar(Alias, Usuario, "crm_respuesta",
            new CrmRespuestaPropuestaDTO { TicketNumero = 12, Texto = "Ya quedó resuelto." });

        var (status, cuerpo) = await LlamarAsync(app, "POST", "/ralbetia/minimal/crm-respuesta/confirmar/{propuestaId}",
            valores: ("propuestaId", id));
        Assert.Equal(400, status);
        Assert.Contains("vendedor", cuerpo);

        // An id the proposal store never issued gives 404.
        Assert.Equal(404, (await LlamarAsync(app, "POST", "/ralbetia/minimal/crm-respuesta/confirmar/{propuestaId}",
            valores: ("propuestaId", "otra"))).Status);
    }

    [Fact]
    public async Task Hoja_del_archivo_por_tramos_y_sin_datos_si_el_cliente_ya_tiene_la_version()
    {
        await using var app = App();
        // Semicolon-separated CSV with a header and three data rows.
        var id = app.Services.GetRequiredService<ArchivosSelrovikStore>().Guardar(Alias, Usuario, "precios.csv", "text/csv",
            Encoding.UTF8.GetBytes("Codigo;Precio\nA1;10\nA2;20\nA3;30\n"));

        var (status, cuerpo) = await LlamarAsync(app, "GET", "/ralbetia/minimal/archivos/{id}/hoja",
            query: "?desde=1&cantidad=1", valores: ("id", id));
        Assert.Equal(200, status);
        // The header is not counted, so there are three data rows. Rows are zero-based: desde=1
        // with cantidad=1 returns only the second data row, A2;20.
        Assert.Contains("\"totalFilas\":3", cuerpo);
        Assert.Contains("\"filas\":[[\"A2\",\"20\"]]", cuerpo);

        (status, cuerpo) = await LlamarAsync(app, "GET", "/ralbetia/minimal/archivos/{id}/hoja",
            query: "?siVersion=1", valores: ("id", id));
        Assert.Equal(200, status);
        // A siVersion equal to the stored file's version yields sinCambios true and an empty filas
        // array, so a client already holding that version receives no rows.
        Assert.Contains("\"sinCambios\":true", cuerpo);
        Assert.Contains("\"filas\":[]", cuerpo);
    }

    private sealed class ConCuerpo : IHttpRequestBodyDetectionFeature
    {
        /// <summary>
        /// Always reports that the request may carry a body.
        /// </summary>
        public bool CanHaveBody => true;
    }
}
