using QuataTia.DTOs.Consola;

namespace SabioAPI.Interfaces;

/// <summary>
/// Acceso a datos de tablas publicadas del catálogo de un alias:
///   - Schema de la tabla física del catálogo (agente_tablas).
///   - Datos paginados con búsqueda y orden (solo lectura).
///   - CRUD por PRIMARY KEY detectada en el schema de esa base.
///
/// Toda identificación de tabla/columna pasa por el catálogo —nunca un nombre directo
/// ni string concatenado desde el cliente— y los valores van siempre parametrizados.
/// </summary>
public interface ITableDataService
{
    /// <summary>
    /// Esquema de la tabla hallada, incluyendo QUÉ columnas forman la PRIMARY KEY.
    /// </summary>
    Task<SqlTableSchemaDTO> ObtenerSchemaAsync(
        string alias,
        string tabla,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Datos paginados de una tabla del catálogo por alias.
    /// </summary>
    /// <param name="page">Página 1-indexed (mínimo 1).</param>
    /// <param name="pageSize">Registros por página (1..100).</param>
    /// <param name="search">Texto libre contra columnas text/varchar (ILIKE parametrizado).</param>
    /// <param name="sortColumn">Columna de orden — se valida contra el schema; inválida → orden por la 1ra columna.</param>
    /// <param name="sortDesc">true = DESC, false = ASC.</param>
    Task<SqlTableDataResponseDTO> ObtenerDatosAsync(
        string alias,
        string tabla,
        int page,
        int pageSize,
        string? search,
        string? sortColumn,
        bool sortDesc,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Inserts the row described by the body into a table found through the catalog.
    /// </summary>
    Task<SqlTableMutationResultDTO> InsertarAsync(
        string alias,
        string tabla,
        SqlTableRowMutationDTO body,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Finds the row to change by the primary key detected in the schema, so a table without one
    /// cannot be updated this way.
    /// </summary>
    Task<SqlTableMutationResultDTO> ActualizarAsync(
        string alias,
        string tabla,
        SqlTableRowMutationDTO body,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes by primary key, as ActualizarAsync finds its row.
    /// </summary>
    Task<SqlTableMutationResultDTO> EliminarAsync(
        string alias,
        string tabla,
        SqlTableRowMutationDTO body,
        CancellationToken cancellationToken = default);
}
