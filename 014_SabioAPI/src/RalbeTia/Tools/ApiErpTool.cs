using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using RalbeTia.Sdk.Tools;
using SabioAPI.RalbeTia.ApiErp;

#nullable disable

namespace SabioAPI.RalbeTia.Tools
{
	/// <summary>
	/// Llama la propia API del ERP como el usuario logueado (ver <see cref="ApiLocal"/>): la misma que
	/// usan las pantallas. Para sumarios y vistas —los que ya calculan las pantallas: saldos, pendientes,
	/// precios— y para el ABM genérico de las tablas pobres.
	///
	/// No reemplaza a <c>sql_readonly</c>, que sigue siendo el camino del historial y los agregados que
	/// la API no da.
	/// </summary>
	public sealed class ApiErpTool : IAgentTool
	{
		private readonly CatalogoApi _catalogo;

		private readonly ApiLocal _api;

		private readonly AbmGenerico _abm;

		private readonly ArchivosSelrovikStore _archivos;

		public const string ToolName = "api_erp";
		public ToolDescriptor Descriptor { get; }

		/// <summary>Lo que se devuelve al modelo de cada lista, como mucho: lo demás se cuenta.</summary>
		private const int MaxElementos = 30;

		public ApiErpTool(CatalogoApi catalogo, ApiLocal api, AbmGenerico abm, ArchivosSelrovikStore archivos)
		{
			_catalogo = catalogo;
			_api = api;
			_abm = abm;
			_archivos = archivos;

			Descriptor = new ToolDescriptor
			{
				Name = ToolName,
				Description =
					"La API del ERP, la misma que usan las pantallas del portal, como el usuario logueado (con sus permisos).\r\n" +
					"Sirve para ver lo que muestra una pantalla calculado igual que ella (saldos, comprobantes pendientes, precios\r\n" +
					"de lista, stock, el ABM genérico `obj/{tabla}`), antes que reconstruirlo con SQL.\r\n" +
					"- `buscar` (`que`: lo que querés ver, en palabras o con la ruta): los endpoints que mejor coinciden, con\r\n" +
					"  método, ruta, parámetros y cuerpo. Marca cuáles leen y cuáles GRABAN.\r\n" +
					"- `llamar` (`metodo`, `ruta` con los valores puestos, `query` y `cuerpo` como objetos): lo ejecuta y devuelve\r\n" +
					"  la respuesta (las listas largas, recortadas; un PDF o un Excel, como archivo para bajar). El ABM genérico\r\n" +
					"  (`obj/{tabla}`, `obj/{tabla}/{id}`, `?search=` o `/consulta`) busca solo la pantalla que lo administra;\r\n" +
					"  `caso_de_uso` la fija.\r\n" +
					"Sólo llama endpoints que leen. Para grabar en el ABM genérico (alta, cambio o baja de un registro), usá\r\n" +
					"api_erp_grabar; lo demás, por el oficio que corresponde. Trabaja sobre la empresa de la sesión. Si devuelve\r\n" +
					"403, el usuario no tiene ese permiso en Seguridad: decilo, no busques otro camino.",
				ParametersSchema = new JsonObject
				{
					["type"] = "object",
					["properties"] = new JsonObject
					{
						["accion"] = new JsonObject
						{
							["type"] = "string",
							["enum"] = new JsonArray("buscar", "llamar"),
						},
						["que"] = new JsonObject { ["type"] = "string", ["description"] = "buscar: qué querés ver (ej. «saldo cuenta corriente cliente», «comprobantes pendientes de aplicar»)." },
						["metodo"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("GET", "POST") },
						["ruta"] = new JsonObject { ["type"] = "string", ["description"] = "llamar: la ruta con los valores (ej. /cuentas/1234/saldo)." },
						["query"] = new JsonObject { ["type"] = "object", ["description"] = "llamar: parámetros de query (nombre: valor)." },
						["cuerpo"] = new JsonObject { ["type"] = "object", ["description"] = "llamar: el cuerpo JSON, si el endpoint lo lleva." },
						["caso_de_uso"] = new JsonObject { ["type"] = "string", ["description"] = "llamar al ABM genérico: el código de la pantalla (opcional; sin esto se busca la que administra la tabla)." },
					},
					["required"] = new JsonArray("accion"),
				},
				Category = ToolCategory.ReadOnly,
				RequiredCapability = "agent.usar",
				Grupo = GruposDeTools.ApiErp,
				RequiereAlcanceEmpresa = true,
				Limits = new ToolLimits(MaxResultChars: 24_000, TimeoutSeconds: 75),
			};
		}
		public string DescribeCall(JsonElement arguments)
			=> ToolArguments.GetString(arguments, "accion") == "llamar"
				? "Consultando " + ToolArguments.GetString(arguments, "ruta")
				: "Buscando en la API del ERP";

