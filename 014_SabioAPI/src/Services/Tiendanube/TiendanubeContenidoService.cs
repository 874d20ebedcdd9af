using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Comunes;
using Microsoft.AspNetCore.Http;
using QuataTia.DTOs.Tiendanube;

namespace SabioAPI.Services.Tiendanube;

/// <summary>
/// Contenido de la tienda: las páginas institucionales del menú (nosotros, envíos, contacto, términos),
/// el blog y los mails que la tienda manda. Habla con la tienda por su API (‘/pages’, ‘/blogs’,
/// ‘/email-templates’) con la conexión que guardamos al conectar, y anota lo que se cambia.
/// </summary>
public sealed class TiendanubeContenidoService : TiendanubeServicioBase, ITiendanubeContenidoService
{
    private readonly TiendanubeApp _app;
    private readonly TiendanubeActividad _actividad;

    // En Tiendanube el texto del sitio se guarda por idioma, con la clave del idioma de la tienda.
    // Alcanza con el idioma de siempre, el de ‘es_AR’.
    private const string Idioma = "es_AR";

    /// <summary>Los mails que la tienda manda, con el nombre que se muestra y en el orden en que se listan.</summary>
    private static readonly (string Tipo, string Nombre)[] Mails =
    [
        ("orderconfirmation", "Confirmación de compra"),
        ("ordercaptured", "Confirmación de pago"),
        ("orderreadyforpickup", "Listo para retirar"),
        ("ordershipped", "Confirmación de envío"),
        ("orderdelivered", "Confirmación de entrega"),
        ("orderedited", "Edición de compra"),
        ("ordercancelled", "Cancelación de compra"),
        ("orderinvoice", "Factura"),
        ("abandonedcheckoutrecover", "Carrito abandonado"),
        ("customer_activate_account", "Activación de cuenta"),
        ("customer_reset_password", "Cambio de contraseña"),
        ("customer_welcome_account", "Bienvenida"),
    ];

    public TiendanubeContenidoService(IHttpContextAccessor httpContextAccessor, TiendanubeApp app,
        TiendanubeConexiones conexiones, TiendanubeActividad actividad)
        : base(httpContextAccessor, conexiones)
    {
        _app = app;
        _actividad = actividad;
    }

