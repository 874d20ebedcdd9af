namespace QuataTia.DTOs.Cubos;

public class CuboAdminDetalleDTO
{
    public CuboConfigDTO Cubo { get; set; }
    public string Disenos { get; set; } = string.Empty;
    public bool ExitOk { get; set; }
    public List<CuboRevisionDTO> Revisiones { get; set; } = new();
    public bool Success { get; set; }
}
