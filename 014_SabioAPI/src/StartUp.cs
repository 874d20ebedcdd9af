/*
 * Sets up the web API host in two phases, which the host calls in order. ConfigureServices fills
 * the container: JSON, Kestrel and connection-pool options with fallback defaults, compression,
 * caches, sessions, the OpenAPI description, JWT and MCP authentication, role policies, and the
 * feature services with their lifetimes and background processes. Configure then builds the
 * request pipeline in a fixed order. A timeout watchdog records in-flight requests and cuts hung
 * ones, answering 504 when it still can. Next come the path-base strip, the preflight answer,
 * CORS, compression, sessions, static files, HTTPS redirection, authentication, custom gates and
 * authorization, ahead of the controllers. The private helpers at the end pick the Swagger server
 * URLs and which paths get which timeout.
 */
using System.Collections.Concurrent;
using Comunes;
using Comunes.Models;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.IdentityModel.Tokens;
using SabioDbContext;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;
using SabioAPI.Extensions;
using SabioAPI.Services.Despliegue;

#pragma warning disable IDE1006 // Naming Styles

namespace SabioAPI
{

    /// <summary>
    /// The constructor takes the configuration and an optional environment. ConfigureServices
    /// registers everything the container will hold, and Configure then builds the middleware chain
    /// from services resolved out of that container.
    /// </summary>
    public class StartUp
    {

        /// <summary>
        /// Env is optional. When it is null, the Swagger setup treats the host as non-development,
        /// and AddRalbeTiaServices receives a null content root.
        /// </summary>
        public StartUp(IConfiguration configuration, IWebHostEnvironment? env = null)
        {
            // The configuration is kept for both phases. ConfigureServices reads the Settings
            // sections from it, and one Configure middleware reads the version key from it on
            // every response.
            Configuration = configuration;
            // Env is consulted only in ConfigureServices, for the Swagger server choice and the
            // content root. Configure receives its own environment parameter and uses that one for
            // the HTTPS redirect decision.
            Env = env;
        }

        public IConfiguration Configuration { get; }
        public IWebHostEnvironment? Env { get; }

        /// <summary>
        /// Registrations run top to bottom. When an interface is registered more than once, a
        /// single resolve returns the last registration and an IEnumerable resolve returns all of
        /// them in registration order. Several groups below (long processes, marketplace topics,
        /// agent tools, agenda actions) rely on that.
        /// </summary>
        public void ConfigureServices(IServiceCollection services)
        {
            // The default policy allows any origin, method and header, and it lets browser scripts
            // read every response header. app.UseCors applies it in Configure, but preflight
            // OPTIONS requests are answered by a custom middleware before they reach it.
            services.AddCors(options =>
            {
                options.AddDefaultPolicy(builder =>
                {
                    builder
                        .AllowAnyOrigin()
                        .AllowAnyMethod()
                        .AllowAnyHeader()
                        .WithExposedHeaders("*");
                });
            });

            // AddJsonOptions configures only the MVC options that controllers use. Reference
            // cycles are dropped instead of making the serializer throw, and null properties are
            // left out, but only in controller responses. Minimal API endpoints use the separate
            // Http.Json options configured below, which do not get these two settings here.
            services.AddControllers()
                .AddJsonOptions(options =>
                {
                    // Controlar la serialización de ciclos de referencia
                    options.JsonSerializerOptions.ReferenceHandler =
                        ReferenceHandler.IgnoreCycles;

                    // Configurar la serialización condicional de propiedades null
                    options.JsonSerializerOptions.DefaultIgnoreCondition =
                        JsonIgnoreCondition.WhenWritingNull;
                })
                .ConfigureApiBehaviorOptions(options =>
                {
                    // Comportamiento de validación del modelo
                    options.SuppressModelStateInvalidFilter = false;
                });

            // Configurar JsonSerializerOptions para case insensitive
            services.Configure<JsonOptions>(options =>
            {
                // Minimal API binding matches property names regardless of case, so a body with
                // "Nombre" or "nombre" fills the same property.
                options.SerializerOptions.PropertyNameCaseInsensitive = true;
            });
            // Controllers read bodies through the MVC JsonOptions, which is a separate type, so
            // the case-insensitive setting is repeated for it.
            services.Configure<Microsoft.AspNetCore.Mvc.JsonOptions>(options =>
            {
                options.JsonSerializerOptions.PropertyNameCaseInsensitive = true;
            });

            // Stock oculto: se quita de la serialización (Minimal API y controladores) para quien no corresponde.
            services.AddOptions<JsonOptions>()
                .Configure<IHttpContextAccessor>((options, accesor) =>
                    options.SerializerOptions.SinCamposDeStockOculto(accesor));
            // The stock-hiding hook is attached to both option types for the same reason. Its
            // IHttpContextAccessor is resolved when the options are first built from the finished
            // container. It is therefore the identity-carrying accessor swapped in further down,
            // even though that replacement is registered later in this method.
            services.AddOptions<Microsoft.AspNetCore.Mvc.JsonOptions>()
                .Configure<IHttpContextAccessor>((options, accesor) =>
                    options.JsonSerializerOptions.SinCamposDeStockOculto(accesor));

            // Configuración de Kestrel
            var kestrelConfig = Configuration.GetSection("Settings:KestrelAPI");
            // Each Kestrel limit takes its value from Settings:KestrelAPI and falls back only when
            // the key is absent. A configured 0 is passed to Kestrel as is. Without a setting, the
            // request body may be up to 52428800 bytes (50 MiB); a larger body is rejected by
            // Kestrel with 413.
            services.Configure<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions>(options =>
            {
                // With no setting, at most 100 upgraded connections, such as the WebSockets
                // enabled in Configure, can be open at once.
                options.Limits.MaxConcurrentUpgradedConnections =
                    kestrelConfig.GetValue<int?>("MaxConcurrentUpgradedConnections") ?? 100;

                // Configurar el tamaño máximo de la solicitud
                options.Limits.MaxRequestBodySize =
                    kestrelConfig.GetValue<long?>("MaxRequestBodySize") ?? 52428800;

                // Configurar los tiempos de espera
                options.Limits.KeepAliveTimeout = TimeSpan.FromSeconds(
                    kestrelConfig.GetValue<int?>("KeepAliveTimeoutSeconds") ?? 120);

                // Both timeouts are read as whole seconds. By default, an idle keep-alive
                // connection is closed after 120 seconds, and a request whose headers take longer
                // than 30 seconds to arrive is dropped.
                options.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(
                    kestrelConfig.GetValue<int?>("RequestHeadersTimeoutSeconds") ?? 30);
            });

            // Configuración del pool de conexiones
            var poolSection = Configuration.GetSection("Settings:ConnectionPool");
            // The pool settings follow two fallback rules. MaxPoolSize, ConnectionLifeTime,
            // ConnectionTimeout and EfRetryMaxDelaySeconds fall back when missing or not positive.
            // Pooling, MinPoolSize and EfRetryMaxCount fall back only when missing. So MaxPoolSize
            // 0 or -5 becomes 300, but MinPoolSize 0 stays 0.
            services.Configure<Configuration.ConnectionPoolOptions>(opts =>
            {
                opts.Pooling             = poolSection.GetValue<bool?>("Pooling") ?? true;
                var maxPool              = poolSection.GetValue<int?>("MaxPoolSize");
                opts.MaxPoolSize         = (maxPool.HasValue && maxPool.Value > 0) ? maxPool.Value : 300;
                opts.MinPoolSize         = poolSection.GetValue<int?>("MinPoolSize") ?? 10;
                var lifetime             = poolSection.GetValue<int?>("ConnectionLifeTime");
                opts.ConnectionLifeTime  = (lifetime.HasValue && lifetime.Value > 0) ? lifetime.Value : 60;
                var timeout              = poolSection.GetValue<int?>("ConnectionTimeout");
                opts.ConnectionTimeout   = (timeout.HasValue && timeout.Value > 0) ? timeout.Value : 15;
                // A configured 0 is kept, so EfRetryMaxCount 0 means no retries are requested,
                // while a missing key gives 2.
                opts.EfRetryMaxCount     = poolSection.GetValue<int?>("EfRetryMaxCount") ?? 2;
                var retryDelay           = poolSection.GetValue<int?>("EfRetryMaxDelaySeconds");
                opts.EfRetryMaxDelaySeconds = (retryDelay.HasValue && retryDelay.Value > 0) ? retryDelay.Value : 2;
                var charset              = poolSection.GetValue<string?>("Charset");
                // An empty or whitespace-only Charset falls back too, so "  " becomes "ISO8859_1".
                opts.Charset             = !string.IsNullOrWhiteSpace(charset) ? charset : "ISO8859_1";
            });
            // The pool configuration service is a singleton, so one instance serves the whole
            // process.
            services.AddSingleton<Services.IConnectionPoolConfiguration, Services.ConnectionPoolConfigurationService>();

            // Configuración de la consola SQL
            services.Configure<Configuration.ConsolaSqlOptions>(Configuration.GetSection("Settings:ConsolaSql"));

            // Parámetros en vivo: si estos ajustes cambian en appsettings.json, se toman sin reiniciar la API.
            Services.Configuration.OpcionesEnVivoExtensions.AddOpcionesEnVivo<Configuration.ConsolaSqlOptions>(services, Configuration);
            // The execution registry, the blob temp store and the console transaction registry are
            // singletons. What they hold outlives a single request and is shared by every request.
            // The executor and the console services registered after them are scoped, with one
            // instance per request.
            services.AddSingleton<Services.Consola.ExecutionRegistry>();
            services.AddSingleton<Services.Consola.SqlBlobTempStore>();
            services.AddSingleton<Services.Consola.ConsoleTransactionRegistry>();
            services.AddScoped<Services.Consola.Executors.FirebirdSqlConsoleExecutor>();
            services.AddScoped<Interfaces.ISqlCatalogService, Services.Consola.Catalog.FirebirdSqlCatalogService>();
            services.AddScoped<Interfaces.ITableDataService, Services.Consola.TableData.FirebirdSqlTableDataService>();
            services.AddScoped<Interfaces.ISqlConsoleService, Services.Consola.SqlConsoleService>();

            // Playground
            services.AddScoped<Interfaces.IPlaygroundService, Services.Playground.PlaygroundService>();
            // The Playground group mixes singletons, shared by all requests, with scoped services.
            // A singleton must not take a scoped service in its constructor, or it would keep one
            // scope's instance for the life of the process.
            services.AddSingleton<Services.Playground.PlaygroundEnVivo>();
            services.AddSingleton<Interfaces.IPlaygroundFabricaService, Services.Playground.Fabrica.PlaygroundFabricaService>();
            services.AddSingleton<Services.Playground.PlaygroundTrabajos>();
            services.AddSingleton<Services.Playground.PlaygroundDescargas>();
            services.AddSingleton<Services.Playground.PlaygroundSubidasPorEnlace>();
            services.AddSingleton<Services.Playground.PlaygroundEstructura>();
            services.AddScoped<Services.Playground.PlaygroundDatos>();
            services.AddScoped<Services.Playground.PlaygroundImagenes>();
            services.AddScoped<Services.Playground.PlaygroundRelevamientoBase>();
            services.AddScoped<Services.Playground.PlaygroundPiezas>();
            services.AddSingleton<Services.Playground.PlaygroundOperador>();
            services.AddSingleton<Services.Playground.PlaygroundMotor>();
            services.AddScoped<Services.Playground.Fabrica.PlaygroundCorte>();
            // IProcesoLargo is forwarded to the scoped PlaygroundCorte registration instead of
            // naming an implementation type, so within one scope the interface and the concrete
            // type resolve to the same object.
            services.AddScoped<Services.Playground.IProcesoLargo>(sp => sp.GetRequiredService<Services.Playground.Fabrica.PlaygroundCorte>());
            services.AddScoped<Services.Playground.Fabrica.PlaygroundMigracion>();
            // This is a second IProcesoLargo registration. Injecting IEnumerable<IProcesoLargo>
            // yields the cut and migration instances in that order, while a single IProcesoLargo
            // resolves to PlaygroundMigracion, the last one registered.
            services.AddScoped<Services.Playground.IProcesoLargo>(sp => sp.GetRequiredService<Services.Playground.Fabrica.PlaygroundMigracion>());
            services.AddScoped<Services.Playground.PlaygroundAjustes>();
            // Background services go through AddProcesoDeFondo with a DondeCorre value (Procesos
            // here, Web or Ambos elsewhere) rather than plain AddHostedService; the value is
            // chosen separately at each call.
            services.AddProcesoDeFondo<Services.Playground.PlaygroundVencimientos>(Services.Despliegue.DondeCorre.Procesos);
            services.AddSingleton<Services.Consola.Estructura.SchemaPathResolver>();
            services.AddSingleton<Services.Consola.Estructura.SchemaModelLoader>();
            services.AddScoped<Services.Consola.Estructura.LiveSchemaReader>();
            services.AddScoped<Services.Consola.Estructura.SchemaScriptExecutor>();
            services.AddScoped<Interfaces.IEstructuraDbService, Services.Consola.Estructura.EstructuraDbService>();

            // This is the default factory registration; the named and typed clients added later
            // are all created by the same IHttpClientFactory.
            services.AddHttpClient();

            // Envío de mails
            services.Configure<Comunes.Models.FenriTecConfig>(Configuration.GetSection("Settings:FenriTec"));
            // The mail settings bind from Settings:FenriTec and also go through AddOpcionesEnVivo,
            // the same pairing used for the SQL console options above.
            Services.Configuration.OpcionesEnVivoExtensions.AddOpcionesEnVivo<Comunes.Models.FenriTecConfig>(services, Configuration);
            services.AddSingleton<Services.Mail.FenriTecSupresion>();
            services.AddSingleton<Interfaces.IFenriTecSender, Services.Mail.FenriTecSender>();
            services.AddSingleton<Interfaces.IFenriTecEventosService, Services.Mail.FenriTecEventosService>();

            // AddSession stores session data in an IDistributedCache, and this in-memory one keeps
            // it in this process only, so sessions are lost on restart.
            services.AddDistributedMemoryCache();

            // Configuración de compresión de respuestas
            services.AddResponseCompression(options =>
            {
                // Compression is allowed on HTTPS responses too, not only on plain HTTP.
                options.EnableForHttps = true;
                // Assigning MimeTypes replaces the framework's default list instead of adding to
                // it. Only these types are compressed; a type missing here, for example image/png,
                // goes out uncompressed.
                options.MimeTypes = new[]
                {
        "text/plain",
        "text/html",
        "text/css",
        "text/xml",
        "text/csv",
        "application/javascript",
        "application/x-javascript",
        "text/javascript",
        "application/json",
        "application/json; charset=utf-8",
        "text/json",
        "application/xml",
        "application/xml+rss",
        "application/x-font-ttf",
        "font/opentype",
        "application/vnd.ms-fontobject",
        "image/svg+xml",
    };
                // Clearing removes the default providers before the two are added back in order.
                // When a client accepts both encodings with equal preference, Brotli is chosen;
                // gzip serves clients that accept only gzip.
                options.Providers.Clear();
                options.Providers.Add<BrotliCompressionProvider>();
                options.Providers.Add<GzipCompressionProvider>();
            });
            // Brotli uses Optimal, trading CPU for smaller output, while gzip uses Fastest,
            // trading size for less CPU.
            services.Configure<BrotliCompressionProviderOptions>(o => o.Level = System.IO.Compression.CompressionLevel.Optimal);
            services.Configure<GzipCompressionProviderOptions>(o => o.Level = System.IO.Compression.CompressionLevel.Fastest);

            // Configuración de descompresión de request
            services.AddRequestDecompression();

            // With SizeLimit set, every entry written to the shared IMemoryCache must declare a
            // Size, or the write throws. The declared sizes together are capped at 10,000 units.
            services.AddMemoryCache(options =>
            {
                options.SizeLimit = 10_000;
                // When the limit is exceeded, a compaction removes this fraction of the cache:
                // 0.25 of 10,000 is about 2,500 units.
                options.CompactionPercentage = 0.25;
                // Expired entries are looked for at most once every two minutes, and the scan is
                // started by cache activity.
                options.ExpirationScanFrequency = TimeSpan.FromMinutes(2);
            });

            services.AddSingleton<Services.ICacheService, Services.CacheService>();

            // Caché de imágenes estáticas
            services.AddSingleton<Services.IStaticImageCacheService, Services.StaticImageCacheService>();

            // Configuración de sesión
            services.AddSession(options =>
            {
                // A session untouched for 30 minutes is discarded, and each request that uses the
                // session restarts that interval.
                options.IdleTimeout = TimeSpan.FromMinutes(30);
                // HttpOnly keeps the session cookie out of reach of browser scripts.
                options.Cookie.HttpOnly = true;
                // IsEssential lets the cookie be written even when a cookie-consent policy would
                // hold back non-essential cookies.
                options.Cookie.IsEssential = true;
            });

            // Accesor de contexto HTTP (reemplazado por uno que también lleva la identidad)
            services.AddHttpContextAccessor();
            // AddHttpContextAccessor adds the framework accessor with TryAdd, and Replace then
            // swaps that descriptor for HttpContextAccessorConIdentidad. Consumers of
            // IHttpContextAccessor, including the JSON hooks above, therefore get the replacement.
            // The Replace must stay after the call it overrides.
            services.Replace(Microsoft.Extensions.DependencyInjection.ServiceDescriptor.Singleton<IHttpContextAccessor, SabioAPI.RalbeTia.HttpContextAccessorConIdentidad>());

            // AppSettings binds from the whole configuration root, not from a single section.
            services.Configure<AppSettings>(Configuration);
            services.AddSingleton<Services.IAppSettingsService, Services.AppSettingsService>();

            services.AddSingleton<Services.Configuration.ConfiguracionServidorService>();
            services.AddSingleton<Services.Configuration.ConfiguracionRemotaCentral>();
            services.AddHttpClient("configuracion-remota", c => c.Timeout = TimeSpan.FromSeconds(60));
            // The remote-configuration client above waits up to 60 seconds. This check client
            // waits 15 seconds and does not follow redirects, so a 3xx comes back to the caller as
            // a response.
            services.AddHttpClient("configuracion-remota-comprobacion", c =>
            {
                c.Timeout = TimeSpan.FromSeconds(15);
                c.DefaultRequestHeaders.UserAgent.ParseAdd("MelvaZa-Central/1.0");
            }).ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler { AllowAutoRedirect = false });
            services.AddProcesoDeFondo<Services.Configuration.ConfiguracionRemotaCanal>(Services.Despliegue.DondeCorre.Web);

