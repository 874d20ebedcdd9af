/*
 * One agenda item as returned: its time and duration, recipient, team, files, links, repetition
 * and notification flags. Every list starts empty, and ParaMail, Titulo and UltimoAviso start as
 * empty strings, so a new item carries no nulls in those fields.
 */
namespace QuataTia.DTOs.Agenda;

public class AgendaItemDTO
{
    public List<AgendaArchivoDTO> Archivos { get; set; } = new();
    public AgendaAsistencia Asistencia { get; set; }
    public bool Avisado { get; set; }
    public int AvisoPrevio { get; set; }
    public string? Color { get; set; }
    public bool ConReunion { get; set; }
    public int CreadoPor { get; set; }
    public string? CreadoPorNombre { get; set; }
    public List<int> Dias { get; set; } = new();
    public int Duracion { get; set; }
    public bool Editable { get; set; }
    public string? Empresa { get; set; }
    public List<AgendaPersonaDTO> Equipo { get; set; } = new();
    public DateTime FechaHora { get; set; }
    public int Grupo { get; set; }
    public bool Hecho { get; set; }
    public int Insistir { get; set; }
    public string? Link { get; set; }
    public int Lote { get; set; }
    public bool MailPersonas { get; set; }
    /// <summary>
    /// Mails is a list of strings here, while AgendaGuardarRequestDTO carries Mails as a single
    /// nullable string. Code moving data between the two must convert it.
    /// </summary>
    public List<string> Mails { get; set; } = new();
    public string? Notas { get; set; }
    public int Numero { get; set; }
    /// <summary>
    /// NumeroIcs is an int separate from Numero, and both read 0 when unset.
    /// </summary>
    public int NumeroIcs { get; set; }
    public AgendaOrigen Origen { get; set; }
    public int Para { get; set; }
    public string ParaMail { get; set; } = string.Empty;
    public string? ParaNombre { get; set; }
    public bool PorMail { get; set; }
    public bool PorSelrovik { get; set; }
    public bool PorWhatsApp { get; set; }
    public AgendaRepeticion Repeticion { get; set; }
    public string? Respuesta { get; set; }
    public int Secuencia { get; set; }
    public int Ticket { get; set; }
    public string Titulo { get; set; } = string.Empty;
    public string UltimoAviso { get; set; } = string.Empty;
    /// <summary>
    /// Vinculo holds one optional link alongside the Vinculos list. They are independent, so either
    /// can be set without the other.
    /// </summary>
    public AgendaVinculoItemDTO? Vinculo { get; set; }
    public List<AgendaVinculoItemDTO> Vinculos { get; set; } = new();
}
