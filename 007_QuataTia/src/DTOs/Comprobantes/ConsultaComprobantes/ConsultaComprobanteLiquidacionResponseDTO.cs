/*
 * The result for a Liquidacion request on top of ResponseModelDTO: the Asiento, an EsConsignada
 * flag, Formulario, Parametros and UseCase strings, and a message.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobanteLiquidacionResponseDTO : ResponseModelDTO
{
    public int Asiento { get; set; }
    public bool EsConsignada { get; set; }
    public string Formulario { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    public string Parametros { get; set; } = string.Empty;
    public string UseCase { get; set; } = string.Empty;
}
