namespace QuataTia.DTOs.Contabilidad;

public class AsientosModeloLookupsDTO
{
    public decimal CentrosCosto { get; set; }
    public bool Success { get; set; }
}
