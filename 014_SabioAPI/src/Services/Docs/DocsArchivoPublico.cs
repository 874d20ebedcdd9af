namespace SabioAPI.Services.Docs;

/// <summary>
/// Un archivo de la ayuda publicada listo para servir: del disco si tiene <see cref="Ruta"/>,
/// si no de memoria (<see cref="Contenido"/>); <see cref="Tipo"/> es su content type.
/// </summary>
public sealed record DocsArchivoPublico(string Tipo, string? Ruta = null, byte[]? Contenido = null);
