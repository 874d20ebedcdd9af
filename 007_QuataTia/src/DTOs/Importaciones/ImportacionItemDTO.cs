namespace QuataTia.DTOs.Importaciones;

public class ImportacionItemDTO
{
    public string Descri { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
    public string Sistema { get; set; } = string.Empty;
    public string Tiprep { get; set; } = string.Empty;
    public string Ultimp { get; set; } = string.Empty;
}
