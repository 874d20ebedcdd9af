/*
 * Adds no members, so ResponseModelDTO alone carries the result.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;

public class AnularChequePropioResponseDTO : ResponseModelDTO
{
}
