/*
 * Extends ResponseModelDTO with an int Id, which is 0 until set.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.CobrosPagos;

public class GrabarProvisorioResponseDTO : ResponseModelDTO
{
    public int Id { get; set; }
}
