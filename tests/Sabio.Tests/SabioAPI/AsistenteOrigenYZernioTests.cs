/*
 * Checks several paths: who a background turn runs as, whether ZernioInboxService lets in a
 * WhatsApp event, taking chats in BandejaWhatsAppService, the server configuration tool's guards,
 * the CRM comment store with an unreadable file, and saving a line policy in WiaConfig. Database
 * tests share one open in-memory SQLite connection through Fabrica and create with raw SQL only
 * the tables they read. Other services are doubles from ContabilidadAsientosTests, each answering
 * named members. Counters captured by the doubles' lambdas record which calls happened. Tests that
 * write under the public path restore or delete those files in finally blocks.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;
using QuataTia.DTOs.WhatsApp;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Tools;
using SabioAPI.RalbeTia;
using SabioAPI.RalbeTia.Tools;
using SabioAPI.Services;
using SabioAPI.Services.WhatsApp;

namespace Sabio.Tests.SabioAPI;

// Turnos que nadie pide en el momento (encargos, vigías, turnos cortados) corren como el usuario que los
// dejó mientras siga habilitado; la configuración de servidores es sólo del root de la central y cada
// cambio pide valor o borrar; los eventos de WhatsApp de otra cuenta no entran a la bandeja.
public class AsistenteOrigenYZernioTests
{
    /// <summary>
    /// All contexts share the one open connection, so the tables created on it stay visible while
    /// the test runs.
    /// </summary>
    private sealed class Fabrica(SqliteConnection conexion) : ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    [Fact]
    public async Task El_turno_interno_corre_como_quien_lo_dejo_y_no_si_ya_no_esta_habilitado()
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        conexion.Open();
        using (var cmd = conexion.CreateCommand())
        {
            // User 2 has HABILI null and ESROOT 1. User 3 has HABILI 1.
            cmd.CommandText = """
                CREATE TABLE USUARIOS (NUMERO INTEGER PRIMARY KEY, LOGIN TEXT, HABILI INTEGER, ESROOT INTEGER);
                INSERT INTO USUARIOS VALUES (2, 'ANA', NULL, 1), (3, 'BETO', 1, 0);
                """;
            cmd.ExecuteNonQuery();
        }
        var config = new ConfigurationBuilder().Build();

        // User 2's origin runs as that user's login, takes the root flag from ESROOT and the push
        // user from the user number, and is marked as a background trigger.
        var origen = await SelrovikVigias.OrigenInternoAsync(new Fabrica(conexion), config, "EMPRESA", 2, "chat1", "Encargo", "SelrovikEncargo");
        Assert.NotNull(origen);
        Assert.Equal("ANA", origen!.Principal.Usuario);
        Assert.True(origen.Principal.EsRoot);
        Assert.Equal(2, origen.UsuarioPush);
        Assert.Equal(OrigenDelTurno.DisparoFondo, origen.Disparo);

        // User 3 gets no origin, so no turn would run on that user's behalf.
        Assert.Null(await SelrovikVigias.OrigenInternoAsync(new Fabrica(conexion), config, "EMPRESA", 3, "chat2", "Encargo", "SelrovikEncargo"));
    }

    [Fact]
    public async Task Whatsapp_de_otra_cuenta_se_da_por_procesado_sin_entrar_y_con_el_canal_apagado_queda_pendiente()
    {
        // get_Habilitado reads this variable on every call, so setting it to false later turns the
        // channel off without building a new double.
        var habilitado = true;
        var alBuzon = 0;
        // It is declared before it is assigned so that the ParaAlias lambda can return this same
        // double.
        IZernioApiClient zernio = null!;
        zernio = ContabilidadAsientosTests.Doble<IZernioApiClient>.Con(new()
        {
            ["get_Habilitado"] = _ => habilitado,
            ["ParaAlias"] = _ => zernio,
            ["ResolverCuentaAsync"] = _ => Task.FromResult("cuenta-propia"),
        });
        // Counts every attempt to put a message into the inbox.
        var bandeja = ContabilidadAsientosTests.Doble<IBandejaWhatsAppService>.Con(new()
        {
            ["AplicarMensajeAsync"] = _ => { alBuzon++; return Task.FromResult<global::QuataTia.DTOs.CRM.ChatBandejaDTO>(null!); },
        });
        var servicio = new ZernioInboxService(null!, zernio, bandeja, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!);
        var evento = new ZernioWebhookEventoDTO
        {
            Event = "message.received",
            Account = new ZernioWebhookCuentaDTO { Cuenta = "cuenta-ajena" },
            Message = new ZernioWebhookMensajeDTO { Id = Guid.NewGuid().ToString(), ConversationId = "conv1", Platform = "whatsapp", Direction = "incoming", Text = "hola" },
        };

        // The event's account differs from the one the client resolves. It is reported as
        // processed (true) and nothing reaches the inbox.
        Assert.True(await servicio.ProcesarEventoAsync("EMPRESA", evento));
        Assert.Equal(0, alBuzon);

        habilitado = false;
        // With the channel off, the same event returns false, so it stays pending, and still
        // nothing reaches the inbox.
        Assert.False(await servicio.ProcesarEventoAsync("EMPRESA", evento));
        Assert.Equal(0, alBuzon);
    }

    [Fact]
    public async Task Un_mensaje_cancelado_mientras_espera_su_turno_se_vuelve_a_procesar_al_reintentarlo()
    {
        IZernioApiClient zernio = null!;
        zernio = ContabilidadAsientosTests.Doble<IZernioApiClient>.Con(new()
        {
            ["get_Habilitado"] = _ => true,
            ["ParaAlias"] = _ => zernio,
            ["ResolverCuentaAsync"] = _ => Task.FromResult("cuenta-propia"),
        });
        var servicio = new ZernioInboxService(null!, zernio, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!);
        var evento = new ZernioWebhookEventoDTO
        {
            Event = "message.received",
            Account = new ZernioWebhookCuentaDTO { Cuenta = "cuenta-propia" },
            Message = new ZernioWebhookMensajeDTO { Id = Guid.NewGuid().ToString(), ConversationId = "conv-cancelada", Platform = "whatsapp", Direction = "incoming", Text = "hola" },
        };
        using var cancelado = new CancellationTokenSource();
        // The token is cancelled before either call, so both must stop with
        // OperationCanceledException.
        cancelado.Cancel();

        // Both calls send the same event with the same message Id.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => servicio.ProcesarEventoAsync("EMPRESA", evento, cancelado.Token));
        // The retry is not dropped as a duplicate: it gets as far as the turn again.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => servicio.ProcesarEventoAsync("EMPRESA", evento, cancelado.Token));
    }

    /// <summary>
    /// Runs a step on the default alias's inbox over a single WhatsApp chat, with the given ticket service and chat links.
    /// The default alias keeps its inbox snapshot in the shared folder, so that file is put back.
    /// </summary>
    private static async Task<T> EnBandeja<T>(string conversacion, string participante, global::SabioAPI.Interfaces.CRM.ICRMTicketsService tickets,
        IVinculoChatCuentaStore vinculos, Func<BandejaWhatsAppService, Task<T>> paso)
    {
        // The previous content is kept in memory so the finally block can put it back.
        string snapshot = Path.Combine(global::Comunes.FuncionesComunes.PUBLIC_PATH, "crm-whatsapp-bandeja.json");
        string? previo = File.Exists(snapshot) ? File.ReadAllText(snapshot) : null;
        try
        {
            IZernioApiClient zernio = null!;
            // It lists one WhatsApp conversation with the given id and participant and one unread
            // message.
            zernio = ContabilidadAsientosTests.Doble<IZernioApiClient>.Con(new()
            {
                ["ParaAlias"] = _ => zernio,
                ["ListarConversacionesAsync"] = _ => Task.FromResult(new List<ZernioConversacionDTO>
                    { new() { Id = conversacion, Platform = "whatsapp", ParticipantId = participante, UnreadCount = 1 } }),
            });
            // The service builds its scopes from this provider, so the client and tickets doubles
            // are what it resolves.
            var servicios = new ServiceCollection()
                .AddSingleton(zernio).AddSingleton(tickets).BuildServiceProvider();
            // This alias matches the one the tests pass to TomarAsync.
            var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
                { [CrmWhatsAppCanal.ClaveAlias] = "bandeja-prueba" }).Build();
            return await paso(new BandejaWhatsAppService(
                ContabilidadAsientosTests.Doble<ISabioDbContextFactory>.Con(new()), vinculos,
                servicios.GetRequiredService<IServiceScopeFactory>(),
                config, null!, ContabilidadAsientosTests.Doble<global::SabioAPI.Interfaces.CRM.ICrmMediaStorageService>.Con(new()), null!, null!));
        }
        finally
        {
            // Restores the earlier snapshot, or deletes the file if there was none before.
            if (previo != null) File.WriteAllText(snapshot, previo); else File.Delete(snapshot);
        }
    }

    [Fact]
    public async Task Tomar_un_chat_con_telefono_ya_vinculado_a_una_cuenta_usa_esa_cuenta_sin_crear_otra()
    {
        var creadas = 0;
        var tickets = ContabilidadAsientosTests.Doble<global::SabioAPI.Interfaces.CRM.ICRMTicketsService>.Con(new()
        {
            ["BuscarOCrearCuentaContactoAsync"] = _ => { creadas++; return Task.FromResult(99); },
            ["ObtenerOCrearTicketDeChatAsync"] = _ => Task.FromResult((7, false)),
        });
        // The link store answers 42 for any lookup, as if the chat were already linked.
        var vinculos = ContabilidadAsientosTests.Doble<IVinculoChatCuentaStore>.Con(new() { ["ObtenerCuenta"] = _ => 42 });
        var r = await EnBandeja("conv1", "5493515551234", tickets, vinculos, b => b.TomarAsync("bandeja-prueba", "3515551234", 1));

        Assert.Null(r.Error);
        // The linked account is used, and the create-contact call never runs.
        Assert.Equal(42, r.CuentaNumint);
        Assert.Equal(0, creadas);
    }

    [Fact]
    public async Task Dos_agentes_que_toman_a_la_vez_un_chat_sin_telefono_crean_una_sola_cuenta()
    {
        // The first agent creates its account only once the second one has read the chat's link.
        var lecturas = 0;
        // Completed when the link store sees its second read.
        var leyoElSegundo = new TaskCompletionSource();
        var creadas = 0;
        var tickets = ContabilidadAsientosTests.Doble<global::SabioAPI.Interfaces.CRM.ICRMTicketsService>.Con(new()
        {
            ["BuscarOCrearCuentaContactoAsync"] = _ => Task.Run(async () =>
                { await Task.WhenAny(leyoElSegundo.Task, Task.Delay(5000)); return 100 + Interlocked.Increment(ref creadas); }),
            ["ObtenerOCrearTicketDeChatAsync"] = _ => Task.FromResult((7, false)),
        });
        // Links are keyed by the second argument of each call, and Vincular stores the third
        // argument as the account.
        var links = new System.Collections.Concurrent.ConcurrentDictionary<string, int>();
        var vinculos = ContabilidadAsientosTests.Doble<IVinculoChatCuentaStore>.Con(new()
        {
            ["ObtenerCuenta"] = a =>
            {
                // Releasing here makes both agents read an empty link before any account has been
                // created.
                if (Interlocked.Increment(ref lecturas) == 2) leyoElSegundo.TrySetResult();
                return links.TryGetValue((string)a![1]!, out var c) ? (int?)c : null;
            },
            ["Vincular"] = a => links[(string)a![1]!] = (int)a[2]!,
        });
        // The last argument differs, 1 and 2, and the two takes run in parallel on separate
        // threads.
        var r = await EnBandeja("conv9", "usuario-sin-numero", tickets, vinculos, b => Task.WhenAll(
            Task.Run(() => b.TomarAsync("bandeja-prueba", "wa:usuario-sin-numero", 1)), Task.Run(() => b.TomarAsync("bandeja-prueba", "wa:usuario-sin-numero", 2))));

        // Only one account is created, even though both agents saw no link, and both takes end on
        // 101.
        Assert.Equal(1, creadas);
        Assert.Equal([101, 101], r.Select(x => x.CuentaNumint));
    }

    [Fact]
    public async Task Configurar_servidores_solo_el_root_de_la_central_y_cada_cambio_con_valor_o_borrar_y_un_modo_por_llamada()
    {
        var tool = new ServidorConfigurarTool(null!, null!, null!);
        static ToolExecutionContext Contexto(string alias, bool root) =>
            new(new AgentPrincipal(alias, "usuario", "0") { EsRoot = root, Alcance = AgentDataScope.Empresa }, null!, new HashSet<string>());
        static JsonElement Args(string json) => JsonDocument.Parse(json).RootElement;
        // This request carries both a value change and a deshacer.
        var cambio = """{"servidor":"central","cambios":[{"clave":"Settings:X","valor":"1"}],"deshacer":3}""";

        // A root user on any alias other than the central one is refused with the supervisor
        // message. The next call shows that a non-root user on the central alias is refused as
        // well.
        var r = await tool.ExecuteAsync(Args(cambio), Contexto("demo", root: true), default);
        Assert.True(r.IsError);
        Assert.Contains("supervisor de Sabio", r.ModelContent);
        r = await tool.ExecuteAsync(Args(cambio), Contexto("seldetia", root: false), default);
        Assert.Contains("supervisor de Sabio", r.ModelContent);

        // A change with neither valor nor borrar is refused, and the message names its position
        // and key.
        r = await tool.ExecuteAsync(Args("""{"servidor":"central","cambios":[{"clave":"Settings:X"}]}"""), Contexto("seldetia", root: true), default);
        Assert.True(r.IsError);
        Assert.Contains("Cambio 1 (Settings:X): falta `valor`", r.ModelContent);

        // Changes and deshacer in the same call are refused as asking for more than one thing.
        r = await tool.ExecuteAsync(Args(cambio), Contexto("seldetia", root: true), default);
        Assert.True(r.IsError);
        Assert.Contains("una sola cosa por llamada", r.ModelContent);
    }

    [Fact]
    public void Comentarios_que_no_se_pueden_leer_no_se_pisan_al_guardar_uno_nuevo()
    {
        string ruta = Path.Combine(global::Comunes.FuncionesComunes.PUBLIC_PATH, "crm-comentarios-prueba-ilegible.json");
        // Truncated JSON, so the store cannot parse the file.
        File.WriteAllText(ruta, "[{\"Id\":\"c1\"");
        try
        {
            // Adding throws instead of replacing the unreadable list, and the next assertion
            // checks the bytes are unchanged.
            Assert.ThrowsAny<Exception>(() => new CrmComentariosStore().Agregar("prueba-ilegible", new() { Id = "c2" }));
            Assert.Equal("[{\"Id\":\"c1\"", File.ReadAllText(ruta));
            // Reading the same unreadable file gives null instead of throwing.
            Assert.Null(new CrmComentariosStore().ContestadoPorPrivadoA("prueba-ilegible", "instagram", "a1", null));
        }
        finally { File.Delete(ruta); }
    }

    [Fact]
    public async Task La_politica_de_una_linea_se_guarda_aunque_la_config_de_lineas_no_se_lea()
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        conexion.Open();
        using (var cmd = conexion.CreateCommand())
        {
            // One company row, and a PARAMETROS table keyed by company and code that starts out
            // empty.
            cmd.CommandText = """
                CREATE TABLE EMPRESAS (NUMERO INTEGER PRIMARY KEY);
                INSERT INTO EMPRESAS VALUES (1);
                CREATE TABLE PARAMETROS (EMPRES INTEGER, CODIGO TEXT, DESCRI TEXT, TIPO TEXT, CONFIG TEXT, TEXTO1 TEXT, TEXTO2 TEXT,
                    MEMO1 TEXT, MEMO2 TEXT, NUMER1 TEXT, NUMER2 TEXT, FECHA1 TEXT, FECHA2 TEXT, BOOLE1 INTEGER, BOOLE2 INTEGER, PRIMARY KEY (EMPRES, CODIGO));
                """;
            cmd.ExecuteNonQuery();
        }
        // No login aliases are listed.
        var empresas = ContabilidadAsientosTests.Doble<IConfiguracionEmpresasService>.Con(new()
        {
            ["ListarAliasesLogin"] = _ => (IReadOnlyCollection<string>)Array.Empty<string>(),
        });
        var wia = new global::SabioAPI.Services.WhatsAppIA.WiaConfig(new Fabrica(conexion), empresas, null!);

        await wia.GuardarPoliticaAsync("EMPRESA", "linea1", new() { NombreAsistente = "Sofi" });

        // A new WiaConfig on the same connection reads the name back, so the policy was stored in
        // the database.
        Assert.Equal("Sofi", new global::SabioAPI.Services.WhatsAppIA.WiaConfig(new Fabrica(conexion), empresas, null!).Politica("EMPRESA", "linea1").NombreAsistente);
    }
}
