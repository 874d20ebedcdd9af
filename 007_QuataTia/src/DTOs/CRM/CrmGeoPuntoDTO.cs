namespace QuataTia.DTOs.CRM;

/// <summary>Una sucursal de un cliente en el mapa del CRM.</summary>
public class CrmGeoPuntoDTO
{
    public int Cuenta { get; set; }
    public string Empresa { get; set; } = string.Empty;
    public string? Cuit { get; set; }
    public int Sucursal { get; set; }
    public string? NombreSucursal { get; set; }
    public double Latitud { get; set; }
    public double Longitud { get; set; }
    public string? Lastip { get; set; }
    /// <summary>Una sucursal de prueba.</summary>
    public bool Test { get; set; }
}
