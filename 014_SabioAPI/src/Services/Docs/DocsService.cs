using System.CodeDom.Compiler;
using System.Text.Json;
using Comunes;
using Microsoft.AspNetCore.Http;
using SabioAPI.Extensions;
using QuataTia.DTOs.Docs;

namespace SabioAPI.Services.Docs;

/// <summary>Entradas, imágenes y publicaciones de la ayuda interna.</summary>
public sealed class DocsService : ServiceErrorBase, IDocsService
{
    private readonly DocsAlmacen almacen;
    private readonly DocsPublicador publicador;
    private readonly DocsEnVivo enVivo;
    private readonly IHttpContextAccessor http;

    /// <summary>Formatos de imagen que acepta el subidor.</summary>
    private static readonly string[] ExtensionesImagen = new[]
    {
        ".png", ".jpg", ".jpeg", ".webp", ".gif"
    };

    /// <summary>Formatos de video que acepta el subidor.</summary>
    private static readonly string[] ExtensionesVideo = new[]
        { ".mp4", ".webm" };

    /// <summary>La imagen más pesada que se acepta.</summary>
    public const int TopeImagenBytes = 50 * 1024 * 1024;

    /// <summary>El video más pesado que se acepta.</summary>
    public const int TopeVideoBytes = 500 * 1024 * 1024;

    /// <summary>El largo del título y del resumen: lo que se lista, no lo que se escribe.</summary>
    public const int LargoTitulo = 160;

    public const int LargoResumen = 400;

    /// <summary>El cuerpo más largo que se acepta.</summary>
    public const int LargoCuerpo = 120_000;

    /// <summary>La acción que se avisa al borrar una entrada, y el estado que pide borrar en lote: no es ninguno de <see cref="DocsEstados"/>.</summary>
    public const string EstadoEliminada = "eliminada";

    /// <summary>Trae el servicio con sus tres piezas y el contexto para saber quién escribe.</summary>
    public DocsService(DocsAlmacen almacen, DocsPublicador publicador,
        DocsEnVivo enVivo, IHttpContextAccessor http)
    {
        this.almacen = almacen;
        this.publicador = publicador;
        this.enVivo = enVivo;
        this.http = http;
    }

    #region editor

    /// <inheritdoc />
    public async Task<DocsAdminListaDTO> ListarAsync(CancellationToken ct = default)
    {
        // The most recently updated entries come first.
        var todas = await this.almacen.TodasAsync(ct);
        return new DocsAdminListaDTO
        {
            Entradas = todas
                .OrderByDescending(e => e.Actualizada)
                .Select(Resumen)
                .ToList(),
        };
    }

    /// <inheritdoc />
    public async Task<DocsEntradaRespuestaDTO> LeerAsync(string id,
        CancellationToken ct = default)
    {
        var entrada = await this.almacen.LeerAsync(id, ct);
        return entrada is null
            ? NoEsta()
            : new DocsEntradaRespuestaDTO { Entrada = entrada };
    }

    /// <inheritdoc />
    public async Task<DocsEntradaRespuestaDTO> CrearAsync(DocsEntradaDTO entrada,
        string autor = null, CancellationToken ct = default)
    {
        // All entries are loaded only so Copiar can check slug collisions.
        var todas = await this.almacen.TodasAsync(ct);
        var ahora = DateTime.Now;
        var nueva = new DocsEntradaDTO
        {
            Id = $"{ahora:yyyyMMdd-HHmmss}-{Random.Shared.Next(4096, 65535):x4}",
            Creada = ahora,
            Autor = string.IsNullOrWhiteSpace(autor) ? this.Usuario() : autor.Trim(),
            Estado = DocsEstados.Borrador,
        };

        var falla = Copiar(entrada, nueva, todas);
        if (falla is not null)
            return Fallo(falla);

        var estado = string.IsNullOrWhiteSpace(entrada.Estado)
            ? DocsEstados.Borrador : entrada.Estado;
        // The state is applied only after Copiar succeeds, so a rejected body never leaves a
        // half-stamped state. The entry starts as Borrador, so an empty requested state keeps it a
        // draft.
        falla = AplicarEstado(nueva, estado, entrada.Programada);
        if (falla is not null)
            return Fallo(falla);

        this.Sellar(nueva, autor);
        await this.almacen.GuardarAsync(nueva, ct);
        if (nueva.Estado is DocsEstados.Publicada or DocsEstados.Programada)
            await this.RepublicarAsync(ct);

        this.Avisar(nueva, "creada");
        return new DocsEntradaRespuestaDTO { Entrada = nueva };
    }

