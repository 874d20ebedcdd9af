/*
 * Carries the calculated retentions on top of ResponseModelDTO; the Retenciones list starts empty
 * rather than null.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.CobrosPagos;

public class RetencionCalculoResponseDTO : ResponseModelDTO
{
    public List<RetencionCalculadaDTO> Retenciones { get; set; } = new();
}