		public async System.Threading.Tasks.Task<ToolResult> ExecuteAsync(
			JsonElement arguments, ToolExecutionContext context, System.Threading.CancellationToken cancellationToken)
		{
			if (ToolArguments.GetString(arguments, "accion") != "llamar")
				return Buscar(ToolArguments.GetString(arguments, "que") ?? string.Empty);

			// The API only works on the session's company; this check comes before anything is
			// resolved or sent.
			if (context.Principal.ConsultaOtraEmpresa)
				return ToolResult.Error("La API trabaja sobre la empresa de tu sesión. Para la empresa consultada usá sql_readonly.");

			var metodo = (ToolArguments.GetString(arguments, "metodo") ?? "GET").Trim().ToUpperInvariant();
			var ruta = (ToolArguments.GetString(arguments, "ruta") ?? string.Empty).Trim();
			if (ruta.Length == 0)
				return ToolResult.Error("Falta `ruta`. Buscala antes con `buscar`.");

			var endpoint = _catalogo.Encontrar(metodo, ruta);
			if (endpoint is null)
				return ToolResult.Error($"No hay un endpoint {metodo} {ruta} disponible. Buscalo con `buscar`.");

			// Sólo lee: las escrituras van por los oficios que dejan borrador con tarjeta (Compras, Ventas, Stock, el ABM de caja).
			if (!endpoint.Lee)
				return ToolResult.Error($"{metodo} {endpoint.Ruta} graba: desde acá sólo se consulta. Para cambiar datos usá el oficio que corresponde (borrador con tarjeta) o decile al usuario en qué pantalla se hace.");

			if (!_api.ConSesion)
				return ToolResult.Error("En este canal no hay una sesión del portal para llamar a la API: usá sql_readonly.");

			var casoDeUso = ToolArguments.GetString(arguments, "caso_de_uso")?.Trim();

			// El ABM genérico trabaja sobre una tabla: cada pantalla muestra una vista #Cfg_* con sus propias
			// columnas, así que sin la pantalla adecuada la lectura sale en nombres de otra tabla. Y no se sabe
			// de antemano cuál es la correcta (CTA_CTE.aspx muestra MANDA_COMP, no sus saldos): se resuelve
			// mirando qué pantalla administra la tabla, y si no decir las que la trabajan en vez de llamar a ciegas.
			var entidad = EntidadDelAbm(ruta);
			if (entidad is not null)
			{
				// For a generic ABM route the screen that administers the table is resolved first.
				// If none is found but the caller gave caso_de_uso, the call goes ahead with that
				// code; only without one does it fail with the resolver's reason.
				var (pantalla, motivo) = await _abm.ResolverAsync(context.Principal.Alias, entidad, null, casoDeUso, cancellationToken).ConfigureAwait(false);
				if (pantalla is not null)
				{
					// La pantalla que lee la tabla es la misma que le habla al API: el cuerpo del POST de
					// búsqueda lleva YamlDetailMenuID, y la API rehúsa la tabla si el caso no coincide.
					casoDeUso = pantalla.Codigo;
					// The table in the route is swapped for the screen's own entity, so the route
					// and the use-case code sent in the same call always match.
					ruta = ConEntidad(ruta, pantalla.Entidad);
				}
				else if (string.IsNullOrEmpty(casoDeUso))
					return ToolResult.Error(motivo);
			}

			// Only POST carries a body: the given object as raw JSON, or "{}" when missing or not
			// an object. GET always sends null.
			var cuerpo = metodo == "POST"
				? (arguments.TryGetProperty("cuerpo", out var c) && c.ValueKind == JsonValueKind.Object ? c.GetRawText() : "{}")
				: null;
			ApiLocal.Respuesta respuesta;
			try
			{
				// The route loses its leading slash before the query string is added, so the call
				// goes as a path relative to what ApiLocal sends it to.
				respuesta = await _api.EnviarAsync(metodo, ruta.TrimStart('/') + Query(arguments), cuerpo, casoDeUso, cancellationToken).ConfigureAwait(false);
			}
			catch (Exception ex) when ((ex is System.Net.Http.HttpRequestException or TaskCanceledException) && !cancellationToken.IsCancellationRequested)
			{
				// Un resumen enorme supera el timeout: no queremos que el loop reintente la misma llamada.
				return ToolResult.Error($"La API no respondió a {metodo} {ruta}: {ex.Message}. Probá con filtros más chicos o con sql_readonly.");
			}
			// A null answer is treated the same as having no portal session.
			if (respuesta is null)
				return ToolResult.Error("En este canal no hay una sesión del portal para llamar a la API: usá sql_readonly.");

			if (!respuesta.Ok)
				return ToolResult.Error(Fallo(respuesta.Codigo, metodo, ruta, respuesta.Cuerpo));

			// Un PDF o un Excel no se le muestran al modelo: quedan como archivo para bajar, igual que los de un oficio.
			if (EsArchivo(respuesta.Tipo, respuesta.Disposicion))
				return Archivo(context, respuesta.Disposicion, respuesta.Tipo, respuesta.Cuerpo, ruta);

			// The header shows the catalog's route, not the one with values, and the status code;
			// the metadata carries the raw body size in bytes.
			return ToolResult.Ok(
				$"{metodo} {endpoint.Ruta} → {(int)respuesta.Codigo}\n" + Resumir(respuesta.Texto),
				new Dictionary<string, object>
				{
					["ruta"] = endpoint.Ruta,
					["bytes"] = respuesta.Cuerpo.Length,
				});
		}


