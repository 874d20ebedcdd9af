/*
 * Declares one upload of readings, answered with a generic response model.
 */
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Lecturas;

namespace SabioAPI.Interfaces;

public interface ILecturasService
{
    Task<ResponseModelDTO> SubirLecturasAsync(LecturaDTO dto, int usertype);
}
