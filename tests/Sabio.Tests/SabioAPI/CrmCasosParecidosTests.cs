/*
 * Tests for CrmCasosParecidosTool on an in-memory SQLite database that holds only the tables it
 * reads. Three tickets are seeded. Ticket 1 shares words with the problem and has a [Resumen]
 * note. Ticket 3 shares words but has only a plain, non-internal note. Ticket 2 has a summary but
 * unrelated words. The tool runs as company E with company-wide scope. Its text output
 * (ModelContent) is checked for which ticket numbers appear.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Tools;
using global::SabioAPI.RalbeTia.Tools;

namespace Sabio.Tests.SabioAPI;

// crm_casos_parecidos: the closed tickets whose title or closing summary ([Resumen] internal note) share the most
// keywords with the problem, with how they were solved; a ticket without a closing summary is not a solved case.
public class CrmCasosParecidosTests
{
    /// <summary>
    /// Every context reuses the single open connection; an in-memory SQLite database only lives
    /// while that connection stays open.
    /// </summary>
    private sealed class Fabrica(Microsoft.Data.Sqlite.SqliteConnection conexion) : global::SabioAPI.Services.ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>()
                .UseSqlite(conexion).Options);
    }

    private static Fabrica Armar()
    {
        var conexion = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=:memory:");
        // Opened before seeding; the tables exist only inside this open connection.
        conexion.Open();
        using var cmd = conexion.CreateCommand();
        // INTERNO is 1 for the notes of tickets 1 and 2 and 0 for ticket 3. Only tickets 1 and 2
        // carry the [Resumen] prefix.
        cmd.CommandText = """
            CREATE TABLE CRM_RELACIONES (NUMERO INTEGER PRIMARY KEY, TITULO TEXT, CUENTA INTEGER);
            CREATE TABLE CRM_MOV_RELACIONES (NUMERO INTEGER PRIMARY KEY, RELACION INTEGER, FECHAHORA TEXT, INTERNO INTEGER);
            CREATE TABLE CRM_DET_MOV_RELACIONES (NUMERO INTEGER PRIMARY KEY, MOVRELACION INTEGER, TEXTO TEXT);
            CREATE TABLE CUENTAS (NUMINT INTEGER PRIMARY KEY, NOMBRE TEXT);
            INSERT INTO CUENTAS VALUES (10, 'Ferretería Sur'), (20, 'Almacén Norte');
            INSERT INTO CRM_RELACIONES VALUES (1, 'No imprime la factura', 10), (2, 'Pedido de presupuesto', 20), (3, 'Factura que no imprime', 20);
            INSERT INTO CRM_MOV_RELACIONES VALUES (1, 1, '2026-09-12 10:00:00', 1), (2, 2, '2026-09-13 10:00:00', 1), (3, 3, '2026-09-14 10:00:00', 0);
            INSERT INTO CRM_DET_MOV_RELACIONES VALUES (1, 1, '[Resumen] Se reinstaló el driver de la impresora'),
                (2, 2, '[Resumen] Se mandó el presupuesto'), (3, 3, 'Sigo sin poder imprimir');
            """;
        cmd.ExecuteNonQuery();
        return new Fabrica(conexion);
    }

    /// <summary>
    /// Builds a fresh database on each call, so the two tests share no state.
    /// </summary>
    private static Task<ToolResult> Buscar(string problema)
    {
        var tool = new CrmCasosParecidosTool(Armar(), new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build());
        var contexto = new ToolExecutionContext(new AgentPrincipal("E", "u", "0") { Alcance = AgentDataScope.Empresa },
            new AgentEventEmitter("s", "t", []), new HashSet<string>());
        // The tool receives {"problema": ...} as its JSON arguments.
        return tool.ExecuteAsync(JsonSerializer.SerializeToElement(new { problema }), contexto, CancellationToken.None);
    }

    [Fact]
    public async Task Devuelve_el_caso_resuelto_que_coincide_con_su_solucion_y_no_los_que_no_tienen_resumen()
    {
        var resultado = await Buscar("no imprime la factura");

        Assert.False(resultado.IsError);
        // The expected line gives the ticket number, its movement's date, the account name, and
        // the summary text without its [Resumen] prefix.
        Assert.Contains("#1 (12/09/2026, Ferretería Sur) resuelto: Se reinstaló el driver de la impresora", resultado.ModelContent);
        // Ticket 3 matches the wording but has no closing summary, so it must not be offered as a
        // solved case.
        Assert.DoesNotContain("#3", resultado.ModelContent);
        // Ticket 2 has a summary but no keywords in common with the problem.
        Assert.DoesNotContain("#2", resultado.ModelContent);
    }

    [Fact]
    public async Task Un_problema_de_palabras_cortas_se_rechaza()
    {
        // Every word in this problem is short, and the tool must answer with an error.
        var resultado = await Buscar("no la de");

        Assert.True(resultado.IsError);
    }
}
