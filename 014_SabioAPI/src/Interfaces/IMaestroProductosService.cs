/*
 * Declares one product-master read; paging is off by default, page one.
 */
using QuataTia.DTOs.MaestroProductos;

namespace SabioAPI.Interfaces;

public interface IMaestroProductosService
{
    Task<ObtenerMaestroProductosResponseDTO> ObtenerMaestroProductosAsync(bool conPaginacion = false, int page = 1);
}
