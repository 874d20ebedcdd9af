/*
 * Registers the agent SDK with the application's stores, HTTP clients, tools, turn-context
 * providers and background processes, in one extension method run once at startup. Settings come
 * from one configuration section, bound twice: first into a local copy, used to work out the
 * metrics folder and to pick the source-code mode, and then inside the SDK options delegate, where
 * empty lists get defaults and one MCP capability is removed. Most tools are registered under
 * IAgentTool, so resolving IEnumerable<IAgentTool> yields them in the order written here. Only two
 * checks change what gets registered: the source-code check and the current process role.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Threading;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using RalbeTia.Sdk;
using RalbeTia.Sdk.Codigo;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Docs;
using RalbeTia.Sdk.Mcp;
using RalbeTia.Sdk.Multimodal;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Providers.Anthropic;
using RalbeTia.Sdk.Skills;
using RalbeTia.Sdk.Specialists;
using RalbeTia.Sdk.Sql;
using RalbeTia.Sdk.Tools;
using RalbeTia.Sdk.UseCases;
using SabioAPI.Interfaces;
using SabioAPI.Services.Configuration;
using SabioAPI.RalbeTia;
using SabioAPI.RalbeTia.Codigo;
using SabioAPI.RalbeTia.Consumo;
using SabioAPI.RalbeTia.Documentos;
using SabioAPI.RalbeTia.Tools;
using SabioAPI.SabioIA.Services.Empresas;
using SabioAPI.RalbeTia.WhatsApp;
using SabioAPI.Services.Agenda.Automatizaciones;
using SabioAPI.RalbeTia.ApiErp;
using SabioAPI.RalbeTia.Memoria;
using SabioAPI.Services.Despliegue;
using SabioAPI.Services.Mcp;
using SabioAPI.Services.Playground;
using SabioAPI.RalbeTia.Specialists;

namespace SabioAPI.Extensions;

public static class RalbeTiaServiceCollectionExtensions
{
    /// <summary>
    /// Both bindings read this section, so renaming it moves every agent setting at once. The
    /// OpenAI key is read from a sibling key outside it.
    /// </summary>
    public const string ConfigSection = "Settings:SabioIA:Agents";

    /// <summary>
    /// Every decision in this method is made once, while the container is being built. Changing
    /// configuration later has no effect on which branch ran or which services exist until the
    /// process restarts.
    /// </summary>
    public static IServiceCollection AddRalbeTiaServices(this IServiceCollection services, IConfiguration configuration, string contentRootPath)
    {
        // A local copy is bound here because the metrics path and the source-code branch must be
        // known before any service provider exists. The options instances built later are separate
        // objects from this one.
        var iniciales = new RalbeTiaOptions();
        configuration.GetSection(ConfigSection).Bind(iniciales);
        // metricsRoot is passed to the SDK, to the feedback store and to the monthly consumption
        // object, so all three use the same folder. An empty subdirectory makes Path.Combine
        // return PUBLIC_PATH itself, and a null one makes it throw ArgumentNullException.
        var metricsRoot = Path.Combine(FuncionesComunes.PUBLIC_PATH,
            iniciales.MetricasSubdirectorio);

        // The delegate binds the same section again so the SDK's options match the local copy
        // before the adjustments below. The two trailing arguments give the SDK the application
        // base directory and the metrics root.
        services.AddRalbeTiaSdk(options =>
        {
            configuration.GetSection(ConfigSection).Bind(options);

            // The key sits outside the bound section, so binding never fills it. A missing key
            // becomes an empty string rather than null.
            options.OpenAIApiKey = configuration["Settings:SabioIA:OpenAIApiKey"] ?? string.Empty;

            // Defaults apply only when the list is empty after binding. Any configured entry keeps
            // the list as bound, and the three default directories are not added to it.
            if (options.CorpusDirectorios.Count == 0)
            {
                options.CorpusDirectorios = DefaultCorpusDirectories();
            }

            if (options.CorpusExtensiones.Count == 0)
            {
                options.CorpusExtensiones = [ ".md", ".cs" ];
            }

            // Drops every MCP server whose capability equals "agent.codigo.leer" exactly, using an
            // ordinal, case-sensitive comparison, and keeps the rest in their original order. For
            // example, three configured servers with one match leave a two-item list. The
            // collection expression builds a new list that replaces the bound one.
            options.ServidoresMcp = [.. options.ServidoresMcp.Where(s => s.Capacidad != "agent.codigo.leer")];
        }, AppContext.BaseDirectory, metricsRoot);
        // Both option types are registered through the project helper against the same
        // configuration object used above.
        services.AddOpcionesEnVivo<RalbeTiaOptions>(configuration);
        services.AddOpcionesEnVivo<AnthropicOptions>(configuration);
        // Scoped registrations give one instance per request scope, so these implementations can
        // hold per-request state. The file-based providers just below are singletons shared by
        // every scope.
        services.AddScoped<IAgentOptionsResolver, EmpresaAgentOptionsResolver>();
        services.AddScoped<IAgentCapabilityPolicy, SabioUseCaseCapabilityPolicy>();
        services.AddScoped<IUseCaseCatalog, SabioUseCaseCatalog>();
        services.AddScoped<IReadOnlySqlExecutor, EmpresaReadOnlySqlExecutor>();
        services.AddScoped<IAttachmentInterpreter, RalbeTiaAttachmentInterpreter>();
        services.AddSingleton<IAgentManualProvider, FileAgentManualProvider>();
        services.AddSingleton<ISkillSource, FileSkillSource>();
        services.AddSingleton<IDocMapProvider, FileDocMapProvider>();

        // Singleton stores live for the whole process, so whatever they keep is shared across
        // requests, sessions and users.
        services.AddSingleton<RalbeTiaSessionStore>();
        services.AddSingleton<RalbeTiaRunStore>();
        services.AddSingleton<RalbeTiaPropuestaStore>();
        // El pie de la ficha CRM y el marcer interno de las rutas /ralbetia/minimal (RalbeTiaMinimalController.RutasMinimal).
        services.AddScoped<SabioAPI.Interfaces.ICrmFichaSelrovikService, SabioAPI.Services.CRM.CrmFichaSelrovikService>();
        services.AddScoped<SabioAPI.Services.Motores.Medidor.IMarcadorInterno, SabioAPI.Services.Motores.Medidor.MarcadorInterno>();
        services.AddSingleton<UsuariosIAPreviaStore>();
        services.AddSingleton<ComprobantesIAPreviaStore>();
        services.AddSingleton<ConfiguracionIAPreviaStore>();
        services.AddSingleton<MaestrosIAPreviaStore>();
        services.AddSingleton<RalbeTiaChatHistorialStore>();
        // A factory is used so the store receives metricsRoot. It runs on first resolution, and
        // that one instance is reused afterwards.
        services.AddSingleton<RalbeTiaFeedbackStore>(_ => new RalbeTiaFeedbackStore(metricsRoot));
        services.AddSingleton<PlanIAStore>();
        services.AddSingleton<PlanIAComposer>();
        services.AddScoped<ITurnClosureGuard, PlanPendienteGuard>();

        services.AddSingleton<ImportacionesExcelStore>();
        services.AddSingleton<AdjuntosSubidosStore>();
        services.AddSingleton<ITextoDeAdjuntos, TextoDeAdjuntosStore>();
        services.AddScoped<IAgentTool, LeerAdjuntoTool>();
        // The interface forwards to the ImportacionesExcelStore singleton, so both registrations
        // return the same object. Mapping the interface to its own type would create a second
        // store holding separate state.
        services.AddSingleton<IConversationFiles>(sp =>
            sp.GetRequiredService<ImportacionesExcelStore>());

        // One alias scope exists per request scope. LazyClientFichaDocCorpus at the end receives
        // that same instance, so aliases set during a turn are visible to it.
        services.AddScoped<AgentTurnAliasScope>();
        services.AddSingleton<PasesDeSelrovik>();
        services.AddSingleton<PaseDeLaCentral>();
        // The infinite timeout removes HttpClient's default 100-second limit. Calls on this named
        // client end only when the response completes or a cancellation token fires.
        services.AddHttpClient("selrovik-modelo-central", c =>
        {
            c.Timeout = Timeout.InfiniteTimeSpan;
        });

        // Each IAgentTool registration adds one more entry to the enumerable. Registering the same
        // tool type twice would give two instances in every scope.
        services.AddScoped<IAgentTool, ConciliarExtractoTool>();
        services.AddScoped<IAgentTool, MovimientosLibroBancoTool>();
        services.AddScoped<IAgentTool, LeerComprobanteTool>();
        services.AddScoped<IAgentTool, AltaProveedorTool>();
        services.AddScoped<IAgentTool, ImputarComprobanteTool>();
        services.AddScoped<IAgentTool, ReglasComprobanteTool>();
        services.AddScoped<IAgentTool, CrmTicketTool>();
        services.AddScoped<IAgentTool, CrmClienteTool>();
        services.AddScoped<IAgentTool, CrmBorradorRespuestaTool>();
        services.AddScoped<IAgentTool, CrmLogsTool>();
        services.AddScoped<IAgentTool, CrmTranscribirAudioTool>();
        services.AddScoped<IAgentTool, CrmCrearTicketTool>();
        services.AddScoped<IAgentTool, CrmEditarTicketTool>();
        services.AddScoped<IAgentTool, TicketASabioTool>();
        services.AddScoped<IAgentTool, CrmLineaTiempoTool>();
        services.AddScoped<IAgentTool, CrmHistorialClienteTool>();
        services.AddScoped<IAgentTool, CrmCasosParecidosTool>();
        services.AddScoped<IAgentTool, CrmOportunidadesTool>();
        services.AddScoped<IAgentTool, CrmRegistrarActividadTool>();
        services.AddScoped<IAgentTool, CrmPlannerTareaTool>();
        services.AddScoped<IAgentTool, PlannerCrearPlanTool>();
        services.AddScoped<IAgentTool, PlannerEliminarTool>();
        services.AddScoped<IAgentTool, CrmReunionesTool>();
        services.AddScoped<IAgentTool, BuscarInformeBaseTool>();
        services.AddScoped<IAgentTool, LeerEsquemaReporteTool>();
        services.AddScoped<IAgentTool, ProbarSqlReporteTool>();
        services.AddScoped<IAgentTool, ProponerInformeTool>();
        services.AddScoped<IAgentTool, PublicarInformeTool>();
        services.AddScoped<IAgentTool, EliminarInformeTool>();
        services.AddScoped<IAgentTool, TableroLeerTool>();
        services.AddScoped<IAgentTool, TableroDatosTool>();
        services.AddScoped<IAgentTool, TableroConsultaTool>();
        services.AddScoped<IAgentTool, TableroEditarTool>();
        services.AddScoped<IAgentTool, TableroAccionTool>();
        services.AddScoped<IAgentTool, LeerListaPreciosTool>();
        services.AddScoped<IAgentTool, ProponerListaPreciosTool>();

        // This store is a singleton, while the tools that follow are scoped, so each scope's tool
        // instances share it.
        services.AddSingleton<ArchivosSelrovikStore>();
        services.AddSingleton<IEscrituraEnOtraEmpresa, EscrituraCruzada>();
        services.AddScoped<IAgentTool, GenerarArchivoTool>();
        services.AddScoped<ArchivosDeLaCharla>();
        services.AddScoped<IAgentTool, EditarPlanillaTool>();
        services.AddScoped<IAgentTool, GenerarDocumentoTool>();
        services.AddScoped<IAgentTool, ImportacionEmpresaTool>();
        services.AddScoped<IAgentTool, ImportarArchivoTool>();
        services.AddScoped<IAgentTool, TiendanubeTool>();
        services.AddScoped<IAgentTool, TiendanubeAplicarTool>();
        services.AddScoped<IAgentTool, MercadoLibreTool>();
        services.AddScoped<IAgentTool, MercadoLibreAplicarTool>();
        services.AddScoped<IAgentTool, CambioMasivoArticulosTool>();
        services.AddScoped<IAgentTool, AplicarCambioMasivoArticulosTool>();
        services.AddScoped<IAgentTool, ArticulosPorFilaTool>();
        services.AddScoped<IAgentTool, AplicarArticulosPorFilaTool>();
        services.AddScoped<IAgentTool, RevertirVersionTool>();
        services.AddScoped<IAgentTool, CuentasDesdeArchivoTool>();
        services.AddScoped<IAgentTool, VerBorradoresCompraTool>();
        services.AddScoped<IAgentTool, VerOrdenCompraTool>();

        services.AddSingleton<CatalogoApi>();
        // Calls through this named client time out after 70 seconds. The primary handler is
        // created by the HTTP client factory, which reuses handlers across clients it hands out.
        services.AddHttpClient("api-erp-local", c =>
        {
            c.Timeout = TimeSpan.FromSeconds(70);
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (mensaje, _, _, errores) =>
                errores == SslPolicyErrors.None || (mensaje.RequestUri?.IsLoopback ?? false)
        });
        // These helpers are scoped, so tools resolved in the same scope share one instance of
        // each.
        services.AddScoped<ApiLocal>();
        services.AddScoped<AbmGenerico>();
        services.AddScoped<IAgentTool, ApiErpTool>();
        services.AddScoped<IAgentTool, ApiErpGrabarTool>();
        services.AddScoped<IAgentTool, PlannerPlanTool>();

        services.AddScoped<IAgentTool, ConsultarComprobantesTool>();

        services.AddScoped<IAgentTool, CuentaCorrienteTool>();

        services.AddScoped<IAgentTool, ArcaPadronTool>();

        // The mode is chosen from configuration and the local options copy. When the check passes,
        // the source code is downloaded and three tools read it in this process. Otherwise a
        // single tool and its own named client are registered, and the three local tools do not
        // exist.
        if (CodigoFuenteDescarga.Corresponde(configuration, iniciales))
        {
            // The download client allows up to 15 minutes per request.
            services.AddHttpClient("SabioCodigoFuente", c =>
            {
                c.Timeout = TimeSpan.FromMinutes(15);
            });
            services.AddSingleton<CodigoFuenteDescarga>();
            // The interface and the background process both resolve the CodigoFuenteDescarga
            // singleton, so they share one instance and its state.
            services.AddSingleton<ICodigoFuente>(sp =>
                sp.GetRequiredService<CodigoFuenteDescarga>());
            services.AddProcesoDeFondo(DondeCorre.Web, sp =>
                sp.GetRequiredService<CodigoFuenteDescarga>());
            // Unlike most tools, these three are singletons. Every scope that enumerates
            // IAgentTool receives the same three objects, and they must not depend on scoped
            // services.
            services.AddSingleton<IAgentTool, CodigoGrepTool>();
            services.AddSingleton<IAgentTool, CodigoLeerTool>();
            services.AddSingleton<IAgentTool, CodigoArchivosTool>();
            services.AddScoped<InvestigadorDeCodigo>();
        }
        else
        {
            // The alternative tool uses a client with an 11-minute timeout. The tool itself is
            // scoped like the other tools.
            services.AddHttpClient("SabioCodigoCentral", c =>
            {
                c.Timeout = TimeSpan.FromMinutes(11);
            });
            services.AddScoped<IAgentTool, InvestigarCodigoTool>();
        }

        services.AddSingleton<FichasParque>();
        services.AddSingleton<FichasDelServidor>();
        // The background process resolves the same FichasDelServidor singleton registered above.
        // DondeCorre.Ambos is passed, while other processes here use Web or Procesos.
        services.AddProcesoDeFondo<FichasDelServidor>(DondeCorre.Ambos, sp =>
            sp.GetRequiredService<FichasDelServidor>());

        services.AddScoped<IAgentTool, AgendaBuscarTool>();
        services.AddScoped<IAgentTool, AgendaCrearTool>();
        services.AddScoped<IAgentTool, AgendaModificarTool>();
        services.AddScoped<IAgentTool, AgendaAccionTool>();
        services.AddScoped<IAgentTool, AgendaBorrarTool>();
        services.AddScoped<IAgentTool, AgendaDisponibilidadTool>();
        services.AddScoped<IAgentTool, AgendaResumenTool>();
        services.AddScoped<IAgentTool, AgendaPrepararTool>();
        services.AddScoped<IAgentTool, AgendaInstruccionesTool>();
        services.AddScoped<IAgentTool, AgendaSeguimientoTool>();
        services.AddScoped<IAgentTool, AgendaAutomatizarTool>();
        services.AddScoped<IAgentTool, MailBuscarTool>();
        services.AddScoped<IAgentTool, MailLeerTool>();
        services.AddScoped<IAgentTool, MailAdjuntosTool>();
        services.AddScoped<IAgentTool, MailOrdenarTool>();
        services.AddScoped<IAgentTool, MailBorradorTool>();
        // Four IAgentTurnContextProvider registrations appear in this method: agenda, memory,
        // WhatsApp and empresa. Resolving the enumerable yields them in that registration order.
        services.AddScoped<IAgentTurnContextProvider, AgendaContextoTurno>();

        services.AddSingleton<SelrovikMemoria>();
        services.AddScoped<IAgentTool, MemoriaTool>();
        services.AddScoped<IAgentTurnContextProvider, MemoriaContextoTurno>();
        services.AddSingleton<SelrovikEnVivo>();
        services.AddSingleton<SelrovikDespertador>();
        services.AddSingleton<TurnosEnCurso>();
        // This background process is registered by type only, with no factory, and is passed
        // DondeCorre.Web.
        services.AddProcesoDeFondo<ReanudarTurnosCortados>(DondeCorre.Web);
        // The process role is read while registering. A process in the Procesos role gets
        // VigiasEnLaWeb; every other role gets SelrovikVigias.
        if (RolDelProceso.Actual.Rol == RolApi.Procesos)
        {
            services.AddScoped<IAutomatizacionSelrovik, VigiasEnLaWeb>();
        }
        else
        {
            services.AddScoped<IAutomatizacionSelrovik, SelrovikVigias>();
        }

        // Unlike the feedback store, this instance is created immediately, during registration.
        // Because the instance is supplied directly, the container does not dispose it.
        services.AddSingleton<ConsumoIaMensual>(new ConsumoIaMensual(metricsRoot));
        services.AddSingleton<RepartoCupoIa>();
        services.AddSingleton<MiembrosTienda>();
        services.AddSingleton<CupoIa>();
        services.AddScoped<IaEmpresaService>();
        services.AddScoped<IaEmpresaPermisosService>();
        services.AddScoped<IaEmpresaTiendaService>();
        // El gasto real de Claude en las cuentas: el Admin API de Anthropic.
        services.AddHttpClient("AnthropicAdmin", c =>
        {
            // The trailing slash matters: relative request paths are appended after it instead of
            // replacing the last path segment. Requests time out after 40 seconds.
            c.BaseAddress = new Uri("https://api.anthropic.com/");
            c.Timeout = TimeSpan.FromSeconds(40);
        });
        services.AddSingleton<AnthropicAdminApi>();
        services.AddSingleton<ConsumoClientesService>();
        // This background process is passed DondeCorre.Procesos.
        services.AddProcesoDeFondo<CuposDeIa>(DondeCorre.Procesos);

        services.AddSingleton<PlaygroundDespertar>();
        // The background-work tool is scoped like the other tools, while PlaygroundDespertar above
        // is a singleton that all scopes share.
        services.AddScoped<IAgentTool, TrabajoDeFondoTool>();

        services.AddSingleton<SelrovikWhatsAppVinculos>();
        services.AddSingleton<SelrovikWhatsAppService>();
        services.AddSingleton<ISelrovikWhatsAppAvisos, SelrovikWhatsAppAvisos>();
        services.AddScoped<SelrovikCanalTurno>();
        services.AddScoped<IAgentTurnContextProvider, SelrovikWhatsAppContextoTurno>();
        services.AddScoped<IAgentTurnContextProvider, EmpresaContextoTurno>();

        services.AddScoped<IAgentTool, RedactarPlanTool>();
        services.AddScoped<IAgentTool, LookupsComprobantesTool>();
        services.AddScoped<IAgentTool, FlujoComprobanteTool>();
        services.AddScoped<IAgentTool, RenglonesComprobanteTool>();
        services.AddScoped<IAgentTool, DiagnosticarUsuarioTool>();
        // Domain services are interleaved with the tools here. Only the registrations made under
        // IAgentTool are added to the tool enumerable.
        services.AddScoped<IAccesosIAService, SabioAPI.Services.Domain.AccesosIAService>();
        services.AddScoped<IAgentTool, PorQueNoVeTool>();
        services.AddScoped<IAgentTool, CompararUsuariosTool>();
        services.AddScoped<IAgentTool, QuienTieneTool>();
        services.AddScoped<IAgentTool, AuditoriaSeguridadTool>();
        services.AddScoped<IAgentTool, PrepararUsuarioWebTool>();
        services.AddScoped<IAgentTool, QuitarRootConTodosTool>();
        services.AddScoped<IAgentTool, GrabarUsuarioTool>();
        services.AddScoped<IAgentTool, GrabarGrupoUsuarioTool>();
        services.AddScoped<IAgentTool, EliminarUsuarioTool>();
        services.AddScoped<IAgentTool, OtorgarPantallasUsuarioTool>();
        services.AddScoped<IAgentTool, CatalogoPantallasEmpresaTool>();
        services.AddScoped<IAgentTool, AplicarUsuariosTool>();
        services.AddScoped<IAgentTool, LeerScriptUsuariosTool>();
        services.AddScoped<IAgentTool, ListarUsuariosTool>();
        services.AddScoped<IAgentTool, BorradorUsuariosTool>();
        services.AddScoped<IAgentTool, RadiografiaComprobanteTool>();
        services.AddScoped<ILogsAgenteService, SabioAPI.Services.LogsAgenteService>();
        services.AddScoped<IAgentTool, BuscarLogsTool>();
        services.AddSingleton<ErroresIndice>();
        services.AddScoped<IAgentTool, ExplicarErrorTool>();

        services.AddScoped<IDiagnosticosComprobantesService, SabioAPI.Services.Domain.DiagnosticosComprobantesService>();
        services.AddScoped<IAgentTool, DiagnosticarCaeTool>();
        services.AddScoped<IAgentTool, QueFaltaTool>();
        services.AddScoped<IAgentTool, DiagnosticarNumeracionTool>();
        services.AddScoped<IAgentTool, InventarioComprobantesTool>();
        services.AddScoped<IAgentTool, ProponerFlujoComprobantesTool>();
        services.AddScoped<IAgentTool, CircuitoComprobantesTool>();
        services.AddScoped<IAgentTool, TipoComprobanteTool>();
        services.AddScoped<IAgentTool, ComportamientosComprobanteTool>();
        services.AddScoped<IAgentTool, BorradorComprobantesTool>();
        services.AddScoped<IAgentTool, AplicarComprobantesTool>();
        services.AddScoped<IAgentTool, CajasComprobantesTool>();

        services.AddScoped<IAgentTool, BuscarConfiguracionTool>();
        services.AddScoped<IAgentTool, InventarioCasosUsoTool>();
        services.AddScoped<IAgentTool, RadiografiaCasoUsoTool>();
        services.AddScoped<IAgentTool, ProponerCasoUsoTool>();
        services.AddScoped<IAgentTool, RadiografiaParametroTool>();
        services.AddScoped<IAgentTool, ProponerParametroTool>();
        services.AddScoped<IAgentTool, BorradorConfiguracionTool>();
        services.AddScoped<IAgentTool, AplicarConfiguracionTool>();
        services.AddScoped<IAgentTool, CatalogoCuentasTool>();
        services.AddScoped<IAgentTool, RadiografiaCuentaTool>();
        services.AddScoped<IAgentTool, BuscarCuentasTool>();
        services.AddScoped<IAgentTool, GrabarCuentaTool>();
        services.AddScoped<IAgentTool, AccesoPortalCuentaTool>();
        services.AddScoped<IAgentTool, ListarVendedoresTool>();
        services.AddScoped<IAgentTool, RadiografiaVendedorTool>();
        services.AddScoped<IAgentTool, GrabarVendedorTool>();
        services.AddScoped<IAgentTool, AccesoPortalVendedorTool>();
        services.AddScoped<IAgentTool, BorradorMaestrosTool>();
        services.AddScoped<IAgentTool, AplicarMaestrosTool>();

        // The SQL console session is scoped, so the SQL tools resolved in one scope share one
        // session object.
        services.AddScoped<ConsolaSqlIaSesion>();
        services.AddScoped<IAgentTool, BuscarTablasTool>();
        services.AddScoped<IAgentTool, DescribirTablaTool>();
        services.AddScoped<IAgentTool, ProbarSelectTool>();
        services.AddScoped<IAgentTool, ProponerSqlTool>();
        services.AddScoped<IConsolaSqlIaService, SabioAPI.Services.ConsolaSqlIaService>();

        services.AddScoped<IAgentTool, PlaygroundModelosTool>();
        services.AddScoped<IAgentTool, PlaygroundFabricaTool>();
        services.AddScoped<IAgentTool, TrabajarEnTool>();
        // This registers a tool hook rather than a tool, so it does not appear in the IAgentTool
        // enumerable.
        services.AddScoped<IToolHook, RefrescarPlaygroundHook>();
        services.AddScoped<IAgentTool, PlaygroundCrearDemoTool>();
        services.AddScoped<IAgentTool, PlaygroundRelevamientoTool>();
        services.AddScoped<IAgentTool, PlaygroundResponderTool>();
        services.AddScoped<IAgentTool, PlaygroundEstructuraTool>();
        services.AddScoped<IAgentTool, PlaygroundAplicarRelevamientoTool>();
        services.AddScoped<IAgentTool, PlaygroundDatosTool>();
        services.AddScoped<IAgentTool, PlaygroundTrabajosTool>();
        services.AddScoped<IAgentTool, PlaygroundEsperarTool>();
        services.AddScoped<IAgentTool, PlaygroundConsultarTool>();
        // The working base and the tester are scoped, so the playground tools in one scope share
        // each of them.
        services.AddScoped<PlaygroundBaseDeTrabajo>();
        services.AddScoped<IAgentTool, PlaygroundSqlTool>();
        services.AddScoped<IAgentTool, PlaygroundPuntoTool>();
        services.AddScoped<IAgentTool, PlaygroundEntregaTool>();
        services.AddScoped<IAgentTool, PlaygroundRevisarTool>();
        services.AddScoped<PlaygroundProbador>();
        services.AddScoped<IAgentTool, PlaygroundProbarTool>();
        services.AddScoped<IAgentTool, PlaygroundCorteTool>();
        services.AddScoped<IAgentTool, PlaygroundPulirTool>();
        services.AddScoped<IAgentTool, PlaygroundAjustarTool>();
        services.AddScoped<IAgentTool, PlaygroundEnDemoTool>();

        services.AddScoped<IAgentTool, MiCuentaCorrienteTool>();
        services.AddScoped<IAgentTool, MisPedidosTool>();
        services.AddScoped<IAgentTool, MisEstadisticasTool>();
        services.AddScoped<IAgentTool, MiComprobantePdfTool>();

        services.AddScoped<IAgentTool, DocsVerTool>();
        services.AddScoped<IAgentTool, DocsEscribirTool>();
        services.AddScoped<IAgentTool, DocsEditarTool>();
        services.AddScoped<IAgentTool, DocsArchivoTool>();
        services.AddScoped<IAgentTool, DocsEstadoTool>();
        services.AddScoped<IAgentTool, ServidorVerTool>();
        services.AddScoped<IAgentTool, ServidorConfigurarTool>();
        services.AddScoped<IAgentTool, YouTubeTool>();
        services.AddScoped<IAgentTool, WebLeerTool>();
        // The SVG draft store is a singleton and is shared by the two scoped SVG tools in every
        // scope.
        services.AddSingleton<SvgBorradores>();
        services.AddScoped<IAgentTool, SvgDibujarTool>();
        services.AddScoped<IAgentTool, SvgPaqueteTool>();

        // A factory is used so the registry gets the bound options. The eight registration calls
        // run once, in the order shown, when the singleton is first resolved, and the same filled
        // registry then serves every scope.
        services.AddSingleton<SpecialistRegistry>(sp =>
        {
            var registry = new SpecialistRegistry(sp.GetRequiredService<IOptions<RalbeTiaOptions>>());
            SabioSpecialists.RegistrarTodos(registry);
            SabioSpecialists.RegistrarUsuarios(registry);
            SabioSpecialists.RegistrarComprobantes(registry);
            SabioSpecialists.RegistrarConfiguracion(registry);
            SabioSpecialists.RegistrarMaestros(registry);
            SabioSpecialists.RegistrarConsolaSql(registry);
            SabioSpecialists.RegistrarPlayground(registry);
            SabioSpecialists.RegistrarLogos(registry);
            return registry;
        });

        // IDocCorpus is built per scope from the scoped alias scope, the singleton
        // FichasDelServidor and four more services. GetRequiredService throws
        // InvalidOperationException the first time a scope resolves IDocCorpus if any of them is
        // unregistered.
        services.AddScoped<IDocCorpus>(sp => new LazyClientFichaDocCorpus(
            sp.GetRequiredService<DocCorpus>(),
            sp.GetRequiredService<AgentTurnAliasScope>(),
            sp.GetRequiredService<IHttpContextAccessor>(),
            sp.GetRequiredService<IOptions<RalbeTiaOptions>>(),
            sp.GetRequiredService<IConfiguration>(),
            sp.GetRequiredService<FichasDelServidor>()));

        // Returns the same collection it received, so callers can chain further registrations.
        return services;
    }

    /// <summary>
    /// Paths are relative and joined with the platform separator: SabioIA/Docs/PluginsIA on Linux,
    /// SabioIA\Docs\PluginsIA on Windows. Each call returns a new list, so the options can modify
    /// it without affecting later calls.
    /// </summary>
    private static List<string> DefaultCorpusDirectories()
    {
        return
        [
            Path.Combine("SabioIA", "Docs", "PluginsIA"),
            Path.Combine("SabioIA", "Docs", "Esquema"),
            Path.Combine("SabioIA", "Docs", "Agente")
        ];
    }
}
