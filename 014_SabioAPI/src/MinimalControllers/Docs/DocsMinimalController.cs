using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Extensions;
using SabioAPI.Services;
using SabioAPI.Services.Docs;
using QuataTia.DTOs.Docs;
using QuataTia.DTOs.DTOModels;
using System.Text.Json;

namespace SabioAPI.MinimalControllers.Docs
{
	/// <summary>
	/// Los documentos del estudio: lo publicado, la ayuda privada de cada empresa, el ABM y los cambios en vivo.
	/// </summary>
	public static class DocsMinimalController
	{
		// el NDJSON de los cambios, en camelCase.
		private static readonly JsonSerializerOptions JsonEventos = new(JsonSerializerDefaults.Web);

		// cada cuánto se manda algo si no hay nada, para que el proxy no corte el canal por inactivo.
		private static readonly TimeSpan Latido = TimeSpan.FromSeconds(25);

		public static void Map(WebApplication app)
		{
			// ── PÚBLICO, sin sesión.
			var publico = app.MapGroup("public/docs")
				.WithTags("Docs - Público")
				// un pedido reenviado por otra instalación sólo lo contesta el servidor central.
				.AddEndpointFilter(async (contexto, siguiente) =>
				{
					// A request forwarded by a branch server carries this header; a branch that
					// gets one answers 404 instead of forwarding again, so a request never bounces
					// between branch servers.
					if (contexto.HttpContext.Request.Headers.ContainsKey("X-Sabio-Ayuda-Reenvio")
						&& !contexto.HttpContext.RequestServices.GetRequiredService<IDocsPublicoService>().EsCentral)
						return Results.NotFound();
					return await siguiente(contexto);
				});

			publico.MapGet("indice", async (
				[FromServices] IDocsPublicoService svc, HttpContext ctx, CancellationToken ct) =>
				Servir(ctx, await svc.IndiceAsync(ct), TimeSpan.Zero))
				.WithName("Docs_Indice").WithDescription("Todo lo publicado (sin los cuerpos).");

			publico.MapGet("entradas/{tipo}/{slug}", async (
				string tipo, string slug, [FromServices] IDocsPublicoService svc, HttpContext ctx, CancellationToken ct) =>
				Servir(ctx, await svc.EntradaAsync(tipo, slug, ct), TimeSpan.Zero))
				.WithName("Docs_Entrada").WithDescription("Una entrada publicada con su cuerpo.");

			publico.MapGet("archivos/{nombre}", async (
				string nombre, [FromQuery] string? f, [FromServices] IDocsPublicoService svc, HttpContext ctx, CancellationToken ct) =>
			{
				// los de la ayuda privada traen su firma (f) y van con caché privada corta. Si este servidor no
				// tiene el archivo y no es el central, se lo pide al central.
				var archivo = await svc.ArchivoAsync(nombre, f, ct);
				// Unsigned files get a year of public cache on the reasoning that a file name is
				// never reused; signed (private) files get only 10 minutes of browser-only cache.
				if (archivo != null)
					return string.IsNullOrEmpty(f) ? Servir(ctx, archivo, TimeSpan.FromDays(365)) : ServirPrivado(ctx, archivo, TimeSpan.FromMinutes(10));
				// The central server is the last place to look, so a miss there is a plain 404.
				return svc.EsCentral
					? Results.NotFound()
					: await ReenviarAsync(ctx, svc, nombre, f, ct);
			}).WithName("Docs_Archivo").WithDescription(
				"Una imagen o un video de las entradas (el nombre no se repite: caché larga). Los de la ayuda privada, con su " +
				"firma (f).");

			// ── La ayuda de la empresa que nombre el alias, con la clave de su ayuda privada.
			publico.MapGet("privado/{alias}/indice", async (string alias,
				[FromServices] IDocsPublicoService svc, HttpContext ctx, CancellationToken ct) =>
			{
				// A wrong or missing key gives 403 instead of 404, so the caller can tell a
				// refused key apart from a missing entry.
				if (!ClaveValida(svc, ctx, alias)) return Results.StatusCode(StatusCodes.Status403Forbidden);
				return ServirPrivado(ctx, await svc.IndiceDeAsync(alias, ct));
			}).WithName("Docs_PrivadoIndice").WithDescription(
				"El índice de una empresa (lo de todos más lo suyo). Pide la clave de su ayuda privada (X-Sabio-Ayuda).");

			publico.MapGet("privado/{alias}/entradas/{tipo}/{slug}", async (string alias, string tipo, string slug,
				[FromServices] IDocsPublicoService svc, HttpContext ctx, CancellationToken ct) =>
			{
				if (!ClaveValida(svc, ctx, alias)) return Results.StatusCode(StatusCodes.Status403Forbidden);
				var r = await svc.EntradaDeAsync(alias, tipo, slug, ct);
				return ServirPrivado(ctx, r);
			}).WithName("Docs_PrivadoEntrada").WithDescription(
				"Una entrada como la ve una empresa. Pide la clave de su ayuda privada (X-Sabio-Ayuda).");

			// ── Lo PROPIO de la empresa de la sesión.
			var mias = app.MapGroup("docs/mias").RequireAuthorization("RequireAutenticado").WithTags("Docs - Público");

			mias.MapGet("indice", async ([FromServices] IDocsPublicoService svc, HttpContext ctx, CancellationToken ct) =>
			{
				// With no alias in the session, an empty alias is passed on, and what it returns
				// is left to the service.
				var r = await svc.IndiceDeAsync(ctx.User.GetAlias() ?? string.Empty, ct);
				return ServirPrivado(ctx, r);
			}).WithName("Docs_MiasIndice").WithDescription("Lo publicado para todos más la ayuda privada de la empresa de la sesión.");

			mias.MapGet("entradas/{tipo}/{slug}", async (string tipo, string slug,
				[FromServices] IDocsPublicoService svc, HttpContext ctx, CancellationToken ct) =>
			{
				var r = await svc.EntradaDeAsync(ctx.User.GetAlias() ?? string.Empty, tipo, slug, ct);
				return ServirPrivado(ctx, r);
			}).WithName("Docs_MiasEntrada").WithDescription("Una entrada como la ve la empresa de la sesión.");

			// ── ABM, sólo el estudio.
			var admin = app.MapGroup("docs/admin")
				.RequireAuthorization("RequireInterno")
				.AddEndpointFilter(DocsAcceso.Filtro)
				.WithTags("Docs - ABM (seldetia)");

			admin.MapGet("entradas", async ([FromServices] IDocsService svc, CancellationToken ct) =>
				Resultado(await svc.ListarAsync(ct))).WithName("Docs_Listar");

			admin.MapGet("entradas/{id}", async (string id, [FromServices] IDocsService svc, CancellationToken ct) =>
				Resultado(await svc.LeerAsync(id, ct))).WithName("Docs_Leer");

			admin.MapPost("entradas", async ([FromBody] DocsEntradaDTO dto, [FromServices] IDocsService svc, CancellationToken ct) =>
				Resultado(await svc.CrearAsync(dto, null, ct))).WithName("Docs_Crear");

			admin.MapPut("entradas/{id}", async (string id, [FromBody] DocsEntradaDTO dto,
				[FromServices] IDocsService svc, CancellationToken ct) =>
				Resultado(await svc.ModificarAsync(id, dto, null, ct))).WithName("Docs_Modificar");

			admin.MapPut("entradas/{id}/estado", async (string id, [FromBody] DocsCambiarEstadoDTO dto,
				[FromServices] IDocsService svc, CancellationToken ct) =>
				Resultado(await svc.CambiarEstadoAsync(id, dto, null, ct)))
				.WithName("Docs_CambiarEstado").WithDescription("Publicar, programar, archivar o volver a borrador.");

			admin.MapDelete("entradas/{id}", async (string id, [FromServices] IDocsService svc, CancellationToken ct) =>
				Resultado(await svc.EliminarAsync(id, ct))).WithName("Docs_Eliminar");

			// el archivo viaja en base64 dentro del JSON del cuerpo: se le sube el tope del pedido.
			admin.MapPost("archivos", async ([FromBody] DocsSubirArchivoDTO dto, [FromServices] IDocsService svc,
				CancellationToken ct) =>
				Resultado(await svc.SubirArchivoAsync(dto, ct)))
				.WithName("Docs_SubirArchivo").WithMetadata(new RequestSizeLimitAttribute(700_099_240))
				.WithDescription("Imagen (hasta 50 MB) o video (hasta 500 MB) en base64; devuelve la cita archivos/nombre.");

			admin.MapPost("reescribir", async ([FromBody] DocsReescribirDTO dto, [FromServices] IDocsRedactor svc,
				CancellationToken ct) =>
				Resultado(await svc.ReescribirAsync(dto, ct)))
				.WithName("Docs_Reescribir").WithDescription(
				"Selrovik reescribe un pedazo marcado del cuerpo según un pedido (más corto, en pasos...); devuelve sólo el reemplazo.");

			// ── La ayuda PRIVADA de cada empresa: la firma del estudio y, por empresa, la clave de su ayuda.
			admin.MapGet("privado", ([FromQuery] string? empresas, [FromServices] IConfiguracionEmpresasService config) =>
			{
				var r = new DocsPrivadoAdminDTO();
				r.Firma = DocsFirmas.DelEstudio();
				// Many companies can be asked for at once through one query value; only the
				// aliases that pass the format check make it into the answer.
				r.Empresas = DocsPrivado.Normalizar([empresas ?? string.Empty])
					.Where(DocsPrivado.AliasValido)
					.Select(alias => new DocsEmpresaPrivadaDTO
					{
						Alias = alias,
						EnEsteServidor = config.ObtenerConfigPorAlias(alias) != null,
						// la clave de cada una, para su instalación
						Clave = DocsFirmas.DeEmpresa(alias)
					}).ToList();
				return Results.Ok(r);
			}).WithName("Docs_Privado").WithDescription(
				"La firma del estudio para ver los archivos privados y, por empresa, si está en este servidor y la " +
				"clave para su instalación.");

			admin.MapPost("publicar", async ([FromServices] IDocsService svc, CancellationToken ct) =>
				Resultado(await svc.PublicarAsync(ct))).WithName("Docs_Publicar").WithDescription(
				"Arma de nuevo la copia pública.");

			// ── Los cambios de la ayuda en vivo (NDJSON), para que el estudio se refresque solo.
			admin.MapGet("stream", async (HttpContext context, [FromServices] DocsEnVivo enVivo, CancellationToken ct) =>
			{
				context.Response.ContentType = "application/x-ndjson";
				context.Response.Headers.CacheControl = "no-cache, no-store";
				context.Response.Headers["X-Accel-Buffering"] = "no";
				// Without this, ASP.NET Core may hold the written lines in its buffer and the
				// client would see changes late or all at once; X-Accel-Buffering asks an
				// nginx-style proxy to do the same.
				context.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();

				// Only one MoveNextAsync is ever pending: it is raced against the heartbeat delay
				// and replaced only after it completes, because an async enumerator does not allow
				// a second MoveNextAsync while one is still running.
				var cambios = enVivo.SuscribirseAsync(ct).GetAsyncEnumerator(ct);
				Task<bool>? siguiente = null;
				try
				{
					siguiente = cambios.MoveNextAsync().AsTask();
					while (true)
					{
						// A fresh 25-second delay each turn means a heartbeat goes out only after
						// 25 seconds with no change; while changes keep arriving, no heartbeat is
						// written.
						var listo = await Task.WhenAny(siguiente, Task.Delay(Latido, ct));
						if (listo != siguiente)
						{
							// pasó el tiempo sin cambios: un latido para que el proxy siga, y volver a mirar.
							ct.ThrowIfCancellationRequested();
							// A bare newline is an empty NDJSON line, so a reader that skips blank
							// lines gets no event from it.
							await context.Response.WriteAsync("\n", ct);
							await context.Response.Body.FlushAsync(ct);
							continue;
						}
						// A false from MoveNextAsync means the subscription finished, so the
						// response ends normally.
						if (!await siguiente) break;    // canal cerrado

						await context.Response.WriteAsync(JsonSerializer.Serialize(cambios.Current, JsonEventos) + "\n", ct);
						await context.Response.Body.FlushAsync(ct);
						siguiente = cambios.MoveNextAsync().AsTask();
					}
				}
				catch (OperationCanceledException) { /* el cliente se fue */ }
				finally
				{
					// si el cliente se fue con una espera sin resolver, la terminamos antes de cerrar el canal.
					if (siguiente != null && !siguiente.IsCompleted && ct.IsCancellationRequested)
					{
						try { await siguiente; } catch (OperationCanceledException) { }
					}
					try { await cambios.DisposeAsync(); }
					catch (NotSupportedException) { }
				}
				return Results.Empty;
			}).WithName("Docs_EnVivo").WithDescription("Los cambios de la ayuda en vivo (NDJSON), para que el estudio se refresque solo.");
		}

