using RalbeTia.Sdk.Multimodal;
using SabioAPI.SabioIA.Services;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Los archivos que <b>están en la charla de ahora</b>, de dónde salen y cuáles valen para publicar.
///
/// <para>El bug de fondo: la charla trabaja sobre los que se <b>adjuntaron a ella</b> (los que se muestran en el
/// recuadro «N archivos leídos en esta charla»), pero <b>adoptar</b> buscaba contra el <b>particular del
/// usuario</b> — otro cobertizo. Adjuntás el de Pedidos y decís «armá la comparativa»: busco «Pedidos», no está
/// en el cobertizo y me ponés a armar uno desde cero, sin los datos reales. Nadie me pide que busque un
/// particular si <b>en esta misma charla ya está</b>.</para>
///
/// <para>Esto le da a la importación y a la explicación el mismo criterio que a lo que armamos: la charla manda;
/// el cobertizo es el respaldo.</para>
/// </summary>
public sealed class ArchivosDeLaCharla(
        ArchivosSelrovikStore armados,
        ITextoDeAdjuntos adjuntos,
        ImportacionesExcelStore deLaCharla,
        FileProcessorService lector)
{
    /// <summary>
    /// El archivo que <b>está en uso ahora</b>: el más reciente entre lo publicado y lo adjuntado. Quién lo
    /// dijo no importa — lo que importa es cuál mandaron después.
    /// </summary>
    public Vivo? Buscar(string alias, string usuario, string sesion, string pedido)
    {
        var particular = armados.Buscar(alias, usuario, pedido, sesion);
        var charla = Adjunto(alias, usuario, sesion, pedido);

        // A saved file only takes priority when it belongs to this same session; one from another
        // session is used only if nothing matches among the attachments.
        if (particular is { } p && string.Equals(p.Archivo.Sesion, sesion, StringComparison.Ordinal))
        {
            // The session attachment wins only when it has the same name but different bytes,
            // meaning a newer version was attached after the last publish; identical bytes keep
            // the saved file with its id and version.
            var publicacionEsMasNueva = charla is not null
                && charla.Nombre.Equals(p.Archivo.Nombre, StringComparison.OrdinalIgnoreCase)
                && !charla.Datos.AsSpan().SequenceEqual(p.Archivo.Datos);

            if (!publicacionEsMasNueva) return DeArmado(p.Id, p.Archivo);
        }
        if (charla is not null)     return charla;
        return particular is { } p2 ? DeArmado(p2.Id, p2.Archivo) : null;
    }

    /// <summary>
    /// Los nombres de los archivos armados para el usuario en esta charla.
    /// </summary>
    public IReadOnlyList<string> Armados(string alias, string usuario, string sesion)
        => armados.NombresDeLaCharla(alias, usuario, sesion);

    /// <summary>
    /// Lo que está en la charla queda <b>adoptado en el particular</b> al publicar, para que el resto de la
    /// charla lo vea igual. Devuelve el id y el nombre.
    /// </summary>
    public (string Id, string Nombre)? Adoptar(string alias, string usuario, string sesion, string pedido)
    {
        var v = Buscar(alias, usuario, sesion, pedido);
        // A file that already has an id is returned as is; only an attachment gets saved into the
        // user's store.
        return v is null ? null : (v.Id ?? armados.Guardar(alias, usuario, v.Nombre, v.ContentType, v.Datos, sesion), v.Nombre);
    }

    /// <summary>
    /// Publica la nueva versión y, si el archivo <b>estaba adjuntado a la charla</b> con el mismo nombre, deja
    /// <b>el mismo conocimiento</b> para lo que siga: su texto, su original y sus datos.
    /// </summary>
    /// <param name="nombre">
    /// Nombre con el que se lo publica. <c>null</c> = el mismo. Dárselo permite subir una <b>versión</b> que se
    /// llama distinto.
    /// </param>
    public (string Id, ArchivosSelrovikStore.Archivo Archivo) Publicar(
        string alias, string usuario, string sesion, Vivo vivo, byte[] datos, string cambio,
        string? receta = null, string? nombre = null, string? contentType = null)
    {
        // Si el archivo estaba adjuntado a la charla: el texto para CONOCERLO (lo que sabe de sus respuestas),
        // el original y, de paso, los DATOS.
        if (string.IsNullOrWhiteSpace(nombre) || nombre.Equals(vivo.Nombre, StringComparison.OrdinalIgnoreCase))
        {
            var originalesDeHoy = adjuntos.Archivos(alias, usuario, sesion);
            var estabaLeido = originalesDeHoy.Any(x =>
                x.Nombre.Equals(vivo.Nombre, StringComparison.OrdinalIgnoreCase));
            if (estabaLeido)
            {
                // The same base64 content feeds both the text extraction and the stored
                // attachment, so both reflect the new bytes.
                var content = Convert.ToBase64String(datos);

                adjuntos.Guardar(alias, usuario, sesion, vivo.Nombre, lector.ExtractText(content, NombreParaLeer(vivo.Nombre)));
                adjuntos.GuardarOriginal(alias, usuario, sesion, vivo.Nombre, datos);
                deLaCharla.Guardar(alias, usuario, sesion, new AgentAttachment(
                    AgentAttachmentKind.File, vivo.Nombre, vivo.ContentType, content));
            }
        }

        // An attachment without an id is saved with its current bytes first, so the replacement
        // lands as a new version of the same file instead of a fresh one.
        var certificado = vivo.Id ?? armados.Guardar(alias, usuario, vivo.Nombre, vivo.ContentType, vivo.Datos, sesion);
        // A null from the replace means the file disappeared between the lookup and the change, so
        // the caller gets an exception instead of an empty result.
        var archivo = armados.Reemplazar(certificado, alias, usuario, datos, cambio, receta, nombre, contentType)
                      ?? throw new InvalidOperationException("El archivo dejó de estar mientras se lo cambiaba. Probá de nuevo.");
        return (certificado, archivo);
    }

    /// <summary>El texto del archivo, para que el agente pueda <b>explicarlo</b>.</summary>
    public string Texto(Vivo vivo) => lector.ExtractText(Convert.ToBase64String(vivo.Datos), NombreParaLeer(vivo.Nombre));

    private Vivo? Adjunto(string alias, string usuario, string sesion, string pedido)
    {
        // Strips spaces, guillemets and double quotes that the request may wrap around the name,
        // so «Pedidos» matches Pedidos.
        var buscado = (pedido ?? string.Empty).Trim().Trim('«', '»', '"');
        if (buscado.Length == 0 || string.IsNullOrWhiteSpace(sesion)) return null;

        var nombres = adjuntos.Archivos(alias, usuario, sesion).Select(a => a.Nombre).ToList();
        // Matching goes from strictest to loosest: exact name, then name without extension, then
        // substring. With several substring hits, the first one listed wins.
        var nombre = nombres.FirstOrDefault(n => n.Equals(buscado, StringComparison.OrdinalIgnoreCase))
                     ?? nombres.FirstOrDefault(n => Path.GetFileNameWithoutExtension(n)
                                    .Equals(buscado, StringComparison.OrdinalIgnoreCase))
                     ?? nombres.FirstOrDefault(n => n.Contains(buscado, StringComparison.OrdinalIgnoreCase));
        if (nombre is null) return null;

        var datos = adjuntos.LeerOriginal(alias, usuario, sesion, nombre);
        // An attachment has no store id yet and is treated as version 1; a missing or empty
        // original yields null so the caller falls back to the saved file.
        return datos is { Length: > 0 } ? new Vivo(null, nombre, TipoDe(nombre), datos, 1, null) : null;
    }

    private static Vivo DeArmado(string id, ArchivosSelrovikStore.Archivo a)
        => new(id, a.Nombre, a.ContentType, a.Datos, a.Version, a.Receta);

    /// <summary>
    /// .xlsm files are read as .xlsx, so the extractor handles them with the same name-based logic;
    /// the bytes themselves are not changed.
    /// </summary>
    private static string NombreParaLeer(string nombre)
        => nombre.EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase)
            ? Path.ChangeExtension(nombre, ".xlsx")
            : nombre;

    /// <summary>
    /// Unknown extensions fall back to the generic binary type.
    /// </summary>
    private static string TipoDe(string nombre) => Path.GetExtension(nombre).ToLowerInvariant() switch
    {
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".xlsm" => "application/vnd.ms-excel.sheet.macroEnabled.12",
        ".xls"  => "application/vnd.ms-excel",
        ".csv"  => "text/csv",
        ".txt"  => "text/plain",
        ".pdf"  => "application/pdf",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        _       => "application/octet-stream",
    };

    /// <param name="Id">
    /// <c>null</c> cuando sale de la charla: todavía no está adoptado. Al publicar, si está en la charla se lo
    /// adopta — antes del cambio, así sale <b>como igual</b> y no como «reconstruido».
    /// </param>
    public sealed record Vivo(string? Id, string Nombre, string ContentType, byte[] Datos, int Version, string? Receta);
}
