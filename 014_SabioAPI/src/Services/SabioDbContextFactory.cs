/*
 * Builds a new SabioDbContext on each call for the company identified by an alias, and chooses
 * Postgres or Firebird from that company's configuration. Retry limits come from the connection
 * pool settings. Each provider gets its own replacement SQL generator, and both share the model
 * customizer. Interceptors are then attached in a fixed sequence, some always and others only when
 * the request, database name or company integrations call for them. The caller owns the returned
 * context and must dispose it.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Security.Claims;
using System.Globalization;
using SabioAPI.Interfaces.BuhoV2;
using SabioAPI.Services.Agenda.Automatizaciones;
using SabioAPI.Services.BuhoV2;
using SabioAPI.Services.Diagnostics;
using SabioAPI.Services.Domain;
using SabioAPI.Services.MercadoLibre;
using SabioAPI.Services.Tiendanube;
using SabioAPI.Services.Playground;
using SabioAPI.Services.Vitrina;
using SabioAPI.Services.Versiones;

namespace SabioAPI.Services
{
	public class SabioDbContextFactory : ISabioDbContextFactory
	{
		private readonly IBuhoEnVivo _buhoEnVivo;
		private readonly IHttpContextAccessor _httpContextAccessor;
		private readonly TiendanubeActivas _tiendanubeActivas;
		private readonly TiendanubeSalida _tiendanubeSalida;
		private readonly TiendanubeEnviosErp _tiendanubeEnvios;
		private readonly ICacheService _cache;
		private readonly AutomatizacionEscuchas _automatizaciones;
		private readonly MercadoLibreActivas _mercadoLibreActivas;
		private readonly MercadoLibreSalida _mercadoLibreSalida;
		private readonly IConfiguracionEmpresasService _configService;
		private readonly IConnectionPoolConfiguration _connectionPool;

		public SabioDbContextFactory(
			IConfiguracionEmpresasService configService,
			IConnectionPoolConfiguration connectionPool,
			IBuhoEnVivo buhoEnVivo,
			IHttpContextAccessor httpContextAccessor,
			TiendanubeActivas tiendanubeActivas,
			TiendanubeSalida tiendanubeSalida,
			TiendanubeEnviosErp tiendanubeEnvios,
			ICacheService cache,
			AutomatizacionEscuchas automatizaciones,
			MercadoLibreActivas mercadoLibreActivas,
			MercadoLibreSalida mercadoLibreSalida)
		{
			_buhoEnVivo = buhoEnVivo;
			_httpContextAccessor = httpContextAccessor;
			_tiendanubeActivas = tiendanubeActivas;
			_tiendanubeSalida = tiendanubeSalida;
			_tiendanubeEnvios = tiendanubeEnvios;
			_cache = cache;
			_automatizaciones = automatizaciones;
			_mercadoLibreActivas = mercadoLibreActivas;
			_mercadoLibreSalida = mercadoLibreSalida;
			_configService = configService;
			_connectionPool = connectionPool;
		}

		public SabioDbContext.SabioDbContext CreateDbContext(string alias)
		{
			// An alias with no configuration throws instead of yielding a context, so callers get
			// an exception rather than a context pointed at nothing.
			var config = _configService.ObtenerConfigPorAlias(alias);

			if (config == null)
			{
				throw new InvalidOperationException($"No se encontró configuración para el alias '{alias}'");
			}

			DbContextOptionsBuilder<SabioDbContext.SabioDbContext> optionsBuilder = new();

			// A count of zero or less disables retries. A non-positive delay setting falls back to
			// 2 seconds, so a setting of 0 gives a 2-second maximum delay.
			int maxRetries = _connectionPool.EfRetryMaxCount;
			TimeSpan maxDelay = TimeSpan.FromSeconds(_connectionPool.EfRetryMaxDelaySeconds > 0
				? _connectionPool.EfRetryMaxDelaySeconds
				: 2);

			if (config.EsPostgres)
			{
				// On Postgres the retry strategy is registered inside the provider options only
				// when retries are enabled, and OrdenComoFirebirdSqlGeneratorFactory replaces the
				// default query SQL generator.
				optionsBuilder.UseNpgsql(_connectionPool.GenerarConnectionStringPostgres(config), pg =>
				{
					if (maxRetries > 0)
						pg.ExecutionStrategy(d => new SabioFirebirdRetryExecutionStrategy(d, maxRetries, maxDelay));
				});
				optionsBuilder.ReplaceService<Microsoft.EntityFrameworkCore.Query.IQuerySqlGeneratorFactory, OrdenComoFirebirdSqlGeneratorFactory>();
			}
			else
			{
				// Firebird builds its pooled connection string from the individual config fields,
				// and InEnTandasSqlGeneratorFactory replaces the default query SQL generator.
				string connectionString = _connectionPool.GenerarConnectionStringConPooling(
					config.User,
					config.Pass,
					config.Database,
					config.Server,
					config.Port
				);

				if (maxRetries > 0)
					optionsBuilder.UseFirebird(connectionString, fb => fb.ExecutionStrategy(d => new SabioFirebirdRetryExecutionStrategy(d, maxRetries, maxDelay)));
				else
					optionsBuilder.UseFirebird(connectionString);

				optionsBuilder.ReplaceService<Microsoft.EntityFrameworkCore.Query.IQuerySqlGeneratorFactory, InEnTandasSqlGeneratorFactory>();
			}
			// Registra el modelador que ajusta precisiones decimales y, en Postgres, pasa nombres a minúsculas

			optionsBuilder.ReplaceService<IModelCustomizer, SabioModelCustomizer>();

			// Vitrina: la sesión pública es de solo consulta
			if (VitrinaSesion.Es(_httpContextAccessor.HttpContext?.User))
				optionsBuilder.AddInterceptors(VitrinaSoloLectura.Cambios, VitrinaSoloLectura.Comandos);

			// Observa cada comando para poder mostrar las consultas en curso
			optionsBuilder.AddInterceptors(ConsultasEnCursoInterceptor.Instancia);

			// En las bases de demostración se agrega la guardia de CAE
			if (BasesDemo.EsDemo(config.Database))
				optionsBuilder.AddInterceptors(new GuardiaCaeInterceptor());

			// A new DescuentosEnCacheInterceptor is created for each context and receives the
			// shared cache service.
			optionsBuilder.AddInterceptors(new DescuentosEnCacheInterceptor(_cache));

			optionsBuilder.AddInterceptors(VersionesInterceptor.Instancia);


			// Notifica al Búho los cambios del ERP
			// (peticiones propias del Búho no — evita el eco)
			var ruta = _httpContextAccessor.HttpContext?.Request.Path;
			// A null path means there is no current HTTP request, and in that case the Buho
			// interceptor is still added. Only requests under /buho skip it, so their own writes
			// are not echoed back.
			if (ruta == null || !ruta.Value.StartsWithSegments("/buho"))
				optionsBuilder.AddInterceptors(new BuhoCambiosErpInterceptor(_buhoEnVivo, alias));

			// Tiendanube: en las empresas con la integración activa se observan los cambios del ERP
			if (_tiendanubeActivas.Activa(alias))
			{
				// The same cambios instance is passed to the confirmation interceptor, so both
				// interceptors of one context work on a single shared object.
				var cambios = new TiendanubeCambiosErp(_tiendanubeSalida, _tiendanubeEnvios, alias);
				optionsBuilder.AddInterceptors(cambios, new TiendanubeConfirmacionErp(cambios));
			}

			// Automatizaciones: solo si la empresa escucha alguna tabla
			var automatizacion = _automatizaciones.De(alias);
			// A company whose automation has a null or empty table list gets no automation
			// interceptors.
			if (automatizacion != null && automatizacion.Tablas is { Count: > 0 })
			{
				// UsuarioInterno is read once, when the context is created, so the writer recorded
				// by this interceptor stays fixed for the life of the context.
				var cambios = new AutomatizacionCambiosErp(_automatizaciones, automatizacion, alias, UsuarioInterno());
				optionsBuilder.AddInterceptors(cambios, new AutomatizacionConfirmacionErp(cambios));
			}

			// Mercado Libre: misma mecánica que Tiendanube, en los ERP que tienen la instalación activa
			if (_mercadoLibreActivas.Activa(alias))
			{
				var cambios = new MercadoLibreCambiosErp(_mercadoLibreSalida, alias);
				optionsBuilder.AddInterceptors(cambios, new MercadoLibreConfirmacionErp(cambios));
			}


			// Construye un SabioDbContext usando las opciones
			var context = new SabioDbContext.SabioDbContext(optionsBuilder.Options);

			return context;
		}

		// Quien escribe: el usuario interno de la sesión (TipoUsuario 0), o 0 si no lo hay
		private short UsuarioInterno()
		{
			ClaimsPrincipal? usuario = _httpContextAccessor.HttpContext?.User;
			// Yields UserId only when TipoUsuario is exactly "0" and UserId parses as a short. For
			// example, TipoUsuario "0" with UserId "15" gives 15, and TipoUsuario "1" gives 0. A
			// UserId of "70000" overflows short and also gives 0.
			return usuario?.FindFirst("TipoUsuario")?.Value == 0.ToString(CultureInfo.InvariantCulture)
				&& short.TryParse(usuario.FindFirst("UserId")?.Value, out var codigo) ? codigo : (short)0;
		}
	}
}