		// ── Lo público: caché pública, y abierto a cualquier origen.
		private static IResult Servir(HttpContext ctx, DocsArchivoPublico? archivo, TimeSpan cache)
		{
			if (archivo == null) return Results.NotFound();
			// A zero duration turns into "no-cache", so the browser stores the response but checks
			// it again every time; the index and entries use this so that a publish shows up at
			// once.
			ctx.Response.Headers.CacheControl = cache > TimeSpan.Zero ? $"public, max-age={(int)cache.TotalSeconds}" : "public, no-cache";
			ctx.Response.Headers.AccessControlAllowOrigin = "*";
			return Contenido(archivo);
		}

		// Lo privado de una empresa: caché sólo del navegador (corta si se indica, si no revalida siempre).
		private static IResult ServirPrivado(HttpContext ctx, DocsArchivoPublico? archivo, TimeSpan? cache = null)
		{
			if (archivo == null) return Results.NotFound();
			// When no duration is given, the private responses are revalidated on every request.
			ctx.Response.Headers.CacheControl = cache is { } v ? $"private, max-age={(int)v.TotalSeconds}" : "private, no-cache";
			ctx.Response.Headers.AccessControlAllowOrigin = "*";
			return Contenido(archivo);
		}

		// Del disco si tiene ruta (con su fecha y por rangos), si no de memoria.
		private static IResult Contenido(DocsArchivoPublico archivo)
			=> archivo.Ruta != null
				? Results.File(archivo.Ruta, archivo.Tipo, enableRangeProcessing: true,
					lastModified: File.GetLastWriteTimeUtc(archivo.Ruta))
				: Results.Bytes(archivo.Contenido!, archivo.Tipo, enableRangeProcessing: true);

