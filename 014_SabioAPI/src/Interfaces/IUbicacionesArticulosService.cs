/*
 * One parameterless async call that returns article location data.
 */
using QuataTia.DTOs.UbicacionesArticulos;

namespace SabioAPI.Interfaces;

public interface IUbicacionesArticulosService
{
    Task<ObtenerUbicacionesArticulosResponseDTO> ObtenerUbicacionesArticulosAsync();
}
