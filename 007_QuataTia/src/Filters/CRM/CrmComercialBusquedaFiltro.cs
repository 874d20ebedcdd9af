using QuataTia.DTOs.CRM;

namespace QuataTia.Filters.CRM;

/// <summary>
/// Filtro de la búsqueda de oportunidades (ICrmComercialService.BuscarAsync): los mismos filtros que
/// CrmOportunidadesFiltroDTO, bajo el nombre que usa ese contrato.
/// </summary>
public class CrmComercialBusquedaFiltro : CrmOportunidadesFiltroDTO
{
}
