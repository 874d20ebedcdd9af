using SabioAPI.Services.Versiones;
using QuataTia.DTOs.Versiones;

namespace SabioAPI.Interfaces;

/// <summary>
/// Etapa Versiones — el historial de cada base: número correlativo por transacción,
/// descarga de los archivos del lote, reversión y restauración. El SQL viene siempre del
/// catálogo, el resto por parámetros.
/// </summary>
public interface IVersionesService
{
    /// <summary>¿Está el soporte de versiones en esta base?</summary>
    Task<bool> DisponibleAsync(SabioDbContext.SabioDbContext db, CancellationToken cancellationToken = default);

    /// <summary>
    /// Graba la versión. Todo o nada; null = no grabada.
    /// </summary>
    Task<int?> GrabarAsync(string? alias, SabioDbContext.SabioDbContext db, VersionEnCurso version, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sumar — agranda el lote de un número existente. Todo o nada igual que Grabar.
    /// </summary>
    Task<int?> SumarAsync(string? alias, SabioDbContext.SabioDbContext db, int? numero, VersionEnCurso version, CancellationToken cancellationToken = default);

    /// <summary>
    /// Grabar aparte — una versión nueva con un número propio. Null = no grabada.
    /// </summary>
    Task<int?> GrabarAparteAsync(string? alias, VersionEnCurso version, CancellationToken cancellationToken = default);

    /// <summary>
    /// Migración de precios de las versiones. Devuelve la cantidad de filas tocadas.
    /// </summary>
    Task<int> MigrarPreciosAsync(string? alias, CancellationToken cancellationToken = default);

    /// <summary>
    /// Listado liviano (la pantalla de Versiones): todos los números con su base y archivos.
    /// </summary>
    Task<VersionesListadoDTO> ListarAsync(VersionesFiltroDTO filtro, CancellationToken cancellationToken = default);

    /// <summary>El detalle de un número: los archivos del lote y las filas por transacción.</summary>
    Task<VersionDetalleDTO?> ObtenerAsync(int numero, CancellationToken cancellationToken = default);

    /// <summary>
    /// Descarga de un archivo del lote (nombre, mime, bytes); null = no descargable.
    /// </summary>
    Task<(string Nombre, string Mime, byte[] Bytes)?> DescargarAsync(int numero, short orden, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lo que haría Revertir la versión — solo lectura.
    /// </summary>
    Task<VersionVistaPreviaDTO> VistaPreviaAsync(int numero, VersionRevertirRequestDTO pedido, CancellationToken cancellationToken = default);

    /// <summary>
    /// Revertir — vuelve la base al estado de la versión.
    /// </summary>
    Task<VersionRevertirDTO> RevertirAsync(int numero, VersionRevertirRequestDTO pedido, CancellationToken cancellationToken = default);

    /// <summary>
    /// HISTÓRICO — el log de cambios de la unidad (tabla+clave) ordenado por tiempo ascendente.
    /// Puro SELECT — nada se toca.
    /// </summary>
    Task<HistorialRegistroDTO> HistorialAsync(string tabla, string clave, CancellationToken cancellationToken = default);

    /// <summary>
    /// VISTA PREVIA de Restaurar: valida el pedido y arma lo que se mostrará. Nada se toca.
    /// </summary>
    Task<RestaurarVistaPreviaDTO> VistaPreviaRestaurarAsync(RestaurarRequestDTO pedido,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// RESTAURAR — ejecuta lo que la vista previa mostró.
    /// </summary>
    Task<VersionRevertirDTO> RestaurarAsync(RestaurarRequestDTO pedido,
        CancellationToken cancellationToken = default);
}
