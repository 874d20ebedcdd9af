/*
 * Tests the CRM follow-up rules and who holds a CRM ticket. CrmTests hands Evaluar a list of
 * steps, the moment to judge them, a priority and the service config, and reads the returned item;
 * a null result means nothing is due. It also checks the closing-state rule and the Planner label
 * tool, which needs a confirmation between two identical calls. CrmTicketsAgenteTests builds two
 * raw tables in in-memory SQLite, runs CRMTicketsService against them, and checks each ticket's
 * agent and priority by reading it back in a fresh context.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QuataTia.DTOs.CRM;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.CRM;
using static SabioAPI.Services.CRM.CrmSeguimientoReglas;

namespace Sabio.Tests.SabioAPI;

// CRM ticket follow-up (CrmSeguimientoReglas, what CrmSeguimiento lists for the ticket's agent): who wrote last and
// how long ago decides whether the customer waits for us, whether we wait for the customer, or whether the ticket
// can be closed.
public class CrmTests
{
    /// <summary>
    /// A fixed reference moment: every step time and every evaluation moment is an offset from it,
    /// so results never depend on the clock.
    /// </summary>
    private static readonly DateTime Ahora = new(2026, 3, 10, 18, 0, 0);
    /// <summary>
    /// The 60-minute first-response target of this priority is the period the first test waits out
    /// and then reads back as MinutosObjetivo.
    /// </summary>
    private static readonly CrmPrioridadDTO Normal = new() { Numero = CrmPrioridades.Normal, PrimeraRespuestaMinutos = 60 };

    /// <summary>
    /// The same text fills both text arguments and the last two are fixed, so a test only states
    /// who wrote, when and what.
    /// </summary>
    private static Paso Del(Autor quien, DateTime fecha, string texto) => new(fecha, quien, texto, texto, string.Empty, false);

    [Fact]
    public void ElClienteSinRespuestaEsperaDesdeSuPrimerMensajeUnaVezVencidoElPlazoDeLaPrioridad()
    {
        // Our greeting comes before the customer's two messages, so the unanswered run is the two
        // messages at 50 and 30 minutes ago.
        var pasos = new[]
        {
            Del(Autor.Nuestro, Ahora.AddHours(-5), "Hola, ¿en qué te ayudo?"),
            Del(Autor.Contacto, Ahora.AddMinutes(-50), "No me imprime la factura"),
            Del(Autor.Contacto, Ahora.AddMinutes(-30), "¿Me ayudan?"),
        };

        // Within the 60 minutes from the first unanswered message nothing is due yet.
        Assert.Null(Evaluar(pasos, Ahora, Normal, new CrmServicioConfigDTO(), huboRespuesta: true));

        // Fifteen minutes later the first unanswered message is 65 minutes old, past the 60-minute
        // target, so an item is due.
        var item = Evaluar(pasos, Ahora.AddMinutes(15), Normal, new CrmServicioConfigDTO(), huboRespuesta: true);

        Assert.NotNull(item);
        Assert.Equal(CrmSeguimientoMotivo.TeEspera, item!.Motivo);
        // Desde is the start of the run, the older message at -50 minutes, not the latest one;
        // Cantidad counts both customer messages but not our earlier greeting.
        Assert.Equal(Ahora.AddMinutes(-50), item.Desde);
        Assert.Equal(2, item.Cantidad);
        Assert.Equal(60, item.MinutosObjetivo);
    }

    [Fact]
    public void UnGraciasDespuesDeNuestraRespuestaDejaElTicketParaCerrarPasadoElPlazo()
    {
        // Two hours after the customer's last message the ticket counts as ready to close.
        var config = new CrmServicioConfigDTO { SeguimientoHorasParaCerrar = 2 };
        var pasos = new[]
        {
            Del(Autor.Contacto, Ahora.AddHours(-6), "No anda el sistema"),
            Del(Autor.Nuestro, Ahora.AddHours(-5), "Ya quedó, probá ahora"),
            Del(Autor.Contacto, Ahora.AddHours(-3), "Graciaaas!"),
        };

        // The thanks is 3 hours old, past the 2-hour period, so the ticket is offered for closing
        // rather than as waiting for an answer, even though the customer wrote last.
        var item = Evaluar(pasos, Ahora, Normal, config, huboRespuesta: true);

        Assert.NotNull(item);
        Assert.Equal(CrmSeguimientoMotivo.ParaCerrar, item!.Motivo);
        // Before the close period the thanks asks for nothing (and never for an answer).
        Assert.Null(Evaluar(pasos, Ahora.AddHours(-2), Normal, config, huboRespuesta: true));
    }

    [Fact]
    public void NuestrosMensajesSinContestarCuentanIntentosSeparadosPorMasDeSeisHoras()
    {
        // Forty-eight hours after our last unanswered message the ticket is reported as having no
        // answer.
        var config = new CrmServicioConfigDTO { SeguimientoHorasSinRespuesta = 48 };
        // Our first two messages are 2 hours apart and fall into one attempt; the third is 8 hours
        // after the second and starts another. The note between them is not a message from either
        // side.
        var pasos = new[]
        {
            Del(Autor.Contacto, Ahora.AddDays(-4), "¿Pueden pasar a instalar?"),
            Del(Autor.Nuestro, Ahora.AddDays(-3).AddHours(-10), "¿Qué día te queda bien?"),
            Del(Autor.Nuestro, Ahora.AddDays(-3).AddHours(-8), "¿Seguís ahí?"),
            Del(Autor.Nota, Ahora.AddDays(-3).AddHours(-5), "llamé y no atiende"),
            Del(Autor.Nuestro, Ahora.AddDays(-3), "Te escribimos de nuevo por la instalación"),
        };

        // Our last message is 72 hours old, past 48, so the item is SinRespuesta and its last step
        // is ours.
        var item = Evaluar(pasos, Ahora, Normal, config, huboRespuesta: true);

        Assert.NotNull(item);
        Assert.Equal(CrmSeguimientoMotivo.SinRespuesta, item!.Motivo);
        Assert.True(item.UltimoEsNuestro);
        // Three messages make 2 attempts because only gaps of more than six hours separate them.
        Assert.Equal(2, item.Cantidad);
        // Before the 48 hours we are still waiting for the customer.
        Assert.Null(Evaluar(pasos, Ahora.AddDays(-2), Normal, config, huboRespuesta: true));
    }

    [Fact]
    public void LosEstadosDeCierreConfiguradosMandanSobreElNombreDelEstado()
    {
        // Without configured closing states only the closing names count, whole and ignoring case.
        var sinLista = new CrmServicioConfigDTO();
        // State number 7 plays no part without a list; the padded lower-case name still matches,
        // so the name is trimmed and compared without regard to case.
        Assert.True(sinLista.EsCierre(7, " finalizado "));
        // The name contains a closing word but is not a closing name as a whole, so it does not
        // count.
        Assert.False(sinLista.EsCierre(7, "Finalizado parcial"));

        // With a list, the state number decides and the name no longer does.
        var conLista = new CrmServicioConfigDTO { EstadosCierre = [9] };
        Assert.True(conLista.EsCierre(9, "En espera"));
        // Even the standard closing name fails when its state number is not in the configured
        // list.
        Assert.False(conLista.EsCierre(7, "Finalizado"));
    }

    [Fact]
    public async Task Una_etiqueta_nueva_del_Planner_se_graba_con_la_confirmacion_del_usuario()
    {
        // Captures the config handed to GuardarConfigAsync so the test can check what would be
        // written.
        CrmPlannerConfigDTO? guardada = null;
        // Handlers are keyed by member name: LeerConfig returns a config that already holds the
        // label "Urgente", and GuardarConfigAsync keeps its second argument as the saved config.
        var planner = ContabilidadAsientosTests.Doble<ICrmPlannerService>.Con(new()
        {
            ["LeerConfig"] = _ => new CrmPlannerConfigDTO { Etiquetas = [new() { Id = "a1", Nombre = "Urgente", Color = "#ff0000" }] },
            ["GuardarConfigAsync"] = a => Task.FromResult(guardada = (CrmPlannerConfigDTO)a![1]!),
        });
        // The tool and the test share this store, so a confirmation given through it reaches the
        // second call.
        var elecciones = new EleccionPendienteStore();
        var tool = new global::SabioAPI.Services.Mcp.PlannerEtiquetasTool(planner, elecciones);
        // The "s" of the emitter and the "u" of the principal are the same values passed to
        // ConfirmarPorOtroCanal below.
        var contexto = new ToolExecutionContext(new AgentPrincipal("E", "u", "0") { Alcance = AgentDataScope.Empresa }, new AgentEventEmitter("s", "t", []), new HashSet<string>());
        // One label already exists in the config ("Urgente") and one is new ("Cliente VIP").
        var argumentos = JsonSerializer.SerializeToElement(new { etiquetas = new[] { new { nombre = "Urgente" }, new { nombre = "Cliente VIP" } } });

        // The first call returns, under ConfirmacionHumana.FactClave in its Facts, the key of the
        // choice waiting for the user.
        var pedido = await tool.ExecuteAsync(argumentos, contexto, CancellationToken.None);
        elecciones.ConfirmarPorOtroCanal("s", "u", (string)pedido.Facts[ConfirmacionHumana.FactClave]);
        // The same arguments are sent again once the key is confirmed; this call is the one
        // expected to save.
        var resultado = await tool.ExecuteAsync(argumentos, contexto, CancellationToken.None);

        Assert.False(resultado.IsError);
        // The saved list holds the existing label once and the new one after it, in the order they
        // were sent.
        Assert.Equal(["Urgente", "Cliente VIP"], guardada!.Etiquetas.Select(e => e.Nombre));
    }
}

// Who holds a ticket (CRMTicketsService): an IA agent may only take a ticket that the channel agent holds and no
// person has answered yet (internal notes do not count); releasing it hands it back to the channel agent and raises
// its priority to 2 at most.
public class CrmTicketsAgenteTests
{
    /// <summary>
    /// Agent numbers for the channel agent, a person and the IA agent.
    /// </summary>
    private const int Canal = 1111, Persona = 7, IA = 50;

    /// <summary>
    /// Every context, whatever its alias, is built on the one open connection. An in-memory SQLite
    /// database lives only while its connection is open, so this is what lets the service and
    /// Ticket see the same rows.
    /// </summary>
    private sealed class Fabrica(Microsoft.Data.Sqlite.SqliteConnection conexion) : global::SabioAPI.Services.ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>()
                .UseSqlite(conexion).Options);
    }

    /// <summary>
    /// Builds only the two tables the agent methods touch and appends each test's INSERTs to the
    /// same script.
    /// </summary>
    private static (CRMTicketsService Servicio, Fabrica Db) Armar(string datos)
    {
        var conexion = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=:memory:");
        conexion.Open();
        using (var cmd = conexion.CreateCommand())
        {
            // The column defaults let each test's INSERTs name only the number, account, agent,
            // priority and internal flag.
            cmd.CommandText = """
                CREATE TABLE CRM_RELACIONES (NUMERO INTEGER PRIMARY KEY, TITULO TEXT DEFAULT 't', TIPORELACION INTEGER DEFAULT 1, DESCRIPCION TEXT DEFAULT '',
                    ESTADO INTEGER DEFAULT 1, CUENTA INTEGER, MOTIVO INTEGER DEFAULT 1, PRIORIDAD INTEGER, AGENTE INTEGER, CANAL TEXT DEFAULT 'whatsapp', ORIGEN TEXT DEFAULT '',
                    IMPORTE NUMERIC, CLICANUNCIO INTEGER, CONTACTORED TEXT, METALEAD TEXT, METACOMPRA TEXT);
                CREATE TABLE CRM_MOV_RELACIONES (NUMERO INTEGER PRIMARY KEY, RELACION INTEGER, FECHAHORA TEXT, ESTADO INTEGER DEFAULT 1,
                    CUENTA INTEGER DEFAULT 10, CONTACTO INTEGER DEFAULT 10, AGENTE INTEGER, ORIGEN INTEGER DEFAULT 1, INTERNO INTEGER);
                """ + datos;
            cmd.ExecuteNonQuery();
        }
        var db = new Fabrica(conexion);
        // The service gets an empty configuration, an empty service provider and null for its last
        // two arguments; the calls tested here run with just these.
        return (new CRMTicketsService(db, new Microsoft.AspNetCore.Http.HttpContextAccessor(),
            new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build(),
            new Microsoft.Extensions.DependencyInjection.ServiceCollection().BuildServiceProvider(), null, null), db);
    }

    /// <summary>
    /// Reads through a new context so the test sees what the service saved, not an entity tracked
    /// earlier.
    /// </summary>
    private static global::SabioDbContext.Crm_RelacionesModel Ticket(Fabrica db, int numero)
    {
        using var ctx = db.CreateDbContext("E");
        return ctx.Crm_Relaciones.Single(r => r.Numero == numero);
    }

    [Fact]
    public async Task La_IA_toma_solo_lo_que_tiene_el_canal_y_nunca_el_ticket_de_una_persona()
    {
        // Ticket 1 is held by the person. Ticket 2 is held by the channel and has one channel
        // movement (INTERNO 0) plus a person's internal note (INTERNO 1).
        var (servicio, db) = Armar($"""
            INSERT INTO CRM_RELACIONES (NUMERO, CUENTA, AGENTE) VALUES (1, 10, {Persona}), (2, 10, {Canal});
            INSERT INTO CRM_MOV_RELACIONES (NUMERO, RELACION, AGENTE, INTERNO) VALUES (1, 2, {Canal}, 0), (2, 2, {Persona}, 1);
            """);

        // The refusal leaves the person as the agent of ticket 1.
        Assert.False(await servicio.TomarComoAgenteIAAsync("E", 1, IA));
        Assert.Equal(Persona, Ticket(db, 1).Agente);

        // A person's internal note on a ticket the channel holds is no answer: the IA takes it.
        Assert.True(await servicio.TomarComoAgenteIAAsync("E", 2, IA));
        Assert.Equal(IA, Ticket(db, 2).Agente);
    }

    [Fact]
    public async Task La_IA_no_toma_un_ticket_que_una_persona_ya_contesto()
    {
        // The person's movement has a NULL INTERNO, which counts as an answer, not as an internal
        // note.
        var (servicio, db) = Armar($"""
            INSERT INTO CRM_RELACIONES (NUMERO, CUENTA, AGENTE) VALUES (3, 10, {Canal});
            INSERT INTO CRM_MOV_RELACIONES (NUMERO, RELACION, AGENTE, INTERNO) VALUES (1, 3, {Canal}, 0), (2, 3, {Persona}, NULL);
            """);

        Assert.False(await servicio.TomarComoAgenteIAAsync("E", 3, IA));
        Assert.Equal(Canal, Ticket(db, 3).Agente);
    }

    [Fact]
    public async Task Soltar_devuelve_el_ticket_al_canal_con_prioridad_dos_como_mucho()
    {
        // Ticket 4 is held by the IA at priority 5, ticket 5 by the IA at priority 1, and ticket 6
        // by the person.
        var (servicio, db) = Armar($"""
            INSERT INTO CRM_RELACIONES (NUMERO, CUENTA, AGENTE, PRIORIDAD) VALUES (4, 10, {IA}, 5), (5, 10, {IA}, 1), (6, 10, {Persona}, 5);
            """);

        await servicio.SoltarAgenteIAAsync("E", 4, IA);
        await servicio.SoltarAgenteIAAsync("E", 5, IA);
        await servicio.SoltarAgenteIAAsync("E", 6, IA); // held by someone else: nothing happens

        // Priority 5 becomes 2 while priority 1 stays 1, so a release never moves a priority past
        // 2.
        Assert.Equal((Canal, (short?)2), (Ticket(db, 4).Agente, Ticket(db, 4).Prioridad));
        Assert.Equal((Canal, (short?)1), (Ticket(db, 5).Agente, Ticket(db, 5).Prioridad));
        // The ticket held by the person keeps its agent and its priority 5.
        Assert.Equal((Persona, (short?)5), (Ticket(db, 6).Agente, Ticket(db, 6).Prioridad));
    }
}
