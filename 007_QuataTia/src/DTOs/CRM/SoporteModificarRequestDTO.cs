/*
 * Request keyed by EquipoId that carries Nombre and a Baja flag, plus nullable Cuit and Sucursal
 * that stay null when the caller omits them.
 */
namespace QuataTia.DTOs.CRM;

public class SoporteModificarRequestDTO
{
    public bool Baja { get; set; }
    public string? Cuit { get; set; }
    public string EquipoId { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public int? Sucursal { get; set; }
}
