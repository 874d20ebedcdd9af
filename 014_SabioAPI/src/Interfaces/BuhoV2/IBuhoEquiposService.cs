using SabioAPI.Services.BuhoV2;
using QuataTia.DTOs.BuhoV2;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Interfaces.BuhoV2;

/// <summary>
/// Los celulares de un depósito: el estado vivo para el director y la puesta al día del tiempo.
/// </summary>
public interface IBuhoEquiposService
{
    /// <summary>
    /// La foto del equipo en este instante: quién está frente a la terminal y en qué pantalla.
    /// </summary>
    Task<EquiposVivoBuhoDTO> VivoAsync();

    /// <summary>
    /// El resumen por celular entre dos fechas.
    /// </summary>
    Task<ProductividadEquiposBuhoDTO> ProductividadAsync(DateTime? desde, DateTime? hasta, string? por);

    /// <summary>
    /// El detalle de un celular un día concreto.
    /// </summary>
    Task<DiaEquipoBuhoDTO> DiaAsync(string id, DateTime? fecha);

    /// <summary>
    /// Removes a device by id and reports the outcome through ResponseModelDTO. The caller has to
    /// check that result.
    /// </summary>
    Task<ResponseModelDTO> QuitarAsync(string id);

    /// <summary>
    /// Un celular se anuncia en el depósito.
    /// </summary>
    Task UnirAsync(BuhoEquipoCabecera equipo);
}