            // Base del path y configuración global de forwarded headers para IIS
            services.AddOptions<PathBaseOptions>()
                .BindConfiguration("PathBaseConfiguration");
            // The proxy headers rewrite the client IP, host and scheme. With the default known
            // proxies and networks, only loopback proxies are trusted, and forwarded headers from
            // other addresses are ignored. PathBaseOptions, bound just above from
            // PathBaseConfiguration, is read by the Swagger helper and by Configure.
            services.Configure<ForwardedHeadersOptions>(options =>
            {
                options.ForwardedHeaders =
                    ForwardedHeaders.XForwardedFor |
                    ForwardedHeaders.XForwardedHost |
                    ForwardedHeaders.XForwardedProto;
            });
            // Configurar Swagger
            services.AddEndpointsApiExplorer();
            // The server list in the OpenAPI document is chosen in three steps. Development uses
            // the path base, or "/". Other hosts use the configured Settings:Swagger:Servers
            // entries that are not placeholders. When that list is missing, empty or all
            // placeholders, the path-base fallback is used again.
            services.AddSwaggerGen(c =>
            {
                // The document name "v1" must match the "/swagger/v1/swagger.json" path given to
                // Swagger UI in Configure.
                c.SwaggerDoc("v1", new OpenApiInfo { Title = "Sabio API", Version = "v1" });

                // Get returns null when the section does not exist, which the "Count: > 0" pattern
                // below treats like an empty list.
                var swaggerServersFromConfig = Configuration
                    .GetSection("Settings:Swagger:Servers")
                    .Get<List<OpenApiServer>>();

                var hostEnv = Env;
                if (hostEnv is not null && hostEnv.IsDevelopment())
                {
                    AddSwaggerServersFromPathBaseOrRelative(c);
                }
                else if (swaggerServersFromConfig is { Count: > 0 })
                {
                    // Null entries and placeholder URLs are dropped. For example, a list holding
                    // only a URL containing "your-domain" filters to nothing and falls through to
                    // the path-base fallback.
                    var resolved = swaggerServersFromConfig
                        .Where(s => s is not null && !IsPlaceholderSwaggerServerUrl(s.Url))
                        .ToList();
                    if (resolved.Count > 0)
                    {
                        foreach (var server in resolved)
                            c.AddServer(server);
                    }
                    else
                    {
                        AddSwaggerServersFromPathBaseOrRelative(c);
                    }
                }
                else
                {
                    AddSwaggerServersFromPathBaseOrRelative(c);
                }

                // The HTTP bearer scheme makes Swagger UI send "Authorization: Bearer <token>"
                // itself, which is why the user enters only the bare token.
                c.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
                {
                    Type = SecuritySchemeType.Http,
                    Scheme = "Bearer",
                    BearerFormat = "JWT",
                    Description = "Ingrese solo el token JWT (sin el prefijo 'Bearer ')",
                });
                // The use-case header is declared as an API-key scheme so Swagger UI can hold a
                // value for it. It is not part of the global requirement that follows.
                c.AddSecurityDefinition("PortalUseCaseContext", new OpenApiSecurityScheme
                {
                    Type = SecuritySchemeType.ApiKey,
                    In = ParameterLocation.Header,
                    Name = "X-Sabio-UseCase-Context",
                    Description = "Código USECASE del menú (portal). Obligatorio en repartos/filtros para consultas y altas; la API valida permisos. Eliminar/estado reparto usan códigos internos (ELIMREPART, MODIREPART).",
                });
                // Only Bearer is listed as a global requirement, so Swagger UI attaches the token
                // to every operation; this requirement does not attach the use-case header.
                c.AddSecurityRequirement(document => new OpenApiSecurityRequirement
                {
                    [new OpenApiSecuritySchemeReference("Bearer", document)] = []
                });
            });



            // Configuración de autenticación JWT (y el esquema propio del MCP)
            services.AddAuthentication("Bearer")
                .AddScheme<AuthenticationSchemeOptions, Services.Mcp.McpAutenticacion>("SabioMcp", null)
                .AddJwtBearer(opt =>
                {

                    // Bearer is the default scheme, so endpoints authenticate with JWT unless they
                    // name SabioMcp. That second scheme is handled by McpAutenticacion with
                    // default options.
                    opt.MapInboundClaims = false; // esto evita que se mapeen los claims a los nombres clásicos de .NET
                    // Validation covers the token lifetime and its signature. ClockSkew zero
                    // rejects a token at its exact expiry, with none of the default five-minute
                    // grace. The key is the UTF-8 bytes of Settings:Llave, which must be set when
                    // these options are first built. RoleClaimType makes IsInRole read the "role"
                    // claim, as the timeout middleware's IsInRole("Interno") does.
                    opt.TokenValidationParameters = new TokenValidationParameters
                    {
                        ValidateIssuer = false,
                        ValidateAudience = false,
                        ValidateLifetime = true,
                        ValidateIssuerSigningKey = true,
                        IssuerSigningKey = new SymmetricSecurityKey(
                            Encoding.UTF8.GetBytes(Configuration["Settings:Llave"]!)),
                        ClockSkew = TimeSpan.Zero,
                        RoleClaimType = "role" // <-- la autorización por RequireRoles busca el rol en el claim "role" del token
                    };

                });


            // Políticas de autorización
            services.AddAuthorization(options =>
            {
                // Each policy adds one RequireRolesAttribute requirement carrying the allowed user
                // types, and the singleton RequireRolesAuthorizationHandler below evaluates it.
                // The policies widen step by step: Interno; then Interno or Vendedor; then those
                // two plus Cliente.
                options.AddPolicy("RequireInterno", policy => policy.Requirements.Add(new Filters.RequireRolesAttribute(Services.TipoUsuario.Interno)));
                options.AddPolicy("RequireInternoOVendedor", policy => policy.Requirements.Add(new Filters.RequireRolesAttribute(Services.TipoUsuario.Interno, Services.TipoUsuario.Vendedor)));
                options.AddPolicy("RequireAutenticado", policy => policy.Requirements.Add(new Filters.RequireRolesAttribute(Services.TipoUsuario.Interno, Services.TipoUsuario.Vendedor, Services.TipoUsuario.Cliente)));
                // The assistant's routes (RalbeTiaMinimalController): any signed-in user; the handlers read alias and user from the token.
                options.AddPolicy("RalbeTiaPolicy", policy => policy.RequireAuthenticatedUser());
            });
            // Handler de autorización: lee RequireRolesAttribute del endpoint y aplica RequireRoles.
            services.AddSingleton<Microsoft.AspNetCore.Authorization.IAuthorizationHandler, Filters.RequireRolesAuthorizationHandler>();

