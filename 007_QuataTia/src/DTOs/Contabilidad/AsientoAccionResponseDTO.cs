/*
 * Extends ResponseModelDTO with a Mensaje and an int Numero.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class AsientoAccionResponseDTO : ResponseModelDTO
{
    public string Mensaje { get; set; } = string.Empty;
    public int Numero { get; set; }
}