    /// <inheritdoc />
    public async Task<DocsEntradaRespuestaDTO> ModificarAsync(string id,
        DocsEntradaDTO entrada, string quien = null, CancellationToken ct = default)
    {
        var actual = await this.almacen.LeerAsync(id, ct);
        if (actual is null)
            return NoEsta();

        // This is read after the entry itself, because the slug check needs the other entries.
        var todas = await this.almacen.TodasAsync(ct);
        var falla = Copiar(entrada, actual, todas);
        if (falla is not null)
            return Fallo(falla);

        this.Sellar(actual, quien);
        await this.almacen.GuardarAsync(actual, ct);
        if (actual.Estado is DocsEstados.Publicada or DocsEstados.Programada)
            await this.RepublicarAsync(ct);

        this.Avisar(actual, "cambiada");
        return new DocsEntradaRespuestaDTO { Entrada = actual };
    }

    /// <inheritdoc />
    public async Task<DocsEntradaRespuestaDTO> CambiarEstadoAsync(string id,
        DocsCambiarEstadoDTO pedido, string quien = null, CancellationToken ct = default)
    {
        var actual = await this.almacen.LeerAsync(id, ct);
        if (actual is null)
            return NoEsta();

        var antes = actual.Estado;
        var falla = AplicarEstado(actual, pedido.Estado, pedido.Programada);
        if (falla is not null)
            return Fallo(falla);

        this.Sellar(actual, quien);
        await this.almacen.GuardarAsync(actual, ct);

        // Borrador de una pública: el portal tiene que dejar de mostrarla.
        if (antes is DocsEstados.Publicada or DocsEstados.Programada
            || actual.Estado is DocsEstados.Publicada or DocsEstados.Programada)
            await this.RepublicarAsync(ct);

        this.Avisar(actual, "estado");
        return new DocsEntradaRespuestaDTO { Entrada = actual };
    }

    /// <inheritdoc />
    public async Task<DocsEntradaRespuestaDTO> EliminarAsync(string id,
        CancellationToken ct = default)
    {
        var actual = await this.almacen.LeerAsync(id, ct);
        if (actual is null)
            return NoEsta();

        await this.almacen.BorrarAsync(id, ct);

        // Lo que se devuelve es lo leído arriba, con el nombre de quien la quitó,
        // así que la pantalla puede pintar «la borró…».
        actual.ActualizadaPor = this.Usuario();
        // Deleting a published or scheduled entry rebuilds the public copy so it stops being
        // served.
        if (actual.Estado is DocsEstados.Publicada or DocsEstados.Programada)
            await this.RepublicarAsync(ct);

        this.Avisar(actual, EstadoEliminada);
        return new DocsEntradaRespuestaDTO { Entrada = actual };
    }

