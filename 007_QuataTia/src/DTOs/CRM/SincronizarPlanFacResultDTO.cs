namespace QuataTia.DTOs.CRM;

/// <summary>
/// Reports Creados and Omitidos counts plus a list of Advertencias messages that starts empty.
/// </summary>
public class SincronizarPlanFacResultDTO
{
    public List<string> Advertencias { get; set; } = new();
    public int Creados { get; set; }
    public int Omitidos { get; set; }
}
