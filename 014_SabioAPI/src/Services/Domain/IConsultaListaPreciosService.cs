using QuataTia.DTOs.Articulos;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Servicio Consulta de Lista de Precios.
/// </summary>
public interface IConsultaListaPreciosService
{
    /// <summary>Consulta la lista de precios y devuelve el layout completo.</summary>
    Task<ConsultaListaPreciosResponseDTO> ConsultarAsync(ConsultaListaPreciosFiltrosDTO filtros);

    /// <summary>Detalle de un artículo a una fecha para el dialogo de lista.</summary>
    Task<ConsultaListaPreciosArticuloListasDTO> ObtenerPreciosListasArticuloAsync(string codart, short moneda, DateTime? fecha, short categoria = 0);

    /// <summary>
    /// Stock por depósitos del artículo.
    /// </summary>
    Task<QuataTia.DTOs.ComprobantesNoCon.NoConStockDetalleDTO> ObtenerStockDetalleAsync(string codart, short deposito);

    /// <summary>
    /// Actualiza la observación del artículo.
    /// </summary>
    Task<QuataTia.DTOs.DTOModels.ResponseModelDTO> ActualizarObsolmedornAsync(ConsultaListaPreciosObsolmedornRequestDTO request);
}
