using QuataTia.DTOs.MercadoLibre;

namespace SabioAPI.Services.MercadoLibre
{
    /// <summary>Lo que se publica en la ficha de Mercado Libre: precio, stock, si quedó sin sincronizar y el desglose del precio.</summary>
    public sealed record MercadoLibrePublicable(decimal? Precio, int Stock, bool SinSincronizar, MercadoLibreDesgloseDTO? Desglose = null);
}
