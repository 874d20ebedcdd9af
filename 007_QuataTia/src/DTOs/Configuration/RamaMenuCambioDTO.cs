/*
 * Holds a menu branch's fields by its code, next to an Original RamaMenuDTO.
 */
namespace QuataTia.DTOs.Configuration;

public class RamaMenuCambioDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string Edicio { get; set; }
    public string Image1 { get; set; }
    public string Label { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so an absent value stays distinct from false or zero.
    /// </summary>
    public bool? Oculta { get; set; }
    public short? Orden { get; set; }
    public RamaMenuDTO Original { get; set; }
    public string Padre { get; set; }
}
