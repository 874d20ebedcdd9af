using QuataTia.DTOs.Tiendanube;

namespace SabioAPI.Services.Tiendanube
{
    /// <summary>
    /// Ajustes y actividad de la integración con Tiendanube: lo que se ve antes de conectar,
    /// las reglas y el registro.
    /// </summary>
    public interface ITiendanubeAjustesService
    {
        /// <summary>Lo que guían las reglas elegidas, la unión de los eventos de todas ellas.</summary>
        Task<TiendanubeAjustesDTO> LeerAsync(CancellationToken ct = default);

        /// <summary>
        /// Guarda las reglas que el usuario eligió, sin tocar los avisos anotados a mano
        /// (<c>Otros</c>) que estén suscritos.
        /// </summary>
        Task<TiendanubeAjustesDTO> GuardarAsync(TiendanubeReglasDTO reglas, CancellationToken ct = default);

        /// <summary>
        /// Crea una etiqueta en Tiendanube de entrada (la API solo deja crearlas así) y la aplica
        /// a las publicaciones indicadas, de una o todas.
        /// </summary>
        Task<TiendanubeEtiquetaCreadaDTO> CrearEtiquetaAsync(TiendanubeEtiquetaNuevaDTO pedido,
            CancellationToken ct = default);
    }
}