		/// <summary>La ruta con la entidad cambiada: sólo el segmento {tabla} del ABM genérico.</summary>
		internal static string ConEntidad(string ruta, string entidad)
		{
			var corte = ruta.IndexOf('?');
			var camino = ((corte >= 0) ? ruta.Substring(0, corte) : ruta);
			var resto = ((corte >= 0) ? ruta.Substring(corte, ruta.Length - corte) : string.Empty);
			var segmentos = camino.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
			// Replaces only the second segment (the table after "obj"), escaped; the query part in
			// resto is kept as it came. Assumes at least two segments, as EntidadDelAbm guarantees
			// before this is called: with fewer this index throws.
			segmentos[1] = Uri.EscapeDataString(entidad);

			return string.Join('/', segmentos) + resto;
		}

		/// <summary>
		/// La tabla que toca un llamado al ABM genérico (<c>obj/{tabla}</c>, <c>obj/{tabla}/{id}</c>), o null
		/// si la ruta no es del ABM.
		/// </summary>
		internal static string EntidadDelAbm(string ruta)
		{
			// Only the part before "?" counts; ruta "/obj/CLIENTES/12?x=1" gives segments obj,
			// CLIENTES, 12 and returns "CLIENTES", unescaped.
			var camino = ruta.Split('?', StringSplitOptions.None)[0].Trim('/');
			var segmentos = camino.Split('/', StringSplitOptions.RemoveEmptyEntries);
			if (segmentos.Length >= 2 && string.Equals(segmentos[0], "obj", StringComparison.OrdinalIgnoreCase))
				return Uri.UnescapeDataString(segmentos[1]);

			return null;
		}

