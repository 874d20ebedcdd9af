/*
 * Extends ResponseModelDTO with an optional ComprobanteContableRequestDTO in Datos, which is null
 * when not set.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.CobrosPagos;

public class CobPagGrabadoResponseDTO : ResponseModelDTO
{
    public ComprobanteContableRequestDTO? Datos { get; set; }
}
