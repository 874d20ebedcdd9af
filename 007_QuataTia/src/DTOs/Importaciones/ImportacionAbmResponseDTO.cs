/*
 * Adds a Mensaje and a Numero to ResponseModelDTO.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Importaciones;

public class ImportacionAbmResponseDTO : ResponseModelDTO
{
    public string Mensaje { get; set; } = string.Empty;
    public int Numero { get; set; }
}
