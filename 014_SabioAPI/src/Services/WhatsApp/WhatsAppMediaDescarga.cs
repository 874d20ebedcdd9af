using SabioAPI.Interfaces.CRM;

namespace SabioAPI.Services.WhatsApp;

/// <summary>
/// Resuelve un adjunto entrante de WhatsApp a un <see cref="MediaPendienteCrm"/>
/// listo para el CRM.
/// </summary>
public static class WhatsAppMediaDescarga
{
    public static async Task<MediaPendienteCrm?> DescargarAsync(
        IZernioApiClient zernio, ContenidoWhatsApp contenido, CancellationToken ct)
    {
        // Without a URL there is nothing to fetch, so messages without an attachment give null.
        if (!contenido.TieneAdjunto || string.IsNullOrWhiteSpace(contenido.UrlAdjunto))
            return null;

        AdjuntoWhatsApp? adjunto = await zernio.DescargarMediaAsync(contenido.UrlAdjunto, ct);
        // An empty body is treated like a failed download, so nothing with zero bytes reaches the
        // CRM.
        if (adjunto is null || adjunto.Contenido.Length == 0)
            return null;

        // El nombre del documento manda sobre el MIME para las extensiones ambiguas (.docx/.xlsx);
        // el MIME lo confirma. Si ninguno aporta, extensión por defecto del tipo de medio.
        string? nombre = contenido.NombreArchivo ?? adjunto.NombreArchivo;
        // For documents, a usable extension from the file name wins. Otherwise the provider's MIME
        // is used, unless it is null or "application/octet-stream", in which case the MIME
        // declared in the message is preferred. Example: a document named "Informe.XLSX" gives
        // "xlsx" whatever the MIME says.
        string extension = contenido.Tipomedia == "documento"
                           && ExtensionDelNombre(nombre) is { } desNombre
            ? desNombre
            : ResolverExtension(adjunto.MimeType is null or "application/octet-stream"
                                    ? contenido.MimeType ?? adjunto.MimeType
                                    : adjunto.MimeType,
                                ExtensionPorDefecto(contenido));

        return new MediaPendienteCrm(adjunto.Contenido, extension, contenido.Tipomedia, nombre);
    }

    /// <summary>Extensión del nombre de archivo (minúsculas, sin punto); <c>null</c> si no hay o es absurda.</summary>
    private static string? ExtensionDelNombre(string? nombre)
    {
        // Path.GetExtension keeps only the text after the last dot, so "a.b.PDF" becomes "pdf".
        string ext = Path.GetExtension(nombre ?? string.Empty).TrimStart('.').ToLowerInvariant();
        // Accepts only 1 to 8 ASCII letters or digits, so "foto.jpeg" gives "jpeg", while
        // "a.tar-gz" and a name with no dot give null.
        return ext.Length is > 0 and <= 8 && ext.All(char.IsAsciiLetterOrDigit) ? ext : null;
    }

    /// <summary>Extensión cuando ni nombre ni MIME aportan una usable.</summary>
    private static string ExtensionPorDefecto(ContenidoWhatsApp contenido) =>
        contenido.Tipomedia switch
        {
            "documento" => Path.GetExtension(contenido.NombreArchivo ?? string.Empty).TrimStart('.') is var ext && !string.IsNullOrWhiteSpace(ext) ? ext : "bin",
            "imagen"    => "jpg",
            "audio"     => "ogg",
            "video"     => "mp4",
            _           => "bin"
        };

    /// <summary>
    /// Mapea un MIME type ("image/jpeg", "application/pdf", "audio/ogg; codecs=opus"…) a una
    /// extensión. Si no se reconoce, devuelve el subtipo tal cual.
    /// </summary>
    private static string ResolverExtension(string? mimeType, string fallback)
    {
        if (string.IsNullOrWhiteSpace(mimeType))
            return fallback;

        // Quedarse con la parte del subtipo y descartar parámetros ("; codecs=opus").
        string subtipo = mimeType.Split('/').LastOrDefault()?.Split(';').FirstOrDefault()?.Trim() ?? fallback;

        // Only a few subtypes are renamed; any other non-empty subtype, such as "pdf" or "png", is
        // returned unchanged and becomes the extension, so it can be long or contain dots or plus
        // signs.
        return subtipo switch
        {
            "jpeg" => "jpg",
            "mpeg" => "mp3",
            "ogg" => "ogg",
            "quicktime" => "mov",
            "3gpp" => "3gp",
            "plain" => "txt",
            "vnd.openxmlformats-officedocument.wordprocessingml.document" => "docx",
            "vnd.openxmlformats-officedocument.spreadsheetml.sheet" => "xlsx",
            "vnd.ms-excel" => "xls",
            "msword" => "doc",
            "vnd.openxmlformats-officedocument.presentationml.presentation" => "pptx",
            "vnd.ms-powerpoint" => "ppt",
            "x-zip-compressed" => "zip",
            "x-rar-compressed" or "vnd.rar" => "rar",
            "x-7z-compressed" => "7z",
            "octet-stream" or "" => fallback,
            _ => subtipo
        };
    }
}
