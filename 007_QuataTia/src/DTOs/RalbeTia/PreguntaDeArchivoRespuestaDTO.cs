namespace QuataTia.DTOs.RalbeTia;

/// <summary>La respuesta del usuario a una pregunta de archivo.</summary>
public class PreguntaDeArchivoRespuestaDTO
{
    public string Respuesta { get; set; } = string.Empty;
}