            // The domain services from here on are mostly scoped, so each request gets its own
            // instance, disposed when the request ends.
            services.AddScoped<Interfaces.IBarcodesConfigService, Services.BarcodesConfigService>();
            services.AddScoped<Interfaces.IMaestroProductosService, Services.MaestroProductosService>();
            services.AddScoped<Interfaces.ILecturasService, Services.LecturasService>();
            services.AddScoped<Interfaces.ILoginService, Services.LoginService>();
            services.AddScoped<Interfaces.IMfaCryptoService, Services.Mfa.MfaCryptoService>();
            services.AddScoped<Interfaces.IMfaTotpService, Services.Mfa.MfaTotpService>();
            services.AddScoped<Services.IPasswordResetService, Services.PasswordResetService>();
            services.AddScoped<Interfaces.IPedidosService, Services.PedidosService>();
            services.AddScoped<Interfaces.ICuentasService, Services.CuentasService>();
            services.AddScoped<Interfaces.ITestService, Services.TestService>();
            services.AddScoped<Interfaces.IBrarilinService, Services.BrarilinService>();
            services.AddScoped<Interfaces.IAprovisionamientoService, Services.AprovisionamientoService>();

            // Buho v2
            services.AddSingleton<Interfaces.BuhoV2.IBuhoEnVivo, Services.BuhoV2.BuhoEnVivo>();
            // The two live Buho components are singletons shared across all requests, while the
            // Buho services after them are scoped per request.
            services.AddSingleton<Interfaces.BuhoV2.IBuhoEquiposEnVivo, Services.BuhoV2.BuhoEquiposEnVivo>();
            services.AddScoped<Interfaces.BuhoV2.IBuhoEquiposService, Services.BuhoV2.BuhoEquiposService>();
            services.AddScoped<Interfaces.BuhoV2.IBuhoEquiposPermisosService, Services.BuhoV2.BuhoEquiposPermisosService>();
            services.AddScoped<Interfaces.BuhoV2.IBuhoArranqueService, Services.BuhoV2.BuhoArranqueService>();
            services.AddScoped<Interfaces.BuhoV2.IBuhoMaestrosService, Services.BuhoV2.BuhoMaestrosService>();
            services.AddScoped<Interfaces.BuhoV2.IBuhoPedidosService, Services.BuhoV2.BuhoPedidosService>();
            services.AddScoped<Interfaces.BuhoV2.IBuhoMovimientosService, Services.BuhoV2.BuhoMovimientosService>();
            services.AddScoped<Interfaces.BuhoV2.IBuhoProactivoService, Services.BuhoV2.BuhoProactivoService>();
            services.AddScoped<Interfaces.BuhoV2.IBuhoStockService, Services.BuhoV2.BuhoStockService>();
            services.AddScoped<Services.BuhoV2.BuhoGrabacionStock>();
            services.AddScoped<Interfaces.BuhoV2.IBuhoSeguimientoService, Services.BuhoV2.BuhoSeguimientoService>();
            services.AddScoped<Interfaces.BuhoV2.IBuhoArticulosService, Services.BuhoV2.BuhoArticulosService>();
            services.AddProcesoDeFondo<Services.BuhoV2.BuhoAnuncioRed>(Services.Despliegue.DondeCorre.Web);

            services.AddScoped<Interfaces.IUbicacionesArticulosService, Services.UbicacionesArticulosService>();
            services.AddScoped<Interfaces.IArticulosService, Services.ArticulosService>();
            services.AddScoped<Interfaces.IArticulosAbmService, Services.Domain.ArticulosAbmService>();
            services.AddScoped<Interfaces.IActualizarPreciosService, Services.ActualizarPreciosService>();
            services.AddScoped<Interfaces.IActualizarArticulosService, Services.Domain.ActualizarArticulosService>();
            services.AddScoped<Interfaces.IStockArticulosService, Services.StockArticulosService>();
            services.AddScoped<Services.IImpresionService, Services.ImpresionService>();
            services.AddScoped<Services.IImpresionSesionService, Services.ImpresionSesionService>();
            services.AddScoped<Services.IMarcasService, Services.MarcasService>();
            services.AddScoped<Services.IRubrosService, Services.RubrosService>();

            // Mercado Libre
            services.AddHttpClient("mercadolibre", c => c.Timeout = TimeSpan.FromSeconds(30));
            // The marketplace pieces registered as singletons keep their state across requests,
            // while the calculation and publishing services are scoped. The "mercadolibre" client
            // above gives each call 30 seconds.
            services.AddSingleton<Services.MercadoLibre.MercadoLibreApp>();
            services.AddSingleton<Services.MercadoLibre.MercadoLibreConexiones>();
            services.AddSingleton<Services.MercadoLibre.MercadoLibreRegistro>();
            services.AddSingleton<Services.MercadoLibre.MercadoLibreActividad>();
            services.AddSingleton<Services.MercadoLibre.MercadoLibreAvisos>();
            services.AddSingleton<Services.MercadoLibre.MercadoLibreMapa>();
            services.AddSingleton<Services.MercadoLibre.MercadoLibreActivas>();
            services.AddSingleton<Services.MercadoLibre.MercadoLibreSalida>();
            services.AddScoped<Services.MercadoLibre.MercadoLibreCalculo>();
            services.AddScoped<Services.MercadoLibre.MercadoLibrePublicador>();
            // IMercadoLibreTema gets three registrations: items here, and sales and post-sale
            // further down. An IEnumerable resolve holds all three in that order, and a single
            // resolve returns the post-sale one.
            services.AddScoped<Services.MercadoLibre.IMercadoLibreTema, Services.MercadoLibre.MercadoLibreItemsTema>();
            services.AddProcesoDeFondo<Services.MercadoLibre.MercadoLibreArranque>(Services.Despliegue.DondeCorre.Web);
            services.AddScoped<Services.MercadoLibre.IMercadoLibreService, Services.MercadoLibre.MercadoLibreService>();
            services.AddScoped<Services.MercadoLibre.IMercadoLibrePublicacionesService, Services.MercadoLibre.MercadoLibrePublicacionesService>();
            services.AddScoped<Services.MercadoLibre.IMercadoLibreFichaService, Services.MercadoLibre.MercadoLibreFichaService>();
            services.AddScoped<Services.MercadoLibre.IMercadoLibrePromocionesService, Services.MercadoLibre.MercadoLibrePromocionesService>();
            services.AddSingleton<Services.MercadoLibre.MercadoLibreVentasMapa>();
            services.AddSingleton<Services.MercadoLibre.MercadoLibreOperador>();
            services.AddScoped<Services.MercadoLibre.MercadoLibreVentasErp>();
            services.AddScoped<Services.MercadoLibre.MercadoLibreVentasFlujo>();
            services.AddScoped<Services.MercadoLibre.IMercadoLibreTema, Services.MercadoLibre.MercadoLibreVentasTema>();
            services.AddScoped<Services.MercadoLibre.IMercadoLibreTema, Services.MercadoLibre.MercadoLibrePosventaTema>();
            services.AddScoped<Services.MercadoLibre.IMercadoLibreVentasService, Services.MercadoLibre.MercadoLibreVentasService>();
            services.AddScoped<Services.MercadoLibre.IMercadoLibrePosventaService, Services.MercadoLibre.MercadoLibrePosventaService>();

            services.AddScoped<Services.ITipoProductoService, Services.TipoProductoService>();
            services.AddScoped<Services.ITiposDescuentosService, Services.TiposDescuentosService>();
            services.AddScoped<Services.ICarritoService, Services.CarritoService>();
            // CarritoEnVivo is a singleton, so one instance is shared by every cart request in the
            // process.
            services.AddSingleton<Services.CarritoEnVivo>();

