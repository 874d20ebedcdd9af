using QuataTia.DTOs.BuhoV2;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Interfaces.BuhoV2;

/// <summary>
/// Los maestros para la app móvil: productos, ubicaciones y códigos de barras, serializados para el
/// celular.
/// </summary>
public interface IBuhoMaestrosService
{
    /// <summary>
    /// Each master comes back already serialized in MaestroSerializadoBuho, ready for the phone
    /// with no further mapping.
    /// </summary>
    Task<MaestroSerializadoBuho> ProductosAsync();
    Task<MaestroSerializadoBuho> UbicacionesAsync();
    Task<MaestroSerializadoBuho> CodigosAsync();

    /// <summary>
    /// Una foto del producto: el archivo, o la razón por la que no está.
    /// </summary>
    Task<(string Foto, ErrorModelDTO Error)> FotoAsync(int numero);
}
