using System.Text.RegularExpressions;
using Comunes;
using QuataTia.DTOs.WhatsApp;

namespace SabioAPI.Services.WhatsApp;

/// <summary>
/// Describe el contenido de un mensaje entrante de WhatsApp a partir del payload de Zernio.
///
/// Zernio manda el texto en "text" y, aparte, los adjuntos en una lista "attachments".
/// El tipo de adjunto y el texto de respaldo se deducen aquí.
/// </summary>
public static partial class ContenidoMensajeWhatsApp
{
    public static ContenidoWhatsApp? Describir(ZernioWebhookMensajeDTO mensaje)
    {
        return Describir(mensaje.Text, mensaje.Attachments);
    }

    public static ContenidoWhatsApp? Describir(ZernioMensajeDTO mensaje)
    {
        return Describir(mensaje.Message, mensaje.Attachments);
    }

    /// <summary>
    /// Adjuntos extra de un mensaje que llegó con más de uno.
    /// El primero ya se muestra con el texto del mensaje; cada uno de los demás se
    /// describe por separado.
    /// </summary>
    public static List<ContenidoWhatsApp> AdjuntosExtra(List<ZernioAdjuntoDTO> adjuntos)
    {
        // The URL-less filter must match Describir's choice of the first attachment, or the
        // skipped item would not be the one already shown.
        return adjuntos
            .Where(a => !string.IsNullOrWhiteSpace(a.Url))
            .Skip(1)
            .Select(a =>
            {
                string tipo = TipoMedia(a.Type);
                string texto = !string.IsNullOrWhiteSpace(a.Filename) ? a.Filename! : EtiquetaPorDefecto(tipo);
                // Extra attachments carry no MIME-based type; every type besides image, sticker,
                // video and audio is treated as a document.
                return new ContenidoWhatsApp(texto, tipo, a.Filename, a.Url, a.MimeType);
            })
            .ToList();
    }

    /// <summary>
    /// Id único para un adjunto extra: el id del mensaje seguido de <c>#n</c>.
    /// Sin id de mensaje no hay id.
    /// </summary>
    public static string? IdAdjuntoExtra(string? idMensaje, int orden)
    {
        if (string.IsNullOrWhiteSpace(idMensaje))
        {
            return null;
        }

        return $"{idMensaje}#{orden}";
    }

    private static ContenidoWhatsApp? Describir(string? texto, List<ZernioAdjuntoDTO> adjuntos)
    {
        string? textoLimpio = texto?.Trim();
        // Attachments without a URL are ignored. If every attachment lacks one, the message falls
        // back to text only.
        ZernioAdjuntoDTO? primer = adjuntos.FirstOrDefault(a => !string.IsNullOrWhiteSpace(a.Url));

        if (primer != null)
        {
            string tipomedia = TipoMedia(primer.Type);
            string? nombreArchivo = primer.Filename;
            // Precedence for the visible text: message text, then file name, then a label such as
            // "[Documento]".
            string visible = !string.IsNullOrWhiteSpace(textoLimpio)
                ? textoLimpio
                : !string.IsNullOrWhiteSpace(nombreArchivo) ? nombreArchivo : EtiquetaPorDefecto(tipomedia);
            return new ContenidoWhatsApp(visible, tipomedia, nombreArchivo, primer.Url, primer.MimeType);
        }

        if (!string.IsNullOrWhiteSpace(textoLimpio))
        {
            return new ContenidoWhatsApp(textoLimpio, "texto");
        }

        // Sin texto ni adjunto no hay nada que guardar.
        return null;
    }

    private static string TipoMedia(string? tipo)
    {
        string valor = (tipo ?? string.Empty).ToLowerInvariant();
        return valor switch
        {
            "image" => "imagen",
            "sticker" => "imagen",
            "video" => "video",
            "audio" => "audio",
            _ => "documento"
        };
    }

