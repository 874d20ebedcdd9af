namespace QuataTia.DTOs.Tesoreria;

public class CajasTurnoConsultaDTO
{
    public string? Error { get; set; }
    public bool Success { get; set; }
}
