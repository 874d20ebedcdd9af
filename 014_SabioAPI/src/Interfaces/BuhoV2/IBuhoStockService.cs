using QuataTia.DTOs.BuhoV2;

namespace SabioAPI.Interfaces.BuhoV2
{
    /// <summary>
    /// Consultas de stock y de productividad de BuhoV2 (Q §2.6 y §2.8). Solo
    /// lectura: nadie mueve un artículo desde esta API.
    /// </summary>
    public interface IBuhoStockService
    {
        /// <summary>Dónde hay un artículo (Stock Q).</summary>
        Task<DondeHayBuhoDTO> DondeHayAsync(string codigo);

        /// <summary>Dónde está una posición o una ubicación (§2.6 Q).</summary>
        Task<StockUbicacionBuhoDTO> UbicacionAsync(string codigo);

        /// <summary>Productividad por operario (§2.8 Q).</summary>
        Task<ProductividadBuhoDTO> ProductividadAsync(int dias);
    }
}
