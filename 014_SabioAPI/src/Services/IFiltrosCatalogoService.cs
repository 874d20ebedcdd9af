/*
 * Declares the catalog-filter lookup, where flags choose which lists to include: rubros, subrubros
 * and marcas are on by default and the rest are off.
 */
using Comunes;
using QuataTia.DTOs.Configuration;
using SabioDbContext;

namespace SabioAPI.Services;

/// <summary>
/// Contrato de <see cref="FiltrosCatalogoService"/>.
/// </summary>
public interface IFiltrosCatalogoService
{
    Task<FiltrosCatalogoConfigDTO> ObtenerFiltrosCatalogoAsync(bool rubros = true, bool subrubros = true, bool marcas = true, bool modelos = false, bool tiposProducto = false, bool tiposDescuento = false, int enGrupo = 0, int numAtributo = 0);
}
