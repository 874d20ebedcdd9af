/*
 * Service tests against a PostgreSQL database built from the schema tool's target.
 * PuestaAlDiaPostgres plans the changes from EsquemaPostgres.Armar and applies them. Base seeds
 * the database once for the whole class with three users (HABILI 0, 1 and NULL), the VENTAS use
 * case, a client account, a CRM ticket with two answers, and two services, one of them stopped.
 * Every service gets fresh contexts through Fabrica and the current user through Usuario's claims.
 * Collaborators a test does not exercise are doubles from ContabilidadAsientosTests, with only the
 * listed methods overridden. Some tests write to the shared database, but each touches rows the
 * other tests do not assert on; the PARAME test must leave VENTAS as seeded.
 */
using System.Net;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Protocol;
using Npgsql;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.Suscripcion;
using SabioAPI.Interfaces;
using SabioAPI.Interfaces.CRM;
using SabioAPI.MinimalControllers;
using SabioAPI.RalbeTia.WhatsApp;
using SabioAPI.SabioIA.Services;
using SabioAPI.SabioIA.Services.Empresas;
using SabioAPI.SabioIA.Services.Multimodal;
using SabioAPI.Services;
using SabioAPI.Services.Agenda;
using SabioAPI.Services.CRM;
using SabioAPI.Services.Esquema;
using SabioAPI.Services.Mcp;
using SabioAPI.Services.WhatsApp;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;
using Doble = Sabio.Tests.SabioAPI.ContabilidadAsientosTests;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Lo que un usuario activo ve (HABILI en 0 o nulo es habilitado), el MCP con su token, la voz sin el
/// tope cargado, el borrado de un ticket con respuestas y la suscripción de un servicio sin PARADO, sobre
/// una base de PostgreSQL armada por la herramienta de esquema.
/// </summary>
public class UsuarioActivoMcpVozCrmSuscripcionTests : IClassFixture<UsuarioActivoMcpVozCrmSuscripcionTests.Base>
{
    /// <summary>
    /// xUnit builds Base once, before the first test of the class, and every test reads the rows it
    /// seeds.
    /// </summary>
    public sealed class Base
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        private const string Nombre = "sabio_test_f29_base";

        public Base()
        {
            using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                new NpgsqlCommand($"DROP DATABASE IF EXISTS {Nombre} WITH (FORCE)", con).ExecuteNonQuery();
                // PostgreSQL only accepts a chosen encoding and locale when the new database
                // copies template0. The database is dropped with FORCE first, so open connections
                // from an earlier run cannot block it.
                new NpgsqlCommand($"CREATE DATABASE {Nombre} TEMPLATE template0 ENCODING 'UTF8' LC_COLLATE 'C' LC_CTYPE 'C'", con).ExecuteNonQuery();
            }
            using var cn = new NpgsqlConnection(Servidor + ";Database=" + Nombre);
            cn.Open();
            // The constructor cannot await, so the async plan and apply run synchronously. The
            // plan is computed against the empty database and then applied to it.
            PuestaAlDiaPostgres.AplicarAsync(cn, PuestaAlDiaPostgres.PlanAsync(cn, EsquemaPostgres.Armar(), default).GetAwaiter().GetResult(), default)
                .GetAwaiter().GetResult();
            // Los datos van sin las claves foráneas de las tablas que no hacen a estas pruebas; el
            // servicio trabaja con ellas en su propia conexión.
            new NpgsqlCommand(@"SET session_replication_role = replica;
                INSERT INTO empresas (numero, nombre, cuit) VALUES (1, 'Empresa', '30712345679');
                INSERT INTO usuarios (numero, login, nombre, url, esroot, deposi, activo, email, habili) VALUES
                    (1, 'admin', 'Activo', 'x', 1, 1, CURRENT_DATE, 'a@example.com', 0), (2, 'baja', 'Deshabilitado', 'x', 0, 1, CURRENT_DATE, 'b@example.com', 1),
                    (3, 'nulo', 'Sin marca', 'x', 0, 1, CURRENT_DATE, 'c@example.com', NULL);
                INSERT INTO usecase (codigo, descri, bloque) VALUES ('VENTAS', 'Ventas', 0);
                INSERT INTO cuentas (numint, tipo, numero, nombre, cuit, regiva, vended, permiso) VALUES (1, 1, 1, 'Cliente Uno SA', '30700000011', 1, 0, 0);
                INSERT INTO crm_agentes (numero, nombre, usuario) VALUES (1, 'Admin agente', 1);
                INSERT INTO crm_relaciones (numero, titulo, tiporelacion, estado, cuenta, motivo, agente) VALUES (10, 'No imprime', 1, 1, 1, 1, 1);
                INSERT INTO crm_mov_relaciones (numero, relacion, estado, cuenta, contacto, agente, origen) VALUES (20, 10, 1, 1, 0, 1, 0), (21, 10, 1, 1, 0, 1, 20);
                INSERT INTO crm_det_mov_relaciones (numero, movrelacion, tipomedia, texto) VALUES (30, 20, 1, 'Hola, no imprime'), (31, 21, 1, 'Reinicie la impresora');
                INSERT INTO crm_servicios (numero, nombre, parado) VALUES (1, 'Sabio ERP', NULL), (2, 'Parado', 1);", cn).ExecuteNonQuery();
        }

