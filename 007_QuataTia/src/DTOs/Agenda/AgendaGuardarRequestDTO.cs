/*
 * Request to save an agenda entry. Most texts are nullable and can be left out, while Dias,
 * Grupos, Personas and Vinculos start as empty lists rather than null. Mails arrives here as one
 * nullable string.
 */
namespace QuataTia.DTOs.Agenda;

public class AgendaGuardarRequestDTO
{
    public int AvisoPrevio { get; set; }
    public bool CambiarPersonas { get; set; }
    public string? Color { get; set; }
    public string? Detalle { get; set; }
    public List<int> Dias { get; set; } = new();
    public int Duracion { get; set; }
    /// <summary>
    /// FechaHora is not nullable, so a request without it holds default(DateTime), the minimum
    /// DateTime value.
    /// </summary>
    public DateTime FechaHora { get; set; }
    public int Grupo { get; set; }
    public List<int> Grupos { get; set; } = new();
    public int Insistir { get; set; }
    public string? Link { get; set; }
    public bool MailPersonas { get; set; }
    public string? Mails { get; set; }
    public string? Notas { get; set; }
    /// <summary>
    /// Numero is a plain int, so an omitted value reads as 0.
    /// </summary>
    public int Numero { get; set; }
    public int Para { get; set; }
    public List<int> Personas { get; set; } = new();
    public bool PorMail { get; set; }
    public bool PorWhatsApp { get; set; }
    public AgendaRepeticion Repeticion { get; set; }
    public string? ReunionId { get; set; }
    public string? ReunionPlataforma { get; set; }
    public string? SeguimientoBuzon { get; set; }
    public string? SeguimientoConversacion { get; set; }
    /// <summary>
    /// TareaId is nullable, unlike Numero, so a missing task is null rather than 0.
    /// </summary>
    public int? TareaId { get; set; }
    public string? Titulo { get; set; }
    public List<AgendaVinculoItemDTO> Vinculos { get; set; } = new();
}
