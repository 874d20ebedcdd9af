using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Costeo;
using SabioDbContext;

namespace SabioAPI.Services.Faenas;

// La faena en sí: cada animal y el costo de un cuero. Para el primer depósito
// un animal se vende y se desposta; para el segundo entra a la cámara y hay que
// repartir ese costo entre cuatro partes. Las cuatro fórmulas viven en el
// calculador y este servicio solo las llama.
public interface IFaenasRomaneoService
{
    /// <summary>El romaneo de una faena.</summary>
    Task<FaenaRomaneoResponseDTO> ObtenerAsync(FaenaRomaneoFiltrosDTO filtros);

    /// <summary>Fecha, peso y cost driver. Los parámetros son de toda la semana
    /// y se guardan en el servicio de parámetros.</summary>
    Task<FaenaAccionResponseDTO> GuardarCabeceraAsync(FaenaCabeceraGuardarRequestDTO request);

    /// <summary>Actualiza los datos del animal.</summary>
    Task<FaenaAccionResponseDTO> GuardarTropaAsync(FaenaTropaGuardarRequestDTO request);

    /// <summary>Graba los datos de cada media y los subproductos del animal, y
    /// calcula el costo del cuero.</summary>
    Task<FaenaAccionResponseDTO> GuardarMediasAsync(FaenaMediasGuardarRequestDTO request);

    /// <summary>Cierra la faena.</summary>
    Task<FaenaAccionResponseDTO> CerrarFaenaAsync(int faena);

    /// <summary>Vuelve a calcular los costos de los animales y medias de la faena.</summary>
    Task RecalcularCostosAsync(SabioDbContext.SabioDbContext db, int faena);
}