        /// <summary>
        /// Each call opens a new context on the test database, with SabioModelCustomizer replacing
        /// EF Core's default IModelCustomizer.
        /// </summary>
        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Servidor + ";Database=" + Nombre)
            .ReplaceService<IModelCustomizer, SabioModelCustomizer>().Options);
    }

    /// <summary>
    /// Taking the fixture is what makes xUnit create Base before the tests run. The constructor
    /// does nothing else with it.
    /// </summary>
    public UsuarioActivoMcpVozCrmSuscripcionTests(Base datos) { }

    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Base.Nuevo();
    }

    /// <summary>
    /// The user carries an Alias claim of "t" and a UserId claim with the given number. The
    /// services here are handed this accessor to know who is calling.
    /// </summary>
    private static HttpContextAccessor Usuario(int numero) => new()
    {
        HttpContext = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "t"), new Claim("UserId", numero.ToString())], "test"))
        }
    };

    /// <summary>
    /// Only the factory, the user and an empty configuration are real. Every other collaborator is
    /// a double with no overrides.
    /// </summary>
    private static AgendaService Agenda(int usuario) => new(
        new Fabrica(), Usuario(usuario),
        Doble.Doble<ISistemaConfigService>.Con(new()),
        Doble.Doble<ICrmWebPushService>.Con(new()),
        Doble.Doble<IAgendaMailer>.Con(new()),
        Doble.Doble<ISelrovikWhatsAppAvisos>.Con(new()),
        Doble.Doble<IAgendaRedactor>.Con(new()),
        Doble.Doble<IAgendaVideollamadasService>.Con(new()),
        new ConfigurationBuilder().Build(),
        Doble.Doble<ICrmPlannerAccesoService>.Con(new()));

    [Fact]
    public async Task El_link_del_calendario_de_un_usuario_activo_da_el_VCALENDAR_y_el_de_uno_deshabilitado_nada()
    {
        // Per the seed, user 1 has HABILI 0, user 3 has NULL and user 2 has 1. Only user 2 counts
        // as disabled.
        foreach (var (usuario, habilitado) in new[] { (1, true), (3, true), (2, false) })
        {
            var url = (await Agenda(usuario).CalendarioAsync("http://api")).Url!;
            // The key is the URL's last segment minus its ".ics" suffix. For ".../abc.ics" the key
            // is "abc".
            var clave = url[(url.LastIndexOf('/') + 1)..^".ics".Length];

            var ics = await Agenda(usuario).IcsAsync("t", usuario, clave, "http://portal");

            // The comparison with == true treats a null result and text without VCALENDAR the same
            // way. Either one counts as no calendar.
            Assert.Equal(habilitado, ics?.Contains("BEGIN:VCALENDAR") == true);
        }
    }

    [Fact]
    public async Task Los_accesos_muestran_deshabilitado_solo_al_usuario_con_HABILI()
    {
        // The supervisor check returns true, so the access listing is allowed.
        var sistema = Doble.Doble<ISistemaConfigService>.Con(new() { ["EsUsuarioSupervisorAsync"] = _ => Task.FromResult(true) });
        var servicio = new MenuAdminService(Usuario(1), new Fabrica(), sistema, Doble.Doble<IGestionUsuariosService>.Con(new()));

        var (model, error) = await servicio.ObtenerAccesosAsync(["VENTAS"]);

        Assert.Null(error);
        // User 3's NULL HABILI reads as enabled, the same as user 1's 0.
        Assert.Equal([(1, false), (2, true), (3, false)], model!.Usuarios.OrderBy(u => u.Numero).Select(u => ((int)u.Numero, u.Deshabilitado)));
    }

    [Fact]
    public async Task Una_rama_cambia_su_etiqueta_sin_mandar_de_que_rama_cuelga()
    {
        await using (var db = Base.Nuevo())
        {
            // The root's Padre is its own code, and H33 hangs from it.
            db.Arbol.AddRange(new ArbolModel { Codigo = "R33", Padre = "R33", Label = "Raíz" }, new ArbolModel { Codigo = "H33", Padre = "R33", Label = "Hija" });
            await db.SaveChangesAsync();
        }
        var sistema = Doble.Doble<ISistemaConfigService>.Con(new() { ["EsUsuarioSupervisorAsync"] = _ => Task.FromResult(true) });
        var servicio = new CasosUsoAdminService(Usuario(1), new Fabrica(), sistema, Doble.Doble<IUseCaseEventLogService>.Con(new()), null!);

        // The change is deserialized from raw JSON with no top-level Padre, so that field stays
        // unset. The old parent appears only inside Original, yet afterwards the branch must still
        // hang from R33 with the new label.
        var r = await servicio.ModificarRamaAsync(System.Text.Json.JsonSerializer.Deserialize<RamaMenuCambioDTO>(
            """{"Codigo":"H33","Label":"Hija nueva","Original":{"Codigo":"H33","Label":"Hija","Padre":"R33"}}""")!);

        Assert.True(r.Success, r.Error);
        await using var leer = Base.Nuevo();
        var rama = await leer.Arbol.SingleAsync(a => a.Codigo == "H33");
        Assert.Equal(("R33", "Hija nueva"), (rama.Padre.Trim(), rama.Label.Trim()));
    }

    [Fact]
    public async Task Un_PARAME_de_mas_de_2048_caracteres_se_rechaza_al_modificar_y_no_se_graba_cortado()
    {
        var sistema = Doble.Doble<ISistemaConfigService>.Con(new() { ["EsUsuarioSupervisorAsync"] = _ => Task.FromResult(true) });
        var servicio = new CasosUsoAdminService(Usuario(1), new Fabrica(), sistema, Doble.Doble<IUseCaseEventLogService>.Con(new()), null!);

        // "CLAVE=" plus 2043 X's makes 2049 characters, one more than 2048.
        var r = await servicio.ModificarAsync(new CasoUsoCambioDTO
        {
            Codigo = "VENTAS", Descri = "Ventas", Parame = "CLAVE=" + new string('X', 2043), Original = new CasoUsoDTO { Codigo = "VENTAS", Descri = "Ventas" }
        });

        Assert.False(r.Success);
        await using var leer = Base.Nuevo();
        // The seed never set PARAME for VENTAS, so NULL shows that neither the full text nor a
        // truncated one was stored.
        Assert.Null((await leer.Usecase.SingleAsync(u => u.Codigo == "VENTAS")).Parame);
    }

    [Fact]
    public async Task Un_ticket_con_respuestas_se_elimina_con_sus_interacciones()
    {
        var servicio = new CRMTicketsService(new Fabrica(), Usuario(1), new ConfigurationBuilder().Build(),
            new ServiceCollection().BuildServiceProvider(), null, null);

        // Ticket 10 has movements 20 and 21, where 21 points back to 20 as its origin, and each
        // movement has one detail row. All three levels must be gone afterwards.
        await servicio.EliminarTicketAsync(10);

        await using var db = Base.Nuevo();
        Assert.False(await db.Crm_Relaciones.AnyAsync(r => r.Numero == 10));
        Assert.False(await db.Crm_Mov_Relaciones.AnyAsync(m => m.Relacion == 10));
        Assert.False(await db.Crm_Det_Mov_Relaciones.AnyAsync(d => d.Movrelacion == 20 || d.Movrelacion == 21));
    }

    [Fact]
    public async Task Un_servicio_sin_PARADO_da_la_suscripcion_valida_y_uno_parado_no()
    {
        var servicio = new SuscripcionService(new Fabrica(), null!, new ConfigurationBuilder().Build(), Usuario(1),
            Doble.Doble<IConfiguracionEmpresasService>.Con(new()));
        // CUIT and company match the seeded account. Only Modo and the HardID built from it
        // differ, and modos 1 and 2 are the same numbers as the seeded services with PARADO NULL
        // and PARADO 1.
        SuscripcionDto Pedido(int modo) => new()
        {
            CUIT = "30700000011", Empresa = "Cliente Uno SA", DataBase = "UNO.FDB", HardID = "HW-" + modo, SysInfo = "Win10",
            Version = "2026.11.3", User = "caja1", NomSucurs = "Central", NumSucurs = 1, Modo = modo,
        };

        Assert.Equal("Suscripción Valida", (await servicio.ValidarSuscripcionAsync(Pedido(1))).EstadoSuscripcion);
        Assert.Equal("Suscripción NO Valida", (await servicio.ValidarSuscripcionAsync(Pedido(2))).EstadoSuscripcion);
    }

    [Fact]
    public async Task El_directorio_de_soporte_lista_tambien_la_PC_que_quedo_sin_cuenta()
    {
        await using (var db = Base.Nuevo())
        {
            // Both PCs share one CUIT, but the second has a NULL account.
            await db.Database.ExecuteSqlRawAsync(@"INSERT INTO crm_soporte (rustid, nombre, cuit, cuenta, estado) VALUES
                ('123456789', 'Caja 1', '30-70000001-1', 1, 0), ('987654321', 'Caja vieja', '30-70000001-1', NULL, 0)");
        }

        var lista = await new SoporteRemotoService(new Fabrica(), Usuario(1), Doble.Doble<IConfiguracionEmpresasService>.Con(new()))
            .ListarAsync(null, null, false);

        // The PC without an account still comes back, with Cuenta 0.
        Assert.Equal([("123456789", 1), ("987654321", 0)], lista.Select(s => (s.RustDeskId, s.Cuenta)).OrderBy(s => s.RustDeskId));
    }

    /// <summary>Responde como ElevenLabs y guarda el pedido que le llegó.</summary>
    private sealed class Proveedor : HttpMessageHandler
    {
        /// <summary>
        /// This holds the last request sent, so the test can check the path the service called.
        /// </summary>
        public HttpRequestMessage? Pedido;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Pedido = request;
            // Every request gets a 200 answer whose JSON text field is "hola", whatever was sent.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"text\":\"hola\"}", Encoding.UTF8, "application/json") });
        }
    }

    [Fact]
    public async Task Sin_el_tope_cargado_un_audio_llega_al_proveedor()
    {
        // The only setting is the provider key under the company alias "t", which matches the
        // user's Alias claim. No size cap is configured.
        var configuracion = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Settings:Empresas:t:ClaveElevenLabs"] = "xi-prueba" }).Build();
        var proveedor = new Proveedor();
        // The handler answers in-process, so the loopback base address is never contacted.
        var servicio = new SabioAIAudioTranscriptionService(new HttpClient(proveedor) { BaseAddress = new Uri("http://127.0.0.1/") },
            new SabioIAAppSettingsService(configuracion), new IaEmpresaConfig(configuracion, null!), new IaEmpresaActual(Usuario(1)));

        // Two hundred thousand zero bytes with no cap configured still reach the provider, and its
        // text comes back.
        var resultado = await servicio.TranscribeAsync(new SabioAIAudioTranscriptionRequest { AudioBytes = new byte[200_000], MimeType = "audio/webm" });

        Assert.Equal((true, "hola"), (resultado.Success, resultado.Text));
        Assert.Equal("/v1/speech-to-text", proveedor.Pedido!.RequestUri!.AbsolutePath);
        // Más de diez megas sigue sin ir.
        Assert.False((await servicio.TranscribeAsync(new SabioAIAudioTranscriptionRequest { AudioBytes = new byte[10 * 1024 * 1024 + 1] })).Success);
    }

    [Fact]
    public async Task El_cliente_MCP_con_su_token_abre_la_sesion_y_lista_las_herramientas()
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the operating system pick a free port. After StartAsync, app.Urls holds the
        // real address.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // Only the one bearer token the test sends validates, to user 1 under alias "t". Any other
        // token yields null.
        builder.Services.AddSingleton(Doble.Doble<IMcpTokenService>.Con(new()
        {
            ["ValidarAsync"] = a => Task.FromResult((string)a![0]! == "t.1.secreto" ? new McpUsuario("t", 1, "admin", true) : null),
        }));
        builder.Services.AddAuthentication().AddScheme<AuthenticationSchemeOptions, McpAutenticacion>(McpAutenticacion.Esquema, null);
        builder.Services.AddAuthorization();
        // Stateful mode makes initialize return an Mcp-Session-Id header that later calls must
        // send back. The tools handler always lists a single tool, agenda_ver.
        builder.Services.AddMcpServer()
            .WithHttpTransport(o => o.SessionMode = ModelContextProtocol.AspNetCore.HttpServerSessionMode.Stateful)
            .WithListToolsHandler((_, _) => ValueTask.FromResult(new ListToolsResult { Tools = [new Tool { Name = "agenda_ver" }] }));
        await using var app = builder.Build();
        // This maps the /mcp endpoint, which the test posts to.
        McpMinimalController.Map(app);
        await app.StartAsync();
        using var cliente = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
        async Task<HttpResponseMessage> Mcp(string cuerpo, string? sesion)
        {
            var pedido = new HttpRequestMessage(HttpMethod.Post, "/mcp") { Content = new StringContent(cuerpo, Encoding.UTF8, "application/json") };
            pedido.Headers.Add("Authorization", "Bearer t.1.secreto");
            // The MCP HTTP transport expects clients to accept both JSON and an event stream.
            pedido.Headers.Add("Accept", "application/json, text/event-stream");
            if (sesion != null) pedido.Headers.Add("Mcp-Session-Id", sesion);
            return await cliente.SendAsync(pedido);
        }

        // Initialize goes out without a session header. The server opens the session and returns
        // its id.
        var inicio = await Mcp("""{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"prueba","version":"1"}}}""", null);
        Assert.Equal(HttpStatusCode.OK, inicio.StatusCode);
        var sesion = inicio.Headers.GetValues("Mcp-Session-Id").Single();
        // The initialized notification completes the handshake before tools are listed.
        await Mcp("""{"jsonrpc":"2.0","method":"notifications/initialized"}""", sesion);
        var lista = await Mcp("""{"jsonrpc":"2.0","id":2,"method":"tools/list"}""", sesion);

        // The answer may arrive as an event stream rather than plain JSON, so the body is searched
        // rather than parsed.
        Assert.Contains("agenda_ver", await lista.Content.ReadAsStringAsync());
        await app.StopAsync();
    }
}
