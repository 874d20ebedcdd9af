using QuataTia.DTOs.Importaciones;
using SabioDbContext;

namespace SabioAPI.Interfaces;

/// <summary>
/// DisponibleAsync and RegistrarAsync take the caller's context. The read and revert calls do not.
/// RegistrarAsync may return null.
/// </summary>
public interface IMovPreciosService
{
    /// <summary>¿Están disponibles las tablas del historial de precios?</summary>
    Task<bool> DisponibleAsync(SabioDbContext.SabioDbContext db, CancellationToken cancellationToken = default);

    /// <summary>Registra un movimiento de precios.</summary>
    Task<int?> RegistrarAsync(SabioDbContext.SabioDbContext db, MovPreciosAlta alta, CancellationToken cancellationToken = default);

    /// <summary>Listado de movimientos de precios.</summary>
    Task<MovPreciosListadoDTO> ListarAsync(CancellationToken cancellationToken = default);

    /// <summary>El detalle de un movimiento.</summary>
    Task<MovPreciosDetalleDTO> ObtenerAsync(int numero, CancellationToken cancellationToken = default);

    /// <summary>El archivo del movimiento, listo para descargar.</summary>
    Task<MovPreciosDescarga> DescargarAsync(int numeroArchivo, CancellationToken cancellationToken = default);

    /// <summary>Revierte un movimiento de precios.</summary>
    Task<MovPreciosRevertirDTO> RevertirAsync(int numero, CancellationToken cancellationToken = default);
}
