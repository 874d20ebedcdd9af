/*
 * One asynchronous operation: takes a provisioning request DTO and returns the shared
 * ResponseModelDTO.
 */
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.AprovisionamientoStock;

namespace SabioAPI.Interfaces
{
    public interface IAprovisionamientoService
	{
		Task<ResponseModelDTO> AprovisionarAsync(EnviarAprovisionamientoRequestDTO dto);
	}
}