		/// <summary>Pregunta al servidor central por un archivo que este servidor no tiene, y lleva la
		///   respuesta al que preguntó.</summary>
		private static async Task<IResult> ReenviarAsync(HttpContext ctx, IDocsPublicoService svc,
			string nombre, string? firma, CancellationToken ct)
		{
			// The client's Range header is passed on so that video seeking still works through the
			// branch server.
			using var respuesta = await svc.ReenviarArchivoAsync(nombre, firma, ctx.Request.Headers.Range.ToString(), ct);
			if (respuesta == null) return Results.NotFound();

			// The central server's status is copied as-is, so a 206 partial answer or a 404
			// reaches the client unchanged.
			ctx.Response.StatusCode = (int)respuesta.StatusCode;
			// The type is worked out from the file name when the central server sends no
			// Content-Type.
			ctx.Response.ContentType = respuesta.Content.Headers.ContentType?.ToString() ?? DocsPublicoService.TipoArchivo(nombre);
			if (respuesta.Content.Headers.ContentLength is { } largo) ctx.Response.ContentLength = largo;
			if (respuesta.Content.Headers.ContentRange is { } rango) ctx.Response.Headers.ContentRange = rango.ToString();
			ctx.Response.Headers.AcceptRanges = "bytes";
			// Forwarded copies are cached for a shorter time than local ones: a day (86400 s)
			// instead of a year for public files, and 600 s (the same 10 minutes) for private
			// ones.
			ctx.Response.Headers.CacheControl = string.IsNullOrEmpty(firma)
				? "public, max-age=86400"
				: "private, max-age=600";

			ctx.Response.Headers.AccessControlAllowOrigin = "*";
			// The body is streamed straight into the response and nothing is kept on this server,
			// so each miss goes back to the central server.
			await respuesta.Content.CopyToAsync(ctx.Response.Body, ct);
			return Results.Empty;
		}

		/// <summary>Sólo el servidor central sirve la ayuda privada, y sólo con la clave de esa empresa
		///   (X-Sabio-Ayuda).</summary>
		private static bool ClaveValida(IDocsPublicoService svc, HttpContext ctx, string alias)
		{
			// The alias is lowercased for both the format check and the key check, so the route's
			// casing does not change the result; a branch server always answers 403 here.
			if (!svc.EsCentral || !DocsPrivado.AliasValido(alias.ToLowerInvariant())) return false;
			return DocsFirmas.EsDeEmpresa(alias.ToLowerInvariant(), ctx.Request.Headers["X-Sabio-Ayuda"].ToString());
		}

		private static IResult Resultado<T>(T r) where T : ResponseModelDTO
			=> r.Success ? Results.Ok(r) : Results.Json(r, statusCode: r.Error != null && r.Error.StatusCode > 0 ? r.Error.StatusCode : StatusCodes.Status400BadRequest);
	}
}
