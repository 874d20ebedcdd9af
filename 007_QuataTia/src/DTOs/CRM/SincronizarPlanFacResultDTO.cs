namespace QuataTia.DTOs.CRM;

public class SincronizarPlanFacResultDTO
{
    public List<string> Advertencias { get; set; } = new();
    public int Creados { get; set; }
    public string Omitidos { get; set; } = string.Empty;
}
