/*
 * Gathers int counts next to lists of warnings, forms and menu branches. Each list starts empty,
 * so consumers can iterate them without null checks.
 */
namespace QuataTia.DTOs.RalbeTia;

public class CasoUsoInventarioDTO
{
    public List<string> Avisos { get; set; } = new();
    public int ConParame { get; set; }
    public List<CasoUsoFormularioDTO> Formularios { get; set; } = new();
    public int Pantallas { get; set; }
    public int Permisos { get; set; }
    public int Ramas { get; set; }
    public List<CasoUsoRamaDTO> RamasDelMenu { get; set; } = new();
    public int Total { get; set; }
}
