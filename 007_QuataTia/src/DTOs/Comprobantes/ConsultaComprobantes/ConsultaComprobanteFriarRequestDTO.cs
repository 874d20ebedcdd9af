/*
 * A request for the Friar action on one comprobante, with a long NroSucursal.
 */
namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobanteFriarRequestDTO
{
    public int Asient { get; set; }
    public long NroSucursal { get; set; }
    public string Tabla { get; set; } = string.Empty;
}
