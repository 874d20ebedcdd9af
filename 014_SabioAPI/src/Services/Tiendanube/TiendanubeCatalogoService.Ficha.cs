/*
 * Reads and saves one store product's detail sheet through the Tiendanube API. FichaAsync resolves
 * the shop connection, reads the product and records it in the shared map. It then joins the
 * product with ERP articles matched by variant SKU, computed prices, and recent activity entries.
 * GuardarFichaAsync validates the request, marks the product in the map, sends the update, logs
 * the activity and reloads the sheet through FichaAsync. The category helpers find a category by
 * normalized name and parent, or create it, and a nested record describes an ERP row still to be
 * uploaded.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Text.Json.Nodes;
using Comunes;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Articulos; 
using QuataTia.DTOs.Tiendanube; 
using SabioDbContext; 
using Serilog; 
using SkiaSharp;
using UglyToad.PdfPig;

namespace SabioAPI.Services.Tiendanube{
	public sealed partial class TiendanubeCatalogoService : TiendanubeServicioBase, ITiendanubeCatalogoService{
		/// <summary>
		/// Connection errors return early, and a null or unmappable product becomes a not-found
		/// error.
		/// </summary>
		public async Task<TiendanubeFichaDTO> FichaAsync(long id, CancellationToken ct = default){
			var dto = new TiendanubeFichaDTO();
			var (alias, conexion, error) = await TiendaAsync(ct);
			if (error is not null) return Fallar(dto, error);
			try{
				// Only HTTP, timeout and API exceptions are caught, and only while the caller's
				// token is not cancelled, so a real cancellation still propagates.
				var nodo = (await app.Api(conexion.TiendaId, conexion.Token).LeerAsync($"products/{id}", ct)) as JsonObject;
				var producto = nodo is null ? null : TiendanubeMapa.Producto(nodo);
				if (producto is null) return Fallar(dto, ServiceErrorBase.CreateNotFoundError("Esa publicación ya no está en la tienda."));
				await mapa.AnotarAsync(alias, nodo!, ct);
				var catalogo = mapa.Leer(alias);
				var reglas = await Conexiones.LeerReglasAsync(alias, ct);
				// Clave can yield null, and OfType<string> drops those nulls, so variants without
				// a usable key take no part in the ERP lookup.
				var skus = producto.Variantes.Select(v => TiendanubeMapa.Clave(v.Sku)).OfType<string>().ToList();
				await using var db = dbFactory.CreateDbContext(alias);
				var articulos = await TiendanubeErp.ArticulosAsync(db, skus, ct);
				var precios = await calculo.CalcularAsync(db, reglas, articulos.Keys.ToList(), ct, true, pedidos.Reservados(alias));
				dto.Publicacion = Publicacion(producto, articulos, precios, catalogo.Repetidos());
				dto.Descripcion = TiendanubeAvisos.Nombre(nodo!["description"]);
				dto.Marca = TiendanubeApp.Texto(nodo["brand"]);
				dto.Etiquetas = TiendanubeApp.Texto(nodo["tags"]);
				dto.SeoTitulo = TiendanubeAvisos.Nombre(nodo["seo_title"]);
				dto.SeoDescripcion = TiendanubeAvisos.Nombre(nodo["seo_description"]);
				dto.EnvioGratis = TiendanubeApp.Texto(nodo["free_shipping"]) == "true";
				dto.Video = TiendanubeApp.Texto(nodo["video_url"]);
				// Photos are ordered by numeric position, and a missing or non-numeric position
				// counts as 99: positions "2", "x", "1" come out as 1, 2, x. Images without src
				// are dropped, and a missing images array gives an empty list.
				dto.Fotos = ((nodo["images"] as JsonArray)?.OfType<JsonObject>()
					.OrderBy(f => { var p = TiendanubeApp.Texto(f["position"]); return int.TryParse(p, out var n) ? n : 99; })
					.Select(f => TiendanubeApp.Texto(f["src"])).OfType<string>().ToList()) ?? new List<string>();
				dto.Categorias = producto.Categorias.Select(c => new TiendanubeOpcionDTO { Clave = c.ToString(), Texto = RutaCategoria(catalogo, c) }).ToList();
				var venta = articulos.Values.FirstOrDefault();
				// Only the first ERP article found is summarized. Detalle joins the non-blank
				// rubro, subrubro and marca, for example "Herramientas · Manuales" when marca is
				// blank.
				if (venta is not null) dto.Erp = new TiendanubeOpcionDTO{Clave = venta.Codigo, Texto = venta.Descripcion, Detalle = string.Join(" · ", new[]{venta.Rubro, venta.Subrubro, venta.Marca}.Where(x => !string.IsNullOrWhiteSpace(x))) };
				// Activity can refer to the product by any variant SKU or by the product id,
				// compared case-insensitively.
				var claves = skus.Append(id.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
				// Only today's and yesterday's logs are searched, today first. Recurso holds
				// comma-separated keys, and an entry matches when any trimmed key is in the set.
				// At most 30 entries are kept.
				dto.Historial = new[]{DateTime.Today, DateTime.Today.AddDays(-1)}.SelectMany(d => actividad.Listar(alias, d).Items).Where(a => a.Recurso != null && a.Recurso.Split(',').Any(r => claves.Contains(r.Trim()))).Take(30).ToList();
				return dto;
			}
			catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested){
				MyLogger.logger.Warning(ex, "Tiendanube: no se pudo leer la publicación {Id} de {Alias}", id, alias);
				return Fallar(dto, ServiceErrorBase.CreateParameterError("No se pudo leer la publicación. Probá de nuevo en un rato."));
			}
		}

		/// <summary>Lo que se puede grabar de la ficha: textos y visibilidad.</summary>
		public async Task<TiendanubeFichaDTO> GuardarFichaAsync(long id, TiendanubeGuardarFichaRequestDTO pedido, CancellationToken ct = default){
			var (alias, conexion, error) = await TiendaAsync(ct);
			if (error is not null) return Fallar(new TiendanubeFichaDTO(), error);
			if (string.IsNullOrWhiteSpace(pedido.Nombre)) return Fallar(new TiendanubeFichaDTO(), ServiceErrorBase.CreateParameterError("El nombre no puede quedar vacío."));
			if (!string.IsNullOrWhiteSpace(pedido.Video) && !pedido.Video.Trim().StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return Fallar(new TiendanubeFichaDTO(), ServiceErrorBase.CreateParameterError("El video tiene que ser una dirección https."));
			try{
				// Texts are sent under the "es" locale. SEO title and description are cut to 70
				// and 320 characters, the description is sent untrimmed, and any visibility other
				// than unlisted or hidden becomes visible.
				var datos = new Dictionary<string, object?>{
					["name"] = new Dictionary<string, string>{["es"] = pedido.Nombre.Trim()},
					["description"] = new Dictionary<string, string>{["es"] = pedido.Descripcion ?? string.Empty},
					["brand"] = pedido.Marca?.Trim() ?? string.Empty,
					["tags"] = pedido.Etiquetas?.Trim() ?? string.Empty,
					["visibility"] = Visibilidad(pedido.Visibilidad),
					["seo_title"] = new Dictionary<string, string>{["es"] = Recortar(pedido.SeoTitulo, 70)},
					["seo_description"] = new Dictionary<string, string>{["es"] = Recortar(pedido.SeoDescripcion, 320)},
					["free_shipping"] = pedido.EnvioGratis,
				};
				// A blank video leaves video_url out of the request instead of sending an empty
				// value.
				if (!string.IsNullOrWhiteSpace(pedido.Video)) datos["video_url"] = pedido.Video.Trim();
				// The product is marked in the map for a 30-second window before the request is
				// sent.
				mapa.MarcarPropio(alias, $"producto:{id}", EcoDeUnCambio);
				var respuesta = await app.Api(conexion.TiendaId, conexion.Token).CambiarAsync($"products/{id}", datos, ct);
				if (respuesta is JsonObject nodo) await mapa.AnotarAsync(alias, nodo, ct);
				actividad.Registrar(alias, new TiendanubeActividadDTO{Sentido = TiendanubeSentido.Salida, Resultado = TiendanubeResultado.Ok, Que = $"Producto «{pedido.Nombre.Trim()}»", Detalle = "Se grabaron los datos de la tienda (nombre, descripción, SEO y visibilidad).", Evento = "products/update", Recurso = id.ToString()});
				// The full sheet is read again, so the result carries prices, photos and history
				// just like a plain read. Failures of that read follow FichaAsync's handling.
				return await FichaAsync(id, ct);
			}
			catch (TiendanubeApiException ex) when (ex.Definitivo){
				MyLogger.logger.Warning(ex, "Tiendanube: no se grabó la publicación {Id} de {Alias}", id, alias);
				return Fallar(new TiendanubeFichaDTO(), ServiceErrorBase.CreateParameterError("Tiendanube no aceptó los cambios. Revisá el video y los textos."));
			}
		}

		/// <summary>El ID de la categoría para el rubro (y subrubro), creándola si la tienda no la tiene.</summary>
		private async Task<long?> CategoriaAsync(string alias, TiendanubeApiTienda api, string? rubro, string? subrubro, CancellationToken ct){
			// A blank rubro gives no category. The rubro lives at the root (parent 0), and the
			// subrubro lives under it unless it is blank or normalizes to the same text, in which
			// case the rubro id is returned.
			if (string.IsNullOrWhiteSpace(rubro)) return null;
			var idRubro = await AsegurarCategoriaAsync(alias, api, Titulo(rubro), 0, ct);
			if (string.IsNullOrWhiteSpace(subrubro) || AtributoEtiquetas.Normalizar(subrubro) == AtributoEtiquetas.Normalizar(rubro)) return idRubro;
			return await AsegurarCategoriaAsync(alias, api, Titulo(subrubro), idRubro, ct);
		}

		/// <summary>Busca la categoría por nombre y padre en el mapa y, si no está, la crea.</summary>
		private async Task<long> AsegurarCategoriaAsync(string alias, TiendanubeApiTienda api, string nombre, long padre, CancellationToken ct){
			var buscado = AtributoEtiquetas.Normalizar(nombre);
			// When nothing matches, FirstOrDefault returns a default pair whose Key is 0, which
			// the next line treats as not found.
			var existente = mapa.Leer(alias).Categorias.FirstOrDefault(c => c.Value.Padre == padre && AtributoEtiquetas.Normalizar(c.Value.Nombre) == buscado);
			if (existente.Key > 0) return existente.Key;
			var datos = new Dictionary<string, object?>{["name"] = new Dictionary<string, string>{["es"] = nombre}};
			if (padre > 0) datos["parent"] = padre;
			// The key pairs the parent with the normalized name, so equal names under different
			// parents get distinct marks.
			mapa.MarcarPropio(alias, $"categoria:{padre}:{buscado}");
			var creada = await api.CrearAsync("categories", datos, ct) as JsonObject;
			// A response without a parsable id yields 0; the map is then left unchanged and 0 is
			// returned.
			var id = long.TryParse(TiendanubeApp.Texto(creada?["id"]), out var n) ? n : 0;
			if (id > 0) await mapa.CambiarAsync(alias, m => m.Categorias[id] = new TiendanubeCategoriaMapa(nombre, padre), ct);
			return id;
		}
		private static string RutaCategoria(TiendanubeMapaTienda catalogo, long id){
			var ruta = new List<string>();
			// Walks up through parents, putting each name in front, for at most 5 levels, and
			// stops at id 0 or an unknown id. Example: 12 (Cocina) with parent 3 (Hogar) gives
			// "Hogar › Cocina".
			for (var actual = id; actual > 0 && ruta.Count < 5 && catalogo.Categorias.TryGetValue(actual, out var categoria); actual = categoria.Padre) ruta.Insert(0, categoria.Nombre);
			return ruta.Count > 0 ? string.Join(" › ", ruta) : $"Categoría {id}";
		}

		/// <summary>
		/// Blank-line-separated paragraphs become encoded &lt;p&gt; blocks and single newlines
		/// become &lt;br&gt;: "a\n\nb\nc" gives
		/// "&lt;p&gt;a&lt;/p&gt;&lt;p&gt;b&lt;br&gt;c&lt;/p&gt;".
		/// </summary>
		private static string Html(string texto) => string.IsNullOrWhiteSpace(texto) ? string.Empty : string.Concat(texto.Replace("\r\n", "\n").Split("\n\n", StringSplitOptions.RemoveEmptyEntries).Select(p => "<p>" + WebUtility.HtmlEncode(p.Trim()).Replace("\n", "<br>") + "</p>"));
		private static readonly TimeSpan EcoDeUnCambio = TimeSpan.FromSeconds(30);
		/// <summary>
		/// Only text of 2 or more characters with no lowercase letters is recased: "HERRAMIENTAS"
		/// gives "Herramientas", while "Ok" and "A" are kept as they are.
		/// </summary>
		private static string Titulo(string texto) => texto.Trim() is var t && !t.Any(char.IsLower) && t.Length >= 2 ? char.ToUpperInvariant(t[0]) + t[1..].ToLowerInvariant() : t;
		private static string Visibilidad(string? v) => v is "unlisted" or "hidden" ? v : "visible";
		private static string TextoVisibilidad(string? v) => v switch { "unlisted" => "no listadas", "hidden" => "ocultas", _ => "visibles" };
		/// <summary>
		/// Trims first, then keeps at most largo characters; blank or null input gives an empty
		/// string.
		/// </summary>
		private static string Recortar(string? texto, int largo) => string.IsNullOrWhiteSpace(texto) ? string.Empty : (texto.Trim().Length <= largo ? texto.Trim() : texto.Trim()[..largo]);

		// Una fila de lo que falta subir: lo que el ERP aporta y lo que seria el producto en la tienda si se arma, con el codigo 
		// que se cruza contra lo que la tienda ya tiene.
		private sealed partial record FilaErp(string Nombre, Plan? Plan, TiendanubeArticuloVenta Suelto, bool Sugerido){
			/// <summary>
			/// With a plan, this is the code of the first missing variant; otherwise it is the
			/// loose article's code.
			/// </summary>
			public string Codigo => Plan?.Faltan[0].Codigo ?? Suelto.Codigo;
			public IEnumerable<string> Codigos => Plan?.Faltan.Select(v => v.Codigo) ?? new[] { Suelto.Codigo };
			/// <summary>
			/// Grouped only when a plan exists and SinVariantes reports false for it.
			/// </summary>
			public bool Agrupado => Plan is not null && !SinVariantes(Plan);
			/// <summary>
			/// Matching follows the set's own comparer, so case sensitivity depends on how the
			/// caller built deLaTienda.
			/// </summary>
			public bool Marcado(HashSet<string> deLaTienda) => Codigos.Any(deLaTienda.Contains);
		}
	}
}
