/*
 * Option lists of Equipos and Sucursales for one Cliente and Cuenta; both lists start empty rather
 * than null.
 */
namespace QuataTia.DTOs.CRM;

public class SoporteOpcionesDTO
{
    public string Cliente { get; set; } = string.Empty;
    public int Cuenta { get; set; }
    public List<SoporteOpcionDTO> Equipos { get; set; } = new();
    public List<SoporteOpcionDTO> Sucursales { get; set; } = new();
}
