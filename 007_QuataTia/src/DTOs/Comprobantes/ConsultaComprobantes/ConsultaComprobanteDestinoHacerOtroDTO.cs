/*
 * A destination option as a code and display name, both empty by default.
 */
namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobanteDestinoHacerOtroDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
}
