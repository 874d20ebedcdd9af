/*
 * An action request on one comprobante identified by Tabla and Asient, with an Anular flag.
 */
namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobanteAccionRequestDTO
{
    public bool Anular { get; set; }
    public int Asient { get; set; }
    public string Tabla { get; set; } = string.Empty;
}
