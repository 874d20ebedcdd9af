/*
 * One agent turn: a SessionId, optional ChatId and ChatTitulo, the Pregunta, the Historial text,
 * DocumentoActivo, AliasConsulta and an Autonomo flag.
 */
namespace QuataTia.DTOs.RalbeTia;

public class AgentTurnRequestDTO
{
    /// <summary>
    /// Adjuntos, Pantalla and ArchivoEnPantalla are nullable and may be absent from a request.
    /// </summary>
    public List<AgentAdjuntoDTO>? Adjuntos { get; set; }
    public string AliasConsulta { get; set; } = string.Empty;
    public string? ArchivoEnPantalla { get; set; }
    public bool Autonomo { get; set; }
    public string? ChatId { get; set; }
    public string? ChatTitulo { get; set; }
    public string DocumentoActivo { get; set; } = string.Empty;
    public string Historial { get; set; } = string.Empty;
    public AgentPantallaActivaDTO? Pantalla { get; set; }
    public string? Pregunta { get; set; }
    public string SessionId { get; set; } = string.Empty;
}
