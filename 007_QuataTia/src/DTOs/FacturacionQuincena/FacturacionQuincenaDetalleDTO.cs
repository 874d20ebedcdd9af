namespace QuataTia.DTOs.FacturacionQuincena;

public class FacturacionQuincenaDetalleDTO
{
    public int AsientoAcopio { get; set; }
    public string Cantera { get; set; } = string.Empty;
    public string CodOcc { get; set; } = string.Empty;
    public int Cuenta { get; set; }
    public string Obra { get; set; } = string.Empty;
}
