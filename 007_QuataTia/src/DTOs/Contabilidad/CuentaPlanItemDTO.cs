/*
 * Describes one chart-of-accounts entry with its raw and formatted code, Descri and Nombre, Nivel,
 * and Imputable and Titulo flags.
 */
namespace QuataTia.DTOs.Contabilidad;

public class CuentaPlanItemDTO
{
    public string Cuenta { get; set; } = string.Empty;
    public string CuentaFormateada { get; set; } = string.Empty;
    public string Descri { get; set; } = string.Empty;
    public bool Imputable { get; set; }
    public int Nivel { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public bool Titulo { get; set; }
}
