using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.BuhoV2;

public class BuhoArranqueDTO : ResponseModelDTO
{
}
