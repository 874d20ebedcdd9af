using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Planificacion;
using SabioDbContext;

namespace SabioAPI.Services.Faenas;

// El estado del stock y cada movimiento. Cambia como evoluciona la semana:
// sirve para ver lo que falta.
public interface IFaenasStockService
{
    // Lee oferta, demanda y stock de una semana calculados de las fuentes.
    Task<StockSemanalResponseDTO> ObtenerAsync(int semana);

    // Guarda el ajuste del usuario.
    Task<FaenaAccionResponseDTO> GuardarAsync(StockSemanalGuardarRequestDTO request);

    // Vuelve a calcular oferta y demanda para el siguiente paso de la planificación.
    Task RecalcularAsync(SabioDbContext.SabioDbContext db, SabioDbContext.Fae_SemanasModel semana, short usuario);

    // Los saldos por artículo de una semana.
    Task<Dictionary<string, int>> ObtenerSaldosArticuloAsync(SabioDbContext.SabioDbContext db, int semana);
}
