/*
 * One article row. Marca alone may be null, and the other three texts start empty.
 */
namespace QuataTia.DTOs.Articulos.ActualizarArticulos;

public class ActualizarArticulosFilaDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public string? Marca { get; set; }
    public string Rubro { get; set; } = string.Empty;
}
