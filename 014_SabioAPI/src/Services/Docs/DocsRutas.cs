/*
 * Maps where the help content lives under the public path and checks ids, slugs and uploaded file
 * names. Every folder property except Publicado runs through Carpeta, so the folder is created on
 * each read.
 */
using System.Text.RegularExpressions;
using Comunes;

namespace SabioAPI.Services.Docs;

/// <summary>
/// Dónde vive cada cosa: el origen editable (<c>fuente</c>), sus versiones,
/// los archivos subidos y lo publicado.
/// </summary>
public static partial class DocsRutas
{
    /// <summary>Prefijo con que el texto nombra un archivo subido («archivos/nombre»).</summary>
    public const string CarpetaArchivos = "archivos/";

    public static string Raiz => Carpeta(Path.Combine(FuncionesComunes.PUBLIC_PATH, "docs-sabio"));
    public static string Fuente => Carpeta(Path.Combine(Raiz, "fuente"));
    public static string Historial => Carpeta(Path.Combine(Raiz, "historial"));
    public static string Archivos => Carpeta(Path.Combine(Raiz, "archivos"));
    public static string Publicado => Path.Combine(Raiz, "publicado");
    public static string CacheCentral => Carpeta(Path.Combine(Raiz, "cache-central"));

    /// <summary>
    /// Ids are lowercase letters and digits in hyphen-joined groups, up to 60 characters:
    /// "guia-rapida" passes, while "Guia", "-a" and "a--b" fail.
    /// </summary>
    public static bool IdValido(string? id) => !string.IsNullOrEmpty(id) && id.Length <= 60 && RegexId().IsMatch(id);
    public static bool NombreArchivoValido(string? nombre) =>
        !string.IsNullOrEmpty(nombre) && nombre.Length <= 120 && RegexArchivo().IsMatch(nombre);
    /// <summary>
    /// Slugs follow the id pattern but allow up to 90 characters.
    /// </summary>
    public static bool SlugValido(string? slug) => !string.IsNullOrEmpty(slug) && slug.Length <= 90 && RegexId().IsMatch(slug);

    private static string Carpeta(string ruta)
    {
        Directory.CreateDirectory(ruta);
        return ruta;
    }

    [GeneratedRegex("^[a-z0-9]+(-[a-z0-9]+)*$")]
    private static partial Regex RegexId();

    /// <summary>
    /// The id pattern plus one dot and a 2–5 character lowercase extension, as in "foto-1.png".
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9]+(-[a-z0-9]+)*\.[a-z0-9]{2,5}$")]
    private static partial Regex RegexArchivo();
}