    /// <inheritdoc />
    public async Task<DocsLoteRespuestaDTO> CambiarEstadoVariasAsync(
        IReadOnlyCollection<string> ids, DocsCambiarEstadoDTO pedido,
        string quien = null, CancellationToken ct = default)
    {
        // «eliminada» no es un estado: pide borrar las entradas.
        var borrar = string.Equals(pedido.Estado?.Trim(), EstadoEliminada, StringComparison.OrdinalIgnoreCase);

        var r = new DocsLoteRespuestaDTO();
        var republicar = false;

        // Un id repetido en el lote se trata una sola vez.
        foreach (var id in ids.Distinct())
        {
            var actual = await this.almacen.LeerAsync(id, ct);
            if (actual is null)
            {
                r.Fallas.Add($"{id}: no existe");
                continue;
            }

            var antes = actual.Estado;
            if (borrar)
            {
                await this.almacen.BorrarAsync(id, ct);
                // The entry is already gone from storage, but the name is set on the in-memory
                // copy so Avisar and the response can say who removed it.
                actual.ActualizadaPor = string.IsNullOrWhiteSpace(quien) ? this.Usuario() : quien.Trim();
            }
            else
            {
                var falla = AplicarEstado(actual, pedido.Estado, pedido.Programada);
                if (falla is not null)
                {
                    r.Fallas.Add($"«{actual.Titulo}»: {falla}");
                    continue;
                }

                this.Sellar(actual, quien);
                await this.almacen.GuardarAsync(actual, ct);
            }

            // The public copy must be rebuilt if an entry was public before, since it has to
            // disappear from the portal, or is public now. A deleted entry only counts through its
            // previous state.
            republicar |= antes is DocsEstados.Publicada or DocsEstados.Programada
                || (!borrar && actual.Estado is DocsEstados.Publicada or DocsEstados.Programada);
            this.Avisar(actual, borrar ? EstadoEliminada : "estado");
            r.Cambiadas.Add(Resumen(actual));
        }

        // The rebuild runs once after the whole batch rather than once per entry.
        if (republicar)
            await this.RepublicarAsync(ct);

        // Nada cambió y algo falló: es un error, no un «listo».
        if (r.Cambiadas.Count is 0 && r.Fallas.Count > 0)
        {
            r.Success = false;
            // Only the first five failures go into the error text, so a large batch yields a
            // bounded message.
            r.Error = CreateParameterError(string.Join(" · ", r.Fallas.Take(5)));
        }

        return r;
    }

    /// <inheritdoc />
    public async Task<DocsArchivoRespuestaDTO> SubirArchivoAsync(DocsSubirArchivoDTO archivo,
        CancellationToken ct = default)
    {
        var extension = Path.GetExtension(archivo.Nombre ?? string.Empty).ToLowerInvariant();
        var esVideo = ExtensionesVideo.Contains(extension);
        if (!esVideo && !ExtensionesImagen.Contains(extension))
            return FalloArchivo("Sólo imágenes (png, jpg, webp, gif) o videos (mp4, webm).");

        byte[] crudo;
        try
        {
            // A null payload becomes an empty string and decodes to zero bytes, which the next
            // check rejects.
            crudo = Convert.FromBase64String(archivo.Base64 ?? string.Empty);
        }
        catch (FormatException)
        {
            return FalloArchivo("El archivo llegó dañado. Probá subirlo de nuevo.");
        }

        if (crudo.Length is 0)
            return FalloArchivo("El archivo está vacío.");

        var tope = esVideo ? TopeVideoBytes : TopeImagenBytes;
        if (crudo.Length > tope)
            return FalloArchivo($"El archivo pasa el tope de {tope / (1024 * 1024)} MB.");

        // The name is cut to 50 characters. A name made only of symbols slugs to empty and falls
        // back to "video" or "imagen".
        var nombre = DocsTexto.Slug(Path.GetFileNameWithoutExtension(archivo.Nombre), 50);
        if (nombre.Length is 0)
            nombre = esVideo ? "video" : "imagen";

        // The key is the slugged name, the time to the second, and two digits from 10–98, for
        // example "factura-24030114150273.png". The ".jpeg" extension is stored as ".jpg".
        var llave = $"{nombre}-{DateTime.Now:yyMMddHHmmss}{Random.Shared.Next(10, 99)}"
            + (extension is ".jpeg" ? ".jpg" : extension);

        var ruta = await this.almacen.GuardarArchivoAsync(llave, crudo, ct);
        return new DocsArchivoRespuestaDTO { Ruta = ruta, EsVideo = esVideo };
    }

    #endregion

    #region señalador

