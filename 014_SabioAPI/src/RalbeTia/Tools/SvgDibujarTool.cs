/*
 * Implements an agent tool that decodes the images attached to the current turn and, when the
 * model sends an SVG, rasterizes it at the originals' scale on one or two backgrounds. Each SVG is
 * stored as a named draft for the conversation, and the tool returns one PNG sheet with the
 * originals on top and the drawings below. ExecuteAsync resolves the originals first, then
 * branches: without svg, Mirar only shows them; with svg, Dibujar renders, saves through the
 * injected SvgBorradores and reports back. Bitmaps are disposed in finally blocks after the PNG
 * has been encoded, so both results are built synchronously before returning.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SabioAPI.RalbeTia.Documentos;
using RalbeTia.Sdk.Multimodal;
using RalbeTia.Sdk.Providers;
using RalbeTia.Sdk.Tools;
using SkiaSharp;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// El swarm de logos SVG dibuja lo que escribe y MIRA el resultado contra el original subido.
///
/// Va aparte de <see cref="SvgBorradoresTool"/> a propósito: aquí cada logo es un archivo con su nombre
/// —`icono.svg`, no «el dibujo»— y el modelo lo ve dibujado debajo del original, a la misma escala. El pintado y la
/// regla de unidades, en <see cref="SvgDibujo"/>.
/// </summary>
public sealed class SvgDibujarTool(SvgBorradores borradores) : IAgentTool
{
    public const string ToolName = "svg_dibujar";

    // Si las dos comparaciones fuesen iguales no serviría para detectar errores de contraste.
    private static readonly SKColor Claro = SKColors.White;
    /// <summary>
    /// Dark background for 'oscuro' and the second panel of 'ambos'; Dibujar picks it by default
    /// for names containing -white.
    /// </summary>
    private static readonly SKColor Oscuro = new(29, 36, 33);

    /// <summary>
    /// Draft store shared across calls; Dibujar keys it by the principal's alias, user and session
    /// id.
    /// </summary>
    private readonly SvgBorradores borradores = borradores;

    /// <summary>
    /// The description is the model's only manual: call first without svg, reuse the same name to
    /// overwrite, write text as plain &lt;text&gt;. The schema marks nothing as required, so
    /// Dibujar checks nombre itself.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            """
            Guarda un SVG con su nombre de archivo y te lo muestra dibujado debajo del original que subió el usuario, a la
            misma escala, para compararlos. Sin `svg`, te muestra sólo los originales, grandes: empezá por ahí.
            Escribí el texto con <text> normales (font-family, font-size, font-weight, letter-spacing, text-anchor, y
            textLength si tiene que ocupar un ancho justo): esta tool los pasa a curvas con las fuentes del servidor. Un
            <text> por renglón, sin <tspan>. La raíz lleva xmlns y viewBox; nada de afuera (imágenes por URL, scripts).
            Volvé a llamarla con el mismo nombre para corregir: queda la última versión. Es tool del especialista de logos
            en SVG: si tenés `llamar_specialist` con `logos_svg`, delegale el pedido entero.
            """,
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["nombre"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Nombre del archivo, como lo espera el portal: logo-horizontal.svg, logo-horizontal-white.svg, logo-vertical.svg, icono.svg…",
                },
                ["svg"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "El SVG completo. Sin él, sólo se muestran los originales.",
                },
                ["original"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Contra qué imagen comparar: A1, A2 o su nombre. Default: todas las imágenes del pedido.",
                },
                ["fondo"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray { "claro", "oscuro", "ambos" },
                    ["description"] = "Sobre qué fondo dibujarlo. Las versiones -white, sobre oscuro. Default claro.",
                },
            },
        },
        Category = ToolCategory.ReadOnly,
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(4000, 60),
    };

    public string DescribeCall(JsonElement arguments)
    {
        // Short progress label; a null or empty svg means the look-only call.
        var svg = ToolArguments.GetString(arguments, "svg");
        return string.IsNullOrEmpty(svg) ? "Mirando la imagen original" : "Dibujando " + ToolArguments.GetString(arguments, "nombre");
    }

    public Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // Resolved before branching, so a bad `original` reference is reported even on a look-only
        // call; on error the list is empty and nothing needs disposing.
        var originales = Originales(context, ToolArguments.GetString(arguments, "original"), out var error);
        if (error != null)
        {
            return Task.FromResult(ToolResult.Error(error));
        }

        var svg = ToolArguments.GetString(arguments, "svg");
        try
        {
            // Both branches encode their sheet to PNG bytes before returning, which is what lets
            // the finally block dispose the originals right after.
            return Task.FromResult(string.IsNullOrWhiteSpace(svg) ? Mirar(originales) : Dibujar(arguments, svg, originales, context));
        }
        finally
        {
            foreach (var (_, imagen) in originales)
            {
                imagen.Dispose();
            }
        }
    }

    private static ToolResult Mirar(IReadOnlyList<(string Id, SKBitmap Imagen)> originales)
    {
        // Also reached when a resolved attachment could not be decoded, since Originales drops
        // those without an error.
        if (originales.Count == 0)
        {
            return ToolResult.Error("No hay una imagen en el pedido para mirar. Si el usuario la subió antes, que la vuelva a adjuntar.");
        }

        var texto = new StringBuilder("Originales, de arriba abajo:\n");
        foreach (var (id, imagen) in originales)
        {
            // Each entry reads like "- A1 «logo.png»: 800×400 px", using the label built in
            // Originales.
            texto.Append("- ").Append(id).Append(": ").Append(imagen.Width).Append('×').Append(imagen.Height).Append(" px\n");
        }

        texto.Append("Dibujá con `svg` y el nombre de archivo; vas a verlo debajo del original.");
        return new ToolResult
        {
            ModelContent = texto.ToString(),
            // Como lámina: una sola llamada por pasada, esté el original solo o con un borrador debajo; y sin el
            // original, el borrador no se compara contra nada.
            Imagenes = [Png(SvgDibujo.Lamina(originales.Select(o => (o.Imagen, SKColors.White)).ToList()))],
        };
    }

    private ToolResult Dibujar(
        JsonElement arguments,
        string svg,
        IReadOnlyList<(string Id, SKBitmap Imagen)> originales,
        ToolExecutionContext context)
    {
        // Sanitized name, or null when nothing usable remains after cleaning.
        var nombre = Nombre(ToolArguments.GetString(arguments, "nombre"));
        if (nombre == null)
        {
            return ToolResult.Error("Falta `nombre`: el nombre de archivo, como logo-horizontal.svg o icono.svg.");
        }

        // Preparar yields either a prepared Svg or an Error, plus the viewBox size and warnings
        // used below.
        var preparado = SvgDibujo.Preparar(svg);
        if (preparado.Svg == null)
        {
            return ToolResult.Error(preparado.Error!);
        }

        // Por defecto, dibujarlo sobre su fondo: si es -white y sólo se lo vio sobre blanco, el error de transformar
        // el blanco en otro color pasa desapercibido.
        var fondo = ToolArguments.GetString(arguments, "fondo") ?? (nombre.Contains("-white", StringComparison.OrdinalIgnoreCase) ? "oscuro" : "claro");
        // Arriba van los originales que subió el usuario: la única referencia visual del logo.
        var comparaciones = new List<(SKBitmap, SKColor)>(originales.Select(o => (o.Imagen, SKColors.White)));
        // Only the rendered drawings are owned here and disposed in finally; the originals placed
        // in comparaciones belong to ExecuteAsync.
        var dibujos = new List<SKBitmap>();
        try
        {
            // Al ancho del original más grande, con un mínimo de 600 px: así el dibujo y el original comparten escala.
            var ancho = originales.Count > 0 ? originales.Max(o => o.Imagen.Width) : 1200;
            // Example: originals 400 px wide raise to 600; a 300×100 viewBox gives escala 2 and a
            // 600×200 px drawing. Without originals the target width is 1200.
            var escala = Math.Max(ancho, 600) / preparado.Ancho;
            var anchoPx = (int)Math.Ceiling(preparado.Ancho * escala);
            var altoPx = (int)Math.Ceiling(preparado.Alto * escala);
            // Any fondo other than "ambos" or "oscuro", including an unexpected string, renders on
            // light only.
            SKColor[] colores = fondo switch
            {
                "ambos" => [Claro, Oscuro],
                "oscuro" => [Oscuro],
                _ => [Claro],
            };
            foreach (var color in colores)
            {
                // One bitmap per background, appended after the originals so the sheet shows them
                // below.
                var imagen = SvgDibujo.Dibujar(preparado.Svg!, anchoPx, altoPx, color);
                dibujos.Add(imagen);
                comparaciones.Add((imagen, color));
            }

            // Saved only after every background rendered without throwing, so an SVG that fails to
            // draw is never stored; a storage error ends the call.
            var error = borradores.Guardar(context.Principal.Alias, context.Principal.Usuario, context.Emitter.SessionId, new SvgBorradores.Borrador(
                nombre,
                preparado.Svg!,
                preparado.Ancho,
                preparado.Alto,
                DateTime.UtcNow));
            if (error != null)
            {
                return ToolResult.Error(error);
            }

            var texto = new StringBuilder();
            // Length counts characters, so 2560 characters reads "2.5 KB"; Num prints a 300 ×
            // 100.5 viewBox as "300×100.5".
            texto.Append($"Guardado {nombre} ({preparado.Svg!.Length / 1024.0:0.#} KB, viewBox {Num(preparado.Ancho)}×{Num(preparado.Alto)}). ");
            texto.Append(originales.Count > 0
                ? "En la imagen: arriba " + string.Join(", ", originales.Select(o => o.Id)) + "; abajo tu SVG"
                : "En la imagen: tu SVG");
            texto.Append(fondo == "ambos" ? " sobre fondo claro y oscuro." : fondo == "oscuro" ? " sobre fondo oscuro." : " sobre fondo claro.");
            texto.Append(" Compará forma, proporciones, grosores, colores y texto; corregí con el mismo nombre hasta que sea igual.");
            foreach (var aviso in preparado.Avisos)
            {
                texto.Append("\nAviso: ").Append(aviso);
            }

            // Lists every draft of this conversation, so the model sees which file names already
            // exist.
            var charla = borradores.DeLaCharla(context.Principal.Alias, context.Principal.Usuario, context.Emitter.SessionId);
            texto.Append("\nArchivos de esta charla: ").Append(string.Join(", ", charla.Select(b => b.Nombre))).Append('.');

            // Facts carries the stored name and the character count of the saved SVG.
            return new ToolResult
            {
                ModelContent = texto.ToString(),
                Imagenes = [Png(SvgDibujo.Lamina(comparaciones))],
                Facts = new Dictionary<string, object>
                {
                    ["archivo"] = nombre,
                    ["bytes"] = preparado.Svg!.Length,
                },
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded from the filter and propagates; any other failure while
            // drawing becomes a tool error naming the supported elements.
            return ToolResult.Error("El SVG no se pudo dibujar: " + ex.Message + ". Revisá que sean formas comunes (path, rect, ellipse, circle, g, linearGradient).");
        }
        finally
        {
            foreach (var dibujo in dibujos)
            {
                dibujo.Dispose();
            }
        }
    }

    /// <summary>
    /// La imagen contra la que comparar, decodificada: `A1` o su nombre referencian un archivo del mensaje actual;
    /// sin pedido, todas las imágenes del turno. Error si el pedido apunta a algo que no existe.
    /// </summary>
    private static List<(string Id, SKBitmap Imagen)> Originales(ToolExecutionContext context, string? pedido, out string? error)
    {
        error = null;
        // Numbers the turn's attachments with ids such as A1, which Resolver matches by id or file
        // name.
        var archivos = ArchivosDelTurno.Numerar(context.Attachments, []);
        List<ArchivoNumerado> elegidos;
        if (!string.IsNullOrWhiteSpace(pedido))
        {
            var uno = ArchivosDelTurno.Resolver(archivos, pedido);
            // An explicit request selects at most one attachment, image or not; decoding decides
            // below whether it is usable.
            elegidos = uno == null ? [] : [uno];
        }
        else
        {
            // Without a request, only image-like attachments are taken.
            elegidos = archivos.Where(n => EsImagen(n.Archivo)).ToList();
        }

        // The error is raised only for an explicit request that matched nothing; listing the
        // available ids lets the model retry.
        if (!string.IsNullOrWhiteSpace(pedido) && elegidos.Count == 0)
        {
            error = "No encuentro «" + pedido + "» entre los archivos del pedido: " + (archivos.Count == 0 ? "no vino ninguno." : string.Join(", ", archivos.Select(n => n.Id + " «" + n.Archivo.FileName + "»")) + ".");
            return [];
        }

        var imagenes = new List<(string, SKBitmap)>();
        foreach (var numerado in elegidos)
        {
            try
            {
                // Invalid base64 throws FormatException, caught below so one bad attachment does
                // not stop the rest.
                var bytes = Convert.FromBase64String(numerado.Archivo.Base64Content);
                // A null result means the content could not be decoded as an image; it is skipped
                // without error.
                var imagen = SvgDibujo.Original(bytes, numerado.Archivo.MimeType, numerado.Archivo.FileName);
                if (imagen != null)
                {
                    // Label such as A1 «logo.png», used in both Mirar's list and Dibujar's
                    // summary.
                    imagenes.Add((numerado.Id + " «" + numerado.Archivo.FileName + "»", imagen));
                }
            }
            catch (FormatException)
            {
                // Contenido que no es base64 válido: se saltea.
            }
        }

        return imagenes;
    }

    /// <summary>
    /// Any one of kind, MIME prefix or file extension is enough to count as an image.
    /// </summary>
    private static bool EsImagen(AgentAttachment archivo) =>
        archivo.Kind == AgentAttachmentKind.Imagen
        || archivo.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
        || Path.GetExtension(archivo.FileName).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".webp" or ".gif" or ".svg";

    /// <summary>
    /// Saneo del nombre de archivo: en minúsculas, sólo letras, dígitos, '-', '.' y '_', y siempre con extensión .svg.
    /// </summary>
    private static string? Nombre(string? pedido)
    {
        if (string.IsNullOrWhiteSpace(pedido))
        {
            return null;
        }

        // Path.GetFileName drops directory parts first; then every other character becomes '-',
        // e.g. "Logo Horizontal.SVG" becomes "logo-horizontal.svg".
        var limpio = new string(Path.GetFileName(pedido.Trim()).Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? char.ToLowerInvariant(c) : '-').ToArray());
        if (limpio.EndsWith(".svg", StringComparison.Ordinal))
        {
            // Strips the extension so it is added exactly once below, e.g. "logo-horizontal".
            limpio = limpio[..^4];
        }

        // A name made only of dashes and dots empties out here and returns null; "icono" becomes
        // "icono.svg".
        limpio = limpio.Trim('-', '.');
        return limpio.Length == 0 ? null : limpio + ".svg";
    }

    /// <summary>
    /// Wraps the encoded PNG as a base64 image block the model can see.
    /// </summary>
    private static ModelContentBlock.Archivo Png(byte[] png) => new("image/png", Convert.ToBase64String(png));

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator regardless of server locale; 12.345
    /// prints "12.35".
    /// </summary>
    private static string Num(float valor) => valor.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
}