    /// <summary>Las páginas institucionales que la tienda muestra en el menú (‘/pages’).</summary>
    public async Task<TiendanubePaginasDTO> PaginasAsync(CancellationToken ct = default)
    {
        var dto = new TiendanubePaginasDTO();
        var (alias, conexion, error) = await TiendaAsync(ct);
        if (error != null) return Fallar(dto, error);
        dto.UrlTienda = conexion!.Tienda.Url;

        try
        {
            var api = _app.Api(conexion.TiendaId, conexion.Token);
            // Se van pidiendo de a 15 hasta que viene la última página.
            for (var pagina = 1; pagina <= 30; pagina++)
            {
                var raiz = await api.LeerAsync($"pages?page={pagina}&per_page=15", ct);
                // The list may come wrapped as 'pages.results' (with 'lastPage' beside it) or as a
                // bare array; a missing or empty list yields no pages instead of failing.
                var paginas = ((raiz as JsonObject)?["pages"]?["results"] as JsonArray ?? raiz as JsonArray)
                    ?.OfType<JsonObject>().ToList() ?? [];
                dto.Paginas.AddRange(paginas.Select(Pagina));
                // Stops on an empty batch or once 'lastPage' is reached; with no 'lastPage' the
                // first batch is taken as the last. The loop never asks for more than 30 batches,
                // 450 pages at 15 each.
                if (paginas.Count == 0 || pagina >= (TiendanubeMapa.Entero((raiz as JsonObject)?["pages"]?["lastPage"]) ?? 1)) break;
            }
            // Pages are sorted by title here, after all batches are in, so the order the store
            // returns them in does not matter.
            dto.Paginas = dto.Paginas.OrderBy(p => p.Titulo).ToList();
            return dto;
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
        {
            MyLogger.logger.Warning(ex, "Tiendanube: no se pudieron leer las páginas de {Alias}", alias);
            return Fallar(dto, CreateParameterError("No se pudieron leer las páginas de la tienda. Probá de nuevo en un rato."));
        }
    }

    /// <summary>Graba una página: la crea (sin id) o la cambia (con id).</summary>
    public async Task<TiendanubePaginaGrabadaDTO> GuardarPaginaAsync(TiendanubePaginaDTO pagina, CancellationToken ct = default)
    {
        var dto = new TiendanubePaginaGrabadaDTO();
        var (alias, conexion, error) = await TiendaAsync(ct);
        if (error != null) return Fallar(dto, error);

        if (string.IsNullOrWhiteSpace(pagina.Titulo))
            return Fallar(dto, CreateParameterError("Poné el título de la página."));

        // A blank address is built from the title, so «Envíos y devoluciones» goes out as
        // 'envios-y-devoluciones'. The same value is shown in the message if the store rejects the
        // address.
        var direccion = Direccion(string.IsNullOrWhiteSpace(pagina.Direccion) ? pagina.Titulo : pagina.Direccion);
        // La página viaja con su estado de publicación y el texto en el idioma de la tienda.
        var cambios = new
        {
            page = new
            {
                published = pagina.Publicada,
                i18n = new Dictionary<string, object>
                {
                    [Idioma] = new
                    {
                        title = pagina.Titulo.Trim(),
                        content = pagina.Html ?? string.Empty,
                        handle = direccion,
                        seo_title = string.IsNullOrWhiteSpace(pagina.SeoTitulo) ? pagina.Titulo.Trim() : pagina.SeoTitulo.Trim(),
                        seo_description = pagina.SeoDescripcion?.Trim() ?? string.Empty,
                    },
                },
            },
        };

        try
        {
            var api = _app.Api(conexion!.TiendaId, conexion.Token);
            // An id of zero or below means a new page (POST); any positive id changes that page
            // (PUT).
            var nodo = pagina.Id > 0
                ? await api.CambiarAsync($"pages/{pagina.Id}", cambios, ct)
                : await api.CrearAsync("pages", cambios, ct);

            // If the store answers with no object, the page as sent is returned, so the caller
            // always gets a page back.
            dto.Pagina = nodo as JsonObject is { } o ? Pagina(o) : pagina;
            Anotar(alias, $"Página «{dto.Pagina.Titulo}»",
                pagina.Id <= 0 ? $"Se creó{(pagina.Publicada ? " y se publicó" : " como borrador")}: /{dto.Pagina.Direccion}."
                               : "Se cambió en la tienda.");
            return dto;
        }
        catch (TiendanubeApiException ex) when (ex.Definitivo && !ex.SinPermiso)
        {
            // La dirección de la página se arma del título: si ya hay una con esa dirección, se avisa.
            MyLogger.logger.Warning(ex, "Tiendanube: la tienda no aceptó la página de {Alias}", alias);
            // A rejection that mentions 'handle' is taken as a repeated address and shown with the
            // address that was sent.
            return Fallar(dto, CreateParameterError(ex.Message.Contains("handle", StringComparison.OrdinalIgnoreCase)
                ? $"Ya hay una página con la dirección /{direccion}: cambiala."
                : "La tienda no aceptó la página. Revisá el título y la dirección."));
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
        {
            MyLogger.logger.Warning(ex, "Tiendanube: no se pudo grabar la página de {Alias}", alias);
            return Fallar(dto, CreateParameterError("No se pudo hablar con la tienda. Probá de nuevo en un rato."));
        }
    }

    /// <summary>Borra una página de la tienda.</summary>
    public async Task<TiendanubeResultadoDTO> BorrarPaginaAsync(long id, CancellationToken ct = default)
    {
        var dto = new TiendanubeResultadoDTO();
        var (alias, conexion, error) = await TiendaAsync(ct);
        if (error != null) return Fallar(dto, error);

        try
        {
            var api = _app.Api(conexion!.TiendaId, conexion.Token);
            // The page is read before deleting only to name it in the message and the log; if the
            // read gives no object, the id is used as the name.
            var nodo = await api.LeerAsync($"pages/{id}", ct);
            var titulo = nodo as JsonObject is { } o ? Pagina(o).Titulo : id.ToString(CultureInfo.InvariantCulture);

            await api.BorrarAsync($"pages/{id}", ct);
            // 'Hechos' counts what was done: here always one, since a failed delete throws before
            // this line.
            dto.Hechos = 1;
            dto.Mensaje = $"Listo: se borró la página «{titulo}».";
            Anotar(alias, $"Página «{titulo}»", "Se borró de la tienda.");
            return dto;
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
        {
            MyLogger.logger.Warning(ex, "Tiendanube: no se pudo borrar la página {Id} de {Alias}", id, alias);
            return Fallar(dto, CreateParameterError("No se pudo borrar la página. Probá de nuevo en un rato."));
        }
    }

    /// <summary>Pasa al DTO los datos que nos interesan de una página. El texto viene por idioma.</summary>
    private static TiendanubePaginaDTO Pagina(JsonObject n) => new()
    {
        Id = long.TryParse(TiendanubeApp.Texto(n["id"]), out var id) ? id : 0,
        Titulo = Localizado(n["name"]) ?? "Sin título",
        Direccion = Localizado(n["handle"]),
        // Si no viene el indicador, la página se toma como visible.
        Publicada = n["published"]?.GetValueKind() is not JsonValueKind.False,
        Actualizada = TiendanubePedidosErp.Fecha(n["updated_at"]),
        Html = Localizado(n["content"]),
        SeoTitulo = Localizado(n["seo_title"]),
        SeoDescripcion = Localizado(n["seo_description"]),
    };

    // ─────────────────────────────────────────────────────────────────────────
    // El blog
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Las notas del blog, más recientes primero. Si la tienda no tiene blog, se avisa con ‘SinBlog’.
    /// </summary>
    public async Task<TiendanubeBlogDTO> BlogAsync(CancellationToken ct = default)
    {
        var dto = new TiendanubeBlogDTO();
        var (alias, conexion, error) = await TiendaAsync(ct);
        if (error != null) return Fallar(dto, error);

        try
        {
            var api = _app.Api(conexion!.TiendaId, conexion.Token);
            // Every blog call first asks for the blog id; there is no cached id, so each method
            // makes one extra call.
            var blog = await BlogIdAsync(api, ct);
            if (blog == null)
            {
                dto.SinBlog = true;
                return dto;
            }

            // At most 10 batches are read; the batch size is left to the store.
            for (var pagina = 1; pagina <= 10; pagina++)
            {
                var raiz = await api.LeerAsync($"blogs/{blog}/posts?page={pagina}", ct);
                var notas = (raiz?["posts"]?["data"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
                dto.Notas.AddRange(notas.Select(Nota));

                if (notas.Count == 0) break;
                // Stops when 'nextPage' is missing or JSON null; any other value, even a number,
                // means there is more.
                if (raiz?["posts"]?["meta"]?["nextPage"] is not { } siguiente
                    || siguiente.GetValueKind() == JsonValueKind.Null) break;
            }

            // Unpublished notes have no publish date and sort by their last change instead.
            dto.Notas = dto.Notas.OrderByDescending(n => n.PublicadaEl ?? n.Actualizada).ToList();
            return dto;
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
        {
            MyLogger.logger.Warning(ex, "Tiendanube: no se pudo leer el blog de {Alias}", alias);
            return Fallar(dto, CreateParameterError("No se pudo leer el blog de la tienda. Probá de nuevo en un rato."));
        }
    }

    /// <summary>Una nota completa, con el texto de su cuerpo y su SEO, para mostrarla y cambiarla.</summary>
    public async Task<TiendanubeNotaGrabadaDTO> NotaAsync(string id, CancellationToken ct = default)
    {
        var dto = new TiendanubeNotaGrabadaDTO();
        var (alias, conexion, error) = await TiendaAsync(ct);
        if (error != null) return Fallar(dto, error);

        try
        {
            var api = _app.Api(conexion!.TiendaId, conexion.Token);
            var blog = await BlogIdAsync(api, ct);
            // A missing blog and a post that does not come back as an object give the same "not
            // found" answer.
            if (blog == null || await api.LeerAsync($"blogs/{blog}/posts/{Uri.EscapeDataString(id)}", ct) is not JsonObject nodo)
                return Fallar(dto, CreateNotFoundError("Esa nota ya no está en el blog."));

            dto.Nota = Nota(nodo);
            return dto;
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
        {
            MyLogger.logger.Warning(ex, "Tiendanube: no se pudo leer la nota {Id} de {Alias}", id, alias);
            return Fallar(dto, CreateParameterError("No se pudo leer la nota. Probá de nuevo en un rato."));
        }
    }

    /// <summary>
    /// Graba una nota: la crea (sin id) o la cambia (con id). El título, el resumen y el SEO viajan
    /// dentro del ‘metadata’.
    /// </summary>
    public async Task<TiendanubeNotaGrabadaDTO> GuardarNotaAsync(TiendanubeNotaBlogDTO nota, CancellationToken ct = default)
    {
        var dto = new TiendanubeNotaGrabadaDTO();
        var (alias, conexion, error) = await TiendaAsync(ct);
        if (error != null) return Fallar(dto, error);

        if (string.IsNullOrWhiteSpace(nota.Titulo))
            return Fallar(dto, CreateParameterError("Poné el título de la nota."));

        try
        {
            var api = _app.Api(conexion!.TiendaId, conexion.Token);
            var blog = await BlogIdAsync(api, ct);
            if (blog == null)
                return Fallar(dto, CreateParameterError("La tienda no tiene el blog activo: se activa en el panel de Tiendanube."));

            var direccion = Direccion(string.IsNullOrWhiteSpace(nota.Direccion) ? nota.Titulo : nota.Direccion);
            var metadata = new
            {
                language = Idioma,
                title = nota.Titulo.Trim(),
                summary = nota.Resumen?.Trim() ?? string.Empty,
                seo_title = string.IsNullOrWhiteSpace(nota.SeoTitulo) ? nota.Titulo.Trim() : nota.SeoTitulo.Trim(),
                seo_description = nota.SeoDescripcion?.Trim() ?? nota.Resumen?.Trim() ?? string.Empty,
                handle = direccion,
            };

            // El alta va por formulario, con el ‘metadata’ como texto JSON.
            Dictionary<string, string> campos = new()
            {
                ["metadata"] = JsonSerializer.Serialize(metadata),
                ["content"] = nota.Html ?? string.Empty,
                ["published"] = nota.Publicada ? "true" : "false",
            };
            // The cover is only sent when set; on create a blank cover leaves the field out.
            if (!string.IsNullOrWhiteSpace(nota.Portada))
                campos["thumbnail"] = nota.Portada.Trim();

            string? id = nota.Id;
            if (string.IsNullOrWhiteSpace(id))
            {
                var creada = await api.FormularioAsync(HttpMethod.Post, $"blogs/{blog}/posts", campos, ct);
                id = TiendanubeApp.Texto(creada?["post_id"]);
            }
            else
            {
                // El cambio va como JSON; publicarla o despublicarla se pide aparte.
                await api.CambiarAsync($"blogs/{blog}/posts/{Uri.EscapeDataString(id)}", new Dictionary<string, object?>
                {
                    ["metadata"] = metadata,
                    ["content"] = nota.Html ?? string.Empty,
                    ["published"] = nota.Publicada,
                    ["thumbnail"] = string.IsNullOrWhiteSpace(nota.Portada) ? null : nota.Portada.Trim(),
                }, ct);
                // After the change, a second call publishes or unpublishes the post to match
                // 'Publicada'. If it fails, the content change has already been saved.
                await api.ParchearAsync($"blogs/{blog}/posts/{Uri.EscapeDataString(id)}/{(nota.Publicada ? "publish" : "unpublish")}",
                    new { }, ct);
            }

            // Only a create can get here with no id, when the answer had no 'post_id'; a change
            // keeps the id it was given.
            if (string.IsNullOrWhiteSpace(id))
                return Fallar(dto, CreateParameterError("La tienda no devolvió la nota creada."));

            // The note is read again so the caller sees what the store kept, such as its dates and
            // author; if that read fails, the note as sent is returned.
            dto.Nota = await api.LeerAsync($"blogs/{blog}/posts/{Uri.EscapeDataString(id)}", ct) is JsonObject n
                ? Nota(n) : nota;
            Anotar(alias, $"Nota del blog «{nota.Titulo.Trim()}»",
                string.IsNullOrWhiteSpace(nota.Id) ? $"Se creó{(nota.Publicada ? " y se publicó" : " como borrador")}." : "Se cambió en la tienda.");
            return dto;
        }
        catch (TiendanubeApiException ex) when (ex.Definitivo && !ex.SinPermiso)
        {
            MyLogger.logger.Warning(ex, "Tiendanube: la tienda no aceptó la nota del blog de {Alias}", alias);
            return Fallar(dto, CreateParameterError("La tienda no aceptó la nota. Revisá el título, la dirección y la imagen de portada."));
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
        {
            MyLogger.logger.Warning(ex, "Tiendanube: no se pudo grabar la nota del blog de {Alias}", alias);
            return Fallar(dto, CreateParameterError("No se pudo hablar con la tienda. Probá de nuevo en un rato."));
        }
    }

    /// <summary>Borra una nota del blog.</summary>
    public async Task<TiendanubeResultadoDTO> BorrarNotaAsync(string id, CancellationToken ct = default)
    {
        var dto = new TiendanubeResultadoDTO();
        var (alias, conexion, error) = await TiendaAsync(ct);
        if (error != null) return Fallar(dto, error);

        try
        {
            var api = _app.Api(conexion!.TiendaId, conexion.Token);
            var blog = await BlogIdAsync(api, ct);
            if (blog == null)
                return Fallar(dto, CreateParameterError("La tienda no tiene el blog activo."));

            var ruta = $"blogs/{blog}/posts/{Uri.EscapeDataString(id)}";
            // The note is read before deleting only for its title; if the read gives no object,
            // the id is used as the name.
            var titulo = await api.LeerAsync(ruta, ct) is JsonObject n ? Nota(n).Titulo : id;

            await api.BorrarAsync(ruta, ct);
            dto.Hechos = 1;
            dto.Mensaje = $"Listo: se borró la nota «{titulo}».";
            Anotar(alias, $"Nota del blog «{titulo}»", "Se borró de la tienda.");
            return dto;
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
        {
            MyLogger.logger.Warning(ex, "Tiendanube: no se pudo borrar la nota {Id} de {Alias}", id, alias);
            return Fallar(dto, CreateParameterError("No se pudo borrar la nota. Probá de nuevo en un rato."));
        }
    }

    /// <summary>
    /// El id del blog de la tienda, o null si la tienda no tiene blog activo.
    /// </summary>
    private static async Task<string?> BlogIdAsync(TiendanubeApiTienda api, CancellationToken ct)
        => TiendanubeApp.Texto((await api.LeerAsync("blogs", ct))?["blog_id"]);

    /// <summary>Pasa al DTO una nota del blog, en su idioma de la tienda.</summary>
    private static TiendanubeNotaBlogDTO Nota(JsonObject n)
    {
        // Los campos traducibles vienen como lista de {language, …}: se toma el primero en español y,
        // si no lo hay, el primero.
        var traducciones = (n["data"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        // Any language starting with 'es' counts, so 'es', 'es_AR' and 'es_MX' all match; with
        // none, the first translation is used, whatever its language.
        var es = traducciones.FirstOrDefault(t => TiendanubeApp.Texto(t["language"])?.StartsWith("es", StringComparison.OrdinalIgnoreCase) == true)
                 ?? traducciones.FirstOrDefault();

        var publicada = TiendanubePedidosErp.Fecha(n["published_at"]);
        return new TiendanubeNotaBlogDTO
        {
            Id = TiendanubeApp.Texto(n["post_id"]),
            Titulo = TiendanubeApp.Texto(es?["title"]) ?? "Sin título",
            Resumen = TiendanubeApp.Texto(es?["summary"]),
            Direccion = TiendanubeApp.Texto(es?["handle"]),
            Publicada = publicada != null,
            PublicadaEl = publicada,
            Actualizada = TiendanubePedidosErp.Fecha(n["updated_at"]),
            Html = TiendanubeApp.Texto(es?["content"]),
            SeoTitulo = TiendanubeApp.Texto(es?["seo_title"]),
            SeoDescripcion = TiendanubeApp.Texto(es?["seo_description"]),
            Portada = TiendanubeApp.Texto(n["thumbnail"]),
            Autor = TiendanubeApp.Texto(n["author"]?["name"]),
        };
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Los mails que manda la tienda
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>Los mails de la tienda: el asunto y las dos versiones (HTML y texto).</summary>
    public async Task<TiendanubeMailsTiendaDTO> MailsAsync(CancellationToken ct = default)
    {
        var dto = new TiendanubeMailsTiendaDTO();
        var (alias, conexion, error) = await TiendaAsync(ct);
        if (error != null) return Fallar(dto, error);

        try
        {
            var raiz = await _app.Api(conexion!.TiendaId, conexion.Token)
                .LeerAsync("email-templates", ct);
            var mails = (raiz as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
            // Mails keep the order of 'Mails'; types not in that list go after them (index 99) and
            // keep the store's order among themselves, since OrderBy keeps ties in place.
            dto.Mails = mails.Select(Mail).OrderBy(m => Array.FindIndex(Mails, x => x.Tipo == m.Tipo) is var i && i >= 0 ? i : 99).ToList();
            return dto;
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
        {
            MyLogger.logger.Warning(ex, "Tiendanube: no se pudieron leer los mails de {Alias}", alias);
            return Fallar(dto, CreateParameterError("No se pudieron leer los mails de la tienda. Probá de nuevo en un rato."));
        }
    }

    /// <summary>Graba un mail en el idioma de la tienda. El HTML y el texto en blanco quedan como están.</summary>
    public async Task<TiendanubeMailGrabadoDTO> GuardarMailAsync(TiendanubeMailTiendaDTO mail, CancellationToken ct = default)
    {
        var dto = new TiendanubeMailGrabadoDTO();
        var (alias, conexion, error) = await TiendaAsync(ct);
        if (error != null) return Fallar(dto, error);

        if (string.IsNullOrWhiteSpace(mail.Asunto))
            return Fallar(dto, CreateParameterError("Poné el asunto del mail."));

        try
        {
            var api = _app.Api(conexion!.TiendaId, conexion.Token);

            // Se graba en el idioma que ya tiene el asunto en la tienda (‘es’ si no se encuentra).
            // El HTML y el texto en blanco se dejan como están en la tienda.
            var actual = await api.LeerAsync($"email-templates/{mail.Id}", ct) as JsonObject;
            // If the subject has no language keys, the change is sent under 'es'.
            var idioma = ClaveIdioma(actual?["subject"]) ?? "es";
            // A blank HTML or text from the user keeps what the store has; if the store has
            // nothing, an empty text is sent.
            var html = !string.IsNullOrWhiteSpace(mail.Html) ? mail.Html : Localizado(actual?["template_html"]) ?? string.Empty;
            var texto = !string.IsNullOrWhiteSpace(mail.Texto) ? mail.Texto : Localizado(actual?["template_text"]) ?? string.Empty;

            Dictionary<string, object> cambios = new()
            {
                ["html_enabled"] = mail.HtmlHabilitado,
                ["subject"] = new Dictionary<string, string> { [idioma] = mail.Asunto.Trim() },
                ["template_html"] = new Dictionary<string, string> { [idioma] = html },
                ["template_text"] = new Dictionary<string, string> { [idioma] = texto },
            };

            var nodo = await api.CambiarAsync($"email-templates/{mail.Id}", cambios, ct);
            // An answer with no 'subject' is not taken as a mail, and the mail as sent is returned
            // instead.
            dto.Mail = nodo as JsonObject is { } o && o["subject"] != null ? Mail(o) : mail;
            // Id and type are set from the request again because the answer may lack them, which
            // would turn 'Id' into 0 and 'Tipo' into an empty text.
            dto.Mail.Id = mail.Id;
            dto.Mail.Tipo = string.IsNullOrWhiteSpace(dto.Mail.Tipo) ? mail.Tipo : dto.Mail.Tipo;
            dto.Mail.Nombre = Nombre(dto.Mail.Tipo);
            Anotar(alias, $"Mail «{dto.Mail.Nombre}»", "Se cambió el texto que manda la tienda.");
            return dto;
        }
        catch (TiendanubeApiException ex) when (ex.Definitivo && !ex.SinPermiso)
        {
            MyLogger.logger.Warning(ex, "Tiendanube: la tienda no aceptó el mail {Id} de {Alias}", mail.Id, alias);
            // A final rejection of a template is shown as a broken variable between {{ }} or {%
            // %}, the usual reason the store turns one down.
            return Fallar(dto, CreateParameterError("La tienda no aceptó el mail. Revisá que no se haya borrado una variable entre {{ }} o {% %}."));
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
        {
            MyLogger.logger.Warning(ex, "Tiendanube: no se pudo grabar el mail {Id} de {Alias}", mail.Id, alias);
            return Fallar(dto, CreateParameterError("No se pudo hablar con la tienda. Probá de nuevo en un rato."));
        }
    }

    /// <summary>Pasa al DTO un mail de la tienda, en el idioma de la tienda.</summary>
    private static TiendanubeMailTiendaDTO Mail(JsonObject n)
    {
        var tipo = TiendanubeApp.Texto(n["type"]) ?? string.Empty;
        return new TiendanubeMailTiendaDTO
        {
            Id = long.TryParse(TiendanubeApp.Texto(n["id"]), out var id) ? id : 0,
            Tipo = tipo,
            Nombre = Nombre(tipo),
            Asunto = Localizado(n["subject"]),
            Html = Localizado(n["template_html"]),
            Texto = Localizado(n["template_text"]),
            HtmlHabilitado = n["html_enabled"]?.GetValueKind() is not JsonValueKind.False,
        };
    }

    /// <summary>
    /// An unknown type falls back to the default tuple, whose 'Nombre' is null, so the raw type is
    /// shown.
    /// </summary>
    private static string Nombre(string tipo)
        => Mails.FirstOrDefault(m => m.Tipo == tipo).Nombre ?? tipo;

    /// <summary>
    /// El texto de un campo traducible: la tienda lo devuelve o por idioma o directo como un texto,
    /// según el campo y la propia respuesta.
    /// </summary>
    private static string? Localizado(JsonNode? nodo)
    {
        // Fields that are not per-language come through as they are; a JSON null or a missing node
        // goes to 'Texto' unchanged.
        if (nodo is not JsonObject idiomas)
            return TiendanubeApp.Texto(nodo);

        var clave = ClaveIdioma(idiomas);
        // An object with no keys gives null.
        return clave is null ? null : TiendanubeApp.Texto(idiomas[clave]);
    }

    /// <summary>La clave del idioma de la tienda entre los de un campo (‘es_AR’, ‘es’, ‘pt’…).</summary>
    private static string? ClaveIdioma(JsonNode? nodo)
    {
        if (nodo is not JsonObject idiomas)
            return null;

        // Order of preference: the store's exact key ('es_AR'), then any 'es…' key, then the first
        // key there is.
        return idiomas.Select(p => p.Key).FirstOrDefault(k => k.Equals(Idioma, StringComparison.OrdinalIgnoreCase))
               ?? idiomas.Select(p => p.Key).FirstOrDefault(k => k.StartsWith("es", StringComparison.OrdinalIgnoreCase))
               ?? idiomas.Select(p => p.Key).FirstOrDefault();
    }

    /// <summary>
    /// La dirección se arma del texto: «¿Cómo comprar?» pasa a ‘como-comprar’.
    /// Los acentos y los signos se quitan.
    /// </summary>
    private static string Direccion(string texto)
    {
        var sb = new StringBuilder();
        // FormD splits 'é' into 'e' plus a combining accent; the accent is not an ASCII letter and
        // is dropped, which removes accents.
        var normal = texto.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        foreach (var c in normal)
        {
            // Spaces, '-', '/' and '_' become one '-', never two in a row and never at the start;
            // other signs are dropped without a dash, so «¿Qué?» becomes 'que'.
            if (char.IsAsciiLetterOrDigit(c)) sb.Append(c);
            else if (c is ' ' or '-' or '/' or '_' && sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        // The trim removes a dash left at the end. A text with no ASCII letters or digits gives an
        // empty address.
        return sb.ToString().Trim('-');
    }

    /// <summary>Anota lo que se cambió: es contenido, no pedidos ni stock.</summary>
    private void Anotar(string alias, string que, string detalle)
        => _actividad.Registrar(alias, new TiendanubeActividadDTO
        {
            Sentido = TiendanubeSentido.Salida,
            Resultado = TiendanubeResultado.Ok,
            Que = que,
            Detalle = detalle,
            Evento = "contenido",
        });
}