    /// <summary>
    /// Nombre real de los documentos que llegan sin nombre en el webhook.
    ///
    /// Se busca el mismo mensaje en el historial de la conversación, con un reintento
    /// corto. Si no aparece nada (falla la lectura, o el adjunto sigue sin nombre), el
    /// mensaje se devuelve igual, sin nombre.
    /// </summary>
    public static async Task<ContenidoWhatsApp> ConNombreDelHistorialAsync(
        IZernioApiClient zernio, ContenidoWhatsApp contenido,
        string? conversacion, string? id, string? idPlataforma, CancellationToken ct)
    {
        // Only unnamed documents with a known conversation trigger the history lookup. Other
        // content is returned untouched, with no remote call.
        if (contenido.Tipomedia != "documento"
            || !string.IsNullOrWhiteSpace(contenido.NombreArchivo)
            || string.IsNullOrWhiteSpace(conversacion))
        {
            return contenido;
        }

        try
        {
            int intentos = 2;
            int intento = 0;
            while (intento < intentos)
            {
                if (intento > 0)
                {
                    // One 1.5 s wait before the second and last read. The delay honours
                    // cancellation.
                    await Task.Delay(1500, ct);
                }

                // Only the last 30 messages are scanned, so an older message is never found.
                string? nombre = NombreEnHistorial(await zernio.ListarMensajesAsync(conversacion, 30, ct), id, idPlataforma);
                if (!string.IsNullOrWhiteSpace(nombre))
                {
                    // Si el texto visible era la etiqueta por defecto, pasa a ser el nombre del archivo.
                    bool textoPorDefecto = contenido.Texto == EtiquetaPorDefecto(contenido.Tipomedia);
                    return contenido with
                    {
                        NombreArchivo = nombre,
                        Texto = textoPorDefecto ? nombre : contenido.Texto
                    };
                }

                intento++;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            MyLogger.logger.Warning(ex, "[Zernio] No se pudo leer el nombre del documento del mensaje {Mensaje}", id);
        }

        return contenido;
    }

    /// <summary>
    /// Nombre del documento buscado entre los mensajes del historial.
    /// El id del historial puede traer un sufijo tras "/" que el webhook no conoce,
    /// por eso también se compara por prefijo.
    /// </summary>
    public static string? NombreEnHistorial(IEnumerable<ZernioMensajeDTO> mensajes, params string?[] ids)
    {
        // Null or blank ids are dropped, so if none is given, nothing matches.
        HashSet<string> buscados = ids.Where(i => !string.IsNullOrWhiteSpace(i)).Select(i => i!).ToHashSet(StringComparer.Ordinal);

        ZernioMensajeDTO? encontrado = mensajes.FirstOrDefault(m =>
            m.Id != null
            && (buscados.Contains(m.Id) || buscados.Any(buscado => m.Id.StartsWith(buscado + "/", StringComparison.Ordinal))));

        // Returns the first attachment that yields a name, either its own file name or one
        // recovered from its URL.
        return encontrado?.Attachments.Select(NombreDelAdjunto).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
    }

    /// <summary>
    /// El adjunto a veces no trae el nombre aunque el archivo tiene uno. Si falta, se
    /// intenta sacarlo del enlace de almacenamiento de Zernio, que lo lleva adentro.
    /// </summary>
    public static string? NombreDelAdjunto(ZernioAdjuntoDTO adjunto)
    {
        return string.IsNullOrWhiteSpace(adjunto.Filename)
            ? NombreEnEnlace(adjunto.Url)
            : adjunto.Filename;
    }

    /// <summary>
    /// "…/temp/1780360436558_74cfc3bf_Sabio_Demo_Cotizacion_ACM003000.pdf" →
    /// "Sabio Demo Cotizacion ACM003000.pdf". Los guiones bajos se devuelven a espacios.
    /// </summary>
    public static string? NombreEnEnlace(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? enlace))
        {
            return null;
        }

        // The pattern expects "/temp/<digits>_<hex>_<name>.<ext of 1–8 chars>" at the end of the
        // path. Any other link gives null.
        Match match = EnlaceDeAlmacenamiento().Match(enlace.AbsolutePath);
        // Percent-escapes are decoded before underscores become spaces, so an encoded underscore
        // also turns into a space.
        return match.Success ? Uri.UnescapeDataString(match.Groups[1].Value).Replace('_', ' ') : null;
    }

    [GeneratedRegex(@"/temp/\d+_[0-9a-f]+_([^/]+\.[A-Za-z0-9]{1,8})$")]
    private static partial Regex EnlaceDeAlmacenamiento();

    private static string EtiquetaPorDefecto(string tipomedia) => tipomedia switch
    {
        "imagen" => "[Imagen]",
        "audio" => "[Audio]",
        "video" => "[Video]",
        _ => "[Documento]"
    };
}

/// <summary>Lo que un contacto le mandó por WhatsApp, listo para guardar.</summary>
public record ContenidoWhatsApp(
    string Texto,
    string Tipomedia,
    string? NombreArchivo = null,
    string? UrlAdjunto = null,
    string? MimeType = null)
{
    /// <summary>
    /// Any media type other than "texto" counts as an attachment, including documents whose name
    /// was never found.
    /// </summary>
    public bool TieneAdjunto => Tipomedia != "texto";
}
