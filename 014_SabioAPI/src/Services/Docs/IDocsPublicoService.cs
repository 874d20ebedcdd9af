/*
 * Public documentation: an index, an entry by tipo and slug, and named files, each returned as
 * DocsArchivoPublico. The De variants take an alias, and EsCentral is a flag.
 */
namespace SabioAPI.Services.Docs;

public interface IDocsPublicoService
{
    Task<DocsArchivoPublico> IndiceAsync(CancellationToken ct = default);
    Task<DocsArchivoPublico> EntradaAsync(string tipo, string slug, CancellationToken ct = default);
    /// <summary>
    /// firma is optional here but required when forwarding through ReenviarArchivoAsync.
    /// </summary>
    Task<DocsArchivoPublico> ArchivoAsync(string nombre, string? firma = null, CancellationToken ct = default);
    /// <summary>
    /// Returns the raw HttpResponseMessage for a range string, and that message is disposable.
    /// </summary>
    Task<HttpResponseMessage> ReenviarArchivoAsync(string nombre, string firma, string rango, CancellationToken ct = default);

    Task<DocsArchivoPublico> IndiceDeAsync(string alias, CancellationToken ct = default);
    Task<DocsArchivoPublico> EntradaDeAsync(string alias, string tipo, string slug, CancellationToken ct = default);
    bool EsCentral { get; }
}
