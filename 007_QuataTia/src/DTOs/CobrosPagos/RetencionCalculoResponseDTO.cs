using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.CobrosPagos;

public class RetencionCalculoResponseDTO : ResponseModelDTO
{
    public string Retenciones { get; set; } = string.Empty;
}
