namespace QuataTia.DTOs.RalbeTia;

/// <summary>Una pregunta sobre un archivo de la charla que espera respuesta del usuario.</summary>
public class PreguntaDeArchivoDTO
{
    public string Id { get; set; } = string.Empty;

    public string Archivo { get; set; } = string.Empty;

    public string? Contexto { get; set; }

    /// <summary>Lo que hay que responder sobre el archivo.</summary>
    public string Respondelo { get; set; } = string.Empty;
}
