/*
 * A request for the Ralmevan action on one comprobante, with a long NroDireccion.
 */
namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobanteRalmevanRequestDTO
{
    public int Asient { get; set; }
    public long NroDireccion { get; set; }
    public string Tabla { get; set; } = string.Empty;
}