		private ToolResult Buscar(string que)
		{
			// A query starting with "/" is taken as a route prefix first (query string cut off, at
			// most 10 matches); with no match it falls back to the word search.
			if (que.Trim().StartsWith('/'))
			{
				// Por ruta: los endpoints cuya ruta empieza con lo pedido.
				var cuantos = _catalogo.Endpoints.Where(e => e.Ruta.StartsWith(que.Trim().Split('?', StringSplitOptions.None)[0], StringComparison.OrdinalIgnoreCase)).Take(10).ToList();
				if (cuantos.Count > 0)
					return ToolResult.Ok(string.Concat(cuantos.Select(CatalogoApi.Describir)));
			}

			// The word search is limited to endpoints that read, at most 10.
			var buscados = _catalogo.Buscar(que, incluirEscritura: false, 10);
			if (buscados.Count == 0)
				return ToolResult.Error("No encontré endpoints para «" + que + "». Probá con otras palabras (la entidad: cuentas, comprobantes, articulos, stock, precios, cheques…) o con el comienzo de la ruta.");

			var sb = new StringBuilder($"## Endpoints para «{que}» ({_catalogo.Endpoints.Count} en la API)\n");
			foreach (var e in buscados)
				sb.Append("- ").Append(CatalogoApi.Describir(e));
			sb.Append("\nLlamá a uno que lee con `llamar` (ruta con los valores). Los que GRABAN no se llaman desde acá: el ABM genérico, con api_erp_grabar.");
			return ToolResult.Ok(sb.ToString());
		}

