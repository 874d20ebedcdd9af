/*
 * Four short state codes, named for the WMS order stages from confirmed through controlled.
 */
namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobantesEstadosWmsDTO
{
    public short PedidoConfirmado { get; set; }
    public short EnPreparacion { get; set; }
    public short YaPreparado { get; set; }
    public short YaControlado { get; set; }
}
