/*
 * Extends ResponseModelDTO with an Entregas list that starts empty, so it is not null by default.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Repartos;

public class ObtenerMisEntregasResponseDTO : ResponseModelDTO
{
    public List<EntregaChoferDTO> Entregas { get; set; } = new();
}
