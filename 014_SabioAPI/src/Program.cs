/*
 * Starts the SabioAPI web host. It first fixes process-wide settings: culture, AppContext switches
 * and code-page encodings. Two command-line modes can run a task and exit before the logger or
 * host exist. Otherwise it configures Serilog and builds a WebApplication with layered
 * configuration and the StartUp class's services. It checks the MFA key setting, copies a few DI
 * services into static holders, maps every module's endpoints plus health, speedtest and memory
 * routes, and then runs until shutdown. The main try block catches any startup or runtime
 * exception, logs it as fatal and always flushes the logger.
 */
using FirebirdSql.Data.FirebirdClient;
using Comunes;
using SabioAPI.Services.Configuration;
using Serilog;
using Serilog.Sinks.Graylog;
using Serilog.Sinks.Graylog.Core.Helpers;
using Serilog.Sinks.Graylog.Core.Transport;
using System.Globalization;
using System.Text;
using System.IdentityModel.Tokens.Jwt;

namespace SabioAPI;
public class Program
{
    static async Task Main(string[] args)
    {
        // es-AR formats and parses numbers with a decimal comma and dates day-first, so every
        // ToString and Parse that does not pass an explicit culture follows these rules across the
        // whole process.
        var cultura = new CultureInfo("es-AR");
        CultureInfo.DefaultThreadCurrentCulture = cultura;
        CultureInfo.DefaultThreadCurrentUICulture = cultura;
        // The Default* properties only affect threads that have not yet set a culture, so the
        // thread already running Main is set explicitly as well.
        Thread.CurrentThread.CurrentCulture = cultura;
        Thread.CurrentThread.CurrentUICulture = cultura;

        // AppContext switches are read once, when the library first uses them, so this must run
        // before any Npgsql connection opens. It turns on Npgsql's legacy DateTime and timestamp
        // mapping for the whole process.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        // .NET only ships UTF and Latin-1 style encodings by default. Registering this provider
        // lets Encoding.GetEncoding return Windows code pages (for example 1252) anywhere later in
        // the process.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        // Modos de línea de comandos: van antes de inicializar el logger y de construir el host.
        if (args.Length == 3 && args[0] == "--probar-config")
        {
            // This mode needs exactly three arguments; with any other count it is skipped and,
            // since args[0] is not "--esquema", startup carries on as a normal web host with those
            // arguments. Environment.Exit ends the process with the integer returned by Probar, so
            // nothing below runs.
            Environment.Exit(SabioAPI.Services.Configuration.ConfiguracionAlDia.Probar(args[1], args[2]));
        }
        if (args.Length >= 1 && args[0] == "--esquema")
        {
            // args[1..] passes everything after the flag. With only "--esquema" given it is an
            // empty array, not an error. The process exits with the code EsquemaCli returns.
            Environment.Exit(await SabioAPI.Services.Esquema.EsquemaCli.EjecutarAsync(args[1..]));
        }

        // Only Warning and above are written (Error and above for Microsoft, Microsoft.AspNetCore,
        // Microsoft.Hosting and System, Warning for Kestrel). Anything logged at Information is
        // dropped. Version uses VersionDelSistema.Numero and falls back to the entry assembly's
        // version when that is null. The Graylog sink sends over UDP. Its message template also
        // names {Base}, {Empresa} and {Usuario}, which no enricher here sets; they can only come
        // from properties pushed through Enrich.FromLogContext.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Warning()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Error)
            .MinimumLevel.Override("Microsoft.AspNetCore", Serilog.Events.LogEventLevel.Error)
            .MinimumLevel.Override("Microsoft.AspNetCore.Server.Kestrel", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.Hosting", Serilog.Events.LogEventLevel.Error)
            .MinimumLevel.Override("System", Serilog.Events.LogEventLevel.Error)
            .Enrich.FromLogContext()
            .Enrich.WithMachineName()
            .Enrich.WithEnvironmentUserName()
            .Enrich.WithEnvironmentName()
            .Enrich.WithProperty("OS", System.Runtime.InteropServices.RuntimeInformation.OSDescription)
            .Enrich.WithProperty("Aplicacion", AppDomain.CurrentDomain.FriendlyName)
            .Enrich.WithProperty("Version", Services.Despliegue.VersionDelSistema.Numero?.ToString()
                ?? System.Reflection.Assembly.GetEntryAssembly()!.GetName().Version!.ToString())
            .Enrich.WithProperty("StreamName", "MelvaZaApi")
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.Graylog(
                "logs.example",
                12201,
                TransportType.Udp,
                Serilog.Events.LogEventLevel.Warning,
                MessageIdGeneratorType.Timestamp,
                500,
                10,
                "GELF",
                8192,
                null,
                false,
                "{Message}{NewLine}{OS},{Aplicacion},{Base},{Empresa},{Usuario},{Version},{StreamName}",
                null,
                null)
            .CreateLogger();

        // Any exception thrown while building or running the host lands in the catch below. It is
        // logged as fatal there and not rethrown, so Main then returns normally.
        try
        {
            // Set before CreateBuilder, so the switch is already in place when routing is built.
            AppContext.SetSwitch("Microsoft.AspNetCore.Routing.UseEncodedPathSegments", true);
            // Clearing the map keeps JWT claim names as they appear in the token (for example
            // "sub" and "role") instead of renaming them to the long ClaimTypes URIs. Any code
            // reading claims must therefore use the short names.
            JwtSecurityTokenHandler.DefaultInboundClaimTypeMap.Clear();

            System.Threading.ThreadPool.GetMinThreads(out int minWorkerThreads, out int minCompletionThreads);
            // Raises the pool's minimum to at least 100 worker and 100 IO threads, so a burst of
            // blocking calls gets threads immediately instead of waiting for the pool's gradual
            // thread injection. Math.Max keeps a higher existing floor. For example, a default of
            // 8 on an 8-core machine becomes 100, while 200 stays 200.
            System.Threading.ThreadPool.SetMinThreads(Math.Max(minWorkerThreads, 100), Math.Max(minCompletionThreads, 100));

            var builder = WebApplication.CreateBuilder(args);

            // Runs before the extra JSON sources below are added. RolDelProceso therefore only
            // sees the builder's default sources (content-root appsettings, environment variables
            // and command line), not the files under PUBLIC_PATH.
            Services.Despliegue.RolDelProceso.Configurar(builder.Configuration);

            string? environment = builder.Environment.EnvironmentName;

            // SetBasePath creates a physical file provider for this folder, and that provider
            // throws if the folder does not exist. Creating it first (a no-op when it already
            // exists) lets a fresh install start.
            Directory.CreateDirectory(Comunes.FuncionesComunes.PUBLIC_PATH);

            // Configuration sources added later override earlier ones for the same key. Order of
            // priority is the two tolerant JSON files, then the live configuration, then
            // sabioai-appsettings.{environment}.json under PUBLIC_PATH, then the content root's
            // sabioai-appsettings.json last. Because these come after CreateBuilder's defaults,
            // they also override environment variables and command-line values.
            builder.Configuration.SetBasePath(Comunes.FuncionesComunes.PUBLIC_PATH)
                .AddJsonTolerante("appsettings.json")
                .AddJsonTolerante("sabioai-appsettings.json")
                .AddConfiguracionViva(
                    Comunes.FuncionesComunes.PUBLIC_PATH,
                    ["appsettings.json", "sabioai-appsettings.json"])
                .AddJsonFile($"sabioai-appsettings.{environment}.json", optional: true, reloadOnChange: true)
                .AddJsonFile(Path.Combine(builder.Environment.ContentRootPath ?? ".", "sabioai-appsettings.json"), optional: true, reloadOnChange: true);

            // The configuration indexer returns null when Settings:Mail:CasillaPruebas is absent,
            // so Configurar receives null in that case.
            Services.Mail.FenriTecPruebasHelper.Configurar(
                builder.Configuration["Settings:Mail:CasillaPruebas"]);

            // Routes the host's ILogger output through the static Serilog logger built above, so
            // framework logs get the same level overrides and sinks.
            builder.Host.UseSerilog(Log.Logger);
            // When the process is not running as a Windows service, this call changes nothing.
            // When it is, the host's lifetime follows the service control manager's start and stop
            // requests.
            builder.Host.UseWindowsService();

            // ConfigureServices must run before builder.Build(), because the service collection is
            // read-only afterwards. Configure is called later on the built app.
            var startup = new StartUp(builder.Configuration, builder.Environment);
            startup.ConfigureServices(builder.Services);

            // MFA: configuración opcional en Settings:Mfa.
            var mfaKekProblem = SabioAPI.Services.Mfa.MfaKekValidator
                .GetConfigurationProblemMessage(builder.Configuration);

            if (Configuration.Edicion.EsIbis)
                global::RalbeTia.Sdk.Providers.ModelRequest.AdaptarTexto = Configuration.Edicion.Adaptar;

            // A null problem message means the key is valid. When two-factor is mandatory, a bad
            // key throws here, so the catch logs it as fatal and the API never starts. When
            // two-factor is optional, startup continues and only a warning is written.
            if (Configuration.Edicion.DobleFactorObligatorio(builder.Configuration))
            {
                if (mfaKekProblem != null)
                    throw new InvalidOperationException(
                        mfaKekProblem + " Configurá Settings:Mfa:Kek en appsettings.json " +
                        "(Archivos MelvaZa): valor base64 de exactamente 32 bytes. Ej.: openssl rand -base64 32");
            }
            else if (mfaKekProblem != null)
                Log.Warning("[MFA] {MfaKek}: los endpoints /cuenta/mfa/* responderán error hasta configurar Settings:Mfa:Kek.", mfaKekProblem);

            // Everything above edits the builder; from here on the service container exists and
            // services can be resolved.
            var app = builder.Build();

            // Inyectar canales de WhatsApp/Messenger al sender
            SabioAPI.Services.WhatsApp.CrmWhatsAppCanal.Canales =
                app.Services.GetRequiredService<SabioAPI.Services.WhatsApp.ICrmCanales>();

            // Like the WhatsApp channel assignment just above, this copies a DI service into a
            // static property, so code that does not get dependency injection can reach it.
            // GetRequiredService throws if the service is not registered, which aborts startup
            // through the outer catch.
            SabioAPI.Services.CRM.CrmServicioConfig.Actual =
                app.Services.GetRequiredService<SabioAPI.Services.CRM.ICrmServicioConfig>();

            // Limpiar pool de conexiones Firebird al iniciar para evitar acumulación de conexiones "sleeping"
            try
            {
                // The success message is logged at Warning because the Warning minimum level would
                // drop an Information message.
                FirebirdSql.Data.FirebirdClient.FbConnection.ClearAllPools();
                Log.Warning("🔥 Pool de conexiones Firebird limpiado al iniciar la API");
            }
            catch (Exception ex)
            {
                // Failing to clear the pools is only logged; startup continues.
                Log.Error(ex, "Error al limpiar pool de conexiones");
            }

            // Adds the StartUp middleware pipeline before any endpoint below is mapped.
            startup.Configure(app, app.Environment);

            // Each static Map call registers that module's routes on app. The calls run once,
            // before app.Run, and routes cannot be added after the app starts.
            SabioAPI.MinimalControllers.LoginMinimalController.Map(app);
            SabioAPI.MinimalControllers.MfaMinimalController.Map(app);
            SabioAPI.MinimalControllers.PasswordResetMinimalController.Map(app);
            SabioAPI.MinimalControllers.BuhoPicking.MaestroProductosMinimalController.Map(app);
            SabioAPI.MinimalControllers.BuhoPicking.ConfigCodBarraMinimalController.Map(app);
            SabioAPI.MinimalControllers.TestMinimalController.Map(app);
            SabioAPI.MinimalControllers.BuhoPicking.PedidosMinimalController.Map(app);
            SabioAPI.MinimalControllers.BuhoV2.BuhoV2MinimalController.Map(app);
            SabioAPI.MinimalControllers.BuhoV2.BuhoEquiposMinimalController.Map(app);

            SabioAPI.MinimalControllers.LogicaRepartos.RepartosMinimalController.Map(app);
            SabioAPI.MinimalControllers.LogicaRepartos.FiltrosRepartosMinimalController.Map(app);

            SabioAPI.MinimalControllers.ABMArticulosWeb.FiltrosArticulosMinimalController.Map(app);
            SabioAPI.MinimalControllers.BuhoPicking.UbicacionesArticulosMinimalController.Map(app);
            SabioAPI.MinimalControllers.BuhoPicking.AprovisionamientoMinimalController.Map(app);

            SabioAPI.MinimalControllers.Articulos.ArticulosMinimalController.Map(app);
            SabioAPI.MinimalControllers.Articulos.ActualizarPreciosMinimalController.Map(app);
            SabioAPI.MinimalControllers.Articulos.ActualizarArticulosMinimalController.Map(app);

            SabioAPI.MinimalControllers.Stock.ConsultaElementosMinimalController.Map(app);
            SabioAPI.MinimalControllers.Stock.ConsultaMovStockMinimalController.Map(app);
            SabioAPI.MinimalControllers.Stock.MovimientosStockMinimalController.Map(app);
            SabioAPI.MinimalControllers.Stock.StockLotesMinimalController.Map(app);

            SabioAPI.MinimalControllers.Comprobantes.ConsultaComprobantesMinimalController.Map(app);
            SabioAPI.MinimalControllers.Comprobantes.ComprobanteMailMinimalController.Map(app);
            SabioAPI.MinimalControllers.Comprobantes.ListasPreciosComprobanteMinimalController.Map(app);
            SabioAPI.MinimalControllers.Comprobantes.BuscadorComprobantesMinimalController.Map(app);
            SabioAPI.MinimalControllers.Comprobantes.BuscadorArticulosComprobanteMinimalController.Map(app);
            SabioAPI.MinimalControllers.Articulos.ImagenesMinimalController.Map(app);

            SabioAPI.MinimalControllers.Articulos.AudioSearchMinimalController.Map(app);

            SabioAPI.MinimalControllers.Articulos.ImportacionPedidoMinimalController.Map(app);

            SabioAPI.MinimalControllers.BuhoPicking.CuentasMinimalController.Map(app);
            SabioAPI.MinimalControllers.BuhoPicking.LecturasMinimalController.Map(app);
            SabioAPI.MinimalControllers.BuhoPicking.BrarilinMinimalController.Map(app);

            SabioAPI.MinimalControllers.Transacciones.ContablesMinimalController.Map(app);
            SabioAPI.MinimalControllers.ContabilidadMinimalController.Map(app);
            SabioAPI.MinimalControllers.CubosMinimalController.Map(app);
            SabioAPI.MinimalControllers.AgendaMinimalController.Map(app);
            SabioAPI.MinimalControllers.FuncionesMinimalController.Map(app);
            SabioAPI.MinimalControllers.PortalErroresMinimalController.Map(app);
            SabioAPI.MinimalControllers.PlanCuentasMinimalController.Map(app);
            SabioAPI.MinimalControllers.TablerosMinimalController.Map(app);
            SabioAPI.MinimalControllers.AsientosModeloMinimalController.Map(app);
            SabioAPI.MinimalControllers.LibroBancoMinimalController.Map(app);
            SabioAPI.MinimalControllers.ConciliacionBancariaMinimalController.Map(app);
            SabioAPI.MinimalControllers.ConciliacionArcaMinimalController.Map(app);
            SabioAPI.MinimalControllers.TesoreriaCajasMinimalController.Map(app);
            SabioAPI.MinimalControllers.ConsultaListaPreciosMinimalController.Map(app);
            SabioAPI.MinimalControllers.LiquidacionesMinimalController.Map(app);
            SabioAPI.MinimalControllers.ImportacionesMinimalController.Map(app);
            SabioAPI.MinimalControllers.ImportarListaPreciosMinimalController.Map(app);

            SabioAPI.MinimalControllers.VersionesMinimalController.Map(app);

            SabioAPI.MinimalControllers.EstilosImpresionMinimalController.Map(app);
            SabioAPI.MinimalControllers.CatalogosWebMinimalController.Map(app);

            SabioAPI.MinimalControllers.SabioWeb.CobrosPagosMinimalController.Map(app);
            SabioAPI.MinimalControllers.SabioWeb.TarjetasMinimalController.Map(app);
            SabioAPI.MinimalControllers.SabioWeb.TesoreriaChequesMinimalController.Map(app);
            SabioAPI.MinimalControllers.SabioWeb.TesoreriaChequesPropiosMinimalController.Map(app);
            SabioAPI.MinimalControllers.SabioWeb.ProvisoriosMinimalController.Map(app);

            SabioAPI.MinimalControllers.BuhoPicking.StockArticulosMinimalController.Map(app);
            SabioAPI.MinimalControllers.ImpresionMinimalController.Map(app);
            SabioAPI.MinimalControllers.ArchivosTemporalesMinimalController.Map(app);

            SabioAPI.MinimalControllers.SabioWeb.CarritoMinimalController.Map(app);

            SabioAPI.MinimalControllers.SabioWeb.TiendaActividadMinimalController.Map(app);
            SabioAPI.MinimalControllers.SabioWeb.TipoProductosMinimalController.Map(app);
            SabioAPI.MinimalControllers.SabioWeb.TiposDescuentosMinimalController.Map(app);
            SabioAPI.MinimalControllers.SabioWeb.MarcasMinimalController.Map(app);
            SabioAPI.MinimalControllers.SabioWeb.RubrosMinimalController.Map(app);

            SabioAPI.MinimalControllers.MercadoLibre.MercadoLibreMinimalController.Map(app);
            SabioAPI.MinimalControllers.Interno.ConsolaSqlMinimalController.Map(app);
            SabioAPI.MinimalControllers.Interno.ConsolaSqlIaMinimalController.Map(app);
            SabioAPI.MinimalControllers.Interno.ConsolaEstructuraMinimalController.Map(app);

            SabioAPI.MinimalControllers.Interno.PlaygroundMinimalController.Map(app);
            SabioAPI.MinimalControllers.Interno.ImplementacionesMinimalController.Map(app);

            SabioAPI.MinimalControllers.Ibis.IbisCentralMinimalController.Map(app);
            SabioAPI.MinimalControllers.Ibis.IbisPublicoMinimalController.Map(app);
            SabioAPI.MinimalControllers.Vitrina.VitrinaMinimalController.Map(app);

            SabioAPI.MinimalControllers.Docs.DocsMinimalController.Map(app);

            SabioAPI.MinimalControllers.SabioWeb.UserInfoMinimalController.Map(app);
            SabioAPI.MinimalControllers.SabioWeb.ComprobantesMinimalController.Map(app);
            SabioAPI.MinimalControllers.SabioWeb.ComprobantesNoContablesMinimalController.Map(app);
            SabioAPI.MinimalControllers.SabioWeb.VenComMinimalController.Map(app);
            SabioAPI.MinimalControllers.SabioWeb.ComprobantesAutorizacionMinimalController.Map(app);
            SabioAPI.MinimalControllers.SabioWeb.PlanFacMinimalController.Map(app);
            SabioAPI.MinimalControllers.SabioWeb.FacturacionQuincenaMinimalController.Map(app);
            SabioAPI.MinimalControllers.SabioWeb.BalanzaMinimalController.Map(app);
            SabioAPI.MinimalControllers.SabioWeb.TransportesMinimalController.Map(app);
            SabioAPI.MinimalControllers.SabioWeb.EscritorioMinimalController.Map(app);
            SabioAPI.MinimalControllers.SabioWeb.EstadosMinimalController.Map(app);
            SabioAPI.MinimalControllers.SabioWeb.AtributosMinimalController.Map(app);
            SabioAPI.MinimalControllers.SabioWeb.BeneficiosMinimalController.Map(app);

            SabioAPI.MinimalControllers.SabioWeb.SistemaConfigMinimalController.Map(app);

            SabioAPI.MinimalControllers.GestionUsuariosMinimalController.Map(app);
            SabioAPI.MinimalControllers.PerfilInternoMinimalController.Map(app);
            SabioAPI.MinimalControllers.NoticiasMinimalController.Map(app);
            SabioAPI.MinimalControllers.MenuAdminMinimalController.Map(app);
            SabioAPI.MinimalControllers.SubRubrosMinimalController.Map(app);

            SabioAPI.MinimalControllers.CRM.CRMMinimalController.Map(app);
            SabioAPI.MinimalControllers.CRM.CRMServiciosMinimalController.Map(app);
            SabioAPI.MinimalControllers.CRM.CRMDocumentosMinimalController.Map(app);

            SabioAPI.MinimalControllers.WhatsApp.ConexionesWhatsAppMinimalController.Map(app);
            SabioAPI.MinimalControllers.WhatsApp.ZernioWebhookMinimalController.Map(app);
            SabioAPI.MinimalControllers.WhatsAppIA.WhatsAppIAMinimalController.Map(app);
            SabioAPI.MinimalControllers.Tiendanube.TiendanubeMinimalController.Map(app);

            SabioAPI.MinimalControllers.ImpuestosMinimalController.Map(app);

            SabioAPI.MinimalControllers.CRM.CrmCanalMinimalController.Map(app);
            SabioAPI.MinimalControllers.CRM.CrmRedesMinimalController.Map(app);
            SabioAPI.MinimalControllers.CRM.CrmComercialMinimalController.Map(app);
            SabioAPI.MinimalControllers.CRM.CrmCobrosMinimalController.Map(app);
            SabioAPI.MinimalControllers.CRM.CrmVentasMinimalController.Map(app);

            SabioAPI.MinimalControllers.CRM.CrmAnunciosMinimalController.Map(app);
            SabioAPI.MinimalControllers.CRM.CrmContactosMinimalController.Map(app);
            SabioAPI.MinimalControllers.CRM.CrmAgentesIAMinimalController.Map(app);
            SabioAPI.MinimalControllers.CRM.MercadoPagoMinimalController.Map(app);
            SabioAPI.MinimalControllers.CRM.CrmMailMinimalController.Map(app);
            SabioAPI.MinimalControllers.CRM.CrmServicioMinimalController.Map(app);
            SabioAPI.MinimalControllers.CRM.SoporteRemotoMinimalController.Map(app);
            SabioAPI.MinimalControllers.CRM.CrmLineaTiempoMinimalController.Map(app);
            SabioAPI.MinimalControllers.CRM.CrmPlannerMinimalController.Map(app);
            SabioAPI.MinimalControllers.CRM.BandejaWhatsAppMinimalController.Map(app);
            SabioAPI.MinimalControllers.CRM.WebPushMinimalController.Map(app);
            SabioAPI.MinimalControllers.CRM.CrmLogsMinimalController.Map(app);

            // Admin del servidor: edición del appsettings del .NET desde el CRM.
            SabioAPI.MinimalControllers.Admin.ConfiguracionServidorMinimalController.Map(app);

            SabioAPI.MinimalControllers.CRM.SuscripcionMinimalController.Map(app);

            SabioAPI.MinimalControllers.Mail.FenriTecMinimalController.Map(app);

            SabioAPI.MinimalControllers.SabioWeb.FamiliasMinimalController.Map(app);
            SabioAPI.MinimalControllers.SabioWeb.VendedoresMinimalController.Map(app);

            SabioAPI.MinimalControllers.SabioWeb.ExportacionesMinimalController.Map(app);
            SabioAPI.MinimalControllers.SabioWeb.ExportacionesAdminMinimalController.Map(app);

            SabioAPI.MinimalControllers.SabioWeb.ComprobantesAdminMinimalController.Map(app);
            SabioAPI.MinimalControllers.SabioWeb.TiendaAnunciosMinimalController.Map(app);
            SabioAPI.MinimalControllers.SabioWeb.EstadisticasMinimalController.Map(app);
            SabioAPI.MinimalControllers.SabioWeb.EstadisticasMovMinimalController.Map(app);
            SabioAPI.MinimalControllers.OBJMinimalController.Map(app);

            SabioAPI.MinimalControllers.SabioWeb.FiltrosCatalogoMinimalController.Map(app);

            // Módulo Faenas
            SabioAPI.MinimalControllers.Faenas.FaenasComunesMinimalController.Map(app);
            SabioAPI.MinimalControllers.Faenas.FaenasPlanificacionMinimalController.Map(app);
            SabioAPI.MinimalControllers.Faenas.FaenasCosteoMinimalController.Map(app);
            SabioAPI.MinimalControllers.Faenas.FaenasGestionMinimalController.Map(app);
            SabioAPI.MinimalControllers.Faenas.FaenasGestionPedidosMinimalController.Map(app);
            SabioAPI.MinimalControllers.VentasFenvilinMinimalController.Map(app);
            SabioAPI.MinimalControllers.Faenas.FaenasParametrosMinimalController.Map(app);

            SabioAPI.SabioIA.Controllers.SabioAIAudioMinimalController.Map(app);
            SabioAPI.SabioIA.Controllers.SabioAIDictadoEndpoint.Map(app);

            SabioAPI.SabioIA.Controllers.SabioIAAppSettingsController.Map(app);

            // This module exposes MapRalbeTiaMinimalController rather than Map; it is called the
            // same way with the app.
            SabioAPI.RalbeTia.RalbeTiaMinimalController.MapRalbeTiaMinimalController(app);
            SabioAPI.RalbeTia.SelrovikRemotoMinimalController.Map(app);
            SabioAPI.RalbeTia.Consumo.ConsumoIaMinimalController.Map(app);
            SabioAPI.RalbeTia.Consumo.IaEmpresaMinimalController.Map(app);
            SabioAPI.RalbeTia.Consumo.ConsumoClientesMinimalController.Map(app);
            SabioAPI.RalbeTia.WhatsApp.SelrovikWhatsAppMinimalController.Map(app);

            SabioAPI.MinimalControllers.McpMinimalController.Map(app);

            SabioAPI.MinimalControllers.CodigoMinimalController.Map(app);

            SabioAPI.MinimalControllers.CRM.SoporteSabioMinimalController.Map(app);

            SabioAPI.MinimalControllers.CRM.LandingDiagnosticoMinimalController.Map(app);

            // Health check simple
            app.MapGet("/ping", () => Results.Json(new { status = "ok", time = DateTime.UtcNow }));
            // Health 'profundo': proceso, memoria, uptime, versión y rol del proceso.
            app.MapGet("/health", () =>
            {
                // Unlike /ping, which answers without touching anything, this reads the current
                // process's statistics on every call.
                var proc = System.Diagnostics.Process.GetCurrentProcess();
                // Integer division by 1048576 gives whole MiB, rounded down. For example,
                // 157,286,400 bytes gives 150.
                var mem = proc.WorkingSet64 / 1048576;
                // StartTime is local time, so it is converted to UTC before subtracting from
                // UtcNow. Otherwise the uptime would be off by the UTC offset.
                var uptime = DateTime.UtcNow - proc.StartTime.ToUniversalTime();
                var rol = SabioAPI.Services.Despliegue.RolDelProceso.Actual;
                return Results.Json(new
                {
                    status = "healthy",
                    time = DateTime.UtcNow,
                    memoryMb = mem,
                    uptime,
                    version = SabioAPI.Services.Despliegue.VersionDelSistema.Texto,
                    commit = SabioAPI.Services.Despliegue.VersionDelSistema.Commit,
                    canal = SabioAPI.Services.Despliegue.VersionDelSistema.Canal,
                    rol = rol.Rol.ToString().ToLowerInvariant(),
                    procesos = rol.Procesos,
                });
            });

            // Speedtest Endpoints (Smart Hosting Diagnostics)
            app.MapGet("/speedtest/download", async (HttpContext context, int? size) =>
            {
                // A missing size skips this comparison (comparing null gives false) and reaches
                // the ?? below. Zero or negative values are reset to 1 MiB. The cap then applies:
                // size=50,000,000 gives chunkSize 10,485,760, and size=-5 gives 1,048,576.
                if (size <= 0) size = 1048576;
                // Limit size to 10MB max
                var chunkSize = Math.Min(size ?? 1048576, 10485760);
                // The whole chunk is allocated in memory at once, so each request can use up to 10
                // MiB. The bytes are random, so compression cannot shrink them and the transfer
                // size matches chunkSize.
                var data = new byte[chunkSize];
                Random.Shared.NextBytes(data);
                context.Response.ContentType = "application/octet-stream";
                await context.Response.BodyWriter.WriteAsync(data);
            });

            app.MapPost("/speedtest/upload", async (HttpContext context) =>
            {
                // The body is read in 80 KB (81,920-byte) pieces and only counted, never stored.
                // Memory stays at one buffer whatever the upload size. The loop ends when
                // ReadAsync returns 0 at end of body.
                var buffer = new byte[81920];
                long receivedBytes = 0;
                int bytesRead;
                while ((bytesRead = await context.Request.Body.ReadAsync(buffer)) > 0)
                {
                    receivedBytes += bytesRead;
                }
                return Results.Json(new { status = "ok", receivedBytes, time = DateTime.UtcNow });
            });

            // Memory Monitoring & Optimization Endpoints
            app.MapGet("/memory/status", MinimalControllers.MemoryController.GetMemoryStatus).RequireAuthorization();
            // All five /memory routes use RequireAuthorization() with no policy name, which
            // applies the default authorization policy. The /ping, /health and /speedtest routes
            // above have no such call.
            app.MapPost("/memory/gc", MinimalControllers.MemoryController.ForceGarbageCollection).RequireAuthorization();
            app.MapGet("/memory/performance", MinimalControllers.MemoryController.GetPerformanceStats).RequireAuthorization();
            app.MapGet("/memory/diagnose", MinimalControllers.MemoryController.DiagnoseOptimizations).RequireAuthorization();
            app.MapPost("/memory/reset-entorno-counter", MinimalControllers.MemoryController.ResetEntornoCounter).RequireAuthorization();

            // Blocks until the host shuts down. Exceptions thrown while the app runs also reach
            // the catch below.
            app.Run();
        }
        catch (Exception ex)
        {
            // The exception is logged but not rethrown, so the process exit code does not show the
            // failure.
            Log.Fatal(ex, "La aplicacion crasheó.");
        }
        finally
        {
            // Runs on both normal shutdown and failure, so buffered console and Graylog events are
            // sent before the process ends.
            Log.CloseAndFlush();
        }
    }
}
