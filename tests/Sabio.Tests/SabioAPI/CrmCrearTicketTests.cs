/*
 * Tests the rules for opening CRM tickets. Crear builds CrmCrearTicketTool with an in-memory
 * configuration whose default WhatsApp alias is MESA, and a user carrying the given Alias claim.
 * It then runs the tool with the arguments serialized as JSON. The last test instead uses
 * SelrovikTicketService with a counting double of the ticket service, to check that a saved
 * pending record is consumed once.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.CRM;
using global::SabioAPI.Interfaces.CRM;
using global::SabioAPI.RalbeTia;
using global::SabioAPI.RalbeTia.Tools;
using global::SabioAPI.Services.CRM;

namespace Sabio.Tests.SabioAPI;

// crm_crear_ticket: sólo la empresa de la mesa de ayuda (el alias del canal de WhatsApp) abre tickets, y con título y descripción.
public class CrmCrearTicketTests
{
    private static Task<ToolResult> Crear(string alias, object argumentos)
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Settings:SabioIA:WhatsApp:DefaultAlias"] = "MESA",
        }).Build();
        var http = new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", alias)])) }
        };
        // The dependencies passed as null! are not reached in the two rejection cases tested with
        // this helper.
        var tool = new CrmCrearTicketTool(null!, null!, http, config, null!, null!);
        // The agent principal carries the same alias as the HTTP user, with company scope.
        var contexto = new ToolExecutionContext(new AgentPrincipal(alias, "u", "0") { Alcance = AgentDataScope.Empresa }, new AgentEventEmitter("s", "t", []), new HashSet<string>());
        return tool.ExecuteAsync(JsonSerializer.SerializeToElement(argumentos), contexto, CancellationToken.None);
    }

    [Fact]
    public async Task Una_empresa_sin_mesa_de_ayuda_no_abre_tickets()
    {
        // OTRA differs from the configured MESA, so the tool refuses and its message mentions
        // ticket_a_sabio.
        var resultado = await Crear("OTRA", new { titulo = "No imprime", descripcion = "La factura no sale" });

        Assert.True(resultado.IsError);
        Assert.Contains("ticket_a_sabio", resultado.ModelContent);
    }

    [Fact]
    public async Task Sin_descripcion_no_se_arma_el_ticket()
    {
        // The alias matches MESA, but there is no descripcion, so the tool rejects the request for
        // missing fields.
        var resultado = await Crear("MESA", new { titulo = "No imprime" });

        Assert.True(resultado.IsError);
        Assert.Contains("Faltan el título y la descripción", resultado.ModelContent);
    }

    [Fact]
    public async Task Un_adjunto_que_no_es_base64_no_deja_la_tarjeta_pendiente_para_crear_otro_ticket()
    {
        var http = new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "t32"), new Claim("User", "ana")])) }
        };
        var creados = 0;
        // Each call increments creados and returns 70 plus the new count, so the first ticket is
        // 71.
        var crm = ContabilidadAsientosTests.Doble<ICRMTicketsService>.Con(new() { ["CrearTicketConAliasAsync"] = _ => Task.FromResult(70 + ++creados) });
        var servicio = new SelrovikTicketService(new RalbeTiaPropuestaStore(new MemoryCache(new MemoryCacheOptions())), crm,
            ContabilidadAsientosTests.Doble<ICrmMediaStorageService>.Con(new()), new ConfigurationBuilder().Build(), null!, http);
        // Guardar stores a pending record and returns the id that CrearAsync uses to find it.
        var id = servicio.Guardar(new SelrovikTicketRegistro { Cuenta = 1, CuentaNombre = "Cliente Uno SA" });
        var pedido = new SelrovikTicketCrearRequestDTO { Titulo = "No imprime", Mensaje = "La factura no sale", Adjuntos = [new() { Nombre = "foto.jpg", Base64 = "no es base64" }] };

        var primero = await servicio.CrearAsync(id, pedido);
        var segundo = await servicio.CrearAsync(id, pedido);

        // The first call succeeds with ticket 71 even though the attachment is not valid Base64.
        // The second call with the same id fails, and the ticket service was called only once.
        Assert.Equal((true, 71, false, 1), (primero.Success, primero.TicketNumero, segundo.Success, creados));
    }
}
