/*
 * Reply listing pending weighings, created empty, so having none pending reads as an empty list.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Balanza;

public class PesajesPendientesResponse : ResponseModelDTO
{
    public List<PesajeDTO> Pesajes { get; set; } = new();
}
