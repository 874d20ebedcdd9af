namespace QuataTia.DTOs.RalbeTia;

/// <summary>Las preguntas de archivo que el cliente retiró de la cola de su sesión.</summary>
public class PreguntaDeArchivoConsumoDTO
{
    public List<PreguntaDeArchivoDTO> Preguntas { get; set; } = new();
}
