using QuataTia.DTOs.MercadoLibre;

namespace SabioAPI.Services.MercadoLibre;

/// <summary>
/// Promociones y precios de las publicaciones.
/// </summary>
public interface IMercadoLibrePromocionesService
{
    /// <summary>Las promociones de las publicaciones.</summary>
    Task<MercadoLibrePromocionesDTO> PromocionesAsync(CancellationToken ct = default);

    /// <summary>El detalle de una promocion de una publicacion.</summary>
    Task<MercadoLibrePromocionDetalleDTO> DetalleAsync(string id, string tipo,
        CancellationToken ct = default);

    /// <summary>Aplica lo que decidio el usuario.</summary>
    MercadoLibreResultadoDTO Accion(MercadoLibrePromocionAccionRequestDTO pedido);

    /// <summary>Como queda una rebaja sobre varias publicaciones.</summary>
    Task<MercadoLibrePromocionDetalleDTO> DescuentoAsync(List<string> ids,
        CancellationToken ct = default);
}
