/*
 * A request to mail one comprobante (Tabla, Asient). Destinatario is optional, and an
 * ActualizarMailCuenta flag is sent alongside it.
 */
namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobanteEnviarMailRequestDTO
{
    public bool ActualizarMailCuenta { get; set; }
    public int Asient { get; set; }
    public string? Destinatario { get; set; }
    public string Tabla { get; set; } = string.Empty;
}
