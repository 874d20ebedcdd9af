namespace QuataTia.DTOs.Contabilidad;

public class AsientoModeloDetalleDTO
{
    public string Error { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
    public string Renglones { get; set; } = string.Empty;
    public bool Success { get; set; }
}