    /// <inheritdoc />
    public async Task<DocsPublicarRespuestaDTO> PublicarAsync(CancellationToken ct = default)
    {
        try
        {
            var publicadas = await this.publicador.PublicarAsync(ct);
            return new DocsPublicarRespuestaDTO
            {
                Publicadas = publicadas,
                Generado = DateTime.Now,
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Un fallo de disco o de permisos se devuelve como error claro, con el detalle adjunto.
            return new DocsPublicarRespuestaDTO
            {
                Success = false,
                Error = CreateGenericError("No se pudo armar la ayuda pública.", ex, 500),
            };
        }
    }

    #endregion

    #region helpers

    /// <summary>Pasa lo que viene del cliente a la entrada grabada, normalizando y validando.</summary>
    private static string Copiar(DocsEntradaDTO de, DocsEntradaDTO a,
        List<DocsEntradaDTO> todas)
    {
        var tipo = (de.Tipo ?? string.Empty).Trim().ToLowerInvariant();
        if (!DocsTipos.Todos.Contains(tipo))
            return "Elegí si es una novedad, una guía o una pregunta.";

        var titulo = (de.Titulo ?? string.Empty).Trim();
        if (titulo.Length < 3)
            return "Falta el título.";
        if (titulo.Length > LargoTitulo)
            return $"El título pasa los {LargoTitulo} caracteres.";

        string clase = null;
        if (tipo is DocsTipos.Novedad)
        {
            clase = string.IsNullOrWhiteSpace(de.Clase)
                ? DocsClases.Mejora : de.Clase.Trim().ToLowerInvariant();
            if (!DocsClases.Todas.Contains(clase))
                return "La clase de la novedad tiene que ser nueva, mejora, corrección o noticia.";
        }

        var resumen = de.Resumen?.Trim();
        // A missing summary passes, and an empty one is stored as null further down.
        if (resumen?.Length > LargoResumen)
            return $"El resumen pasa los {LargoResumen} caracteres.";

        // Line endings are normalized before the length check, so a CRLF body counts one character
        // per line break.
        var cuerpo = (de.Cuerpo ?? string.Empty).Replace("\r\n", "\n");
        if (cuerpo.Length > LargoCuerpo)
            return "El cuerpo es demasiado largo: partilo en dos entradas.";

        // Unknown modules are dropped silently rather than rejected, and duplicates are removed.
        var modulos = (de.Modulos ?? new List<string>())
            .Select(m => DocsModulos.Buscar(m)?.Id)
            .OfType<string>()
            .Distinct()
            .ToList();

        // El slug se deriva del título si no lo escribieron a mano.
        var baseSlug = DocsTexto.Slug(string.IsNullOrWhiteSpace(de.Slug) ? titulo : de.Slug);
        if (!DocsRutas.SlugValido(baseSlug))
            return "La dirección (slug) no es válida.";

        // Si otra entrada del mismo tipo ya usa el slug, se le agrega «-2», «-3»… hasta que quede libre.
        var tomados = todas.Where(e => e.Id != a.Id && e.Tipo == tipo).Select(e => e.Slug).ToHashSet();
        var slug = baseSlug;
        // This appends the first free suffix. If "guia" and "guia-2" are taken by the same type,
        // the result is "guia-3". The entry's own id is excluded, so saving an unchanged entry
        // keeps its slug.
        for (var n = 2; tomados.Contains(slug); n++)
            slug = $"{baseSlug}-{n}";

        var portada = de.Portada?.Trim();
        // A cover must point inside the upload folder and carry a valid file name after it.
        // Anything else, including an external link, is rejected.
        if (!string.IsNullOrEmpty(portada)
            && (!portada.StartsWith(DocsRutas.CarpetaArchivos)
                || !DocsRutas.NombreArchivoValido(portada[DocsRutas.CarpetaArchivos.Length..])))
            return "La portada tiene que ser una imagen subida.";

        a.Tipo = tipo;
        a.Clase = clase;
        a.Titulo = titulo;
        a.Slug = slug;
        a.Resumen = string.IsNullOrEmpty(resumen) ? null : resumen;
        a.Cuerpo = cuerpo;
        a.Modulos = modulos;
        a.Pantallas = (de.Pantallas ?? new List<string>())
            .Select(p => p.Trim())
            .Where(p => p.Length is > 0 and <= 60)
            .Distinct()
            .ToList();
        a.Destacada = de.Destacada;
        // Order is clamped to 0–9999 instead of rejected, so -5 becomes 0.
        a.Orden = Math.Clamp(de.Orden, 0, 9999);
        a.Portada = string.IsNullOrEmpty(portada) ? null : portada;
        // An empty Origen keeps the stored value instead of clearing it, unlike Notas and Resumen.
        a.Origen = string.IsNullOrWhiteSpace(de.Origen) ? a.Origen : de.Origen.Trim();
        a.Notas = string.IsNullOrWhiteSpace(de.Notas) ? null : de.Notas.Trim();
        a.Empresas = DocsPrivado.NormalizarVisibles(de.Empresas);
        a.Producto = DocsProductos.Buscar(de.Producto)?.Id;
        return null;
    }

    /// <summary>Aplica el estado pedido a la entrada, devolviendo el motivo si no se puede.</summary>
    private static string AplicarEstado(DocsEntradaDTO entrada, string estado,
        DateTime? programada)
    {
        estado = (estado ?? string.Empty).Trim().ToLowerInvariant();
        if (!DocsEstados.Todos.Contains(estado))
            return "Estado desconocido.";

        switch (estado)
        {
            case DocsEstados.Programada:
                // The time must be more than one minute ahead. A missing or too-close time is
                // rejected before anything on the entry changes.
                if (programada is null
                    || programada <= DateTime.Now.AddMinutes(1))
                    return "Elegí una fecha y hora futuras para publicarla.";
                entrada.Programada = programada;
                break;
            case DocsEstados.Publicada:
                entrada.Programada = null;
                // La primera publicación fija la fecha; volver a publicar no la cambia.
                entrada.Publicada ??= DateTime.Now;
                break;
            default:
                entrada.Programada = null;
                break;
        }

        entrada.Estado = estado;
        return null;
    }

    /// <summary>Lo que dicen la lista y el buscador: sin el cuerpo.</summary>
    private static DocsEntradaResumenDTO Resumen(DocsEntradaDTO e)
        => new()
        {
            Id = e.Id,
            Tipo = e.Tipo,
            Clase = e.Clase,
            Titulo = e.Titulo,
            Slug = e.Slug,
            Modulos = e.Modulos,
            Estado = e.Estado,
            Programada = e.Programada,
            Publicada = e.Publicada,
            Actualizada = e.Actualizada,
            Autor = e.Autor,
            Destacada = e.Destacada,
            Empresas = e.Empresas,
            Orden = e.Orden,
            Producto = e.Producto,
        };

    /// <summary>Marca la entrada como últimamente tocada.</summary>
    private void Sellar(DocsEntradaDTO entrada, string quien = null)
    {
        entrada.Actualizada = DateTime.Now;
        entrada.ActualizadaPor = string.IsNullOrWhiteSpace(quien) ? this.Usuario() : quien.Trim();
    }

    /// <summary>Le avisa a las pantallas abiertas que algo cambió, sin esperar al próximo refresco.</summary>
    private void Avisar(DocsEntradaDTO entrada, string accion)
        => this.enVivo.Publicar(new DocsCambioDTO
        {
            Id = entrada.Id,
            Accion = accion,
            Quien = entrada.ActualizadaPor ?? this.Usuario(),
            Titulo = entrada.Titulo,
        });

    /// <summary>Rearma la copia que sirve al portal. Si falla, la entrada ya quedó en disco y se deja un aviso en el registro, sin tirar la sesión.</summary>
    private async Task RepublicarAsync(CancellationToken ct)
    {
        try
        {
            await this.publicador.PublicarAsync(ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only disk and permission errors are swallowed here. Any other exception reaches the
            // caller after the entry has already been saved.
            MyLogger.logger.Warning(ex, "Docs: la entrada se grabó pero la copia pública no se pudo rearmar");
        }
    }

    /// <summary>Quién está escribiendo: el usuario del token, o Sabio si no hay ninguno.</summary>
    private string Usuario()
        => this.http.HttpContext?.User.GetUser() is { Length: > 0 } nombre
            ? nombre : "Sabio";

    private static DocsEntradaRespuestaDTO NoEsta()
        => new() { Success = false, Error = CreateNotFoundError("Esa entrada no existe (¿la borró alguien?).") };

    private static DocsEntradaRespuestaDTO Fallo(string motivo)
        => new() { Success = false, Error = CreateParameterError(motivo) };

    private static DocsArchivoRespuestaDTO FalloArchivo(string motivo)
        => new() { Success = false, Error = CreateParameterError(motivo) };

    #endregion
}
