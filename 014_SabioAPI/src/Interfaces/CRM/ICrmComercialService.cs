/*
 * Defines the contract for CRM commercial opportunities: a paged search, detail and catalog reads,
 * an insert that returns a new number, and an update keyed by the relaciones number.
 */
namespace SabioAPI.Interfaces.CRM;

using QuataTia.DTOs.CRM;
using QuataTia.Filters.CRM;

public interface ICrmComercialService {
    Task<CrmPaginado<CrmComercialFilaDTO>> BuscarAsync(CrmComercialBusquedaFiltro filtro, CancellationToken ct = default);

    Task<CrmComercialDetalleDTO> ObtenerPorIdAsync(int relaciones, CancellationToken ct = default);

    Task<int> InsertarAsync(CrmOportunidadGuardarDTO dto, CancellationToken ct = default);

    Task ActualizarAsync(int relaciones, CrmOportunidadGuardarDTO dto, CancellationToken ct = default);

    Task<CrmComercialCatalogosDTO> ObtenerCatalogosAsync(CancellationToken ct = default);
}
