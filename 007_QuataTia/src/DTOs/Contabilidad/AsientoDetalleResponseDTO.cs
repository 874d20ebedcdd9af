/*
 * Wraps one AsientoDetalleDTO in a ResponseModelDTO; Asiento is null until assigned.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class AsientoDetalleResponseDTO : ResponseModelDTO
{
    public AsientoDetalleDTO Asiento { get; set; }
}
