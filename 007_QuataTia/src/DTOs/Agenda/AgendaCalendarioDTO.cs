namespace QuataTia.DTOs.Agenda;

public class AgendaCalendarioDTO
{
    public string Google { get; set; } = string.Empty;
    public string Outlook { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string Url { get; set; } = string.Empty;
    public string Webcal { get; set; } = string.Empty;
}
