/*
 * Groups row changes into Altas and Bajas, which are lists of string-keyed maps, and Cambios
 * entries.
 */
namespace QuataTia.DTOs.Exportaciones;

public class GrabarFilasRequestDTO
{
    public List<Dictionary<string, object?>> Altas { get; set; } = new();
    public List<Dictionary<string, object?>> Bajas { get; set; } = new();
    public List<GrabarFilaCambioDTO> Cambios { get; set; } = new();
}
