namespace QuataTia.DTOs.AprovisionamientoStock;

public class EnviarAprovisionamientoRequestDTO
{
    public string aprovision { get; set; } = string.Empty;
}
