/*
 * Carries Alias and Nombre with an integer Consultas and two decimal amounts, IaUsd and ZernioUsd.
 */
namespace QuataTia.DTOs.WhatsAppIA;

public class WiaConsumoEmpresaDTO
{
    public string Alias { get; set; } = string.Empty;
    public int Consultas { get; set; }
    public decimal IaUsd { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public decimal ZernioUsd { get; set; }
}
