using QuataTia.Calculators.Faenas;
using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Costeo;
using SabioDbContext;

namespace SabioAPI.Services.Faenas
{
    /// <summary>
    /// Servicio de lectura + snapshot + análisis del tab "Costos").
    /// Sirve el detalle calculado de una faena (KG, costo, costos por kilo,
    /// rubros) y persiste el snapshot a FAENAS_COSTO.
    /// </summary>
    public interface IFaenasCosteoService
    {
        /// <summary>Resumen de la faena: KG, costos por rubro y costos por kilo (lectura de FAENAS_COSTO).</summary>
        Task<FaenaResumenResponseDTO> ObtenerResumenAsync(int faena);

        /// <summary>
        /// Recalcula la faena vía el calculator (<see cref="CosteoFaenaCalculator"/>),
        /// aborta si no hay precio de sincronización para el HAC principal y aplica los
        /// resultados a FAENAS_COSTO (UPSERT). Equivalente API del VFP botAplicar del tab "Costos".
        /// </summary>
        Task<FaenaAccionResponseDTO> GenerarSnapshotAsync(FaenaResumenSnapshotRequestDTO request);

        /// <summary>Análisis agregado por rango de fechas (composición de costo, kg comprado vs faenado).</summary>
        Task<FaenaAnalisisResponseDTO> ObtenerAnalisisAsync(FaenaAnalisisFiltrosDTO filtros);

        /// <summary>
        /// Calcula el costeo de una faena sobre <paramref name="db"/> reutilizando la lógica de
        /// <see cref="ObtenerResumenAsync"/> SIN persistir. Sirve para workers background que ya tienen
        /// su alias resuelto y conectado: no hace falta este DbContext request-scoped.
        /// </summary>
        Task<CosteoFaenaResultadoDTO> CalcularAsync(SabioDbContext.SabioDbContext db, int faena);
    }
}
