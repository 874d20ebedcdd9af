/*
 * Response model with Respondio and Autorizado flags, both false by default, and a Mensaje.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Impuestos;

public class ImpuestosConstatacionDTO : ResponseModelDTO
{
    public bool Autorizado { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public bool Respondio { get; set; }
}
