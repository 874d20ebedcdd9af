namespace QuataTia.DTOs.CRM;

public class SoporteOpcionesDTO
{
    public string Cliente { get; set; } = string.Empty;
    public int Cuenta { get; set; }
    public string Equipos { get; set; } = string.Empty;
    public string Sucursales { get; set; } = string.Empty;
}
