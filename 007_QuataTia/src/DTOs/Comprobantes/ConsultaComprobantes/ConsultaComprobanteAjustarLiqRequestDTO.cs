/*
 * A request for the AjustarLiq action on one comprobante (Tabla, Asient), with a Confirmar flag.
 */
namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobanteAjustarLiqRequestDTO
{
    public int Asient { get; set; }
    public bool Confirmar { get; set; }
    public string Tabla { get; set; } = string.Empty;
}
