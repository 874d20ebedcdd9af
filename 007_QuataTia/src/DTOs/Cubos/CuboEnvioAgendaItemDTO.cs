namespace QuataTia.DTOs.Cubos;

// Un envío programado en la agenda de envíos, con el diseño y el cubo que manda.
public class CuboEnvioAgendaItemDTO
{
    public int Diseno { get; set; }
    public CuboEnvioConfigDTO Config { get; set; } = new();
    public CuboEnvioEstadoDTO Estado { get; set; } = new();
    public string NombreDiseno { get; set; } = string.Empty;
    public string Cubo { get; set; } = string.Empty;
    public string NombreCubo { get; set; } = string.Empty;
}