		/// <summary>La query string del llamado: el objeto <c>query</c> de los argumentos, escapado.</summary>
		private static string Query(JsonElement arguments)
		{
			if (!arguments.TryGetProperty("query", out var q) || q.ValueKind != JsonValueKind.Object)
				return "";

			// Null or undefined values are left out; strings go unquoted, and any other value
			// (number, bool, object, array) goes as its raw JSON text, escaped.
			var partes = q.EnumerateObject()
				.Where(p => p.Value.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
				.Select(p => Uri.EscapeDataString(p.Name) + "=" +
					Uri.EscapeDataString(p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.GetRawText()))
				.ToList();

			// With no usable parameter the result is empty, not a lone "?".
			return partes.Count == 0 ? "" : "?" + string.Join('&', partes);
		}

		private static bool EsArchivo(string tipo, System.Net.Http.Headers.ContentDispositionHeaderValue disposicion)
			=> disposicion?.DispositionType == "attachment" || tipo == "application/pdf" || tipo == "application/octet-stream" || tipo == "application/zip"
			   || tipo.StartsWith("application/vnd.", StringComparison.Ordinal) || tipo.StartsWith("image/", StringComparison.Ordinal);

		/// <summary>El archivo que devolvió la API, como archivo de la conversación: un botón, no el contenido al modelo.</summary>
		private ToolResult Archivo(ToolExecutionContext context, System.Net.Http.Headers.ContentDispositionHeaderValue disposicion, string tipo, byte[] bytes, string ruta)
		{
			// FileNameStar is preferred over FileName; the quotes around either are removed.
			var nombre = disposicion?.FileNameStar ?? disposicion?.FileName;
			nombre = (nombre is null ? null : nombre.Trim('"'));
			if (string.IsNullOrWhiteSpace(nombre))
				nombre = ruta.Trim('/').Replace('/', '_') + (tipo == "application/pdf" ? ".pdf" : "");

			var id = _archivos.Guardar(context.Principal.Alias, context.Principal.Usuario, nombre, tipo, bytes);
			// Size in whole KB by integer division, so a file under 1024 bytes shows "0 KB". The
			// url is the id returned by the store, not a path.
			var bloque = JsonSerializer.Serialize(new { type = "file", name = nombre, size = $"{bytes.Length / 1024:N0} KB", url = id });

			return ToolResult.Ok(
				$"La API devolvió un archivo ({nombre}). Copiá este bloque tal cual en la respuesta (es el botón para bajarlo; vence en unas horas):\n```sabio-view\n{bloque}\n```"
			);
		}

		/// <summary>
		/// El diagnóstico, con el porqué y el remedio: el 403 sale solo del permiso de la pantalla en la
		/// Seguridad, y que el modelo lo sepa evita que pida un SQL por el camino de atrás.
		/// </summary>
		internal static string Fallo(System.Net.HttpStatusCode codigo, string metodo, string ruta, byte[] bytes)
		{
			var texto = System.Text.Encoding.UTF8.GetString(bytes);
			// The error text is cut to 1500 characters so a long error page doesn't flood the
			// model's answer.
			if (texto.Length > 1500)
				texto = texto[..1500] + "…";

			// A 403 whose text says the screen does not show or administer the table is a
			// screen–table mismatch, not a missing permission; it is checked before the general
			// 403.
			if (codigo == System.Net.HttpStatusCode.Forbidden && (texto.Contains("no muestra", StringComparison.Ordinal) || texto.Contains("no administra", StringComparison.Ordinal)))
				return $"{metodo} {ruta} → 403, pero no es un permiso: esa pantalla no trabaja esa tabla ({texto}). Sacá `caso_de_uso` " +
					"y usá el nombre de la tabla: la pantalla se busca sola.";

			return codigo switch
			{
				System.Net.HttpStatusCode.Unauthorized => $"{metodo} {ruta} → 401: la sesión no autorizó la llamada. Decile al usuario que vuelva a entrar si sigue.",
				System.Net.HttpStatusCode.Forbidden => $"{metodo} {ruta} → 403: el usuario no tiene ese permiso en Seguridad. Decíselo; no busques otro camino. {texto}",
				System.Net.HttpStatusCode.NotFound => $"{metodo} {ruta} → 404: no existe (o el dato no está). Revisá la ruta y los valores con `buscar`. {texto}",
				System.Net.HttpStatusCode.BadRequest => $"{metodo} {ruta} → 400: la API rechazó los parámetros. Corregilos con lo que dice: {texto}",
				_ => $"{metodo} {ruta} → {(int)codigo}: {texto}",
			};
		}

		/// <summary>Lo que se le pasa al modelo: el JSON recortado (listas largas) y legible.</summary>
		private static string Resumir(string texto)
		{
			JsonNode nodo;
			try
			{
				nodo = JsonNode.Parse(texto);
			}
			catch (JsonException)
			{
				// A body that isn't JSON goes to the model as it came, without trimming.
				return texto;
			}
			if (nodo is null)
				return texto;

			Recortar(nodo);

			return nodo.ToJsonString(new JsonSerializerOptions
			{
				WriteIndented = false,
				Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
			});
		}

		private static void Recortar(JsonNode nodo)
		{
			switch (nodo)
			{
				case JsonArray arr:
				{
					var total = arr.Count;
					// Trims from the end, so the first 30 items survive in their original order;
					// recursion then trims nested lists inside those items too.
					while (arr.Count > MaxElementos)
						arr.RemoveAt(arr.Count - 1);
					foreach (var hijo in arr.OfType<JsonNode>())
						Recortar(hijo);
					// The count note is appended after recursion, so it is never itself trimmed.
					// Example: 45 items leave 30 plus "(y 15 más: …)", 31 entries in all.
					if (total > MaxElementos)
						arr.Add(JsonValue.Create($"(y {total - MaxElementos} más: filtrá o paginá para verlos)"));
					break;
				}
				case JsonObject obj:
					// Iterates over a copy (ToList) so the walk does not run over the live object
					// while its children are modified.
					foreach (var (k, hijo) in obj.ToList())
						if (hijo is not null)
							Recortar(hijo);
					break;
			}
		}
	}
}
