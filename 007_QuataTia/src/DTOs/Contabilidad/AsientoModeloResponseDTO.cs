/*
 * Reports the result of saving a model entry, adding a Mensaje text and an integer NumeroGenerado
 * to the ResponseModelDTO base.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class AsientoModeloResponseDTO : ResponseModelDTO
{
    public string Mensaje { get; set; } = string.Empty;
    public int NumeroGenerado { get; set; }
}
