using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Pedidos;

public class CronogramaBocasPantallaResponseDTO : ResponseModelDTO
{
    public string Bocas { get; set; } = string.Empty;
    public string Calidades { get; set; } = string.Empty;
    public string Formas { get; set; } = string.Empty;
    public bool PuedeGrabar { get; set; }
}
