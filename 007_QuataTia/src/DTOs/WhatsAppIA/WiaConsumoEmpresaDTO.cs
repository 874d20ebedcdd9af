namespace QuataTia.DTOs.WhatsAppIA;

public class WiaConsumoEmpresaDTO
{
    public string Alias { get; set; } = string.Empty;
    public string Consultas { get; set; } = string.Empty;
    public decimal IaUsd { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string ZernioUsd { get; set; } = string.Empty;
}
