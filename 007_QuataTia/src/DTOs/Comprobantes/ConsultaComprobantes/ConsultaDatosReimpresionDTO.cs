/*
 * Reprint data on top of ResponseModelDTO: a DatosXml string, a Fastre string and a Mail string.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaDatosReimpresionDTO : ResponseModelDTO
{
    public string DatosXml { get; set; } = string.Empty;
    public string Fastre { get; set; } = string.Empty;
    public string Mail { get; set; } = string.Empty;
}
