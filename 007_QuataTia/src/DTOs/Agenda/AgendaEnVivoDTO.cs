namespace QuataTia.DTOs.Agenda;

/// <summary>Una línea del stream en vivo de la agenda: "Latido" o "Cambio".</summary>
public class AgendaEnVivoDTO
{
    public string Tipo { get; set; } = string.Empty;
}
