/*
 * Checks the notice for open CRM tickets whose last non-internal message came from the contact
 * longer ago than the horizon in hours. It seeds states, agents, accounts, tickets and their
 * messages in in-memory SQLite, with times relative to the real clock. A stub CRM configuration
 * marks state 2 as closed. With a 4-hour horizon, only one of the four tickets must be reported,
 * with its account and assigned agent in the HTML.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.CRM;
using SabioAPI.Services;
using SabioAPI.Services.Agenda.Automatizaciones;
using SabioAPI.Services.CRM;

namespace Sabio.Tests.SabioAPI;

// Aviso de tickets sin respuesta (AccionAvisoTicketsSinRespuesta): los tickets abiertos cuyo último mensaje (no
// interno) es del contacto, firmado por el agente del canal, hace más horas que el horizonte.
public class AvisoTicketsSinRespuestaTests
{
    /// <summary>
    /// Contexts share the single open in-memory connection.
    /// </summary>
    private sealed class Fabrica(SqliteConnection conexion) : ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    /// <summary>
    /// This stub reports state 2 as the only closing state, and saving does nothing.
    /// </summary>
    private sealed class Servicio : ICrmServicioConfig
    {
        public CrmServicioConfigDTO Leer(string alias) => new() { EstadosCierre = [2] };
        public Task GuardarAsync(string alias, CrmServicioConfigDTO config, CancellationToken ct = default) => Task.CompletedTask;
    }

    [Fact]
    public async Task Avisa_solo_los_abiertos_cuyo_ultimo_mensaje_es_del_contacto_hace_mas_del_horizonte()
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        conexion.Open();
        // Hace writes a timestamp a given number of hours before DateTime.Now in SQL text form, so
        // message ages are measured against the real clock.
        string Hace(int horas) => DateTime.Now.AddHours(-horas).ToString("yyyy-MM-dd HH:mm:ss");
        // In this data, moves with AGENTE 1111 play the contact's messages and moves by agent 7
        // play the replies. The row with INTERNO 1 is an internal note.
        using (var cmd = conexion.CreateCommand())
        {
            // 1: el contacto espera hace 10 h (la nota interna posterior no cuenta); 2: contestamos; 3: cerrado;
            // 4: el contacto escribió hace 1 h.
            cmd.CommandText = $"""
                CREATE TABLE CRM_ESTADOS (NUMERO INTEGER PRIMARY KEY, NOMBRE TEXT);
                CREATE TABLE CRM_AGENTES (NUMERO INTEGER PRIMARY KEY, NOMBRE TEXT);
                CREATE TABLE CUENTAS (NUMINT INTEGER PRIMARY KEY, NOMBRE TEXT);
                CREATE TABLE CRM_RELACIONES (NUMERO INTEGER PRIMARY KEY, TITULO TEXT, ESTADO INTEGER, CUENTA INTEGER, PRIORIDAD INTEGER, AGENTE INTEGER);
                CREATE TABLE CRM_MOV_RELACIONES (NUMERO INTEGER PRIMARY KEY, RELACION INTEGER, FECHAHORA TEXT, AGENTE INTEGER, INTERNO INTEGER);
                INSERT INTO CRM_ESTADOS VALUES (1, 'Abierto'), (2, 'Resuelto');
                INSERT INTO CRM_AGENTES VALUES (7, 'Lucia');
                INSERT INTO CUENTAS VALUES (10, 'Ferreteria Sur'), (20, 'Almacén Norte');
                INSERT INTO CRM_RELACIONES VALUES (1, 'No imprime', 1, 10, NULL, 7), (2, 'Clave', 1, 20, NULL, 7),
                    (3, 'Alta', 2, 20, NULL, 7), (4, 'Stock', 1, 20, NULL, 7);
                INSERT INTO CRM_MOV_RELACIONES VALUES (1, 1, '{Hace(12)}', 7, 0), (2, 1, '{Hace(10)}', 1111, 0), (3, 1, '{Hace(9)}', 7, 1),
                    (4, 2, '{Hace(10)}', 1111, 0), (5, 2, '{Hace(9)}', 7, 0), (6, 3, '{Hace(10)}', 1111, 0), (7, 4, '{Hace(1)}', 1111, 0);
                """;
            cmd.ExecuteNonQuery();
        }
        // An empty configuration is enough for this run.
        var aviso = new AccionAvisoTicketsSinRespuesta(new Fabrica(conexion), new Servicio(), new ConfigurationBuilder().Build());

        // Ticket 1 has waited 10 h, which is more than 4, so it is listed. Ticket 4's 1 h is under
        // the horizon, ticket 2 was answered, and ticket 3 is in closing state 2.
        var armado = await aviso.ArmarAsync("EMP", new AutomatizacionConfigDTO { Horizonte = 4 }, DateTime.Today, false, CancellationToken.None);

        Assert.EndsWith(": 1 ticket abierto lleva más de 4 h sin respuesta", armado.Asunto);
        // The HTML names the ticket's account and its assigned agent.
        Assert.Contains(">Ferreteria Sur<", armado.Html);
        Assert.Contains(">Lucia<", armado.Html);
    }
}
