using QuataTia.Calculators.Faenas;
using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Parametros;
using SabioDbContext;

namespace SabioAPI.Services.Faenas;

// Los parámetros que usa cada semana. La tabla guarda versiones: cada cambio
// crea una nueva y la semana elige la suya, así que los cambios futuros no
// alteran lo ya costeado.
public interface IFaenasParametrosService
{
    /// <summary>Las versiones de la familia elegida.</summary>
    Task<FaenasParametrosResponseDTO> ObtenerAsync(int version);

    /// <summary>Agrega o corrige una versión de parámetros.</summary>
    Task<FaenaAccionResponseDTO> GuardarParametrosAsync(ParametroGuardarRequestDTO request);

    /// <summary>Agrega o corrige un ítem de catálogo (calidad de cuero, tipo de
    /// aserrin, alimentación, clasificación de carne, subproducto).</summary>
    Task<FaenaAccionResponseDTO> GuardarCatalogosAsync(
        CatalogosGuardarRequestDTO request);

    /// <summary>
    /// La versión de parámetros de la faena: la que cruza su fecha de apertura.
    /// Sin ella, los montos de la faena cambiarían cada vez que se actualizan
    /// los valores y dejaría de quedar congelada. Cae a los vigentes si todavía
    /// no hay semana que la use.
    /// </summary>
    Task<FaenaParametrosCosteoDTO> ResolverAsync(SabioDbContext.SabioDbContext db,
        Fae_FaenasModel faena);

    /// <summary>
    /// La versión de parámetros vigente a una fecha, sin pasar por la faena.
    /// Para el simulador, que costea sin que exista una faena al costo y aun así
    /// tiene que facturar con los valores vigentes al día de la corrida.
    /// </summary>
    Task<FaenaParametrosCosteoDTO> ResolverVigenteAsync(SabioDbContext.SabioDbContext db,
        DateTime fecha);
}
