namespace QuataTia.DTOs.Contabilidad;

public class AsientoModeloDetalleDTO
{
    public string Error { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
    public List<AsientoModeloRenglonDTO> Renglones { get; set; } = new();
    public bool Success { get; set; }
}
