/*
 * Base record for BuhoV2 replies that implements IResponseModelDTO directly; Success starts true
 * and Error has no initializer.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.BuhoV2;

public record BuhoResponseBaseDTO : IResponseModelDTO
{
    public ErrorModelDTO Error { get; set; }
    public bool Success { get; set; } = true;
}
