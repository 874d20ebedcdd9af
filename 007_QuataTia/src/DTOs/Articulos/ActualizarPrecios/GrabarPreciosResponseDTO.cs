/*
 * Save result with FilasGrabadas, a Mensaje that starts empty and a Version that is null when not
 * set.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Articulos.ActualizarPrecios;

public class GrabarPreciosResponseDTO : ResponseModelDTO
{
    public int FilasGrabadas { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public int? Version { get; set; }
}
