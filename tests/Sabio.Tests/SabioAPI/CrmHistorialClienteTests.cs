/*
 * Tests for CrmHistorialClienteTool. Each call builds a fresh in-memory SQLite database and a
 * CRMTicketsService with empty configuration and an empty service provider. The tool then runs
 * with the given data scope. Ticket 5 is the current ticket of account 10, and tickets 1 and 2 are
 * its earlier ones. Ticket 3 belongs to account 20 and must never appear. Ticket 1 has two
 * internal [Resumen] notes; only the later one is expected in the output. Ticket 2 has only a
 * plain note, so its line has no solution part.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Tools;
using global::SabioAPI.RalbeTia.Tools;
using global::SabioAPI.Services.CRM;

namespace Sabio.Tests.SabioAPI;

// crm_historial_cliente: the earlier tickets of the same company, newest first, without the current one, with the
// closing summary ([Resumen] internal note); only tickets inside the caller's data scope are seen.
public class CrmHistorialClienteTests
{
    /// <summary>
    /// Every context reuses the one open connection that holds the in-memory database.
    /// </summary>
    private sealed class Fabrica(Microsoft.Data.Sqlite.SqliteConnection conexion) : global::SabioAPI.Services.ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    /// <summary>
    /// The scope argument decides which tickets the agent principal may see; the arguments name the
    /// current ticket and its account.
    /// </summary>
    private static Task<ToolResult> Historial(AgentDataScope alcance, object argumentos)
    {
        var conexion = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=:memory:");
        conexion.Open();
        using (var cmd = conexion.CreateCommand())
        {
            // Ticket 1's notes are an hour apart, and the later summary should win. Ticket 2's
            // movement is later than ticket 1's, so ticket 2 is listed first.
            cmd.CommandText = """
                CREATE TABLE CRM_RELACIONES (NUMERO INTEGER PRIMARY KEY, CUENTA INTEGER, ESTADO INTEGER, MOTIVO INTEGER);
                CREATE TABLE CRM_MOV_RELACIONES (NUMERO INTEGER PRIMARY KEY, RELACION INTEGER, FECHAHORA TEXT, INTERNO INTEGER);
                CREATE TABLE CRM_DET_MOV_RELACIONES (NUMERO INTEGER PRIMARY KEY, MOVRELACION INTEGER, TEXTO TEXT);
                CREATE TABLE CRM_ESTADOS (NUMERO INTEGER PRIMARY KEY, NOMBRE TEXT);
                CREATE TABLE CRM_MOTIVOS (NUMERO INTEGER PRIMARY KEY, NOMBRE TEXT);
                CREATE TABLE CUENTAS (NUMINT INTEGER PRIMARY KEY, NOMBRE TEXT, CUIT TEXT, VENDED INTEGER);
                INSERT INTO CUENTAS VALUES (10, 'Ferretería Sur', NULL, 1), (20, 'Almacén Norte', NULL, 2);
                INSERT INTO CRM_ESTADOS VALUES (1, 'Abierto'), (2, 'Cerrado');
                INSERT INTO CRM_MOTIVOS VALUES (1, 'Impresión');
                INSERT INTO CRM_RELACIONES VALUES (1, 10, 2, 1), (2, 10, 1, 1), (3, 20, 2, 1), (5, 10, 1, 1);
                INSERT INTO CRM_MOV_RELACIONES VALUES (1, 1, '2026-09-12 10:00:00', 1), (2, 1, '2026-09-12 11:00:00', 1),
                    (3, 2, '2026-09-20 10:00:00', 0), (4, 3, '2026-09-21 10:00:00', 1), (5, 5, '2026-10-01 10:00:00', 0);
                INSERT INTO CRM_DET_MOV_RELACIONES VALUES (1, 1, '[Resumen] Primer intento'), (2, 2, '[Resumen] Se reinstaló el driver'),
                    (3, 3, 'Sigue sin imprimir'), (4, 4, '[Resumen] Otra empresa'), (5, 5, 'No imprime');
                """;
            cmd.ExecuteNonQuery();
        }
        var fabrica = new Fabrica(conexion);
        var http = new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "E")])) } };
        var configuracion = new ConfigurationBuilder().Build();
        // The ticket service shares the factory with the tool; its last two dependencies are null.
        var tickets = new CRMTicketsService(fabrica, http, configuracion, new ServiceCollection().BuildServiceProvider(), null, null);
        var contexto = new ToolExecutionContext(new AgentPrincipal("E", "u", "0") { Alcance = alcance },
            new AgentEventEmitter("s", "t", []), new HashSet<string>());
        return new CrmHistorialClienteTool(fabrica, tickets, configuracion)
            .ExecuteAsync(JsonSerializer.SerializeToElement(argumentos), contexto, CancellationToken.None);
    }

    [Fact]
    public async Task Lista_los_tickets_anteriores_de_la_cuenta_sin_el_actual_con_el_ultimo_resumen_de_cierre()
    {
        // Ticket 5 on account 10, seen with company-wide scope.
        var resultado = await Historial(AgentDataScope.Empresa, new { ticket = 5, cuenta = 10 });

        Assert.False(resultado.IsError);
        using var json = JsonDocument.Parse(resultado.ModelContent);
        var historial = json.RootElement.GetProperty("historial").EnumerateArray().Select(h => h.GetString()).ToList();
        // Two tickets are counted: 1 and 2. The current ticket 5 and account 20's ticket 3 are
        // excluded.
        Assert.Equal(2, json.RootElement.GetProperty("cantidadTotal").GetInt32());
        // The newest earlier ticket is still open and has no closing summary, so its line ends
        // after the account name.
        Assert.Equal("2 Abierto 20/09/2026 - Impresión. Ferretería Sur.", historial[0]);
        // The later of ticket 1's two summaries is shown, labelled PROBLEMA-CAUSA-SOLUCIÓN.
        Assert.Equal("1 Cerrado 12/09/2026 - Impresión. Ferretería Sur. PROBLEMA-CAUSA-SOLUCIÓN: Se reinstaló el driver.", historial[1]);
    }

    [Fact]
    public async Task Un_usuario_atado_a_otra_cuenta_no_ve_el_ticket()
    {
        // The scope is limited to account 20, but ticket 5 belongs to account 10, so the tool
        // refuses.
        var resultado = await Historial(AgentDataScope.DeCuenta(20), new { ticket = 5, cuenta = 10 });

        Assert.True(resultado.IsError);
        Assert.Contains("no lo ves", resultado.ModelContent);
    }
}
