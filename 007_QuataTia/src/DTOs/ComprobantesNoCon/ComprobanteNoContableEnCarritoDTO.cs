/*
 * Bundles what a client needs to show a non-accounting voucher held in a cart: its configuration,
 * optional header, article lines, attached images and delivery settings.
 */
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Productos;
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.ComprobantesNoCon;



public class ComprobanteNoContableEnCarritoDTO : ResponseModelDTO

{

    /// <summary>
    /// The null! initializer only quiets the compiler. The value is null at runtime until it is
    /// assigned.
    /// </summary>
    public ComprobanteNoContableConfigDTO Configuracion { get; set; } = null!;

    public CabeceraComprobanteNoContableDTO? Cabecera { get; set; }

    public List<LineaCarritoConArticuloDTO> LineasArticulos { get; set; } = new List<LineaCarritoConArticuloDTO>();

    public List<ImagenAdjuntaDTO>? Imagenes { get; set; }

    public EntregaCarritoDTO? Entrega { get; set; }

}
