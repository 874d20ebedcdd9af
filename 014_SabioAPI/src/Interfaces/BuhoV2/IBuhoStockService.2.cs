using QuataTia.DTOs.BuhoV2;

namespace SabioAPI.Interfaces.BuhoV2;

/// <summary>
/// Consultas de stock para la app móvil Buho: leer, no decidir nada.
/// </summary>
public interface IBuhoStockService
{
    /// <summary>Qué hay en una ubicación.</summary>
    Task<StockUbicacionBuhoDTO> UbicacionAsync(string codigo);

    /// <summary>
    /// En qué ubicaciones hay un artículo.
    /// </summary>
    Task<DondeHayBuhoDTO> DondeHayAsync(string codigo);

    /// <summary>
    /// Movimientos de los últimos días, para la pantalla de productividad.
    /// </summary>
    Task<ProductividadBuhoDTO> ProductividadAsync(int dias);
}
