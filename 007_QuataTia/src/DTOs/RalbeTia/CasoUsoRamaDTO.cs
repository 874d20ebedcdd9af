namespace QuataTia.DTOs.RalbeTia;

/// <summary>A branch of the menu tree and how many screens hang from it.</summary>
public class CasoUsoRamaDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string Etiqueta { get; set; } = string.Empty;
    public int Nodos { get; set; }
}
