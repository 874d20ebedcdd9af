using QuataTia.DTOs.Consola;

namespace SabioAPI.Interfaces;

/// <summary>
/// Catálogo de objetos de la base por alias (vistas y tablas).
/// SOLO LECTURA — nunca se construye SQL dinámico con los inputs.
/// </summary>
public interface ISqlCatalogService
{
    /// <summary>
    /// Catálogo de la base del alias indicado:
    /// vistas del schema padron / tablas del schema sabio_prompts.
    /// </summary>
    Task<SqlCatalogDTO> ObtenerCatalogoAsync(string alias, CancellationToken cancellationToken = default);

    /// <summary>
    /// Invalida el catálogo cacheado de un alias (o de todos si vale null).
    /// Útil si la base cambia de estructura durante la vida del proceso.
    /// </summary>
    void Invalidar(string? alias);

    /// <summary>
    /// Columnas de una tabla o vista del catálogo por alias,
    /// resueltas desde el information_schema de la base de ese alias.
    /// </summary>
    Task<IReadOnlyList<SqlColumnDTO>> ObtenerColumnasAsync(string alias, string objeto, CancellationToken cancellationToken = default);

    /// <summary>
    /// Esquema de la tabla física del catálogo (agente_tablas) por alias.
    /// </summary>
    Task<SqlTableSchemaDTO> ObtenerSchemaAsync(string alias, string objeto, CancellationToken cancellationToken = default);

    /// <summary>
    /// DDL completo del objeto en la base indicada.
    /// Si no se indica tipo, resuelve la descripción del catálogo primero.
    /// </summary>
    Task<string> ObtenerDdlAsync(
        string alias,
        string objeto,
        SqlObjectKind? tipo = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Detalle completo del objeto por alias: descripción + columnas + DDL.
    /// </summary>
    Task<SqlObjectDetailDTO> ObtenerDetalleAsync(
        string alias,
        string objeto,
        SqlObjectKind? tipo = null,
        CancellationToken cancellationToken = default);
}
