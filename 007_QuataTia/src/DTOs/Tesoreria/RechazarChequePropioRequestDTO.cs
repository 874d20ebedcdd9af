/*
 * Rejection of one own check by Cheque and Numero, with an optional purchase document code and
 * number and an optional expense as RechazoGastoDTO.
 */
using QuataTia.DTOs.ComprobantesCon;
namespace QuataTia.DTOs.Tesoreria;

public class RechazarChequePropioRequestDTO
{
    public short Cheque { get; set; }
    public string? CodigoArticuloRechazo { get; set; }
    public string? CodigoComproCom { get; set; }
    public bool ConGastoCom { get; set; }
    public RechazoGastoDTO? GastoCom { get; set; }
    public string NroComCom { get; set; } = string.Empty;
    public int Numero { get; set; }
}
