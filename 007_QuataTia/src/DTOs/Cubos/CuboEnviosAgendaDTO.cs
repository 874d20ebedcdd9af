namespace QuataTia.DTOs.Cubos;

public class CuboEnviosAgendaDTO
{
    public List<object> Envios { get; set; } = new();
    public bool PuedeEditar { get; set; }
    public bool Success { get; set; }
}
