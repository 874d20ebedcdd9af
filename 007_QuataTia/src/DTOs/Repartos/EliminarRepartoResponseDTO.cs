/*
 * Only a success flag, false by default, and an ErrorModelDTO.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Repartos;

public class EliminarRepartoResponseDTO
{
    public bool Success { get; set; }
    public ErrorModelDTO Error { get; set; }
}