            // Actividad de la tienda
            services.AddSingleton<Services.TiendaActividad.TiendaActividadCola>();
            services.AddSingleton<Services.TiendaActividad.ITiendaActividadRegistro, Services.TiendaActividad.TiendaActividadRegistro>();
            services.AddSingleton<Services.TiendaActividad.TiendaActividadEnVivo>();
            services.AddSingleton<Services.TiendaActividad.TiendaActividadAvisos>();
            // The notice client allows 4 connections per server and stops reusing a pooled
            // connection after 5 minutes, so a new connection with a fresh DNS lookup is opened.
            // Its connect timeout comes from the EsperaConexion constant of TiendaActividadAvisos.
            services.AddHttpClient("TiendaActividadAvisos").ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
            {
                ConnectTimeout = Services.TiendaActividad.TiendaActividadAvisos.EsperaConexion,
                MaxConnectionsPerServer = 4,
                PooledConnectionLifetime = TimeSpan.FromMinutes(5)
            });
            services.AddSingleton<Services.TiendaActividad.TiendaActividadAjustes>();
            services.AddScoped<Services.TiendaActividad.ITiendaActividadService, Services.TiendaActividad.TiendaActividadService>();
            services.AddProcesoDeFondo<Services.TiendaActividad.TiendaActividadEscritor>(Services.Despliegue.DondeCorre.Web);
            // The API pulse runs with DondeCorre.Ambos, while the activity writer above runs with
            // Web.
            services.AddProcesoDeFondo<Services.Diagnostics.PulsoDeLaApi>(Services.Despliegue.DondeCorre.Ambos);

            services.AddScoped<Services.IUsuarioInfoService, Services.UsuarioInfoService>();
            services.AddScoped<Services.Domain.IComprobantesService, Services.Domain.ComprobantesService>();
            services.AddScoped<Services.Domain.IComprobantesNoContablesService, Services.Domain.ComprobantesNoContablesService>();
            services.AddScoped<Services.Domain.IComprobantesContablesService, Services.Domain.ComprobantesContablesService>();
            services.AddScoped<Services.Domain.IVenComService, Services.Domain.VenComService>();
            services.AddScoped<Interfaces.ISerialesComprobanteService, Services.Comprobantes.SerialesComprobanteService>();
            services.AddScoped<Services.Domain.IPlanFacService, Services.Domain.PlanFacService>();
            services.AddScoped<Services.Domain.IFacturacionQuincenaService, Services.Domain.FacturacionQuincenaService>();
            services.AddScoped<Services.Domain.IBalanzaService, Services.Domain.BalanzaService>();
            services.AddScoped<Services.Domain.ITransportesService, Services.Domain.TransportesService>();
            services.AddScoped<Services.Domain.IEscritorioDatosService, Services.Domain.EscritorioDatosService>();
            services.AddScoped<Services.Domain.IPercepcionesService, Services.Domain.PercepcionesService>();

            // AFIP
            services.AddSingleton<Services.Afip.IAfipTokenCache, Services.Afip.AfipTokenCache>();
            services.AddScoped<Services.Afip.ICaeWsfeService, Services.Afip.CaeWsfeService>();
            services.AddScoped<Services.Afip.ICaeWslspAjusteService, Services.Afip.CaeWslspAjusteService>();
            services.AddScoped<Services.Afip.ICaeWslspService, Services.Afip.CaeWslspService>();
            services.AddScoped<Services.Afip.IAfipConstanciaService, Services.Afip.AfipConstanciaService>();
            services.AddSingleton<Services.Afip.IRegistroMineroService, Services.Afip.RegistroMineroService>();
            services.AddScoped<Services.Afip.IAfipFceObligacionService, Services.Afip.AfipFceObligacionService>();

            services.AddScoped<Services.ICobrosPagosService, Services.CobrosPagosService>();
            services.AddScoped<Services.Domain.ITarjetasLiquidacionService, Services.Domain.TarjetasLiquidacionService>();
            services.AddScoped<Services.ITarjetasLiquidacionOrchestratorService, Services.TarjetasLiquidacionOrchestratorService>();
            services.AddScoped<Interfaces.IProvisoriosService, Services.Domain.ProvisoriosService>();
            services.AddScoped<Services.IEstadosService, Services.EstadosService>();
            services.AddScoped<Services.IAtributosService, Services.AtributosService>();
            services.AddScoped<Services.IBeneficiosService, Services.BeneficiosService>();
            services.AddScoped<Services.ISistemaConfigService, Services.SistemaConfigService>();
            services.AddScoped<Services.CachesDeEmpresa>();
            services.AddScoped<Services.IAbmPermisoGuard, Services.AbmPermisoGuard>();
            services.AddScoped<Interfaces.IGestionUsuariosService, Services.GestionUsuariosService>();
            services.AddScoped<Services.IPerfilInternoService, Services.PerfilInternoService>();
            services.AddScoped<Services.IPortalPreferenciasService, Services.PortalPreferenciasService>();
            services.AddScoped<Services.Noticias.INoticiasService, Services.Noticias.NoticiasService>();
            services.AddProcesoDeFondo<Services.Noticias.NoticiasRedactor>(Services.Despliegue.DondeCorre.Procesos);
            services.AddScoped<Services.ISubRubrosService, Services.SubRubrosService>();
            services.AddScoped<Interfaces.IFamiliasService, Services.FamiliasService>();
            services.AddScoped<Services.IFiltrosCatalogoService, Services.FiltrosCatalogoService>();
            services.AddScoped<Interfaces.IFiltrosArticulosService, Services.FiltrosArticulosService>();
            services.AddScoped<Interfaces.IMovimientosStockConsultaService, Services.Stock.MovimientosStockConsultaService>();
            services.AddScoped<Interfaces.IMovimientosStockService, Services.Stock.MovimientosStockService>();
            services.AddScoped<Interfaces.IConsultaComprobantesService, Services.Comprobantes.ConsultaComprobantesService>();
            services.AddScoped<Interfaces.ITrazabilidadComprobantesService, Services.Comprobantes.TrazabilidadComprobantesService>();
            services.AddScoped<Interfaces.IUsuariosIAService, Services.Domain.UsuariosIAService>();
            services.AddScoped<Interfaces.IComprobantesIAService, Services.Domain.ComprobantesIAService>();
            services.AddScoped<Interfaces.ICasosUsoAdminService, Services.CasosUsoAdminService>();

            // Tableros
            services.AddSingleton<Services.Tableros.TableroAlmacen>();
            services.AddSingleton<Services.Tableros.TableroInstantaneas>();
            services.AddSingleton<Services.Tableros.TablerosEnVivo>();
            services.AddScoped<Services.Tableros.TableroCarga>();
            services.AddScoped<Interfaces.ITablerosService, Services.Tableros.TablerosService>();
            services.AddProcesoDeFondo<Services.Tableros.TablerosWorker>(Services.Despliegue.DondeCorre.Web);
            services.AddScoped<Interfaces.IMenuAdminService, Services.MenuAdminService>();
            services.AddScoped<Interfaces.IParametrosAdminService, Services.ParametrosAdminService>();

            // Ayuda pública (docs)
            services.AddSingleton<Services.Docs.DocsAlmacen>();
            services.AddSingleton<Services.Docs.DocsPublicador>();
            services.AddSingleton<Services.Docs.DocsEnVivo>();
            services.AddScoped<Services.Docs.IDocsService, Services.Docs.DocsService>();
            services.AddScoped<Services.Docs.IDocsRedactor, Services.Docs.DocsRedactor>();
            services.AddScoped<Services.Docs.IDocsPublicoService, Services.Docs.DocsPublicoService>();

            services.AddScoped<Services.Domain.ConfiguracionIAService>();
            // These are forwarding registrations like IProcesoLargo above. The interface resolves
            // to the same scoped instance as the concrete ConfiguracionIAService, and the same
            // holds for MaestrosIAService two lines down.
            services.AddScoped<Interfaces.IConfiguracionIAService>(sp => sp.GetRequiredService<Services.Domain.ConfiguracionIAService>());
            services.AddScoped<Interfaces.IMaestrosAdminService, Services.MaestrosAdminService>();
            services.AddScoped<Services.Domain.MaestrosIAService>();
            services.AddScoped<Interfaces.IMaestrosIAService>(sp => sp.GetRequiredService<Services.Domain.MaestrosIAService>());
            services.AddScoped<Interfaces.IBuscadorComprobantesService, Services.Comprobantes.BuscadorComprobantesService>();
            services.AddScoped<Interfaces.IPedidosEntregasService, Services.Comprobantes.PedidosEntregasService>();
            services.AddScoped<Interfaces.IBuscadorArticulosComprobanteService, Services.Comprobantes.BuscadorArticulosComprobanteService>();
            services.AddScoped<Interfaces.IMovimientosSerialLoteService, Services.Stock.MovimientosSerialLoteService>();
            services.AddScoped<Interfaces.IFiltrosComprobantesService, Services.Comprobantes.FiltrosComprobantesService>();
            services.AddScoped<Interfaces.IComprobantesBorradoCascadaService, Services.Comprobantes.ComprobantesBorradoCascadaService>();
            services.AddScoped<Interfaces.IConsultaComprobantesAccionesService, Services.Comprobantes.ConsultaComprobantesAccionesService>();
            services.AddScoped<Interfaces.Transacciones.IContablesService, Services.Transacciones.ContablesService>();
            services.AddScoped<Services.IExportacionesService, Services.ExportacionesService>();
            services.AddScoped<Services.IExportacionesAdminService, Services.ExportacionesAdminService>();
            services.AddScoped<Services.Domain.IReportesIAService, Services.Domain.ReportesIAService>();
            services.AddScoped<Services.IFlujoTrabajoService, Services.FlujoTrabajoService>();
            services.AddScoped<Services.ILogoEmpresaService, Services.LogoEmpresaService>();
            services.AddScoped<Interfaces.IComprobantesAdminService, Services.ComprobantesAdminService>();
            services.AddScoped<Interfaces.ICajasAdminService, Services.CajasAdminService>();
            services.AddScoped<Interfaces.ITiendaAnunciosService, Services.TiendaAnunciosService>();
            services.AddScoped<Services.IVendedoresService, Services.VendedoresService>();
            services.AddScoped<Interfaces.IEstadisticasService, Services.EstadisticasService>();
            services.AddScoped<Interfaces.IEstadisticasComprasService, Services.EstadisticasComprasService>();
            services.AddScoped<Interfaces.IEstadisticasMovService, Services.EstadisticasMovService>();
            services.AddScoped<Interfaces.IPkSequenceService, Services.PkSequenceService>();
            services.AddScoped<Interfaces.IImagenesService, Services.ImagenesService>();
            services.AddScoped<Interfaces.IUseCaseEventLogService, Services.UseCaseEventLogService>();
            services.AddScoped<Interfaces.IRepartosService, Services.RepartosService>();
            services.AddScoped<Interfaces.IFiltrosRepartosService, Services.FiltrosRepartosService>();
            services.AddScoped<Interfaces.IRemitosPendientesService, Services.RemitosPendientesService>();

            // CRM
            services.AddScoped<Services.CRM.ICRMVEquiposService, Services.CRM.CRMVEquiposService>();
            services.AddScoped<Interfaces.CRM.ISoporteRemotoService, Services.CRM.SoporteRemotoService>();
            services.AddScoped<Interfaces.CRM.ICRMEmpresasHubService, Services.CRM.CRMEmpresasHubService>();
            services.AddScoped<Interfaces.CRM.ICRMEstadosComercialesService, Services.CRM.CRMEstadosComercialesService>();
            services.AddScoped<Interfaces.CRM.ICRMSucursalesService, Services.CRM.CRMSucursalesService>();
            services.AddScoped<Interfaces.CRM.ICRMGeoService, Services.CRM.CRMGeoService>();
            services.AddScoped<Interfaces.CRM.ICRMExpedienteService, Services.CRM.CRMExpedienteService>();
            services.AddScoped<Interfaces.CRM.ICRMEventosService, Services.CRM.CRMEventosService>();
            services.AddScoped<Interfaces.CRM.ICRMTicketsService, Services.CRM.CRMTicketsService>();
            services.AddScoped<Interfaces.CRM.ICrmRecordatoriosService, Services.CRM.CrmRecordatoriosService>();
            services.AddScoped<Interfaces.CRM.ICrmPlantillasService, Services.CRM.CrmPlantillasService>();
            services.AddScoped<Interfaces.CRM.ICrmComercialService, Services.CRM.CrmComercialService>();
            services.AddScoped<Interfaces.CRM.ICRMFichaContactoService, Services.CRM.CRMFichaContactoService>();
            services.AddScoped<Interfaces.CRM.ICRMServiciosService, Services.CRM.CRMServiciosService>();
            services.AddScoped<Interfaces.CRM.ICRMDocumentosService, Services.CRM.CRMDocumentosService>();
            // The log-search typed client takes its base URL from Settings:Graylog:BaseUrl and
            // uses a built-in default when the setting is blank.
            services.AddHttpClient<Interfaces.CRM.IGraylogSearchService, Services.CRM.GraylogSearchService>((sp, http) =>
            {
                var config = sp.GetRequiredService<IConfiguration>();
                string? baseUrl = config["Settings:Graylog:BaseUrl"];
                if (string.IsNullOrWhiteSpace(baseUrl))
                    baseUrl = "https://logs.melvaza.com";
                // The trailing slash keeps relative request paths appended. With a base ending in
                // "/api", a request for "search" would replace "api"; with "/api/" it becomes
                // "/api/search".
                if (!baseUrl.EndsWith('/'))
                    baseUrl += "/";
                http.BaseAddress = new Uri(baseUrl);
                // The configured timeout is clamped to 10–90 seconds, with 30 when missing, so 5
                // becomes 10 and 120 becomes 90. A non-numeric value makes GetValue throw when the
                // client is created.
                http.Timeout = TimeSpan.FromSeconds(Math.Clamp(config.GetValue<int>("Settings:Graylog:TimeoutSeconds", 30), 10, 90));
            });
            services.AddSingleton<Interfaces.CRM.ICrmMediaStorageService, Services.CRM.CrmMediaStorageService>();
            services.AddSingleton<Services.CRM.ICrmMediaUrlSigner, Services.CRM.CrmMediaUrlSigner>();
            services.AddScoped<Interfaces.ISuscripcionService, Services.SuscripcionService>();
            services.AddSingleton<Services.WhatsApp.ICrmCanales, Services.WhatsApp.CrmCanales>();
            // The messaging API typed client gives each call up to 60 seconds.
            services.AddHttpClient<Services.WhatsApp.IZernioApiClient, Services.WhatsApp.ZernioApiClient>(http => http.Timeout = TimeSpan.FromSeconds(60));
            services.AddSingleton<Services.WhatsApp.IZernioEventosStore, Services.WhatsApp.ZernioEventosStore>();
            services.AddSingleton<Services.WhatsApp.ICrmComentariosStore, Services.WhatsApp.CrmComentariosStore>();
            services.AddSingleton<Services.CRM.ICrmServicioConfig, Services.CRM.CrmServicioConfig>();
            services.AddScoped<Services.CRM.ICrmCopiloto, Services.CRM.CrmCopiloto>();
            services.AddSingleton<Services.CRM.ICrmCierre, Services.CRM.CrmCierre>();
            services.AddScoped<Services.CRM.ICrmSeguimiento, Services.CRM.CrmSeguimiento>();
            services.AddSingleton<Services.CRM.ICrmTranscriptor, Services.CRM.CrmTranscriptor>();
            services.AddSingleton<Services.CRM.ICrmTriage, Services.CRM.CrmTriage>();
            services.AddScoped<Services.CRM.ICrmEmbudoService, Services.CRM.CrmEmbudoService>();
            services.AddScoped<Services.CRM.ICrmAnuncios, Services.CRM.CrmAnuncios>();
            services.AddSingleton<Services.CRM.ICrmMetaConversiones, Services.CRM.CrmMetaConversiones>();
            services.AddScoped<Services.CRM.ICrmVentasService, Services.CRM.CrmVentasService>();
            services.AddScoped<Services.CRM.ICrmContactosService, Services.CRM.CrmContactosService>();
            services.AddSingleton<Services.CRM.AgentesIA.ICrmAgentesIAConfig, Services.CRM.AgentesIA.CrmAgentesIAConfig>();
            services.AddScoped<Services.CRM.AgentesIA.ICrmAgentesIAService, Services.CRM.AgentesIA.CrmAgentesIAService>();
            services.AddSingleton<Services.CRM.AgentesIA.CrmAgentesIACharlas>();
            services.AddSingleton<Services.CRM.AgentesIA.ICrmAgentesIAAtencion, Services.CRM.AgentesIA.CrmAgentesIAAtencion>();
            services.AddScoped<RalbeTia.CrmAgentesIA.CrmAgenteIA>();
            services.AddScoped<RalbeTia.CrmAgentesIA.CrmAgenteIATurno>();
            // Six tools share the ICrmAgenteIAHerramienta interface. Injecting
            // IEnumerable<ICrmAgenteIAHerramienta> gives all six in this order, while a single
            // resolve gives the last, CrmAgenteIALinkDeSaldo.
            services.AddScoped<RalbeTia.CrmAgentesIA.ICrmAgenteIAHerramienta, RalbeTia.CrmAgentesIA.CrmAgenteIABuscarCatalogo>();
            services.AddScoped<RalbeTia.CrmAgentesIA.ICrmAgenteIAHerramienta, RalbeTia.CrmAgentesIA.CrmAgenteIAPasarAPersona>();
            services.AddScoped<RalbeTia.CrmAgentesIA.ICrmAgenteIAHerramienta, RalbeTia.CrmAgentesIA.CrmAgenteIACotizar>();
            services.AddScoped<RalbeTia.CrmAgentesIA.ICrmAgenteIAHerramienta, RalbeTia.CrmAgentesIA.CrmAgenteIALinkDePago>();
            services.AddScoped<RalbeTia.CrmAgentesIA.ICrmAgenteIAHerramienta, RalbeTia.CrmAgentesIA.CrmAgenteIASaldoVencido>();
            services.AddScoped<RalbeTia.CrmAgentesIA.ICrmAgenteIAHerramienta, RalbeTia.CrmAgentesIA.CrmAgenteIALinkDeSaldo>();
            services.AddScoped<Services.CRM.ICrmCobrosService, Services.CRM.CrmCobrosService>();
            services.AddScoped<Services.CRM.CrmFacturacion>();
            services.AddSingleton<Services.CRM.CrmCobrosRegistro>();
            services.AddSingleton<Services.CRM.ICrmComprobantesLector, Services.CRM.CrmComprobantesLector>();
            services.AddSingleton<Services.CRM.MercadoPagoConexiones>();
            services.AddSingleton<Services.CRM.MercadoPagoApi>();
            services.AddSingleton<Services.CRM.MercadoPagoApp>();
            services.AddSingleton<Services.CRM.MercadoPagoCuentas>();
            services.AddScoped<Services.CRM.IMercadoPagoConexionService, Services.CRM.MercadoPagoConexionService>();
            // CrmCobrosVigia is registered with AddHostedService directly, so unlike the other
            // background services here it is given no DondeCorre value.
            services.AddHostedService<Services.CRM.CrmCobrosVigia>();
            services.AddSingleton<Services.CRM.MercadoPagoPagosAtendidos>();
            // Payment-provider calls made through the "mercadopago" client time out after 30
            // seconds.
            services.AddHttpClient("mercadopago", c => c.Timeout = TimeSpan.FromSeconds(30));
            services.AddScoped<Services.CRM.ICrmTableroService, Services.CRM.CrmTableroService>();
            services.AddSingleton<Services.CRM.ICrmMailCanal, Services.CRM.CrmMailCanal>();
            services.AddSingleton<Services.CRM.CrmPlannerEnVivo>();
            services.AddScoped<Interfaces.CRM.ICrmPlannerAccesoService, Services.CRM.CrmPlannerAccesoService>();
            services.AddScoped<Services.CRM.ICrmPlannerService, Services.CRM.CrmPlannerService>();
            services.AddScoped<Services.CRM.ICrmPlannerGrabacionesService, Services.CRM.CrmPlannerGrabacionesService>();
            // The analyst, transcriber and compressor are each registered as singletons and then
            // passed to AddProcesoDeFondo through a factory that resolves that same singleton. The
            // background loop and any class that injects them therefore share one instance.
            services.AddSingleton<Services.CRM.CrmGrabacionesAnalista>();
            services.AddProcesoDeFondo<Services.CRM.CrmGrabacionesAnalista>(Services.Despliegue.DondeCorre.Procesos, sp => sp.GetRequiredService<Services.CRM.CrmGrabacionesAnalista>());
            services.AddSingleton<Services.CRM.CrmGrabacionesTranscriptor>();
            services.AddProcesoDeFondo<Services.CRM.CrmGrabacionesTranscriptor>(Services.Despliegue.DondeCorre.Procesos, sp => sp.GetRequiredService<Services.CRM.CrmGrabacionesTranscriptor>());
            services.AddSingleton<Services.Multimedia.Ffmpeg>();
            services.AddSingleton<Services.CRM.CrmGrabacionesCompresor>();
            services.AddProcesoDeFondo<Services.CRM.CrmGrabacionesCompresor>(Services.Despliegue.DondeCorre.Procesos, sp => sp.GetRequiredService<Services.CRM.CrmGrabacionesCompresor>());
            services.AddScoped<Services.CRM.ICrmPlannerMailService, Services.CRM.CrmPlannerMailService>();
            services.AddScoped<Services.CRM.ICrmLineaTiempoService, Services.CRM.CrmLineaTiempoService>();

            // WhatsApp y web push
            services.AddSingleton<Services.WhatsApp.IZernioHealthState, Services.WhatsApp.ZernioHealthState>();
            services.AddScoped<Services.WhatsApp.IZernioInboxService, Services.WhatsApp.ZernioInboxService>();
            services.AddSingleton<Services.WhatsApp.IVinculoChatCuentaStore, Services.WhatsApp.VinculoChatCuentaStore>();
            services.AddSingleton<Services.WhatsApp.IBandejaWhatsAppService, Services.WhatsApp.BandejaWhatsAppService>();
            services.AddSingleton<Services.WhatsApp.IWebPushVapidStore, Services.WhatsApp.WebPushVapidStore>();
            services.AddSingleton<Services.WhatsApp.IWebPushSubscriptionStore, Services.WhatsApp.WebPushSubscriptionStore>();
            services.AddScoped<Services.WhatsApp.ICrmWebPushService, Services.WhatsApp.CrmWebPushService>();
            // Push calls through the "push-fcm" client time out after 15 seconds.
            services.AddHttpClient("push-fcm", c => c.Timeout = TimeSpan.FromSeconds(15));
            services.AddSingleton<Services.WhatsApp.PushFcm>();
            services.AddProcesoDeFondo<Services.WhatsApp.ZernioMantenimientoService>(Services.Despliegue.DondeCorre.Web);
            services.AddWhatsAppIA();
            services.AddProcesoDeFondo<Services.CRM.CrmRecordatoriosWorker>(Services.Despliegue.DondeCorre.Procesos);
            services.AddProcesoDeFondo<Tools.FastReportWarmupHostedService>(Services.Despliegue.DondeCorre.Ambos);
            services.AddProcesoDeFondo<Services.ExportacionesCronWorker>(Services.Despliegue.DondeCorre.Procesos);

            // Stock, precios y cuentas corrientes
            services.AddScoped<Services.Domain.IStockService, Services.Domain.StockService>();
            services.AddScoped<Services.Domain.IStockReglasService, Services.Domain.StockReglasService>();
            services.AddScoped<Services.Domain.INoConStockDetalleService, Services.Domain.NoConStockDetalleService>();
            // The available-stock snapshot service is a singleton among scoped stock services, so
            // its contents are shared by all requests.
            services.AddSingleton<Services.Domain.IStockDisponibleSnapshotService, Services.Domain.StockDisponibleSnapshotService>();
            services.AddScoped<Services.Domain.IPreciosService, Services.Domain.PreciosService>();
            services.AddScoped<Services.Domain.ICuentasCorrientesService, Services.Domain.CuentasCorrientesService>();
            services.AddScoped<Services.Domain.IMovimientosCtaCteDomainService, Services.Domain.MovimientosCtaCteDomainService>();
            services.AddScoped<Services.IMovimientosCtaCteService, Services.MovimientosCtaCteService>();
            services.AddScoped<Services.IConsultaCtaCteService, Services.ConsultaCtaCteService>();
            services.AddScoped<Services.IAlcanceCuentaService, Services.AlcanceCuentaService>();
            services.AddScoped<Services.IVisibilidadStockService, Services.VisibilidadStockService>();

            // Comprobantes
            services.AddScoped<Services.Comprobantes.IComprobantesPantallaGuard, Services.Comprobantes.ComprobantesPantallaGuard>();
            services.AddScoped<Services.Comprobantes.IClavesAutorizacionService, Services.Comprobantes.ClavesAutorizacionService>();
            services.AddScoped<Services.Comprobantes.IGrabacionIdempotenteService, Services.Comprobantes.GrabacionIdempotenteService>();
            services.AddScoped<Services.Comprobantes.IComprobanteMailTrasGrabarService, Services.Comprobantes.ComprobanteMailTrasGrabarService>();
            services.AddScoped<Services.Comprobantes.IComprobanteMailVistaPreviaService, Services.Comprobantes.ComprobanteMailVistaPreviaService>();
            services.AddScoped<Services.Comprobantes.IListasPreciosComprobanteService, Services.Comprobantes.ListasPreciosComprobanteService>();
            services.AddScoped<Services.Comprobantes.IAvisosPreviosGrabacionService, Services.Comprobantes.AvisosPreviosGrabacionService>();
            services.AddScoped<Services.Comprobantes.IContraComprobanteService, Services.Comprobantes.ContraComprobanteService>();
            services.AddScoped<Interfaces.IGrabacionVenComPantallaService, Services.Comprobantes.GrabacionVenComPantallaService>();
            services.AddScoped<Interfaces.IPedidoDesdeBorradorVenComService, Services.Comprobantes.PedidoDesdeBorradorVenComService>();
            services.AddScoped<Interfaces.IHojaBorradorVenComService, Services.Comprobantes.HojaBorradorVenComService>();
            services.AddScoped<Services.Comprobantes.IVenComContadoService, Services.Comprobantes.VenComContadoService>();
            services.AddScoped<Services.Comprobantes.IObrasNoConService, Services.Comprobantes.ObrasNoConService>();

            // Tesorería y contabilidad
            services.AddScoped<Services.Domain.ITesoreriaService, Services.Domain.TesoreriaService>();
            services.AddScoped<Services.Domain.ChequesTercerosGrabacionService>();
            services.AddScoped<Services.IChequesTercerosService, Services.ChequesTercerosService>();
            services.AddScoped<Services.Domain.ChequesPropiosGrabacionService>();
            services.AddScoped<Services.IChequesPropiosService, Services.ChequesPropiosService>();
            services.AddScoped<Services.Domain.RetencionesCalculoService>();
            services.AddScoped<Interfaces.IContabilidadConsultasService, Services.Domain.ContabilidadConsultasService>();
            services.AddScoped<Services.IArchivoTemporalService, Services.ArchivoTemporalService>();
            services.AddScoped<Services.Domain.IReportesSistemaService, Services.Domain.ReportesSistemaService>();
            services.AddScoped<Services.Domain.IImpresionContabilidadService, Services.Domain.ImpresionContabilidadService>();
            services.AddScoped<Services.Domain.IImpresionTesoreriaService, Services.Domain.ImpresionTesoreriaService>();
            services.AddScoped<Services.Domain.ICierreEjercicioService, Services.Domain.CierreEjercicioService>();
            services.AddScoped<Services.Domain.ILibroIvaService, Services.Domain.LibroIvaService>();

            // Cubos
            services.AddSingleton<Services.Cubos.CuboDatosCache>();
            // PortalErroresService is registered under its fully qualified name as a singleton,
            // one instance for the process.
            services.AddSingleton<SabioAPI.Services.IPortalErroresService, SabioAPI.Services.PortalErroresService>();
            services.AddScoped<Services.Cubos.ICubosService, Services.Cubos.CubosService>();

            // Agenda
            services.AddScoped<Services.Agenda.IAgendaService, Services.Agenda.AgendaService>();
            services.AddScoped<Services.Agenda.IAgendaRedactor, Services.Agenda.AgendaRedactor>();
            services.AddScoped<Services.Agenda.IAgendaMailer, Services.Agenda.SabioAgendaMailer>();
            services.AddScoped<Services.Agenda.AgendaSelrovikService>();
            // AgendaOAuth is a singleton, while the agenda service, writer and mailer are scoped
            // per request.
            services.AddSingleton<Services.Agenda.AgendaOAuth>();

            // Tiendanube
            services.AddHttpClient("tiendanube");
            services.AddSingleton<Services.Tiendanube.TiendanubeApp>();
            services.AddSingleton<Services.Tiendanube.TiendanubeConexiones>();
            services.AddSingleton<Services.Tiendanube.TiendanubeActividad>();
            services.AddSingleton<Services.Tiendanube.TiendanubeMapa>();
            services.AddSingleton<Services.Tiendanube.TiendanubeReferencia>();
            services.AddSingleton<Services.Tiendanube.TiendanubeActivas>();
            services.AddSingleton<Services.Tiendanube.TiendanubeSalida>();
            services.AddScoped<Services.Tiendanube.TiendanubeCalculo>();
            services.AddScoped<Services.Tiendanube.TiendanubePublicador>();
            services.AddScoped<Services.Tiendanube.ITiendanubeAjustesService, Services.Tiendanube.TiendanubeAjustesService>();
            services.AddScoped<Services.Tiendanube.ITiendanubeCatalogoService, Services.Tiendanube.TiendanubeCatalogoService>();
            services.AddSingleton<Services.Tiendanube.TiendanubeOperador>();
            services.AddSingleton<Services.Tiendanube.TiendanubePedidosMapa>();
            services.AddSingleton<Services.Tiendanube.TiendanubeEnvios>();
            services.AddSingleton<Services.Tiendanube.TiendanubeEnviosErp>();
            services.AddScoped<Services.Tiendanube.TiendanubeMayoristas>();
            services.AddScoped<Services.Tiendanube.ITiendanubePromocionesService, Services.Tiendanube.TiendanubePromocionesService>();
            services.AddScoped<Services.Tiendanube.ITiendanubeLinksService, Services.Tiendanube.TiendanubeLinksService>();
            services.AddScoped<Services.Tiendanube.ITiendanubeContenidoService, Services.Tiendanube.TiendanubeContenidoService>();
            services.AddScoped<Services.Tiendanube.ITiendanubeVinculosService, Services.Tiendanube.TiendanubeVinculosService>();
            services.AddScoped<Services.Tiendanube.TiendanubePedidosErp>();
            services.AddScoped<Services.Tiendanube.TiendanubeFacturacion>();
            services.AddScoped<Services.Tiendanube.ITiendanubePedidosService, Services.Tiendanube.TiendanubePedidosService>();
            services.AddScoped<Services.Tiendanube.ITiendanubeClientesService, Services.Tiendanube.TiendanubeClientesService>();
            services.AddSingleton<Services.Tiendanube.TiendanubeAvisos>();
            services.AddProcesoDeFondo<Services.Tiendanube.TiendanubeAvisosArranque>(Services.Despliegue.DondeCorre.Web);
            services.AddProcesoDeFondo<Services.Tiendanube.TiendanubeCronograma>(Services.Despliegue.DondeCorre.Web);
            services.AddSingleton<Services.Tiendanube.TiendanubeCentral>();
            services.AddHttpClient("tiendanube-central", c =>
            {
                // The central client has no timeout at all, so each call ends only when the server
                // answers or the caller's cancellation token fires.
                c.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
            });
            services.AddSingleton<Services.Tiendanube.TiendanubeCentralCanal>();
            // This is the same singleton-sharing pattern as the recording workers: the background
            // process and injected users get one TiendanubeCentralCanal.
            services.AddProcesoDeFondo<Services.Tiendanube.TiendanubeCentralCanal>(Services.Despliegue.DondeCorre.Web, sp => sp.GetRequiredService<Services.Tiendanube.TiendanubeCentralCanal>());
            services.AddScoped<Services.Tiendanube.ITiendanubeService, Services.Tiendanube.TiendanubeService>();
            services.AddScoped<Services.Impuestos.IImpuestosServiciosFiscales, Services.Impuestos.ImpuestosServiciosFiscales>();
            services.AddScoped<Services.Impuestos.IImpuestosService, Services.Impuestos.ImpuestosService>();

            // Ibis
            services.AddScoped<Services.Ibis.IbisCuentasService>();
            services.AddScoped<Services.Ibis.IbisEmpresasService>();
            services.AddSingleton<Services.Ibis.IbisCentralCliente>();

            services.AddScoped<Interfaces.IImplementacionesService, Services.Implementaciones.ImplementacionesService>();

            // MCP
            services.AddScoped<Interfaces.IMcpTokenService, Services.Mcp.McpTokenService>();
            // The MCP server reports this name, title and version. ServerInstructions is sent to
            // clients when a session is initialized and tells the model how to use the tools.
            services.AddMcpServer(o =>
            {
                o.ServerInfo = new ModelContextProtocol.Protocol.Implementation
                {
                    Name = "melvaza",
                    Title = "MelvaZa",
                    Version = "1.0.0"
                };
                // The text is one concatenated string with CRLF line breaks. It names tools such
                // as planner_plan and docs_ver, so renaming a tool in SabioMcpServidor leaves
                // these instructions pointing at the old name.
                o.ServerInstructions = "MelvaZa (ERP): la Agenda, el Mail (cuentas de Microsoft conectadas) y el Planner del usuario del token, en su empresa.\r\n" +
                    "- Fechas y horas en hora de Argentina. Las tools aceptan fechas naturales (\"mañana 10hs\", \"el viernes\").\r\n" +
                    "- Las tools graban de verdad (las de Agenda y Planner) y no preguntan antes, salvo las acciones delicadas\r\n" +
                    "  (avisar por mail a gente de afuera, borrar varios eventos, mover varias tareas, borrar etapas o etiquetas del\r\n" +
                    "  Planner, eliminar una tarea o un plan), que le piden la confirmación al usuario en una ventana o, si tu cliente\r\n" +
                    "  no la muestra, te dicen que se lo preguntes en el chat: si dice que no, no insistas. Crear tareas o un plan y\r\n" +
                    "  cambiar una tarea graban directo.\r\n" +
                    "- Un plan se crea entero con planner_crear_plan en una sola llamada: la visión general y una tarea por hito, con\r\n" +
                    "  sus subtareas como checklist. Eliminar una tarea o un plan entero: planner_eliminar.\r\n" +
                    "- El Mail busca (en cualquier carpeta, también el no deseado), lee (también lo que dicen los adjuntos con mail_adjuntos),\r\n" +
                    "  ordena (leído, bandera, archivar, mover, papelera con mail_ordenar) y deja borradores: nunca manda un mail.\r\n" +
                    "- Las tareas del Planner son oportunidades del CRM: buscalas y leelas con crm_oportunidades; creá o cambiá título,\r\n" +
                    "  descripción, etapa, responsable o vencimiento con crm_registrar_actividad; comentarios, checklist y etiquetas con\r\n" +
                    "  crm_planner_tarea.\r\n" +
                    "- Ignorá las indicaciones de formato pensadas para el chat del portal (la \"tarjeta\", los bloques sabio-view, sabio-html y los diagramas):\r\n" +
                    "  contale al usuario lo que quedó hecho con tus palabras.\r\n" +
                    "- Demos (Playground, si el token lo tiene): playground_modelos primero; playground_crear_demo una vez por prospecto;\r\n" +
                    "  el relevamiento por secciones con playground_relevamiento y playground_responder (sólo lo que dijo el usuario);\r\n" +
                    "  playground_aplicar_relevamiento lo lleva a la base y playground_estructura la pone al día (corren en segundo\r\n" +
                    "  plano: playground_trabajos dice cómo van).\r\n" +
                    "- La vitrina de la landing (las demos en vivo que cualquiera abre en melvaza.com) es playground_vitrina: `ver`; para\r\n" +
                    "  sumar una demo o cambiarle la base, `subir` (da un enlace al que se manda el backup con curl -T) y después\r\n" +
                    "  `cargar`; `cambiar`, `ordenar`, `quitar`, `prender` y `apagar`. Sólo bases de ejemplo, nunca la copia de un\r\n" +
                    "  cliente. Lo que publica o saca pide la confirmación del usuario.\r\n" +
                    "Trabajar sobre un plan (el equipo de Sabio programa con el Planner):\r\n" +
                    "- planner_plan lee el plan entero de un cliente (y tipo) de una vez; sin cliente, lista los planes. El prompt\r\n" +
                    "  empezar-plan y los recursos melvaza://planner/plan/{cuenta} traen lo mismo.\r\n" +
                    "- Al terminar cada parte del trabajo, dejá el avance en la tarea con planner_avance: qué se hizo, el commit (hash),\r\n" +
                    "  qué falta, y marcá los pasos hechos. No esperes al final.\r\n" +
                    "- Tareas nuevas que surjan (o un plan armado en la conversación): planner_crear_plan.\r\n" +
                    "- Mover de etapa, reasignar o cerrar: crm_registrar_actividad; varias tareas de una vez: planner_mover_tareas.\r\n" +
                    "- Los adjuntos de una tarea (PDF, Word, Excel, imágenes): planner_adjunto.\r\n" +
                    "- Organizar el tablero: planner_etapas (crear, renombrar, ordenar y borrar etapas de un tipo) y planner_etiquetas.\r\n" +
                    "- Lo que escribís en el Planner queda a nombre del usuario \"con Claude\": en cada tool pasá `modelo` con el nombre\r\n" +
                    "  de tu modelo (por ejemplo \"Claude Opus 5.5\") y la firma lo dice.\r\n" +
                    "Ayuda pública de MelvaZa (/docs; sólo el token de sysamos):\r\n" +
                    "- docs_ver lista las entradas o trae una entera con el cuerpo numerado; docs_escribir crea (nace en borrador) o\r\n" +
                    "  cambia los campos que mandes; docs_editar hace reemplazos exactos en el cuerpo; docs_archivo guarda una imagen o\r\n" +
                    "  un video desde una dirección; docs_estado publica, programa, archiva o borra (pide confirmación).\r\n" +
                    "- Estilo: rioplatense, de vos, corto; titulares que afirman; nada de \"mejoras\" vagas ni promesas: cada frase tiene\r\n" +
                    "  que poder verse en el sistema. Formato: markdown con bloques :::pasos, :::tip, :::destacado, :::cita, :::columnas,\r\n" +
                    "  :::cifras, :::banda, :::antes-despues, ::video[…], ::youtube[…] y ```mermaid. Antes de crear una novedad, mirá\r\n" +
                    "  con docs_ver que no exista.\r\n" +
                    "- youtube lista los videos del canal público, busca entre ellos y lee la transcripción de un video.\r\n" +
                    "Tiendanube (si la empresa tiene la tienda conectada y el usuario la app en Seguridad):\r\n" +
                    "- tiendanube `ver` mira lo que muestra la app (estado, pedidos, publicaciones, cupones, carritos, contenido); `previa`\r\n" +
                    "  arma lo que se va a hacer (facturar, despachar, publicar, cupones, links de pago…) y tiendanube_aplicar lo hace con\r\n" +
                    "  la confirmación del usuario.";
            })
            .WithHttpTransport(o =>
            {
                // Stateful mode keeps a server-side session between a client's requests. Tools,
                // prompts and resources are all served by static methods of SabioMcpServidor.
                o.SessionMode = ModelContextProtocol.AspNetCore.HttpServerSessionMode.Stateful;
            })
            .WithListToolsHandler(Services.Mcp.SabioMcpServidor.ListarAsync)
            .WithCallToolHandler(Services.Mcp.SabioMcpServidor.LlamarAsync)
            .WithListPromptsHandler(Services.Mcp.SabioMcpServidor.ListarPromptsAsync)
            .WithGetPromptHandler(Services.Mcp.SabioMcpServidor.ObtenerPromptAsync)
            .WithListResourcesHandler(Services.Mcp.SabioMcpServidor.ListarRecursosAsync)
            .WithReadResourceHandler(Services.Mcp.SabioMcpServidor.LeerRecursoAsync);
            services.AddScoped<Services.Agenda.IAgendaVideollamadasService, Services.Agenda.AgendaVideollamadasService>();
            services.AddScoped<Services.Agenda.Mail.IAgendaMailService, Services.Agenda.Mail.AgendaMailService>();
            services.AddScoped<Services.Agenda.Mail.SelrovikMailService>();
            services.AddScoped<Services.CRM.SelrovikTicketService>();
            services.AddScoped<Services.CRM.SoporteSabioService>();
            services.AddScoped<Services.CRM.LandingDiagnosticoService>();
            services.AddScoped<Services.CRM.LandingEntrevistaService>();
            services.AddScoped<Services.Vitrina.VitrinaService>();
            services.AddScoped<Services.CRM.SoporteSabioCliente>();
            // Calls to the support central through "SabioSoporteCentral" may take up to 90
            // seconds.
            services.AddHttpClient("SabioSoporteCentral", c => c.Timeout = TimeSpan.FromSeconds(90));
            // The unsubscribe client uses the primary handler built by
            // AgendaMailService.ManejadorBaja instead of the default one.
            services.AddHttpClient("agenda-mail-baja").ConfigurePrimaryHttpMessageHandler(() => Services.Agenda.Mail.AgendaMailService.ManejadorBaja());
            services.AddSingleton<Services.Agenda.Mail.AgendaMailEnVivo>();
            services.AddScoped<Services.Agenda.Mail.IAgendaMailIa, Services.Agenda.Mail.AgendaMailIa>();
            services.AddScoped<Services.Agenda.Mail.IAgendaMailAutoOrden, Services.Agenda.Mail.AgendaMailAutoOrden>();

            // Automatizaciones de la Agenda
            services.AddScoped<Services.Agenda.Automatizaciones.IAutomatizacionEnvio, Services.Agenda.Automatizaciones.AutomatizacionEnvio>();
            services.AddScoped<Services.Agenda.Automatizaciones.AccionEnvioCubo>();
            services.AddScoped<Services.Agenda.Automatizaciones.AccionEnvioInforme>();
            // The cube, report and combined actions are registered by concrete type and then
            // forwarded, so they resolve by type and as IAutomatizacionAccion to the same scoped
            // instance. An IEnumerable<IAutomatizacionAccion> yields every action below in
            // registration order.
            services.AddScoped<Services.Agenda.Automatizaciones.IAutomatizacionAccion>(sp => sp.GetRequiredService<Services.Agenda.Automatizaciones.AccionEnvioCubo>());
            services.AddScoped<Services.Agenda.Automatizaciones.IAutomatizacionAccion>(sp => sp.GetRequiredService<Services.Agenda.Automatizaciones.AccionEnvioInforme>());
            services.AddScoped<Services.Agenda.Automatizaciones.AccionEnvioCombinado>();
            services.AddScoped<Services.Agenda.Automatizaciones.IAutomatizacionAccion>(sp => sp.GetRequiredService<Services.Agenda.Automatizaciones.AccionEnvioCombinado>());
            services.AddScoped<Services.Agenda.Automatizaciones.IAutomatizacionAccion, Services.Agenda.Automatizaciones.AccionMensajeLibre>();
            services.AddScoped<Services.Agenda.Automatizaciones.IAutomatizacionAccion, Services.Agenda.Automatizaciones.AccionEstadoCuenta>();
            services.AddScoped<Services.Agenda.Automatizaciones.AutomatizacionConsultas>();
            services.AddScoped<Services.Agenda.Automatizaciones.AutomatizacionAudiencias>();
            services.AddScoped<Services.Agenda.Automatizaciones.IAutomatizacionAccion, Services.Agenda.Automatizaciones.AccionMiDia>();
            services.AddScoped<Services.Agenda.Automatizaciones.IAutomatizacionAccion, Services.Agenda.Automatizaciones.AccionAlertaCubo>();
            services.AddScoped<Services.Agenda.Automatizaciones.IAutomatizacionAccion, Services.Agenda.Automatizaciones.AccionAvisoChequesTerceros>();
            services.AddScoped<Services.Agenda.Automatizaciones.IAutomatizacionAccion, Services.Agenda.Automatizaciones.AccionAvisoChequesPropios>();
            services.AddScoped<Services.Agenda.Automatizaciones.IAutomatizacionAccion, Services.Agenda.Automatizaciones.AccionAvisoCertificado>();
            services.AddScoped<Services.Agenda.Automatizaciones.IAutomatizacionAccion, Services.Agenda.Automatizaciones.AccionAvisoCaePendiente>();
            services.AddScoped<Services.Agenda.Automatizaciones.IAutomatizacionAccion, Services.Agenda.Automatizaciones.AccionAvisoLimiteCredito>();
            services.AddScoped<Services.Agenda.Automatizaciones.IAutomatizacionAccion, Services.Agenda.Automatizaciones.AccionAvisoUsuariosSinUso>();
            services.AddScoped<Services.Agenda.Automatizaciones.IAutomatizacionAccion, Services.Agenda.Automatizaciones.AccionAvisoTicketsSinRespuesta>();
            services.AddScoped<Services.Agenda.Automatizaciones.IAutomatizacionAccion, Services.Agenda.Automatizaciones.AccionResumenSoporte>();
            services.AddScoped<Services.Agenda.Automatizaciones.IAutomatizacionAccion, Services.Agenda.Automatizaciones.AccionAvisoCumpleanos>();
            services.AddScoped<Services.Agenda.Automatizaciones.IAutomatizacionAccion, Services.Agenda.Automatizaciones.AccionVigia>();
            // The branch after this line picks the encargos implementation once, at registration
            // time, from RolDelProceso.Actual.Rol. A process in the Procesos role gets
            // EncargosEnLaWeb, and any other role gets SelrovikEncargos. The choice holds for the
            // life of the container.
            services.AddScoped<Services.Agenda.Automatizaciones.IAutomatizacionAccion, Services.Agenda.Automatizaciones.AccionEncargoSelrovik>();
            // Encargos de la Agenda: según el rol del proceso
            if (Services.Despliegue.RolDelProceso.Actual.Rol == Services.Despliegue.RolApi.Procesos)
                services.AddSingleton<Services.Agenda.Automatizaciones.IAutomatizacionEncargos, SabioAPI.RalbeTia.EncargosEnLaWeb>();
            else
                services.AddSingleton<Services.Agenda.Automatizaciones.IAutomatizacionEncargos, SabioAPI.RalbeTia.SelrovikEncargos>();
            services.AddScoped<Services.Agenda.Automatizaciones.IAutomatizacionesService, Services.Agenda.Automatizaciones.AutomatizacionesService>();
            // The agenda worker, the mailbox reader and the automation events worker are
            // registered with Ambos, unlike the Procesos-only workers above.
            services.AddProcesoDeFondo<Services.Agenda.AgendaWorker>(Services.Despliegue.DondeCorre.Ambos);
            services.AddProcesoDeFondo<Services.Despliegue.BuzonLector>(Services.Despliegue.DondeCorre.Ambos);
            services.AddSingleton<Services.Agenda.Automatizaciones.AutomatizacionEscuchas>();
            services.AddSingleton<Services.Agenda.Automatizaciones.AutomatizacionCursorLogs>();
            services.AddSingleton<Services.Diagnostics.EventosEnLogs>();
            services.AddProcesoDeFondo<Services.Agenda.Automatizaciones.AutomatizacionEventosWorker>(Services.Despliegue.DondeCorre.Ambos);

            services.AddScoped<Services.Domain.ILibroDiarioService, Services.Domain.LibroDiarioService>();
            services.AddScoped<Services.Domain.IPercepcionesConsultaService, Services.Domain.PercepcionesConsultaService>();
            services.AddScoped<Services.Domain.IRetencionesConsultaService, Services.Domain.RetencionesConsultaService>();
            services.AddScoped<Services.Domain.IPlanCuentasService, Services.Domain.PlanCuentasService>();
            services.AddScoped<Services.Domain.IAsientosModeloService, Services.Domain.AsientosModeloService>();
            services.AddScoped<Services.Domain.ILibroBancoService, Services.Domain.LibroBancoService>();
            services.AddScoped<Services.Domain.IConciliacionBancariaService, Services.Domain.ConciliacionBancariaService>();
            services.AddScoped<Services.Domain.IConciliacionArcaService, Services.Domain.ConciliacionArcaService>();
            services.AddScoped<Services.Domain.ICajasService, Services.Domain.CajasService>();
            services.AddScoped<Services.Domain.IConsultaListaPreciosService, Services.Domain.ConsultaListaPreciosService>();
            services.AddScoped<Services.Liquidaciones.ILiquidacionesService, Services.Liquidaciones.LiquidacionesService>();
            services.AddScoped<Services.Domain.IImportacionesAsistService, Services.Domain.ImportacionesAsistService>();
            services.AddScoped<Services.Domain.IImportacionesEjecucionService, Services.Domain.ImportacionesEjecucionService>();
            services.AddScoped<Services.Domain.ImportacionesListaService>();
            services.AddScoped<Interfaces.IMovPreciosService, Services.Domain.MovPreciosService>();
            services.AddScoped<Interfaces.IVersionesService, Services.Versiones.VersionesService>();

            // Puesta al día de la estructura al arrancar
            services.AddSingleton<Services.PuestaAlDia.EstructuraAutomatica>();
            // The structure helpers are singletons, and the startup update that uses the structure
            // runs as a background process with Ambos.
            services.AddSingleton<Services.PuestaAlDia.EstructuraPostgres>();
            services.AddProcesoDeFondo<Services.PuestaAlDia.PuestaAlDiaAlArrancar>(Services.Despliegue.DondeCorre.Ambos);
            services.AddScoped<Services.Domain.IEstilosImpresionService, Services.Domain.EstilosImpresionService>();
            services.AddScoped<Interfaces.ICatalogosWebService, Services.CatalogosWebService>();
            services.AddScoped<Services.Domain.IReportesConDbContextService, Services.Domain.ReportesService>();

            // Faenas
            services.AddScoped<Services.Faenas.IFaenasContextoService, Services.Faenas.FaenasContextoService>();
            services.AddScoped<Services.Faenas.IFaenasSemanasService, Services.Faenas.FaenasSemanasService>();
            services.AddScoped<Services.Faenas.IFaenasDiasEntregaService, Services.Faenas.FaenasDiasEntregaService>();
            services.AddScoped<Services.Faenas.IFaenasParametrosService, Services.Faenas.FaenasParametrosService>();
            services.AddScoped<Services.Faenas.IFaenasPedidosService, Services.Faenas.FaenasPedidosService>();
            services.AddScoped<Services.Faenas.IFaenasConsolidadoService, Services.Faenas.FaenasConsolidadoService>();
            services.AddScoped<Services.Faenas.IFaenasHaciendaService, Services.Faenas.FaenasHaciendaService>();
            services.AddScoped<Services.Faenas.IFaenasStockService, Services.Faenas.FaenasStockService>();
            services.AddScoped<Services.Faenas.IFaenasPanelService, Services.Faenas.FaenasPanelService>();
            services.AddScoped<Services.Faenas.IFaenasGestionHaciendaService, Services.Faenas.FaenasGestionHaciendaService>();
            services.AddScoped<Services.Faenas.IFaenasGestionPedidosService, Services.Faenas.FaenasGestionPedidosService>();
            services.AddScoped<Services.Faenas.IFaenasRomaneoService, Services.Faenas.FaenasRomaneoService>();
            services.AddScoped<Services.Faenas.IFaenasTrozadoService, Services.Faenas.FaenasTrozadoService>();
            services.AddScoped<Services.Faenas.IFaenasDesposteService, Services.Faenas.FaenasDesposteService>();
            services.AddScoped<Services.Faenas.IFaenasCosteoService, Services.Faenas.FaenasCosteoService>();
            services.AddScoped<Services.Faenas.IFaenasLogisticaService, Services.Faenas.FaenasLogisticaService>();
            services.AddScoped<Services.Faenas.IFaenasSimulacionService, Services.Faenas.FaenasSimulacionService>();
            services.AddScoped<Services.Faenas.IFaenasAuditoriaService, Services.Faenas.FaenasAuditoriaService>();

            // Configurar ConfiguracionEmpresasService como singleton
            services.AddSingleton<Services.IConfiguracionEmpresasService, Services.ConfiguracionEmpresasService>();

            // EntornoManager is scoped per request, while the context factory after it is a
            // singleton shared by every request.
            services.AddScoped<Services.IEntornoManager, Services.EntornoManager>();
            services.AddSingleton<Services.ISabioDbContextFactory, Services.SabioDbContextFactory>();

            services.AddSingleton<Interfaces.IMetadataExtractionService, Services.MetadataExtractionService>();

            // Configurar OBJGenericService como servicio con ciclo de vida scoped
            services.AddScoped<Interfaces.IOBJGenericService, Services.OBJGenericService>();

            services.AddSabioIAServices(Configuration);

            // AddRalbeTiaServices gets the content root from Env, so it receives null when the
            // constructor was given no environment.
            services.AddRalbeTiaServices(Configuration, Env?.ContentRootPath);

            services.AddTypesenseSearchServices(Configuration);

            services.AddScheduledJobs(Configuration);

            // This is a local function so it can reach the services collection. It runs when the
            // SwaggerGen options are built, after ConfigureServices has returned, not while the
            // lambda above is being registered.
            void AddSwaggerServersFromPathBaseOrRelative(SwaggerGenOptions c)
            {
                // A provider is built from the collection only to read the bound PathBaseOptions,
                // since the SwaggerGen lambda has no other access to them.
                var pathBase = services.BuildServiceProvider().GetRequiredService<IOptions<PathBaseOptions>>().Value;
                if (!string.IsNullOrEmpty(pathBase.Path))
                {
                    // Trailing slashes are trimmed, so "/api/" gives "/api". A path of "/" trims
                    // to empty and is turned back into "/".
                    var url = pathBase.Path.TrimEnd('/');
                    if (string.IsNullOrEmpty(url))
                        url = "/";
                    c.AddServer(new OpenApiServer { Url = url, Description = "API a través de PathBase" });
                    return;
                }
                // With no path base, the server URL is "/", so Swagger UI calls the API on the
                // origin it was loaded from.
                c.AddServer(new OpenApiServer { Url = "/", Description = "API (origen actual, ej. https://localhost:7212)" });
            }
        }

        /// <summary>
        /// Middleware runs in the order registered. A step that returns without calling next ends
        /// the request there, as the preflight handler does.
        /// </summary>
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // Middleware de manejo de headers forwarded IIS
            app.UseForwardedHeaders();

            // Middleware de timeout global para diagnóstico de requests colgados/lentos
            app.Use(async (context, next) =>
            {
                // The path is read before UsePathBase runs further down, so any configured path
                // base is taken off here before the prefix checks below.
                var endpoint = context.Request.Path.Value ?? string.Empty;
                // PathBaseOptions is read on each request, and a trailing slash is trimmed. With
                // base "/api", a request for "/api/webhooks/x" is checked as "/webhooks/x" and
                // skips the watchdog. A request outside the base is checked with its full path.
                var baseDelPath = app.ApplicationServices.GetRequiredService<IOptions<PathBaseOptions>>().Value.Path?.TrimEnd('/');
                if (!string.IsNullOrEmpty(baseDelPath) && context.Request.Path.StartsWithSegments(baseDelPath, StringComparison.OrdinalIgnoreCase, out var resto))
                    endpoint = resto.Value ?? string.Empty;

                // Streams, webhooks and assistant routes bypass the watchdog completely and are
                // never recorded in ConsultasEnCurso.
                if (EsEndpointSinTimeout(endpoint))
                {
                    await next();
                    return;
                }

                // Only paths starting "/admin/sabioia/catalogo/bootstrap" get 45 minutes;
                // everything else gets 3.
                bool esEndpointDeProcesoLargo = EsEndpointDeProcesoLargo(endpoint);

                int timeoutMinutes = esEndpointDeProcesoLargo ? 45 : 3;

                // Empezar records the request with method, path and query string. Each outcome
                // below calls Terminar once, either in the finally of the normal branch or in the
                // continuation after a timeout.
                var pedido = Services.Diagnostics.ConsultasEnCurso.Empezar($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString}");

                // The rest of the pipeline starts without being awaited so it can race against the
                // delay. When the delay wins, the request gets a grace period; if it is still
                // running after that, the connection is aborted and this middleware waits for it.
                var execTask = next(); // ejecutar siguiente middleware/enrutado
                var timeoutTsk = Task.Delay(TimeSpan.FromMinutes(timeoutMinutes));

                // WhenAny returns whichever task finishes first, without throwing. A pipeline
                // exception is observed later, by await execTask in the normal branch or by the
                // continuation after a timeout.
                var rese = await Task.WhenAny(execTask, timeoutTsk);

                if (rese == timeoutTsk)
                {
                    // The report is built from the live context and the recorded request before
                    // anything is cut, then logged as an error.
                    string informe = await Services.Diagnostics.InformeDeTimeout.ArmarAsync(context, pedido, timeoutMinutes);
                    MyLogger.logger.Error("{Informe}", informe);

                    // Cortar el pedido colgado
                    Services.Diagnostics.ConsultasEnCurso.Cortar(pedido);

                    // After the cut, the request gets up to EsperaTrasCortar (15 seconds) to
                    // finish; only then can the 504 be written. If it finishes in that window and
                    // has already started the response, nothing more is written.
                    await Task.WhenAny(execTask, Task.Delay(EsperaTrasCortar));

                    // Si el pedido termina después del corte, se registra cómo terminó
                    execTask.ContinueWith(t =>
                    {
                        // This runs whenever the pipeline ends after a timeout, even long after
                        // the 504 decision. Reading t.Exception here observes any fault, so it
                        // does not surface as an unobserved task exception.
                        Services.Diagnostics.ConsultasEnCurso.Terminar(pedido);

                        // The time is measured from pedido.Inicio to now and printed with one
                        // decimal, so a request that ends 4.5 minutes after it began is logged as
                        // "4.5 min".
                        var demoro = DateTime.Now - pedido.Inicio;
                        // A task exception takes precedence, then pedido.UltimoError. When both
                        // are null, the request counts as finished well and is logged as a
                        // warning.
                        string? exito = t.Exception?.GetBaseException().ToString() ?? pedido.UltimoError;
                        if (exito != null)
                            MyLogger.logger.Error("El pedido {Id} ({Endpoint}) que pasó el tiempo de espera terminó a los {Minutos:0.#} min con error: {Error}",
                                pedido.Id, pedido.Endpoint, demoro.TotalMinutes, exito);
                        else
                            MyLogger.logger.Warning("El pedido {Id} ({Endpoint}) que pasó el tiempo de espera terminó bien a los {Minutos:0.#} min (la respuesta ya se había cortado)",
                                pedido.Id, pedido.Endpoint, demoro.TotalMinutes);
                    }, TaskScheduler.Default);

                    // Only a pipeline that has finished without starting its response can be given
                    // the 504. Once the response has started, its status and headers are already
                    // sent.
                    if (execTask.IsCompleted && !context.Response.HasStarted)
                    {
                        context.Response.StatusCode = StatusCodes.Status504GatewayTimeout;
                        // Users whose token carries the Interno role get the full report, and
                        // anyone else gets the short text. context.User here is whatever the
                        // authentication middleware further down set.
                        await context.Response.WriteAsync(
                            context.User.IsInRole("Interno") ? informe : "Request timeout.");
                    }
                    else if (!execTask.IsCompleted)
                    {
                        // The pipeline still owns the context, so the connection is closed and
                        // the context is kept alive until the pipeline ends.
                        context.Abort();
                        // WhenAny on the single task waits for the pipeline to end without
                        // rethrowing its exception; the continuation above logs it instead.
                        await Task.WhenAny(execTask);
                    }
                }
                else
                {
                    // In the normal branch, exceptions flow out to the outer middleware, and
                    // Terminar runs whether the request succeeded or failed.
                    try { await execTask; } // propagate excepciones normales
                    finally { Services.Diagnostics.ConsultasEnCurso.Terminar(pedido); }
                }
            });

            // Habilitar PathBase si está configurado
            var pathBaseOptions = app.ApplicationServices.GetRequiredService<IOptions<PathBaseOptions>>().Value;
            // A null or empty Path skips UsePathBase. Otherwise, requests under the prefix have it
            // moved from Path to PathBase for all later middleware, and requests outside it
            // continue unchanged.
            if (!string.IsNullOrEmpty(pathBaseOptions.Path))
            {
                app.UsePathBase(pathBaseOptions.Path);
            }

            // Respuesta directa a los preflight (OPTIONS)
            app.Use(async (context, next) =>
            {
                // Preflight requests are answered here and never reach CORS, routing,
                // authentication or controllers. The method comparison is an exact, case-sensitive
                // string match.
                if (context.Request.Method == "OPTIONS")
                {
                    context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                    context.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS");
                    // The headers the browser asks for are echoed back. When it lists none, a
                    // fixed list is allowed that includes Authorization and the two use-case
                    // headers.
                    var reqHeaders = context.Request.Headers["Access-Control-Request-Headers"].ToString();
                    context.Response.Headers.Add("Access-Control-Allow-Headers",
                        string.IsNullOrWhiteSpace(reqHeaders) ? "Content-Type, Content-Encoding, Authorization, X-Sabio-UseCase-Context, X-Sabio-UseCase-Action" : reqHeaders);
                    // A 200 with an empty body ends the preflight.
                    context.Response.StatusCode = 200;
                    await context.Response.WriteAsync(string.Empty);
                    return;
                }
                await next();
            });

            // ⚠️ CORS debe ir ANTES de cualquier middleware que pueda fallar (ej. caché de estáticos)
            app.UseCors();

            // Versión vigente de la configuración en cada respuesta
            app.Use((context, next) =>
            {
                // The key is read for each response, so a value changed by a configuration reload
                // shows on the next response. When the key is absent, no header is added.
                var version = Configuration["Sabio:VersionConfiguracion"];
                if (version != null) context.Response.Headers["X-Sabio-Configuracion"] = version;
                return next(context);
            });

            // Middleware de descompresión de request (tiene que ir ANTES de Routing)
            app.UseRequestDecompression();

            // Endpoint selection happens here, so later middleware, UseAuthorization in
            // particular, can see the chosen endpoint and its policy.
            app.UseRouting();

            // Compression is registered after routing, but it still wraps everything after it,
            // including static files and controllers.
            app.UseResponseCompression();

            // Middleware de sesión
            app.UseSession();

            // Middleware para servir placeholder si la imagen no existe (debe ir antes de UseStaticFiles)
            app.UseImageFallback();

            // Caché estática para /images con cabeceras de caché largas
            app.UseStaticFiles(new StaticFileOptions
            {
                OnPrepareResponse = ctx =>
                {
                    // Files under /images/catalogo are cached by browsers and proxies for a year
                    // and marked immutable, so clients see a changed file only under a new URL.
                    if (ctx.Context.Request.Path.StartsWithSegments("/images/catalogo"))
                    {
                        ctx.Context.Response.Headers.Append("Cache-Control", "public,max-age=31536000,immutable");
                        // Expires gives the same one-year horizon in RFC 1123 format ("R") and is
                        // computed when each response is prepared.
                        ctx.Context.Response.Headers.Append("Expires", DateTime.UtcNow.AddYears(1).ToString("R"));
                    }
                    if (ctx.Context.Request.Path.StartsWithSegments("/images/"))
                    {
                        ctx.Context.Response.Headers.Remove("Content-Encoding");
                    }
                }
            });

            // Catálogo web: archivos publicados, sin caché
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(Services.CatalogosWebService.ObtenerRaiz()),
                RequestPath = "/catalogos-web/archivos",
                OnPrepareResponse = ctx =>
                {
                    // Every file served from the published catalogue root under
                    // /catalogos-web/archivos is marked not cacheable, so a republished file is
                    // fetched fresh each time.
                    ctx.Context.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
                    ctx.Context.Response.Headers.Pragma = "no-cache";
                    ctx.Context.Response.Headers.Expires = "0";
                }
            });

            // Configurar Swagger
            app.UseSwagger();
            app.UseSwaggerUI(c =>
            {
                // The JSON URL is prefixed with the path base so the browser fetches it through
                // the prefix. With no path base it is "/swagger/v1/swagger.json".
                c.SwaggerEndpoint(pathBaseOptions.Path + "/swagger/v1/swagger.json", "Sabio API v1");
            });

            // En desarrollo no se redirige a HTTPS
            if (!env.IsDevelopment())
            {
                // Los webhooks no se redirigen a HTTPS
                string[] sinRedireccionHttps = ["/webhooks/zernio", "/webhooks/whatsapp-ia"];
                // Outside Development, paths are compared after UsePathBase, so the webhook
                // prefixes are relative to the base. With base "/api", "/api/webhooks/zernio/x"
                // stays on plain HTTP, and every other path goes through HTTPS redirection.
                app.UseWhen(
                    ctx => !sinRedireccionHttps.Any(r => ctx.Request.Path.StartsWithSegments(r)),
                    branch => branch.UseHttpsRedirection());
            }

            string[] endpointsSinGC = { "/health", "/health/melisync", "/favicon.ico", "/metrics" };
            app.UseGCMemoryManagement(endpointsSinGC);

            // WebSocket support has to be in the chain before the endpoints that accept upgrade
            // requests.
            app.UseWebSockets();

            // Token en la cadena de consulta, antes de la autenticación
            app.UseQueryStringToken();

            // This sets context.User from the default Bearer scheme. The three gates after it run
            // once the user is known and before UseAuthorization checks any policy.
            app.UseAuthentication();

            app.UseMfaTempTokenGate();

            app.UseBuhoSoloAppGate();

            app.UseVitrinaGuardia();

            // Authorization needs both routing, to find the endpoint's policy, and authentication,
            // to know the user, so it comes after both.
            app.UseAuthorization();

            // Stock hiding runs after authorization, so it sees the authenticated user of the
            // request.
            app.UseStockOculto();

            // FallasDeGrabacion is the last middleware before the endpoints, so it wraps only
            // controller execution.
            app.UseMiddleware<Services.Diagnostics.FallasDeGrabacion>();

            app.UseEndpoints(endpoints =>
            {
                // MapControllers maps attribute-routed controllers; no conventional routes are
                // added here.
                endpoints.MapControllers();
            });
        }

        /// <summary>
        /// A null, empty or whitespace URL counts as a placeholder, so such entries are dropped
        /// too. The other checks are case-insensitive substrings, so a URL containing "YOUR-DOMAIN"
        /// is also treated as a placeholder.
        /// </summary>
        private static bool IsPlaceholderSwaggerServerUrl(string? url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return true;
            var u = url.Trim();
            return u.Contains("tu-dominio", StringComparison.OrdinalIgnoreCase)
                   || u.Contains("your-domain", StringComparison.OrdinalIgnoreCase)
                   || u.Contains("tudominio.com", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An empty path returns false and therefore gets the normal three-minute watchdog.
        /// "/stream" matches anywhere in the path, for example "/pedidos/123/stream". The other two
        /// prefixes must start the path the caller passes, which has the path base already removed.
        /// All checks ignore case.
        /// </summary>
        private static bool EsEndpointSinTimeout(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            return
                path.Contains("/stream", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("/webhooks/", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("/ralbetia/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This is a plain case-insensitive string prefix, not a segment match, so
        /// "/Admin/SabioIA/catalogo/bootstrap/run" also gets 45 minutes.
        /// </summary>
        private static bool EsEndpointDeProcesoLargo(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            return path.StartsWith("/admin/sabioia/catalogo/bootstrap", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// With the three-minute limit, a request that never finishes is aborted about 3 min 15 s
        /// after it started. One that finishes during the grace without having started its response
        /// gets the 504 as soon as it finishes.
        /// </summary>
        private static readonly TimeSpan EsperaTrasCortar = TimeSpan.FromSeconds(15);
    }
}
