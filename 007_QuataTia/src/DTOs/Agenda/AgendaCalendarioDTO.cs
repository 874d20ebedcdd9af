/*
 * Response that adds four text fields to ResponseModelDTO. Each starts as an empty string, so an
 * unfilled value reads as empty rather than null.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Agenda;

public class AgendaCalendarioDTO : ResponseModelDTO
{
    public string Google { get; set; } = string.Empty;
    public string Outlook { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Webcal { get; set; } = string.Empty;
}
